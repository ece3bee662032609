/*
 * Runs as a helper executable that takes an action name as its first argument, performs that one
 * task, and exits with 0 on success or 1 on failure. Main points temporary files at a folder under
 * the program directory and checks any parent handoff. It then dispatches to playing, choosing the
 * installation folder, opening saves, installing a translation table, selecting a disc image, or
 * importing it. Progress goes to a status file beside the executable and details go to the
 * launcher log. Play patches the installation, starts the game with named events for returning and
 * resetting progress, waits for it, archives progress after a confirmed reset, and may start the
 * launcher again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CosmicRecompi
{
    internal static class NativeBridge
    {
        /// <summary>
        /// Every path in this class is resolved against the executable's own folder, including the
        /// status file, the log, the runtime marker and the shortcut target, so the current working
        /// directory never matters.
        /// </summary>
        static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
        
        /// <summary>
        /// Appends one line to the launcher log, prefixed with a round-trip UTC timestamp, in UTF-8
        /// without a byte-order mark. It catches nothing, so a log write failure propagates; Main
        /// wraps its final call in an empty catch for that reason.
        /// </summary>
        static void Diagnostic(string value)
        {
            File.AppendAllText(InstalledGame.LauncherLog(Root), DateTime.UtcNow.ToString("o") + " " + value + Environment.NewLine, new UTF8Encoding(false));
        }
        
        /// <summary>
        /// Builds a desktop .lnk that starts CosmicRecomp.exe with "--launcher" in Root, through
        /// the scripting shell COM object reached by late binding. It throws IOException when
        /// Windows reports no desktop folder. The import action catches and logs any failure here
        /// instead of failing the import.
        /// </summary>
        internal static void CreateDesktopShortcut()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (String.IsNullOrEmpty(desktop))
            {
                throw new IOException("Windows did not provide a desktop folder.");
            }
            object shell = null;
            object shortcut = null;
            try
            {
                // Shell objects must not be loaded during normal launcher startup.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell", true);
                // GetTypeFromProgID was given true, so an unregistered ProgID throws there instead
                // of returning null; shellType is never null at this point.
                shell = Activator.CreateInstance(shellType);
                // The shortcut object exists only in memory until Save is invoked at the end,
                // after every property has been set.
                shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { Path.Combine(desktop, "Cosmic Recomp.lnk") });
                Type shortcutType = shortcut.GetType();
                shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Path.Combine(Root, "CosmicRecomp.exe") });
                shortcutType.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { "--launcher" });
                shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Root });
                shortcutType.InvokeMember("Description", BindingFlags.SetProperty, null, shortcut, new object[] { "Cosmic Recomp" });
                shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                // The finally block releases both COM references even when a property set or Save
                // throws, the shortcut first and then the shell that created it.
                if (shortcut != null)
                {
                    Marshal.FinalReleaseComObject(shortcut);
                }
                if (shell != null)
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }
        
        /// <summary>
        /// Writes the text to a ".new" sibling first and then swaps it into launcher-status.txt.
        /// File.Replace needs an existing destination, so File.Move is used for the very first
        /// write. A stale ".new" left by an interrupted run is simply overwritten.
        /// </summary>
        static void Status(string value)
        {
            string path = Path.Combine(Root, "launcher-status.txt");
            File.WriteAllText(path + ".new", value, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                File.Replace(path + ".new", path, null);
            }
            else
            {
                File.Move(path + ".new", path);
            }
        }

        /// <summary>
        /// A single argument means there is no handoff, and the method returns at once. Otherwise
        /// only "play --parent &lt;pid&gt;" with a positive integer pid is accepted. For example,
        /// ["play","--parent","4120"] waits on process 4120, while ["folder","--parent","4120"] or
        /// a pid of "0" throws.
        /// </summary>
        internal static void WaitForParent(string[] args)
        {
            if (args.Length == 1)
            {
                return;
            }
            int pid;
            if (args.Length != 3 || args[0] != "play" || args[1] != "--parent" || !Int32.TryParse(args[2], out pid) || pid <= 0)
            {
                throw new ArgumentException("Invalid launcher handoff.");
            }
            Process parent;
            try
            {
                // GetProcessById throws ArgumentException when no process has this id, which is
                // treated as the parent having already exited.
                parent = Process.GetProcessById(pid);
            }
            catch (ArgumentException)
            {
                return;
            }
            using (parent)
            {
                if (parent.HasExited)
                {
                    return;
                }
                string expectedPath = Path.GetFullPath(Path.Combine(Root, "CosmicRecomp.exe"));
                string actualPath;
                try
                {
                    // MainModule throws InvalidOperationException if the process has exited since
                    // the HasExited check, and that case also counts as already closed.
                    actualPath = parent.MainModule.FileName;
                }
                catch (InvalidOperationException)
                {
                    return;
                }
                // The comparison ignores case, as Windows paths do. A live process with this id
                // that runs any other executable is refused instead of waited on.
                if (!String.Equals(expectedPath, actualPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException("Unexpected launcher parent process.");
                }
                // Waiting is bounded so a pathological launcher cannot leave the loader process pending forever.
                if (!parent.WaitForExit(30000))
                {
                    // The limit is 30000 ms, which is 30 seconds.
                    throw new IOException("The launcher did not finish closing. The game was not started.");
                }
            }
        }
        
        internal static void Play(Action<ProcessStartInfo> configureProcess = null, Action<Process> onLauncherOpened = null)
        {
            // A fresh GUID in "N" form makes the file name unique per run. The same path reaches
            // the game through an environment variable and reaches DiscordPresence, which reads
            // it.
            string presenceFile = Path.Combine(InstalledGame.Installation(Root), "logs", "discord-state-" + Guid.NewGuid().ToString("N") + ".txt");
            Status("Verifying game files…");
            string runtimeApi = Path.Combine(Root, "runtime", "pc-menu-api.txt");
            // The runtime marker must exist and contain exactly "7" after trimming. Otherwise Play
            // stops before anything is patched or started.
            if (!File.Exists(runtimeApi) || File.ReadAllText(runtimeApi).Trim() != "7")
            {
                throw new IOException("This launcher requires the matching Cosmic Recomp game runtime. Extract the complete new release into a separate folder.");
            }
            // Both names are in the per-session Local\ namespace and carry fresh GUIDs, so each
            // run owns distinct events.
            string returnEvent = "Local\\CosmicRecompReturn-" + Guid.NewGuid().ToString("N");
            string resetConfirmEvent = "Local\\CosmicRecompReset-" + Guid.NewGuid().ToString("N");
            bool reopenLauncher;
            // Both events are created unsignaled and manual-reset before the game starts, so the
            // names already exist for the child. Once the child sets one, it stays set for the
            // later WaitOne(0) checks.
            using (EventWaitHandle resetConfirmed = new EventWaitHandle(false, EventResetMode.ManualReset, resetConfirmEvent))
            using (EventWaitHandle returnRequested = new EventWaitHandle(false, EventResetMode.ManualReset, returnEvent))
            {
                // The first delegate installs companion files and applies the patches. The second
                // adds two environment variables and then passes the same ProcessStartInfo to
                // configureProcess, so a caller can still override those variables.
                using (Process game = InstalledGame.Start(Root, false, returnEvent, delegate
                {
                    string installation = InstalledGame.Installation(Root);
                    string translationPath = Path.Combine(installation, "patches", "translation", "xbx_us.txt");
                    // Install every Four Arms companion before handing off to the native launcher,
                    // so no game boot can load an unpatched file.
                    string fourArmsRoot = Path.Combine(installation, "four-arms");
                    string runtimeRoot = Path.Combine(installation, "game", "global");
                    // Each file is copied only when its destination is missing, so files already
                    // in place are never refreshed. The copy lands under a ".cosmic-new" name with
                    // overwrite enabled and is then moved, so an interrupted copy leaves only that
                    // temporary name, which the next run replaces.
                    foreach (string fileName in new [] { "g_fa.xbx", "atk_fa.ddf" })
                    {
                        // atk_fa.ddf is placed under game/global/scripts.
                        string destination = Path.Combine(fileName == "atk_fa.ddf" ? Path.Combine(runtimeRoot, "scripts") : runtimeRoot, fileName);
                        if (!File.Exists(destination))
                        {
                            string temp = destination + ".cosmic-new";
                            File.Copy(Path.Combine(fourArmsRoot, fileName), temp, true);
                            File.Move(temp, destination);
                        }
                    }
                    // The installed translation table is passed as bytes when it exists and as
                    // null otherwise.
                    GameMenuPatch.Ensure(Path.Combine(installation, "game"), File.Exists(translationPath) ? File.ReadAllBytes(translationPath) : null);
                    AllAliensPatch.Ensure(Path.Combine(installation, "game"));
                    // This line is logged only after the preceding Ensure calls return without
                    // throwing, and it carries no timestamp, unlike Diagnostic entries.
                    File.AppendAllText(InstalledGame.LauncherLog(Root), "Four Arms probe: independent probe ID 19 applied; original Rath and Ultimate Swampfire IDs retained; Four Arms current and original upgrade-cost tables initialized." + Environment.NewLine);
                    UltimateVoicePatch.Ensure(Path.Combine(installation, "game"));
                    UltimateVoiceLinks.Ensure(Path.Combine(installation, "game"));
                    File.AppendAllText(InstalledGame.LauncherLog(Root), DateTime.UtcNow.ToString("o") + " Ultimate voice candidate: v2 fixed callout slots, descriptor links and mission resolvers ready." + Environment.NewLine);
                    DiscordPresencePatch.Ensure(Path.Combine(installation, "game"));
                }, delegate(ProcessStartInfo start)
                {
                    start.EnvironmentVariables["BEN10_DISCORD_STATUS_FILE"] = presenceFile;
                    start.EnvironmentVariables["BEN10_RESET_PROGRESS_EVENT"] = resetConfirmEvent;
                    if (configureProcess != null)
                    {
                        configureProcess(start);
                    }
                }))
                using (DiscordPresence presence = new DiscordPresence(game, presenceFile, InstalledGame.LauncherLog(Root), "discord-ipc-"))
                {
                    Status("Game is running.");
                    // There is no timeout, so this blocks for as long as the game runs.
                    game.WaitForExit();
                    // A non-zero exit code counts as an error only when the game did not signal
                    // the return event. An exit code of 1 with the event set is accepted, and the
                    // launcher is reopened.
                    if (game.ExitCode != 0 && !returnRequested.WaitOne(0))
                    {
                        throw new IOException("The game exited with an error. Check the installation logs.");
                    }
                }
                // Checked again here, after the presence watcher has been disposed, to decide
                // whether to reopen the launcher.
                reopenLauncher = returnRequested.WaitOne(0);
                // The native game owns the save files until its process has terminated completely, including any
                // graphics/audio helper threads. Do not copy a file while the game could still rewrite it.
                if (resetConfirmed.WaitOne(0))
                {
                    // A requested progress reset is not committed until the child process has terminated.
                    string archived = null;
                    // Archiving is retried only on IOException, up to 20 attempts (0 to 19) with
                    // 50 ms pauses, which is 950 ms of waiting in all. The twentieth failure is
                    // rethrown.
                    for (int attempt = 0; ; ++attempt)
                    {
                        try
                        {
                            archived = SaveReset.ArchiveProgress(InstalledGame.Installation(Root));
                            break;
                        }
                        catch (IOException)
                        {
                            if (attempt == 19)
                            {
                                throw;
                            }
                            Thread.Sleep(50);
                        }
                    }
                    // A null result from ArchiveProgress is logged as "no existing progress".
                    Diagnostic("Confirmed progress reset archived after shutdown: " + (archived ?? "no existing progress"));
                    // A confirmed reset always reopens the launcher, even when no return was
                    // requested.
                    reopenLauncher = true;
                }
            }
            // Reached only when nothing above threw, so "Ready to play." is written before any new
            // launcher starts.
            Status("Ready to play.");
            if (reopenLauncher)
            {
                // The game has already fully exited and launcher-status.txt now confirms ready-to-play.
                using (Process launcher = Process.Start(new ProcessStartInfo(Path.Combine(Root, "CosmicRecomp.exe"), "--launcher") { WorkingDirectory = Root, UseShellExecute = false }))
                {
                    if (onLauncherOpened != null)
                    {
                        onLauncherOpened(launcher);
                    }
                }
            }
        }
        
        /// <summary>
        /// STAThread is needed for the Windows Forms dialogs and the COM shell object used in this
        /// process.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            try
            {
                // TEMP and TMP are set for this process, and child processes started later inherit
                // them, so their temporary files land under Root\temp.
                string temp = Path.Combine(Root, "temp");
                Directory.CreateDirectory(temp);
                Environment.SetEnvironmentVariable("TEMP", temp);
                Environment.SetEnvironmentVariable("TMP", temp);
                // Logged before the argument check, so a missing action is still recorded as
                // "missing".
                Diagnostic("Bridge started. OS=" + Environment.OSVersion + "; 64-bit OS=" + Environment.Is64BitOperatingSystem + "; action=" + (args.Length == 0 ? "missing" : args[0]));
                if (args.Length == 0)
                {
                    throw new ArgumentException("Missing action.");
                }
                // Runs for every action. Any action other than "play" with handoff arguments
                // throws here, before any dialog opens.
                WaitForParent(args);
                Application.EnableVisualStyles();
                switch (args[0])
                {
                    case "play":
                        Play(null, null);
                        break;
                    case "folder":
                        using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Cosmic Recomp installation folder", SelectedPath = InstalledGame.Installation(Root) })
                        {
                            if (dialog.ShowDialog() == DialogResult.OK)
                            {
                                InstalledGame.ChooseInstallation(Root, dialog.SelectedPath);
                            }
                        }
                        // This status is written even when the dialog is cancelled, showing the
                        // saves path of whichever installation is current.
                        Status("Saves: " + Path.Combine(InstalledGame.Installation(Root), "user"));
                        break;
                    case "saves":
                        string saves = Path.Combine(InstalledGame.Installation(Root), "user");
                        if (!Directory.Exists(saves))
                        {
                            throw new IOException("Import your ISO first.");
                        }
                        // With UseShellExecute, the folder opens in the shell's default viewer.
                        Process.Start(new ProcessStartInfo(saves) { UseShellExecute = true });
                        Status("Saves: " + saves);
                        break;
                    case "patch":
                        if (!InstalledGame.Ready(Root))
                        {
                            throw new IOException("Prepare your own ISO before applying a patch.");
                        }
                        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Translation table (xbx_us.txt)|xbx_us.txt", CheckFileExists = true, RestoreDirectory = true })
                        {
                            if (dialog.ShowDialog() != DialogResult.OK)
                            {
                                Status("Patch selection cancelled.");
                                break;
                            }
                            // Mods supply a translation table, never an executable.
                            FileInfo translationFile = new FileInfo(dialog.FileName);
                            // The limit is 16 * 1024 * 1024 = 16,777,216 bytes, checked before the
                            // file is read fully into memory.
                            if (translationFile.Length > 16 * 1024 * 1024)
                            {
                                throw new IOException("The translation table is too large.");
                            }
                            string installation = InstalledGame.Installation(Root);
                            // Keep the installed PC game files locked while writing.
                            using (FileStream gameLock = new FileStream(Path.Combine(installation, "running.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                            {
                                // FileShare.None makes the FileStream constructor throw
                                // IOException when another process holds running.lock. In that
                                // case verification and writing never happen. The lock is released
                                // when this using block ends.
                                InstalledGame.VerifyImportedExecutable(Root);
                                GameMenuPatch.InstallTranslation(Path.Combine(installation, "game"), Path.Combine(installation, "patches", "translation", "xbx_us.txt"), File.ReadAllBytes(dialog.FileName));
                            }
                            Status("Translation patch applied. Native PC menu entries preserved.");
                        }
                        break;
                    case "select-iso":
                        using (OpenFileDialog dialog = new OpenFileDialog { Filter = "Xbox 360 ISO (*.iso)|*.iso", CheckFileExists = true, RestoreDirectory = true })
                        {
                            if (dialog.ShowDialog() != DialogResult.OK)
                            {
                                Status("ISO selection cancelled.");
                                break;
                            }
                            Status("Verifying ISO structure and supported edition…");
                            // Validate but keep the original file untouched. Prepare uses this
                            // exact path instead of asking the user to choose a second copy.
                            using (IsoImage image = new IsoImage(dialog.FileName))
                            {
                                // VerifySupportedGame throws for an unsupported image, so
                                // selected-iso.txt is written only for an image that passed.
                                image.VerifySupportedGame();
                            }
                            // The path is stored as UTF-8 without a byte-order mark, and the
                            // import action reads it back with Encoding.UTF8.
                            File.WriteAllText(Path.Combine(Root, "selected-iso.txt"), dialog.FileName, new UTF8Encoding(false));
                            Status("ISO accepted. Select Prepare game to continue.");
                        }
                        break;
                    case "import":
                        string src = Path.Combine(Root, "selected-iso.txt");
                        if (!File.Exists(src))
                        {
                            throw new IOException("Select and validate your ISO first.");
                        }
                        string iso = File.ReadAllText(src, Encoding.UTF8);
                        string installPath = InstalledGame.Installation(Root);
                        string game = Path.Combine(installPath, "game");
                        // An existing game folder stops the import before the runtime check or any
                        // extraction.
                        if (Directory.Exists(game))
                        {
                            throw new IOException("This package already contains an imported game. Your existing game and saves were preserved.");
                        }
                        // Extract into a temporary folder first; it becomes the game folder only after extraction succeeds.
                        string temporaryGame = Path.Combine(installPath, "import-" + Guid.NewGuid().ToString("N"));
                        // The runtime is verified before anything is written to the installation.
                        InstalledGame.VerifyRuntime(Root);
                        Status("Verifying ISO structure and supported edition…");
                        // Progress reports are throttled to 4 Hz.
                        DateTime lastProgress = DateTime.MinValue;
                        try
                        {
                            using (IsoImage image = new IsoImage(iso))
                            {
                                image.ExtractFresh(temporaryGame, CancellationToken.None, delegate(long done, long total, string file)
                                {
                                    // lastProgress starts at DateTime.MinValue, so the first
                                    // callback always reports. After that, reports come at most
                                    // every 250 ms, plus the final one where done equals total.
                                    TimeSpan elapsed = DateTime.UtcNow - lastProgress;
                                    if (elapsed.TotalMilliseconds >= 250 || done == total)
                                    {
                                        lastProgress = DateTime.UtcNow;
                                        // Integer division caps the figure at 99 until import
                                        // completes. For example, done 500 of total 1000 gives 49,
                                        // and done equal to total gives 99. A total of 0 reports 0
                                        // instead of dividing by zero.
                                        Status("Preparing: " + (total == 0 ? 0 : done * 99 / total) + "% — " + file);
                                    }
                                });
                            }
                            // Directory.Move fails if the game folder appeared in the meantime.
                            // The catch below then deletes the temporary copy.
                            Directory.Move(temporaryGame, game);
                        }
                        catch
                        {
                            // A failed extraction or move removes its partial copy, so a retry
                            // does not leave another one beside it.
                            if (Directory.Exists(temporaryGame)) Directory.Delete(temporaryGame, true);
                            // A bare throw keeps the original stack trace for the error handler in
                            // Main.
                            throw;
                        }
                        // Publish ready only after the extracted game is in place.
                        InstalledGame.CompleteImport(Root);
                        // A shortcut failure is logged and reported in the status but does not
                        // turn a completed import into an error.
                        try
                        {
                            CreateDesktopShortcut();
                            Status("Preparing: 100% — Ready to play. Desktop shortcut created.");
                        }
                        catch (Exception shortcutError)
                        {
                            Diagnostic("Shortcut creation failed: " + shortcutError);
                            Status("Preparing: 100% — Ready to play. Desktop shortcut could not be created.");
                        }
                        break;
                    default:
                        throw new ArgumentException("Unknown action.");
                }
                return 0;
            }
            catch (Exception error)
            {
                // Each reporting step has its own try, so a failing log write does not prevent the
                // status update, and neither prevents the message box.
                try
                {
                    Diagnostic(error.ToString());
                }
                catch
                {
                }
                try
                {
                    Status("Error: " + error.Message);
                }
                catch
                {
                }
                // The message box shows the log path so the user can find the full exception text
                // written above.
                MessageBox.Show(error.Message + Environment.NewLine + Environment.NewLine + "Startup diagnostics: " + InstalledGame.LauncherLog(Root), "Cosmic Recomp", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
