/*
 * Keeps a Discord Rich Presence activity in step with the game process while it runs, using the
 * desktop client's local named-pipe IPC. The constructor records the process start time and starts
 * a background worker that runs the connection loop. The loop finds a pipe, sends the handshake
 * and waits for READY. It then polls the status file every two seconds and sends SET_ACTIVITY when
 * the level text changes or fifteen seconds have passed. Each frame is an 8-byte opcode-and-length
 * header followed by a JSON body, and all pipe I/O goes through Complete so that a stop request or
 * a timeout aborts it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace CosmicRecompi {
    internal sealed class DiscordPresence : IDisposable {
        /// <summary>
        /// Maps a level key, as read from the status file, to its display name (index 0) and
        /// small-image asset key (index 1); a key not listed makes Activity fall back to the menus
        /// text.
        /// </summary>
        static readonly Dictionary<string, string[]> Levels = new Dictionary<string, string[]>{
            {"l_romd", new[]{"The Catacombs","catacombs"}}, {"l_pari", new[]{"Eiffel Tower","eiffel_tower"}}, {"l_rush", new[]{"Devil's Tower","devils_tower"}}, {"l_chin", new[]{"The Great Wall","great_wall"}}, {"l_tokn", new[]{"Tokyo Nights","tokyo_nights"}}, {"l_mili", new[]{"The Amazon","amazon"}}, {"l_romn", new[]{"The Colosseum","colosseum"}}, {"l_tokd", new[]{"The Final Battle","final_battle"}}
        };
        internal const string ApplicationId = "YOUR_DISCORD_APPLICATION_ID";
        /// <summary>
        /// The stop event is the shared shutdown signal checked by every wait in the worker; gate
        /// guards the pipe field, which both the worker and Dispose touch.
        /// </summary>
        readonly Process game; readonly string status, log, pipePrefix; readonly long started; readonly Thread worker; readonly ManualResetEvent stop = new ManualResetEvent(false); readonly object gate = new object();
        NamedPipeClientStream pipe;
        /// <summary>
        /// started is computed once from the process start time, so the elapsed timer Discord shows
        /// stays anchored to launch across reconnects; being a background thread, the worker does
        /// not keep the process alive on exit.
        /// </summary>
        internal DiscordPresence(Process process, string statusFile, string diagnosticLog, string ipcPrefix = "discord-ipc-") { game = process; status = statusFile; log = diagnosticLog; pipePrefix = ipcPrefix; started = new DateTimeOffset(process.StartTime.ToUniversalTime()).ToUnixTimeSeconds(); worker = new Thread(Run) { IsBackground = true, Name = "Cosmic Discord Presence" }; worker.Start(); }
        /// <summary>
        /// Example: "l_pari" yields details "Playing: Eiffel Tower" with small image
        /// "eiffel_tower"; null or "menus" maps to "" or an unlisted key and yields "Menus /
        /// Loading" with only the large cover image.
        /// </summary>
        internal static Dictionary<string, object> Activity(string level, long start) {
            string[] data; bool showLevel = Levels.TryGetValue(level ?? "", out data);
            var assets = new Dictionary<string, object> { { "large_image", "game_cover" }, { "large_text", "Cosmic Recomp (Fan-made PC port)" } };
            if (showLevel) { assets.Add("small_image", data[1]); assets.Add("small_text", data[0]); }
            return new Dictionary<string, object> { { "type", 0 }, { "details", showLevel ? "Playing: " + data[0] : "Menus / Loading" }, { "state", "Ben 10: Ultimate Alien - Cosmic Destruction" }, { "timestamps", new Dictionary<string, object> { { "start", start } } }, { "assets", assets } };
        }
        /// <summary>
        /// A missing file or an IOException reads as "menus"; any other exception, such as access
        /// denial, propagates into Run's catch and forces a reconnect.
        /// </summary>
        string Level() { try { return File.Exists(status) ? File.ReadAllText(status).Trim() : "menus"; } catch (IOException) { return "menus"; } }
        /// <summary>
        /// Logging is best-effort: an IOException while appending is swallowed so a locked log
        /// cannot break the presence loop.
        /// </summary>
        void Note(string message) { try { File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " Discord presence: " + message + Environment.NewLine); } catch (IOException) { } }
        /// <summary>
        /// Header is the opcode then the body length, 4 bytes each in BitConverter's machine byte
        /// order; a 40-byte body sent with opcode 1 gets 01 00 00 00 28 00 00 00 on little-endian.
        /// </summary>
        void Write(int opcode, byte[] data) { var header = new byte[8]; Buffer.BlockCopy(BitConverter.GetBytes(opcode), 0, header, 0, 4); Buffer.BlockCopy(BitConverter.GetBytes(data.Length), 0, header, 4, 4); WriteBytes(header); WriteBytes(data); }
        /// <summary>
        /// Polls the task every 50 ms instead of one blocking wait, so a stop request can interrupt
        /// a stalled pipe operation; on stop or after timeout milliseconds it throws, and Run's
        /// finally disposes the pipe.
        /// </summary>
        void Complete(Task operation, int timeout) { var timer = Stopwatch.StartNew(); while (!operation.Wait(50)) if (stop.WaitOne(0) || timer.ElapsedMilliseconds >= timeout) throw new IOException("Discord IPC stopped or timed out"); }
        void WriteBytes(byte[] data) { Complete(pipe.WriteAsync(data, 0, data.Length), 2000); }
        byte[] ReadBytes(int count) {
            byte[] bytes = new byte[count]; int read = 0;
            // Loops because a pipe read can return fewer bytes than asked; a zero-byte read means
            // the other end has closed.
            while (read < count) { var operation = pipe.ReadAsync(bytes, read, count - read); Complete(operation, 3000); int got = operation.Result; if (got == 0) throw new IOException("Discord disconnected"); read += got; }
            return bytes;
        }
        Dictionary<string, object> ReadFrame() {
            // At most 16 frames are read, so a stream of pings cannot hold the caller
            // indefinitely.
            for (int attempts = 0; attempts < 16; attempts++) {
                var header = ReadBytes(8); int opcode = BitConverter.ToInt32(header, 0), length = BitConverter.ToInt32(header, 4);
                // Caps the body at 64 KiB so a corrupt header cannot cause a huge allocation.
                if (length < 0 || length > 65536) throw new IOException("Invalid IPC frame length");
                var data = ReadBytes(length);
                // Opcode 3 is a ping, answered by echoing its body as opcode 4; only opcode 1
                // carries a JSON reply, and any other opcode, such as a close, ends the session.
                if (opcode == 3) { Write(4, data); continue; } if (opcode != 1) throw new IOException("Discord closed the IPC session");
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
            }
            throw new IOException("Too many IPC control frames");
        }
        void Send(object activity) {
            // A fresh nonce per call lets the reply loop pick this command's response out of any
            // other event frames.
            string nonce = Guid.NewGuid().ToString("N");
            var payload = new Dictionary<string, object> { { "cmd", "SET_ACTIVITY" }, { "nonce", nonce }, { "args", new Dictionary<string, object> { { "pid", game.Id }, { "activity", activity } } } };
            Write(1, Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(payload)));
            // Reads up to 16 replies: an ERROR event aborts with Discord's data in the message, a
            // frame echoing the nonce completes the call, and any other frame is skipped.
            for (int attempts = 0; attempts < 16; attempts++) { var frame = ReadFrame(); object evt, value; if (frame.TryGetValue("evt", out evt) && (string)evt == "ERROR") throw new IOException("Discord rejected activity: " + new JavaScriptSerializer().Serialize(frame["data"])); if (frame.TryGetValue("nonce", out value) && (string)value == nonce) return; }
            throw new IOException("Discord activity response missing");
        }
        void Run() {
            // noted limits logging to the first failure of each outage; the retry loop would
            // otherwise log every ten seconds.
            bool noted = false;
            while (!stop.WaitOne(0)) {
                try {
                    NamedPipeClientStream candidate = null;
                    // Tries pipe names prefix0 through prefix9 for 75 ms each and keeps the first
                    // that connects; each failed stream is disposed before the next try.
                    for (int i = 0; i < 10 && !stop.WaitOne(0); i++) {
                        var test = new NamedPipeClientStream(".", pipePrefix + i, PipeDirection.InOut, PipeOptions.Asynchronous);
                        try { test.Connect(75); candidate = test; break; } catch (TimeoutException) { test.Dispose(); } catch (IOException) { test.Dispose(); }
                    }
                    if (candidate == null) throw new IOException("Desktop Discord is not available");
                    // Assigned under gate so that Dispose, on another thread, can see and close
                    // it.
                    lock (gate) pipe = candidate;
                    if (stop.WaitOne(0)) break;
                    // Handshake is opcode 0 with protocol version 1 and the application id, and
                    // the reply must be a READY event.
                    Write(0, Encoding.UTF8.GetBytes("{\"v\":1,\"client_id\":\"" + ApplicationId + "\"}"));
                    var ready = ReadFrame();
                    object evt; if (!ready.TryGetValue("evt", out evt) || (string)evt != "READY") throw new IOException("Discord handshake rejected");
                    // Clearing noted after a good handshake lets the next outage log again.
                    Note("connected"); noted = false;
                    string lastLevel = null; DateTime lastSend = DateTime.MinValue;
                    while (!stop.WaitOne(0)) {
                        string level = Level();
                        // Example: with the file steady at "l_rush", the 2 s poll triggers a
                        // refresh once 15 s have passed, so sends land roughly every 15 to 17 s;
                        // only a level change is written to the log.
                        if (level != lastLevel || (DateTime.UtcNow - lastSend).TotalSeconds >= 15) { bool changed = level != lastLevel; Send(Activity(level, started)); lastLevel = level; lastSend = DateTime.UtcNow; if (changed) Note("activity acknowledged: " + level); }
                        if (stop.WaitOne(2000)) break;
                    }
                } catch (Exception error) { if (!stop.WaitOne(0) && !noted) { Note(error.Message); noted = true; } }
                finally { lock (gate) { if (pipe != null) { pipe.Dispose(); pipe = null; } } }
                // Waits 10 s between connection attempts and returns at once if stop is set in the
                // meantime.
                if (stop.WaitOne(10000)) return;
            }
        }
        /// <summary>
        /// Sets stop first so every worker wait ends, closes the pipe to unblock I/O, then gives
        /// the thread up to 500 ms to exit.
        /// </summary>
        public void Dispose() { stop.Set(); lock (gate) { if (pipe != null) pipe.Dispose(); } worker.Join(500); }
    }
}
