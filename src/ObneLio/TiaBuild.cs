using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ObneLio
{
    /// <summary>
    /// The TIA Portal major version this ObneLio server build talks to, with
    /// the names, paths and project checks derived from it, and detection of
    /// TIA Portal processes of other versions running side by side.
    /// </summary>
    internal static class TiaBuild
    {
        /// <summary>TIA Portal major version this build was created for.</summary>
        public const int Major = 21;
        /// <summary>
        /// OldestSupported..NewestSupported is the column range of the compatibility matrix; Major
        /// is the version this build runs against.
        /// </summary>
        public const int OldestSupported = 17;
        public const int NewestSupported = 21;

        public static string Name { get { return "V" + Major; } }             // "V21"
        public static string ProductName { get { return "TIA Portal " + Name; } }  // "TIA Portal V21"
        public static string ServerName { get { return "tia-v" + Major; } }        // MCP server name: "tia-v21"
        /// <summary>Exe file name of the server for a given TIA major (the
        /// V21 build is the bare "ObneLio.exe", all others carry a
        /// ".V" + major tag).</summary>
        public static string ExeNameFor(int major)
        {
            // E.g. 21 gives "ObneLio.exe", 18 gives "ObneLio.V18.exe".
            return major == 21 ? "ObneLio.exe" : "ObneLio.V" + major + ".exe";
        }
        public static string ProjectExtension { get { return ".ap" + Major; } }   // ".ap21"

        /// <summary>Engineering version string of this build, e.g. "V21".</summary>
        public static string EngineeringVersion { get { return "V" + Major; } }

        /// <summary>HKLM Openness registry key of this TIA Portal version.</summary>
        public static string OpennessRegistryKey { get { return @"SOFTWARE\Siemens\Automation\Openness\" + Major + ".0"; } }

        /// <summary>Default TIA Portal install folder of this version.</summary>
        public static string DefaultPortalDir { get { return @"C:\Program Files\Siemens\Automation\Portal V" + Major; } }

        public static string Localize(string text) { return text; }

        /// <summary>
        /// Matches exactly two digits after ap/zap/als/zal, e.g. ".ap18" gives 18, ".zap21" gives
        /// 21; ".ap9" or ".ap100" does not match.
        /// </summary>
        static readonly Regex ProjectExt = new Regex(
            @"^\.(?:ap|zap|als|zal)(\d{2})$", RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);

        /// <summary>TIA major version of a .ap*/.zap* or .als/.zal path, or null.</summary>
        public static int? ProjectVersionFromPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            var m = ProjectExt.Match(System.IO.Path.GetExtension(path) ?? "");
            // The regex guarantees two digits, so int.Parse cannot fail here.
            return m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        }

        /// <summary>Guard used before opening/creating/switching/copying/archiving a project:
        /// TIA Portal never opens projects of a NEWER version, so such a path gets a precise
        /// error; older projects are fine. Returns an explanation message, or null when the
        /// check passes.</summary>
        public static string CheckProjectVersion(string path)
        {
            var v = ProjectVersionFromPath(path);
            // Unknown extensions and versions up to 21 pass; only newer projects are rejected.
            if (v == null || v <= Major) return null;
            return "The project " + System.IO.Path.GetFileName(path) + " is a TIA Portal V" + v +
                " project; this ObneLio is built for " + ProductName + " and cannot open newer projects" +
                " (TIA Portal never opens projects of a newer version). " +
                (v > NewestSupported ? "No ObneLio build for V" + v + " exists yet." :
                      "Use the ObneLio server for V" + v + " (" + ExeNameFor(v.Value) + ", MCP server \"tia-v" + v + "\").");
        }

        /// <summary>TIA Portal processes currently running, with their major version where it can be read.</summary>
        public static List<RunningPortal> RunningPortals()
        {
            var result = new List<RunningPortal>();
            Process[] processes;
            try
            {
                // A failing process query yields an empty list rather than an error.
                processes = Process.GetProcessesByName("Siemens.Automation.Portal");
            }
            catch
            {
                return result;
            }
            foreach (var process in processes)
            {
                var portal = new RunningPortal { Id = process.Id };
                try
                {
                    // MainModule can throw for processes of other bitness or access rights; the
                    // catch still adds the entry with only Id set, so Major stays null.
                    var file = process.MainModule?.FileName;
                    if (file != null)
                    {
                        var info = FileVersionInfo.GetVersionInfo(file);
                        portal.FileVersion = info.FileVersion;
                        portal.Major = MajorFromFileVersion(info.FileMajorPart, file);
                    }
                }
                catch { }
                finally
                {
                    // Each Process holds a handle, so it is disposed whether or not reading the
                    // version succeeded.
                    process.Dispose();
                }
                result.Add(portal);
            }
            return result;
        }

        /// <summary>TIA major version from the file major part, else from a "Portal V<!-- -->NN" folder in the path.</summary>
        internal static int? MajorFromFileVersion(int fileMajor, string file)
        {
            // A two-digit file major is taken as the TIA major; otherwise the "Portal V21"-style
            // install folder in the path is used, e.g. "...\Portal V18\..." gives 18.
            if (fileMajor >= 10 && fileMajor < 100) return fileMajor;
            var m = Regex.Match(file ?? "", @"Portal V(\d{2})", RegexOptions.IgnoreCase);
            return m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        }

        /// <summary>Hint naming running TIA Portal instances of other versions, or "".</summary>
        public static string OtherVersionsHint()
        {
            return OtherVersionsHint(RunningPortals(), Major);
        }

        internal static string OtherVersionsHint(IEnumerable<RunningPortal> running, int major)
        {
            var others = new List<string>();
            var servers = new List<string>();
            foreach (var portal in running)
            {
                // Processes with an unknown version and those of this build's own version are left
                // out.
                if (portal.Major.HasValue && portal.Major.Value != major)
                {
                    others.Add("TIA Portal V" + portal.Major + " (process " + portal.Id + ")");
                    var server = "tia-v" + portal.Major;
                    if (!servers.Contains(server)) servers.Add(server);
                }
            }
            // An empty string lets callers append the hint unconditionally.
            if (others.Count == 0) return "";
            return " Running: " + string.Join(", ", others) +
                ". Each ObneLio build talks to one TIA Portal version only; use the matching server (" +
                string.Join(", ", servers) + ").";
        }

        internal sealed class RunningPortal
        {
            public int Id;
            public int? Major;
            public string FileVersion;
        }
    }
}
