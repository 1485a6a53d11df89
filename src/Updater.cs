/*
 * Keeps a game folder in step with a JSON manifest fetched from an update server. A caller loads
 * the install record, fetches the manifest, asks Plan for the files that are missing or differ,
 * passes them to DownloadAsync, and then calls Finish to write a new record. Every file is checked
 * by its lowercase hex SHA-256 against the manifest. The record's stored size and write time let
 * Plan skip hashing files that are unchanged since the last Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GalleonsWake.Launcher
{
    /// <summary>Talks to the update server and keeps the game folder in step with its manifest.</summary>
    public sealed class Updater
    {
        /// <summary>
        /// One client is shared by every Updater and every request, since all of them go to the
        /// same server.
        /// </summary>
        static readonly HttpClient Http = new HttpClient();
        readonly string _url, _gameDir;

        public Updater(string url, string gameDir) { _url = url; _gameDir = gameDir; }

        string InstalledPath => Path.Combine(_gameDir, "installed.json");
        string Local(string path) => Path.Combine(_gameDir, path);

        /// <summary>The record of the last install; an empty one when there is none or it can't be read.</summary>
        public Installed LoadInstalled()
        {
            try
            {
                using (var s = File.OpenRead(InstalledPath))
                    return (Installed)new DataContractJsonSerializer(typeof(Installed)).ReadObject(s);
            }
            catch (Exception) { return new Installed(); }
        }

        /// <summary>
        /// A record with no version, like the empty one LoadInstalled returns on failure, means no
        /// game. Otherwise every listed file must exist, though sizes and hashes are not checked
        /// here.
        /// </summary>
        public bool HasGame(Installed installed) =>
            !string.IsNullOrEmpty(installed.Version) && installed.Files.All(f => File.Exists(Local(f.Path)));

        /// <summary>Throws when the server can't be reached or answers with an error.</summary>
        public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
        {
            using (var r = await Http.GetAsync(_url + "manifest.json", ct))
            {
                r.EnsureSuccessStatusCode();
                return (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(await r.Content.ReadAsStreamAsync());
            }
        }

        public static string HashFile(string path)
        {
            // The digest is written as lowercase hex with no separators and is compared exactly,
            // so the manifest's sha256 strings must use the same form.
            using (var s = File.OpenRead(path))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>True when the downloaded launcher matches the manifest; otherwise nothing is left at path.</summary>
        public async Task<bool> DownloadLauncherAsync(LauncherFile launcher, string path, CancellationToken ct)
        {
            try
            {
                await FetchAsync(_url + Program.ExeName, path, null, ct);
                if (HashFile(path) == launcher.Sha256) return true;
            }
            catch (Exception) when (!ct.IsCancellationRequested) { }
            // Both a hash mismatch and a failed download end here, and the file is removed. A
            // cancellation skips the filter and propagates instead.
            File.Delete(path);
            return false;
        }

        /// <summary>The manifest files that are missing or differ. A file that still has the size and
        /// time recorded at install, with the manifest's hash, is taken as is unless verifyAll.</summary>
        public List<UpdateFile> Plan(Manifest manifest, Installed installed, bool verifyAll, IProgress<string> status, CancellationToken ct)
        {
            // Record entries are matched by path ignoring case. A path listed twice in the record
            // makes ToDictionary throw.
            var known = installed.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
            var need = new List<UpdateFile>();
            foreach (var f in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                var local = new FileInfo(Local(f.Path));
                if (!local.Exists) { need.Add(f); continue; }
                // For example, a record entry of 1048576 bytes, with the same write ticks as the
                // file on disk and the same hash as the manifest, is skipped without hashing. A
                // touched file, a changed manifest hash or verifyAll leads to a full hash.
                if (!verifyAll && known.TryGetValue(f.Path, out var was) && was.Size == local.Length
                    && was.Ticks == local.LastWriteTimeUtc.Ticks && was.Sha256 == f.Sha256)
                    continue;
                status.Report("Checking game files: " + f.Path);
                if (HashFile(local.FullName) != f.Sha256) need.Add(f);
            }
            return need;
        }

        /// <summary>Downloads each file next to its place, checks it against the manifest and only then
        /// puts it in place. Progress counts the bytes transferred.</summary>
        public async Task DownloadAsync(List<UpdateFile> need, IProgress<(long Done, long Total, string What)> progress, CancellationToken ct)
        {
            // Progress counts bytes as they arrive, so a gz entry counts its compressed size. The
            // total is summed from DownloadSize to match.
            long done = 0, total = need.Sum(f => f.DownloadSize);
            foreach (var f in need)
            {
                var target = Local(f.Path);
                // Work goes to a .part file beside the target, so a failed or damaged download
                // never replaces the existing file.
                var part = target + ".part";
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                var fetched = f.Gz != null ? part + ".gz" : part;
                await FetchAsync(_url + f.Path + (f.Gz != null ? ".gz" : ""), fetched,
                    n => progress.Report((done += n, total, f.Path)), ct);
                if (f.Gz != null)
                {
                    using (var gz = new GZipStream(File.OpenRead(fetched), CompressionMode.Decompress))
                    using (var to = File.Create(part))
                        gz.CopyTo(to);
                    File.Delete(fetched);
                }
                // The hash is checked on the decompressed file, so the manifest's sha256 describes
                // the final content, not the .gz.
                if (HashFile(part) != f.Sha256)
                {
                    File.Delete(part);
                    throw new InvalidDataException(f.Path + " arrived damaged");
                }
                // The old file is removed first because File.Move does not overwrite an existing
                // target.
                File.Delete(target);
                File.Move(part, target);
            }
        }

        /// <summary>Records what is now installed, so the next start only hashes files that changed.</summary>
        public void Finish(Manifest manifest)
        {
            // Sizes and write times are read from disk now, after the downloads. A manifest file
            // that is missing makes Length throw, and then no record is written.
            var installed = new Installed { Version = manifest.Version };
            foreach (var f in manifest.Files)
            {
                var local = new FileInfo(Local(f.Path));
                installed.Files.Add(new InstalledFile { Path = f.Path, Size = local.Length, Ticks = local.LastWriteTimeUtc.Ticks, Sha256 = f.Sha256 });
            }
            using (var s = File.Create(InstalledPath))
                new DataContractJsonSerializer(typeof(Installed)).WriteObject(s, installed);
        }

        /// <summary>
        /// ResponseHeadersRead returns once the headers arrive, so the body streams to disk in
        /// chunks. If read is given, it receives each chunk's byte count after that chunk is
        /// written.
        /// </summary>
        static async Task FetchAsync(string url, string path, Action<long> read, CancellationToken ct)
        {
            using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                r.EnsureSuccessStatusCode();
                using (var from = await r.Content.ReadAsStreamAsync())
                using (var to = File.Create(path))
                {
                    var buffer = new byte[81920];
                    for (int n; (n = await from.ReadAsync(buffer, 0, buffer.Length, ct)) > 0;)
                    {
                        await to.WriteAsync(buffer, 0, n, ct);
                        read?.Invoke(n);
                    }
                }
            }
        }
    }

    [DataContract]
    public sealed class UpdateFile
    {
        [DataMember(Name = "path")] public string Path { get; set; } = "";
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
        /// <summary>
        /// When set, the server holds this file gzipped at its path plus ".gz", and the value is
        /// the compressed size.
        /// </summary>
        [DataMember(Name = "gz", EmitDefaultValue = false)] public long? Gz { get; set; }

        /// <summary>
        /// For example, Size 5000000 with Gz 2000000 gives 2000000, and with Gz absent it gives
        /// 5000000.
        /// </summary>
        public long DownloadSize => Gz ?? Size;
    }

    [DataContract]
    public sealed class LauncherFile
    {
        [DataMember(Name = "version")] public int Version { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
    }

    [DataContract]
    public sealed class Manifest
    {
        [DataMember(Name = "version")] public string Version { get; set; } = "";
        [DataMember(Name = "exe")] public string Exe { get; set; } = "";
        [DataMember(Name = "files")] public List<UpdateFile> Files { get; set; } = new List<UpdateFile>();
        [DataMember(Name = "launcher")] public LauncherFile Launcher { get; set; }
    }

    /// <summary>What we know we installed, so startup only hashes files that changed.</summary>
    [DataContract]
    public sealed class Installed
    {
        [DataMember(Name = "version")] public string Version { get; set; } = "";
        [DataMember(Name = "files")] public List<InstalledFile> Files { get; set; } = new List<InstalledFile>();
    }

    [DataContract]
    public sealed class InstalledFile
    {
        [DataMember(Name = "path")] public string Path { get; set; } = "";
        [DataMember(Name = "size")] public long Size { get; set; }
        /// <summary>
        /// This is the file's last write time in UTC ticks at install, which Plan compares exactly.
        /// </summary>
        [DataMember(Name = "ticks")] public long Ticks { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
    }
}
