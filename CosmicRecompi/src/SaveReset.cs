/*
 * Moves every profile's save folder out of the installation's user tree into a new timestamped
 * backup folder. It holds an exclusive lock file throughout, and every path is checked for links
 * before anything moves. If a move fails part-way, the completed moves are reversed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace CosmicRecompi
{
    internal static class SaveReset
    {
        /// <summary>
        /// Walks from the full path up through every ancestor and throws if any existing one is a
        /// reparse point; missing parts are skipped, so targets that don't exist yet can still be
        /// checked.
        /// </summary>
        private static void NoLinks(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Save folders cannot traverse links or junctions.");
                var parent = Path.GetDirectoryName(current);
                if (string.IsNullOrEmpty(parent) || parent == current) break;
                current = parent;
            }
        }
        internal static string ArchiveProgress(string installation) {
            string root = Path.GetFullPath(installation);
            NoLinks(root);
            // FileShare.None makes this open throw IOException while another handle holds
            // running.lock, and the lock lasts until the method returns.
            using (new FileStream(Path.Combine(root, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                string profileRoot = Path.Combine(root, "user");
                NoLinks(profileRoot);
                string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
                // The GUID keeps two backups made in the same second apart.
                string backup = Path.Combine(root, "save-backups", stamp + "-" + Guid.NewGuid().ToString("N"));
                var moves = new List<string[]>();
                if (Directory.Exists(profileRoot)) {
                    foreach (string slot in Directory.GetDirectories(profileRoot)) {
                        string name = Path.GetFileName(slot);
                        ulong id;
                        // Only slot folders whose 16-character names parse as hex are considered.
                        if (name.Length != 16 || !ulong.TryParse(name, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out id)) continue;
                        string source = Path.Combine(slot, "445007F7");
                        if (!Directory.Exists(source)) continue;
                        NoLinks(source);
                        var validate = new Stack<string>();
                        validate.Push(source);
                        // Depth-first walk of the whole save tree, so a link anywhere below it
                        // aborts the run before any move.
                        while (validate.Count != 0) {
                            string folder = validate.Pop();
                            NoLinks(folder);
                            foreach (string entry in Directory.GetFileSystemEntries(folder)) {
                                NoLinks(entry);
                                if (Directory.Exists(entry)) validate.Push(entry);
                            }
                        }
                        string target = Path.Combine(backup, name, "445007F7");
                        NoLinks(target);
                        moves.Add(new[] { source, target });
                    }
                }
                // moved counts finished moves; on failure those are moved back newest first and
                // the exception is rethrown.
                int moved = 0;
                try {
                    foreach (string[] move in moves) {
                        Directory.CreateDirectory(Path.GetDirectoryName(move[1]));
                        Directory.Move(move[0], move[1]);
                        moved++;
                    }
                } catch {
                    for (int i = moved - 1; i >= 0; i--) Directory.Move(moves[i][1], moves[i][0]);
                    throw;
                }
                // Null means there was no save folder to move.
                return moved == 0 ? null : backup; }
        }
    }
}
