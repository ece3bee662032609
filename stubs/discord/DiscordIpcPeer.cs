// Stand-in for the desktop Discord client's local IPC peer, which DiscordPresence talks to. It
// listens on the pipe named by a prefix plus "0", answers the handshake with a READY event and each
// SET_ACTIVITY frame with a reply that carries the same nonce, and keeps the activities it received.
// Frames are an opcode and a length as 4-byte integers, then UTF-8 JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DiscordStub
{
    public sealed class DiscordIpcPeer : IDisposable
    {
        readonly NamedPipeServerStream pipe;
        readonly Thread worker;
        readonly List<Dictionary<string, object>> activities = new List<Dictionary<string, object>>();

        public DiscordIpcPeer(string prefix)
        {
            pipe = new NamedPipeServerStream(prefix + "0", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            worker = new Thread(Serve) { IsBackground = true, Name = "Discord IPC stand-in" };
            worker.Start();
        }

        /// <summary>
        /// The activities received so far, oldest first.
        /// </summary>
        public Dictionary<string, object>[] Activities
        {
            get { lock (activities) return activities.ToArray(); }
        }

        void Serve()
        {
            var json = new JavaScriptSerializer();
            try
            {
                pipe.WaitForConnection();
                while (true)
                {
                    byte[] header = Read(8);
                    int opcode = BitConverter.ToInt32(header, 0);
                    var frame = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Read(BitConverter.ToInt32(header, 4))));
                    if (opcode == 0)
                    {
                        Write(json.Serialize(new Dictionary<string, object> { { "cmd", "DISPATCH" }, { "evt", "READY" }, { "data", new Dictionary<string, object> { { "v", 1 } } } }));
                    }
                    else if (opcode == 1 && (string)frame["cmd"] == "SET_ACTIVITY")
                    {
                        var activity = (Dictionary<string, object>)((Dictionary<string, object>)frame["args"])["activity"];
                        lock (activities) activities.Add(activity);
                        Write(json.Serialize(new Dictionary<string, object> { { "cmd", "SET_ACTIVITY" }, { "nonce", frame["nonce"] }, { "data", activity } }));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int done = 0; done < count; )
            {
                int got = pipe.Read(bytes, done, count - done);
                if (got == 0) throw new IOException("The client closed the pipe.");
                done += got;
            }
            return bytes;
        }

        void Write(string payload)
        {
            byte[] data = Encoding.UTF8.GetBytes(payload);
            pipe.Write(BitConverter.GetBytes(1), 0, 4);
            pipe.Write(BitConverter.GetBytes(data.Length), 0, 4);
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }

        public void Dispose()
        {
            pipe.Dispose();
            worker.Join(500);
        }
    }
}
