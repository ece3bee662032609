/*
 * Locates the game installation, checks the bundled runtime and the imported executable against
 * expected SHA-256 hashes, and launches the runtime with a command line, a runtime.toml and
 * environment variables built from the user's saved preferences. Start wraps StartCore. StartCore
 * runs Ready, VerifyRuntime and VerifyImportedExecutable before taking an exclusive running.lock,
 * then prepares generated assets (PrepareAlbedo, PrepareWayBigModels) and builds the
 * ProcessStartInfo. Most paths come from Installation, which rereads installation-path.txt under
 * the launcher root on each call. The lock stays open until the game exits or startup fails, and
 * the launcher log records each step and the exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CosmicRecompi
{
    /// <summary>
    /// Every member takes the launcher root rather than caching it, so each call sees the currently
    /// saved installation.
    /// </summary>
    internal static class InstalledGame
    {
        /// <summary>
        /// Adjusts the start info for the selected diagnostic profile and appends a line to the
        /// diagnostics log describing each change; the measure-* profiles also put per-run JSONL
        /// output paths beside that log. deepCapture decides whether GPU timing and CPU draw-phase
        /// files are requested or stripped from the environment. It must run after StartCore's own
        /// BEN10_ assignments, because its removals, such as BEN10_REUSE_UPLOADS, only take effect
        /// if they come later.
        /// </summary>
        internal static void ApplyGraphicsDiagnosticProfile(
            string root,
            ProcessStartInfo start,
            string diagnostics, bool deepCapture = true)
        {
            const string profile = "measure-no-reuse";
            switch (profile)
            {
                case "measure-no-reuse":
                    // Removing both upload variables disables upload reuse for this run; StartCore
                    // set BEN10_REUSE_UPLOADS to 1 just before calling here.
                    start.EnvironmentVariables.Remove("BEN10_REUSE_UPLOADS");
                    start.EnvironmentVariables.Remove("BEN10_UPLOAD_AUDIT");
                    File.AppendAllText(diagnostics,
                        "Full-upload comparison: reuse and shadow observer disabled; original full-copy path retained." + Environment.NewLine);
                    break;
                case "gpu-bounds":
                case "measure-gpu-bounds":
                    start.EnvironmentVariables["BEN10_EDRAM_BOUNDS"] = "false";
                    break;
                // The viewport and stencil cases set to false the Intel paths that StartCore sets
                // to true just before this call.
                case "viewport":
                    start.EnvironmentVariables["BEN10_INTEL_VIEWPORT"] =
                        "false";
                    break;
                case "stencil":
                    start.EnvironmentVariables["BEN10_INTEL_STENCIL"] = "false";
                    break;
                case "standard":
                case "measure-standard":
                case "measure-phases":
                    break;
                // An unrecognised profile fails the launch; Start catches this and rewraps it with
                // the log path.
                default:
                    throw new IOException("Unknown graphics diagnostic profile. Use standard, gpu-bounds, viewport, stencil, measure-standard, measure-gpu-bounds, measure-phases or measure-no-reuse.");
            }
            // Only the four measure-* profiles add timing logs; standard, gpu-bounds, viewport and
            // stencil stop after their environment change.
            if (profile == "measure-standard" || profile == "measure-gpu-bounds" || profile == "measure-phases" || profile == "measure-no-reuse")
            {
                // These are diagnostic passes, not the normal first frame.
                string logRoot = Path.GetDirectoryName(diagnostics);
                // Timing files are written beside the launcher log, and the directory is created
                // in case it does not exist yet.
                Directory.CreateDirectory(logRoot);
                // Each output gets its own GUID in "N" form (32 hex digits, no dashes), so
                // repeated launches never overwrite an earlier capture.
                string cadence = Path.Combine(
                    logRoot,
                    "frame-cadence-" + Guid.NewGuid().ToString("N") + ".jsonl");
                string vblank = Path.Combine(
                    logRoot,
                    "vblank-" + Guid.NewGuid().ToString("N") + ".jsonl");
                start.EnvironmentVariables[
                    "BEN10_FRAME_CADENCE_LOG"] = cadence;
                start.EnvironmentVariables[
                    "BEN10_VBLANK_AUDIT"] = vblank;
                File.AppendAllText(diagnostics,
                    "Cadence output: " + cadence +
                    "; guest vblank output: " + vblank +
                    "; passive timing, no scheduling override." +
                    Environment.NewLine);
                // deepCapture is true unless StartCore is running the capped 120 FPS preview
                // without a one-shot profiling request.
                if (deepCapture)
                {
                    // The GPU file name also carries a UTC timestamp, to the second, ahead of the
                    // GUID, so these captures sort by launch time.
                    string gpuProfile = Path.Combine(logRoot,
                        "gpu-timing-" +
                        DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") +
                        "-" + Guid.NewGuid().ToString("N") + ".jsonl");
                    start.EnvironmentVariables[
                        "BEN10_D3D12_PROFILE"] = gpuProfile;
                    File.AppendAllText(diagnostics,
                        "GPU timing output: " + gpuProfile +
                        "; diagnostic query overhead possible; scopes overlap and must not be summed." +
                        Environment.NewLine);
                    // Per-draw CPU phase timing is added only for measure-phases and
                    // measure-no-reuse, and only when deep capture is on.
                    if (profile == "measure-phases" ||
                        profile == "measure-no-reuse")
                    {
                        string cpuPhases = Path.Combine(
                            logRoot,
                            "cpu-draw-phases-" +
                            Guid.NewGuid().ToString("N") + ".jsonl");
                        start.EnvironmentVariables[
                            "BEN10_CPU_DRAW_PHASES"] = cpuPhases;
                        File.AppendAllText(diagnostics,
                            "CPU draw phase output: " + cpuPhases +
                            "; sequential wall time including driver calls; instrumentation overhead possible." +
                            Environment.NewLine);
                    }
                }
                else
                {
                    // Keeping deep timing out of the 120 FPS preview avoids
                    // measurement overhead being attributed to frame-rate inputs.
                    start.EnvironmentVariables.Remove(
                        "BEN10_D3D12_PROFILE");
                    start.EnvironmentVariables.Remove(
                        "BEN10_CPU_DRAW_PHASES");
                    File.AppendAllText(diagnostics,
                        "120 FPS preview: deep GPU and per-draw CPU profiling disabled for the comparison." +
                        Environment.NewLine);
                }
            }
            // This closing line is written for every profile, measured or not, with a round-trip
            // ("o") UTC timestamp.
            File.AppendAllText(diagnostics,
                DateTime.UtcNow.ToString("o") +
                " Experimental graphics profile=" + profile +
                "; see release validation for measured results and limits." +
                Environment.NewLine);
        }

        /// <summary>
        /// Returns installation/logs/launcher.log and creates the logs folder. If Installation
        /// throws on an invalid saved path, or the folder cannot be created, the log falls back to
        /// launcher.log in the root, so Start can still record why launching failed.
        /// </summary>
        internal static string LauncherLog(string root)
        {
            try
            {
                string logs = Path.Combine(
                    Installation(root), "logs");
                Directory.CreateDirectory(logs);
                return Path.Combine(logs, "launcher.log");
            }
            catch
            {
                // No installation has been chosen yet; keep startup
                // diagnostics beside the binaries so first-run failures are
                // still reportable.
                return Path.Combine(root, "launcher.log");
            }
        }

        /// <summary>
        /// Resolves the installation folder. A saved absolute path in installation-path.txt wins
        /// and is normalised with Path.GetFullPath; with no file, the default is root/installation.
        /// A file that exists but is empty, whitespace-only or relative throws instead of falling
        /// back to the default, so callers such as Ready and StartCore can throw IOException too.
        /// </summary>
        public static string Installation(string root)
        {
            string selectedPathFile = Path.Combine(root, "installation-path.txt");
            if (File.Exists(selectedPathFile))
            {
                string selected = File.ReadAllText(selectedPathFile, Encoding.UTF8).Trim();
                if (!String.IsNullOrEmpty(selected) && Path.IsPathRooted(selected))
                    return Path.GetFullPath(selected);
                throw new IOException("The saved installation path is invalid.");
            }
            return Path.Combine(root, "installation");
        }

        /// <summary>
        /// Saves the chosen folder as an absolute path in UTF-8 without a byte-order mark;
        /// Installation reads it back on its next call. Relative input is refused, so the saved
        /// value passes Installation's rooted check.
        /// </summary>
        public static void ChooseInstallation(string root, string path)
        {
            string selected = Path.GetFullPath(path);
            if (!Path.IsPathRooted(path))
                throw new IOException("Select an absolute folder path.");
            File.WriteAllText(Path.Combine(root, "installation-path.txt"), selected, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns true only when the import marker written by CompleteImport, the imported
        /// default.xex and the bundled runtime executable all exist. It checks existence only, and
        /// StartCore follows with the hash checks. An invalid saved path makes Installation throw
        /// here instead of returning false.
        /// </summary>
        public static bool Ready(string root)
        {
            return File.Exists(Path.Combine(Installation(root), "installed.txt")) &&
                File.Exists(Path.Combine(Installation(root), "game", "default.xex")) &&
                File.Exists(Path.Combine(root, "runtime", "ben10.exe"));
        }

        /// <summary>
        /// Checks each file listed in runtime/SHA256SUMS.txt against its hash, then requires the
        /// list to name ben10.exe, rexgpu-xenos.dll and rexruntime.dll. A missing manifest, a
        /// malformed line, a missing or unreadable listed file, or a hash mismatch throws at the
        /// first failure. Files in the runtime folder that the manifest does not list are not
        /// checked.
        /// </summary>
        public static void VerifyRuntime(string root)
        {
            // Verify the runtime bundled in each release. Do not silently
            // repair the game when this fails: an incomplete download is
            // not distinguishable from damaged game files.
            string runtime = Path.Combine(root, "runtime");
            string manifest = Path.Combine(runtime, "SHA256SUMS.txt");
            if (!File.Exists(manifest))
            {
                throw new IOException("Incomplete package: runtime manifest missing. Extract the complete ZIP first.");
            }
            bool foundExecutable = false;
            bool foundGpu = false;
            bool foundRuntime = false;
            foreach (string line in File.ReadAllLines(manifest))
            {
                if (String.IsNullOrWhiteSpace(line))
                    continue;
                // Lines follow the sha256sum text layout: 64 hex digits, two spaces, then the file
                // name. Requiring the first double space at index 64 rejects shorter digests and
                // lines without that separator. For example, 64 digits followed by "  ben10.exe"
                // gives separator 64 and fileName "ben10.exe".
                int separator = line.IndexOf("  ", StringComparison.Ordinal);
                if (separator != 64)
                    throw new InvalidDataException("Invalid runtime manifest.");
                string fileName = line.Substring(separator + 2);
                // Only bare names are accepted: a directory part makes GetFileName differ and a
                // colon is refused, so each entry resolves directly inside the runtime folder.
                if (Path.GetFileName(fileName) != fileName || fileName.Contains(":"))
                    throw new InvalidDataException("Invalid path in the manifest.");
                string file = Path.Combine(runtime, fileName);
                using (SHA256 sha = SHA256.Create())
                using (FileStream input = File.OpenRead(file))
                {
                    // BitConverter yields dash-separated uppercase pairs, and removing the dashes
                    // leaves 64 hex digits. The comparison ignores case, so a lowercase manifest
                    // also matches.
                    string hash = BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
                    if (!hash.Equals(line.Substring(0, 64), StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Incomplete or modified file: " + fileName);
                }
                // The flags accumulate with |=, so the required names may appear on any lines in
                // any order; a duplicate line is simply hashed again.
                foundExecutable |= fileName == "ben10.exe";
                foundGpu |= fileName == "rexgpu-xenos.dll";
                foundRuntime |= fileName == "rexruntime.dll";
            }
            // A manifest without the executable still proves integrity, but
            // cannot represent the required runtime package.
            if (!foundExecutable || !foundGpu || !foundRuntime)
                throw new IOException("The manifest does not include the required components.");
        }

        /// <summary>
        /// Hashes installation/game/default.xex and compares the lowercase hex with
        /// IsoImage.SupportedXexSha256 by exact string equality, so a match requires that constant
        /// to be stored in lowercase. A missing file throws from File.OpenRead before any
        /// comparison.
        /// </summary>
        public static void VerifyImportedExecutable(string root)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(Path.Combine(
                Installation(root), "game", "default.xex")))
            {
                string hash = BitConverter.ToString(
                    sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
                if (hash != IsoImage.SupportedXexSha256)
                    throw new IOException("The imported Xbox executable does not match the supported edition.");
            }
        }

        /// <summary>
        /// Creates the user, cache, metadata and logs folders, then writes installed.txt, the
        /// marker Ready looks for, holding a version line and the supported executable hash with
        /// CRLF endings. Because the marker is written last, a failure while creating folders
        /// leaves the installation not Ready.
        /// </summary>
        public static void CompleteImport(string root)
        {
            string installation = Installation(root);
            Directory.CreateDirectory(Path.Combine(installation, "user"));
            Directory.CreateDirectory(Path.Combine(installation, "cache"));
            Directory.CreateDirectory(Path.Combine(installation, "metadata"));
            Directory.CreateDirectory(Path.Combine(installation, "logs"));
            File.WriteAllText(Path.Combine(installation, "installed.txt"),
                "Cosmic Recomp test-0.1\r\n" +
                IsoImage.SupportedXexSha256 + "\r\n",
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Runs a bundled Python script that builds user/albedo-textures.bin and two RGBA images
        /// from the installed game files, unless the current outputs already look complete. The
        /// script writes to .new siblings, which replace the live files only after it exits with
        /// code 0, so a failed run leaves the previous outputs in place. When the importer script
        /// is absent, the step is skipped without error.
        /// </summary>
        private static void PrepareAlbedo(string root, string folder)
        {
            // Generate the experimental prepared material table outside
            // the game tree so an update never replaces a transformation
            // produced from a particular installed ISO.
            string scriptFolder = Path.Combine(root, "four-arms-importer");
            string script = Path.Combine(scriptFolder, "prepare_albedo_textures.py");
            if (!File.Exists(script))
            {
                return;
            }
            string output = Path.Combine(folder, "user", "albedo-textures.bin");
            string menuCursor = Path.Combine(folder, "user", "omnitrix-cursor.rgba");
            string optionsBadge = Path.Combine(folder, "user", "options-ultimatrix.rgba");
            string fourArms = Path.Combine(folder, "four-arms", "g_fa.xbx");
            // The Four Arms file is optional; whether it exists changes both the expected header
            // and the script's arguments.
            bool includeFourArms = File.Exists(fourArms);
            if (File.Exists(output))
            {
                // Inspect the present header before deciding whether
                // regeneration is redundant.
                using (BinaryReader current = new BinaryReader(File.OpenRead(output)))
                {
                    // The skip test reads a 16-byte header with BinaryReader, which is
                    // little-endian: an 8-byte magic value, a 4-byte mask read into defined, and a
                    // 4-byte fixed value. The two masks differ only in the lowest bit (31 has it,
                    // 30 does not), so adding or removing the Four Arms file forces a rebuild.
                    // Both image files must also exist at their exact byte sizes.
                    if (current.BaseStream.Length >= 16 &&
                        current.ReadUInt64() == 0x0000000444424C41UL)
                    {
                        uint defined = current.ReadUInt32();
                        uint expectedMask = includeFourArms ? 31u : 30u;
                        if (defined == expectedMask &&
                            current.ReadUInt32() == 345195091u &&
                            File.Exists(menuCursor) &&
                            new FileInfo(menuCursor).Length == 65536L &&
                            File.Exists(optionsBadge) &&
                            new FileInfo(optionsBadge).Length == 131072L)
                        {
                            return;
                        }
                    }
                }
            }
            // The interpreter is taken from the importer folder by full path, not looked up on
            // PATH, and -B stops Python from writing bytecode caches there. Every path is quoted
            // so folders containing spaces survive the command line.
            string python = Path.Combine(scriptFolder, "python.exe");
            string temporaryOutput = output + ".new";
            ProcessStartInfo preparation = new ProcessStartInfo(python)
            {
                Arguments = "-B \"" + script + "\" \"" +
                    Path.Combine(folder, "game") + "\" \"" +
                    temporaryOutput + "\" --menu-cursor \"" +
                    menuCursor + ".new\" --options-badge \"" +
                    optionsBadge + ".new\"" +
                    (includeFourArms ? " --four-arms \"" + fourArms + "\"" : ""),
                WorkingDirectory = scriptFolder,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            // Standard error is read to the end before WaitForExit, because waiting first could
            // stall if the script filled the redirected pipe. On a non-zero exit code, the
            // collected text goes into the exception message.
            using (Process process = Process.Start(preparation))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new IOException(
                        "Albedo texture preparation failed: " +
                        error);
            }
            // Each output is swapped in with File.Replace when a previous copy exists, since
            // File.Replace needs an existing destination, and moved otherwise; passing null keeps
            // no backup.
            if (File.Exists(output))
            {
                File.Replace(temporaryOutput, output, null);
            }
            else
            {
                File.Move(temporaryOutput, output);
            }
            if (File.Exists(menuCursor))
            {
                File.Replace(menuCursor + ".new", menuCursor, null);
            }
            else
            {
                File.Move(menuCursor + ".new", menuCursor);
            }
            if (File.Exists(optionsBadge))
            {
                File.Replace(optionsBadge + ".new", optionsBadge, null);
            }
            else
            {
                File.Move(optionsBadge + ".new", optionsBadge);
            }
        }

        /// <summary>
        /// Swaps the 4-byte values stored 36 bytes after the "character_waybig" and
        /// "character_evil_waybig" names in a char.ddf image, choosing which of the two known
        /// values each entry holds. It returns true only when bytes were changed. False means a
        /// name was not at its fixed offset, the buffer was too short, or the entries were not in
        /// the opposite known state, which includes already being in the requested one. Example:
        /// albedo true, with originalPc at 69820 and albedoPc at 69336, writes them the other way
        /// round and returns true; a second call then returns false.
        /// </summary>
        internal static bool SetWayBigModels(byte[] characters, bool albedo)
        {
            byte[] originalPc = new byte[] {40, 131, 65, 168};
            byte[] albedoPc = new byte[] {131, 205, 120, 62};
            // Both names include their trailing NUL, so a longer name sharing the same prefix does
            // not match.
            if (!MatchesAt(characters, 69784, Encoding.ASCII.GetBytes("character_waybig\0")) ||
                !MatchesAt(characters, 69300, Encoding.ASCII.GetBytes("character_evil_waybig\0")))
            {
                return false;
            }
            // hero and enemy are the two recognised layouts; any other byte combination leaves
            // both false and blocks the write.
            bool hero = MatchesAt(characters, 69820, originalPc) &&
                MatchesAt(characters, 69336, albedoPc);
            bool enemy = MatchesAt(characters, 69820, albedoPc) &&
                MatchesAt(characters, 69336, originalPc);
            if (albedo ? !hero : !enemy)
                return false;
            Buffer.BlockCopy(albedo ? albedoPc : originalPc, 0, characters, 69820, 4);
            Buffer.BlockCopy(albedo ? originalPc : albedoPc, 0, characters, 69336, 4);
            return true;
        }

        /// <summary>
        /// Compares expected against bytes starting at offset, returning false rather than throwing
        /// when the span would run past the end of the array. An empty expected matches at any
        /// offset not beyond the array length.
        /// </summary>
        private static bool MatchesAt(byte[] bytes, int offset, byte[] expected)
        {
            if (bytes.Length < offset + expected.Length)
                return false;
            for (int index = 0; index < expected.Length; ++index)
            {
                if (bytes[offset + index] != expected[index])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the albedo_hud_preview preference to game/global/scripts/char.ddf in place,
        /// writing only when SetWayBigModels reports a change, so repeated launches with the same
        /// preference leave the file untouched and unlogged. The preference line must match
        /// exactly, with no surrounding spaces, and a missing preferences file selects the original
        /// models. The new bytes go to a sibling file first, and File.Replace swaps them in.
        /// </summary>
        private static void PrepareWayBigModels(string folder, string diagnostics)
        {
            string character = Path.Combine(
                folder, "game", "global", "scripts", "char.ddf");
            if (!File.Exists(character))
                return;
            string preference = Path.Combine(folder, "user", "pc-gameplay.ini");
            bool albedo = File.Exists(preference) &&
                Array.IndexOf(File.ReadAllLines(preference),
                    "albedo_hud_preview=on") >= 0;
            // The whole file is read into memory because the edit works on fixed byte offsets.
            byte[] characters = File.ReadAllBytes(character);
            if (!SetWayBigModels(characters, albedo))
                return;
            string temporary = character + ".way-big-new";
            File.WriteAllBytes(temporary, characters);
            File.Replace(temporary, character, null);
            File.AppendAllText(diagnostics,
                albedo ? "Way Big: Albedo models selected.\r\n" :
                    "Way Big: original models restored.\r\n");
        }

        /// <summary>
        /// Public entry point: logs the attempt and runs StartCore, turning any failure into an
        /// IOException whose message names the launcher log and whose InnerException is the
        /// original error. The returned process is already started, with output capture and exit
        /// handling attached. uncapped lifts frame pacing and the 120 Hz request.
        /// </summary>
        public static Process Start(string root, bool uncapped, string returnToLauncherEvent = null,
            Action prepareGameMenu = null, Action<ProcessStartInfo> configureProcess = null)
        {
            string diagnostics = LauncherLog(root);
            try
            {
                File.AppendAllText(diagnostics, DateTime.UtcNow.ToString("o") + " Starting game verification." + Environment.NewLine);
                return StartCore(root, uncapped, returnToLauncherEvent, prepareGameMenu, configureProcess, diagnostics);
            }
            catch (Exception exception)
            {
                try
                {
                    File.AppendAllText(diagnostics,
                        DateTime.UtcNow.ToString("o") + " Launch failed: " +
                        exception + Environment.NewLine);
                }
                catch
                {
                    // The original exception remains more useful.
                }
                throw new IOException("The game could not start. Startup diagnostics: " + diagnostics, exception);
            }
        }

        /// <summary>
        /// Runs the checks in order (files present, runtime hashes, executable hash), takes the
        /// installation lock, prepares generated assets, reads pc-video.ini and builds the start
        /// info. After a successful start, the lock stays held and is released in the Exited
        /// handler; any exception before that releases it in the catch and rethrows.
        /// </summary>
        private static Process StartCore(string root, bool uncapped, string returnToLauncherEvent, Action prepareGameMenu,
            Action<ProcessStartInfo> configureProcess, string diagnostics)
        {
            if (!Ready(root))
            {
                throw new IOException("Import your ISO before starting the game.");
            }
            VerifyRuntime(root);
            VerifyImportedExecutable(root);
            string installation = Installation(root);
            FileStream runLock;
            try
            {
                // FileShare.None makes a second open of running.lock fail while this handle is
                // alive, in this process or another, which is how concurrent launches on one
                // installation are refused. Only IOException is translated; other errors, such as
                // access denial, propagate unchanged.
                runLock = new FileStream(Path.Combine(installation, "running.lock"),
                    FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                throw new IOException("This installation is already in use. Close the other game or launcher session first.");
            }
            try
            {
                // prepareGameMenu runs while the lock is held and before asset preparation, so it
                // cannot race another session on the same installation.
                if (prepareGameMenu != null)
                {
                    prepareGameMenu();
                }
                PrepareAlbedo(root, installation);
                PrepareWayBigModels(installation, diagnostics);
                // Backslashes become forward slashes because TOML basic strings treat a backslash
                // as an escape; quotes are escaped when the value is written below.
                string log = Path.Combine(installation, "logs", "runtime.log").Replace('\\', '/');
                // These defaults apply when pc-video.ini is missing or lacks a key. The empty
                // strings for the three graphics options mean "not set", which lets the preset
                // fill them in later.
                string resolution = "720p";
                string fps = "30";
                string fullscreen = "false";
                string preset = "default";
                string screenBloom = "original";
                string sharpening = "original";
                string internalResolution = "";
                string antiAliasing = "";
                string textureFiltering = "";
                string prefsPath = Path.Combine(installation, "user", "pc-video.ini");
                if (File.Exists(prefsPath))
                {
                    // Every line is tested against every key with no early exit, so when a key
                    // repeats, the last occurrence wins. Resolution, frame_limit and display_mode
                    // accept only the listed values and ignore others. The prefix keys take
                    // whatever follows the '=' verbatim, without trimming, and are validated later
                    // when arguments are built. Each Substring length equals its prefix length;
                    // "graphics_preset=" is 16 characters.
                    foreach (string line in File.ReadAllLines(prefsPath))
                    {
                        if (line == "resolution=720p") resolution = "720p";
                        if (line == "resolution=1080p") resolution = "1080p";
                        if (line == "resolution=1440p") resolution = "1440p";
                        if (line == "resolution=4k") resolution = "4k";
                        if (line == "frame_limit=30") fps = "30";
                        if (line == "frame_limit=60") fps = "60";
                        if (line == "frame_limit=120") fps = "120";
                        if (line.StartsWith("graphics_preset=", StringComparison.Ordinal)) preset = line.Substring(16);
                        if (line.StartsWith("internal_resolution=", StringComparison.Ordinal))
                            internalResolution = line.Substring(20);
                        if (line.StartsWith("anti_aliasing=", StringComparison.Ordinal))
                            antiAliasing = line.Substring(14);
                        if (line.StartsWith("screen_bloom=", StringComparison.Ordinal))
                            screenBloom = line.Substring(13);

                        if (line.StartsWith("sharpening=", StringComparison.Ordinal))
                            sharpening = line.Substring(11);
                        if (line.StartsWith("texture_filtering=", StringComparison.Ordinal))
                            textureFiltering = line.Substring(18);
                        if (line == "frame_limit=unlimited") fps = "unlimited";
                        if (line == "display_mode=borderless") fullscreen = "true";
                        if (line == "display_mode=windowed") fullscreen = "false";
                    }
                }
                // runtime.toml holds the core settings in a fixed form; only resolution,
                // fullscreen and the log path vary.
                string config =
                    "resolution = \"" + resolution + "\"\n" +
                    "fullscreen = " + fullscreen + "\n" +
                    "mnk_mode = true\n" +
                    "input_backend = \"sdl\"\n" +
                    "gpu_allow_invalid_fetch_constants = true\n" +
                    "log_level = \"info\"\n" +
                    "log_file = \"" + log.Replace("\"", "\\\"") + "\"\n";
                File.WriteAllText(Path.Combine(installation, "runtime.toml"), config, new UTF8Encoding(false));
                // EnvironmentVariables starts out filled from the launcher's own environment, so
                // each change below is made on the start info, not on the launcher.
                ProcessStartInfo start = new ProcessStartInfo(Path.Combine(root, "runtime", "ben10.exe"));
                
                // UseShellExecute must be false for the environment changes and the later output
                // redirection to take effect.
                start.UseShellExecute = false;
                start.WorkingDirectory = installation;
                // A child process can inherit launcher-only overrides.
                // Select the requested value explicitly.
                start.EnvironmentVariables.Remove("BEN10_SCREEN_BLOOM");
                // Only low, medium and high are passed on; "original" or any other value leaves
                // the variable unset.
                if (screenBloom == "low" || screenBloom == "medium" || screenBloom == "high")
                {
                    start.EnvironmentVariables["BEN10_SCREEN_BLOOM"] = screenBloom;
                }
                start.EnvironmentVariables.Remove("BEN10_SHARPENING");
                if (sharpening == "low" || sharpening == "medium" || sharpening == "high")
                {
                    start.EnvironmentVariables["BEN10_SHARPENING"] = sharpening;
                }
                // Paths are quoted because the installation folder may contain spaces.
                start.Arguments =
                    "--gpu_plugin xenos --game_data_root \"" + Path.Combine(installation, "game") + "\"" +
                    " --user_data_root \"" + Path.Combine(installation, "user") + "\"" +
                    " --cache_root \"" + Path.Combine(installation, "cache") + "\"";
                // Keep the command line and saved preferences equivalent.
                start.Arguments +=
                    " --resolution " + resolution +
                    " --fullscreen " + fullscreen +
                    " --mnk_mode true --input_backend sdl" +
                    " --gpu_allow_invalid_fetch_constants true" +
                    " --log_level info --log_file logs/runtime.log";
                // Defaults retain the previous preset behaviour for existing
                // installations, while the explicit menu values can override
                // it independently.
                if (internalResolution == "") internalResolution =
                    preset == "high" ? "2" : "original";
                // Example: preset=medium with none of the three keys gives internal resolution
                // "original", anti-aliasing "fxaa" and texture filtering "8". Below, that adds
                // --swap_post_effect fxaa and --anisotropic_override 4 but no --resolution_scale.
                // An unknown preset resolves all three to "original".
                if (antiAliasing == "") antiAliasing =
                    preset == "medium" || preset == "high" ? "fxaa" : "original";
                if (textureFiltering == "") textureFiltering =
                    preset == "low" ? "2" :
                    preset == "medium" ? "8" :
                    preset == "high" ? "16" : "original";
                // Values outside the accepted sets, including "original", add no argument and
                // leave the runtime's default in place.
                if (internalResolution == "1" || internalResolution == "2")
                    start.Arguments +=
                        " --resolution_scale " + internalResolution;
                if (antiAliasing == "none" ||
                    antiAliasing == "fxaa" ||
                    antiAliasing == "fxaa_extreme")
                    start.Arguments +=
                        " --swap_post_effect " + antiAliasing;
                // The menu's sample count maps to the runtime's level as log2(n) + 1, so 2→2, 4→3,
                // 8→4 and 16→5.
                switch (textureFiltering)
                {
                    case "2": start.Arguments += " --anisotropic_override 2"; break;
                    case "4": start.Arguments += " --anisotropic_override 3"; break;
                    case "8": start.Arguments += " --anisotropic_override 4"; break;
                    case "16": start.Arguments += " --anisotropic_override 5"; break;
                }
                // Logs the values after preset defaults are applied, including any the checks
                // above ignored.
                File.AppendAllText(diagnostics,
                    "Graphics options: internal_resolution=" +
                    internalResolution + ", anti_aliasing=" +
                    antiAliasing + ", texture_filtering=" +
                    textureFiltering + Environment.NewLine);
                // 120 Hz guest timing is requested only for a capped 120 FPS limit; uncapped runs
                // keep the default refresh rate.
                if (!uncapped && fps == "120")
                {
                    start.Arguments += " --video_mode_refresh_rate 120";
                    File.AppendAllText(diagnostics, "120 FPS preview: requested 120 Hz guest video timing." + Environment.NewLine);
                }
                // Every other BEN10_ variable inherited from the launcher's own environment is
                // removed, matched case-insensitively, so only the bloom and sharpening choices
                // above and values assigned after this point reach the game.
                foreach (string name in Environment.GetEnvironmentVariables().Keys)
                {
                    if (name.StartsWith("BEN10_", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("BEN10_SCREEN_BLOOM", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("BEN10_SHARPENING", StringComparison.OrdinalIgnoreCase))
                    {
                        start.EnvironmentVariables.Remove(name);
                    }
                }
                // The runtime gets the installation folder, the same folder used as its working
                // directory.
                start.EnvironmentVariables["BEN10_PORTABLE_ROOT"] = installation;
                // Controller input must continue producing gameplay events
                // while another window is focused.
                start.EnvironmentVariables["SDL_JOYSTICK_ALLOW_BACKGROUND_EVENTS"] = "1";
                // An optional preference: no option gives the normal logos,
                // "on" removes the early logo sequence.
                string skipIntroPath = Path.Combine(installation, "user", "skip-intro.txt");
                // A missing file, or any content other than "on" after trimming, keeps the logos.
                bool skipIntro = File.Exists(skipIntroPath) && File.ReadAllText(skipIntroPath).Trim() == "on";
                if (skipIntro) start.EnvironmentVariables["BEN10_SKIP_INTRO"] = "1";
                File.AppendAllText(diagnostics, "Skip intro logos: " + (skipIntro ? "on" : "off") + Environment.NewLine);
                // The event name is passed only when the caller supplies one; any inherited value
                // was already removed by the scrub above.
                if (returnToLauncherEvent != null)
                {
                    start.EnvironmentVariables["BEN10_RETURN_TO_LAUNCHER_EVENT"] = returnToLauncherEvent;
                }
                // These fixed values are set on every launch after the scrub, so inherited values
                // cannot override them.
                start.EnvironmentVariables["BEN10_GRAPHICS_BACKEND"] = "d3d12";
                start.EnvironmentVariables["BEN10_HERO_TIME_DIAGNOSTIC"] = "1";
                start.EnvironmentVariables["BEN10_RENDER_TARGET_PATH"] = "rtv";
                start.EnvironmentVariables["BEN10_RESOLUTION"] = resolution;
                start.EnvironmentVariables["BEN10_WINDOW_MODE"] = fullscreen == "true" ? "borderless" : "windowed";
                // Experimental presentation, Intel and RTV paths. These
                // are deliberately explicit configuration paths rather
                // than an implicit compatibility promise.
                start.EnvironmentVariables["BEN10_PRESENTATION_API"] = "1";
                start.EnvironmentVariables["BEN10_INTEL_NATIVE_STENCIL"] = "true";
                start.EnvironmentVariables["BEN10_INTEL_VIEWPORT"] = "true";
                start.EnvironmentVariables["BEN10_INTEL_STENCIL"] = "true";
                // Each name gets the BEN10_ prefix and the value 1; the diagnostic profile applied
                // below removes REUSE_UPLOADS again.
                foreach (string diagnostic in new string[] {
                    "RTV_INITIAL_DEPTH_ZERO",
                    "RTV_UNSIGNED_TEXTURES",
                    "RTV_ZERO_LOD",
                    "REUSE_UPLOADS",
                    "DIRECT_RESOLVE",
                    "ESTIMATE_DRAW_EXTENT",
                    "IDLE_NOTIFICATION_PACING"
                })
                {
                    start.EnvironmentVariables["BEN10_" + diagnostic] = "1";
                }
                // Pace frames to the requested limit unless uncapped.
                if (!uncapped && fps != "unlimited")
                {
                    // Pacing stays unset for uncapped launches and for the unlimited limit;
                    // otherwise it carries the frame limit, for example "60".
                    start.EnvironmentVariables[
                        "BEN10_FRAME_PACING_HZ"] = fps;
                }
                // A marker file in installation/temp requests one deep profiling run; it is
                // deleted after a successful start below.
                string bundledGpuProfile = Path.Combine(
                    installation, "temp", "capture-performance-on-next-play");
                // Example: capped 120 FPS with no marker passes deepCapture false, so the GPU and
                // CPU profiling variables are removed; capped 60 FPS, or any uncapped run, passes
                // true.
                bool enableBundledGpuProfile = File.Exists(bundledGpuProfile);
                // Deep timing is skipped for the capped 120 FPS preview
                // unless a profiling session was explicitly requested.
                ApplyGraphicsDiagnosticProfile(
                    installation, start, diagnostics,
                    enableBundledGpuProfile || uncapped || fps != "120");
                // TEMP and TMP point into the installation's temp folder, where the request
                // markers also live, so the game's temporary files stay with this installation.
                string temp = Path.Combine(installation, "temp");
                Directory.CreateDirectory(temp);
                start.EnvironmentVariables["TEMP"] = temp;
                start.EnvironmentVariables["TMP"] = temp;
                // configureProcess runs after the launcher's settings and can override them. The
                // shadow-capture variables and output redirection are set afterwards, so they
                // replace anything it sets for those.
                if (configureProcess != null)
                    configureProcess(start);
                string shadowRequest = Path.Combine(
                    installation, "temp",
                    "capture-shadows-on-next-play");
                // Both shadow outputs share one GUID, so the stencil audit and the draw profile of
                // one run can be paired.
                bool captureShadows = File.Exists(shadowRequest);
                if (captureShadows)
                {
                    string id = Guid.NewGuid().ToString("N") + ".jsonl";
                    string logRoot = Path.GetDirectoryName(diagnostics);
                    start.EnvironmentVariables[
                        "BEN10_RTV_STENCIL_AUDIT"] =
                        Path.Combine(logRoot, "shadow-stencil-" + id);
                    start.EnvironmentVariables[
                        "BEN10_D3D12_DRAW_PROFILE"] =
                        Path.Combine(logRoot, "shadow-draws-" + id);
                    File.AppendAllText(diagnostics,
                        "Shadow draw capture requested." + Environment.NewLine);
                }

                // Both streams are redirected and appended to startup-output.log. That file is
                // rewritten with a header line at each launch, so it holds only the latest run.
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                string output = Path.Combine(
                    installation, "logs", "startup-output.log");
                File.WriteAllText(output,
                    DateTime.UtcNow.ToString("o") + " Launching game. Resolution=" +
                    resolution + "; frame limit=" + fps + Environment.NewLine);
                File.AppendAllText(diagnostics, DateTime.UtcNow.ToString("o") +
                    " Process.Start: " + start.FileName + "; early output: " + output + Environment.NewLine);
                Process process = Process.Start(start);
                // Request markers are removed only when a process was returned; deletion errors
                // are ignored so a locked marker cannot fail a game that is already running.
                if (enableBundledGpuProfile && process != null)
                {
                    // Avoid penalising later normal launches after the one
                    // explicitly requested profiling session.
                    try { File.Delete(bundledGpuProfile); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                if (captureShadows && process != null)
                {
                    try { File.Delete(shadowRequest); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // The output and error events can arrive on different threads, so logLock
                // serialises the output-file writes and the exit-code write; a write that fails is
                // dropped.
                object logLock = new object();
                DataReceivedEventHandler appendOutput = delegate(object sender, DataReceivedEventArgs args)
                {
                    if (args.Data != null) lock (logLock)
                    {
                        try { File.AppendAllText(output, args.Data + Environment.NewLine); } catch { }
                    }
                };
                process.OutputDataReceived += appendOutput;
                process.ErrorDataReceived += appendOutput;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The exit code is logged as eight hex digits, so a negative code such as -1
                // appears as 0xFFFFFFFF. The run lock is released even if logging fails.
                process.Exited += delegate
                {
                    try
                    {
                        lock (logLock)
                        {
                            File.AppendAllText(diagnostics,
                                DateTime.UtcNow.ToString("o") + " Game exit code: 0x" +
                                process.ExitCode.ToString("X8") + Environment.NewLine);
                        }
                    }
                    catch { }
                    runLock.Dispose();
                };
                // Exited fires only with EnableRaisingEvents set; without it the handler never
                // runs and running.lock is not released there.
                process.EnableRaisingEvents = true;
                return process;
            }
            catch
            {
                runLock.Dispose();
                throw;
            }
        }
    }
}
