/*
 * Keeps a local client folder in line with a signed manifest. FetchManifestAsync parses the
 * manifest into entries. PlanAsync picks the entries whose local copy is missing or differs and
 * sums their sizes. ApplyAsync downloads those entries and measures its progress against that sum.
 * The calls run in that order, and they share only the config and the remote source. Each file
 * arrives under a temporary name and replaces the local copy only after its size and SHA-256
 * match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BelleVel.Core
{
    /// <summary>
    /// Keeps the client folder in step with the update server: UpdateUrl + "manifest.txt" (lines
    /// "sha256 TAB size TAB path", signed in manifest.txt.sig) and the files under "files/".
    /// </summary>
    public sealed class ClientUpdater
    {
        /// <summary>
        /// Read for UpdateUrl and PublicKey on every call; the updater keeps no other state between
        /// calls.
        /// </summary>
        private readonly LauncherConfig _cfg;
        private readonly IRemoteSource _source;

        /// <summary>A null source means HTTP.</summary>
        public ClientUpdater(LauncherConfig cfg, IRemoteSource source)
        {
            _cfg = cfg;
            _source = source ?? new HttpRemoteSource();
        }

        /// <summary>A warning when dir is under Program Files, else null; it never stops a cycle.</summary>
        public static string WarnAboutFolder(string dir)
        {
            // Case-insensitive substring test, so a path with "Program Files" anywhere in it is
            // flagged, including "Program Files (x86)" and a nested folder such as root\Program
            // Files\BelleVel.
            if (dir.IndexOf("Program Files", StringComparison.OrdinalIgnoreCase) < 0) return null;
            return "The launcher is in " + dir + ". Windows protects Program Files, so updates may fail there;"
                + " move the launcher to another folder, such as C:\\Games\\BelleVel.";
        }

        /// <summary>Downloads the manifest and its signature; throws SignatureException unless it verifies.</summary>
        public async Task<IList<ManifestFile>> FetchManifestAsync(CancellationToken ct)
        {
            // URLs are built by plain concatenation, so UpdateUrl must end with '/', as the
            // defaults do.
            string text = await Remote.ReadSignedAsync(_source, _cfg.UpdateUrl + "manifest.txt", _cfg.PublicKey, ct).ConfigureAwait(false);
            var files = new List<ManifestFile>();
            // Splitting on '\n' alone, with '\r' trimmed below, accepts both LF and CRLF
            // manifests.
            foreach (string line in text.Split('\n'))
            {
                // Skips blank lines, such as the empty piece after a final newline.
                if (line.Trim().Length == 0) continue;
                // A count of 3 keeps a path that contains tabs whole in parts[2]. A line with
                // fewer than two tabs throws IndexOutOfRangeException on the next line, and a size
                // that is not an integer throws FormatException.
                string[] parts = line.TrimEnd('\r').Split(new[] { '\t' }, 3);
                files.Add(new ManifestFile { Sha256 = parts[0], Size = long.Parse(parts[1], CultureInfo.InvariantCulture), Path = parts[2] });
            }
            return files;
        }

        /// <summary>
        /// The quick check wants each file present with its size; the full check (fullHash) wants
        /// its SHA-256 too. Runs off the caller's thread.
        /// </summary>
        public Task<UpdatePlan> PlanAsync(IList<ManifestFile> manifest, string dir, bool fullHash, IProgress<ScanProgress> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                var plan = new UpdatePlan();
                for (int i = 0; i < manifest.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    ManifestFile file = manifest[i];
                    progress?.Report(new ScanProgress { File = file.Path, Done = i, Total = manifest.Count });
                    var local = new FileInfo(LocalPath(dir, file.Path));
                    // Short-circuits, so SHA-256 is computed only for files that exist with the
                    // right length. A flipped byte that keeps the length passes the quick check
                    // and fails only the full one.
                    bool ok = local.Exists && local.Length == file.Size && (!fullHash || HashOf(local.FullName, file.Sha256));
                    if (ok) continue;
                    plan.Files.Add(file);
                    // The sum of the planned sizes is the denominator for Percent and Remaining in
                    // Progress.
                    plan.BytesToDownload += file.Size;
                }
                return plan;
            }, ct);
        }

        /// <summary>
        /// Downloads each planned file to path + ".part", checks its size and SHA-256, then puts it
        /// in place. Returns "path: reason" for each file that the server fails or sends wrong;
        /// cancellation throws OperationCanceledException and a local disk failure IOException.
        /// </summary>
        public async Task<IList<string>> ApplyAsync(UpdatePlan plan, string dir, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            var errors = new List<string>();
            var clock = Stopwatch.StartNew();
            // Holds the time of the last progress report, so reports come at most every 100 ms.
            TimeSpan lastReport = TimeSpan.Zero;
            long totalDone = 0;
            // One 80 KB buffer is reused for every read of every file.
            byte[] buffer = new byte[81920];
            foreach (ManifestFile file in plan.Files)
            {
                ct.ThrowIfCancellationRequested();
                // The ".part" file sits beside its target, so the final File.Move stays within one
                // folder.
                string target = LocalPath(dir, file.Path), temp = target + ".part", error = null;
                // Each segment is escaped on its own so '/' stays a separator; "maps/17 22.unr"
                // becomes "files/maps/17%2022.unr".
                string url = _cfg.UpdateUrl + "files/" + string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));
                long fileDone = 0;
                // A file occupying a needed folder name makes this throw IOException, which leaves
                // ApplyAsync instead of becoming an error entry.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                Stream input = null;
                try { input = await _source.OpenReadAsync(url, ct).ConfigureAwait(false); }
                catch (Exception ex) { ct.ThrowIfCancellationRequested(); error = ex.Message; }
                using (SHA256 sha = SHA256.Create())
                {
                    // Disposing a null input is allowed. The temp file is still created when
                    // opening failed, and it is deleted below.
                    using (input)
                    using (FileStream output = File.Create(temp))
                    {
                        while (error == null)
                        {
                            ct.ThrowIfCancellationRequested();
                            int read;
                            try { read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false); }
                            catch (Exception ex) { ct.ThrowIfCancellationRequested(); error = ex.Message; break; }
                            if (read == 0) break;
                            // Outside the try above: a failed write is the disk's and escapes as IOException.
                            output.Write(buffer, 0, read);
                            // Hashes the same bytes that were written, so the file is never read
                            // back.
                            sha.TransformBlock(buffer, 0, read, null, 0);
                            fileDone += read;
                            totalDone += read;
                            if (progress != null && clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(100))
                            {
                                lastReport = clock.Elapsed;
                                progress.Report(Progress(plan, file, fileDone, totalDone, clock.Elapsed));
                            }
                        }
                    }
                    // Completes the hash with zero extra bytes; sha.Hash is available only after
                    // this call.
                    sha.TransformFinalBlock(buffer, 0, 0);
                    // The size check uses the bytes actually received. A 10-byte file with
                    // different content passes the size check but fails on the hash.
                    if (error == null && (fileDone != file.Size || !Remote.HashMatches(sha.Hash, file.Sha256)))
                        error = "size or SHA-256 does not match the manifest";
                }
                if (error != null)
                {
                    // On failure the old local copy, if any, is left as it was.
                    File.Delete(temp);
                    errors.Add(file.Path + ": " + error);
                    continue;
                }
                // File.Move with two arguments throws when the destination exists, so the old copy
                // is removed first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(temp, target);
                // Always reports once a file is in place; when fileDone equals Size this shows
                // FilePercent 100.
                progress?.Report(Progress(plan, file, fileDone, totalDone, clock.Elapsed));
            }
            return errors;
        }

        private static DownloadProgress Progress(UpdatePlan plan, ManifestFile file, long fileDone, long totalDone, TimeSpan elapsed)
        {
            // Speed is the average over the whole run. For example, 400000 bytes after 2 s gives
            // 200000 B/s, and 200000 bytes still to go gives a Remaining of 1 s.
            double speed = elapsed.TotalSeconds > 0 ? totalDone / elapsed.TotalSeconds : 0;
            return new DownloadProgress
            {
                CurrentFile = file.Path,
                FilePercent = file.Size == 0 ? 100 : 100.0 * fileDone / file.Size,
                Percent = plan.BytesToDownload == 0 ? 100 : 100.0 * totalDone / plan.BytesToDownload,
                TotalDone = totalDone,
                SpeedBytesPerSec = speed,
                Remaining = speed > 0 ? TimeSpan.FromSeconds((plan.BytesToDownload - totalDone) / speed) : (TimeSpan?)null
            };
        }

        private static string LocalPath(string dir, string relative)
        {
            // Manifest paths use '/'; this converts them to the platform separator.
            return Path.Combine(dir, relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private static bool HashOf(string path, string expectedHex)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream input = File.OpenRead(path))
            {
                // Reads the whole file; a full check therefore costs one pass per file whose size
                // matches.
                return Remote.HashMatches(sha.ComputeHash(input), expectedHex);
            }
        }
    }
}
