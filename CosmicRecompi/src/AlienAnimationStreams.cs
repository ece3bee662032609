/*
 * Rebuilds the streamed animation banks in each level folder so that clips held only in other
 * archives are copied into the bank. Parse reads the big-endian container (a fixed header, 12-byte
 * index records and a data area) used by the banks and by the nested clip and channel archives
 * inside them. Merge keeps the bank's own entries first. It then converts clips from each donor
 * archive with ConvertClip, which appends the channel blocks a clip references and turns its
 * channel indices into offsets, optionally recomputing the time range with TimeRange. Ensure picks
 * the donor archives for each level, keeps a backup written once, and swaps in the merged file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace CosmicRecompi
{
    internal static class AlienAnimationStreams
    {
        /// <summary>
        /// One index record after parsing: its 32-bit key and a private copy of the bytes it points
        /// at.
        /// </summary>
        private sealed class Entry {
            public uint Key;
            public byte[] Data;
        }

        /// <summary>
        /// Reads a big-endian 32-bit word and throws InvalidDataException, rather than an index
        /// error, when fewer than four bytes remain at p.
        /// </summary>
        private static uint Read(byte[] b, int p) {
            if (p < 0 || p > b.Length - 4) throw new InvalidDataException("Truncated animation archive.");
            return (uint)((b[p] << 24) | (b[p + 1] << 16) | (b[p + 2] << 8) | b[p + 3]);
        }

        /// <summary>
        /// The checked cast throws OverflowException for words above int.MaxValue, so sizes and
        /// offsets read through this are never negative.
        /// </summary>
        private static int ReadInt(byte[] b, int p) { return checked((int)Read(b, p)); }
        private static void Put(byte[] b, int p, uint v) {
            b[p] = (byte)(v >> 24); b[p + 1] = (byte)(v >> 16); b[p + 2] = (byte)(v >> 8); b[p + 3] = (byte)v;
        }
        /// <summary>
        /// Writes at the stream's current position, so it overwrites existing bytes when Position
        /// has been moved back.
        /// </summary>
        private static void Word(Stream s, uint v) { var w = new byte[4]; Put(w, 0, v); s.Write(w, 0, 4); }

        /// <summary>
        /// Returns records in index order with duplicates kept, and callers decide which key wins.
        /// The words at 8 and 36 are both entry counts and must agree, and the word at 48 must be
        /// the 12-byte record size. The record table starts 32 bytes past the value at 44, and
        /// record offsets are relative to the data start stored at 28.
        /// </summary>
        private static List<Entry> Parse(byte[] b) {
            if (Read(b, 0) != 0x76617073u || Read(b, 4) != 0x00010003u) throw new InvalidDataException("Unsupported animation archive.");
            int n = ReadInt(b, 36), e = checked(32 + ReadInt(b, 44)), d = ReadInt(b, 28);
            // Example: with 3 entries and 48 stored at 44, the records occupy bytes 80 to 115, so
            // the data start must be at least 116 and within the file.
            if (n != ReadInt(b, 8) || ReadInt(b, 48) != 12 || n > 100000 || checked(e + n * 12) > d || d > b.Length) throw new InvalidDataException("Invalid animation index.");
            var r = new List<Entry>();
            for (int i = 0; i < n; i++) {
                // Each record holds a key, a size and an offset from the data start; the size
                // check keeps the copied slice inside the buffer.
                int o = checked(e + i * 12), z = ReadInt(b, o + 4), s = checked(d + ReadInt(b, o + 8));
                if (s > b.Length - z) throw new InvalidDataException("Invalid animation record.");
                byte[] record = new byte[z]; Buffer.BlockCopy(b, s, record, 0, z);
                r.Add(new Entry { Key = Read(b, o), Data = record });
            }
            return r;
        }

        /// <summary>
        /// Reinterprets the word's bits as a float; GetBytes and ToSingle use the same host byte
        /// order, so the bits pass through unchanged.
        /// </summary>
        private static float Float(byte[] b, int p) { return BitConverter.ToSingle(BitConverter.GetBytes(Read(b, p)), 0); }
        private static void PutFloat(byte[] b, int p, float value) { Put(b, p, BitConverter.ToUInt32(BitConverter.GetBytes(value), 0)); }

        /// <summary>
        /// Walks every channel index in the table at 216 (12 bytes per unit of the count at 72). It
        /// takes the first and last key time of each channel and writes the smallest first time and
        /// the largest last time as big-endian floats at 64 and 68 of target.
        /// </summary>
        private static void TimeRange(byte[] clip, List<Entry> channels, byte[] target) {
            float min = 1e7f, max = -1e7f;
            int bones = ReadInt(clip, 72);
            if (bones < 0 || checked(216 + bones * 12) > clip.Length) throw new InvalidDataException("Invalid timed animation bone count.");
            for (int p = 216; p < 216 + bones * 12; p += 4) {
                uint c = Read(clip, p);
                if (c == uint.MaxValue) continue;
                if (c >= channels.Count) throw new InvalidDataException("Invalid timed animation channel.");
                byte[] d = channels[(int)c].Data;
                if (d.Length < 8) throw new InvalidDataException("Truncated animation timing header.");
                // In the channel header, byte 0 selects the time format, byte 1 gives the key
                // stride in words, and bytes 4 and 5 hold the big-endian key count.
                int count = (d[4] << 8) | d[5], stride = d[1] * 4;
                if (count == 0 || stride == 0) throw new InvalidDataException("Invalid animation timing stride.");
                // With format 16 each time is one byte at 15 plus k strides, times 160; otherwise
                // it is a 4-byte float at 8 plus k strides. Example: format 16 with stride byte 2
                // and 3 keys reads bytes 15 and 31, so the channel needs at least 32 bytes.
                int first = d[0] == 16 ? 15 : 8;
                int last = checked(first + (count - 1) * stride);
                if (last > d.Length - (d[0] == 16 ? 1 : 4)) throw new InvalidDataException("Animation timing outside channel.");
                float a = d[0] == 16 ? d[first] * 160f : Float(d, first);
                float b = d[0] == 16 ? d[last] * 160f : Float(d, last);
                if (float.IsNaN(a) || float.IsInfinity(a) || float.IsNaN(b) || float.IsInfinity(b)) throw new InvalidDataException("Non-finite animation time.");
                min = Math.Min(min, a);
                max = Math.Max(max, b);
            }
            // If every index is uint.MaxValue, the starting values 1e7 and -1e7 are written
            // unchanged.
            PutFloat(target, 64, min);
            PutFloat(target, 68, max);
        }

        /// <summary>
        /// Flattens one donor clip into a standalone block. The clip bytes come first, and their
        /// length must equal 216 plus 12 per unit of the count at 76. Each referenced channel's
        /// data follows, and the clip's channel indices become byte offsets from the block's start.
        /// </summary>
        private static byte[] ConvertClip(byte[] clip, List<Entry> channels, bool reconstructTiming) {
            int frames = ReadInt(clip, 76);
            if (clip.Length != checked(216 + frames * 12)) throw new InvalidDataException("Unsupported resident animation layout.");
            using (var output = new MemoryStream()) {
                // TimeRange reads the untouched clip and writes only into this copy.
                byte[] fixedPart = (byte[])clip.Clone();
                if (reconstructTiming) TimeRange(clip, channels, fixedPart);
                output.Write(fixedPart, 0, fixedPart.Length);
                var offsets = new Dictionary<uint,uint>();
                // Visits the single word at 80, then every word from 216 to the end; the step
                // expression jumps from 80 straight to 216.
                for (int p = 80; p < clip.Length; p = p == 80 ? 216 : p + 4) {
                    uint c = Read(clip, p);
                    if (c == uint.MaxValue) continue;
                    if (c >= channels.Count) throw new InvalidDataException("Invalid animation channel index.");
                    uint index;
                    // A channel used by several slots is appended once, and later slots reuse its
                    // recorded offset.
                    if (!offsets.TryGetValue(c, out index)) {
                        // The previous pass left Position inside the clip, so it is moved to the
                        // end before zero-padding to a 4-byte boundary. Example: a 228-byte clip
                        // puts its first channel at 228; a 10-byte channel then ends at 238, so
                        // the next one starts at 240.
                        output.Position = output.Length;
                        while ((output.Length & 3) != 0) output.WriteByte(0);
                        index = checked((uint)output.Length);
                        offsets[c] = index;
                        byte[] d = channels[(int)c].Data;
                        output.Write(d, 0, d.Length);
                    }
                    // Overwrites the channel index in place with the offset of its data.
                    output.Position = p;
                    Word(output, index);
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Builds a bank from original plus clips found in archives. Keys are first-come: the
        /// original's own entries win, then each archive in order. An archive contributes only if
        /// it has an entry keyed 13 (a nested archive of clips), and it must then also have entry
        /// 9, the nested channel archive those clips index.
        /// </summary>
        internal static byte[] Merge(byte[] original, IEnumerable<byte[]> archives, bool reconstructTiming = true) {
            if (Read(original, 20) != 13) throw new InvalidDataException("Expected a streamed animation bank.");
            var dictionary = new Dictionary<uint,byte[]>();
            foreach (var entry in Parse(original)) if (!dictionary.ContainsKey(entry.Key)) dictionary.Add(entry.Key, entry.Data);
            foreach (var bytes in archives) {
                byte[] data = null, channels = null;
                foreach (var entry in Parse(bytes)) {
                    // If an archive holds several entries keyed 13 or 9, the last one seen is
                    // used.
                    if (entry.Key == 13) data = entry.Data;
                    if (entry.Key == 9) channels = entry.Data;
                }
                if (data == null) continue;
                if (channels == null) throw new InvalidDataException("Animation channels missing.");
                var channelEntries = Parse(channels);
                foreach (var entry in Parse(data)) if (!dictionary.ContainsKey(entry.Key)) dictionary.Add(entry.Key, ConvertClip(entry.Data, channelEntries, reconstructTiming));
            }
            // The big-endian 16-bit value at 12 is a power-of-two exponent, and only alignments
            // from 16 to 65536 bytes are accepted.
            int alignment = 1 << ((original[12] << 8) | original[13]);
            if (alignment < 16 || alignment > 65536) throw new InvalidDataException("Invalid animation alignment.");
            // The bucket count is the entry count rounded up to a multiple of 4, so 5 entries give
            // 8 buckets.
            int count = dictionary.Count, buckets = ((count + 3) / 4) * 4;
            var keys = new List<uint>(dictionary.Keys);
            // Sorting by remainder and then by key keeps each bucket's keys contiguous in the
            // record table.
            keys.Sort((a,b) => { int c = (a % (uint)buckets).CompareTo(b % (uint)buckets); return c != 0 ? c : a.CompareTo(b); });
            using (var index = new MemoryStream())
            using (var dataArea = new MemoryStream()) {
                // The index header starts as a copy of bytes 32 to 63 of the original. Its first
                // five words become the bucket count, the entry count, 32, the record-table offset
                // relative to byte 32, and the record size; bytes 20 to 31 keep the original's
                // values.
                byte[] header = new byte[32]; Buffer.BlockCopy(original, 32, header, 0, 32);
                Put(header, 0, (uint)buckets); Put(header, 4, (uint)count); Put(header, 8, 32); Put(header, 12, checked((uint)(32 + buckets * 4))); Put(header, 16, 12);
                index.Write(header, 0, 32);
                // Each bucket word is the sorted position of its first key, or count when no key
                // remains. Example: 4 buckets with keys sorted as 4, 1, 6 give 0, 1, 2, 3.
                for (uint b = 0; b < buckets; b++) { int first = 0; while (first < count && keys[first] % (uint)buckets < b) first++; Word(index, checked((uint)first)); }
                foreach (uint key in keys) {
                    while ((dataArea.Length % alignment) != 0) dataArea.WriteByte(0);
                    Word(index, key); Word(index, checked((uint)dictionary[key].Length)); Word(index, checked((uint)dataArea.Length));
                    dataArea.Write(dictionary[key], 0, dictionary[key].Length);
                }
                // The data area starts at the first alignment boundary after the index. Example: 3
                // entries and 4 buckets make an 84-byte index, which ends at 116, so with 16-byte
                // alignment the data starts at 128.
                int dataOffset = checked((32 + (int)index.Length + alignment - 1) / alignment * alignment);
                var output = new byte[checked(dataOffset + (int)dataArea.Length)];
                Buffer.BlockCopy(original, 0, output, 0, 32);
                // The outer header keeps the original's other fields; only the count, the
                // data-area length and the data offset are replaced.
                Put(output, 8, checked((uint)count)); Put(output, 16, checked((uint)dataArea.Length)); Put(output, 28, checked((uint)dataOffset));
                Buffer.BlockCopy(index.ToArray(), 0, output, 32, checked((int)index.Length));
                Buffer.BlockCopy(dataArea.ToArray(), 0, output, dataOffset, (int)dataArea.Length);
                // Parsing the result again throws if the rebuilt layout is inconsistent; the
                // parsed list is discarded.
                Parse(output);
                return output;
            }
        }

        /// <summary>
        /// For every l_* folder, rebuilds each a_*_s.xbx bank from its backup, or from the bank
        /// itself when no backup exists yet. Merge keeps the first archive that holds a key, so
        /// list order sets precedence: the shared global archives, then g_fa, then the level's own
        /// g_*.xbx files in ordinal order.
        /// </summary>
        internal static void Ensure(string game) {
            string[] suffixes = { "ad", "af", "bc", "ec", "hm", "nr", "ra", "sf", "sm", "ts", "wh" };
            var shared = new List<byte[]>();
            foreach (string suffix in suffixes) shared.Add(File.ReadAllBytes(Path.Combine(game, "global", "g_" + suffix + ".xbx")));
            // joint snapshots the eleven archives read so far; standard, taken after the next
            // five, holds sixteen; shared finally also gets a_plyr.
            var joint = new List<byte[]>(shared);
            foreach (string suffix in new[] { "ubc", "uec", "uhm", "usf", "usm" }) shared.Add(File.ReadAllBytes(Path.Combine(game, "global", "g_" + suffix + ".xbx")));
            var standard = new List<byte[]>(shared);
            shared.Add(File.ReadAllBytes(Path.Combine(game, "global", "a_plyr.xbx")));
            foreach (string directory in Directory.GetDirectories(game, "l_*")) {
                var databases = new List<byte[]>(shared);
                // singleDatabase, joints and standards only serve to recognize files already built
                // from them; databases, the only list with g_fa, produces what is written.
                var singleDatabase = new List<byte[]>(shared);
                databases.Add(File.ReadAllBytes(Path.Combine(game, "global", "g_fa.xbx")));
                var joints = new List<byte[]>(joint);
                var standards = new List<byte[]>(standard);
                string[] files = Directory.GetFiles(directory, "g_*.xbx");
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files) {
                    byte[] database = File.ReadAllBytes(file);
                    databases.Add(database);
                    singleDatabase.Add(database);
                    joints.Add(database);
                    standards.Add(database);
                }
                foreach (string animation in Directory.GetFiles(directory, "a_*_s.xbx")) {
                    string original = animation + ".cosmic-animation-original", staged = animation + ".cosmic-animation-new";
                    byte[] archive = File.ReadAllBytes(File.Exists(original) ? original : animation), merged = Merge(archive, databases);
                    byte[] current = File.ReadAllBytes(animation);
                    // The bank already matches the intended result, so nothing is written.
                    using (SHA256 sha = SHA256.Create()) if (Convert.ToBase64String(sha.ComputeHash(current)) == Convert.ToBase64String(sha.ComputeHash(merged))) continue;
                    // With a backup present, the current file must equal the backup or a merge
                    // from one of the other lists (the joint list without timing reconstruction);
                    // anything else stops the run with an IOException.
                    if (File.Exists(original)) {
                        using (SHA256 sha = SHA256.Create()) {
                            string hash = Convert.ToBase64String(sha.ComputeHash(current));
                            bool recognized = hash == Convert.ToBase64String(sha.ComputeHash(archive))
                                || hash == Convert.ToBase64String(sha.ComputeHash(Merge(archive, singleDatabase)))
                                || hash == Convert.ToBase64String(sha.ComputeHash(Merge(archive, joint, false)))
                                || hash == Convert.ToBase64String(sha.ComputeHash(Merge(archive, joints)))
                                || hash == Convert.ToBase64String(sha.ComputeHash(Merge(archive, standards)));
                            if (!recognized) throw new IOException("Another patch modified the animation bank: " + Path.GetFileName(animation));
                        }
                    }
                    // The backup is written only once, so it keeps the bytes first read from the
                    // bank.
                    if (!File.Exists(original)) File.WriteAllBytes(original, archive);
                    File.WriteAllBytes(staged, merged);
                    // Writing a separate file first and then calling File.Replace means a failed
                    // write never leaves a half-written bank.
                    File.Replace(staged, animation, null);
                }
            }
        }
    }
}
