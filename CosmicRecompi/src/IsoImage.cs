/*
 * Opens an Xbox disc image read-only, finds the XDVDFS volume descriptor at one of several fixed
 * partition bases, and walks its directory trees into a flat list of file entries with absolute
 * offsets and a running byte total. The constructor rejects images without a root default.xex and
 * disposes the stream if anything fails. ExtractFresh first runs VerifySupportedGame, which hashes
 * that executable, then copies every listed file into a brand-new folder while reporting
 * cumulative progress. All reads share one FileStream and its position, so calls must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CosmicRecompi
{
    public sealed class IsoImage : IDisposable
    {
        /// <summary>
        /// Compared against lowercase hex with no separators, the form VerifySupportedGame builds.
        /// </summary>
        public const string SupportedXexSha256 = "4e8c3b121081ce26fd3ec61f28e935951a755d7015ae42e23a2c7899b730dd89";

        /// <summary>
        /// Name is the slash-joined path from the root, Offset is absolute in the image file with
        /// the partition base already added, and Size is in bytes.
        /// </summary>
        public sealed class Entry
        {
            public string Name;
            public long Offset;
            public long Size;
        }

        private readonly FileStream stream;
        private readonly List<Entry> files = new List<Entry>();
        /// <summary>
        /// Sector numbers of directory tables already read, so a table reached twice is treated as
        /// a cycle.
        /// </summary>
        private readonly HashSet<long> directories = new HashSet<long>();
        /// <summary>
        /// Full paths of files and directories seen so far; case-insensitive, so names differing
        /// only in case count as duplicates.
        /// </summary>
        private readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Byte offset of the partition; every sector number is multiplied by 2048 and added to it.
        /// </summary>
        private long partition;

        public IList<Entry> Files { get { return files.AsReadOnly(); } }
        /// <summary>
        /// Sum of all file sizes, used as the progress total.
        /// </summary>
        public long TotalBytes { get; private set; }

        public IsoImage(string path)
        {
            this.stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // 0 covers a user image already extracted from the XGD.
                byte[] descriptor = null;
                // The descriptor lies 65536 bytes into the partition, so candidate 0x02080000
                // reads at 0x02090000; the first candidate with the opening signature wins.
                foreach (long candidate in new long[] { 0L, 0x02080000L, 0xFD90000L, 0x02000000L })
                {
                    // Skips candidates past the end so a small image does not make Read throw.
                    if (candidate + 65536 + 2048 > stream.Length) continue;
                    byte[] d = Read(candidate + 65536, 2048);
                    if (Encoding.ASCII.GetString(d, 0, 20) == "MICROSOFT*XBOX*MEDIA")
                    {
                        // A matching opening signature with a bad closing one fails outright
                        // rather than trying the next candidate.
                        if (Encoding.ASCII.GetString(d, 2028, 20) != "MICROSOFT*XBOX*MEDIA")
                            throw new InvalidDataException("Invalid closing XDVDFS signature.");
                        this.partition = candidate;
                        descriptor = d;
                        break;
                    }
                }
                if (descriptor == null)
                    throw new InvalidDataException("The ISO does not contain a recognized Xbox partition.");
                ReadDirectory(BitConverter.ToUInt32(descriptor, 20), BitConverter.ToUInt32(descriptor, 24), "", 0);
                // Root entries are stored without a prefix, so this matches only a root
                // default.xex.
                if (!names.Contains("default.xex"))
                    throw new InvalidDataException("default.xex was not found at the ISO root.");
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private byte[] Read(long offset, int count)
        {
            // Written as offset > Length - count so the check cannot overflow the way offset +
            // count could.
            if (offset < 0 || count < 0 || offset > stream.Length - count)
                throw new InvalidDataException("The ISO is truncated or contains invalid offsets.");
            stream.Position = offset;
            byte[] result = new byte[count];
            int done = 0;
            // Loops because Stream.Read may return fewer bytes than asked.
            while (done < count)
            {
                int n = stream.Read(result, done, count - done);
                if (n == 0) throw new EndOfStreamException("Incomplete ISO read.");
                done += n;
            }
            return result;
        }

        private static void ValidateName(string name)
        {
            if (name.Length == 0 || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.EndsWith(".") || name.EndsWith(" "))
                throw new InvalidDataException("Invalid filename in the ISO.");
            // Only the part before the first dot is checked, so "con.txt" and "LPT1.bin" fail
            // while "COM10" passes the length-4 test.
            string upper = name.Split('.')[0].ToUpperInvariant();
            if (upper == "CON" || upper == "PRN" || upper == "AUX" || upper == "NUL" || upper == "CONIN$" || upper == "CONOUT$"
                || (upper.Length == 4 && (upper.StartsWith("COM") || upper.StartsWith("LPT")) && upper[3] >= '0' && upper[3] <= '9'))
                throw new InvalidDataException("Windows device names are not allowed in the ISO.");
        }

        /// <summary>
        /// A directory table is a binary tree of entries at 4-byte-aligned offsets; it is walked
        /// with an explicit stack, and recursion happens only for subdirectories, capped at 64
        /// levels and 16 MiB per table.
        /// </summary>
        private void ReadDirectory(uint sector, uint size, string prefix, int depth)
        {
            if (depth > 64 || size > (16u << 20) || !directories.Add(sector)) throw new InvalidDataException("Cyclic or excessive directory structure in the ISO.");
            // An empty directory still stays recorded in directories.
            if (size == 0) return;
            byte[] dir = Read(checked(partition + (long)sector * 2048), (int)size);
            Stack<int> pending = new Stack<int>();
            pending.Push(0);
            HashSet<int> visited = new HashSet<int>();
            while (pending.Count != 0)
            {
                int offset = pending.Pop();
                // visited stops loops inside one table; 14 is the fixed header length before the
                // name.
                if (!visited.Add(offset) || offset < 0 || offset > dir.Length - 14) throw new InvalidDataException("Invalid ISO file tree.");
                // Entry layout: left child at 0, right child at 2, sector at 4, size at 8,
                // attributes at 12, name length at 13, name from 14.
                int namelen = dir[offset + 13];
                if (namelen == 0 || offset + 14 + namelen > dir.Length) throw new InvalidDataException("Truncated filename in the ISO.");
                for (int j = 0; j < namelen; j++) if (dir[offset + 14 + j] < 32 || dir[offset + 14 + j] > 126) throw new InvalidDataException("Unsupported filename encoding in this ISO.");
                string name = Encoding.ASCII.GetString(dir, offset + 14, namelen);
                ValidateName(name);
                string full = prefix.Length == 0 ? name : prefix + "/" + name;
                // Directories are added too, so the 200000 cap counts both kinds and a file cannot
                // share a directory's path.
                if (!names.Add(full) || names.Count > 200000) throw new InvalidDataException("Duplicate files or excessive file count in the ISO.");
                uint sect = BitConverter.ToUInt32(dir, offset + 4);
                uint bytes = BitConverter.ToUInt32(dir, offset + 8);
                long abs = checked(partition + (long)sect * 2048);
                // Ensures abs + bytes stays within the image without computing the sum.
                if (abs > stream.Length - bytes) throw new InvalidDataException("File outside ISO bounds.");
                if ((dir[offset + 12] & 0x10) != 0) ReadDirectory(sect, bytes, full, depth + 1);
                else { files.Add(new Entry { Name = full, Offset = abs, Size = bytes }); TotalBytes = checked(TotalBytes + bytes); }
                // Child links are in 4-byte units, so a stored 3 means byte 12; 0 means no child.
                int left = BitConverter.ToUInt16(dir, offset) * 4;
                int right = BitConverter.ToUInt16(dir, offset + 2) * 4;
                if (right != 0) pending.Push(right);
                // Left is pushed last so it is popped first, giving node, left subtree, right
                // subtree order in files.
                if (left != 0) pending.Push(left);
            }
        }

        public void VerifySupportedGame()
        {
            Entry xex = files.Find(delegate(Entry e) { return e.Name.Equals("default.xex", StringComparison.OrdinalIgnoreCase); });
            // The size limits keep the whole-file buffer bounded and the int cast below valid.
            if (xex == null || xex.Size < 24 || xex.Size > 256L << 20)
                throw new InvalidDataException("Missing or invalid Xbox executable.");
            byte[] data = Read(xex.Offset, (int)xex.Size);
            string actual;
            using (SHA256 sha = SHA256.Create())
                actual = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            if (actual != SupportedXexSha256)
                throw new InvalidDataException("This game edition is not supported by this build. default.xex SHA-256: " + actual);
        }

        public void ExtractFresh(string destination, CancellationToken cancellation, Action<long, long, string> progress)
        {
            VerifySupportedGame();
            cancellation.ThrowIfCancellationRequested();
            // A trailing separator makes the StartsWith check below reject siblings such as
            // "game2" next to a root "game".
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Refusing an existing target keeps extracted files from mixing with older ones.
            if (Directory.Exists(root) || File.Exists(destination)) throw new IOException("The temporary installation folder already exists; choose a new folder.");
            string parent = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            // Checks every existing ancestor up to the volume root for reparse points.
            while (!string.IsNullOrEmpty(parent))
            {
                if (Directory.Exists(parent) && (File.GetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("The installation folder cannot traverse links or junctions.");
                parent = Path.GetDirectoryName(parent);
            }
            Directory.CreateDirectory(root);
            byte[] buffer = new byte[1 << 20];
            long done = 0;
            foreach (Entry e in files)
            {
                cancellation.ThrowIfCancellationRequested();
                string target = Path.GetFullPath(Path.Combine(root, e.Name.Replace('/', Path.DirectorySeparatorChar)));
                // Names were validated on load, but each combined path is still confined to root.
                if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path outside the installation.");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Positioned once per file; the inner loop depends on uninterrupted sequential
                // reads from here.
                stream.Position = e.Offset;
                // CreateNew fails if a second entry maps to an existing file.
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    long left = e.Size;
                    while (left != 0)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        int n = stream.Read(buffer, 0, (int)Math.Min(left, buffer.Length));
                        if (n == 0) throw new EndOfStreamException("ISO read interrupted during extraction.");
                        output.Write(buffer, 0, n);
                        left -= n;
                        done += n;
                        // Called after each chunk of up to 1 MiB with bytes so far, TotalBytes and
                        // the current name.
                        if (progress != null) progress(done, TotalBytes, e.Name);
                    }
                    // Flush(true) pushes the file's data to disk before the next file starts.
                    output.Flush(true);
                }
            }
        }

        public void Dispose() { stream.Dispose(); }
    }
}
