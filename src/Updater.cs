using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace GalleonsWake.Launcher
{
    [DataContract]
    public sealed class UpdateFile
    {
        [DataMember(Name = "path")] public string Path { get; set; } = "";
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
        /// <summary>
        /// "gz" is the compressed size when the file is served gzipped. It is left out of the JSON
        /// when null.
        /// </summary>
        [DataMember(Name = "gz", EmitDefaultValue = false)] public long? Gz { get; set; }

        /// <summary>
        /// This is the number of bytes actually transferred, used for the progress total. It falls
        /// back to Size when the file is not compressed.
        /// </summary>
        public long DownloadSize => Gz ?? Size;
    }

    [DataContract]
    public sealed class LauncherFile
    {
        /// <summary>
        /// This is an integer compared against Program.Version to decide whether the launcher
        /// should update itself.
        /// </summary>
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
        /// <summary>
        /// This is null when the manifest publishes no launcher, in which case self-update is
        /// skipped.
        /// </summary>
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
        /// The size and timestamp recorded at install let later checks tell whether a file changed
        /// without hashing it again.
        /// </summary>
        [DataMember(Name = "ticks")] public long Ticks { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; } = "";
    }
}
