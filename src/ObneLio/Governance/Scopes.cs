using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace ObneLio.Governance
{
    /// <summary>
    /// Glob matching for names from the model: '*' = any run of characters, '?' = any single
    /// character, everything else literal, whole string (ignore case). Never throws on a name
    /// like "wall[1".
    /// </summary>
    internal static class Glob
    {
        public static bool IsMatch(string pattern, string text)
        {
            if (pattern == null || text == null) return false;
            // Regex.Escape makes every character literal first, so only the escaped * and ? get
            // wildcard meaning and "[" cannot break the pattern.
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // Singleline lets '*' span newlines in the text as well.
            return Regex.IsMatch(text, rx, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }

    /// <summary>
    /// Canonicalising of file paths for the project scope.
    /// Every path is normalised to one absolute form before comparison or storage:
    ///   - surrounding quotes are removed, '/' becomes '\\', the "\\?\" / "\\.\" prefix is removed
    ///     ("\\?\UNC\host\share\x" becomes "\\host\share\x");
    ///   - an administrative share of this machine ("\\HOST\C$\x") becomes "C:\x";
    ///   - non-rooted paths and NTFS Alternate Data Streams ("...\real.rvt:evil") are rejected (null);
    ///   - Path.GetFullPath normalises '.', '..' and doubled separators;
    ///   - the deepest existing part of the path is resolved through the kernel's final path name,
    ///     and the not-yet-existing rest is re-attached.
    /// </summary>
    internal static class PathCanon
    {
        /// <summary>True when the string is an absolute path with a drive letter or in UNC form, or a rooted path of this platform ("/x" under Mono).</summary>
        /// <remarks>IsPathRooted alone would also accept a drive-less "\x"; a drive letter or UNC form is required in addition.</remarks>
        public static bool IsRootedLike(string p)
        {
            if (string.IsNullOrEmpty(p)) return false;
            try
            {
                // A drive-relative "C:x" also passes this check, because only the colon position
                // is tested.
                return Path.IsPathRooted(p)
                    && (p.StartsWith("\\\\") || p.StartsWith("//") || (p.Length >= 2 && p[1] == ':') || Path.DirectorySeparatorChar == '/' && p[0] == '/');
            }
            catch { return false; }
        }

        /// <summary>
        /// Canonical absolute form of a locally addressable path, or null when the input cannot be understood as
        /// one (empty/whitespace, not rooted, NTFS stream, bogus characters).
        /// </summary>
        public static string Canonical(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                // peel syntax that is not part of the name: surrounding quotes, forward slashes and the
                // "\\?\"/"\\.\" prefixes. An extended-length "\\?\UNC\host\share\x" means "\\host\share\x".
                string p = path.Trim().Trim('"').Replace('/', '\\');
                // a rooted path of this platform ("/home/x" under Mono) is taken as its full path, in the '\' form compared below
                if (Path.DirectorySeparatorChar == '/' && p.StartsWith("\\") && !p.StartsWith("\\\\")) return Path.GetFullPath(p.Replace('\\', '/')).Replace('/', '\\').TrimEnd('\\');
                // Substring(8) drops "\\?\UNC\" and the "\\" is put back, turning it into the
                // ordinary UNC form.
                if (p.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase)) p = "\\\\" + p.Substring(8);
                else if (p.StartsWith("\\\\?\\", StringComparison.Ordinal) || p.StartsWith("\\\\.\\", StringComparison.Ordinal)) p = p.Substring(4);
                // Done before the rooted and stream checks, so a local "\\host\C$\..." path gets
                // the same checks as its drive form.
                p = LocalShareToDrive(p);

                // a ':' anywhere after the drive letter is an NTFS Alternate Data Stream designator
                if (!Path.IsPathRooted(p)) return null;
                // The search starts at index 2, so the drive colon at index 1 is skipped and any
                // later ':' rejects the path.
                if (p.IndexOf(':', 2) >= 0) return null;

                // The trailing separator is removed so that "C:\a\" and "C:\a" compare equal. The
                // bare-drive case below restores the root's backslash.
                string full = Path.GetFullPath(p).TrimEnd('\\');
                // bare drive ("C:" -> "C:\")
                if (full.Length == 2 && full[1] == ':') full += "\\";

                // resolve the deepest existing ancestor through the kernel and re-attach the rest
                return ResolveExistingPrefix(full).TrimEnd('\\');
            }
            catch { return null; }
        }

        /// <summary>"\\host\C$\x" where host is this machine becomes "C:\x"; anything else is returned unchanged.</summary>
        private static string LocalShareToDrive(string p)
        {
            if (!p.StartsWith("\\\\")) return p;
            // The split is limited to 3 parts, so the rest of the path stays in one piece after
            // host and share.
            string[] parts = p.Substring(2).Split(new[] { '\\' }, 3);
            if (parts.Length < 2) return p;
            string host = parts[0];
            string share = parts[1];
            if (!IsThisMachine(host)) return p;
            if (share.Length == 2 && share[1] == '$' && char.IsLetter(share[0]))
                return share[0] + ":\\" + (parts.Length > 2 ? parts[2] : "");
            return p;
        }

        /// <summary>True when the host name addresses this machine (localhost, loopback address, machine name).</summary>
        private static bool IsThisMachine(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            string h = host.Trim('[', ']');
            // "." and "?" occur as hosts when a "\\.\" or "\\?\" prefix was not removed earlier.
            if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase) || h == "." || h == "?") return true;
            IPAddress ip;
            if (IPAddress.TryParse(h, out ip) && IPAddress.IsLoopback(ip)) return true;
            try
            {
                if (h.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
                int dot = h.IndexOf('.');
                // A fully qualified name counts when its first label is this machine's name.
                if (dot > 0 && h.Substring(0, dot).Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Resolves the deepest existing ancestor of the path through the kernel and re-attaches the part that
        /// does not exist yet. Returns the input unchanged when nothing can be resolved.
        /// </summary>
        private static string ResolveExistingPrefix(string full)
        {
            string existing = full;
            string rest = "";
            while (!string.IsNullOrEmpty(existing) && !Directory.Exists(existing) && !File.Exists(existing))
            {
                string parent = Path.GetDirectoryName(existing);
                // With no parent left, nothing exists on the path, so the purely lexical form is
                // returned.
                if (parent == null || parent == existing) return full;
                // Names are collected from the leaf upward. For "C:\a\b\c" with only "C:\a"
                // existing, rest becomes "b\c".
                rest = Path.GetFileName(existing) + (rest.Length > 0 ? "\\" + rest : "");
                existing = parent;
            }
            string finalPath = FinalPath(existing);
            if (finalPath == null) return full;
            // The kernel resolves links and casing for the existing part only. The rest keeps the
            // caller's spelling.
            return rest.Length == 0 ? finalPath : finalPath.TrimEnd('\\') + "\\" + rest;
        }

        private const uint FILE_READ_ATTRIBUTES = 0x0080;  // metadata only: opening never blocks a concurrent writer
        private const uint FILE_SHARE_ALL = 0x00000007;
        private const uint OPEN_EXISTING = 3;
        // needed to open a directory handle
        private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

        [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sec, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle h, [Out] char[] buffer, uint size, uint flags);

        /// <summary>
        /// The final path of a file or DIRECTORY as the kernel reports it, without the "\\?\" prefix
        /// ("\\?\UNC\host\share" becomes "\\host\share"). Null on failure.
        /// </summary>
        private static string FinalPath(string path)
        {
            try
            {
                using (SafeFileHandle h = CreateFileW(path, FILE_READ_ATTRIBUTES, FILE_SHARE_ALL, IntPtr.Zero, OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero))
                {
                    if (h.IsInvalid) return null;
                    char[] buf = new char[1024];
                    uint n = GetFinalPathNameByHandleW(h, buf, (uint)buf.Length, 0);
                    // A result as large as the 1024 buffer means the path did not fit and the call
                    // returned the size needed, so resolution is treated as failed.
                    if (n == 0 || n >= buf.Length) return null;
                    string s = new string(buf, 0, (int)n);
                    // Kernel paths carry the extended prefix. It is removed so the result matches
                    // the form Canonical produces.
                    if (s.StartsWith("\\\\?\\UNC\\", StringComparison.OrdinalIgnoreCase))
                        return "\\\\" + s.Substring(8);
                    if (s.StartsWith("\\\\?\\", StringComparison.Ordinal)) return s.Substring(4);
                    return s;
                }
            }
            catch { return null; }
        }
    }
}
