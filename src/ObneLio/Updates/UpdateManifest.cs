/*
 * Defines the release manifest model and parses its JSON strictly. A wrong schema, wrong product,
 * missing channels, bad versions or a non-HTTPS file URL rejects the whole manifest with
 * FormatException. Optional notes and download links that are not HTTPS are dropped to null
 * instead. UpdateChecker calls Parse only after the signature has been verified, then reads the
 * 'stable' channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Updates
{
    internal sealed class UpdateFile
    {
        public string Kind, Name, Url, Sha256;
        public long Size;
        public string Tia;
    }

    internal sealed class UpdateRelease
    {
        public SemVer Version, MinimumSupported;
        public string Released, Notes, Message, DownloadPage;
        public bool Security;
        public List<UpdateFile> Files = new List<UpdateFile>();
    }

    internal sealed class UpdateManifest
    {
        public const string Schema = "obnelio-updates/1";
        public const int MaxBytes = 256 * 1024;

        public string Product, Generated;
        /// <summary>
        /// Channel names match case-insensitively; if two names differ only in case, the later one
        /// replaces the earlier.
        /// </summary>
        public Dictionary<string, UpdateRelease> Channels = new Dictionary<string, UpdateRelease>(StringComparer.OrdinalIgnoreCase);

        public static UpdateManifest Parse(string json)
        {
            JObject root;
            // Dates are kept as raw strings, so fields such as released and generated are not
            // reformatted by Json.NET.
            try { using (var r = new JsonTextReader(new StringReader(json ?? ""))) { r.DateParseHandling = DateParseHandling.None; root = JObject.Load(r); } }
            catch (JsonException ex) { throw new FormatException("manifest is not valid JSON: " + ex.Message); }

            if ((string)root["schema"] != Schema)
                throw new FormatException("unknown manifest schema '" + (string)root["schema"] + "'");

            var m = new UpdateManifest { Product = (string)root["product"], Generated = (string)root["generated"] };

            if (m.Product != "ObneLio")
                throw new FormatException("manifest is for product '" + m.Product + "'");
            var channels = root["channels"] as JObject;
            if (channels == null) throw new FormatException("manifest has no channels");
            foreach (var prop in channels.Properties())
            {
                // Channel entries that are not JSON objects are skipped, not rejected.
                var c = prop.Value as JObject; if (c == null) continue;
                SemVer v;
                if (!SemVer.TryParse((string)c["version"], out v))
                    throw new FormatException("channel " + prop.Name + ": bad version");
                // Security counts only as a real JSON boolean true; a string "true" leaves it
                // false. Message is trimmed and cut to 300 characters.
                var rel = new UpdateRelease { Version = v, Released = (string)c["released"], Notes = HttpsOrNull((string)c["notes"]), DownloadPage = HttpsOrNull((string)c["download"]), Message = Trim((string)c["message"], 300), Security = c["security"] != null && c["security"].Type == JTokenType.Boolean && (bool)c["security"] };
                // minimumSupported may be absent or null; if it is present but unparsable, the
                // whole manifest fails.
                if (c["minimumSupported"] != null && c["minimumSupported"].Type != JTokenType.Null)
                {
                    SemVer x;
                    if (!SemVer.TryParse((string)c["minimumSupported"], out x))
                        throw new FormatException("channel " + prop.Name + ": bad minimumSupported");
                    rel.MinimumSupported = x;
                }
                var files = c["files"] as JArray ?? new JArray();
                foreach (var f in files.OfType<JObject>())
                {
                    var url = (string)f["url"];
                    // One non-HTTPS file URL rejects the whole manifest, not just that file.
                    if (!IsHttps(url))
                        throw new FormatException("channel " + prop.Name + ": file URL is not https: " + url);
                    // Size stays 0 unless it is a JSON integer; the SHA-256 text is lower-cased
                    // and is empty when absent.
                    rel.Files.Add(new UpdateFile
                    {
                        Kind   = (string)f["kind"],
                        Name   = (string)f["name"],
                        Url    = url,
                        Tia    = (string)f["tia"],
                        Size   = f["size"] != null && f["size"].Type == JTokenType.Integer ? (long)f["size"] : 0,
                        Sha256 = ((string)f["sha256"] ?? "").ToLowerInvariant(),
                    });
                }
                m.Channels[prop.Name] = rel;
            }
            return m;
        }

        internal static bool IsHttps(string url) { Uri u; return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps; }
        private static string HttpsOrNull(string url) { return IsHttps(url) ? url : null; }
        /// <summary>
        /// Blank input gives null; otherwise the result is the trimmed text, cut to max characters.
        /// </summary>
        private static string Trim(string s, int max) { return string.IsNullOrWhiteSpace(s) ? null : (s.Trim().Length <= max ? s.Trim() : s.Trim().Substring(0, max)); }
    }
}
