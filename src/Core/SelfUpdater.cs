using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BelleVel.Core
{
    /// <summary>
    /// Updates the launcher itself: LauncherUpdateUrl + "manifest.txt" holds "version TAB size TAB
    /// sha256" (signed in manifest.txt.sig) for the exe at "launcher.exe". A checked download waits
    /// beside the exe as exe + ".new" until ApplyPending installs it at the next start.
    /// </summary>
    public static class SelfUpdater
    {
        private const string PendingSuffix = ".new";
        private const string OldSuffix = ".old";

        /// <summary>Null when a file can be made and removed in dir, else a message that it is read-only.</summary>
        public static string CheckWritable(string dir)
        {
            string probe = Path.Combine(dir, "write-test-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "The folder " + dir + " is read-only (" + ex.Message + "). Move the launcher to a folder that you can write to.";
            }
        }

        /// <summary>
        /// Downloads a launcher newer than currentVersion, checks it and leaves it as the pending
        /// copy; returns its version, or null when there is none newer. Installs nothing.
        /// </summary>
        public static async Task<Version> CheckAndDownloadAsync(LauncherConfig cfg, Func<IRemoteSource> makeSource, string exePath, Version currentVersion, CancellationToken ct)
        {
            IRemoteSource source = makeSource != null ? makeSource() : new HttpRemoteSource();
            string text = await Remote.ReadSignedAsync(source, cfg.LauncherUpdateUrl + "manifest.txt", cfg.PublicKey, ct).ConfigureAwait(false);
            string[] parts = text.Trim().Split('\t');
            var version = new Version(parts[0]);
            if (version <= currentVersion) return null;
            byte[] exe = await Remote.ReadAllAsync(source, cfg.LauncherUpdateUrl + "launcher.exe", ct).ConfigureAwait(false);
            using (SHA256 sha = SHA256.Create())
            {
                if (exe.Length != long.Parse(parts[1], CultureInfo.InvariantCulture) || !Remote.HashMatches(sha.ComputeHash(exe), parts[2]))
                    throw new InvalidDataException("The downloaded launcher does not match its manifest.");
            }
            string pending = exePath + PendingSuffix, temp = pending + ".part";
            File.WriteAllBytes(temp, exe);
            if (File.Exists(pending)) File.Delete(pending);
            File.Move(temp, pending);
            return version;
        }

        /// <summary>
        /// Puts the pending copy in place of exe, renaming the running exe aside first (Windows lets
        /// a running exe be renamed, not overwritten). False when there is none, or when the swap
        /// failed and was rolled back.
        /// </summary>
        public static bool ApplyPending(string exe)
        {
            string pending = exe + PendingSuffix, old = exe + OldSuffix;
            if (!File.Exists(pending)) return false;
            try
            {
                if (File.Exists(old)) File.Delete(old);
                File.Move(exe, old);
            }
            catch (Exception) { return false; }
            try
            {
                File.Move(pending, exe);
                return true;
            }
            catch (Exception)
            {
                try { File.Move(old, exe); } catch (Exception) { }
                return false;
            }
        }

        /// <summary>Starts exe as a new process; throws when it can't.</summary>
        public static void Restart(string exe)
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false }).Dispose();
        }
    }
}
