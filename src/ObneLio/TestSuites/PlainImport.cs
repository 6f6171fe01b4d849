/*
 * Turns plain JSON test files into an ObneLio suite object, and turns recorded result files back
 * into a run record. Convert reads each source and gives every test a unique id. It can lift the
 * leading steps that a file's tests share into one parameterised fixture, using ExtractFixture,
 * Column and Similarity, and then writes each test with a "use" step in place of those steps. It
 * then parses and expands the result twice, once as converted and once with the original steps put
 * back, and compares the two step by step through Canon. ImportResults groups result_ files by
 * test key, keeps the highest version's parts in order, reads each through ReadResultObject and
 * RecordedTimeUtc, and builds TestResult and StepResult entries for every planned test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.TestSuites
{
    // Hand-written plain test suites ({"tests":[{"id":...,"steps":[{"set":..}]}]},
    // one steps object per step) -> ObneLio suite format, with repeated leading steps lifted into
    // fixtures and parameters. The converted file is run through Suite.Parse/Expand and compared with the
    // original steps, step by step, so extraction cannot change what is executed.
    internal static class PlainImport
    {
        /// <summary>
        /// Settings for Convert; string and cycle-time fields left null are dropped from the
        /// "suite" section by Clean.
        /// </summary>
        internal sealed class Options
        {
            /// <summary>
            /// SuiteName falls back to the file name of the first source when null.
            /// </summary>
            public string SuiteName, Description, Project, Plc, Cpu, Instance;
            public double? CycleTimeMs;
            public bool StopOnFail;
            public bool ExtractFixtures = true;
            /// <summary>
            /// Used twice: a file needs this many tests before extraction is tried, and the group
            /// of tests sharing a first step kind must also reach it.
            /// </summary>
            public int MinFixtureTests = 2;
            public JArray Scaling;                 // copied to the suite "scaling" section (wildcard patterns)
            public string RequirementPattern;      // regex; group 1 (or whole match) is prepended with RequirementPrefix
            public string RequirementPrefix = "";  // e.g. "IEC61131-3-2013 Table 92 Row "
            public bool IgnoreExpectFail;          // do not turn EXPECTED_FAIL-in-the-name into "expect_fail"
            public JObject ExpectFail;             // {"test id pattern": "reason"} for known deviations
            public JObject NotApplicable;          // {"test id pattern": "reason"} for tests the PLC cannot run
        }

        /// <summary>
        /// Filled in by Convert: StepsBefore counts the source steps, and StepsAfter counts the
        /// written steps, where a fixture "use" step counts as one.
        /// </summary>
        internal sealed class Report
        {
            public int Tests, StepsBefore, StepsAfter;
            public List<string> Notes = new List<string>(), NotEquivalent = new List<string>();
            /// <summary>
            /// Holds anonymous objects with id, from, steps, usedBy and parameters for each
            /// extracted fixture.
            /// </summary>
            public List<object> Fixtures = new List<object>();
        }

        /// <summary>
        /// One accepted source test: Raw is the untouched source object, and Steps are deep clones
        /// of its object steps.
        /// </summary>
        private sealed class PlainTest
        {
            public JObject Raw;
            public string Id;
            public List<JObject> Steps;
            public string File;
        }

        /// <summary>
        /// Expects at least one source, because sources[0] names the suite by default; throws
        /// ArgumentException for a file that has neither a tests array nor steps.
        /// </summary>
        public static JObject Convert(IList<string> sources, Options o, Report rep)
        {
            JObject suite = new JObject
            {
                ["format"] = "obnelio-test-suite",
                ["version"] = 1,
                ["suite"] = Clean(new JObject
                {
                    ["name"] = o.SuiteName ?? Path.GetFileNameWithoutExtension(sources[0]),
                    ["description"] = o.Description,
                    ["project"] = o.Project,
                    ["plc"] = o.Plc,
                    ["cpu"] = o.Cpu,
                    ["plcsim_instance"] = o.Instance,
                    ["mode"] = "cycle",
                    ["cycle_time_ms"] = o.CycleTimeMs,
                    ["stop_on_fail"] = o.StopOnFail,
                    ["test_timeout_s"] = 900
                })
            };
            // Deep-cloned so the suite does not share tokens with the Options object.
            if (o.Scaling != null && o.Scaling.Count > 0) suite["scaling"] = o.Scaling.DeepClone();
            JObject fixtures = new JObject();
            JArray tests = new JArray(), notes = new JArray();
            // Maps each final test id to its original, unsplit steps; the validation pass looks
            // them up here.
            var byId = new Dictionary<string, List<JObject>>(StringComparer.Ordinal);
            // Shared by all sources and case-insensitive, so "Foo" in one file and "foo" in
            // another become "Foo" and "foo_2".
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string path0 in sources)
            {
                string path = Path.GetFullPath(path0);
                // A leading byte-order mark is stripped before parsing.
                JToken root = JToken.Parse(File.ReadAllText(path).TrimStart('\uFEFF'));
                // Three shapes are accepted: a top-level array of tests, an object with a "tests"
                // array, or a single test object with "steps", which is wrapped into a one-element
                // array.
                JArray raw = root as JArray ?? (root["tests"] as JArray) ?? (root["steps"] is JArray ? new JArray(root) : null);
                if (raw == null) throw new ArgumentException(path + ": expected {\"tests\": [...]} or an array of tests.");
                string file = Path.GetFileNameWithoutExtension(path);
                // Each file's "notes" go into the suite-level notes together with the file name.
                if (root is JObject && root["notes"] != null)
                    notes.Add(new JObject { ["file"] = Path.GetFileName(path), ["notes"] = root["notes"] });

                var conv = new List<PlainTest>();
                int nr = 0;
                // Entries that are not objects are skipped, so nr counts only object entries.
                foreach (JObject t in raw.OfType<JObject>())
                {
                    nr++;
                    // Step entries that are not objects are dropped; the clones keep Raw
                    // unchanged.
                    List<JObject> steps = (t["steps"] as JArray)?.OfType<JObject>().Select(s => (JObject)s.DeepClone()).ToList();
                    if (steps == null || steps.Count == 0) { rep.Notes.Add(file + " test " + nr + ": no steps, skipped"); continue; }
                    // The id comes from "id", then "name", else file name plus position, and is
                    // always passed through SafeId.
                    string id = SafeId((string)t["id"] ?? (string)t["name"] ?? file + "_" + nr);
                    string baseId = id; int k = 2;
                    while (!taken.Add(id)) id = baseId + "_" + k++;
                    conv.Add(new PlainTest { Raw = t, Id = id, Steps = steps, File = file });
                    rep.StepsBefore += steps.Count;
                }

                // fixtures: common leading steps
                var uses = new Dictionary<PlainTest, JObject>();
                int len = 0;
                List<PlainTest> common = null;
                // Extraction is done per source file, so a fixture only ever groups tests from the
                // same file.
                if (o.ExtractFixtures && conv.Count >= o.MinFixtureTests)
                {
                    string fid = SafeId(file) + "_setup";
                    // A plain-value "notes" entry is passed as its string, and any other value as
                    // compact JSON text; ExtractFixture copies it into the fixture description.
                    JObject fix = ExtractFixture(conv, o.MinFixtureTests, out common, out len, uses, (root as JObject)?["notes"] is JValue nv ? (string)nv : (root as JObject)?["notes"]?.ToString(Formatting.None));
                    if (fix != null)
                    {
                        fixtures[fid] = fix;
                        // ExtractFixture leaves "use" empty; the fixture id is filled in here.
                        foreach (PlainTest t in common) uses[t]["use"] = fid;
                        rep.Fixtures.Add(new { id = fid, from = Path.GetFileName(path), steps = len, usedBy = common.Count, parameters = ((JObject)fix["params"]).Count });
                    }
                    else common = null;
                }
                // Tests are written in source order, file after file.
                foreach (PlainTest t in conv)
                {
                    // byId keeps the original, unsplit steps. The validation below expands them the
                    // same way as the converted suite and compares the two.
                    byId[t.Id] = t.Steps;
                    JObject st = new JObject { ["id"] = t.Id };
                    // The name is only written when it differs from the final id.
                    string nm = (string)t.Raw["name"]; if (nm != null && nm != t.Id) st["name"] = nm;
                    // "purpose" is preferred over "description" when both are present.
                    if (t.Raw["purpose"] != null || t.Raw["description"] != null) st["description"] = t.Raw["purpose"] ?? t.Raw["description"];
                    var req = Requirements(t.Raw, o);
                    if (req.Count > 0) st["requirements"] = new JArray(req);
                    JToken ef = t.Raw["expect_fail"];
                    // A boolean "expect_fail" decides; with any other value or none, a name
                    // containing EXPECTED_FAIL in any case marks the test.
                    bool xf = ef != null && ef.Type == JTokenType.Boolean ? (bool)ef : (nm ?? "").IndexOf("EXPECTED_FAIL", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (o.IgnoreExpectFail) xf = false;
                    if (xf) st["expect_fail"] = (string)t.Raw["expect_fail_reason"] ?? "known deviation (marked expect_fail in " + Path.GetFileName(path) + ")";
                    // Patterns from Options.ExpectFail override the reason and apply even when
                    // IgnoreExpectFail is set.
                    string xfReason = Lookup(o.ExpectFail, t.Id);
                    if (xfReason != null) st["expect_fail"] = xfReason;
                    string na = Lookup(o.NotApplicable, t.Id);
                    if (na != null) st["not_applicable"] = na;
                    // For example phase "2" and source "spec" give "phase: 2 | source: spec";
                    // missing keys are left out.
                    string src = string.Join(" | ", new[] { "phase", "manual_ref", "source" }.Where(kk => t.Raw[kk] != null).Select(kk => kk + ": " + (string)t.Raw[kk]));
                    if (src.Length > 0) st["source"] = src;
                    JArray one = new JArray();
                    int firstPresent = 0;
                    // A fixture member gets its "use" object in place of the first len steps.
                    if (common != null && common.Contains(t)) { one.Add(uses[t]); firstPresent = len; }
                    for (int i = firstPresent; i < t.Steps.Count; i++) one.Add(t.Steps[i]);
                    st["steps"] = one;
                    tests.Add(st);
                    // A test with 5 steps under a 3-step fixture contributes 3 steps here: the
                    // "use" plus its own 2.
                    rep.StepsAfter += one.Count;
                }
            }

            // The fixtures and notes sections are only written when non-empty.
            if (fixtures.Count > 0) suite["fixtures"] = fixtures;
            if (notes.Count > 0) suite["notes"] = notes;
            suite["tests"] = tests;
            rep.Tests = tests.Count;

            // validate: parse + expand the result and compare with the original steps, expanded the same way
            Suite converted = Suite.Parse((JObject)suite.DeepClone(), Environment.CurrentDirectory, null);
            List<ExpandedTest> convertedTests = converted.Expand();
            Suite original = Suite.Parse((JObject)suite.DeepClone(), Environment.CurrentDirectory, null);
            // The original copy gets the source steps back under the same ids, so both copies go
            // through the same expansion.
            foreach (JObject t in original.Tests) t["steps"] = new JArray(byId[(string)t["id"]]);
            var expanded = original.Expand().ToDictionary(t => t.Id, t => t.Steps.Select(s => s.Step).ToList());
            // Only error-level problems of the converted suite are reported.
            foreach (SuiteProblem p in converted.Problems.Where(p => p.Severity == "error")) rep.NotEquivalent.Add("suite problem: " + p);
            foreach (ExpandedTest ev in convertedTests)
            {
                List<JObject> orig;
                // A test missing from the original expansion is not compared.
                if (!expanded.TryGetValue(ev.Id, out orig)) continue;
                // Canonical text makes the comparison ignore key order and number formatting.
                List<string> a = orig.Select(Canon).ToList(), b = ev.Steps.Select(s => Canon(s.Step)).ToList();
                if (a.Count != b.Count) { rep.NotEquivalent.Add(ev.Id + ": " + a.Count + " steps originally, " + b.Count + " after conversion"); continue; }
                // Only the first differing step of a test is reported, with a one-based step
                // number.
                for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) { rep.NotEquivalent.Add(ev.Id + " step " + (i + 1) + " differs: " + Short(a[i]) + " vs " + Short(b[i])); break; }
            }
            return suite;
        }

        /// <summary>
        /// Keeps the first 300 characters and appends "..." to longer text.
        /// </summary>
        private static string Short(string s) { return s.Length > 300 ? s.Substring(0, 300) + "..." : s; }

        /// <summary>
        /// Removes properties whose value is null or JSON null; false, 0 and empty strings stay.
        /// </summary>
        private static JObject Clean(JObject o)
        {
            foreach (JProperty p in o.Properties().ToList())
                if (p.Value == null || p.Value.Type == JTokenType.Null || (p.Value is JValue v && v.Value == null)) p.Remove();
            return o;
        }

        /// <summary>
        /// The first property, in map order, whose name as a wildcard matches the id wins; a null
        /// reason becomes "", so a matching pattern still marks the test.
        /// </summary>
        private static string Lookup(JObject map, string id)
        {
            if (map == null) return null;
            foreach (JProperty p in map.Properties())
                if (ScalingRule.Wildcard(p.Name).IsMatch(id)) return (string)p.Value ?? "";
            return null;
        }

        // ---- ids, names -----------------------------------------------------------------------

        internal static string SafeId(string s)
        {
            // " Motor test #1 " becomes "Motor_test_1"; input with no allowed characters becomes
            // "test".
            s = Regex.Replace(s.Trim(), "[^A-Za-z0-9_.\\-]+", "_").Trim('_');
            return s.Length == 0 ? "test" : s;
        }

        /// <summary>
        /// Joins the non-blank entries of an explicit "requirements" array with regex hits in three
        /// reference fields, dropping case-insensitive duplicates and keeping the first.
        /// </summary>
        private static List<string> Requirements(JObject t, Options o)
        {
            var req = new List<string>();
            if (t["requirements"] is JArray arr) req.AddRange(arr.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)));
            if (!string.IsNullOrEmpty(o.RequirementPattern))
            {
                var rx = new Regex(o.RequirementPattern);
                foreach (string f in new[] { "manual_ref", "requirement_ref", "spec_ref" })
                    if (t[f] != null) foreach (Match m in rx.Matches((string)t[f]))
                        req.Add(o.RequirementPrefix + (m.Groups.Count > 1 && m.Groups[1].Success ? m.Groups[1].Value : m.Value));
            }
            return req.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // ---- fixture extraction ------------------------------------------------------------------

        private static string Kind(JObject s) { return Suite.StepKinds.FirstOrDefault(k => s[k] != null) ?? "?"; }

        // canonical JSON text (sorted keys, numbers in invariant format): deep equality via text comparison
        internal static string Canon(JToken t)
        {
            switch (t)
            {
                case JObject o: return "{" + string.Join(",", o.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => JsonConvert.ToString(p.Name) + ":" + Canon(p.Value))) + "}";
                case JArray a:  return "[" + string.Join(",", a.Select(Canon)) + "]";
                case JValue v:  return (v.Type == JTokenType.Float || v.Type == JTokenType.Integer) ? ((double)v).ToString("R", CultureInfo.InvariantCulture) : v.ToString(Formatting.None);
                default:        return t.ToString(Formatting.None);
            }
        }

        // Builds the fixture from the common leading steps and a {"use", "with"} object for every member test:
        // equal (canonical) values stay in the fixture step, differing ones become a parameter
        // (default = most frequent value, "with" values for the other tests); value-map properties
        // missing in some tests are passed through one "$merge" parameter.
        private static JObject ExtractFixture(List<PlainTest> tests, int minTests, out List<PlainTest> members, out int length,
                                              Dictionary<PlainTest, JObject> uses, string notes)
        {
            // Returns null and a length of 0 when no shared prefix is found; Convert then drops
            // the member list.
            length = 0;
            // tests sharing the most frequent first step kind; the prefix grows while their steps stay alike
            members = tests.GroupBy(t => Kind(t.Steps[0])).OrderByDescending(g => g.Count()).First().ToList();
            if (members.Count < minTests) return null;
            while (true)
            {
                int pos = length;
                // The prefix stops before any member's last step, so every member keeps at least
                // one step of its own.
                if (members.Any(t => t.Steps.Count <= pos + 1)) break;       // every test keeps at least one step of its own
                JObject s0 = members[0].Steps[pos];
                string kind0 = Kind(s0), name0 = (string)s0["name"];
                if (members.Any(t => Kind(t.Steps[pos]) != kind0)) break;
                bool sameName = members.All(t => (string)t.Steps[pos]["name"] == name0);
                double fit = Similarity(members.Select(t => t.Steps[pos]).ToList(), kind0);
                // Steps with matching names need a similarity of at least 0.3, others 0.6; for
                // example a score of 0.4 extends the prefix only when all names match.
                if (fit < (sameName ? 0.3 : 0.6)) break;
                length++;
            }
            if (length == 0) return null;

            var pars = new JObject();
            var taken = new HashSet<string>(StringComparer.Ordinal);
            var withs = members.ToDictionary(t => t, t => new JObject());
            var steps = new JArray();
            // Builds one fixture step per prefix position from the column of the members' steps at
            // that position.
            for (int pos = 0; pos < length; pos++)
            {
                var col = members.Select(t => t.Steps[pos]).ToList();
                string kind = Kind(col[0]);
                var st = new JObject();
                if (col.Any(s => s["name"] != null))
                {
                    if (col.All(s => s["name"] != null))
                        st["name"] = Column(col.Select(s => s["name"]).ToList(), () => Unique("s" + (pos + 1) + "_name", taken), members, withs, pars);
                    else
                    {
                        // some steps have no name: a name parameter, set per test where present
                        string pn = Unique("s" + (pos + 1) + "_name", taken);
                        // The parameter default is null, and members without a name get no "with"
                        // entry for it.
                        pars[pn] = null; st["name"] = "{{" + pn + "}}";
                        for (int i = 0; i < members.Count; i++) if (col[i]["name"] != null) withs[members[i]][pn] = col[i]["name"];
                    }
                }
                if (kind == "set" || kind == "expect" || kind == "set_eng" || kind == "expect_eng")
                {
                    // properties present in every test become columns; the others are collected per test
                    // and passed through one "$merge" parameter
                    var maps = col.Select(s => (JObject)s[kind]).ToList();
                    var mergedMap = new JObject();
                    var propNames = maps.SelectMany(m => m.Properties().Select(p => p.Name)).Distinct().ToList();
                    var sets = members.ToDictionary(t => t, t => new JObject());
                    // If test A sets {x:1,y:2} and test B sets {x:1}, x stays as 1 in the step and
                    // y goes only into A's "$merge" parameter as {y:2}.
                    foreach (string prop in propNames)
                        if (maps.All(m => m[prop] != null)) mergedMap[prop] = Column(maps.Select(m => m[prop]).ToList(), () => ParamName(prop, taken), members, withs, pars);
                        else for (int i = 0; i < members.Count; i++) if (maps[i][prop] != null) sets[members[i]][prop] = maps[i][prop];
                    if (sets.Values.Any(e => e.Count > 0))
                    {
                        // One "$merge" parameter per step collects every property that only some
                        // tests have.
                        string pn = Unique("s" + (pos + 1) + "_more", taken);
                        pars[pn] = null;
                        mergedMap["$merge"] = "{{" + pn + "}}";
                        foreach (PlainTest t in members) if (sets[t].Count > 0) withs[t][pn] = sets[t];
                    }
                    st[kind] = mergedMap;
                }
                else if (kind == "read")
                {
                    // The "read" value is kept constant or parameterised as a whole.
                    st["read"] = Column(col.Select(s => s["read"]).ToList(), () => Unique("s" + (pos + 1) + "_read", taken), members, withs, pars);
                }
                else st[kind] = Column(col.Select(s => s[kind]).ToList(), () => Unique("s" + (pos + 1) + "_" + kind, taken), members, withs, pars);
                // optional properties (tolerance, timeouts): a column where all tests have them, otherwise a parameter set per test where present
                foreach (string prop in OptionProps)
                    if (!col.All(s => s[prop] == null))
                        if (col.All(s => s[prop] != null)) st[prop] = Column(col.Select(s => s[prop]).ToList(), () => Unique("s" + (pos + 1) + "_" + prop, taken), members, withs, pars);
                        else { string pn = Unique("s" + (pos + 1) + "_" + prop, taken); pars[pn] = null; st[prop] = "{{" + pn + "}}"; for (int i = 0; i < members.Count; i++) if (col[i][prop] != null) withs[members[i]][pn] = col[i][prop]; }
                // After the per-kind value, options from OptionProps are added the same way: a
                // column when all members have one, else a null-default parameter set only where
                // present.
                steps.Add(st);
            }
            // Each member gets a "use" object, with a "with" object only when it needs values that
            // differ from the defaults.
            foreach (PlainTest t in members)
            {
                var u = new JObject { ["use"] = "" };
                if (withs[t].Count > 0) u["with"] = withs[t];
                uses[t] = u;
            }
            // Source notes are cut to 400 characters plus "..." in the description.
            return new JObject { ["description"] = "Common setup extracted by import_plain from " + members.Count + " tests" + (string.IsNullOrEmpty(notes) ? "" : ". Source notes: " + (notes.Length > 400 ? notes.Substring(0, 400) + "..." : notes)), ["params"] = pars, ["steps"] = steps };
        }

        // one column: common value stays in the step, per-test values become one shared parameter
        private static JToken Column(List<JToken> values, Func<string> paramNameFactory, List<PlainTest> mem, Dictionary<PlainTest, JObject> withs, JObject pars)
        {
            // When all canonical values match, a clone is returned and no parameter name is
            // reserved, since the factory is not called.
            var keys = values.Select(Canon).ToList();
            if (keys.Distinct().Count() == 1) return values[0].DeepClone();
            string name = paramNameFactory();
            // The default is the most frequent value, and on a tie the one met first; values 5, 7,
            // 7 give default 7, and only the first test gets a "with" entry of 5.
            string argmax = keys.GroupBy(x => x).OrderByDescending(g => g.Count()).First().Key;
            int idx = keys.IndexOf(argmax);
            pars[name] = values[idx].DeepClone();
            for (int i = 0; i < mem.Count; i++) if (keys[i] != argmax) withs[mem[i]][name] = values[i].DeepClone();
            return "{{" + name + "}}";
        }

        private static string ParamName(string tag, HashSet<string> used)
        {
            // Uses the last dotted segment, so "DB1.Motor.Speed" gives "Speed"; a name starting
            // with a digit such as "3rd" becomes "p_3rd".
            string n = Regex.Replace(tag.Split('.').Last(), "[^A-Za-z0-9_]", "_").Trim('_');
            if (n.Length == 0 || char.IsDigit(n[0])) n = "p_" + n;
            return Unique(n, used);
        }

        /// <summary>
        /// Adds a numeric suffix until the name is free: a taken "speed" gives "speed_2", then
        /// "speed_3".
        /// </summary>
        private static string Unique(string n, HashSet<string> used) { string r = n; int k = 2; while (!used.Add(r)) r = n + "_" + k++; return r; }

        /// <summary>
        /// For value maps, this is the share of distinct property names whose name=value pair is in
        /// every map; {a:1,b:2} and {a:1,b:3} give 1/2 = 0.5.
        /// </summary>
        private static double Similarity(List<JObject> col, string kind)
        {
            if (kind == "set" || kind == "expect" || kind == "set_eng" || kind == "expect_eng")
            {
                var maps = col.Select(s => s[kind] as JObject).ToList();
                if (maps.Any(m => m == null)) return 0;
                var common = maps.SelectMany(m => m.Properties().Select(p => p.Name + "=" + Canon(p.Value))).GroupBy(x => x).Count(g => g.Count() == maps.Count);
                int all = maps.SelectMany(m => m.Properties().Select(p => p.Name)).Distinct().Count();
                return all == 0 ? 0 : (double)common / all;
            }
            // For other kinds, whole steps are compared, names included, and the score is the
            // share of the most common one; 3 identical steps out of 4 give 0.75.
            var keys = col.Select(Canon).ToList();
            return (double)keys.GroupBy(x => x).Max(g => g.Count()) / keys.Count;
        }

        // ---- results import ---------------------------------------------------------------------

        private static readonly string[] OptionProps = new[] { "tolerance", "within_ms", "within_cycles" };
        /// <summary>
        /// Captures the bracketed timestamp at the start of a line that goes on with "call
        /// tia_plcsim_test".
        /// </summary>
        private static readonly Regex CallLogLine = new Regex(@"^\[(\d{4}-\d\d-\d\d \d\d:\d\d:\d\d)\] call tia_plcsim_test", RegexOptions.Multiline);

        // result_<test>[_v<n>][_part<n>].txt/.json files -> run record; the highest version of each test is used, its parts in order
        public static RunRecord ImportResults(Suite suite, List<ExpandedTest> tests, string folder, string runId, List<string> notes)
        {
            // Only files directly in the folder whose names match result_*.txt or result_*.json
            // are read, in any case.
            List<string> files = Directory.GetFiles(folder).Where(f => Regex.IsMatch(Path.GetFileName(f), "^result_.+\\.(txt|json)$", RegexOptions.IgnoreCase)).ToList();
            var groups = new Dictionary<string, List<(string File, int Part, int Version)>>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in files)
            {
                // The part suffix is stripped before the version suffix, so "result_Foo_v2_part3"
                // gives key Foo, version 2, part 3; without suffixes the part is 0 and the version
                // 1.
                string key = Path.GetFileNameWithoutExtension(file).Substring("result_".Length);
                int part = 0, version = 1;
                Match m = Regex.Match(key, "^(.*)_part(\\d+)$", RegexOptions.IgnoreCase);
                if (m.Success) { key = m.Groups[1].Value; part = int.Parse(m.Groups[2].Value); }
                m = Regex.Match(key, "^(.*)_v(\\d+)$", RegexOptions.IgnoreCase);
                if (m.Success) { key = m.Groups[1].Value; version = int.Parse(m.Groups[2].Value); }
                List<(string File, int Part, int Version)> list;
                if (!groups.TryGetValue(key, out list)) groups[key] = list = new List<(string File, int Part, int Version)>();
                list.Add((file, part, version));
            }

            var run = new RunRecord { RunId = runId, Status = "completed", Source = "recorded", Mode = suite.Mode, CycleTimeMs = suite.CycleTimeMs, Calls = 0, Planned = tests.Select(t => t.Id).ToList() };
            var byTest = new Dictionary<string, List<(string File, int Part, int Version)>>(StringComparer.Ordinal);
            foreach (var g in groups)
            {
                // An exact id match (ignoring case) comes first; otherwise ids starting with key
                // plus "_" are tried, and a group is only used when exactly one test matches.
                List<ExpandedTest> match = tests.Where(t => string.Equals(t.Id, g.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count == 0) match = tests.Where(t => t.Id.StartsWith(g.Key + "_", StringComparison.OrdinalIgnoreCase)).ToList();
                if (match.Count != 1)
                {
                    notes.Add("result files '" + g.Key + "': " + (match.Count == 0 ? "no matching test" : "ambiguous (" + string.Join(", ", match.Select(h => h.Id)) + ")") + ", ignored");
                    continue;
                }
                // Only the highest version's files are used, sorted by part number; a note records
                // that older versions were skipped.
                int maxVer = g.Value.Max(x => x.Version);
                var used = g.Value.Where(x => x.Version == maxVer).OrderBy(x => x.Part).ToList();
                if (g.Value.Count != used.Count)
                    notes.Add(match[0].Id + ": used version v" + maxVer + " of " + g.Value.Select(x => x.Version).Distinct().Count() + " recorded versions");
                byTest[match[0].Id] = used;
            }

            DateTime? first = null, last = null;
            foreach (ExpandedTest et in tests)
            {
                // Test metadata is copied from the expanded test before any result is read.
                var tr = new TestResult { Id = et.Id, BaseId = et.BaseId, Name = et.Name, Description = et.Description, Requirements = et.Requirements.ToList(), Matrix = et.Matrix, ExpectFail = et.ExpectFail, ExpectFailReason = et.ExpectFailReason, ExpectFailAt = et.ExpectFailAt };
                List<(string File, int Part, int Version)> parts;
                // Not applicable takes priority over any recorded files; a test with no files is
                // NOT_RUN.
                if (et.NotApplicable != null) { tr.Status = "N/A"; tr.NotApplicableReason = et.NotApplicable; run.Tests.Add(tr); continue; }
                if (!byTest.TryGetValue(et.Id, out parts)) { tr.Status = "NOT_RUN"; tr.Error = "no recorded result"; run.Tests.Add(tr); continue; }
                // The step index goes on across parts, so step numbers are one-based over the
                // whole test.
                int index = 0;
                foreach (var part in parts)
                {
                    JObject res = ReadResultObject(part.File);
                    // A part ends at its start time plus its wallMs; the run spans the earliest
                    // start to the latest end.
                    DateTime start = RecordedTimeUtc(part.File);
                    DateTime end = start.AddMilliseconds(((double?)res["wallMs"]).GetValueOrDefault());
                    if (!tr.StartedUtc.HasValue) tr.StartedUtc = start;
                    tr.FinishedUtc = end;
                    if (!first.HasValue || start < first.Value) first = start;
                    if (!last.HasValue || end > last.Value) last = end;
                    tr.Calls++;
                    run.Calls++;
                    tr.WallMs += ((double?)res["wallMs"]).GetValueOrDefault();
                    tr.VirtualMs += ((double?)res["virtualMs"]).GetValueOrDefault();
                    tr.Cycles += ((long?)res["cycles"]).GetValueOrDefault();
                    run.WallMs += ((double?)res["wallMs"]).GetValueOrDefault();
                    // The instance from the last part that has one ends up in the run target.
                    if (res["instance"] != null) run.Target["instance"] = (string)res["instance"];
                    if ((string)res["aborted"] != null) tr.Note = SuiteRunner.Join(tr.Note, "aborted: " + (string)res["aborted"]);
                    if (res["details"] is JArray details)
                        foreach (JObject detail in details)
                        {
                            index++;
                            var step = new StepResult { Index = index, Name = (string)detail["name"], Type = (string)detail["type"] };
                            step.Ok = ((bool?)detail["ok"]).GetValueOrDefault();
                            step.Error = (string)detail["error"];
                            step.Values = detail["values"] as JObject;
                            step.Cycles = ((long?)detail["cycles"]).GetValueOrDefault();
                            // elapsedMs is preferred over virtualMs, with 0 when both are missing.
                            step.VirtualMs = (double?)detail["elapsedMs"] ?? ((double?)detail["virtualMs"]).GetValueOrDefault();
                            // Calls was already increased for this part, so Call is the one-based
                            // number of the part holding the step.
                            step.Call = tr.Calls;
                            if (detail["observed"] is JObject observed)
                            {
                                step.Observed = new Dictionary<string, Observation>(StringComparer.Ordinal);
                                foreach (JProperty p in observed.Properties())
                                    step.Observed[p.Name] = p.Value is JObject ob
                                        ? new Observation { Value = ob["value"], Expected = ob["expected"], Tolerance = (double?)ob["tolerance"], Ok = (bool?)ob["ok"], Why = (string)ob["why"] }
                                        : new Observation { Value = p.Value };
                            }
                            else if (detail["values"] is JObject values && step.Type == "read")
                            {
                                // read steps without observations: the read values become the observations
                                step.Observed = values.Properties().ToDictionary(x => x.Name, x => new Observation { Value = x.Value }, StringComparer.Ordinal);
                                // Values are cleared so the read values appear only as
                                // observations.
                                step.Values = null;
                            }
                            tr.Steps.Add(step);
                        }
                }
                if (parts.Count > 1) tr.Note = SuiteRunner.Join(tr.Note, "recorded in " + parts.Count + " consecutive calls");
                if (tr.Steps.Count < et.Steps.Count) tr.Note = SuiteRunner.Join(tr.Note, "recorded " + tr.Steps.Count + " of " + et.Steps.Count + " suite steps");
                // The summed virtual time is rounded to 3 decimals before the verdict.
                tr.VirtualMs = Math.Round(tr.VirtualMs, 3);
                // The verdict is taken once all parts are merged into the test.
                tr.Status = SuiteRunner.Verdict(tr);
                run.Tests.Add(tr);
            }
            // With no recorded parts at all, the run starts and finishes at the current time.
            run.StartedUtc = first ?? DateTime.UtcNow;
            run.FinishedUtc = last ?? run.StartedUtc;
            // Setting the cursor to the planned count places it after the last test.
            run.Cursor.TestIndex = run.Planned.Count;
            return run;
        }

        internal static DateTime RecordedTimeUtc(string file)
        {
            // The first matching line in the file counts; its time is read as local time and
            // converted to UTC.
            Match m = CallLogLine.Match(File.ReadAllText(file));
            if (m.Success && DateTime.TryParseExact(m.Groups[1].Value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime t))
                return t.ToUniversalTime();
            // no call log: the file time stands in
            return File.GetLastWriteTimeUtc(file);
        }

        /// <summary>
        /// Skips any text before the first '{' and reads one object; SupportMultipleContent lets
        /// the reader stop after it instead of failing on trailing text.
        /// </summary>
        internal static JObject ReadResultObject(string file)
        {
            string txt = File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF');
            int i = txt.IndexOf('{');
            if (i < 0) throw new ArgumentException(file + ": no JSON object found.");
            // With DateParseHandling.None, date-like strings stay strings instead of becoming
            // dates.
            using (var jr = new JsonTextReader(new StringReader(txt.Substring(i))) { DateParseHandling = DateParseHandling.None, SupportMultipleContent = true })
            {
                JObject o = JObject.Load(jr);
                // A wrapper object with a "content" array whose first item has "text", and no
                // "details" of its own, is unwrapped by parsing that text as the result.
                if (o["content"] is JArray c && c.Count > 0 && (string)c[0]["text"] != null && o["details"] == null)
                    return JObject.Parse((string)c[0]["text"]);
                return o;
            }
        }
    }
}
