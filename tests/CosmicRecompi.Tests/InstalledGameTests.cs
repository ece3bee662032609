using System;
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class InstalledGameTests
    {
        /// <summary>
        /// A bridge folder holding a copy of the runtime stand-in that the build puts beside the
        /// test binaries.
        /// </summary>
        static string RootWithRuntime()
        {
            string root = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(root, "runtime"));
            // Copies every file, manifest included, so the tests can alter them without touching
            // the build output.
            foreach (string file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime")))
                File.Copy(file, Path.Combine(root, "runtime", Path.GetFileName(file)));
            return root;
        }

        [Theory]
        [InlineData("accepted", null)]
        [InlineData("missing manifest", "Incomplete package: runtime manifest missing. Extract the complete ZIP first.")]
        [InlineData("malformed line", "Invalid runtime manifest.")]
        [InlineData("folder part", "Invalid path in the manifest.")]
        [InlineData("changed file", "Incomplete or modified file: rexruntime.dll")]
        [InlineData("required file left out", "The manifest does not include the required components.")]
        public void ImportVerifiesTheRuntimeManifest(string fault, string message)
        {
            string root = RootWithRuntime();
            string manifest = Path.Combine(root, "runtime", "SHA256SUMS.txt");
            string[] lines = File.ReadAllLines(manifest);
            if (fault == "missing manifest") File.Delete(manifest);
            // Collapsing the two spaces between hash and name on the second line makes that line
            // unreadable.
            if (fault == "malformed line") File.WriteAllLines(manifest, new[] { lines[0], lines[1].Replace("  ", " ") });
            // Keeps only the first line, with sub/ put in front of its file name.
            if (fault == "folder part") File.WriteAllLines(manifest, new[] { lines[0].Replace("  ", "  sub/") });
            if (fault == "changed file") File.AppendAllText(Path.Combine(root, "runtime", "rexruntime.dll"), "changed");
            // Keeps just the first two lines, leaving out a file the check requires.
            if (fault == "required file left out") File.WriteAllLines(manifest, new[] { lines[0], lines[1] });
            // Record.Exception returns null when nothing is thrown, so the accepted case compares
            // null with null.
            Exception error = Record.Exception(() => InstalledGame.VerifyRuntime(root));
            Assert.Equal(message, error?.Message);
        }

        [Fact]
        public void CompletedImportIsReadyOnceTheGameAndRuntimeExist()
        {
            string root = Temp.Folder();
            InstalledGame.CompleteImport(root);
            string installation = Path.Combine(root, "installation");
            Assert.StartsWith("Cosmic Recomp test-0.1\r\n4e8c3b12", File.ReadAllText(Path.Combine(installation, "installed.txt")));
            // Ready stays false until both installation/game/default.xex and runtime/ben10.exe
            // exist; placeholder text in each is enough.
            Assert.False(InstalledGame.Ready(root));
            Directory.CreateDirectory(Path.Combine(installation, "game"));
            File.WriteAllText(Path.Combine(installation, "game", "default.xex"), "xex");
            Assert.False(InstalledGame.Ready(root));
            Directory.CreateDirectory(Path.Combine(root, "runtime"));
            File.WriteAllText(Path.Combine(root, "runtime", "ben10.exe"), "runtime");
            Assert.True(InstalledGame.Ready(root));
        }

        [Fact]
        public void FolderChoosesTheInstallation()
        {
            string root = Temp.Folder();
            string chosen = Path.Combine(Temp.Folder(), "Cosmic Recomp");
            InstalledGame.ChooseInstallation(root, chosen);
            Assert.Equal(chosen, InstalledGame.Installation(root));
            // Once a folder is chosen, the launcher log moves under its logs folder.
            Assert.Equal(Path.Combine(chosen, "logs", "launcher.log"), InstalledGame.LauncherLog(root));
        }

        [Fact]
        public void RelativeOrSavedRelativeFoldersAreRefused()
        {
            string root = Temp.Folder();
            Assert.Equal("Select an absolute folder path.", Assert.Throws<IOException>(() => InstalledGame.ChooseInstallation(root, "relative")).Message);
            // The refused choice writes no installation-path.txt.
            Assert.False(File.Exists(Path.Combine(root, "installation-path.txt")));
            File.WriteAllText(Path.Combine(root, "installation-path.txt"), "relative");
            Assert.Equal("The saved installation path is invalid.", Assert.Throws<IOException>(() => InstalledGame.Installation(root)).Message);
            // With an invalid saved path, the log falls back to launcher.log in the root.
            Assert.Equal(Path.Combine(root, "launcher.log"), InstalledGame.LauncherLog(root));
        }

        static readonly byte[] OriginalPc = { 40, 131, 65, 168 };
        static readonly byte[] AlbedoPc = { 131, 205, 120, 62 };

        /// <summary>
        /// A 70000-byte buffer in which each model value sits 36 bytes after its name starts: the
        /// hero name is at 69784 with its value at 69820, and the enemy name is at 69300 with its
        /// value at 69336.
        /// </summary>
        static byte[] Characters(byte[] hero, byte[] enemy, string heroName = "character_waybig")
        {
            var characters = new byte[70000];
            System.Text.Encoding.ASCII.GetBytes(heroName + "\0").CopyTo(characters, 69784);
            System.Text.Encoding.ASCII.GetBytes("character_evil_waybig\0").CopyTo(characters, 69300);
            hero.CopyTo(characters, 69820);
            enemy.CopyTo(characters, 69336);
            return characters;
        }

        [Fact]
        public void WayBigModelsSwapEachWay()
        {
            byte[] characters = Characters(OriginalPc, AlbedoPc);
            // true puts AlbedoPc under the hero and OriginalPc under the enemy and reports a
            // change; false swaps them back.
            Assert.True(InstalledGame.SetWayBigModels(characters, true));
            Assert.Equal(Characters(AlbedoPc, OriginalPc), characters);
            Assert.True(InstalledGame.SetWayBigModels(characters, false));
            Assert.Equal(Characters(OriginalPc, AlbedoPc), characters);
        }

        [Fact]
        public void WayBigModelsStayWhenAlreadySetOrUnrecognised()
        {
            byte[] albedo = Characters(AlbedoPc, OriginalPc);
            // No change is reported, and the buffer stays as it was, when the values already match
            // the request or when the hero name differs.
            Assert.False(InstalledGame.SetWayBigModels(albedo, true));
            Assert.Equal(Characters(AlbedoPc, OriginalPc), albedo);
            byte[] renamed = Characters(OriginalPc, AlbedoPc, "character_waybog");
            Assert.False(InstalledGame.SetWayBigModels(renamed, true));
            Assert.Equal(Characters(OriginalPc, AlbedoPc, "character_waybog"), renamed);
        }
    }
}
