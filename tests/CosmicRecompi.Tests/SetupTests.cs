/*
 * Runs PortableBootstrap.RunAt three times on one folder. The first run installs and the second
 * checks the intact package. The third runs after an installed runtime file is changed and fails
 * with a logged message.
 */
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class SetupTests
    {
        [Fact]
        public void RunAtInstallsThenVerifiesThePackage()
        {
            string folder = Path.Combine(Temp.Folder(), "setup");
            Assert.Equal(0, PortableBootstrap.RunAt(folder, false, false));
            // The package is installed into a single subfolder of app.
            string app = Directory.GetDirectories(Path.Combine(folder, "app"))[0];
            foreach (string file in new[] { "CosmicRecompi.exe", "CosmicRecomp.exe", "package-ready.txt" })
                Assert.True(File.Exists(Path.Combine(app, file)), file);
            Assert.True(File.Exists(Path.Combine(app, "runtime", "SHA256SUMS.txt")));
            Assert.Equal(Path.Combine(folder, "game-data"), File.ReadAllText(Path.Combine(app, "installation-path.txt")));
            Assert.Equal(0, PortableBootstrap.RunAt(folder, false, false));
            File.AppendAllText(Path.Combine(app, "runtime", "ben10.exe"), "changed");
            // After ben10.exe is changed, the run returns 1 and setup.log names the modified file.
            Assert.Equal(1, PortableBootstrap.RunAt(folder, false, false));
            Assert.Contains("Installed package was modified: runtime/ben10.exe", File.ReadAllText(Path.Combine(folder, "logs", "setup.log")));
        }
    }
}
