/*
 * Adds five callout samples, taken from level voice banks, to every voice bank so that each bank
 * holds them at indices 216 to 220. Ensure checks each bank's untouched bytes (the backup if
 * present) against a fixed SHA-256. Merge then rebuilds the bank through Parse, padding it with
 * placeholder samples up to 216 entries. Banks already in that form are left alone, other banks
 * are accepted only if untouched or equal to the Legacy layout, and every bank is checked before
 * any is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CosmicRecompi {
    internal static class UltimateVoicePatch {
        /// <summary>
        /// Position i pairs with donors[i] in Ensure, and the same order fills the slots from 216
        /// onward.
        /// </summary>
        private static readonly string[] Prefixes = { "ult_bigchill_name_callout_", "ult_echoecho_name_callout_", "ult_humongousaur_name_callout_", "ult_swampfire_name_callout_", "ult_spidermonkey_name_callout_" };
        /// <summary>
        /// SHA-256 hex digest of each untouched vo_eng.xbx, keyed by its folder under the game
        /// path.
        /// </summary>
        private static readonly Dictionary<string,string> Originals = new Dictionary<string,string>{
            {"global","42cdd4c886e4a0cc56206f20ad9a9a0080e89d5babbb2bc0721cde086862cc4b"},{"l_chin","19bf511afdd82219e4be10e1c2735870f0f1f68ceaf53193eab9cfac005b3b68"},{"l_mili","8e3230afdb35cc0da0f7979d6295127e9f3192bca5e77677372dfb9d870ead6f"},{"l_pari","50e74e005279e7a334fc85c09952e594d0685cc6d13905ab812d18403ab3cc32"},{"l_romd","f8ee9e2888b3da2a3873c559c147d07b427e94e83834a63f8039036d42bba8f5"},{"l_romn","37b24609914995e179e39f6cffcf4aa5c57ea7b309759eaea7e915738c4ce54b"},{"l_rush","7be743e733f711b827c2ab74b7c278f92b5630bc5c42c84ad17e87e947dcd796"},{"l_tokd","87ccefd9a01dd4bc115aa88093d0ddda83186c8f10266dc6d8ebfa47c34b5532"},{"l_tokn","701d309ff46dd201580a845abec86703cc348b744b2efb629d5b9cabf0156c1b"}
        };
        /// <summary>
        /// Reads in host byte order through BitConverter; the checked cast throws OverflowException
        /// for values above int.MaxValue.
        /// </summary>
        private static int ReadInt(byte[] b, int p) { return checked((int)BitConverter.ToUInt32(b, p)); }
        private static void Put(byte[] b, int p, int n) { Buffer.BlockCopy(BitConverter.GetBytes(n), 0, b, p, 4); }
        private static byte[] Slice(byte[] b, int p, int n) { var v = new byte[n]; Buffer.BlockCopy(b, p, v, 0, n); return v; }
        internal static string Hash(byte[] b) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
        private sealed class Sample { internal string Name; internal byte[] Header; internal byte[] Data; }
        /// <summary>
        /// The 48-byte header holds the sample count at 4, the header-area size at 8 and the
        /// data-area size at 12; per-sample headers follow, then sample data in the same order.
        /// Each sample header starts with its own 16-bit length (at least 80), then a 30-byte
        /// zero-padded name at 2, with the data size at 36 as a multiple of 2048.
        /// </summary>
        private static List<Sample> Parse(byte[] b) {
            if (b.Length < 48 || Encoding.ASCII.GetString(b, 0, 4) != "FSB4" || ReadInt(b, 16) != 262144 || ReadInt(b, 20) != 64) throw new InvalidDataException("Unsupported voice bank format.");
            int n = ReadInt(b, 4), header = ReadInt(b, 8), data = ReadInt(b, 12);
            if (n > 10000 || 48L + header + data != b.Length) throw new InvalidDataException("Invalid voice bank bounds.");
            int p = 48, d = 48 + header; var output = new List<Sample>();
            for (int i = 0; i < n; i++) {
                if (p + 80 > 48 + header) throw new InvalidDataException("Truncated voice header.");
                int h = BitConverter.ToUInt16(b, p), size = ReadInt(b, p + 36);
                if (h < 80 || h > 48 + header - p || size > b.Length - d || size % 2048 != 0) throw new InvalidDataException("Invalid voice sample bounds/alignment.");
                output.Add(new Sample { Name = Encoding.ASCII.GetString(b, p + 2, 30).TrimEnd('\0'), Header = Slice(b,p,h), Data = Slice(b,d,size) });
                p += h; d += size;
            }
            // Everything must be consumed exactly: the data ends at the file end, and the header
            // area ends on a 32-byte boundary with fewer than 32 bytes, all zero, after the last
            // header.
            if (d != b.Length || p > 48 + header || 48 + header - p >= 32 || (48 + header) % 32 != 0) throw new InvalidDataException("Invalid voice bank padding.");
            for (int i = p; i < 48 + header; i++) if (b[i] != 0) throw new InvalidDataException("Nonzero voice bank padding.");
            return output;
        }
        /// <summary>
        /// Picks exactly one prefix-matching sample from each donor and returns the bank with those
        /// five at slots 216 to 220.
        /// </summary>
        internal static byte[] Merge(byte[] original, byte[][] donors) {
            var destination = Parse(original);
            var replacements = new List<Sample>();
            for (int i = 0; i < Prefixes.Length; i++) {
                Sample match = null;
                foreach (var sample in Parse(donors[i])) if (sample.Name.StartsWith(Prefixes[i], StringComparison.Ordinal)) { if (match != null) throw new InvalidDataException("Ambiguous Ultimate callout."); match = sample; }
                if (match == null) throw new InvalidDataException("Missing Ultimate callout.");
                replacements.Add(match);
            }
            // A bank that already has 221 samples is accepted only if those slots match the chosen
            // callouts by name and data hash, and it is then returned unchanged, so repeated runs
            // change nothing.
            if (destination.Count == 216 + Prefixes.Length) { for (int i = 0; i < Prefixes.Length; i++) if (destination[216+i].Name != replacements[i].Name || Hash(destination[216+i].Data) != Hash(replacements[i].Data)) throw new InvalidDataException("Unexpected fixed callout slots."); return original; }
            if (destination.Count > 216) throw new InvalidDataException("Unsupported original sample count.");
            // Shorter banks are filled to 216 entries with copies of the first callout. Each copy
            // gets that callout's header with its name field cleared and set to a numbered
            // placeholder of at most 24 characters, plus the same data.
            while (destination.Count < 216) {
                byte[] header = (byte[])replacements[0].Header.Clone();
                Array.Clear(header, 2, 30);
                byte[] name = Encoding.ASCII.GetBytes("cosmic_voice_padding_" + destination.Count);
                Buffer.BlockCopy(name, 0, header, 2, name.Length);
                destination.Add(new Sample { Name = Encoding.ASCII.GetString(name), Header = header, Data = replacements[0].Data });
            }
            destination.AddRange(replacements);
            int headerBytes = 0, dataBytes = 0; foreach (var sample in destination) { headerBytes = checked(headerBytes + sample.Header.Length); dataBytes = checked(dataBytes + sample.Data.Length); }
            // Rounds the header area so that 48 plus its size is a multiple of 32, as Parse
            // requires. Example: 17690 header bytes end at 17738, which rounds up to 17760, giving
            // 17712.
            headerBytes = checked(((48 + headerBytes + 31) / 32) * 32 - 48);
            // The new array starts zero-filled, so the padding after the last header is already
            // zero.
            var output = new byte[checked(48 + headerBytes + dataBytes)];
            Buffer.BlockCopy(original, 0, output, 0, 48);
            Put(output, 4, destination.Count); Put(output, 8, headerBytes); Put(output, 12, dataBytes);
            int hp = 48, dp = 48 + headerBytes;
            foreach (var sample in destination) { Buffer.BlockCopy(sample.Header, 0, output, hp, sample.Header.Length); hp += sample.Header.Length; Buffer.BlockCopy(sample.Data, 0, output, dp, sample.Data.Length); dp += sample.Data.Length; }
            // Re-parsing throws on any inconsistency; the returned list is unused.
            Parse(output);
            return output;
        }
        /// <summary>
        /// Appends every prefix-matching donor sample whose name is not yet present, with no
        /// padding to 216 and no final check; Ensure uses it only to recognize a bank already in
        /// this layout.
        /// </summary>
        private static byte[] Legacy(byte[] original, byte[][] donors) {
            var destination = Parse(original);
            var names = new HashSet<string>();
            foreach (var sample in destination) names.Add(sample.Name);
            for (int i = 0; i < Prefixes.Length; i++) foreach (var sample in Parse(donors[i])) if (sample.Name.StartsWith(Prefixes[i], StringComparison.Ordinal) && names.Add(sample.Name)) destination.Add(sample);
            int headerBytes = 0, dataBytes = 0; foreach (var sample in destination) { headerBytes += sample.Header.Length; dataBytes += sample.Data.Length; }
            headerBytes = ((48 + headerBytes + 31) / 32) * 32 - 48;
            var output = new byte[48 + headerBytes + dataBytes];
            Buffer.BlockCopy(original, 0, output, 0, 48);
            Put(output, 4, destination.Count); Put(output, 8, headerBytes); Put(output, 12, dataBytes);
            int hp = 48, dp = 48 + headerBytes;
            foreach (var sample in destination) { Buffer.BlockCopy(sample.Header, 0, output, hp, sample.Header.Length); hp += sample.Header.Length; Buffer.BlockCopy(sample.Data, 0, output, dp, sample.Data.Length); dp += sample.Data.Length; }
            return output;
        }
        internal static void Ensure(string game) {
            var originals = new Dictionary<string,byte[]>(); var paths = new Dictionary<string,string>();
            // Reading the backup when it exists means the hash check always sees untouched bytes;
            // a mismatch throws before anything is written.
            foreach (var expected in Originals) { string path = Path.Combine(game, expected.Key, "vo", "vo_eng.xbx"), backup = path + ".cosmic-voice-original"; byte[] value = File.ReadAllBytes(File.Exists(backup) ? backup : path); if (Hash(value) != expected.Value) throw new IOException("Unsupported or modified original voice bank: " + expected.Key); originals.Add(expected.Key, value); paths.Add(expected.Key, path); }
            byte[][] donors = { originals["l_chin"], originals["l_mili"], originals["l_romd"], originals["l_pari"], originals["l_rush"] };
            var replacements = new Dictionary<string,byte[]>();
            // A bank already equal to its merge is skipped; otherwise it must be untouched or
            // equal to the Legacy result, or the run stops.
            foreach (var entry in originals) { byte[] replacement = Merge(entry.Value, donors); string path = paths[entry.Key], current = Hash(File.ReadAllBytes(path)); if (current == Hash(replacement)) continue; if (current != Hash(entry.Value) && current != Hash(Legacy(entry.Value, donors))) throw new IOException("Another patch modified the voice bank: " + entry.Key); replacements.Add(entry.Key, replacement); }
            // Writes begin only after every bank has passed its checks, so a rejected bank leaves
            // all files unchanged. The backup is created once, and the new bytes are swapped in
            // through a staged file.
            foreach (var entry in replacements) { string path = paths[entry.Key], backup = path + ".cosmic-voice-original", staged = path + ".cosmic-voice-new"; if (!File.Exists(backup)) File.WriteAllBytes(backup, originals[entry.Key]); File.WriteAllBytes(staged, entry.Value); File.Replace(staged, path, null); }
        }
    }
}
