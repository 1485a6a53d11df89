/*
 * These tests drive Updater directly against the update server, with no window involved. A
 * manifest is fetched first, its files are downloaded into a scratch game folder, and then Plan,
 * Finish and LoadInstalled are checked for which files they hash and which they schedule for
 * download. Two more tests cover a damaged download and a launcher with a mismatched hash, and one
 * covers reading a record that is broken or out of date.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace GalleonsWake.Launcher.Tests
{
    /// <summary>Updater's rules, against the update-server stand-in.</summary>
    public class UpdaterTests
    {
        [Fact]
        public async Task PlanTakesRecordedFilesAsTheyAreUnlessAllAreChecked()
        {
            using var server = new Server(Repo.GameSource());
            var game = Repo.Scratch();
            var updater = new Updater(server.Url, game);
            var manifest = await updater.FetchManifestAsync(default);
            // The download goes into an empty folder, so afterwards every file matches the
            // manifest.
            await updater.DownloadAsync(manifest.Files, new Notes<(long, long, string)>(), default);
            var hashed = new Notes<string>();
            // An empty record gives Plan nothing to trust, so it hashes all three files, finds
            // them correct and schedules none.
            Assert.Empty(updater.Plan(manifest, new Installed(), false, hashed, default));
            // The hashed notes receive one report for each file that Plan hashed.
            Assert.Equal(3, hashed.Count);

            var text = Path.Combine(game, "data", "text.txt");
            var time = new DateTime(2026, 8, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(text, time);
            // Finish records the current size and write time of each file, and the following Plan
            // trusts them without hashing.
            updater.Finish(manifest);
            hashed.Clear();
            Assert.Empty(updater.Plan(manifest, updater.LoadInstalled(), false, hashed, default));
            Assert.Empty(hashed);

            // A change that keeps size and time shows only to Check game files; a new time is hashed.
            File.WriteAllText(text, new string('x', (int)new FileInfo(text).Length));
            File.SetLastWriteTimeUtc(text, time);
            Assert.Empty(updater.Plan(manifest, updater.LoadInstalled(), false, hashed, default));
            Assert.Equal("data/text.txt", Assert.Single(updater.Plan(manifest, updater.LoadInstalled(), true, hashed, default)).Path);
            // A minute's difference in write time makes even the quick plan hash the file and find
            // the change.
            File.SetLastWriteTimeUtc(text, time.AddMinutes(1));
            Assert.Equal("data/text.txt", Assert.Single(updater.Plan(manifest, updater.LoadInstalled(), false, hashed, default)).Path);
        }

        [Fact]
        public async Task DownloadCountsBytesSentAndRefusesADamagedFile()
        {
            using var server = new Server(Repo.GameSource());
            var game = Repo.Scratch();
            var updater = new Updater(server.Url, game);
            var manifest = await updater.FetchManifestAsync(default);
            var progress = new Notes<(long Done, long Total, string What)>();
            await updater.DownloadAsync(manifest.Files, progress, default);
            // The last report must have Done equal to Total, both being the sum of DownloadSize,
            // so progress counts the bytes sent (compressed where a compressed form is served)
            // rather than the file sizes.
            Assert.Equal((manifest.Files.Sum(f => f.DownloadSize), manifest.Files.Sum(f => f.DownloadSize)), (progress.Last().Done, progress.Last().Total));

            var noise = manifest.Files.Single(f => f.Path == "data/noise.bin");
            // Zeros of the file's own size are published, so only the hash can reveal the damage.
            File.WriteAllBytes(Path.Combine(server.PublishDir, "data", "noise.bin"), new byte[noise.Size]);
            var e = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadAsync(new[] { noise }.ToList(), progress, default));
            Assert.Contains("data/noise.bin", e.Message);
            // The failed download leaves the good copy from the first download in place.
            Assert.Equal(noise.Sha256, Updater.HashFile(Path.Combine(game, "data", "noise.bin")));
        }

        [Fact]
        public async Task LauncherWithAnotherHashIsNotKept()
        {
            using var server = new Server(Repo.GameSource(), Repo.Launcher, Program.Version + 1);
            var updater = new Updater(server.Url, Repo.Scratch());
            var launcher = (await updater.FetchManifestAsync(default)).Launcher;
            // This hash differs from that of the launcher file being served.
            launcher.Sha256 = new string('0', 64);
            var next = Path.Combine(Repo.Scratch(), "GalleonsWakeLauncher.new.exe");
            // DownloadLauncherAsync reports the mismatch by returning false, and it leaves no file
            // behind at the target path.
            Assert.False(await updater.DownloadLauncherAsync(launcher, next, default));
            Assert.False(File.Exists(next));
        }

        [Fact]
        public void UnreadableRecordOrMissingFileMeansNoGame()
        {
            var game = Repo.Scratch();
            // The URL is empty because these calls read only the local record and files.
            var updater = new Updater("", game);
            // An unparseable record loads as one that gives HasGame false, rather than throwing.
            File.WriteAllText(Path.Combine(game, "installed.json"), "{ not json");
            Assert.False(updater.HasGame(updater.LoadInstalled()));
            var gone = new Installed { Version = "1.0" };
            // The record names a game file that is not on disk, which is also enough for HasGame
            // to be false.
            gone.Files.Add(new InstalledFile { Path = "GalleonsWake.exe" });
            Assert.False(updater.HasGame(gone));
        }
    }
}
