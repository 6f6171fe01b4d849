/*
 * Persists the update checker's state as JSON in update-check.json: attempt and success times, the
 * last error, the latest release details, the last notified version and the user's on/off setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Updates
{
    internal sealed class UpdateState
    {
        [JsonProperty("lastAttemptUtc")] public DateTime? LastAttemptUtc;
        [JsonProperty("lastSuccessUtc")] public DateTime? LastSuccessUtc;
        [JsonProperty("lastError", NullValueHandling = NullValueHandling.Ignore)] public string LastError;

        [JsonProperty("latest", NullValueHandling = NullValueHandling.Ignore)] public string Latest;
        [JsonProperty("minimumSupported", NullValueHandling = NullValueHandling.Ignore)] public string MinimumSupported;
        [JsonProperty("security")] public bool Security;
        [JsonProperty("released", NullValueHandling = NullValueHandling.Ignore)] public string Released;
        [JsonProperty("notes", NullValueHandling = NullValueHandling.Ignore)] public string Notes;
        [JsonProperty("download", NullValueHandling = NullValueHandling.Ignore)] public string Download;
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message;
        [JsonProperty("notified", NullValueHandling = NullValueHandling.Ignore)] public string Notified;

        /// <summary>
        /// Defaults to true, so a missing or unreadable file leaves checks enabled.
        /// </summary>
        [JsonProperty("enabled")] public bool Enabled = true;

        public static string DefaultDir { get { return Path.Combine(AppPaths.LocalDataDir, "updates"); } }

        /// <summary>
        /// Never throws: a missing, unreadable or malformed file, or one containing a literal null,
        /// gives a fresh default state.
        /// </summary>
        public static UpdateState Load(string dir)
        {
            try
            {
                var p = Path.Combine(dir, "update-check.json");
                if (File.Exists(p)) return JsonConvert.DeserializeObject<UpdateState>(File.ReadAllText(p)) ?? new UpdateState();
            }
            catch { }
            return new UpdateState();
        }

        public void Save(string dir)
        {
            Directory.CreateDirectory(dir);
            var p   = Path.Combine(dir, "update-check.json");
            // The JSON is written to a per-process temp file, which then replaces or becomes the
            // real file, so the existing file is swapped only after the new content is fully
            // written.
            var tmp = p + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
            if (File.Exists(p)) File.Replace(tmp, p, null);
            else File.Move(tmp, p);
        }

        /// <summary>
        /// Rebuilds a release from the saved fields for Cached. It returns null when Latest does
        /// not parse, while an unparsable MinimumSupported just becomes null.
        /// </summary>
        public UpdateRelease AsRelease()
        {
            SemVer v; if (!SemVer.TryParse(Latest, out v)) return null;
            SemVer min; SemVer.TryParse(MinimumSupported, out min);
            return new UpdateRelease { Version = v, MinimumSupported = min, Security = Security, Released = Released, Notes = Notes, DownloadPage = Download, Message = Message };
        }
    }
}
