/*
 * Builds a support zip in a "support" folder under AppPaths.LocalDataDir. Create writes info.json
 * from Info, the machine policy file, the newest 200 audit records and the logs written in the
 * last three days. Every entry goes through Add, which passes its text through Redact before
 * writing. Each replacement Redact makes increments _redactions, which Create returns in Result
 * together with the zip's path and size. The counter accumulates across all entries written by the
 * instance.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Licensing;

namespace ObneLio
{
    /// <summary>
    /// One zip for support (ObneLio.exe --support-bundle): versions, licence summary, OBNELIO_*
    /// settings, the machine policy, the API key count, the last audit records and recent logs.
    /// Secrets are masked; paths, project names, user and machine names and e-mail addresses
    /// become placeholders.
    /// </summary>
    internal sealed class SupportBundle
    {
        /// <summary>
        /// Redactions is the total number of replacements across every entry of the zip.
        /// </summary>
        public sealed class Result { public string Path; public long Bytes; public int Redactions; }

        private readonly string _dir;
        /// <summary>
        /// Incremented by Replace per regex match and by Count per new secret marker; it is never
        /// reset.
        /// </summary>
        private int _redactions;

        private SupportBundle(string dir) { _dir = dir; }

        public static SupportBundle Default() { return new SupportBundle(Path.Combine(AppPaths.LocalDataDir, "support")); }

        public Result Create()
        {
            Directory.CreateDirectory(_dir);
            // The timestamp is local time to the second.
            string path = Path.Combine(_dir, "obnelio-support-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".zip");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Add(zip, "info.json", Info().ToString(Formatting.Indented));
                string policy = PolicyStore.DefaultMachinePath;
                Add(zip, "policy.json", File.Exists(policy) ? File.ReadAllText(policy) : "(no machine policy file)");
                var audit = new StringBuilder();
                // Query yields the newest records first, as tia_audit's query returns them. Take
                // keeps the 200 newest, and Reverse writes them oldest first, one JSON object per
                // line.
                foreach (AuditRecord r in new AuditLog(AuditLog.DefaultDir).Query().Take(200).Reverse())
                {
                    // Arguments, objects and project are cleared on each record before
                    // serialising, so they never reach the zip.
                    r.Args = null; r.Objects = null; r.Project = null;
                    audit.Append(JsonConvert.SerializeObject(r, AuditLog.JsonSettings)).Append('\n');
                }
                Add(zip, "audit-last-200.jsonl", audit.ToString());
                // Only logs written within the last three days, by local time, are included. They
                // are opened shared so a log still being written can be read.
                if (Log.Dir != null && Directory.Exists(Log.Dir))
                    foreach (var f in new DirectoryInfo(Log.Dir).GetFiles("obnelio-*.log").Where(f => f.LastWriteTime > DateTime.Now.AddDays(-3)))
                        using (var s = new StreamReader(new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                            Add(zip, "logs/" + f.Name, s.ReadToEnd());
            }
            // The file length is read after the archive is disposed, so it is the final size.
            return new Result { Path = path, Bytes = new FileInfo(path).Length, Redactions = _redactions };
        }

        private JObject Info()
        {
            var env = new JObject();
            // Only variables whose names start with OBNELIO_, in any case, are kept. Secret names
            // get the redaction marker, and other values are still redacted again in Add.
            foreach (DictionaryEntry e in Environment.GetEnvironmentVariables())
            {
                string name = (string)e.Key;
                if (name.StartsWith("OBNELIO_", StringComparison.OrdinalIgnoreCase))
                    env[name] = ArgRedactor.IsSecretName(name) ? ArgRedactor.Redacted : (string)e.Value;
            }
            // The version of the Openness found, not its folder (paths are redacted anyway).
            string dll = OpennessResolver.ApiDir == null ? null : Path.Combine(OpennessResolver.ApiDir, "Siemens.Engineering.dll");
            // For openness, "(not found)" means no API folder was resolved. Otherwise it is the
            // product name plus the DLL's file version, or a note when the version or the DLL is
            // missing.
            var info = new JObject
            {
                ["obnelio"] = AppInfo.Version,
                ["os"] = Environment.OSVersion.ToString(),
                ["dotnet"] = Environment.Version.ToString(),
                ["openness"] = dll == null ? "(not found)" : TiaBuild.ProductName + ", Siemens.Engineering "
                    + (File.Exists(dll) ? System.Diagnostics.FileVersionInfo.GetVersionInfo(dll).FileVersion ?? "(no file version)" : "(no Siemens.Engineering.dll)"),
                ["environment"] = env,
                ["api_keys"] = JToken.FromObject(SafeKeyCount()),
            };
            // A failing licence evaluation becomes an error string, so the bundle is still
            // written.
            try
            {
                LicenseState l = LicenseManager.Evaluate(DateTime.UtcNow, false);
                info["license"] = new JObject { ["id"] = l.License?.LicenseId, ["tier"] = l.TierAt(DateTime.UtcNow).ToString(), ["expires"] = l.ValidUntilUtc, ["status"] = l.Describe(DateTime.UtcNow) };
            }
            catch (Exception e) { info["license"] = "error: " + e.Message; }
            return info;
        }

        private static object SafeKeyCount()
        {
            // Returns either an int or an error string, which is why the type is object.
            // JToken.FromObject then yields a number or a string.
            try { return ApiKeyStore.Load().Count; } catch (Exception e) { return "error: " + e.Message; }
        }

        private void Add(ZipArchive zip, string name, string text)
        {
            // Writes UTF-8 without a BOM. Disposing the writer closes the entry stream.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(Redact(text));
        }

        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}");
        /// <summary>
        /// Matches a file name without slashes, whitespace or quotes that ends in .ap plus two
        /// digits, for example "Plant.ap17".
        /// </summary>
        private static readonly Regex Project = new Regex(@"[^\\/\s""']+\.ap\d{2}\b", RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches a drive path or a UNC path, up to whitespace, a quote, a semicolon or a comma.
        /// </summary>
        private static readonly Regex WindowsPath = new Regex(@"\b[A-Za-z]:\\[^\s""';,]*|\\\\[^\s""';,]+");
        /// <summary>
        /// Needs at least two segments, so "/var/log/x" matches but "/x" does not. The lookbehind
        /// skips a slash that follows a word character, dot or colon, as in "a/b/c".
        /// </summary>
        private static readonly Regex UnixPath = new Regex(@"(?<![\w.:])/(?:[^\s""';,/]+/)+[^\s""';,/]*");

        /// <summary>
        /// The order of the passes shapes the output. For example, "C:\Users\x\Plant.ap17" first
        /// becomes "C:\Users\x\&lt;project&gt;"; then WindowsPath replaces the whole string with
        /// "&lt;path&gt;". That counts two redactions.
        /// </summary>
        private string Redact(string text)
        {
            // ArgRedactor reports no count, so Count adds the number of extra markers it
            // introduced.
            string s = Count(ArgRedactor.RedactText(text), text, ArgRedactor.Redacted);
            s = Replace(s, Email, "<email>");
            s = Replace(s, Project, "<project>");
            s = Replace(s, WindowsPath, "<path>");
            s = Replace(s, UnixPath, "<path>");
            // Names of two characters or fewer are skipped, and matching uses word boundaries and
            // ignores case. A name equal to the user name becomes <user>, and anything else
            // becomes <machine>.
            foreach (string name in new[] { Environment.UserName, Environment.MachineName }.Where(n => !string.IsNullOrEmpty(n) && n.Length > 2))
                s = Replace(s, new Regex(@"\b" + Regex.Escape(name) + @"\b", RegexOptions.IgnoreCase), name == Environment.UserName ? "<user>" : "<machine>");
            return s;
        }

        private string Replace(string s, Regex rx, string placeholder)
        {
            return rx.Replace(s, m => { _redactions++; return placeholder; });
        }

        private string Count(string after, string before, string marker)
        {
            // Adds the net increase in marker occurrences. For example, one marker before and
            // three after adds 2. Math.Max keeps the count from going down.
            _redactions += Math.Max(0, Regex.Matches(after, Regex.Escape(marker)).Count - Regex.Matches(before, Regex.Escape(marker)).Count);
            return after;
        }
    }
}
