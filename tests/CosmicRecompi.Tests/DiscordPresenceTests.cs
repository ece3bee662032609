using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DiscordStub;
using Xunit;

namespace CosmicRecompi.Tests
{
    public class DiscordPresenceTests
    {
        /// <summary>
        /// Runs the presence against the stand-in until the log records the acknowledgement, and
        /// returns the first activity that the stand-in received.
        /// </summary>
        static Dictionary<string, object> Publish(string level, out string log)
        {
            string folder = Temp.Folder();
            string status = Path.Combine(folder, "discord-state.txt");
            if (level != null) File.WriteAllText(status, level);
            log = Path.Combine(folder, "launcher.log");
            // A fresh GUID in the pipe prefix gives each run its own pipe.
            string prefix = "cosmic-test-" + Guid.NewGuid().ToString("N") + "-";
            using (var peer = new DiscordIpcPeer(prefix))
            using (new DiscordPresence(Process.GetCurrentProcess(), status, log, prefix))
            {
                var timer = Stopwatch.StartNew();
                // Polls every 50 ms for up to 10 seconds. If no acknowledgement arrives, the loop
                // still ends and reading Activities[0] fails the test.
                while (!(File.Exists(log) && File.ReadAllText(log).Contains("activity acknowledged")) && timer.ElapsedMilliseconds < 10000)
                    Thread.Sleep(50);
                return peer.Activities[0];
            }
        }

        [Fact]
        public void TheLevelBeingPlayedIsPublished()
        {
            string log;
            var activity = Publish("l_chin", out log);
            Assert.Equal("Playing: The Great Wall", activity["details"]);
            Assert.Equal("great_wall", ((Dictionary<string, object>)activity["assets"])["small_image"]);
            string text = File.ReadAllText(log);
            Assert.Contains("Discord presence: connected", text);
            Assert.Contains("Discord presence: activity acknowledged: l_chin", text);
        }

        [Fact]
        public void WithoutAStatusFileTheMenusArePublished()
        {
            string log;
            var activity = Publish(null, out log);
            Assert.Equal("Menus / Loading", activity["details"]);
            // The menu activity leaves out the small image key entirely.
            Assert.False(((Dictionary<string, object>)activity["assets"]).ContainsKey("small_image"));
        }
    }
}
