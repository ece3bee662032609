/*
 * Writes small Xbox disc images to temp files and opens them with IsoImage. The tests check the
 * file listing, the refusal of an unsupported default.xex with its SHA-256 in the message, that
 * extraction fails before making its destination, and that malformed images throw from the
 * constructor. Image lays out a descriptor, a root directory, one folder and two data sectors.
 * Each optional parameter changes one field, so a single fault can be tested.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class IsoImageTests
    {
        const string Signature = "MICROSOFT*XBOX*MEDIA";
        static readonly byte[] Xex = Encoding.ASCII.GetBytes("XEX2 not the supported edition");
        static readonly byte[] Data = Encoding.ASCII.GetBytes("level data");

        /// <summary>
        /// One directory sector: each entry links right to the next one.
        /// </summary>
        static byte[] Directory(params (string Name, bool Folder, uint Sector, uint Size)[] entries)
        {
            // Each entry's little-endian fields sit at fixed offsets from its start: link at 2,
            // sector at 4, size at 8, attribute at 12, name length at 13 and name at 14.
            var dir = new byte[2048];
            int offset = 0;
            for (int i = 0; i < entries.Length; i++)
            {
                // The next entry starts after the 14 fixed bytes and the name, rounded up to 4.
                // For default.xex this is (0 + 14 + 11 + 3) / 4 * 4 = 28, stored as the link 7 in
                // 4-byte units. The last entry keeps a zero link.
                int next = (offset + 14 + entries[i].Name.Length + 3) / 4 * 4;
                if (i + 1 < entries.Length) BitConverter.GetBytes((ushort)(next / 4)).CopyTo(dir, offset + 2);
                BitConverter.GetBytes(entries[i].Sector).CopyTo(dir, offset + 4);
                BitConverter.GetBytes(entries[i].Size).CopyTo(dir, offset + 8);
                dir[offset + 12] = (byte)(entries[i].Folder ? 0x10 : 0);
                dir[offset + 13] = (byte)entries[i].Name.Length;
                Encoding.ASCII.GetBytes(entries[i].Name).CopyTo(dir, offset + 14);
                offset = next;
            }
            return dir;
        }

        /// <summary>
        /// An image at partition 0: the descriptor in sector 32, the root in 33 (default.xex and
        /// the folder "media"), the folder in 34 and the two files' data in 35 and 36.
        /// </summary>
        static string Image(string closing = Signature, uint folderSector = 34, string fileName = "a.bin", uint fileSector = 36)
        {
            var image = new byte[37 * 2048];
            Encoding.ASCII.GetBytes(Signature).CopyTo(image, 32 * 2048);
            // The closing signature starts 2028 bytes into the descriptor sector, so its 20
            // characters end exactly at the sector's end.
            Encoding.ASCII.GetBytes(closing).CopyTo(image, 32 * 2048 + 2028);
            // The root directory is at sector 33 and is one 2048-byte sector long.
            BitConverter.GetBytes(33u).CopyTo(image, 32 * 2048 + 20);
            BitConverter.GetBytes(2048u).CopyTo(image, 32 * 2048 + 24);
            Directory(("default.xex", false, 35u, (uint)Xex.Length), ("media", true, folderSector, 2048u)).CopyTo(image, 33 * 2048);
            Directory((fileName, false, fileSector, (uint)Data.Length)).CopyTo(image, 34 * 2048);
            Xex.CopyTo(image, 35 * 2048);
            Data.CopyTo(image, 36 * 2048);
            string path = Path.Combine(Temp.Folder(), "game.iso");
            File.WriteAllBytes(path, image);
            return path;
        }

        [Fact]
        public void SelectIsoListsTheImageAndRefusesAnotherEdition()
        {
            using (var image = new IsoImage(Image()))
            {
                // Files lists only the files, each with its folder's name joined to its own by a
                // slash.
                Assert.Equal(new[] { "default.xex:" + Xex.Length, "media/a.bin:" + Data.Length },
                    image.Files.Select(e => e.Name + ":" + e.Size));
                string actual;
                using (SHA256 sha = SHA256.Create())
                    actual = BitConverter.ToString(sha.ComputeHash(Xex)).Replace("-", "").ToLowerInvariant();
                // The test Xex is not the supported edition, so the check throws with its hash in
                // lowercase hex.
                var error = Assert.Throws<InvalidDataException>(() => image.VerifySupportedGame());
                Assert.Equal("This game edition is not supported by this build. default.xex SHA-256: " + actual, error.Message);
            }
        }

        [Fact]
        public void ImportRefusesAnotherEditionBeforeCreatingTheDestination()
        {
            string destination = Path.Combine(Temp.Folder(), "import-new");
            using (var image = new IsoImage(Image()))
                Assert.Throws<InvalidDataException>(() => image.ExtractFresh(destination, CancellationToken.None, null));
            // The refusal comes before the destination folder exists.
            Assert.False(System.IO.Directory.Exists(destination));
        }

        [Theory]
        [InlineData("no descriptor", "The ISO does not contain a recognized Xbox partition.")]
        [InlineData("closing signature", "Invalid closing XDVDFS signature.")]
        [InlineData("cycle", "Cyclic or excessive directory structure in the ISO.")]
        [InlineData("CON", "Windows device names are not allowed in the ISO.")]
        [InlineData("nul.txt", "Windows device names are not allowed in the ISO.")]
        [InlineData("past the end", "File outside ISO bounds.")]
        public void MalformedImagesAreRefused(string fault, string message)
        {
            // Pointing media back at sector 33 makes the root contain itself. File sector 37 lies
            // just past the 37 sectors the image holds.
            string path =
                fault == "no descriptor" ? Image() :
                fault == "closing signature" ? Image(closing: "MICROSOFT*XBOX*MEDIX") :
                fault == "cycle" ? Image(folderSector: 33) :
                fault == "past the end" ? Image(fileSector: 37) :
                Image(fileName: fault);
            if (fault == "no descriptor")
            {
                byte[] bytes = File.ReadAllBytes(path);
                // Clearing sector 32 removes the only descriptor this image has.
                Array.Clear(bytes, 32 * 2048, 2048);
                File.WriteAllBytes(path, bytes);
            }
            // The faults are found while opening, so constructing and disposing the image is
            // enough.
            var error = Assert.Throws<InvalidDataException>(() => new IsoImage(path).Dispose());
            Assert.Equal(message, error.Message);
        }
    }
}
