// Stand-in for the game, Galleon's Wake itself, which isn't on this machine. Built with Mono's mcs
// (mcs -out:SOURCE_DIR/GalleonsWake.exe stubs/GalleonsWake.cs) into the folder the update-server
// stand-in publishes, so the launcher downloads it as a game file; PLAY starts it.
using System;
using System.IO;

static class GalleonsWake
{
    static void Main(string[] args)
    {
        Console.WriteLine("Galleon's Wake started in " + Directory.GetCurrentDirectory()
            + (args.Length > 0 ? " with " + string.Join(" ", args) : ""));
    }
}
