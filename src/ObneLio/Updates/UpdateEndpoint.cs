/*
 * Chooses the address the update manifest is fetched from and decides which URLs may be contacted.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using ObneLio.Licensing;

namespace ObneLio.Updates
{
    internal static class UpdateEndpoint
    {
        public const string DefaultUrl = "https://downloads.example/updates/versions.json";

        public const string DefaultDownloadPage = "https://downloads.example/en/download";

        /// <summary>
        /// Order: OBNELIO_UPDATE_URL, then "updates" in online.json, then DefaultUrl; an
        /// unreadable or malformed file falls through silently.
        /// </summary>
        public static string ManifestUrl
        {
            get
            {
                var env = System.Environment.GetEnvironmentVariable("OBNELIO_UPDATE_URL");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();

                try
                {
                    var p = Path.Combine(LicensePaths.LicenseDir, "online.json");
                    if (File.Exists(p))
                    {
                        // A missing key gives null and blank text is skipped. A file that cannot
                        // be read or parsed is caught below, so in either case DefaultUrl applies.
                        var o = (string)JObject.Parse(File.ReadAllText(p))["updates"];
                        if (o != null && o.Trim().Length > 0) return o.Trim();
                    }
                }
                catch { }

                return DefaultUrl;
            }
        }

        public static bool Allowed(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return false;
            // HTTPS is accepted for any host, plain HTTP only when the host is a loopback address.
            // Relative or malformed URLs are refused.
            if (u.Scheme == Uri.UriSchemeHttps) return true;
            return u.Scheme == Uri.UriSchemeHttp && u.IsLoopback;
        }
    }
}
