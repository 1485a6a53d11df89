/*
 * These tests start the built launcher against a published copy of the game, each in a fresh
 * install folder, and drive its window with scaled clicks and key presses. They judge progress
 * only from the outside: the installed.json record in the game folder, the bytes of the installed
 * files, the request counts in the server's log and the lines the launcher and the game write to
 * their shared output. Each wait polls for up to 60 seconds.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace GalleonsWake.Launcher.Tests
{
    /// <summary>The launcher as it runs, under Xvfb, against the update-server stand-in.</summary>
    public class LauncherTests
    {
        /// <summary>
        /// The record appears once an install or check has finished, so the tests take its presence
        /// or a newer write time as that point.
        /// </summary>
        static string Record(LauncherRun run) => Path.Combine(run.GameDir, "installed.json");

        [Fact]
        public void FirstStartInstallsItselfDownloadsTheGameAndPlays()
        {
            var source = Repo.GameSource();
            using var server = new Server(source);
            var install = Repo.Scratch();
            using var run = new LauncherRun(install, server.Url);
            Repo.Until(() => File.Exists(Record(run)), "the game to install");
            Assert.True(File.Exists(Path.Combine(install, Program.ExeName)));
            foreach (var file in new[] { "GalleonsWake.exe", "data/text.txt", "data/noise.bin" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(source, file)), File.ReadAllBytes(Path.Combine(run.GameDir, file)));
            // The file of repeated characters is fetched once and only in its .gz form, while the
            // random file is fetched once as it is.
            Assert.Equal(1, server.Count("data/text.txt.gz"));
            Assert.Equal(1, server.Count("data/noise.bin"));
            // PLAY is clicked again on each poll because a click is lost until the window exists
            // and is ready.
            Repo.Until(() =>
            {
                run.Click(LauncherRun.Play);
                // The game prints its working directory, so this also proves it was started inside
                // GameDir.
                return run.Output.Contains("Galleon's Wake started in " + run.GameDir);
            }, "PLAY to start the game");
            run.WaitClosed();
        }

        [Fact]
        public void PlayRetriesAfterAFailedCheckAndLaterStartsCheckOrPlayOffline()
        {
            // The server is not in a using block because it is stopped partway through, to make
            // the last start run offline.
            var server = new Server(Repo.GameSource());
            var manifest = Path.Combine(server.PublishDir, "manifest.json");
            // With the manifest hidden, the first check fails, and the launcher is left waiting
            // for PLAY to try again.
            File.Move(manifest, manifest + ".off");
            var install = Repo.Scratch();
            using (var run = new LauncherRun(install, server.Url))
            {
                Repo.Until(() => server.Count("manifest.json") == 1, "the first check");
                File.Move(manifest + ".off", manifest);
                // The pause gives the launcher time to settle after its failed check before PLAY
                // is clicked.
                Thread.Sleep(1000);
                run.Click(LauncherRun.Play);
                Repo.Until(() => File.Exists(Record(run)), "PLAY to try again");
                run.Click(LauncherRun.Quit);
                run.WaitClosed();
            }

            using (var next = new LauncherRun(install, server.Url))
            {
                // The earlier write time is read first, so a later one shows that this start has
                // finished its own check.
                var recorded = File.GetLastWriteTimeUtc(Record(next));
                Repo.Until(() => File.GetLastWriteTimeUtc(Record(next)) > recorded, "the next check");
                // Still one download of noise.bin means this check found every file intact and
                // fetched nothing.
                Assert.Equal(1, server.Count("data/noise.bin"));
                // Zeros of the same length leave the size as recorded, so only a full hash finds
                // the damage.
                File.WriteAllBytes(Path.Combine(next.GameDir, "data", "noise.bin"), new byte[300000]);
                next.Click(LauncherRun.Settings);
                Thread.Sleep(1000);
                // One Down selects Check game files, the second item in the settings menu, and the
                // second fetch of noise.bin is its repair.
                next.Keys("Down Return");
                Repo.Until(() => server.Count("data/noise.bin") == 2, "Check game files");
                next.Click(LauncherRun.Settings);
                Thread.Sleep(1000);
                next.Keys("Down Down Return");
                // The program that opens the folder is found through the PATH that LauncherRun
                // puts the stubs folder at the front of, and it prints this line.
                Repo.Until(() => next.Output.Contains("Explorer opened " + next.GameDir), "Open game folder");
                next.Click(LauncherRun.Quit);
                next.WaitClosed();
            }

            server.Dispose();
            // With the server stopped, the check cannot reach it, and PLAY must still start the
            // installed game.
            using var offline = new LauncherRun(install, server.Url);
            Repo.Until(() =>
            {
                offline.Click(LauncherRun.Play);
                return offline.Output.Contains("Galleon's Wake started");
            }, "PLAY to start the game offline");
            offline.WaitClosed();
        }

        [Fact]
        public void PublishedNewerLauncherReplacesTheInstalledOne()
        {
            // The published launcher is built one version higher, so the running launcher treats
            // it as newer.
            var newer = Repo.BuildLauncher(Program.Version + 1);
            using var server = new Server(Repo.GameSource(), newer, Program.Version + 1);
            var install = Repo.Scratch();
            var installed = Path.Combine(install, Program.ExeName);
            using var run = new LauncherRun(install, server.Url);
            // The replaced launcher checks again, and its start deletes the downloaded copy.
            Repo.Until(() => server.Count("manifest.json") == 2 && File.Exists(Record(run)), "the new launcher's check");
            Assert.Equal(Updater.HashFile(newer), Updater.HashFile(installed));
            Assert.False(File.Exists(Path.Combine(install, "GalleonsWakeLauncher.new.exe")));
            // A single download of the launcher shows that the replacement did not fetch itself
            // again.
            Assert.Equal(1, server.Count(Program.ExeName));
            run.Click(LauncherRun.Quit);
            run.WaitClosed();
        }
    }
}
