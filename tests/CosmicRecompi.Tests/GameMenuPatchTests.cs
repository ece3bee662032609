/*
 * Checks that GameMenuPatch.Ensure refuses a frontend script it does not accept and leaves the
 * scripts folder exactly as it was.
 */
using System.IO;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class GameMenuPatchTests
    {
        [Fact]
        public void PatchRefusesAnotherFrontendAndChangesNothing()
        {
            string game = Temp.Folder();
            string scripts = Path.Combine(game, "global", "scripts");
            Directory.CreateDirectory(scripts);
            // The script signature followed by a zero record count.
            byte[] frontend = { 0x1B, 0xAD, 0xBA, 0xBE, 0, 0, 0, 0 };
            byte[] english = { 0x1B, 0xAD, 0xBA, 0xBE };
            File.WriteAllBytes(Path.Combine(scripts, "frontend.ds"), frontend);
            File.WriteAllBytes(Path.Combine(scripts, "xbx_us.txt"), english);

            var error = Assert.Throws<InvalidDataException>(() => GameMenuPatch.Ensure(game));

            Assert.Equal("Unsupported original frontend script.", error.Message);
            Assert.Equal(frontend, File.ReadAllBytes(Path.Combine(scripts, "frontend.ds")));
            Assert.Equal(english, File.ReadAllBytes(Path.Combine(scripts, "xbx_us.txt")));
            // Exactly two files means Ensure left no extra file in the folder.
            Assert.Equal(2, Directory.GetFiles(scripts).Length);
        }
    }
}
