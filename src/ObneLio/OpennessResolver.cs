using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace ObneLio
{
    /// <summary>
    /// Locates the TIA Portal Openness (PublicAPI) assemblies and resolves them at load time.
    /// </summary>
    internal static class OpennessResolver
    {
        /// <summary>Directory holding the PublicAPI assemblies.</summary>
        public static string ApiDir { get; private set; }

        /// <summary>Bin\PublicAPI directory of the Portal installation, also searched for assemblies.</summary>
        public static string BinApiDir { get; private set; }

        /// <summary>
        /// Locate the Openness installation and register a loader so those assemblies are always used.
        /// </summary>
        public static void Install()
        {
            ApiDir = FindApiDir();
            // Some assemblies live next to the Portal binaries rather than in the PublicAPI
            // folder, so that folder is searched too.
            BinApiDir = Path.Combine(PortalRootOf(ApiDir), "Bin", "PublicAPI");
            // The handler only runs for assemblies normal probing could not find, which covers the
            // Openness assemblies outside the application folder.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        /// <summary>
        /// PublicAPI main assembly file name for this major: before TIA 21
        /// Siemens.Engineering.dll, from TIA 21 on Siemens.Engineering.Base.dll.
        /// </summary>
        internal static string MainAssemblyOf(int major)
        {
            return major >= 21 ? "Siemens.Engineering.Base" : "Siemens.Engineering";
        }

        /// <summary>Registry key of the PublicAPI registration for this major (net48 subkey from 21 on).</summary>
        internal static string RegistryKeyOf(int major)
        {
            return @"SOFTWARE\Siemens\Automation\Openness\" + major + ".0\\PublicAPI\\"
                 + major + ".0.0.0" + (major >= 21 ? @"\net48" : "");
        }

        /// <summary>Default PublicAPI folder of a Portal installation.</summary>
        internal static string DefaultApiDirOf(int major)
        {
            return @"C:\Program Files\Siemens\Automation\Portal V" + major + @"\PublicAPI\V" + major
                + (major >= 21 ? @"\net48" : "");
        }

        /// <summary>
        /// Install root of the Portal the API directory belongs to: the parent of
        /// the nearest "PublicAPI" folder. Falls back to three levels up.
        /// </summary>
        internal static string PortalRootOf(string apiDir)
        {
            var dir = new DirectoryInfo(apiDir);
            // Walks up from the API folder itself, so for ...\Portal V19\PublicAPI\V19 the root is
            // ...\Portal V19.
            for (DirectoryInfo d = dir; d != null; d = d.Parent)
                if (string.Equals(d.Name, "PublicAPI", StringComparison.OrdinalIgnoreCase) && d.Parent != null)
                    return d.Parent.FullName;
            // Used when no PublicAPI folder is in the path; a path too shallow for three parents
            // returns the input unchanged.
            return dir.Parent?.Parent?.Parent?.FullName ?? apiDir;
        }

        private static string FindApiDir()
        {
            string env = Environment.GetEnvironmentVariable("TIA_PUBLICAPI_DIR");
            // The environment variable wins over the registry, but only when the folder exists;
            // otherwise it is silently ignored.
            if (!string.IsNullOrEmpty(env) && Directory.Exists(env)) return env;

            // Fixed major: the registry and default folder lookups below always use 21, so the
            // older-major branch does not run here.
            int major = 21;

            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            {
                // 1) The registered PublicAPI of this major.
                using (var key = hklm.OpenSubKey(RegistryKeyOf(major)))
                {
                    var path = key?.GetValue(MainAssemblyOf(major)) as string;
                    // The registry value is the full path of the main assembly; its folder is the
                    // API directory.
                    if (path != null && File.Exists(path)) return Path.GetDirectoryName(path);
                }

                // 2) Older majors: look for a side-by-side registration in the common Openness key.
                if (major < 21)
                {
                    string legacy = FindSideBySideApi(hklm, major);
                    if (legacy != null) return legacy;
                }
            }

            string fallback = DefaultApiDirOf(major);
            if (Directory.Exists(fallback)) return fallback;
            // Reached only when the environment variable, the registry and the default folder all
            // fail.
            throw new DirectoryNotFoundException(NotFoundMessage);
        }

        /// <summary>Why Openness cannot be used: no PublicAPI folder was found.</summary>
        internal static string NotFoundMessage { get { return TiaBuild.ProductName + " Openness (PublicAPI) not found. Set TIA_PUBLICAPI_DIR."; } }

        /// <summary>
        /// Enumerates the subkeys of HKLM\SOFTWARE\Siemens\Automation\Openness, highest version
        /// first, and returns the folder of the first registered Siemens.Engineering assembly
        /// found under {V}\PublicAPI\{major}.0.0.0.
        /// </summary>
        private static string FindSideBySideApi(RegistryKey hklm, int major)
        {
            using (var common = hklm.OpenSubKey(@"SOFTWARE\Siemens\Automation\Openness"))
            {
                if (common == null) return null;

                var majors = new System.Collections.Generic.List<string>(common.GetSubKeyNames());
                // Descending by numeric version; names that do not parse sort as 0 and are then
                // skipped by the check below.
                majors.Sort((x, y) => -(ParseVersion(x).CompareTo(ParseVersion(y))));

                foreach (string m in majors)
                {
                    double v = ParseVersion(m);
                    // Only newer installations can hold a side-by-side copy of an older API, so
                    // equal and lower versions are skipped.
                    if (v <= major) continue;

                    using (var key = common.OpenSubKey(m + @"\PublicAPI\" + major + ".0.0.0"))
                    {
                        var path = key?.GetValue("Siemens.Engineering") as string;
                        if (path != null && File.Exists(path)) return Path.GetDirectoryName(path);
                    }
                }
            }
            return null;
        }

        private static double ParseVersion(string s)
        {
            double v;
            // Invariant culture so "19.0" parses the same on a machine using a decimal comma.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            // Matched by simple name only; version and public key of the request are not compared.
            var name = new AssemblyName(e.Name).Name;
            foreach (string dir in new[] { ApiDir, BinApiDir })
            {
                if (dir == null) continue;
                var path = Path.Combine(dir, name + ".dll");
                // First hit wins: ApiDir is searched before BinApiDir.
                if (File.Exists(path)) return Assembly.LoadFrom(path);
            }
            // Null lets the runtime continue and fail the load normally.
            return null;
        }
    }
}
