/*
 * Runs the periodic update check: it fetches a signed release manifest, verifies and parses it,
 * records the outcome in a per-user state file and turns it into UpdateInfo for the caller.
 * CheckIfDue allows one attempt per Interval, CheckNow ignores that limit, and Cached answers from
 * the saved state without using the network. Every read-modify-write of the state file runs under
 * the static Gate lock, which serialises threads within this process; the network work happens
 * outside the lock. Each collaborator can be injected (fetch, state directory, keys, log, clock,
 * URL), and a default is used for any left null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Text;
using Newtonsoft.Json;
using ObneLio.Licensing;

namespace ObneLio.Updates
{
    internal sealed class UpdateChecker
    {
        public const string Channel = "stable";
        public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

        static readonly object Gate = new object();

        readonly SemVer _current;
        readonly Func<string, byte[]> _fetch;
        readonly string _dir;
        readonly IReadOnlyList<byte[]> _keys;
        readonly Action<string> _log;
        readonly Func<DateTime> _now;
        readonly Func<string> _url;

        public UpdateChecker(string currentVersion, Func<string, byte[]> fetch = null, string stateDir = null,
                             IReadOnlyList<byte[]> keys = null, Action<string> log = null, Func<DateTime> utcNow = null,
                             Func<string> manifestUrl = null)
        {
            // An unparsable version leaves _current null, which DisabledReason later reports; the
            // constructor does not throw.
            SemVer.TryParse(currentVersion, out _current);

            // HttpFetch is bound to this instance and reads _current for its User-Agent, which is
            // why the version is parsed first.
            _fetch  = fetch ?? HttpFetch;
            _dir    = stateDir ?? UpdateState.DefaultDir;
            _keys   = keys ?? UpdateKeys.Keys;
            _log    = log ?? (s => { });
            _now    = utcNow ?? (() => DateTime.UtcNow);
            _url    = manifestUrl ?? (() => UpdateEndpoint.ManifestUrl);
        }

        /// <summary>
        /// Returns null when checks may run. Otherwise it returns the first blocking reason,
        /// checked in this order: environment opt-out, saved setting, no signing keys, unknown
        /// version.
        /// </summary>
        public string DisabledReason()
        {
            var env = (System.Environment.GetEnvironmentVariable("OBNELIO_UPDATE_CHECK") ?? "").Trim();
            if (env.Equals("off", StringComparison.OrdinalIgnoreCase) || env == "0" || env.Equals("false", StringComparison.OrdinalIgnoreCase))
                return "turned off (OBNELIO_UPDATE_CHECK=off)";

            if (!UpdateState.Load(_dir).Enabled) return "turned off in the settings";

            if (_keys.Count == 0) return "not available in this build (no update-signing key)";
            if (_current == null) return "unknown program version";
            return null;
        }

        public bool Enabled { get { return DisabledReason() == null; } }

        public void SetEnabled(bool on)
        {
            lock (Gate)
            {
                var st = UpdateState.Load(_dir);
                st.Enabled = on;
                st.Save(_dir);
            }
        }

        public bool UserEnabled { get { return UpdateState.Load(_dir).Enabled; } }

        /// <summary>
        /// Returns true at most once per distinct Latest version and stores that version in
        /// Notified. If the save fails it still returns true, so the notice may reappear in a later
        /// process.
        /// </summary>
        public bool ShouldNotify(UpdateInfo info)
        {
            if (info == null || !info.Available) return false;
            lock (Gate)
            {
                var st = UpdateState.Load(_dir);
                if (st.Notified == info.Latest) return false;
                st.Notified = info.Latest;
                TrySave(st);
                return true;
            }
        }

        public UpdateInfo Cached()
        {
            var st = UpdateState.Load(_dir);
            // When checks are disabled, the release is withheld, so the result has Available false
            // but still carries the last success time.
            if (DisabledReason() != null) return UpdateInfo.From(_current, null, st.LastSuccessUtc);
            return UpdateInfo.From(_current, st.AsRelease(), st.LastSuccessUtc);
        }

        public bool IsDue()
        {
            if (DisabledReason() != null) return false;
            var last = UpdateState.Load(_dir).LastAttemptUtc;
            var now  = _now();
            if (!last.HasValue) return true;
            var age  = now - last.Value;
            // A last attempt more than five minutes ahead of now counts as due, so a clock set
            // backwards cannot block checks. For example, a last attempt at 10:00 with now at
            // 09:50 is due.
            return age >= Interval || last.Value > now.AddMinutes(5);
        }

        public UpdateInfo CheckIfDue()
        {
            if (!IsDue()) return null;
            string error;
            return Check(force: false, out error);
        }

        public UpdateInfo CheckNow(out string error)
        {
            return Check(force: true, out error);
        }

        UpdateInfo Check(bool force, out string error)
        {
            error = DisabledReason();
            if (error != null) return null;

            UpdateState st;
            string url;
            lock (Gate)
            {
                st = UpdateState.Load(_dir);
                var t = _now();
                // The due test is repeated under the lock so that two callers racing past IsDue do
                // not both fetch. The attempt time is saved before fetching, so a failed attempt
                // also waits a full Interval.
                if (!force && st.LastAttemptUtc.HasValue && t - st.LastAttemptUtc.Value < Interval && st.LastAttemptUtc.Value <= t.AddMinutes(5)) return null;
                st.LastAttemptUtc = t;
                TrySave(st);
                url = _url();
            }

            try
            {
                if (!UpdateEndpoint.Allowed(url)) throw new InvalidOperationException("update URL must be https: " + url);

                // A 404 from HttpFetch yields null and becomes an error here; a null signature is
                // passed on and makes Verify fail.
                var bytes = _fetch(url) ?? throw new InvalidOperationException("empty answer");
                if (bytes.Length > UpdateManifest.MaxBytes) throw new InvalidOperationException("manifest too large");

                var sig = _fetch(url + ".sig");
                // The signature covers the raw manifest bytes, so it is verified before any
                // decoding or JSON parsing.
                if (!UpdateSignature.Verify(bytes, sig == null ? null : Encoding.ASCII.GetString(sig), _keys))
                    throw new InvalidOperationException("signature of the update manifest does not verify (ignored)");

                var m = UpdateManifest.Parse(Encoding.UTF8.GetString(bytes));
                UpdateRelease rel;
                if (!m.Channels.TryGetValue(Channel, out rel))
                    throw new InvalidOperationException("manifest has no 'stable' channel");

                lock (Gate)
                {
                    // State is reloaded rather than reusing st, so changes made since the attempt
                    // was recorded, such as SetEnabled, are not overwritten.
                    st = UpdateState.Load(_dir);
                    st.LastSuccessUtc = _now();
                    st.LastError = null;
                    st.Latest = rel.Version.ToString();
                    st.MinimumSupported = rel.MinimumSupported == null ? null : rel.MinimumSupported.ToString();
                    st.Security = rel.Security;
                    st.Released = rel.Released;
                    st.Notes = rel.Notes;
                    st.Download = rel.DownloadPage;
                    st.Message = rel.Message;
                    TrySave(st);
                }

                var info = UpdateInfo.From(_current, rel, _now());
                _log("Update check: latest " + info.Latest + (info.Available ? " - update available" : " - up to date") + " (" + (_current == null ? null : _current.ToString()) + ")");
                return info;
            }
            catch (Exception ex)
            {
                // Network failures are reduced to their status; other errors keep their message.
                // The result is stored in LastError, cut to 200 characters. CheckIfDue discards
                // this error.
                error = ex is WebException ? "offline or blocked (" + ((WebException)ex).Status + ")" : ex.Message;
                _log("Update check failed (silent): " + error);
                lock (Gate) { st = UpdateState.Load(_dir); st.LastError = Trim(error, 200); TrySave(st); }
                return null;
            }
        }

        void TrySave(UpdateState s) { try { s.Save(_dir); } catch (Exception ex) { _log("Update check: could not save state: " + ex.Message); } }
        static string Trim(string s, int max) { return (s != null && s.Length > max) ? s.Substring(0, max) : s; }

        public static string UserAgent(SemVer v) { return "ObneLio/" + (v == null ? "0" : v.ToString()); }

        public byte[] HttpFetch(string url)
        {
            // Adds TLS 1.2 to the process-wide protocol set; a failure to change it is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.UserAgent = UserAgent(_current);
            req.Timeout = req.ReadWriteTimeout = 15000;
            req.AllowAutoRedirect = true;
            req.MaximumAutomaticRedirections = 3;
            req.CookieContainer = null;
            req.UseDefaultCredentials = false;
            // Caching is disabled so each check sees the current manifest and signature.
            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    var buf = new byte[16 * 1024]; int read;
                    while ((read = stream.Read(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, read);
                        // The size limit is enforced while reading, so an oversized body is
                        // abandoned at most one buffer past MaxBytes.
                        if (ms.Length > UpdateManifest.MaxBytes) throw new InvalidOperationException("answer too large");
                    }
                    return ms.ToArray();
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
        }
    }
}
