/*
 * Tests NativeBridge in two areas: Play with no imported game, and WaitForParent's checks of the
 * play handoff arguments and the parent process.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class NativeBridgeTests
    {
        [Fact]
        public void PlayWithoutAnImportFailsAndIsLogged()
        {
            // The bridge's root is the test output, which carries the runtime stand-in and no
            // imported game.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The IOException wraps the import error. The log and the status file beside the test
            // binaries both record the attempt, and the status holds the verifying message that
            // the failed launch had reached.
            var error = Assert.Throws<IOException>(() => NativeBridge.Play(null, null));
            Assert.StartsWith("The game could not start.", error.Message);
            Assert.Equal("Import your ISO before starting the game.", error.InnerException.Message);
            Assert.Contains("Launch failed: System.IO.IOException: Import your ISO before starting the game.",
                File.ReadAllText(InstalledGame.LauncherLog(root)));
            Assert.Equal("Verifying game files…", File.ReadAllText(Path.Combine(root, "launcher-status.txt")));
        }

        /// <summary>
        /// Each case is refused as malformed: a non-numeric id, id 0, and the folder verb with id
        /// 1.
        /// </summary>
        [Theory]
        [InlineData("play", "--parent", "x")]
        [InlineData("play", "--parent", "0")]
        [InlineData("folder", "--parent", "1")]
        public void MalformedHandoffsAreRefused(params string[] args)
        {
            Assert.Equal("Invalid launcher handoff.", Assert.Throws<ArgumentException>(() => NativeBridge.WaitForParent(args)).Message);
        }

        [Fact]
        public void AParentThatIsNotTheLauncherIsRefused()
        {
            // The test's own process is alive but is not the launcher, so the wait is refused.
            string pid = Process.GetCurrentProcess().Id.ToString();
            var error = Assert.Throws<IOException>(() => NativeBridge.WaitForParent(new[] { "play", "--parent", pid }));
            Assert.Equal("Unexpected launcher parent process.", error.Message);
        }

        [Fact]
        public void AParentThatHasGoneIsNotWaitedFor()
        {
            // No process has this id: Linux ids stay far below it.
            NativeBridge.WaitForParent(new[] { "play", "--parent", Int32.MaxValue.ToString() });
        }
    }
}
