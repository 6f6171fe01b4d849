/*
 * Loads a JSON test-suite definition and checks it, storing the header fields, scaling rules,
 * fixtures, requirements and raw test objects. It then expands those tests into concrete
 * ExpandedTest records: parameters are substituted, matrix variants are multiplied out and fixture
 * calls are inlined. Load or Parse builds the Suite through ParseInto, which folds included files
 * into the same collections. Expand must run after that, reads this state and adds further
 * problems as it goes. Content errors never throw once the JSON is read; they land in Problems, so
 * a caller checks HasErrors after both Load and Expand.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Legacy;
using ObneLio.PlantModels;

namespace ObneLio.TestSuites
{
    /// <summary>A test suite: header + test declarations + included fragments,
    /// expanded into concrete tests (parameters, matrix) that the engine runs.
    /// A syntax/semantic problem is recorded as a SuiteProblem (error or
    /// warning).</summary>
    internal sealed class Suite
    {
        /// <summary>
        /// FormatName and FormatVersion are checked only against the main file's "format" and
        /// "version"; included files are not checked.
        /// </summary>
        public const string FormatName = "obnelio-test-suite";
        public const int    FormatVersion = 1;

        // ----- header -----
        public string Mode = "cycle";              // cycle | realtime
        /// <summary>
        /// Default per-test timeout in seconds. A test's own timeout_s overrides it in Expand, and
        /// a non-numeric suite value keeps 600 and records an error.
        /// </summary>
        public double TestTimeoutS = 600;
        /// <summary>
        /// Default for ExpandedTest.StopOnFail. A suite value that is present but not a boolean
        /// resets it to true instead of recording a problem.
        /// </summary>
        public bool   StopOnFail = true;
        /// <summary>
        /// Holds the non-blank strings from suite.identity_tags in file order; blank or null
        /// entries are dropped.
        /// </summary>
        public List<string> IdentityTags = new List<string>();

        /// <summary>Suite plant trace: tag names and model:signal keys. Tests add
        /// their own via "trace".</summary>
        public List<string> Trace = new List<string>();
        /// <summary>Trace sample period in RUN ms (suite.trace_ms).</summary>
        public double TraceMs = 1000;

        /// <summary>
        /// Suite-level parameter values, the lowest layer of the substitution scope. Included files
        /// add theirs first, and the main file's same-named values then overwrite them, because
        /// ParseInto reads a file's parameters after its includes.
        /// </summary>
        public JObject Parameters = new JObject();
        /// <summary>
        /// Scaling rules in list order. Rules from included files are appended before the including
        /// file's own, and RuleFor returns the first match, so an included rule wins over a
        /// main-file rule for the same tag.
        /// </summary>
        public List<ScalingRule> Scaling = new List<ScalingRule>();
        /// <summary>
        /// Fixture names are case-sensitive. Every entry is normalised to an object holding "steps"
        /// and optionally "params", and a fixture in an including file replaces an included one
        /// with the same name.
        /// </summary>
        public Dictionary<string, JObject> Fixtures =
            new Dictionary<string, JObject>(StringComparer.Ordinal); // name -> { "params": {...}, "steps": [...] }
        /// <summary>
        /// Entries from plain-string requirement ids have a null text; object entries take "text"
        /// and fall back to "title".
        /// </summary>
        public List<KeyValuePair<string, string>> RequirementCatalog = new List<KeyValuePair<string, string>>(); // id, text
        /// <summary>
        /// Holds only the main file's tests, each kept as its raw JObject and interpreted later in
        /// Expand.
        /// </summary>
        public List<JObject> Tests = new List<JObject>();
        /// <summary>
        /// Keys are either an id wildcard pattern or "tag:" followed by a tag name. Expand checks
        /// them in list order, and the first match supplies the reason.
        /// </summary>
        public List<KeyValuePair<string, string>> SiteNotApplicable = new List<KeyValuePair<string, string>>(); // pattern (id or tag:name) -> reason

        // ----- source -----
        public JObject Raw;            // the main file's JSON
        /// <summary>
        /// For an inline suite Name falls back to "suite" instead of the file name.
        /// </summary>
        public string Path;            // null for an inline suite
        /// <summary>
        /// Every include path is resolved against this folder, including includes listed inside
        /// included files; Parse falls back to the current directory when none is given.
        /// </summary>
        public string BaseDir;
        /// <summary>
        /// For a loaded file this is the normalised file-content hash set by Load; for an inline
        /// suite it is the hash of the compact JSON serialisation.
        /// </summary>
        public string Sha256;          // suite identity hash
        /// <summary>
        /// Plain strings copied from the suite header; only Name gets a fallback value.
        /// </summary>
        public string Name, Description, Project, Plc, Cpu, ProgramVersion, Instance, RequirementsFile;
        /// <summary>
        /// Stays null when suite.cycle_time_ms is absent, null or not a number. Tests without their
        /// own cycle_time_ms inherit this value.
        /// </summary>
        public double? CycleTimeMs;

        /// <summary>
        /// Only a JSON boolean true enables this; any other type leaves it false.
        /// </summary>
        public bool AllowOutputs;   // suite.allow_outputs
        /// <summary>
        /// Collects every error and warning from parsing and expansion, in the order they are
        /// found.
        /// </summary>
        public readonly List<SuiteProblem> Problems = new List<SuiteProblem>();
        /// <summary>
        /// ExpandStep fills this whenever a "use" step resolves, and CheckFixturesUsed reads it at
        /// the end of Expand; it stays empty until Expand runs.
        /// </summary>
        private readonly HashSet<string> _usedFixtures = new HashSet<string>(StringComparer.Ordinal);

        // ---- I/O + simulation plant + faults ----
        /// <summary>suite.plant_model: a path to a obnelio-plant/1 file or the model object.</summary>
        public JToken PlantModel;

        /// <summary>suite.plant_model_seed.</summary>
        public ulong? PlantModelSeed;

        /// <summary>suite.scale_factor.</summary>
        public double? ScaleFactor;

        /// <summary>
        /// These keys select what a step does, and ExpandStep requires exactly one of them per step
        /// object. The last five are the plant kinds, which CheckSteps allows only in cycle mode.
        /// </summary>
        public static readonly string[] StepKinds = {
            "set", "expect", "wait_ms", "wait_cycles", "read", "use", "set_eng", "expect_eng",
            "model_set", "fault", "expect_range", "expect_rate", "expect_eventually" // plant (cycle mode)
        };
        /// <summary>
        /// Error and Warn only record a problem and never stop parsing, so later checks still run
        /// on partly invalid input.
        /// </summary>
        private void Error(string where, string msg) => Problems.Add(new SuiteProblem("error", where, msg));
        private void Warn(string where, string msg) => Problems.Add(new SuiteProblem("warning", where, msg));
        /// <summary>
        /// True as soon as any recorded problem has severity "error"; warnings alone keep it false.
        /// </summary>
        public bool HasErrors => Problems.Any(p => p.Severity == "error");

        /// <summary>
        /// The main file and the includes share this list of allowed top-level keys; any other key
        /// only yields a warning.
        /// </summary>
        static readonly HashSet<string> TopProps = new HashSet<string>(StringComparer.Ordinal) {
            "$schema", "format", "version", "suite", "parameters", "scaling", "fixtures",
            "requirements", "tests", "include", "not_applicable", "notes", "comment"
        };
        /// <summary>
        /// Property names Expand accepts on a test object; any other name gets a warning and is
        /// ignored.
        /// </summary>
        static readonly HashSet<string> TestProps = new HashSet<string>(StringComparer.Ordinal) {
            "id", "name", "description", "requirements", "tags", "parameters", "matrix",
            "expect_fail", "expect_fail_reason", "expect_fail_at", "not_applicable",
            "not_applicable_reason", "timeout_s", "cycle_time_ms", "stop_on_fail",
            "steps", "source", "comment", "notes", "trace", "plant_model"
        };
        /// <summary>
        /// Property names accepted on a step: the step kinds plus their options. Unknown names
        /// produce a warning only.
        /// </summary>
        static readonly HashSet<string> StepProps = new HashSet<string>(StringComparer.Ordinal) {
            "name", "set", "expect", "wait_ms", "wait_cycles", "read", "use", "with",
            "set_eng", "expect_eng", "tolerance", "within_ms", "within_cycles",
            "comment", "requirements",
            "model_set", "fault", "expect_range", "expect_rate", "expect_eventually", // plant
            "during_ms", "sample_ms", "window_ms", "since_ms"
        };

        // ------------------------------------------------------------------
        // Public entry points
        // ------------------------------------------------------------------

        public static Suite Load(string path)
        {
            // Resolves the path to its absolute form, so messages, the default Name and BaseDir
            // all use the same full path.
            string full = System.IO.Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("Suite file not found: " + full);
            // Reads the bytes once, and the same bytes feed both the JSON parse and the content
            // hash, so the hash describes exactly what was parsed.
            byte[] raw = File.ReadAllBytes(full);
            JObject main;
            // Only JSON syntax errors are turned into an ArgumentException here; ParseJson's own
            // ArgumentException for a non-object root passes through unchanged.
            try { main = ParseJson(Encoding.UTF8.GetString(raw)); }
            catch (JsonReaderException ex) { throw new ArgumentException("Suite file " + full + " is not valid JSON: " + ex.Message); }
            // BaseDir is the suite file's folder, so relative include paths resolve beside the
            // main file.
            Suite s = Parse(main, System.IO.Path.GetDirectoryName(full), full);
            // Parse leaves Sha256 unset when a path is given, so the identity comes from the file
            // content rather than from the parsed JSON.
            s.Sha256 = ContentSha256(raw);   // the version pin for provenance
            return s;
        }

        /// <summary>Parse JSON, rejecting duplicate keys (a duplicated name would
        /// silently shadow a rule or a step otherwise), keeping property order.</summary>
        internal static JObject ParseJson(string text)
        {
            // Removes any leading BOM characters so the reader starts at the first JSON token.
            text = text.TrimStart('\uFEFF'); // a UTF-8 BOM sneaking in via some editors
            // DateParseHandling.None keeps date-like text as strings instead of DateTime values,
            // so substitution sees the text exactly as written; every non-integer number is read
            // as a double.
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double })
            {
                // A duplicate key at any depth throws a JsonReaderException, and JSON comments in
                // the suite are skipped.
                var settings = new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error, CommentHandling = CommentHandling.Ignore };
                // A top-level array or scalar gives null from the as-cast and triggers the
                // ArgumentException.
                return JToken.ReadFrom(reader, settings) as JObject ?? throw new ArgumentException("A suite must be a JSON object.");
            }
        }

        /// <summary>
        /// Takes an object that has already been parsed. path only sets Path and the default Name;
        /// includes resolve against baseDir.
        /// </summary>
        public static Suite Parse(JObject raw, string baseDir, string path = null)
        {
            var s = new Suite { Raw = raw, Path = path, BaseDir = baseDir ?? Environment.CurrentDirectory };
            // With no file there are no bytes to hash, so the identity is taken from the compact
            // JSON text: key order changes it, whitespace does not.
            if (path == null) { using (SHA256 sh = SHA256.Create()) s.Sha256 = Hex(sh.ComputeHash(Encoding.UTF8.GetBytes(raw.ToString(Formatting.None)))); }
            // An empty location prefix and depth 0 mark the main file, which alone reads the
            // header and the tests.
            s.ParseInto(raw, "", includeDepth: 0);
            return s;
        }

        /// <summary>The suite identity: sha256 of the UTF-8 text, BOM stripped,
        /// CRLF normalized to LF, so the checksum does not depend on git
        /// core.autocrlf or on the editor's line endings.</summary>
        internal static string ContentSha256(byte[] bytes)
        {
            // A file saved with CRLF and a BOM and the same file saved with LF and no BOM hash to
            // the same value, because both reduce to the same LF text.
            string t = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Replace("\r\n", "\n");
            // UTF8Encoding(false) emits no BOM, so the stripped text is hashed without one being
            // added back.
            using (SHA256 sh = SHA256.Create()) return Hex(sh.ComputeHash(new UTF8Encoding(false).GetBytes(t)));
        }

        /// <summary>
        /// BitConverter yields "AB-CD-..."; removing the dashes and lowercasing gives 64 lowercase
        /// hex digits for a SHA-256 digest.
        /// </summary>
        internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

        /// <summary>
        /// Reads one file into this Suite. Included files reuse this method with where set to
        /// "file: ", so their problems name their source. They add to the same collections instead
        /// of replacing them; only same-named parameters and fixtures overwrite earlier entries.
        /// </summary>
        private void ParseInto(JObject raw, string where, int includeDepth)
        {
            bool root = includeDepth == 0;
            // Unknown keys are checked in every file, includes as well.
            foreach (JProperty p in raw.Properties())
                if (!TopProps.Contains(p.Name)) Warn(where + p.Name, "unknown top-level property (ignored)");

            // Only the main file's header, format and version are read; a "suite" block in an
            // included file is ignored.
            if (root)
            {
                string format = (string)raw["format"];
                if (format == null) Warn("format", "missing; expected \"" + FormatName + "\"");
                else if (!ObneLio.Legacy.LegacyNames.FormatMatches(format, FormatName)) Error("format", "is '" + format + "', expected \"" + FormatName + "\"");
                // The version must be an integer from 1 to FormatVersion. A missing version only
                // warns. A float such as 1.0 is an error because its token type is Float.
                JToken ver = raw["version"];
                if (ver == null) Warn("version", "missing; assuming " + FormatVersion);
                else if (ver.Type != JTokenType.Integer || (int)ver > FormatVersion || (int)ver < 1)
                    Error("version", "unsupported version " + ver + " (this ObneLio reads version " + FormatVersion + ")");

                // A "suite" value that is not an object is an error and leaves every header
                // default in place.
                var suite = raw["suite"] as JObject;
                if (raw["suite"] != null && suite == null) Error("suite", "must be an object");
                if (suite != null)
                {
                    Name = (string)suite["name"];
                    Description = (string)suite["description"];
                    Project = (string)suite["project"];
                    Plc = (string)suite["plc"];
                    Cpu = (string)suite["cpu"];
                    ProgramVersion = (string)suite["program_version"];
                    Instance = (string)suite["plcsim_instance"];
                    RequirementsFile = (string)suite["requirements_file"];
                    // A missing mode means cycle. Case and surrounding spaces are ignored, so "
                    // RealTime " is accepted as realtime.
                    Mode = ((string)suite["mode"] ?? "cycle").Trim().ToLowerInvariant();
                    if (Mode != "cycle" && Mode != "realtime") Error("suite.mode", "must be cycle or realtime");
                    // An explicit null counts as absent and leaves CycleTimeMs null.
                    if (suite["cycle_time_ms"] != null && suite["cycle_time_ms"].Type != JTokenType.Null)
                    {
                        if (suite["cycle_time_ms"].Type == JTokenType.Integer || suite["cycle_time_ms"].Type == JTokenType.Float) CycleTimeMs = (double)suite["cycle_time_ms"];
                        else Error("suite.cycle_time_ms", "must be a number");
                        // If the token was not a number, CycleTimeMs is still null, both
                        // comparisons are false and only the "must be a number" error is recorded.
                        // Otherwise 0 or 20000 give the range error and 10000 passes.
                        if (CycleTimeMs <= 0 || CycleTimeMs > 10000) Error("suite.cycle_time_ms", "must be between 0 and 10000 ms");
                    }
                    if (suite["test_timeout_s"] != null) TestTimeoutS = NumberOr(suite["test_timeout_s"], "suite.test_timeout_s", 600);
                    if (suite["stop_on_fail"] != null) StopOnFail = suite["stop_on_fail"].Type == JTokenType.Boolean ? (bool)suite["stop_on_fail"] : true;
                    if (suite["allow_outputs"] != null) AllowOutputs = suite["allow_outputs"].Type == JTokenType.Boolean && (bool)suite["allow_outputs"];
                    var ids = suite["identity_tags"] as JArray;
                    if (ids != null) IdentityTags = ids.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
                    // Plant settings are parsed after cycle_time_ms, so the scale_factor warning
                    // in ParsePlantMeta can compare against the cycle time.
                    ParsePlantMeta(suite);
                }
                // Name falls back to the file name without extension, so a suite at pumps.json is
                // named "pumps".
                if (string.IsNullOrWhiteSpace(Name)) Name = Path != null ? System.IO.Path.GetFileNameWithoutExtension(Path) : "suite";
            }

            // Includes are processed before this file's own sections, so their scaling rules come
            // earlier in Scaling, while this file's parameters and fixtures override theirs.
            var inc = raw["include"] as JArray;
            if (inc != null)
            {
                foreach (JToken t in inc)
                {
                    string rel = (string)t; string loc = where + "include[" + rel + "]";
                    // The main file is depth 0 and includes are read up to depth 5; an include
                    // listed inside a depth-5 file is refused.
                    if (includeDepth >= 5) { Error(loc, "includes nested deeper than 5 levels"); continue; }
                    // Paths resolve against BaseDir, the main suite's folder, not the folder of
                    // the file that lists the include. A null entry resolves to BaseDir itself,
                    // which is a directory and so fails the existence check.
                    string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(BaseDir, rel ?? ""));
                    if (!File.Exists(full)) { Error(loc, "file not found: " + full); continue; }
                    // Any exception while reading or parsing an include, duplicate keys included,
                    // becomes one error at the include location, and the remaining includes still
                    // load.
                    try { ParseInto(ParseJson(File.ReadAllText(full)), rel + ": ", includeDepth + 1); }
                    catch (Exception ex) { Error(loc, ex.Message); }
                }
            }
            else if (raw["include"] != null) Error(where + "include", "must be an array of file paths");

            var parms = raw["parameters"] as JObject;
            // Values are deep-cloned so that later expansion never shares tokens with the raw
            // file.
            if (parms != null) foreach (JProperty p in parms.Properties()) Parameters[p.Name] = p.Value.DeepClone();
            else if (raw["parameters"] != null) Error(where + "parameters", "must be an object {name: value}");

            var scaling = raw["scaling"] as JArray;
            // ParseScaling checks and converts each entry. Invalid entries are reported and
            // skipped, and the remaining rules keep their relative order.
            if (scaling != null) for (int i = 0; i < scaling.Count; i++) ParseScaling(scaling[i] as JObject, where + "scaling[" + i + "]");
            else if (raw["scaling"] != null) Error(where + "scaling", "must be an array");

            var fx = raw["fixtures"] as JObject;
            if (fx != null)
                foreach (JProperty p in fx.Properties())
                {
                    string loc = where + "fixtures." + p.Name;
                    // The short form, a bare array of steps, is wrapped so every stored fixture
                    // has the {"steps": ...} shape that ExpandStep reads.
                    if (p.Value is JArray arr) Fixtures[p.Name] = new JObject { ["steps"] = arr };
                    else if (p.Value is JObject obj && obj["steps"] is JArray) Fixtures[p.Name] = obj;
                    else Error(loc, "a fixture must be an array of steps or {\"params\": {...}, \"steps\": [...]}");
                }
            else if (raw["fixtures"] != null) Error(where + "fixtures", "must be an object {name: fixture}");

            var reqs = raw["requirements"] as JArray;
            if (reqs != null)
                foreach (JToken t in reqs)
                {
                    // A bare string is a requirement id without text.
                    if (t.Type == JTokenType.String) RequirementCatalog.Add(new KeyValuePair<string, string>((string)t, null));
                    else if (t is JObject o && (string)o["id"] != null) RequirementCatalog.Add(new KeyValuePair<string, string>((string)o["id"], (string)o["text"] ?? (string)o["title"]));
                    else Error(where + "requirements", "entries must be strings or {\"id\": ..., \"text\": ...}");
                }
            else if (raw["requirements"] != null) Error(where + "requirements", "must be an array");

            var na = raw["not_applicable"] as JArray;
            if (na != null)
                foreach (JObject o in na.OfType<JObject>())
                {
                    string reason = (string)o["reason"] ?? "not applicable on this site";
                    // "tests" takes precedence when an entry has both "tests" and "tag".
                    // Non-object entries in the array are skipped without a problem.
                    if ((string)o["tests"] != null) SiteNotApplicable.Add(new KeyValuePair<string, string>((string)o["tests"], reason));
                    else if ((string)o["tag"] != null) SiteNotApplicable.Add(new KeyValuePair<string, string>("tag:" + (string)o["tag"], reason));
                    else Error(where + "not_applicable", "entries need \"tests\" (id pattern) or \"tag\" and a \"reason\"");
                }
            else if (raw["not_applicable"] != null) Error(where + "not_applicable", "must be an array of {tests|tag, reason}");

            var tests = raw["tests"] as JArray;
            if (tests != null)
            {
                // A non-empty tests array in an include only produces a warning and is skipped
                // entirely.
                if (!root && tests.Count > 0) Warn(where + "tests", "tests in included files are ignored (only fixtures, scaling, parameters, requirements are included)");
                else foreach (JToken t in tests) { if (t is JObject o) Tests.Add(o); else Error("tests", "every test must be an object"); }
            }
            else if (root) Error("tests", "missing (array of tests)");
        }

        /// <summary>
        /// Accepts only integer or float tokens. A string such as "30" records an error and returns
        /// the caller's default.
        /// </summary>
        private double NumberOr(JToken v, string where, double dflt) { if (v.Type == JTokenType.Integer || v.Type == JTokenType.Float) return (double)v; Error(where, "must be a number"); return dflt; }

        /// <summary>
        /// Turns one scaling entry into a ScalingRule whose Factor and Offset satisfy raw = eng *
        /// Factor + Offset. With raw 200..1000 and eng 0..100, Factor is (1000-200)/(100-0) = 8 and
        /// Offset is 200 - 0*8 = 200, so eng 50 lies at raw 600. Any failure records an error and
        /// adds no rule.
        /// </summary>
        private void ParseScaling(JObject o, string where)
        {
            if (o == null) { Error(where, "must be an object"); return; }
            // The pattern may be given under match, tag or pattern, tried in that order.
            string pattern = (string)o["match"] ?? (string)o["tag"] ?? (string)o["pattern"];
            if (string.IsNullOrWhiteSpace(pattern)) { Error(where, "needs \"match\" (tag name or wildcard pattern)"); return; }
            var r = new ScalingRule { Pattern = pattern, Rx = ScalingRule.Wildcard(pattern), Unit = (string)o["unit"], Description = (string)o["description"] };
            // Round is set only from a real boolean; otherwise it keeps ScalingRule's default.
            if (o["round"] != null && o["round"].Type == JTokenType.Boolean) r.Round = (bool)o["round"];
            bool Has(string k) => o[k] != null && (o[k].Type == JTokenType.Integer || o[k].Type == JTokenType.Float);
            // The four-bound form wins when all four numbers are present, even if factor is given
            // too.
            if (Has("raw_min") && Has("raw_max") && Has("eng_min") && Has("eng_max"))
            {
                double rmin = (double)o["raw_min"], rmax = (double)o["raw_max"], emin = (double)o["eng_min"], emax = (double)o["eng_max"];
                // Equal engineering bounds would make the factor a division by zero.
                if (emax == emin) { Error(where, "eng_min and eng_max must differ"); return; }
                r.Factor = (rmax - rmin) / (emax - emin);
                r.Offset = rmin - emin * r.Factor;
            }
            else if (Has("factor"))
            {
                r.Factor = (double)o["factor"];
                r.Offset = Has("offset") ? (double)o["offset"] : 0.0;
            }
            else { Error(where, "needs factor (+ offset) or raw_min/raw_max/eng_min/eng_max"); return; }
            // This also catches raw_min equal to raw_max, which makes the computed factor 0.
            if (r.Factor == 0) { Error(where, "factor must not be 0"); return; }
            Scaling.Add(r);
        }

        /// <summary>First matching rule (suite order; a site override = earlier rule).</summary>
        public ScalingRule RuleFor(string tag)
        {
            // Rules are tried in list order, and the first match wins.
            return Scaling.FirstOrDefault(r => r.Matches(tag));
        }

        // ------------------------------------------------------------------
        // Expansion: parameters (incl. matrix) -> concrete ExpandedTests
        // ------------------------------------------------------------------

        public List<ExpandedTest> Expand()
        {
            // Builds one ExpandedTest per test and matrix combination, in test order and then
            // combination order. Each call reads Tests again and appends new problems, and
            // _usedFixtures keeps growing across calls.
            var result = new List<ExpandedTest>();
            // Expanded ids must be unique ignoring case, so "Pump1" and "pump1" collide.
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int ti = 0; ti < Tests.Count; ti++)
            {
                JObject t = Tests[ti];
                // The name serves as the id when id is missing.
                string baseId = (string)t["id"] ?? (string)t["name"];
                string tloc = "tests[" + ti + "]" + (baseId != null ? " (" + baseId + ")" : "");
                // A missing id is an error, but expansion continues with a positional id: the
                // third test becomes "test3".
                if (string.IsNullOrWhiteSpace(baseId)) { Error(tloc, "needs an id"); baseId = "test" + (ti + 1); }
                foreach (JProperty p in t.Properties())
                    if (!TestProps.Contains(p.Name)) Warn(tloc + "." + p.Name, "unknown test property (ignored)");
                var steps = t["steps"] as JArray;
                // The empty replacement lets the test still expand; CheckSteps then reports that
                // it has no executable steps.
                if (steps == null || steps.Count == 0) { Error(tloc + ".steps", "needs a non-empty array of steps"); steps = new JArray(); }

                // A test without a matrix yields one empty combination, so the loop body runs
                // exactly once.
                foreach (List<KeyValuePair<string, JToken>> combo in MatrixCombos(t["matrix"], tloc))
                {
                    // scope: suite params < test params < matrix values
                    var scope = (JObject)Parameters.DeepClone();
                    var tp = t["parameters"] as JObject;
                    if (tp != null) foreach (JProperty p in tp.Properties()) scope[p.Name] = p.Value.DeepClone();
                    else if (t["parameters"] != null) Error(tloc + ".parameters", "must be an object");
                    foreach (var kv in combo) scope[kv.Key] = kv.Value.DeepClone();

                    // A base id "pump" with matrix speed [50] and mode ["auto"] gives
                    // "pump[speed=50,mode=auto]"; string values appear without quotes.
                    string vtag = combo.Count == 0 ? baseId : baseId + "[" + string.Join(",", combo.Select(kv => kv.Key + "=" + Plain(kv.Value))) + "]";
                    string vloc = combo.Count == 0 ? tloc : tloc + "[" + string.Join(",", combo.Select(kv => kv.Key + "=" + Plain(kv.Value))) + "]";
                    // A duplicate is reported, but the test is still added.
                    if (!ids.Add(vtag)) Error(vloc, "duplicate test id '" + vtag + "'");

                    var et = new ExpandedTest { Id = vtag, BaseId = baseId };
                    // Name and description are substituted as text, so their placeholders take
                    // this combination's values.
                    et.Name = SubstString((string)t["name"] ?? baseId, scope, vloc + ".name");
                    et.Description = SubstString((string)t["description"], scope, vloc + ".description");
                    et.Matrix = combo.Count == 0 ? null : combo.ToDictionary(kv => kv.Key, kv => kv.Value);
                    // A non-numeric timeout records an error and falls back to the suite timeout.
                    et.TimeoutS = t["timeout_s"] != null ? NumberOr(t["timeout_s"], vloc + ".timeout_s", TestTimeoutS) : TestTimeoutS;
                    // An explicit null inherits the suite cycle time. A non-number records an
                    // error and yields the suite value, or 0 when the suite has none.
                    et.CycleTimeMs = t["cycle_time_ms"] != null && t["cycle_time_ms"].Type != JTokenType.Null ? NumberOr(t["cycle_time_ms"], vloc + ".cycle_time_ms", CycleTimeMs ?? 0) : CycleTimeMs;
                    // Only a boolean overrides the suite default.
                    et.StopOnFail = t["stop_on_fail"]?.Type == JTokenType.Boolean ? (bool)t["stop_on_fail"] : StopOnFail;
                    var reqs = t["requirements"] as JArray;
                    // Requirement ids are substituted, blank ones dropped and duplicates removed
                    // using exact-case comparison.
                    if (reqs != null) et.Requirements = reqs.Select(r => SubstString((string)r, scope, vloc + ".requirements")).Where(r => !string.IsNullOrWhiteSpace(r)).Distinct().ToList();
                    else if (t["requirements"] != null) Error(vloc + ".requirements", "must be an array of requirement ids");
                    var tags = t["tags"] as JArray;
                    if (tags != null) et.Tags = tags.Select(x => (string)x).Where(x => x != null).ToList();
                    JToken ef = t["expect_fail"];
                    // expect_fail takes true/false, a reason string or {reason, at|step}; a string
                    // or an object also sets ExpectFail to true.
                    if (ef != null && ef.Type != JTokenType.Null)
                    {
                        if (ef.Type == JTokenType.Boolean) et.ExpectFail = (bool)ef;
                        else if (ef.Type == JTokenType.String) { et.ExpectFail = true; et.ExpectFailReason = (string)ef; }
                        else if (ef is JObject eo) { et.ExpectFail = true; et.ExpectFailReason = (string)eo["reason"]; et.ExpectFailAt = (string)eo["at"] ?? (string)eo["step"]; }
                        else Error(vloc + ".expect_fail", "must be true/false, a reason string or {reason, at}");
                    }
                    // The separate expect_fail_reason and expect_fail_at only fill in what
                    // expect_fail did not set.
                    et.ExpectFailReason = et.ExpectFailReason ?? (string)t["expect_fail_reason"];
                    et.ExpectFailAt = et.ExpectFailAt ?? (string)t["expect_fail_at"];
                    // Giving only a reason or an "at" marker implies expect_fail, unless
                    // expect_fail was written out explicitly, even as false or null.
                    if (!et.ExpectFail && (et.ExpectFailReason != null || et.ExpectFailAt != null) && ef == null) et.ExpectFail = true;
                    if (et.ExpectFail && string.IsNullOrWhiteSpace(et.ExpectFailReason)) Warn(vloc + ".expect_fail", "no reason given (expect_fail_reason)");
                    JToken na = t["not_applicable"];
                    if (na != null && na.Type != JTokenType.Null)
                    {
                        // true uses not_applicable_reason or a generic text, and false leaves the
                        // test applicable. Any other type is cast to a string and used as the
                        // reason.
                        if (na.Type == JTokenType.Boolean) { if ((bool)na) et.NotApplicable = (string)t["not_applicable_reason"] ?? "not applicable"; }
                        else et.NotApplicable = (string)na;
                    }
                    // Site-level entries apply only when the test itself set no not-applicable
                    // reason, and the first match wins. A "tag:" entry compares the test's tags
                    // ignoring case. Any other entry is a wildcard tested against both the
                    // expanded id and the base id, so one pattern can select all matrix variants
                    // through the base id.
                    if (et.NotApplicable == null)
                        foreach (var kv in SiteNotApplicable)
                            if (kv.Key.StartsWith("tag:", StringComparison.OrdinalIgnoreCase)
                                ? et.Tags.Any(x => string.Equals(x, kv.Key.Substring(4), StringComparison.OrdinalIgnoreCase))
                                : ScalingRule.Wildcard(kv.Key).IsMatch(et.Id) || ScalingRule.Wildcard(kv.Key).IsMatch(et.BaseId))
                            { et.NotApplicable = kv.Value; break; }
                    // plant model for this test
                    if (t["plant_model"] != null && t["plant_model"].Type == JTokenType.Boolean) et.UseModel = (bool)t["plant_model"];
                    else if (t["plant_model"] != null) Error(vloc + ".plant_model", "must be false (no model for this test) or true");
                    // Without a suite plant model no test can use one, whatever the test itself
                    // says.
                    if (PlantModel == null) et.UseModel = false;

                    // trace: suite trace + this test's trace (substituted, deduped)
                    foreach (string x in Trace.Where(x => et.UseModel || !x.StartsWith("model:", StringComparison.OrdinalIgnoreCase)).Select(x => SubstString(x, scope, vloc + ".trace (suite)")))
                        if (!string.IsNullOrWhiteSpace(x) && !et.Trace.Contains(x, StringComparer.OrdinalIgnoreCase)) et.Trace.Add(x);
                    var tt = t["trace"] as JArray;
                    if (tt != null)
                    {
                        foreach (string x in tt.Select(x => SubstString((string)x, scope, vloc + ".trace")).Where(x => !string.IsNullOrWhiteSpace(x)))
                            if (!et.Trace.Contains(x, StringComparer.OrdinalIgnoreCase)) et.Trace.Add(x);
                    }
                    else if (t["trace"] != null) Error(vloc + ".trace", "must be an array of tag names / model:signals");

                    // Each expansion gets a fresh stack; ExpandStep pushes and pops fixture names
                    // on it to detect recursion.
                    var fixtureStack = new List<string>();
                    for (int si = 0; si < steps.Count; si++) ExpandStep(steps[si], scope, vloc + ".steps[" + si + "]", "test", et.Steps, fixtureStack);
                    // Runs on the fully expanded steps, so the checks also see steps that came
                    // from fixtures.
                    CheckSteps(et, vloc);
                    result.Add(et);
                }
            }
            // Runs once after all tests, so a fixture used by any test is not reported.
            CheckFixturesUsed();
            return result;
        }

        /// <summary>
        /// A fixture counts as used only if some "use" step resolved to it during Expand; a fixture
        /// referenced only from another unused fixture is reported as well.
        /// </summary>
        private void CheckFixturesUsed()
        {
            foreach (string name in Fixtures.Keys)
                if (!_usedFixtures.Contains(name)) Warn("fixtures." + name, "fixture is never used");
        }

        private void CheckSteps(ExpandedTest t, string where)
        {
            string mode = Mode;
            if (t.Steps.Count == 0) Error(where, "has no executable steps");
            // ExpectFailAt is matched as a case-insensitive substring of step names. After fixture
            // expansion those names carry the call prefix, so "open" matches "prep: open valve".
            if (t.ExpectFailAt != null && !t.Steps.Any(s => s.Name != null && s.Name.IndexOf(t.ExpectFailAt, StringComparison.OrdinalIgnoreCase) >= 0))
                Error(where + ".expect_fail.at", "no step name contains '" + t.ExpectFailAt + "'");
            // These two checks fire only outside cycle mode, that is in realtime.
            if (mode != "cycle" && t.Steps.Any(s => s.Kind == "wait_cycles" || s.Step["within_cycles"] != null)) Error(where, "wait_cycles / within_cycles need suite.mode = cycle");
            if (mode != "cycle" && (t.Trace.Count > 0 || t.Steps.Any(s => PlantKinds.Contains(s.Kind)))) Error(where, "trace and the plant / trajectory steps need suite.mode = cycle");
            for (int i = 0; i < t.Steps.Count; i++)
            {
                ExpandedStep s = t.Steps[i];
                // model_set and fault need the plant model in this test; the message adds a hint
                // when the suite has a model but this test opted out.
                if (s.Kind == "model_set" || s.Kind == "fault")
                {
                    if (!t.UseModel) Error(where + ".steps[" + i + "]", s.Kind + " needs the suite plant_model" + (PlantModel != null ? " (this test has plant_model: false)" : ""));
                }
                // model: keys inside trajectory checks also need the model.
                foreach (string sig in StepSignals(s.Step))
                    if (sig.StartsWith("model:", StringComparison.OrdinalIgnoreCase) && !t.UseModel)
                        Error(where + ".steps[" + i + "]", "'" + sig + "' is a model signal but the test runs without plant model");
            }
            foreach (string sig in t.Trace)
                if (sig.StartsWith("model:", StringComparison.OrdinalIgnoreCase) && !t.UseModel) Error(where + ".trace", "'" + sig + "' is a model signal but the test runs without plant model");
        }

        /// <summary>Keys of every expect_range/expect_rate/expect_eventually in one step.</summary>
        internal static IEnumerable<string> StepSignals(JObject st)
        {
            // Only these three step kinds carry signal keys; a step without any of them yields
            // nothing.
            foreach (string kind in new[] { "expect_range", "expect_rate", "expect_eventually" })
                if (st[kind] is JObject o) foreach (JProperty p in o.Properties()) yield return p.Name;
        }

        private void ParsePlantMeta(JObject meta)
        {
            JToken pm = meta["plant_model"];
            if (pm != null && pm.Type != JTokenType.Null)
            {
                // A string path or an inline object is stored exactly as given; this method does
                // not check or load it.
                if (pm.Type == JTokenType.String || pm is JObject) PlantModel = pm;
                else Error("suite.plant_model", "must be a path to a obnelio-plant/1 file or the model object");
            }
            // A negative seed is made positive, so -7 becomes 7; a non-integer seed is ignored
            // without a problem.
            if (meta["plant_model_seed"] != null && meta["plant_model_seed"].Type == JTokenType.Integer) PlantModelSeed = (ulong)Math.Abs((long)meta["plant_model_seed"]);

            var tr = meta["trace"] as JArray;
            // Trace entries are trimmed, blanks dropped and duplicates removed ignoring case,
            // keeping the first spelling.
            if (tr != null) Trace = tr.Select(x => ((string)x ?? "").Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            else if (meta["trace"] != null) Error("suite.trace", "must be an array of tag names / model:signals");

            if (meta["scale_factor"] != null && meta["scale_factor"].Type != JTokenType.Null)
            {
                double sf; if (SuiteRunner.TryNumber(meta["scale_factor"], out sf) && sf > 0 && sf <= 1000) ScaleFactor = sf; else Error("suite.scale_factor", "must be a number in (0, 1000]");
                // The threshold is cycle_time_ms / 2.5, or 0.4 when no cycle time is set; with
                // cycle_time_ms 10, any scale above 4 warns.
                if (ScaleFactor.HasValue && ScaleFactor > (CycleTimeMs ?? 1) / 2.5) Warn("suite.scale_factor", "above cycle_time_ms / 2.5: cycles get stretched; scale 100 put a 1214C into STOP (docs/plcsim-speed.md)");
            }

            if (meta["trace_ms"] != null)
            {
                double tm;
                // Durations are read through SuiteDuration.TryMs; zero or negative values are
                // rejected.
                if (SuiteDuration.TryMs(meta["trace_ms"], out tm) && tm > 0) TraceMs = tm;
                else Error("suite.trace_ms", "must be a positive duration");
            }
        }

        /// <summary>One plant step. Durations are stored in RUN ms.</summary>
        private bool ExpandPlantStep(string kind, JObject s, JObject step, string where)
        {
            // Local helper that copies an optional duration option into the output step in ms.
            // Null counts as absent. A negative or unreadable value records an error and is not
            // copied.
            void Dur(string key)
            {
                if (s[key] == null || s[key].Type == JTokenType.Null) return;
                double d; if (SuiteDuration.TryMs(s[key], out d) && d >= 0) step[key] = d;
                else Error(where + "." + key, "'" + s[key] + "' is not a duration");
            }
            switch (kind)
            {
                case "model_set":
                    var ms = s["model_set"] as JObject;
                    // A missing or empty object fails the step, and ExpandStep then drops it.
                    if (ms == null || !ms.Properties().Any()) { Error(where + ".model_set", "needs {\"block.param\": number}"); return false; }
                    foreach (JProperty p in ms.Properties())
                    {
                        // The key needs a dot after at least one character: "pump.gain" passes,
                        // while "gain" and ".gain" do not. Errors on single entries still keep the
                        // step.
                        if (p.Name.LastIndexOf('.') <= 0) Error(where + ".model_set." + p.Name, "must be block.parameter");
                        double d; if (!SuiteRunner.TryNumber(p.Value, out d)) Error(where + ".model_set." + p.Name, "must be a number");
                    }
                    step["model_set"] = ms; return true;
                case "fault":
                    // A single fault object is checked like a one-element array, while the stored
                    // value keeps its original shape.
                    List<JToken> forces = s["fault"] is JArray arr ? arr.ToList() : new List<JToken> { s["fault"] };
                    foreach (JToken f in forces)
                        if (!(f is JObject fo) || (fo["block"] == null && fo["signal"] == null && fo["clear_all"] == null)) { Error(where + ".fault", "needs {block, type} | {signal, force | release} | {clear_all: true} (or an array of them)"); }
                    step["fault"] = s["fault"]; return true;
                default: // expect_range | expect_rate | expect_eventually
                    var cond = s[kind] as JObject;
                    if (cond == null || !cond.Properties().Any()) { Error(where + "." + kind, "needs {tag: condition}"); return false; }
                    var checks = new JObject();
                    foreach (JProperty p in cond.Properties())
                    {
                        // Quotes and surrounding spaces are removed from the signal name, the same
                        // cleanup MergeMap applies to tag keys.
                        string name = p.Name.Replace("\"", "").Trim();
                        try
                        {
                            if (kind == "expect_rate")
                            {
                                // A rate check needs only one of the three bounds.
                                if (!(p.Value is JObject ro) || (ro["max_per_hour"] == null && ro["min_per_hour"] == null && ro["max_abs_per_hour"] == null))
                                    Error(where + "." + kind + "." + name, "needs {max_per_hour | min_per_hour | max_abs_per_hour}");
                            }
                            else ValueCondition.Parse(p.Value, 0, name);
                        }
                        catch (PlantModelException ex) { Error(where + "." + kind + "." + name, ex.Message); }
                        // The condition is stored even when it failed checking; the recorded error
                        // alone marks the suite as faulty.
                        checks[name] = p.Value;
                    }
                    step[kind] = checks;
                    // All five duration options are copied for every trajectory kind, whether or
                    // not that kind uses them.
                    Dur("during_ms"); Dur("within_ms"); Dur("sample_ms"); Dur("window_ms"); Dur("since_ms");
                    double tol;
                    // Only a numeric tolerance is copied.
                    if (s["tolerance"] != null && SuiteRunner.TryNumber(s["tolerance"], out tol)) step["tolerance"] = tol;
                    if (kind == "expect_eventually" && step["within_ms"] == null) Error(where, "expect_eventually needs within_ms");
                    // Without during_ms, expect_range and expect_rate can check model signals
                    // only, and every PLC tag in the step gets its own error.
                    if (kind != "expect_eventually" && step["during_ms"] == null)
                        foreach (string name in checks.Properties().Select(p => p.Name).Where(n => !n.StartsWith("model:", StringComparison.OrdinalIgnoreCase)))
                            Error(where + "." + kind + "." + name, "without during_ms only model signals (model:..., checked over the recorded model trajectory) can be checked; '" + name + "' is a PLC tag");
                    return true;
            }
        }

        /// <summary>
        /// Strings are inserted without quotes, and other values use compact JSON: 2.5 becomes 2.5,
        /// true becomes true, [1,2] becomes [1,2].
        /// </summary>
        private static string Plain(JToken v) { return v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None); }

        /// <summary>
        /// Builds the cartesian product of all matrix properties in property order. {"a": [1, 2],
        /// "b": ["x", "y"]} gives a=1,b=x; a=1,b=y; a=2,b=x; a=2,b=y. An invalid property is
        /// reported and left out of the product.
        /// </summary>
        private List<List<KeyValuePair<string, JToken>>> MatrixCombos(JToken matrix, string where)
        {
            // The product starts with one empty combination, so a missing or invalid matrix still
            // gives one test.
            var result = new List<List<KeyValuePair<string, JToken>>> { new List<KeyValuePair<string, JToken>>() };
            if (matrix == null || matrix.Type == JTokenType.Null) return result;
            var obj = matrix as JObject;
            if (obj == null) { Error(where + ".matrix", "must be an object {param: [values]}"); return result; }
            foreach (JProperty p in obj.Properties())
            {
                var values = p.Value as JArray;
                if (values == null && p.Value is JObject vo && vo["from"] != null && vo["to"] != null)
                {
                    values = new JArray();
                    // In the range form, {"from": 1, "to": 7, "step": 3} gives 1, 4, 7, and step
                    // defaults to 1.
                    int from = (int)vo["from"], to = (int)vo["to"], step = (int?)vo["step"] ?? 1;
                    // The check (to - from) / step > 1000 allows at most 1001 values, as with 0 to
                    // 1000 in steps of 1.
                    if (step <= 0 || to < from || (to - from) / step > 1000) { Error(where + ".matrix." + p.Name, "invalid range"); continue; }
                    for (int v = from; v <= to; v += step) values.Add(v);
                }
                if (values == null) { Error(where + ".matrix." + p.Name, "must be an array of values or {from, to, step}"); continue; }
                if (values.Count == 0) { Error(where + ".matrix." + p.Name, "has no values"); continue; }
                var next = new List<List<KeyValuePair<string, JToken>>>();
                foreach (List<KeyValuePair<string, JToken>> c in result)
                    foreach (JToken v in values) next.Add(new List<KeyValuePair<string, JToken>>(c) { new KeyValuePair<string, JToken>(p.Name, v) });
                result = next;
            }
            // More than 10000 combinations keep only the first one, so the test still expands
            // once.
            if (result.Count > 10000) { Error(where + ".matrix", "more than 10000 combinations"); return result.Take(1).ToList(); }
            return result;
        }

        // ------------------------------------------------------------------
        // Parameter substitution
        // ------------------------------------------------------------------

        private static readonly Regex Placeholder = new Regex(@"\{\{\s*([A-Za-z_][A-Za-z0-9_]*)\s*\}\}");

        /// <summary>
        /// Replaces each {{name}} with the scope value as plain text. An unknown name records an
        /// error and leaves the placeholder text unchanged.
        /// </summary>
        internal string SubstString(string s, JObject scope, string where)
        {
            if (s == null) return null;
            return Placeholder.Replace(s, m =>
            {
                JToken v = scope[m.Groups[1].Value];
                if (v == null) { Error(where, "unknown parameter {{" + m.Groups[1].Value + "}}"); return m.Value; }
                return Plain(v);
            });
        }

        /// <summary>Recursive substitution: a JSON string that is exactly one
        /// placeholder takes the parameter's own JSON type (so a number stays a
        /// number), placeholders inside longer text become text, and object keys
        /// are substituted too.</summary>
        internal JToken Subst(JToken t, JObject scope, string where)
        {
            if (t is JObject o)
            {
                var r = new JObject();
                foreach (JProperty p in o.Properties())
                {
                    // If two keys become the same after substitution, the later one wins.
                    string key = SubstString(p.Name, scope, where);
                    r[key] = Subst(p.Value, scope, where);
                }
                return r;
            }
            if (t is JArray arr) return new JArray(arr.Select(x => Subst(x, scope, where)));
            if (t is JValue v && v.Type == JTokenType.String)
            {
                string s = (string)v;
                Match m = Placeholder.Match(s);
                // "{{speed}}" with speed 50 becomes the number 50, while "{{speed}} rpm" becomes
                // the string "50 rpm".
                if (m.Success && m.Index == 0 && m.Length == s.Length)
                {
                    JToken p = scope[m.Groups[1].Value];
                    if (p == null) { Error(where, "unknown parameter {{" + m.Groups[1].Value + "}}"); return t.DeepClone(); }
                    return p.DeepClone();
                }
                return new JValue(SubstString(s, scope, where));
            }
            // Non-string values are cloned, so the result never shares tokens with the source.
            return t.DeepClone();
        }

        // ------------------------------------------------------------------
        // Step compilation (fixtures are expanded at the use site)
        // ------------------------------------------------------------------

        public static readonly string[] PlantKinds = { "model_set", "fault", "expect_range", "expect_rate", "expect_eventually" };

        /// <summary>
        /// Compiles one raw step into zero or more ExpandedSteps appended to into. A "use" step
        /// inlines its fixture's steps recursively with their own scope. Any other kind is
        /// substituted and normalised into a new step object. After a blocking error nothing is
        /// appended, so the broken step vanishes from the test but stays recorded in Problems.
        /// </summary>
        private void ExpandStep(JToken raw, JObject scope, string where, string origin, List<ExpandedStep> into, List<string> stack)
        {
            var s0 = raw as JObject;
            if (s0 == null) { Error(where, "a step must be an object"); return; }
            List<string> kinds = StepKinds.Where(k => s0[k] != null).ToList();
            // Zero kind keys and several kind keys are both rejected, such as a step with both set
            // and expect.
            if (kinds.Count != 1) { Error(where, "must have exactly one of " + string.Join(", ", StepKinds) + (kinds.Count > 1 ? " (has " + string.Join(", ", kinds) + ")" : "")); return; }
            foreach (JProperty p in s0.Properties())
                if (!StepProps.Contains(p.Name)) Warn(where + "." + p.Name, "unknown step property (ignored)");

            string kind = kinds[0];
            if (kind == "use")
            {
                // The fixture name may itself contain placeholders.
                string fname = SubstString((string)s0["use"], scope, where + ".use");
                JObject fx;
                if (fname == null || !Fixtures.TryGetValue(fname, out fx)) { Error(where + ".use", "unknown fixture '" + (string)s0["use"] + "'"); return; }
                // stack holds the chain of fixtures currently being expanded, so meeting a name
                // again means a cycle such as A uses B uses A.
                if (stack.Contains(fname)) { Error(where + ".use", "fixture recursion: " + string.Join(" -> ", stack) + " -> " + fname); return; }
                if (stack.Count >= 10) { Error(where + ".use", "fixtures nested deeper than 10 levels"); return; }
                _usedFixtures.Add(fname);
                // Builds the fixture scope in layers: declared params as defaults, then the
                // caller's whole scope, then the "with" values, each layer overriding the one
                // before. "with" values are substituted in the caller's scope, so {"with": {"v":
                // "{{speed}}"}} passes the caller's speed as a number.
                var fscope = new JObject();
                var declared = fx["params"] as JObject;
                if (declared != null) foreach (JProperty p in declared.Properties()) fscope[p.Name] = p.Value.DeepClone();
                foreach (JProperty p in scope.Properties()) fscope[p.Name] = p.Value.DeepClone();
                var args = s0["with"] as JObject;
                if (args != null) foreach (JProperty p in args.Properties()) fscope[p.Name] = Subst(p.Value, scope, where + ".with");
                else if (s0["with"] != null) Error(where + ".with", "must be an object");
                if (declared != null)
                {
                    var provided = s0["with"] as JObject;
                    // Warns about "with" names that are neither declared by the fixture nor
                    // present in the caller's scope.
                    if (provided != null) foreach (JProperty p in provided.Properties())
                            if (declared[p.Name] == null && scope[p.Name] == null) Warn(where + ".with." + p.Name, "fixture '" + fname + "' declares no parameter '" + p.Name + "'");
                }
                stack.Add(fname);
                var fsteps = (JArray)fx["steps"];
                string call = (string)s0["name"];
                // startIdx marks where this fixture's steps begin in the shared list, so the call
                // name is applied only to them.
                int startIdx = into.Count;
                // Nested fixture steps land in the same list, and their origin records the fixture
                // name and the 1-based step number.
                for (int i = 0; i < fsteps.Count; i++) ExpandStep(fsteps[i], fscope, "fixtures." + fname + ".steps[" + i + "] (used at " + where + ")", "fixture " + fname + " step " + (i + 1), into, stack);
                if (!string.IsNullOrWhiteSpace(call))
                    for (int i = startIdx; i < into.Count; i++) into[i].Step["name"] = (string)into[i].Step["name"] != null ? call + ": " + (string)into[i].Step["name"] : call;
                // Popping the name lets sibling "use" steps call the same fixture again.
                stack.RemoveAt(stack.Count - 1);
                return;
            }

            // The whole step is substituted before any checks, so numbers produced by placeholders
            // pass the numeric checks.
            JObject s = (JObject)Subst(s0, scope, where);
            JObject outStep = new JObject();
            // Only a non-null name is carried over; the other keys are copied kind by kind below.
            if (s["name"] != null && s["name"].Type != JTokenType.Null) outStep["name"] = s["name"];
            var es = new ExpandedStep { Step = outStep, Origin = origin };
            if (kind == "set" || kind == "expect")
            {
                // MergeMap returns null after recording an error, and the step is then dropped.
                JObject map = MergeMap(s[kind], where + "." + kind);
                if (map == null) return;
                outStep[kind] = map;
                es.Kind = kind;
                if (kind == "expect") CopyExpectOptions(s, outStep, where);
            }
            else if (kind == "set_eng" || kind == "expect_eng")
            {
                JObject eng = MergeMap(s[kind], where + "." + kind);
                if (eng == null) return;
                // Engineering steps become raw set/expect steps so later stages see ordinary tags,
                // while the engineering values are kept in es.Eng.
                string rawKind = kind == "set_eng" ? "set" : "expect";
                JObject mapped = new JObject();
                es.Eng = new Dictionary<string, EngInfo>(StringComparer.OrdinalIgnoreCase);
                double? tol = null;
                // For expect_eng only, the step-wide tolerance applies to every tag that has none
                // of its own.
                if (kind == "expect_eng" && s["tolerance"] != null) { if (s["tolerance"].Type == JTokenType.Integer || s["tolerance"].Type == JTokenType.Float) tol = (double)s["tolerance"]; else Error(where + ".tolerance", "must be a number"); }
                foreach (JProperty p in eng.Properties())
                {
                    ScalingRule rule = RuleFor(p.Name);
                    if (rule == null) { Error(where + "." + kind + "." + p.Name, "no scaling rule matches this tag (add it to scaling)"); continue; }
                    // A tag value may be a bare number or {"value": n, "tolerance": t}.
                    JToken engV = p.Value as JObject != null && (p.Value as JObject)["value"] != null ? (p.Value as JObject)["value"] : p.Value;
                    JToken tagTol = (p.Value as JObject)?["tolerance"];
                    if (tagTol != null && tagTol.Type != JTokenType.Integer && tagTol.Type != JTokenType.Float) { Error(where + "." + kind + "." + p.Name + ".tolerance", "must be a number"); continue; }
                    // The per-tag tolerance comes first, then the step-wide one, then 0.
                    double engTol = tagTol != null ? (double)tagTol : (tol ?? 0);
                    if (engV.Type != JTokenType.Integer && engV.Type != JTokenType.Float) { Error(where + "." + kind + "." + p.Name, "engineering value must be a number"); continue; }
                    double engValue = (double)engV;
                    double mid = rule.ToRaw(engValue);
                    // Tolerance is null when it comes out as 0 and the tag gave no tolerance
                    // explicitly.
                    es.Eng[p.Name] = new EngInfo { Value = engValue, Tolerance = engTol == 0 && (p.Value as JObject)?["tolerance"] == null ? (double?)null : engTol, Unit = rule.Unit, Rule = rule.Pattern };
                    // For a rounding rule the raw value is rounded half away from zero, so 12.5
                    // becomes 13 and -12.5 becomes -13.
                    if (rawKind == "set") mapped[p.Name] = rule.Round ? (JToken)(long)Math.Round(mid, MidpointRounding.AwayFromZero) : (JToken)mid;
                    else
                    {
                        // A tolerance is a difference, so only Factor applies and the offset
                        // cancels; Factor 8 with an engineering tolerance of 0.5 gives a raw
                        // tolerance of 4.
                        double tolRaw = engTol != 0 ? Math.Abs(engTol * rule.Factor) : 0;
                        // For rounded tags a tolerance of at least 0.5 absorbs the rounding of the
                        // raw value.
                        if (rule.Round) tolRaw = Math.Max(tolRaw, 0.5);
                        // Without a tolerance the expected raw value is a plain number rounded to
                        // 6 decimals; with one it becomes a {value, tolerance} pair.
                        mapped[p.Name] = tolRaw > 0 ? (JToken)new JObject { ["value"] = Math.Round(mid, 6), ["tolerance"] = Math.Round(tolRaw, 6) } : (JToken)Math.Round(mid, 6);
                    }
                }
                outStep[rawKind] = mapped;
                es.Kind = rawKind;
                // Per-tag tolerances already sit inside the mapped values, so the step-level
                // tolerance is not copied again.
                if (rawKind == "expect") CopyExpectOptions(s, outStep, where, skipTolerance: true);
            }
            else if (kind == "wait_ms")
            {
                double ms;
                // Anything SuiteDuration.TryMs reads as a duration is accepted and stored in ms.
                if (SuiteDuration.TryMs(s["wait_ms"], out ms)) { outStep["wait_ms"] = ms; es.Kind = "wait_ms"; }
                else { Error(where + ".wait_ms", "'" + s["wait_ms"] + "' is not a duration"); return; }
            }
            else if (kind == "wait_cycles")
            {
                // A negative count or a non-integer such as 2.5 is rejected.
                if (s["wait_cycles"].Type != JTokenType.Integer || (long)s["wait_cycles"] < 0) { Error(where + ".wait_cycles", "must be a non-negative integer"); return; }
                outStep["wait_cycles"] = s["wait_cycles"]; es.Kind = "wait_cycles";
            }
            else if (kind == "read")
            {
                var list = s["read"] as JArray;
                // Every entry must be a string.
                if (list == null || list.Any(x => x.Type != JTokenType.String)) { Error(where + ".read", "must be an array of tag names"); return; }
                outStep["read"] = list; es.Kind = "read";
            }
            else if (PlantKinds.Contains(kind))
            {
                // ExpandPlantStep returns false only for a missing or empty condition object; its
                // other errors keep the step.
                if (!ExpandPlantStep(kind, s, outStep, where)) return;
                es.Kind = kind;
            }

            // Step requirements are copied as written after substitution, for every kind.
            var reqs = s["requirements"] as JArray;
            if (reqs != null) outStep["requirements"] = reqs;
            into.Add(es);
        }

        /// <summary>
        /// Copies the polling options of an expect step. s is the substituted copy, so removing
        /// keys from it leaves the suite's raw JSON untouched.
        /// </summary>
        private void CopyExpectOptions(JObject s, JObject step, string where, bool skipTolerance = false)
        {
            foreach (string k in new[] { "tolerance", "within_ms", "within_cycles" })
                if (s[k] != null && s[k].Type == JTokenType.Null) s.Remove(k);   // explicit null = "not set"
            if (!skipTolerance && s["tolerance"] != null)
            {
                if (s["tolerance"].Type == JTokenType.Integer || s["tolerance"].Type == JTokenType.Float) step["tolerance"] = s["tolerance"];
                else Error(where + ".tolerance", "must be a number");
            }
            if (s["within_ms"] != null) { double ms; if (SuiteDuration.TryMs(s["within_ms"], out ms)) step["within_ms"] = ms; else Error(where + ".within_ms", "'" + s["within_ms"] + "' is not a duration"); }
            if (s["within_cycles"] != null)
            {
                if (s["within_cycles"].Type == JTokenType.Integer && (long)s["within_cycles"] >= 0) step["within_cycles"] = s["within_cycles"];
                else Error(where + ".within_cycles", "must be a non-negative integer");
            }
            if (step["within_ms"] != null && step["within_cycles"] != null) Warn(where, "both within_ms and within_cycles: polling continues while either window is open");
        }

        /// <summary>
        /// Builds a tag-to-value map from a set or expect object. Plain keys and "$merge" entries
        /// are applied in property order, later ones overriding earlier ones. {"A": 1, "$merge":
        /// {"A": 2}} gives A = 2, while {"$merge": {"A": 2}, "A": 1} gives A = 1.
        /// </summary>
        private JObject MergeMap(JToken t, string where)
        {
            var src = t as JObject;
            if (src == null) { Error(where, "must be an object {tag: value}"); return null; }
            var res = new JObject();
            foreach (JProperty p in src.Properties())
            {
                if (p.Name == "$merge")               // object or array of { tag: value } merged left to right
                {
                    if (p.Value.Type == JTokenType.Null) continue;
                    var mo = p.Value as JObject;
                    if (mo != null) { foreach (JProperty q in mo.Properties()) res[q.Name] = q.Value; continue; }
                    var arr = p.Value as JArray;
                    // Non-object items in a $merge array are skipped without a problem.
                    if (arr != null) { foreach (JObject part in arr.OfType<JObject>()) foreach (JProperty q in part.Properties()) res[q.Name] = q.Value; continue; }
                    Error(where + ".$merge", "must be an object (or null)");
                    continue;
                }
                // Quotes and surrounding spaces are stripped from tag names, so a key written as
                // "Motor"  with spaces and quotes becomes Motor.
                string key = p.Name.Replace("\"", "").Trim();
                if (key.Length == 0) Error(where, "empty tag name");
                else if (p.Value.Type == JTokenType.Null) Error(where + "." + key, "no value");
                else res[key] = p.Value;
            }
            // An empty map records an error and returns null, and the caller then drops the step.
            if (!res.Properties().Any()) { Error(where, "is empty"); return null; }
            return res;
        }

        /// <summary>Per-tag usage, for scaling warnings: tag -> first test that touches it.</summary>
        public static Dictionary<string, string> TagUsage(IEnumerable<ExpandedTest> tests)
        {
            // Tags are compared ignoring case, and the first use found wins.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ExpandedTest t in tests)
            {
                for (int si = 0; si < t.Steps.Count; si++)
                {
                    JObject st = t.Steps[si].Step;
                    var set = st["set"] as JObject; var exp = st["expect"] as JObject; var rd = st["read"] as JArray;
                    // Each step contributes one name list only, the first present of set, expect,
                    // read, then trajectory signals.
                    IEnumerable<string> names = set != null ? set.Properties().Select(p => p.Name)
                        : exp != null ? exp.Properties().Select(p => p.Name)
                        : rd != null ? rd.Select(x => (string)x) : StepSignals(st);
                    foreach (string n in names.Where(n2 => !n2.StartsWith("model:", StringComparison.OrdinalIgnoreCase)))
                        if (!d.ContainsKey(n)) d[n] = t.Id + " step " + (si + 1) + (t.Steps[si].Name != null ? " (" + t.Steps[si].Name + ")" : "");
                }
            }
            // A trace reference is recorded only for tags no step touched, so step references take
            // precedence.
            foreach (ExpandedTest t in tests)                    // traces are read-only
                foreach (string n in t.Trace.Where(n2 => !n2.StartsWith("model:", StringComparison.OrdinalIgnoreCase)))
                    if (!d.ContainsKey(n)) d[n] = t.Id + " trace";
            return d;
        }

        /// <summary>Every tag written by some step of the suite.</summary>
        public static HashSet<string> WrittenTags(IEnumerable<ExpandedTest> tests)
        {
            // Expanded set_eng steps are stored as set steps, so their tags are included too;
            // names are compared ignoring case.
            return new HashSet<string>(tests.SelectMany(t => t.Steps).Where(s => s.Step["set"] is JObject).SelectMany(s => ((JObject)s.Step["set"]).Properties().Select(p => p.Name)), StringComparer.OrdinalIgnoreCase);
        }
    }
}
