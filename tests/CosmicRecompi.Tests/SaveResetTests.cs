/*
 * Checks that SaveReset.ArchiveProgress moves each profile's 445007F7 folder into a new folder
 * under save-backups. Other games' folders and folders under a non-profile name stay in place. The
 * call returns null once nothing is left to move, and throws while running.lock is held open.
 */
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class SaveResetTests
    {
        [Fact]
        public void ProgressFoldersMoveToABackup()
        {
            string installation = Temp.Folder();
            string profile = Path.Combine(installation, "user", "E000012345678901");
            Directory.CreateDirectory(Path.Combine(profile, "445007F7"));
            File.WriteAllText(Path.Combine(profile, "445007F7", "save.dat"), "progress");
            Directory.CreateDirectory(Path.Combine(profile, "OTHERGAME"));
            // A folder of the same name under a non-profile folder must stay in place.
            Directory.CreateDirectory(Path.Combine(installation, "user", "not-a-profile", "445007F7"));

            string backup = SaveReset.ArchiveProgress(installation);

            Assert.Equal(Path.Combine(installation, "save-backups"), Path.GetDirectoryName(backup));
            Assert.Equal("progress", File.ReadAllText(Path.Combine(backup, "E000012345678901", "445007F7", "save.dat")));
            Assert.False(Directory.Exists(Path.Combine(profile, "445007F7")));
            Assert.True(Directory.Exists(Path.Combine(profile, "OTHERGAME")));
            Assert.True(Directory.Exists(Path.Combine(installation, "user", "not-a-profile", "445007F7")));
            Assert.Null(SaveReset.ArchiveProgress(installation));
        }

        [Fact]
        public void ARunningGameKeepsItsProgress()
        {
            string installation = Temp.Folder();
            Directory.CreateDirectory(Path.Combine(installation, "user", "E000012345678901", "445007F7"));
            // Holding running.lock with FileShare.None makes the call throw, and the progress
            // folder remains.
            using (new FileStream(Path.Combine(installation, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                Assert.Throws<IOException>(() => SaveReset.ArchiveProgress(installation));
            Assert.True(Directory.Exists(Path.Combine(installation, "user", "E000012345678901", "445007F7")));
        }
    }
}
