namespace ObneLio.Legacy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>The one place that still knows the old <c>TiaMcp</c> product name.</summary>
    internal static class LegacyNames
    {
        /// <summary>Product name of the pre-1.1 product.</summary>
        public const string OldProduct = "TiaMcp";

        /// <summary>Salt of the pre-ObneLio machine id.</summary>
        public const string MachineIdSalt = OldProduct + "-machine-v1|";

        /// <summary>Folder the pre-1.1 product kept its data and demo trial in.</summary>
        public const string OldDataFolder = OldProduct;

        /// <summary>Registry path of the pre-1.1 demo trial.</summary>
        public const string OldTrialRegistryPath = @"Software\" + OldProduct + @"\Licensing";

        /// <summary>Environment prefix of the pre-1.1 product.</summary>
        public const string OldEnvPrefix = "TIAMCP_";

        /// <summary>ObneLio's own environment prefix.</summary>
        public const string NewEnvPrefix = "OBNELIO_";

        /// <summary>Project policy file name of the pre-1.1 product.</summary>
        public const string OldProjectPolicyFile = "tiamcp-policy.json";

        /// <summary>Format label prefix of the pre-1.1 product.</summary>
        public const string OldFormatPrefix = "tiamcp-";

        /// <summary>Format label prefix of ObneLio.</summary>
        public const string NewFormatPrefix = "obnelio-";

        /// <summary>Run entry name of the pre-1.1 product.</summary>
        public const string OldRunVersionKey = "tia_mcp_version";

        /// <summary>
        /// Matched case-insensitively by IsOldProcessName.
        /// </summary>
        public const string OldProcessName = OldProduct;

        /// <summary>
        /// Folder under the user profile root; read only as a fallback by SigningKeyFileForRead.
        /// </summary>
        public const string OldSigningKeyFolder = OldProduct + "Licensing";

        /// <summary>Presence marks a migration that is still pending (the old folder
        /// was in use or the copy failed); the next start retries.</summary>
        public const string PendingMarker = "migration-pending.txt";

        /// <summary>Forwards each legacy <c>TIAMCP_*</c> environment variable to its
        /// <c>OBNELIO_*</c> name; existing <c>OBNELIO_*</c> values always win.
        /// Returns one notice per forwarded variable.</summary>
        public static List<string> ImportEnvironment()
        {
            // The list is returned even when reading fails, so the caller always gets notices and
            // never an exception.
            List<string> notices = new List<string>();
            IDictionary environment;
            try { environment = Environment.GetEnvironmentVariables(); }
            catch (Exception e)
            {
                notices.Add("Legacy environment variables not read: " + e.Message);
                return notices;
            }
            // Non-generic IDictionary enumerates boxed DictionaryEntry values, hence the cast.
            foreach (object item in environment)
            {
                DictionaryEntry entry = (DictionaryEntry)item;
                string key = entry.Key as string;
                // A variable named just the prefix has no suffix to forward and is skipped. The
                // prefix match ignores case; the suffix is upper-cased, so tiamcp_port becomes
                // OBNELIO_PORT.
                if (key == null || !key.StartsWith(OldEnvPrefix, StringComparison.OrdinalIgnoreCase)
                    || key.Length == OldEnvPrefix.Length) continue;
                string target = NewEnvPrefix + key.Substring(OldEnvPrefix.Length).ToUpperInvariant();
                // Only a non-empty new value wins; an empty OBNELIO_ variable is overwritten by
                // the legacy one.
                if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable(target))) continue;
                // Sets the variable for this process only; the user's stored environment is left
                // as it is.
                Environment.SetEnvironmentVariable(target, entry.Value as string);
                notices.Add("Legacy environment variable " + key + " used as " + target
                    + " (rename it; the old name will stop working).");
            }
            return notices;
        }

        /// <summary>
        /// Rewrites only an exact-case old prefix: "tiamcp-license/1" becomes "obnelio-license/1".
        /// Null and other strings are returned unchanged.
        /// </summary>
        public static string NormalizeFormat(string format)
        {
            if (format == null || !format.StartsWith(OldFormatPrefix, StringComparison.Ordinal)) return format;
            return NewFormatPrefix + format.Substring(OldFormatPrefix.Length);
        }

        /// <summary>Whether <paramref name="actual"/> is <paramref name="expected"/> or
        /// its pre-1.1 spelling.</summary>
        public static bool FormatMatches(string actual, string expected)
        {
            // Null never matches, even when expected is null.
            return actual != null && (actual == expected || NormalizeFormat(actual) == expected);
        }

        /// <summary>Path of the pre-1.1 project policy file in a directory; null
        /// without a directory.</summary>
        public static string OldProjectPolicyPath(string dir)
        {
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, OldProjectPolicyFile);
        }

        /// <summary>Whether a process name is that of the product under its pre-1.1 name.</summary>
        public static bool IsOldProcessName(string name)
        {
            return string.Equals(name, OldProcessName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether a path is that of a server executable of the product
        /// under its pre-1.1 name (<c>TiaMcp.*.exe</c>).</summary>
        public static bool IsOldServerExe(string path)
        {
            string file;
            // Path.GetFileName throws ArgumentException on invalid path characters; such a path is
            // treated as not matching.
            try { file = Path.GetFileName(path ?? ""); }
            catch (ArgumentException) { return false; }
            return file.StartsWith(OldProduct + ".", StringComparison.OrdinalIgnoreCase)
                && file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Computed on every read, so it follows AppPaths.UserProfileRoot.
        /// </summary>
        public static string OldSigningKeyDir
        {
            get { return Path.Combine(AppPaths.UserProfileRoot, OldSigningKeyFolder); }
        }

        /// <summary>The key file to use, falling back to the old folder only while
        /// the default folder is used and no key exists at the new location.</summary>
        public static string SigningKeyFileForRead(string keyDir, string relative, bool defaultFolder, out string notice)
        {
            // A custom key folder never falls back. The old folder is used only when the new file
            // is missing and the old one exists; the notice is set only in that case.
            notice = null;
            string current = Path.Combine(keyDir, relative);
            if (!defaultFolder || File.Exists(current)) return current;
            string old = Path.Combine(OldSigningKeyDir, relative);
            if (!File.Exists(old)) return current;
            notice = SigningKeyFolderNotice(keyDir);
            return old;
        }

        /// <summary>
        /// Looks only at the old folder and ignores where keys are read from now.
        /// </summary>
        public static bool OldSigningKeyExists(string relative)
        {
            return File.Exists(Path.Combine(OldSigningKeyDir, relative));
        }

        public static string SigningKeyFolderNotice(string newDir)
        {
            return "Using the signing keys from the old folder " + OldSigningKeyDir
                + " (read only). Rename that folder yourself to " + newDir
                + " (close the license tools first); the old location is a temporary fallback.";
        }

        /// <summary>
        /// One-time copy of the pre-1.1 data folders (LocalAppData and Roaming)
        /// to the <c>ObneLio</c> ones. The old folder is kept, renamed with a
        /// <c>.migrated-</c> suffix. Only a verified complete copy is taken over;
        /// a failure restores the old folder. A folder in use is postponed (the
        /// marker tells the next start to retry, as after a failure).
        /// </summary>
        public static MigrationReport MigrateDataFolders(DateTime now)
        {
            // Messages from both roots accumulate in this one report.
            MigrationReport report = new MigrationReport();
            Mutex mutex = null;
            bool ownsMutex = false;
            try
            {
                try
                {
                    // Local\ scopes the lock to the current session. Without it, two starts could
                    // move the same folder at once.
                    mutex = new Mutex(false, @"Local\ObneLio.Migration");
                    // An abandoned mutex is still acquired by this thread, so it must be released
                    // in the finally block.
                    try { ownsMutex = mutex.WaitOne(TimeSpan.FromMinutes(2)); }
                    catch (AbandonedMutexException) { ownsMutex = true; }
                }
                catch (Exception e)
                {
                    report.Messages.Add("Migration lock unavailable (" + e.Message
                        + "); migrating without it.");
                }
                // Each root is handled independently; a failure in LocalAppData does not stop the
                // Roaming migration.
                MigrateFolder(AppPaths.LocalAppDataRoot, now, report);
                MigrateFolder(AppPaths.RoamingAppDataRoot, now, report);
            }
            finally
            {
                // Releases only when owned, because ReleaseMutex on an unowned mutex throws.
                if (ownsMutex) { try { mutex.ReleaseMutex(); } catch { } }
                if (mutex != null) mutex.Dispose();
            }
            return report;
        }

        /// <summary>Files that do not count as data of the new folder: logs, work,
        /// support and http staging files and a fresh demo trial.</summary>
        private static bool IsDisposable(string relative)
        {
            // Both separators are accepted; the prefixes below are relative to the new folder's
            // root.
            string normalized = relative.Replace('/', '\\');
            return normalized.StartsWith("logs\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("work\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("support\\", StringComparison.OrdinalIgnoreCase)
                || normalized.StartsWith("http-", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "license\\trial.dat", StringComparison.OrdinalIgnoreCase);
        }

        internal static void MigrateFolder(string root, DateTime now, MigrationReport report)
        {
            // A missing root or a missing old folder means nothing to migrate, and no message is
            // added.
            if (string.IsNullOrEmpty(root)) return;
            string oldDir = Path.Combine(root, OldProduct);
            string newDir = Path.Combine(root, "ObneLio");
            if (!Directory.Exists(oldDir)) return;
            // Guards against both names resolving to the same folder, where the moves below would
            // act on the migration's own target.
            if (string.Equals(Path.GetFullPath(oldDir).TrimEnd('\\'), Path.GetFullPath(newDir).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase)) return;
            // The new folder blocks the migration only when it holds more than
            // disposable files; with the pending marker present, whatever was
            // written meanwhile is set aside and the migration retried.
            bool pendingMarker = Directory.Exists(newDir)
                && File.Exists(Path.Combine(newDir, PendingMarker));
            // Without the marker, a new folder holding any non-disposable file stops the
            // migration. With the marker, its content is set aside regardless.
            if (Directory.Exists(newDir) && !pendingMarker)
            {
                // Rel must get the same root string that Files enumerated, or the relative paths
                // are cut wrong.
                List<string> real = new List<string>(System.Linq.Enumerable.Where(Files(newDir),
                    f => !IsDisposable(Rel(newDir, f))));
                if (real.Count > 0)
                {
                    report.Messages.Add("Legacy data folder " + oldDir + " not migrated: " + newDir
                        + " already holds data (" + Rel(newDir, real[0])
                        + (real.Count > 1 ? " and " + (real.Count - 1) + " more" : "")
                        + "). Both are kept; merge them by hand if needed.");
                    // Leaves both folders untouched and sets neither Failed nor Postponed.
                    return;
                }
            }

            void MarkPending(string why)
            {
                try
                {
                    // The marker is best-effort; if it cannot be written, the next start treats
                    // leftover files in the new folder as real data.
                    Directory.CreateDirectory(newDir);
                    File.WriteAllText(Path.Combine(newDir, PendingMarker),
                        why + " Data written here meanwhile is kept in a ObneLio.pre-migration-* folder.\r\n");
                }
                catch { }
            }

            // Detach the content first so a folder that is still in use is
            // noticed instead of being copied half-written.
            string staging = Unique(oldDir + ".migrating-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            // A rename fails while any file inside is open, which is what reveals a running old
            // server.
            try { Directory.Move(oldDir, staging); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                MarkPending("The data of the previous version is still in " + oldDir + " and could not be moved (" + e.Message + ").\r\n"
                    + "Stop all servers of the previous version; the next start migrates it.");
                report.Postponed = true;
                report.Messages.Add("Migration of " + oldDir + " postponed: the folder is in use ("
                    + e.Message + "; is a server of the previous version still running?). Stop it; the next start migrates the data."
                    + " Until then " + newDir + " starts empty.");
                // Returns before staging exists, so nothing needs to be restored.
                return;
            }

            string copyTarget = null;
            try
            {
                if (Directory.Exists(newDir))
                {
                    // Whatever the new folder holds now is set aside, never overwritten.
                    // The timestamp has one-second resolution; Unique appends -2, -3, ... on a
                    // clash.
                    string aside = Unique(newDir + ".pre-migration-" + now.ToString("yyyyMMdd-HHmmss"));
                    // This also removes the pending marker, so a completed migration does not
                    // retry.
                    Directory.Move(newDir, aside);
                    report.Messages.Add("Set aside " + newDir + " ("
                        + (pendingMarker ? "data written while the migration was pending"
                            : "only logs/work/trial data") + ") as "
                        + aside + ".");
                }
                // The copy goes to a side folder and takes the final name only after verification,
                // so the new folder never holds a partial copy.
                copyTarget = Unique(newDir + ".migrating-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                int copied = CopyTree(staging, copyTarget);
                string problem = VerifyTree(staging, copyTarget);
                if (problem != null) throw new IOException("verification failed: " + problem);
                Directory.Move(copyTarget, newDir);
                // Clearing these marks the step as done, so the catch block neither deletes the
                // finished copy nor restores the moved old folder.
                copyTarget = null;
                // The kept name carries only the date; a second migration on the same day gets a
                // -2 suffix.
                string kept = Unique(oldDir + ".migrated-" + now.ToString("yyyyMMdd"));
                Directory.Move(staging, kept);
                staging = null;
                report.Migrated.Add(newDir);
                report.Messages.Add("Migrated " + oldDir + " -> " + newDir + " (" + copied
                    + " files, verified). The old folder is kept as " + kept
                    + " (nothing was deleted; remove it yourself once ObneLio works).");
            }
            catch (Exception e)
            {
                report.Failed = true;
                // Only an unfinished copy is deleted; a folder already set aside is left where it
                // is.
                if (copyTarget != null)
                {
                    try { Directory.Delete(copyTarget, true); } catch { }
                }
                // When staging is null, the old data already sits in its kept folder and counts as
                // unchanged.
                bool restored = staging == null;
                if (staging != null)
                {
                    try
                    {
                        // If something recreated the old folder meanwhile, it is not overwritten;
                        // the message then points to the staging folder.
                        if (!Directory.Exists(oldDir))
                        {
                            Directory.Move(staging, oldDir);
                            restored = true;
                        }
                    }
                    catch { }
                }
                // Marked like a postponed migration, so the next start sets aside what is written
                // here meanwhile and retries.
                MarkPending("The migration of " + oldDir + " failed (" + e.Message + ").\r\nThe next start retries it.");
                report.Messages.Add("Migration of " + oldDir + " failed: " + e.Message + ". "
                    + (restored ? "The old folder is unchanged" : "The old data is in " + staging + "; rename it back to " + oldDir)
                    + ". Start ObneLio again to retry.");
            }
        }

        /// <summary>
        /// Returns the number of files copied. Empty directories are recreated too but are not
        /// counted.
        /// </summary>
        private static int CopyTree(string src, string dst)
        {
            int count = 0;
            // Creating the target first lets a tree without subfolders still produce the target
            // folder.
            Directory.CreateDirectory(dst);
            foreach (string directory in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(dst, Rel(src, directory)));
            foreach (string file in Files(src))
            {
                string target = Path.Combine(dst, Rel(src, file));
                // The source is shared for write and delete so files held open elsewhere can still
                // be read. CreateNew throws if the target file already exists instead of
                // overwriting it.
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    input.CopyTo(output);
                try
                {
                    // Timestamps are best-effort; a failure here does not fail the copy.
                    File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(file));
                    File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(file));
                }
                catch { }
                count++;
            }
            return count;
        }

        /// <summary>Compares copy and original by hash; log files may differ.</summary>
        internal static string VerifyTree(string src, string dst)
        {
            // Walks only source files, so extra files in the copy are not reported.
            foreach (string file in Files(src))
            {
                string relative = Rel(src, file);
                string target = Path.Combine(dst, relative);
                if (!File.Exists(target)) return relative + " missing";
                // Files under logs may be hashed while still being appended to, so a mismatch
                // there is tolerated; a missing log still fails.
                if (Hash(file) != Hash(target) && !relative.Replace('/', '\\').StartsWith("logs\\", StringComparison.OrdinalIgnoreCase))
                    return relative + " differs";
            }
            return null;
        }

        private static string Hash(string file)
        {
            // Opened with the same sharing as CopyTree so files held open elsewhere can still be
            // hashed.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (SHA256 sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Recursive; every call re-reads the disk.
        /// </summary>
        private static IEnumerable<string> Files(string dir)
        {
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Assumes path starts with root. With root "C:\a\" and path "C:\a\b\c.txt" the result is
        /// "b\c.txt".
        /// </summary>
        private static string Rel(string root, string path)
        {
            return path.Substring(root.TrimEnd('\\', '/').Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// The first free name is path itself, then path-2, path-3, and so on. A name is free only
        /// when neither a file nor a folder has it.
        /// </summary>
        private static string Unique(string path)
        {
            if (!Directory.Exists(path) && !File.Exists(path)) return path;
            for (int index = 2; ; index++)
            {
                string candidate = path + "-" + index;
                if (!Directory.Exists(candidate) && !File.Exists(candidate)) return candidate;
            }
        }

        /// <summary>
        /// Failed and Postponed are independent, and both can be set across the two roots.
        /// </summary>
        public sealed class MigrationReport
        {
            public readonly List<string> Messages = new List<string>();
            public readonly List<string> Migrated = new List<string>();
            public bool Failed;
            /// <summary>A folder was in use and will be migrated on the next start;
            /// until then the new folder starts empty.</summary>
            public bool Postponed;
        }
    }
}
