/*
 * Talks to the license server to activate, refresh, deactivate and start trials, and installs what
 * it returns. OnlineConfig resolves the server URL. Every request goes through Post, which sends a
 * JSON body and turns HTTP errors and network failures into OnlineLicenseException with a code and
 * status. Replies carrying a license pass through InstallFrom, which verifies the text and hands
 * it to LicenseManager.Install. ActivationInfo, kept as activation.json in the license dir, links
 * these calls: Activate creates it, Refresh updates its timestamps, RefreshDue reads them to
 * decide, and Deactivate deletes it.
 */
using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Licensing
{
  // ----- Online activation/refresh -----

  internal static class OnlineConfig
  {
    /// <summary>
    /// Build-time default; while the resolved URL contains ".example", Post refuses to call it.
    /// </summary>
    public const string DefaultServer = "https://license.obnelio.example";
    
    public static string ServerUrl
    {
      get
      {
        // env override (tests/dev/support) wins, then the user's online.json, then the build-time default
        string env = Environment.GetEnvironmentVariable("OBNELIO_LICENSE_SERVER");
        // Trailing slashes are trimmed because Post appends paths that start with "/"; a value
        // ending in "/" would otherwise produce a double slash.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');
        try
        {
          // online.json lives in the license dir, so OBNELIO_LICENSE_DIR moves it too. A malformed
          // file or an empty "server" falls through to the default.
          string f = System.IO.Path.Combine(LicensePaths.LicenseDir, "online.json");
          if (System.IO.File.Exists(f))
          {
            var j = JObject.Parse(System.IO.File.ReadAllText(f));
            string s = (string)j["server"];
            if (s != null && s.Trim().Length > 0) return s.Trim().TrimEnd('/');
          }
        }
        catch { }
        return DefaultServer;
      }
    }
    
    public static string BuyUrl(string machineId)
    {
      return ServerUrl + "/buy?machineId=" + Uri.EscapeDataString(machineId ?? "");
    }
    
    /// <summary>
    /// Matches ".example" anywhere in the resolved URL, ignoring case, so an override pointing at
    /// such a host counts too.
    /// </summary>
    public static bool IsPlaceholder { get { return ServerUrl.IndexOf(".example", StringComparison.OrdinalIgnoreCase) >= 0; } }
  }

  internal sealed class ActivationInfo
  {
    // The activation key + when this machine activated. The refresher re-sends the key to the server for a fresh license.
    [JsonProperty("key")] public string Key;
    [JsonProperty("server")] public string Server; // server URL this key belongs to
    [JsonProperty("licenseId")] public string LicenseId; // license id of the currently installed online license
    [JsonProperty("activated")] public DateTime ActivatedUtc;
    [JsonProperty("lastRefreshAttempt")] public DateTime? LastRefreshAttemptUtc;
    [JsonProperty("lastRefreshOk")] public DateTime? LastRefreshOkUtc;
    [JsonProperty("lastError", NullValueHandling = NullValueHandling.Ignore)] public string LastError;

    public static string FilePath { get { return System.IO.Path.Combine(LicensePaths.LicenseDir, "activation.json"); } }

    public static ActivationInfo Load()
    {
      // A missing or unparsable file yields null, which every caller treats as "not activated
      // online".
      try { return System.IO.File.Exists(FilePath) ? JsonConvert.DeserializeObject<ActivationInfo>(System.IO.File.ReadAllText(FilePath)) : null; }
      catch { return null; }
    }
    
    /// <summary>
    /// Overwrites the whole file and lets I/O errors propagate; Refresh wraps its call, Activate
    /// does not.
    /// </summary>
    public void Save()
    {
      System.IO.Directory.CreateDirectory(LicensePaths.LicenseDir);
      System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
    
    public static void Delete() { try { System.IO.File.Delete(FilePath); } catch { } }
    
    public static string Mask(string key)
    {
      // Keys of eight or more characters keep only their last four after a fixed prefix, so
      // "TMCP-AB12-CD34-EF56-GH78" becomes "TMCP-****-****-****-GH78"; anything shorter becomes
      // "****".
      return !string.IsNullOrEmpty(key) && key.Length >= 8 ? "TMCP-****-****-****-" + key.Substring(key.Length - 4) : "****";
    }
  }

  internal sealed class OnlineLicenseException : Exception
  {
    public string Code { get; } // server error code (bad_key, expired, machine_limit_reached, rate_limited, …) or "offline"

    public int HttpStatus { get; } // 0 when no HTTP response (network error)

    public OnlineLicenseException(string message, string code = null, int status = 0, Exception inner = null) : base(message, inner) { Code = code; HttpStatus = status; }

    /// <summary>
    /// Also true for failures raised before any request, such as an invalid or non-https URL,
    /// because those leave the status at 0.
    /// </summary>
    public bool Offline => HttpStatus == 0;
  }

  internal sealed class OnlineResult
  {
    /// <summary>
    /// Installed stays false when a refresh found nothing newer; Note then says why.
    /// </summary>
    public LicenseData License; public int ActivationsUsed; public int ActivationsMax; public bool Installed; public string Note;
  }

  internal static class OnlineLicensing
  {
    public const int RefreshWindowDays = 21; // refresh once the installed license has < 21 days left
    public const int RefreshRetryHours = 6;  // back off failing auto-refreshes (don't hammer the server at every start)
    public static int TimeoutMs = 20000;     // HTTP timeout (the .NET side is synchronous)

    public static string AppVersion
    {
      get
      {
        // Falls back to this assembly when there is no entry assembly, and to "0" if reading the
        // version fails.
        try { return (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(OnlineLicensing).Assembly).GetName().Version.ToString(); }
        catch { return "0"; }
      }
    }

    // action=activate: exchange an activation key for a license
    public static OnlineResult Activate(string key, DateTime nowUtc)
    {
      key = (key ?? "").Trim().ToUpperInvariant();
      if (key.Length == 0) throw new ArgumentException("key is required (TMCP-XXXX-XXXX-XXXX-XXXX).");
      string server = OnlineConfig.ServerUrl;
      // The activation file is written only after the license installed, so a rejected key leaves
      // any earlier activation untouched. The server is stored so later refreshes go to the same
      // place.
      var res = InstallFrom(Post(server, "/activate", key), nowUtc, false);
      new ActivationInfo { Key = key, Server = server, LicenseId = res.License.LicenseId, ActivatedUtc = nowUtc, LastRefreshOkUtc = nowUtc }.Save();
      return res;
    }
    
    public static OnlineResult Refresh(DateTime nowUtc, bool onlyIfLonger)
    {
      var info = ActivationInfo.Load() ?? throw new InvalidOperationException("This machine was not activated online (no activation key stored). Use action=activate.");
      // The attempt time is set before the request and saved in finally, so even a failed refresh
      // starts the RefreshDue back-off. Save errors are swallowed so the request's own exception
      // reaches the caller.
      info.LastRefreshAttemptUtc = nowUtc;
      try
      {
        var res = InstallFrom(Post(info.Server ?? OnlineConfig.ServerUrl, "/refresh", info.Key), nowUtc, onlyIfLonger);
        info.LastRefreshOkUtc = nowUtc; info.LastError = null;
        // The stored LicenseId follows only a license that was actually installed, which keeps
        // RefreshDue and Deactivate matched to the file on disk.
        if (res.Installed) info.LicenseId = res.License.LicenseId;
        return res;
      }
      catch (Exception e) { info.LastError = e.Message; throw; }
      finally { try { info.Save(); } catch { } }
    }

    public static string Deactivate(DateTime nowUtc)
    {
      var info = ActivationInfo.Load() ?? throw new InvalidOperationException("This machine was not activated online (no activation key stored).");
      // The server call comes first: if it throws, nothing local is changed and the activation
      // file remains.
      JObject resp = Post(info.Server ?? OnlineConfig.ServerUrl, "/deactivate", info.Key);
      bool removed = false;
      try
      {
        string lic = LicensePaths.LicenseFilePath;
        if (System.IO.File.Exists(lic))
        {
          var c = LicenseFile.Verify(System.IO.File.ReadAllText(lic), VendorKey.TrustedBlobs, MachineId.Get(), nowUtc);
          // Only the license whose id matches the stored online one is removed, after a copy is
          // kept as .deactivated. The activation file is deleted in finally either way.
          if (c.Data != null && c.Data.LicenseId == info.LicenseId)
          { // keep a copy of the removed license
            System.IO.File.Copy(lic, lic + ".deactivated", true);
            System.IO.File.Delete(lic);
            removed = true;
          }
        }
      }
      finally { ActivationInfo.Delete(); }
      int? used = (int?)resp["activations"]?["used"]; int? max = (int?)resp["activations"]?["max"];
      return "Key " + ActivationInfo.Mask(info.Key) + " unlinked from this machine" +
          (used == null ? "" : " (" + used + " of " + max + " machines in use)") + (removed ? "; the online license was removed here." : ".");
    }

    // The refresher's decision: refresh once the installed ONLINE license has < 21 days left.
    // Returns true when due; when not, `why` says why not. Never throws.
    public static bool RefreshDue(DateTime nowUtc, out string why)
    {
      why = null;
      var info = ActivationInfo.Load();
      if (info == null || string.IsNullOrEmpty(info.Key)) { why = "not activated online"; return false; }
      
      // Six-hour back-off: an attempt five hours ago returns "tried recently", while one six hours
      // ago lets the check continue.
      if (info.LastRefreshAttemptUtc.HasValue && nowUtc - info.LastRefreshAttemptUtc.Value < TimeSpan.FromHours(RefreshRetryHours))
      { why = "tried recently"; return false; }
      
      LicenseFile.Check c;
      try
      {
        string lic = LicensePaths.LicenseFilePath;
        if (!System.IO.File.Exists(lic)) { why = "no license file"; return false; }
        c = LicenseFile.Verify(System.IO.File.ReadAllText(lic), VendorKey.TrustedBlobs, MachineId.Get(), nowUtc);
      }
      catch (Exception e) { why = e.Message; return false; }
      // a damaged online license file (bad signature) suggests a refresh attempt
      if (c.Data == null && (c.Reason ?? "").Contains("signature")) { why = "the installed license no longer verifies (" + c.Reason + ")"; return true; }
      // A license that was imported or installed by other means does not match the stored id and
      // is left alone.
      if (c.Data == null || c.Data.LicenseId != info.LicenseId)
      {
        why = "the installed license is not the online one"; return false;
      }
      DateTime? until = c.Data.ValidUntilUtc;
      if (!until.HasValue) { why = "perpetual"; return false; }
      // Due once 21 days or less remain: 20 days left is due, 22 days left is not.
      if (until.Value - nowUtc > TimeSpan.FromDays(RefreshWindowDays)) { why = "valid until " + c.Data.Expires; return false; }
      why = "expires " + c.Data.Expires;
      return true;
    }

    public static string TrialRequestCode(string email)
    {
      email = (email ?? "").Trim();
      // Rejects addresses shorter than 3 or longer than 254 characters, and those with no '@'
      // after the first character, such as "@host".
      if (email.Length < 3 || email.Length > 254 || email.IndexOf('@') <= 0)
        throw new ArgumentException("email must be an e-mail address.");
      var resp = Post(OnlineConfig.ServerUrl, "/trial/request", new JObject {
        ["email"] = email, ["machineId"] = MachineId.Get(), ["appVersion"] = AppVersion,
        ["lang"] = UiLanguage()
      });
      // The server's message is preferred; the local text is only a fallback.
      return (string)resp["message"] ?? ("A code was sent to " + email + ". Call tia_license action=trial email=" + email + " code=<the 6 digits>.");
    }

    public static OnlineResult TrialStart(string email, string code, DateTime nowUtc)
    {
      code = (code ?? "").Trim();
      if (code.Length == 0) throw new ArgumentException("code is required.");
      var body = new JObject { ["code"] = code, ["machineId"] = MachineId.Get(), ["appVersion"] = AppVersion };
      if (!string.IsNullOrWhiteSpace(email)) body["email"] = email.Trim();
      return InstallFrom(Post(OnlineConfig.ServerUrl, "/trial/start", body), nowUtc, false);
    }

    // The current UI culture's two-letter code, used to pick the language of the trial e-mail.
    private static string UiLanguage()
    {
      // fall back to "en" if the culture lookup fails
      try { var l = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; return string.IsNullOrEmpty(l) ? "en" : l; }
      catch { return "en"; }
    }

    // Verify a license block returned by /activate|/refresh and install it atomically (never below the current tier/expiry).
    private static OnlineResult InstallFrom(JObject resp, DateTime nowUtc, bool onlyIfLonger)
    {
      // Malformed replies use status 200, so the exception is not treated as offline.
      string text = (string)resp["license"] ?? throw new OnlineLicenseException("the activation server sent no license", "bad_response", 200);
      // the license must verify here (HTTPS + vendor signature + bound machine must all check out)
      var c = LicenseFile.Verify(text, VendorKey.TrustedBlobs, MachineId.Get(), nowUtc);
      if (!c.Valid) throw new OnlineLicenseException("the license from the activation server is not valid here: " + c.Reason, "bad_license", 200);
      var res = new OnlineResult { License = c.Data, ActivationsUsed = (int?)resp["activations"]?["used"] ?? 0, ActivationsMax = (int?)resp["activations"]?["max"] ?? 0 };
      if (onlyIfLonger)
      {
        // Evaluates with recordClock false, so this comparison does not advance the trial clock.
        var cur = LicenseManager.Evaluate(nowUtc, false);
        if (NoNewer(cur, c.Data))
        {
          res.Note = "no newer license (still valid until " + (cur.License.Expires ?? "perpetual") + ")";
          return res;
        }
      }
      // Install verifies the text a second time against the vendor keys before writing it.
      LicenseManager.Install(text, nowUtc);
      res.Installed = true;
      return res;
    }

    // The offered license is the installed one with no later expiry and the same tier.
    internal static bool NoNewer(LicenseState cur, LicenseData offered)
    {
      // Only a non-trial license with the same id and tier counts, and a perpetual current license
      // always wins. An offered perpetual license against a dated one compares as newer, because
      // the lifted <= with a null operand is false.
      return cur.Source == "license" && cur.License != null && cur.License.LicenseId == offered.LicenseId &&
          (!cur.ValidUntilUtc.HasValue || offered.ValidUntilUtc <= cur.ValidUntilUtc) &&
          string.Equals(cur.Tier.ToString(), offered.Tier, StringComparison.OrdinalIgnoreCase);
    }

    private static JObject Post(string server, string path, string key)
    {
      // Key-based calls always add this machine's id and the app version.
      return Post(server, path, new JObject { ["key"] = key, ["machineId"] = MachineId.Get(), ["appVersion"] = AppVersion });
    }

    private static JObject Post(string server, string path, JObject json)
    {
      Uri uri;
      if (!Uri.TryCreate(server + path, UriKind.Absolute, out uri)) throw new OnlineLicenseException("invalid activation server URL: " + server);
      // Loopback addresses may use plain http, which allows local test servers.
      if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback) throw new OnlineLicenseException("the activation server must use https (" + server + ")");
      
      // Refused only when the resolved configuration is a placeholder and this call targets the
      // exact default string.
      if (OnlineConfig.IsPlaceholder && server == OnlineConfig.DefaultServer)
        throw new OnlineLicenseException("online activation is not available in this build yet (no activation server configured). Use a license file, or set OBNELIO_LICENSE_SERVER.");
      
      // Adds TLS 1.2 to the process-wide protocol flags without removing the others.
      try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
      byte[] payload = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
      var req = (HttpWebRequest)WebRequest.Create(uri);
      req.Method = "POST"; req.ContentType = "application/json"; req.Accept = "application/json"; req.UserAgent = "ObneLio/" + AppVersion;
      // Timeout bounds the request and response calls; ReadWriteTimeout bounds the stream reads
      // and writes.
      req.Timeout = TimeoutMs; req.ReadWriteTimeout = TimeoutMs;
      try
      {
        using (var rs = req.GetRequestStream()) rs.Write(payload, 0, payload.Length);
        using (var resp = (HttpWebResponse)req.GetResponse()) return Parse(resp, (int)resp.StatusCode);
      }
      catch (WebException we)
      {
        // A WebException with a response is an HTTP error status; one without a response is a
        // network failure reported as "offline".
        var resp = we.Response as HttpWebResponse;
        if (resp != null)
        {
          // 4xx/5xx still come with the JSON envelope {ok:false, error, message}
          JObject body = null;
          // An unparsable error body is ignored; the message then falls back to the HTTP status
          // description and Code stays null.
          try { body = Parse(resp, (int)resp.StatusCode); } catch { }
          string msg = (string)body?["message"] ?? resp.StatusDescription;
          throw new OnlineLicenseException("activation server: " + msg + " (HTTP " + (int)resp.StatusCode + ")", (string)body?["error"], (int)resp.StatusCode, we);
        }
        throw new OnlineLicenseException("could not reach the activation server " + server + " (" + we.Message + "). The installed license keeps working offline.", "offline", 0, we);
      }
    }

    private static JObject Parse(HttpWebResponse resp, int status)
    {
      string text;
      // The body is read fully as UTF-8; text that is not a JSON object becomes a bad_response
      // error carrying the status.
      using (var sr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
      try { return JObject.Parse(text); }
      catch (JsonException) { throw new OnlineLicenseException("the activation server sent an unexpected answer (HTTP " + status + ")", "bad_response", status); }
    }
  }
}
