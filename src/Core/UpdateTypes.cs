using System;
using System.Collections.Generic;

namespace BelleVel.Core
{
    /// <summary>One line of the client manifest: a file's path relative to the client folder, with '/'.</summary>
    public sealed class ManifestFile
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>The files that a check found missing or different.</summary>
    public sealed class UpdatePlan
    {
        public List<ManifestFile> Files { get; } = new List<ManifestFile>();
        public long BytesToDownload { get; set; }
        public bool UpToDate { get { return Files.Count == 0; } }
    }

    /// <summary>Where a check stands: Done of Total files are checked.</summary>
    public sealed class ScanProgress
    {
        public string File { get; set; }
        public int Done { get; set; }
        public int Total { get; set; }
    }

    /// <summary>Where a download stands; percents run from 0 to 100.</summary>
    public sealed class DownloadProgress
    {
        public string CurrentFile { get; set; }
        public double FilePercent { get; set; }
        public double Percent { get; set; }
        public long TotalDone { get; set; }
        public double SpeedBytesPerSec { get; set; }
        /// <summary>Null while the speed is unknown.</summary>
        public TimeSpan? Remaining { get; set; }
    }
}
