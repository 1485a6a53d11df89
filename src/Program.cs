using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace GalleonsWake.Launcher
{
    public static class Program
    {
        public const int Version = 3;
        public const string DefaultUpdateUrl = "https://downloads.example/updates/";
        public const string ExeName = "GalleonsWakeLauncher.exe";

        /// <summary>Where updates are checked for. GW_UPDATE_URL overrides it.</summary>
        public static string UpdateUrl => Env("GW_UPDATE_URL") ?? DefaultUpdateUrl;

        public static string InstallDir =>
            Env("GW_INSTALL_DIR") ?? Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                "Galleons Wake");

        public static string GameDir => Path.Combine(InstallDir, "game");
        public static string InstalledExe => Path.Combine(InstallDir, ExeName);

        [System.STAThread]
        public static int Main(string[] args)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // This is the self-update helper path. It runs before the mutex is taken, because the
            // launcher it replaces still holds the mutex.
            if (args.Length == 3 && args[0] == "--replace")
                return Replace(int.Parse(args[1]), args[2]);

            // One launcher at a time — or two would fight over the same files.
            using var once = new Mutex(true, @"Local\GalleonsWakeLauncher", out bool first);
            if (!first)
                return 0;

            var here = Application.ExecutablePath;
            // This removes the copy left behind by a previous self-update. It fails quietly while
            // that copy is still running.
            try { File.Delete(Path.Combine(InstallDir, "GalleonsWakeLauncher.new.exe")); } catch { }

            // Run from the per-user install folder, so the launcher can replace itself later
            // and shortcuts keep working.
            if (!SamePath(here, InstalledExe))
            {
                try
                {
                    Directory.CreateDirectory(InstallDir);
                    File.Copy(here, InstalledExe, overwrite: true);
                    // Tests install into a scratch folder and mustn't touch the real desktop.
                    if (Env("GW_NO_SHORTCUTS") != "1")
                        Shortcuts.Create(InstalledExe);
                    // The mutex is released before starting the installed copy, so that copy can
                    // take it as the first instance.
                    once.ReleaseMutex();
                    Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = false, WorkingDirectory = InstallDir });
                    return 0;
                }
                catch (System.Exception e)
                {
                    MessageBox.Show("Galleon's Wake couldn't be installed in " + InstallDir + ".\n\n" + e.Message,
                        "Galleon's Wake", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 1;
                }
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new LauncherForm());
            return 0;
        }

        /// <summary>Runs from a separate copy (the update downloads next to the install),
        /// waits for the launcher being replaced to exit, copies itself over it, and
        /// starts the new one — so the launcher updates itself.</summary>
        static int Replace(int oldPid, string oldPath)
        {
            // The wait is limited to 15 s. If the old process is already gone, GetProcessById
            // throws, and the copy goes ahead anyway.
            try { Process.GetProcessById(oldPid).WaitForExit(15000); } catch { }
            var self = Application.ExecutablePath;
            // The copy is retried up to 20 times, 500 ms apart, for about 10 s in all, while the
            // old file is still locked. The old path is started even if every attempt failed.
            for (int i = 0; i < 20; i++)
            {
                try { File.Copy(self, oldPath, overwrite: true); break; }
                catch (IOException) { Thread.Sleep(500); }
            }
            Process.Start(new ProcessStartInfo(oldPath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(oldPath) });
            return 0;
        }

        static string Env(string name)
        {
            var v = System.Environment.GetEnvironmentVariable(name);
            // An empty variable counts as unset, so the default applies.
            return v?.Length > 0 ? v : null;
        }

        static bool SamePath(string a, string b) =>
            System.String.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                System.StringComparison.OrdinalIgnoreCase);
    }
}
