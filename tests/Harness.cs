// Shared by the tests: scratch folders, a game folder to publish, the update-server stand-in, and
// the built launcher running under Xvfb, clicked with xdotool.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalleonsWake.Launcher.Tests
{
    /// <summary>
    /// Paths and process helpers for the tests; each path is fixed once, when the class is first
    /// used.
    /// </summary>
    static class Repo
    {
        static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The base directory ends in a separator, so four steps up from the test output folder
        /// (such as tests/bin/Release/&lt;framework&gt;/) reach the folder that holds src, stubs
        /// and tests.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(Bin, "../../../.."));
        public static readonly string Stubs = Path.Combine(Root, "stubs");
        /// <summary>
        /// The launcher under test is the build placed beside the test binaries.
        /// </summary>
        public static readonly string Launcher = Path.Combine(Bin, Program.ExeName);

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so each call makes a new folder that
        /// no earlier test used.
        /// </summary>
        public static string Scratch() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gw-test-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>The game stand-in, a file that compresses well and one that doesn't.</summary>
        public static string GameSource()
        {
            var dir = Scratch();
            // The game is compiled into each new folder, so every test publishes its own copy.
            Run("mcs", $"-out:\"{dir}/GalleonsWake.exe\" \"{Stubs}/GalleonsWake.cs\"");
            Directory.CreateDirectory(dir + "/data");
            // 300000 repeated characters compress to almost nothing, whereas the seeded random
            // bytes are the same on every run and do not compress.
            File.WriteAllText(dir + "/data/text.txt", new string('~', 300000));
            var noise = new byte[300000];
            new Random(7).NextBytes(noise);
            File.WriteAllBytes(dir + "/data/noise.bin", noise);
            return dir;
        }

        /// <summary>The launcher built from a copy of src/ with another Version.</summary>
        public static string BuildLauncher(int version)
        {
            var dir = Scratch();
            // Only the top-level files of src are copied, and the build runs on the copy, leaving
            // src untouched.
            foreach (var file in Directory.GetFiles(Root + "/src"))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var program = dir + "/Program.cs";
            // If the text does not match this pattern exactly, Replace returns it unchanged and
            // the copy keeps its old Version.
            File.WriteAllText(program, Regex.Replace(File.ReadAllText(program), @"int Version = \d+;", $"int Version = {version};"));
            Run("dotnet", $"build \"{dir}\" -c Release -o \"{dir}/out\"");
            return $"{dir}/out/{Program.ExeName}";
        }

        public static string Run(string file, string args, bool check = true)
        {
            using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Standard output is read to its end before waiting, so a child that fills the pipe
            // cannot stall both processes.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // With check false, a nonzero exit is ignored and its output is still returned.
            Assert.True(!check || p.ExitCode == 0, $"{file} {args} failed:\n{output}");
            return output.Trim();
        }

        public static void Until(Func<bool> done, string what)
        {
            // done is tested before every sleep, so a condition that already holds costs no delay,
            // and one still false after 60 seconds fails the test with the message.
            for (var end = DateTime.UtcNow.AddSeconds(60); !done(); Thread.Sleep(500))
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
        }
    }

    /// <summary>stubs/update_server.py publishing a folder on a free port; its log counts the requests.</summary>
    sealed class Server : IDisposable
    {
        readonly Process _p;
        readonly List<string> _log = new List<string>();
        public string Url { get; }
        public string PublishDir { get; } = Repo.Scratch();

        public Server(string source, string launcher = null, int launcherVersion = 0)
        {
            // Port 0 lets the system choose a free port, and the server reports its address as its
            // first line of output.
            var args = $"\"{Repo.Stubs}/update_server.py\" \"{source}\" \"{PublishDir}\" --version 1.0 --port 0";
            if (launcher != null) args += $" --launcher \"{launcher}\" --launcher-version {launcherVersion}";
            _p = Process.Start(new ProcessStartInfo("python3", args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // The handler runs on a reader thread while tests call Count, hence the lock; the null
            // that marks the end of the stream is added too.
            _p.ErrorDataReceived += (_, e) => { lock (_log) _log.Add(e.Data); };
            _p.BeginErrorReadLine();
            // This ReadLine blocks until the server prints its address, so Url is set before the
            // constructor returns.
            Url = Regex.Match(_p.StandardOutput.ReadLine() ?? "", @"http://\S+").Value;
        }

        /// <summary>
        /// The space after the path keeps "data/text.txt" from also counting requests for
        /// "data/text.txt.gz".
        /// </summary>
        public int Count(string path) { lock (_log) return _log.Count(l => l?.Contains($"\"GET /{path} ") == true); }

        public void Dispose()
        {
            if (!_p.HasExited) _p.Kill();
            _p.WaitForExit();
        }
    }

    /// <summary>The built launcher, started from the test's folder as a first start from anywhere. The
    /// copies it starts share its output, which ends when the last of them closes.</summary>
    sealed class LauncherRun : IDisposable
    {
        // The centres of PLAY, SETTINGS and QUIT in the art's pixels.
        public static readonly (int X, int Y) Play = (480, 674), Settings = (200, 688), Quit = (760, 688);
        readonly Process _p;
        readonly List<string> _out = new List<string>();
        /// <summary>
        /// A null line arrives only when the output pipe closes, which happens after every process
        /// sharing it has exited.
        /// </summary>
        readonly ManualResetEventSlim _closed = new ManualResetEventSlim();
        readonly string _installDir;
        public string GameDir => _installDir + "/game";
        public string Output { get { lock (_out) return string.Join("\n", _out); } }

        public LauncherRun(string installDir, string url)
        {
            _installDir = installDir;
            var start = new ProcessStartInfo("mono", $"\"{Repo.Launcher}\"") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["GW_UPDATE_URL"] = url;
            start.EnvironmentVariables["GW_INSTALL_DIR"] = installDir;
            start.EnvironmentVariables["GW_NO_SHORTCUTS"] = "1";
            // The stubs folder comes first on the search path, so programs the launcher starts by
            // name are looked up there first.
            start.EnvironmentVariables["PATH"] = Repo.Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            _p = new Process { StartInfo = start };
            _p.OutputDataReceived += (_, e) => { if (e.Data == null) _closed.Set(); else lock (_out) _out.Add(e.Data); };
            _p.Start();
            _p.BeginOutputReadLine();
        }

        /// <summary>
        /// Art coordinates are scaled by the window's width over 960: a window 1440 wide gives 1.5,
        /// so PLAY at (480, 674) is clicked at (720, 1011); if no width is found, the scale is 0.
        /// </summary>
        public void Click((int X, int Y) art)
        {
            // A click that finds no window, or finds it closing, is lost.
            var window = Repo.Run("xdotool", "search --onlyvisible --name \"^Galleon's Wake$\"", false).Split('\n')[0];
            var width = Regex.Match(Repo.Run("xdotool", "getwindowgeometry --shell " + window, false), @"WIDTH=(\d+)").Groups[1].Value;
            var s = width == "" ? 0 : int.Parse(width) / 960f;
            Repo.Run("xdotool", $"mousemove --window {window} {(int)(art.X * s)} {(int)(art.Y * s)} click 1", false);
        }

        /// <summary>
        /// Unlike Click, a failing key press fails the test.
        /// </summary>
        public void Keys(string keys) => Repo.Run("xdotool", "key " + keys);

        public void WaitClosed() => Assert.True(_closed.Wait(TimeSpan.FromSeconds(60)), "The launcher didn't close:\n" + Output);

        public void Dispose()
        {
            // The -f match on the install folder ends every process whose command line mentions
            // it, including copies the launcher started there.
            if (!_closed.IsSet) Repo.Run("pkill", $"-f \"{_installDir}\"", false);
            _p.Dispose();
        }
    }

    /// <summary>Keeps what is reported, on the reporting thread.</summary>
    sealed class Notes<T> : List<T>, IProgress<T>
    {
        /// <summary>
        /// The value is added on whichever thread calls Report, with no posting elsewhere, so
        /// readers see it at once; the lock guards the list against concurrent reports.
        /// </summary>
        public void Report(T value) { lock (this) Add(value); }
    }
}
