using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;

namespace ObneLio.TestSuites
{
    /// <summary>Statuses, including the ones TAI Pilot adds on top of plain pass/fail, which are what turn "expected fail" into a green bar.</summary>
    internal static class TestStatus
    {
        public const string Pass = "PASS";
        public const string Fail = "FAIL";
        /// <summary>A test annotated expect_fail that failed; this is "known failure, still failing", and it counts as a pass.</summary>
        public const string ExpectedFail = "XFAIL";
        /// <summary>A test annotated expect_fail that passed. This MUST be surfaced: it means the fix landed while the annotation stayed, and the annotation should be removed.</summary>
        public const string UnexpectedPass = "XPASS";
        /// <summary>The test threw; test setup or IEC never returned.</summary>
        public const string Error = "ERROR";
        public const string NotApplicable = "N/A";
        /// <summary>The suite was aborted before this test ran; resumable.</summary>
        public const string NotRun = "NOT_RUN";

        /// <summary>
        /// NOT_RUN counts as a problem beside FAIL and ERROR, while XFAIL does not, and XPASS is
        /// not listed here either.
        /// </summary>
        public static bool IsProblem(string s) => s == Fail || s == Error || s == NotRun;
        /// <summary>
        /// Counts seeds its keys from this array, so a new status constant also belongs here.
        /// </summary>
        public static readonly string[] All = { Pass, Fail, ExpectedFail, UnexpectedPass, Error, NotApplicable, NotRun };
    }

    /// <summary>One annotated value: produced, expected, tolerance, verdict. Engineering-unit numbers are kept, tolerance included, so the later MATLAB/Excel stage never has to infer units.</summary>
    internal sealed class Observation
    {
        public JToken Value;
        public JToken Expected;
        public double? Tolerance;
        public bool? Ok;
        public string Why;   // "outside [1.8, 2.2]", "within tolerance", "expected != actual"
        public double? EngValue, EngExpected, EngTolerance;
        public string Unit;

        // For deviations over time: where it happened, the range and last value seen, and the rate of change.
        public double? AtMs;
        public double? Min;
        public double? Max;
        public double? Last;
        public double? RatePerHour;
    }

    internal sealed class StepResult
    {
        public int Index;
        public string Name;
        public string Type;   // the type the step actually ran
        public bool Ok;
        public string Origin;  // "expected" | "observed" | "" - where Ok comes from
        public JObject Values; // measured values and their expected counterparts; JObject because an expectation can be an element, an interval, or absent
        public Dictionary<string, Observation> Observed;
        public long Cycles;
        public double VirtualMs;
        public string Error;
        public int Call;
        public double? StartMs;
    }

    internal sealed class TestResult
    {
        public string Id;
        public string BaseId;
        public string Name;
        public string Description;
        public List<string> Requirements = new List<string>();   // requirement ids this test verifies
        public Dictionary<string, JToken> Matrix;
        public string Status;
        public bool ExpectFail;
        public string ExpectFailReason;
        public string ExpectFailAt;
        public string NotApplicableReason;
        public string Error;
        public string Note;
        public DateTime? StartedUtc, FinishedUtc;
        public double WallMs, VirtualMs;
        public long Cycles;
        public int Calls;
        public List<StepResult> Steps = new List<StepResult>();
        public TraceInfo Trace;

        [Newtonsoft.Json.JsonIgnore]
        public IEnumerable<StepResult> FailedSteps => Steps.Where(s => !s.Ok);
    }

    /// <summary>A trace is present only if trace.signals is non-empty; its absence is legal, so unused signals cost nothing.</summary>
    internal sealed class TraceInfo
    {
        public string Csv;                       // relative to the run directory
        public string Sha256;
        public List<string> Signals = new List<string>();
        public List<string> Digital;
        public int Samples;
        public double IntervalMs;
        public string Error;                     // populated when trace.csv could not be written; a trace failure never fails a test
    }

    /// <summary>Where a resume picks up: mid-suite, down to the test and step that were running.</summary>
    internal sealed class RunCursor
    {
        public int TestIndex;
        public bool InTest;
        public int StepIndex;
        /// <summary>
        /// Tells whether the step at StepIndex had begun, so a resume can tell a started step from
        /// one that had not started yet.
        /// </summary>
        public bool StepStarted;
        public double StepStartVirtualMs;
        public long StepStartCycles;
        public double TestStartVirtualMs;
        public long TestStartCycles;
    }

    internal sealed class RunRecord
    {
        /// <summary>
        /// Format and Version identify the file layout to readers of run.json.
        /// </summary>
        public string Format = "obnelio-test-run";
        public int Version = 1;
        public string RunId;
        public string Status;     // running | completed | aborted | failed (argument error)
        public string Source = "plcsim";  // recorded so a simulator number can never be read as though it came from hardware
        public SuiteInfo Suite = new SuiteInfo();
        public Dictionary<string, JToken> Identity;   // the identity block, verbatim
        public Dictionary<string, object> Target = new Dictionary<string, object>();
        public Selection Select = new Selection();
        [Newtonsoft.Json.JsonProperty("obnelio_version")]
        public string ObneLioVersion;
        public string Machine;
        public DateTime StartedUtc;
        public DateTime? FinishedUtc;
        public string Mode;    // "stepwise | burst:N"
        public double? CycleTimeMs;
        public TestResult Current;
        public List<string> Planned = new List<string>();
        public List<TestResult> Tests = new List<TestResult>();
        public RunCursor Cursor = new RunCursor();
        public int Calls;
        public double WallMs;
        public List<string> Notes = new List<string>();

        /// <summary>Read-only: an old run.json with the pre-rename field must still load. Setter only fills a gap, so a new-field run can never be overwritten by this.</summary>
        [Newtonsoft.Json.JsonProperty("tia_mcp_version", NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        private string LegacyVersion
        {
            // Always reads as null, and with nulls ignored on write the old field name never
            // reappears in saved files.
            get { return null; }
            // Only fills ObneLioVersion while it is still null, so when both fields are present
            // the new one is kept whatever order they appear in.
            set { if (ObneLioVersion == null) ObneLioVersion = value; }
        }

        public sealed class SuiteInfo
        {
            public string Name, Path, Sha256;
            public string Project, Plc, Cpu, ProgramVersion;
            public string Description;
            public int TestCount;
        }

        public sealed class Selection
        {
            public List<string> Tests;
            public bool OnlyFailed;
            public string FromRun;
        }

        public Dictionary<string, int> Counts()
        {
            // Every known status starts at zero, so the result always lists all of them even when
            // no test has that status.
            var d = TestStatus.All.ToDictionary(s => s, _ => 0);
            // Statuses outside TestStatus.All still get counted under their own key, starting at
            // 1, instead of throwing.
            foreach (var t in Tests) { int n; d[t.Status] = d.TryGetValue(t.Status, out n) ? n + 1 : 1; }
            return d;
        }

        // Identifiers stay the schema's own shape; nothing renames.
        public static readonly Newtonsoft.Json.JsonSerializerSettings Json = new Newtonsoft.Json.JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver
            {
                NamingStrategy = new Newtonsoft.Json.Serialization.SnakeCaseNamingStrategy { ProcessDictionaryKeys = false },
            },
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            Formatting = Newtonsoft.Json.Formatting.Indented,
            DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
            DateParseHandling = Newtonsoft.Json.DateParseHandling.None,   // values are tokens, not reals; nothing is ever coerced
            Culture = CultureInfo.InvariantCulture,
        };

        public string ToJson() => Newtonsoft.Json.JsonConvert.SerializeObject(this, Json);
        public static RunRecord FromJson(string json)
        {
            // Reading uses its own settings with DateParseHandling.None, so date-like strings
            // inside JToken values stay strings on load, just as saving leaves them as
            // strings.
            var s = new Newtonsoft.Json.JsonSerializerSettings
            {
                ContractResolver = Json.ContractResolver,
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
                DateParseHandling = Newtonsoft.Json.DateParseHandling.None,
                Culture = CultureInfo.InvariantCulture,
            };
            return Newtonsoft.Json.JsonConvert.DeserializeObject<RunRecord>(json, s);
        }
    }

    /// <summary>run.json lives under &lt;suite&gt;.results/&lt;run-id&gt;/ next to the suite file unless a different results_dir is given.</summary>
    internal static class RunStore
    {
        public static string ResultsDir(string suitePath, string overrideDir = null)
        {
            // An explicit results_dir wins, even for a suite that has a path.
            if (!string.IsNullOrWhiteSpace(overrideDir))
                return Path.GetFullPath(overrideDir);
            // With no suite path and no override there is no place to derive a directory from.
            if (string.IsNullOrEmpty(suitePath))
                throw new ArgumentException("Inline suites need results_dir.");
            // For a suite at C:\s\pump.json this gives C:\s\pump.results.
            return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(suitePath)),
                Path.GetFileNameWithoutExtension(suitePath) + ".results");
        }

        /// <summary>yyyyMMdd-HHmmss; an existing one gets -2, -3 … so two runs started in the same second never share a directory.</summary>
        public static string NewRunId(string resultsDir, DateTime utcNow)
        {
            // The id is built from local time although utcNow is passed in, so ids follow the
            // machine's clock while started_utc stays UTC.
            string baseId = utcNow.ToLocalTime().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture), id = baseId;
            // Probes -2, -3 … until a free directory name is found; the loop stops on the first
            // name with no directory, so a gap in the sequence gets reused.
            for (int n = 2; Directory.Exists(Path.Combine(resultsDir, id)); n++) id = baseId + "-" + n;
            return id;
        }

        public static string RunDir(string resultsDir, string runId) => Path.Combine(resultsDir, runId);

        public static void Save(string resultsDir, RunRecord r)
        {
            var dir = RunDir(resultsDir, r.RunId);
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "run.json");
            var tmp = path + ".tmp";
            // UTF-8 without a byte-order mark, so the file starts directly with the JSON text.
            File.WriteAllText(tmp, r.ToJson(), new UTF8Encoding(false));
            // File.Replace swaps the finished temp file over run.json in one step, so a reader
            // never sees a half-written record; it requires the target to exist, hence the Move
            // branch for the first save.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static RunRecord Load(string resultsDir, string runId)
        {
            var path = Path.Combine(RunDir(resultsDir, runId), "run.json");
            if (!File.Exists(path)) throw new FileNotFoundException("Run '" + runId + "' not found (" + path + ").");
            return RunRecord.FromJson(File.ReadAllText(path));
        }

        /// <summary>Newest first, by started_utc, ties by run_id; a corrupt run.json is skipped and named, never fatal.</summary>
        public static List<RunRecord> List(string resultsDir)
        {
            var list = new List<RunRecord>();
            if (!Directory.Exists(resultsDir)) return list;
            foreach (var d in Directory.GetDirectories(resultsDir))
            {
                var p = Path.Combine(d, "run.json");
                // Subdirectories with no run.json are not runs and are ignored.
                if (!File.Exists(p)) continue;
                // A run.json that fails to parse is logged and left out of the list instead of
                // aborting the listing.
                try { list.Add(RunRecord.FromJson(File.ReadAllText(p))); }
                catch (Exception ex) { Log.Write("test suite: cannot read " + p + ": " + ex.Message); }
            }
            // Sorted on StartedUtc first, then RunId in ordinal order, so two runs started in the
            // same second still order the same way every time, e.g. "20240101-120000-2" before
            // "20240101-120000".
            return list.OrderByDescending(r => r.StartedUtc).ThenByDescending(r => r.RunId, StringComparer.Ordinal).ToList();
        }

        public static RunRecord Resolve(string resultsDir, string runId, bool completedOnly)
        {
            // Any other non-blank id is loaded directly and throws FileNotFoundException if its
            // run.json is absent.
            if (!string.IsNullOrWhiteSpace(runId) && runId != "latest" && runId != "last")
                return Load(resultsDir, runId);
            // With no explicit id, "latest" and "last" pick the first entry of the newest-first
            // list; with completedOnly, running, aborted and failed runs are passed over.
            var r = List(resultsDir).FirstOrDefault(x => !completedOnly || x.Status == "completed");
            if (r == null) throw new InvalidOperationException("No " + (completedOnly ? "completed " : "") + "run found in " + resultsDir + ".");
            return r;
        }
    }

    /// <summary>What a hook may see and do: the current test and run, cycle count and virtual time, and reads and writes on the target.</summary>
    internal sealed class HookContext
    {
        public ISuiteTarget Target;
        public ExpandedTest Test;
        public RunRecord Run;
        /// <summary>
        /// Cycles and virtual time are read live from the target on each access, not captured when
        /// the context is made.
        /// </summary>
        public long Cycles => Target.Cycles;
        public double VirtualMs => Target.VirtualMs;
        public object Read(string tag) => Target.Read(tag);
        /// <summary>
        /// Hook writes always pass bypassScreen true, unlike writes made with the default.
        /// </summary>
        public void Write(string tag, JToken value) => Target.Write(tag, value, bypassScreen: true);
    }

    /// <summary>Samples collected per signal during a step, with the time of the last sample read.</summary>
    internal sealed class StepBuffer
    {
        /// <summary>
        /// Signal names are matched case-sensitively.
        /// </summary>
        public Dictionary<string, List<Sample>> Series = new Dictionary<string, List<Sample>>(StringComparer.Ordinal);
        public bool Failed;
        /// <summary>
        /// Starts at negative infinity so any first sample time is later than it.
        /// </summary>
        public double LastSampleMs = double.NegativeInfinity;
    }
}
