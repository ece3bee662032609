/*
 * Rewrites the eight level voice scripts and the global sounds.ddf so five callout sounds use new
 * ids. It follows the same verify, back up and replace steps as the mission-script patch. Sounds
 * edits the sounds.ddf text directly, and the level scripts go through
 * AllAliensPatch.VoiceResolver. Ensure checks all nine files against pinned hashes before changing
 * any of them, so one unknown file version aborts the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace CosmicRecompi {
    internal static class UltimateVoiceLinks {
        internal static byte[] Sounds(byte[] original) {
            string text = Encoding.UTF8.GetString(original);
            // Order matters: the name at index i gets id 216 + i, so bigchill takes 216 and
            // spidermonkey 220.
            string[] names = new string[] { "bigchill", "echoecho", "humongousaur", "swampfire", "spidermonkey" };
            for (int i = 0; i < names.Length; i++) {
                // Groups 1 and 3 keep the text around the id, so only the digits in group 2
                // change, e.g. id="123" becomes id="216".
                string pattern = "(<sound name=\"ult_" + names[i] + "_name_callout_01\" id=\")([0-9]+)(\" bank=\"voice\")";
                var regex = new System.Text.RegularExpressions.Regex(pattern);
                // Exactly one match is required, so the rewrite cannot silently skip a descriptor
                // or renumber two.
                if (regex.Matches(text).Count != 1) throw new InvalidDataException("Missing/duplicate callout descriptor.");
                int slot = 216 + i;
                text = regex.Replace(text, m => m.Groups[1].Value + slot + m.Groups[3].Value);
            }
            return Encoding.UTF8.GetBytes(text);
        }
        /// <summary>
        /// Pinned hash of each untouched level voice script, keyed by its path under the game
        /// folder with forward slashes.
        /// </summary>
        static readonly Dictionary<string, string> Pins = new Dictionary<string, string> { { "l_chin/scripts/vo_chin.ds", "1d2aac44a13669072ea2094abc2071399ace500957520632183775bb2b330ecd" }, { "l_mili/scripts/vo_mili.ds", "66892c113583cc4b3eed852029c41ef419a0b93f0a365e06d52636fe7ca2b055" }, { "l_pari/scripts/vo_pari.ds", "1c8b95f6f97037c3408bcbdad95419d4f6f0a6344e128ec7af9756eeee01ec20" }, { "l_romd/scripts/vo_romd.ds", "456a4e6963a4bb67af0dcdf754d0872133a22849013785e6723535afc236b1d9" }, { "l_romn/scripts/vo_romn.ds", "c368625d46e44d98183aeb5cca03f0e683c3b001b63cbbb49cd8e0594d93f07b" }, { "l_rush/scripts/vo_rush.ds", "be92d4ab8fbaae30b9bf55865a03d14cb1279ca725964150b16f828a08974b7e" }, { "l_tokd/scripts/vo_tokd.ds", "17d629227869af4160c95061ff4e1dbb06a45a80006575f673b4188b19503456" }, { "l_tokn/scripts/vo_tokn.ds", "89478a2cae882cfe642a7d73030cf3404bb04bf25c11efce20219e7ddc3f87c8" } };
        internal static void Ensure(string game) {
            var edits = new Dictionary<string, byte[]>();
            var originals = new Dictionary<string, byte[]>();
            // Copies Pins before adding sounds.ddf so the static table stays unchanged and a
            // second call does not fail on a duplicate key.
            var pins = new Dictionary<string, string>(Pins); pins.Add("global/scripts/sounds.ddf", "83d51bc335c69a74c5f44c85f16bedfa1e4c301b9911c03d7f2be0b6feabef6b");
            foreach (var item in pins) {
                // Keys use '/', converted here to the platform separator before joining with the
                // game folder.
                var target = Path.Combine(game, item.Key.Replace('/', Path.DirectorySeparatorChar));
                var backup = target + ".cosmic-voice-original";
                // Reading the backup when present keeps the hash check and the rebuild working
                // from original bytes after a previous patch.
                var source = File.ReadAllBytes(File.Exists(backup) ? backup : target);
                if (UltimateVoicePatch.Hash(source) != item.Value) throw new IOException("Unsupported original voice links: " + item.Key);
                var replacement = item.Key.EndsWith("sounds.ddf") ? Sounds(source) : AllAliensPatch.VoiceResolver(source);
                var current = UltimateVoicePatch.Hash(File.ReadAllBytes(target));
                // Already patched: skip, so a rerun leaves the file alone.
                if (current == UltimateVoicePatch.Hash(replacement)) continue;
                // A live file that is neither original nor patched throws before any file is
                // written.
                if (current != item.Value) throw new IOException("Unknown voice-link edit: " + item.Key);
                originals.Add(target, source); edits.Add(target, replacement);
            }
            foreach (var item in edits) {
                var target = item.Key; var backup = target + ".cosmic-voice-original"; var staged = target + ".cosmic-voice-new";
                // The backup is created only once, so it keeps the original even across repeated
                // runs.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, originals[target]);
                // Writes to a staged file, then File.Replace swaps it over the target so the
                // target is not left half-written.
                File.WriteAllBytes(staged, item.Value); File.Replace(staged, target, null);
            }
        }
    }
}
