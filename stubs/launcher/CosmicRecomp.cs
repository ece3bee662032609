// Stand-in for CosmicRecomp.exe, the game's native launcher window, which is not part of this
// repository. The setup starts it with --launcher and NativeBridge.Play reopens it; this one prints
// its arguments and the launcher-status.txt beside it, then exits 0.
using System;
using System.IO;

static class CosmicRecomp
{
    static int Main(string[] args)
    {
        Console.WriteLine("Launcher stand-in started: " + String.Join(" ", args));
        string status = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher-status.txt");
        Console.WriteLine(File.Exists(status) ? "Status: " + File.ReadAllText(status) : "No launcher status yet.");
        return 0;
    }
}
