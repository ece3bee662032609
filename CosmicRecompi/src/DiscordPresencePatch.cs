/*
 * Rewrites the game's level mission scripts with the bytes produced by
 * AllAliensPatch.PresenceMission and keeps each untouched file as a backup. Ensure first checks
 * every level: the original, taken from the backup if present and otherwise from the live file,
 * must match its pinned hash. The live file must also be either already patched or still original,
 * and any other state throws before anything is written. Only then are the needed files rewritten,
 * and a rerun writes nothing once all are patched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace CosmicRecompi {
    internal static class DiscordPresencePatch {
        private static string Hash(byte[] bytes) {
            using (SHA256 sha = SHA256.Create()) {
                // Lowercase hex with no separators, matching the form of the Pins values.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static void Ensure(string game) {
            Dictionary<string, byte[]> edits = new Dictionary<string, byte[]>();
            Dictionary<string, byte[]> originals = new Dictionary<string, byte[]>();
            foreach (KeyValuePair<string, string> pin in Pins) {
                // A key serves as both folder and script name, e.g. "l_chin" gives
                // <game>/l_chin/scripts/l_chin.ds.
                string target = Path.Combine(game, pin.Key, "scripts", pin.Key + ".ds");
                string backup = target + ".cosmic-discord-original";
                // Reading the backup when present means the replacement is built from original
                // bytes even when the live file is already patched.
                byte[] original = File.ReadAllBytes(File.Exists(backup) ? backup : target);
                if (Hash(original) != pin.Value) throw new IOException("Unsupported original mission script: " + pin.Key);
                byte[] replacement = AllAliensPatch.PresenceMission(original, pin.Key);
                string current = Hash(File.ReadAllBytes(target));
                // The live file already holds the replacement, so this level needs no write.
                if (current == Hash(replacement)) continue;
                if (current != pin.Value) throw new IOException("Unknown mission-script edit: " + pin.Key);
                originals.Add(target, original); edits.Add(target, replacement);
            }

            foreach (KeyValuePair<string, byte[]> file in edits) {
                string backup = file.Key + ".cosmic-discord-original";
                string staged = file.Key + ".cosmic-discord-new";
                // The backup is written only if absent, so it keeps the first original seen.
                if (!File.Exists(backup)) File.WriteAllBytes(backup, originals[file.Key]);
                File.WriteAllBytes(staged, file.Value);
                // Content is written to a staged file and swapped in by File.Replace, so the
                // target is not left half-written; null asks for no extra backup.
                File.Replace(staged, file.Key, null);
            }
        }

        /// <summary>
        /// Expected SHA-256 of each untouched mission script, keyed by level folder name.
        /// </summary>
        private static readonly Dictionary<string, string> Pins = new Dictionary<string, string> {
            { "l_chin", "f34ffa64adaf717784a457cfc6fa0a1ca78aae3d796996fd78618e6629c0b13c" },
            { "l_mili", "12ad247753404e94e1535d0054a72a8b95baa988e68f320c7dd9f643bb514c3c" },
            { "l_pari", "f1fdd86c41d82c884bb84d989a0c6580c88b659250c584d489c921a05f002497" },
            { "l_romd", "0f5febeb2afed6e2923f46dd6933eba925bffc5c04267248e96683811ee4330c" },
            { "l_romn", "5d442901b88c2457785419702ed7cebab26152a9eaf179356b275a5eec0259a0" },
            { "l_rush", "ee834f6a9af2d73ad4f6276e6b3aadfb2cd99e2bceb1304b51c0ee21c042c30f" },
            { "l_tokd", "5f5663c708f6d00cb258573abdd8ae2dcefaff793c35c9d6ac414c067c6c76ea" },
            { "l_tokn", "ebd8b02f9c75cabac01004cbc7e26922ff6c42d1d412a8ede3e0d66d81c8b65c" }
        };

        internal static readonly Dictionary<string, uint> Entries = new Dictionary<string, uint> {
            { "l_chin", 2193167492u },
            { "l_mili", 676249303u },
            { "l_pari", 962396891u },
            { "l_romd", 2700774000u },
            { "l_romn", 903086318u },
            { "l_rush", 871388272u },
            { "l_tokd", 1121542103u },
            { "l_tokn", 3623343433u }
        };
    }
}
