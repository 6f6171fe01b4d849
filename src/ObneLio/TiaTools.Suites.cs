/*
 * Registers five online tools: offline plant-model simulation, test suites run against a PLCSIM
 * Advanced instance, instance control, tag access and single plain tests. Plant models come
 * through LoadModel, either as inline JSON or as a path. Suite runs go through SuiteRunner and are
 * saved by RunStore. A run stopped at its time budget is kept in _pausedRuns under its results
 * folder, so a later run call continues the same runner. All instance and tag access goes through
 * one cached interface per name, and every target shares _plcsimWatch, so state transitions from
 * tools and test runs are seen in one place.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;
using ObneLio.Targets;
using ObneLio.TestSuites;
using ObneLio.Traceability;

namespace ObneLio
{
    // Plant models, test suites and PLCSIM Advanced (group online).
    internal sealed partial class TiaTools
    {
        /// <summary>
        /// NoNull uses this serializer so that null members of an anonymous result are dropped. For
        /// example, RunSummary's note only appears when one is given.
        /// </summary>
        private static readonly JsonSerializer NoNulls = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        /// <summary>
        /// One watch is shared by the instance tool and by every PlcsimTarget built here, so
        /// Since() sees transitions caused by test runs as well as by direct state calls.
        /// </summary>
        private readonly PlcsimStateWatch _plcsimWatch = new PlcsimStateWatch();
        /// <summary>
        /// Names compare case-insensitively, so "PLC1" and "plc1" share one interface and one watch
        /// subscription.
        /// </summary>
        private readonly Dictionary<string, object> _plcsimInstances = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>State changes that these tools asked for: a requested stop needs no explanation.</summary>
        private readonly HashSet<PlcsimTransition> _plcsimRequested = new HashSet<PlcsimTransition>();
        /// <summary>Suite runs paused at their time budget, by results folder: the runner keeps the test it stopped in.</summary>
        private readonly Dictionary<string, (SuiteRunner Runner, RunRecord Run)> _pausedRuns =
            new Dictionary<string, (SuiteRunner, RunRecord)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the state actions of tia_plcsim_instances to the instance method that is called
        /// with the timeout. Actions missing here fall through to the set_ip, delete, info and
        /// create branches.
        /// </summary>
        private static readonly Dictionary<string, string> PlcsimStateCalls = new Dictionary<string, string>
        {
            ["power_on"] = "PowerOn", ["power_off"] = "PowerOff", ["run"] = "Run", ["stop"] = "Stop", ["memory_reset"] = "MemoryReset",
        };

        /// <summary>
        /// Each registration gives the tool name, the group, a description, a parameter schema
        /// written with unquoted keys and single quotes, and the handler.
        /// </summary>
        private void AddSuiteTools()
        {
            // duration_ms, step_ms and trace_ms accept numbers or strings because SuiteDuration.Ms
            // parses both, as with the default "60s".
            Add("tia_plant_model", "online", "Plant models (format obnelio-plant/1, path or inline JSON): action=validate|describe, or simulate offline for duration_ms in steps of step_ms with constant PLC outputs (inputs), faults at at_ms, checks (expect_range / expect_rate / expect_eventually as in suite steps) and charts (CSV + SVG) of the signals into out_dir.",
                "{action:{type:'string',enum:['validate','describe','simulate']},model:{type:['string','object']},duration_ms:{type:['number','string']},step_ms:{type:['number','string']}," +
                "inputs:{type:'object'},faults:{type:'array'},checks:{type:'array'},signals:{type:'array',items:{type:'string'}},out_dir:{type:'string'},seed:{type:'integer'}}", PlantModelTool);
            Add("tia_test_suite", "online", "Test suites (format obnelio-test-suite, the suite file): validate, expand, run on a PLCSIM Advanced instance (suite.plcsim_instance or instance; pauses after time_budget_s, run again continues), abort, results (runs, or one run_id), report (html, md, xlsx into the run folder), import_plain (plain test files in sources -> the suite file), import_results (result_<test> files in folder -> a recorded run).",
                "{action:{type:'string',enum:['validate','expand','run','abort','results','report','import_plain','import_results']},suite:{type:'string'},instance:{type:'string'},run_id:{type:'string'}," +
                "select:{type:'array',items:{type:'string'}},only_failed:{type:'boolean'},time_budget_s:{type:'number'},results_dir:{type:'string'},reason:{type:'string'},formats:{type:'array',items:{type:'string'}},title:{type:'string'}," +
                "sources:{type:'array',items:{type:'string'}},name:{type:'string'},cycle_time_ms:{type:'number'},folder:{type:'string'}}", TestSuiteTool);
            Add("tia_plcsim_instances", "online", "PLCSIM Advanced instances: list, info, create, power_on, power_off, run, stop, memory_reset, set_ip (ip, subnet, gateway), network_mode (mode to set), delete. name = the instance.",
                "{action:{type:'string',enum:['list','info','create','power_on','power_off','run','stop','memory_reset','set_ip','network_mode','delete']},name:{type:'string'},timeout_ms:{type:'integer'}," +
                "ip:{type:'string'},subnet:{type:'string'},gateway:{type:'string'},mode:{type:'string'}}", PlcsimInstancesTool);
            Add("tia_plcsim_tags", "online", "Tags of a PLCSIM Advanced instance: list, read (tags), write (values {tag: value}; type = Bool, Int16, Int32, Float or Double, else the tag's own type).",
                "{action:{type:'string',enum:['list','read','write']},instance:{type:'string'},tags:{type:'array',items:{type:'string'}},values:{type:'object'},type:{type:'string'}}", PlcsimTagsTool);
            Add("tia_plcsim_test", "online", "Runs a plain test ({\"steps\":[...]}, a path or inline) on a PLCSIM Advanced instance in single cycles, with an optional plant_model driving the tags and a trace of tags / model:signals every trace_ms. Writes result_<test>.txt (read back by tia_test_suite import_results) and the trace as CSV + SVG into results_dir (default: the test's folder).",
                "{instance:{type:'string'},test:{type:['string','object']},plant_model:{type:['string','object']},trace:{type:'array',items:{type:'string'}},trace_ms:{type:['number','string']}," +
                "cycle_time_ms:{type:'number'},results_dir:{type:'string'},time_budget_s:{type:'number'}}", PlcsimTestTool);
        }

        /// <summary>
        /// Converts through NoNulls, so null properties disappear from the JSON instead of
        /// appearing as null.
        /// </summary>
        private static JToken NoNull(object o) => JToken.FromObject(o, NoNulls);

        /// <summary>
        /// Returns null when the key is absent or not an array. Callers rely on this to apply their
        /// own default with ??.
        /// </summary>
        private static List<string> Strings(JObject a, string key) => (a[key] as JArray)?.Select(x => (string)x).ToList();

        /// <summary>
        /// An inline object is loaded as it is and baseDir is not used. Any other token is read as
        /// a string and handed to the loader as a path or JSON text, resolved against baseDir.
        /// </summary>
        private static PlantModel LoadModel(JToken model, string baseDir, ulong? seed)
        {
            if (model is JObject o) return PlantModelLoader.Load(o, seed);
            return PlantModelLoader.LoadFromPathOrJson((string)model, baseDir, seed);
        }

        // ------------------------------------------------------------------ tia_plant_model

        private object PlantModelTool(JObject a)
        {
            // describe is the default action when none is given.
            string action = Str(a, "action") ?? "describe";
            if (a["model"] == null) throw new ArgumentException("model (a path or the model's JSON) is required.");
            // No base folder is passed here, unlike suite and plain-test loading. The seed is
            // optional and only converted when present.
            PlantModel m = LoadModel(a["model"], null, a["seed"] != null ? (ulong?)(ulong)a["seed"] : null);
            switch (action)
            {
                // valid is constant true: reaching this line means loading did not throw, so any
                // rejection has to come from the loader as an exception.
                case "validate": return new { valid = true, name = m.Name, blocks = m.Blocks.Count, plc_outputs = m.PlcOutputs, plc_inputs = m.PlcInputs };
                case "describe": return m.Describe();
                case "simulate": return Simulate(m, a);
                default: throw new ArgumentException("action must be validate, describe or simulate.");
            }
        }

        /// <summary>
        /// Steps the model from 0 to the duration with the same PLC outputs throughout, applying
        /// faults in time order and recording every signal after each step. Afterwards it evaluates
        /// each check against the recorded series and optionally writes a CSV and SVG chart.
        /// </summary>
        private static object Simulate(PlantModel m, JObject a)
        {
            // The duration defaults to 60 s and the step to 1000 ms. Both go through
            // SuiteDuration.Ms, so "2s" and 2000 give the same value.
            double duration = SuiteDuration.Ms(a["duration_ms"] ?? "60s");
            double step = a["step_ms"] != null ? SuiteDuration.Ms(a["step_ms"]) : 1000;
            if (step <= 0) throw new ArgumentException("step_ms must be above 0.");
            // inputs holds the raw scalar of each property, for example {"pump": true} gives pump
            // = true. The same dictionary is passed to every step.
            var inputs = (a["inputs"] as JObject)?.Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value) ?? new Dictionary<string, object>();
            // Faults are sorted by at_ms, and a missing at_ms counts as 0. OrderBy is stable, so
            // faults with equal times keep their listed order.
            var faults = (a["faults"] as JArray)?.OfType<JObject>().OrderBy(f => (double?)f["at_ms"] ?? 0).ToList() ?? new List<JObject>();
            var traj = new Trajectory(step);
            // A step of 0 ms hands the inputs to the model before the sample at time 0 is
            // recorded.
            m.Step(inputs, 0);
            traj.Record(0, m.Signals(), true);
            int next = 0;
            // The 1e-9 margin stops floating-point rounding from adding one tiny extra step when
            // TimeMs is a hair below the duration.
            while (m.TimeMs < duration - 1e-9)
            {
                while (next < faults.Count && ((double?)faults[next]["at_ms"] ?? 0) <= m.TimeMs + 1e-9) m.ApplyFault(faults[next++]);
                // Faults due at or before the current time are applied before each step. A fault
                // at 2500 with a step of 1000 therefore takes effect at 3000. A fault at or after
                // the duration is never applied, because the loop ends first. The last step is cut
                // short: with a duration of 2500 and a step of 1000, the amounts passed are 1000,
                // 1000 and 500.
                m.Step(inputs, Math.Min(step, duration - m.TimeMs));
                traj.Record(m.TimeMs, m.Signals(), true);
            }

            // Each check object may hold any of the three kinds, each naming several signals, and
            // every kind and signal pair yields its own result entry.
            var checks = new List<Dictionary<string, object>>();
            foreach (JObject c in (a["checks"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                foreach (string kind in new[] { "expect_range", "expect_rate", "expect_eventually" })
                    foreach (JProperty p in (c[kind] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                    {
                        var s = traj.Series(p.Name);
                        // The tolerance belongs to the check object, defaults to 0 and applies to
                        // every signal in it.
                        double tol = (double?)c["tolerance"] ?? 0;
                        // A rate check takes window_ms from the signal's own entry first, then
                        // from the check object. An eventually check searches from 0 up to
                        // within_ms, or over the whole duration when within_ms is absent.
                        CheckResult r =
                            kind == "expect_range" ? TrajectoryChecks.Range(s, ValueCondition.Parse(p.Value, tol, p.Name)) :
                            kind == "expect_rate" ? TrajectoryChecks.Rate(s, (double?)p.Value["max_per_hour"], (double?)p.Value["min_per_hour"],
                                (double?)p.Value["max_abs_per_hour"], (double?)(p.Value["window_ms"] ?? c["window_ms"])) :
                            TrajectoryChecks.Eventually(s, ValueCondition.Parse(p.Value, tol, p.Name), 0, c["within_ms"] != null ? SuiteDuration.Ms(c["within_ms"]) : duration);
                        // Each result is tagged with its kind and signal so that entries from one
                        // check object can be told apart.
                        var j = r.ToJson();
                        j["check"] = kind;
                        j["signal"] = p.Name;
                        checks.Add(j);
                    }

            // files stays null when out_dir is not given, and then nothing is written.
            string[] files = null;
            // The files are named after the model under out_dir, with "plant" used when the model
            // has no name. The signals parameter chooses the charted columns.
            if (Str(a, "out_dir") != null)
                files = TrajectoryChart.WriteFiles(Path.Combine(Str(a, "out_dir"), TrajectoryChart.SafeName(m.Name ?? "plant")),
                    TraceTable.From(traj, Strings(a, "signals")), null, new ChartOptions { Title = m.Name ?? "plant model", Subtitle = "offline simulation" });
            // ok is true when there are no checks, since All over an empty list is true. Final
            // signals are sorted case-insensitively and rounded to 6 decimals. Event times use the
            // invariant culture.
            return new
            {
                name = m.Name,
                time_ms = m.TimeMs,
                samples = traj.Count,
                ok = checks.All(c => (bool)c["ok"]),
                checks,
                signals = m.Signals().OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(kv => kv.Key, kv => Math.Round(kv.Value, 6)),
                plc_values = m.PlcValues(),
                events = m.EventLog.Select(e => e.Key.ToString(CultureInfo.InvariantCulture) + " ms: " + e.Value),
                files,
            };
        }

        // ------------------------------------------------------------------ tia_test_suite

        private object TestSuiteTool(JObject a)
        {
            // validate is the default action.
            string action = Str(a, "action") ?? "validate";
            // import_plain is handled before the suite is loaded, because it creates the suite
            // file rather than reading it.
            if (action == "import_plain") return ImportPlain(a);
            string path = Str(a, "suite") ?? throw new ArgumentException("suite (the suite file) is required.");
            // Every other action loads and expands the suite and resolves the results folder
            // first, so they all share these three values.
            Suite suite = Suite.Load(path);
            List<ExpandedTest> tests = suite.Expand();
            // results_dir, when given, takes the place of the folder derived from the suite's
            // path.
            string resultsDir = RunStore.ResultsDir(suite.Path, Str(a, "results_dir"));
            switch (action)
            {
                case "validate":
                    // valid only reflects error problems, but problems lists every one of them,
                    // warnings included.
                    return new { suite = suite.Name, valid = !suite.HasErrors, tests = tests.Count, problems = suite.Problems.Select(p => p.ToString()) };
                case "expand":
                    // NoNull drops null members, so expect_fail only appears for tests expected to
                    // fail, with an empty string when no reason is given.
                    return new
                    {
                        suite = suite.Name,
                        problems = suite.Problems.Select(p => p.ToString()),
                        tests = tests.Select(t => NoNull(new
                        {
                            id = t.Id, name = t.Name, requirements = t.Requirements, not_applicable = t.NotApplicable,
                            expect_fail = t.ExpectFail ? t.ExpectFailReason ?? "" : null, use_model = t.UseModel, trace = t.Trace,
                            steps = t.Steps.Select(s => new { origin = s.Origin, step = s.Step }),
                        })),
                    };
                case "run": return RunSuite(suite, tests, resultsDir, a);
                case "abort": return AbortRun(suite, tests, resultsDir, a);
                case "results":
                    // With a run_id, only that run is summarized. Without one, every stored run is
                    // listed with its nonzero counts.
                    if (Str(a, "run_id") != null) return RunSummary(RunStore.Resolve(resultsDir, Str(a, "run_id"), false), resultsDir);
                    return new
                    {
                        results_dir = resultsDir,
                        runs = RunStore.List(resultsDir).Select(r => new
                        {
                            run_id = r.RunId, status = r.Status, source = r.Source, started_utc = r.StartedUtc,
                            counts = r.Counts().Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value),
                        }),
                    };
                case "report":
                {
                    RunRecord run = RunStore.Resolve(resultsDir, Str(a, "run_id"), false);
                    // A traceability matrix is built only when the suite names a requirements
                    // file, which is resolved against the suite's folder.
                    JObject trace = suite.RequirementsFile != null
                        ? TraceMatrix.Build(suite, tests, RequirementSet.Load(Path.Combine(suite.BaseDir, suite.RequirementsFile)), run) : null;
                    JObject data = SuiteReport.BuildData(run, suite, DateTime.UtcNow, Str(a, "title"), trace);
                    // The reports are written into the run's own folder. Unless formats narrows
                    // it, html, md and xlsx are all produced.
                    var written = SuiteReport.Write(data, RunStore.RunDir(resultsDir, run.RunId), Strings(a, "formats") ?? new List<string> { "html", "md", "xlsx" });
                    return new { run_id = run.RunId, verdict = (string)data["verdict"], sha256 = written.hash, files = written.files };
                }
                case "import_results":
                {
                    string folder = Str(a, "folder") ?? throw new ArgumentException("folder (with the result_<test> files) is required.");
                    var notes = new List<string>();
                    // The imported results get a fresh run id based on the current time, so an
                    // import never overwrites an existing run.
                    RunRecord run = PlainImport.ImportResults(suite, tests, folder, RunStore.NewRunId(resultsDir, DateTime.UtcNow), notes);
                    // Describe runs before the import notes are appended, and the record is only
                    // saved once both are in place.
                    Describe(run, suite, tests);
                    run.Notes.AddRange(notes);
                    RunStore.Save(resultsDir, run);
                    return RunSummary(run, resultsDir);
                }
                default: throw new ArgumentException("action must be validate, expand, run, abort, results, report, import_plain or import_results.");
            }
        }

        /// <summary>
        /// Copies the suite's identity, the tool version and the machine name into the record. Runs
        /// and imports are described the same way, so their reports show the same fields.
        /// </summary>
        private static void Describe(RunRecord run, Suite suite, List<ExpandedTest> tests)
        {
            run.Suite = new RunRecord.SuiteInfo
            {
                Name = suite.Name, Path = suite.Path, Sha256 = suite.Sha256, Project = suite.Project, Plc = suite.Plc, Cpu = suite.Cpu,
                ProgramVersion = suite.ProgramVersion, Description = suite.Description, TestCount = tests.Count,
            };
            run.ObneLioVersion = AppInfo.Version;
            run.Machine = Environment.MachineName;
        }

        /// <summary>
        /// Starts a new run unless one for this results folder is paused, in which case it
        /// continues that run. The deadline is computed on every call, so each continuation gets a
        /// fresh budget.
        /// </summary>
        private object RunSuite(Suite suite, List<ExpandedTest> tests, string resultsDir, JObject a)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds((double?)a["time_budget_s"] ?? 120);
            // When a paused run exists, the arguments of this call other than the time budget are
            // not used. The runner keeps the tests, target and selection it started with.
            if (!_pausedRuns.TryGetValue(resultsDir, out var live))
            {
                // Suite errors only block new runs. A paused run continues even if the suite file
                // has since gained errors.
                if (suite.HasErrors)
                    throw new ArgumentException("The suite has errors (see action=validate): " + string.Join("; ", suite.Problems.Where(p => p.Severity == "error").Take(5)));
                // The instance argument takes precedence over the one in the suite.
                string instance = Str(a, "instance") ?? suite.Instance ?? throw new ArgumentException("instance (or suite.plcsim_instance) is required.");
                var notes = new List<string>();
                // only_failed must be a JSON boolean true. A string such as "true" is ignored and
                // the whole plan runs.
                RunRecord failedFrom = a["only_failed"]?.Type == JTokenType.Boolean && (bool)a["only_failed"] ? RunStore.Resolve(resultsDir, Str(a, "run_id"), true) : null;
                var select = Strings(a, "select");
                // The same notes list is passed to Plan and stored in the record, so planning
                // remarks end up in the run's notes.
                var run = new RunRecord
                {
                    RunId = RunStore.NewRunId(resultsDir, DateTime.UtcNow), Status = "running", StartedUtc = DateTime.UtcNow,
                    Mode = suite.Mode, CycleTimeMs = suite.CycleTimeMs, Planned = SuiteRunner.Plan(tests, select, failedFrom, notes), Notes = notes,
                    Select = new RunRecord.Selection { Tests = select, OnlyFailed = failedFrom != null, FromRun = failedFrom?.RunId },
                };
                Describe(run, suite, tests);
                run.Target["instance"] = instance;
                // The target shares _plcsimWatch, so transitions during the run are also visible
                // to tia_plcsim_instances.
                var target = new PlcsimTarget(instance, _plcsimWatch);
                // Identity tags are read once before any test runs. A failed read becomes a note
                // instead of stopping the run.
                if (suite.IdentityTags.Count > 0)
                {
                    run.Identity = new Dictionary<string, JToken>();
                    foreach (string tag in suite.IdentityTags)
                        try { run.Identity[tag] = JToken.FromObject(target.Read(tag)); }
                        catch (Exception e) { notes.Add("identity tag " + tag + ": " + e.Message); }
                }
                // The plant hook exists only when the suite names a model, and it is added to the
                // hooks ahead of the trace hook.
                var plant = suite.PlantModel != null ? new SuitePlantHook(LoadModel(suite.PlantModel, suite.BaseDir, suite.PlantModelSeed), suite.TraceMs) : null;
                string runDir = RunStore.RunDir(resultsDir, run.RunId);
                var hooks = new List<ISuiteHook>();
                if (plant != null) hooks.Add(plant);
                // The trace hook gets the run folder through a lambda and may receive a null
                // plant.
                hooks.Add(new SuiteTraceHook(() => runDir, suite.TraceMs, plant));
                // Checkpoint saves the record to the results folder whenever the runner calls it,
                // so progress survives between calls.
                var runner = new SuiteRunner(tests, target, run, null, hooks, suite.AllowOutputs) { Plant = plant, Checkpoint = r => RunStore.Save(resultsDir, r) };
                runner.UseScaling(suite.Scaling);
                live = (runner, run);
            }
            // The entry is removed before running. If Run throws, nothing stays paused, and the
            // next run call starts a new run.
            _pausedRuns.Remove(resultsDir);
            // Paused keeps the same runner and record under the folder, so the test it stopped in
            // can continue. Any other outcome ends the run.
            if (live.Runner.Run(deadline) == SuiteRunner.Outcome.Paused)
            {
                _pausedRuns[resultsDir] = live;
                return RunSummary(live.Run, resultsDir, "paused at the time budget: action=run continues it, action=abort ends it");
            }
            return RunSummary(live.Run, resultsDir);
        }

        /// <summary>
        /// A run paused in this process is aborted through its own runner. Otherwise, a stored run
        /// that is still marked running or in progress is ended through a runner without a target.
        /// </summary>
        private object AbortRun(Suite suite, List<ExpandedTest> tests, string resultsDir, JObject a)
        {
            string why = Str(a, "reason") ?? "by request";
            if (_pausedRuns.TryGetValue(resultsDir, out var paused))
            {
                _pausedRuns.Remove(resultsDir);
                paused.Runner.Abort(why);
                return RunSummary(paused.Run, resultsDir);
            }
            RunRecord run = RunStore.Resolve(resultsDir, Str(a, "run_id"), false);
            // A run that has finished, been aborted or been imported cannot be aborted again.
            if (run.Status != "running" && run.Status != "in_progress")
                throw new InvalidOperationException("Run " + run.RunId + " is " + run.Status + "; only a paused or running run can be aborted.");
            // The runner that held this run ended with an earlier ObneLio process: its test cannot go on and ends as not run.
            run.Cursor.InTest = false;
            // With no test in progress, Abort on this bare runner only marks the remaining tests
            // and saves through Checkpoint.
            run.Current = null;
            new SuiteRunner(tests, null, run) { Checkpoint = r => RunStore.Save(resultsDir, r) }.Abort(why);
            return RunSummary(run, resultsDir);
        }

        /// <summary>
        /// Counts of zero are dropped. Failed steps are listed only for tests that have any, and
        /// only observations whose Ok is false are included, so a null Ok is left out.
        /// </summary>
        private static JToken RunSummary(RunRecord run, string resultsDir, string note = null)
        {
            return NoNull(new
            {
                run_id = run.RunId,
                status = run.Status,
                source = run.Source,
                run_dir = RunStore.RunDir(resultsDir, run.RunId),
                note,
                counts = run.Counts().Where(kv => kv.Value > 0).ToDictionary(kv => kv.Key, kv => kv.Value),
                tests = run.Tests.Select(t => new
                {
                    id = t.Id, status = t.Status, error = t.Error, note = t.Note,
                    failed_steps = t.FailedSteps.Any() ? t.FailedSteps.Select(s => new
                    {
                        step = s.Index, name = s.Name, error = s.Error,
                        observed = s.Observed?.Where(o => o.Value.Ok == false).ToDictionary(o => o.Key, o => new { value = o.Value.Value, expected = o.Value.Expected, why = o.Value.Why }),
                    }) : null,
                    trace = t.Trace?.Csv,
                }),
                notes = run.Notes.Count > 0 ? run.Notes : null,
            });
        }

        /// <summary>
        /// Converts the plain test files into suite JSON and writes it to the suite path, replacing
        /// an existing file. The conversion report is returned.
        /// </summary>
        private static object ImportPlain(JObject a)
        {
            var sources = Strings(a, "sources") ?? throw new ArgumentException("sources (plain test files) are required.");
            string path = Str(a, "suite") ?? throw new ArgumentException("suite (where to save the converted suite) is required.");
            var rep = new PlainImport.Report();
            JObject suite = PlainImport.Convert(sources, new PlainImport.Options { SuiteName = Str(a, "name"), Instance = Str(a, "instance"), CycleTimeMs = (double?)a["cycle_time_ms"] }, rep);
            // UTF8Encoding(false) writes the file without a byte order mark.
            File.WriteAllText(path, suite.ToString(Formatting.Indented), new UTF8Encoding(false));
            return new
            {
                suite = Path.GetFullPath(path), tests = rep.Tests, steps_before = rep.StepsBefore, steps_after = rep.StepsAfter,
                fixtures = rep.Fixtures, notes = rep.Notes, not_equivalent = rep.NotEquivalent,
            };
        }

        // ------------------------------------------------------------------ PLCSIM Advanced

        /// <summary>The interface to an instance, made once per name, so the state watch subscribes once.</summary>
        private object PlcsimInstance(string name)
        {
            // Cached interfaces are reused, which keeps one watch subscription per name.
            if (_plcsimInstances.TryGetValue(name, out object inst)) return inst;
            // The interface is obtained by method name through PlcsimApi, and the name is passed
            // unchanged.
            inst = PlcsimApi.Call(PlcsimApi.Manager, "CreateInterface", name);
            _plcsimWatch.Attach(inst, name);
            return _plcsimInstances[name] = inst;
        }

        /// <summary>
        /// list and network_mode work on the manager and need no name. Every other action resolves
        /// the instance, performs its call and returns a snapshot of its state, except delete,
        /// which returns right away.
        /// </summary>
        private object PlcsimInstancesTool(JObject a)
        {
            string action = Str(a, "action") ?? "list";
            if (action == "list")
                return ((IEnumerable)PlcsimApi.Get(PlcsimApi.Manager, "RegisteredInstanceInfo")).Cast<object>()
                    .Select(i => new { id = PlcsimApi.Field(i, "ID"), name = PlcsimApi.Field(i, "Name") }).ToList();
            if (action == "network_mode")
            {
                // mode is only set when given, so network_mode without one just reports the
                // current mode.
                if (Str(a, "mode") != null) PlcsimApi.Set(PlcsimApi.Manager, "NetworkMode", Str(a, "mode"));
                return new { network_mode = PlcsimApi.Get(PlcsimApi.Manager, "NetworkMode").ToString() };
            }
            string name = Str(a, "name") ?? throw new ArgumentException("name (the instance) is required.");
            // The timeout, 60 s by default, is only passed to the state calls.
            uint timeout = (uint?)a["timeout_ms"] ?? 60000;
            if (action == "create")
            {
                // The newly registered interface takes the place of any cached one, so
                // PlcsimInstance below returns it and info follows.
                object created = PlcsimApi.Call(PlcsimApi.Manager, "RegisterInstance", name);
                _plcsimWatch.Attach(created, name);
                _plcsimInstances[name] = created;
            }
            object inst = PlcsimInstance(name);
            object result = null;
            if (PlcsimStateCalls.TryGetValue(action, out string call))
            {
                // Transitions seen from just before the call are recorded as requested, so a stop
                // asked for here is not later analyzed as unexpected.
                DateTime before = DateTime.UtcNow;
                result = PlcsimApi.Call(inst, call, timeout);
                _plcsimRequested.UnionWith(_plcsimWatch.Since(before));
            }
            else if (action == "set_ip")
            {
                // ip is checked before the address object is built. subnet and gateway have
                // defaults.
                object ip = Activator.CreateInstance(PlcsimApi.ApiType("SIPSuite4"), Str(a, "ip") ?? throw new ArgumentException("ip is required."),
                    Str(a, "subnet") ?? "255.255.255.0", Str(a, "gateway") ?? "0.0.0.0");
                PlcsimApi.Call(inst, "SetIPSuite", 0u, ip, true);
            }
            else if (action == "delete")
            {
                // The cache entry is dropped with the registration, and no snapshot is returned
                // since the instance is gone.
                PlcsimApi.Call(inst, "UnregisterInstance");
                _plcsimInstances.Remove(name);
                return new { deleted = name };
            }
            else if (action != "info" && action != "create")
                throw new ArgumentException("action must be list, info, create, power_on, power_off, run, stop, memory_reset, set_ip, network_mode or delete.");

            // For every other action, the snapshot reads the instance's name, id, state, mode and
            // time after the action.
            string mode = PlcsimApi.Get(inst, "OperatingMode")?.ToString();
            // All transitions ever seen for this name are collected, and only the last 10 are
            // returned.
            var seen = _plcsimWatch.Since(DateTime.MinValue).Where(t => string.Equals(t.Instance, name, StringComparison.OrdinalIgnoreCase)).ToList();
            PlcsimTransition last = seen.LastOrDefault();
            return NoNull(new
            {
                name = PlcsimApi.Get(inst, "Name"),
                id = PlcsimApi.Get(inst, "ID"),
                result = result?.ToString(),
                operating_state = PlcsimApi.Get(inst, "OperatingState").ToString(),
                operating_mode = mode,
                system_time = PlcsimApi.Get(inst, "SystemTime"),
                transitions = seen.Skip(Math.Max(0, seen.Count - 10)).Select(t => t.ToString()),
                ip = action == "set_ip" ? PlcsimApi.Get(inst, "ControllerIPSuite4") : null,
                likely_cause = last != null && last.IsUnexpectedStop && !_plcsimRequested.Contains(last) ? PlcsimStateWatch.Analyze(last, new PlcsimSettings { Mode = mode }) : null,
            });
        }

        private object PlcsimTagsTool(JObject a)
        {
            string action = Str(a, "action") ?? "list";
            object inst = PlcsimInstance(Str(a, "instance") ?? throw new ArgumentException("instance is required."));
            switch (action)
            {
                case "list":
                    // The tag list is refreshed before TagInfos is read, so tags from a newly
                    // loaded program appear.
                    PlcsimApi.Call(inst, "UpdateTagList");
                    return ((IEnumerable)PlcsimApi.Get(inst, "TagInfos")).Cast<object>()
                        .Select(t => new { name = PlcsimApi.Field(t, "Name"), type = PlcsimApi.Field(t, "PrimitiveDataType")?.ToString() }).ToList();
                case "read":
                    return ReadTags(inst, Strings(a, "tags") ?? throw new ArgumentException("tags is required."));
                case "write":
                    var values = a["values"] as JObject ?? throw new ArgumentException("values ({tag: value}) is required.");
                    foreach (JProperty p in values.Properties())
                    {
                        // An explicit type applies to every tag written. Without one, each tag is
                        // read first and its Type picks the method, for example Int16 calls
                        // WriteInt16.
                        string type = Str(a, "type") ?? PlcsimApi.Field(PlcsimApi.Call(inst, "Read", p.Name), "Type").ToString();
                        // The raw JSON scalar is passed as the value.
                        PlcsimApi.Call(inst, "Write" + type, p.Name, ((JValue)p.Value).Value);
                    }
                    // Tags are read back after writing, so the reply shows the values the instance
                    // holds.
                    return ReadTags(inst, values.Properties().Select(p => p.Name).ToList());
                default: throw new ArgumentException("action must be list, read or write.");
            }
        }

        /// <summary>A tag's value is the field of its data value that its Type names.</summary>
        private static Dictionary<string, object> ReadTags(object inst, List<string> tags)
        {
            var d = new Dictionary<string, object>();
            foreach (string tag in tags)
            {
                object v = PlcsimApi.Call(inst, "Read", tag);
                // For example, a value whose Type is Float yields its Float field.
                d[tag] = PlcsimApi.Field(v, PlcsimApi.Field(v, "Type").ToString());
            }
            return d;
        }

        // ------------------------------------------------------------------ tia_plcsim_test

        private object PlcsimTestTool(JObject a)
        {
            string instance = Str(a, "instance") ?? throw new ArgumentException("instance is required.");
            JToken test = a["test"] ?? throw new ArgumentException("test (a plain test file or its JSON) is required.");
            // A string is a file path unless, once leading whitespace is trimmed, it starts with
            // "{". In that case it is treated as the test's JSON text, like an object.
            string src = test.Type == JTokenType.String && !((string)test).TrimStart().StartsWith("{") ? Path.GetFullPath((string)test) : null;
            // Without results_dir, an inline test has no folder, and no result or trace files are
            // written.
            string dir = Str(a, "results_dir") ?? (src != null ? Path.GetDirectoryName(src) : null);
            string tmp = null;
            // Convert takes file paths, so an inline test is first written to a temporary folder
            // as test.json.
            if (src == null)
            {
                tmp = Path.Combine(Path.GetTempPath(), "obnelio-test-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tmp);
                File.WriteAllText(src = Path.Combine(tmp, "test.json"), test.Type == JTokenType.String ? (string)test : test.ToString());
            }
            var rep = new PlainImport.Report();
            JObject converted;
            try { converted = PlainImport.Convert(new[] { src }, new PlainImport.Options { ExtractFixtures = false, Instance = instance, CycleTimeMs = (double?)a["cycle_time_ms"] }, rep); }
            finally { if (tmp != null) Directory.Delete(tmp, true); }
            // A test whose conversion is not equivalent is refused instead of being run in a
            // changed form.
            if (rep.NotEquivalent.Count > 0) throw new ArgumentException("The test cannot run: " + string.Join("; ", rep.NotEquivalent));
            // Relative paths in the converted suite resolve against the results folder, or the
            // current folder when there is none.
            Suite suite = Suite.Parse(converted, dir ?? Environment.CurrentDirectory);
            List<ExpandedTest> tests = suite.Expand();

            // A plant model path is resolved against the same folder, without a seed.
            PlantModel model = a["plant_model"] != null ? LoadModel(a["plant_model"], dir, null) : null;
            var hook = new PlainTestHook(model, Strings(a, "trace") ?? new List<string>(), a["trace_ms"] != null ? SuiteDuration.Ms(a["trace_ms"]) : 1000);
            // This record only exists for this call. No Checkpoint is set, so nothing is saved to
            // a run store.
            var run = new RunRecord { Planned = tests.Select(t => t.Id).ToList() };
            var runner = new SuiteRunner(tests, new PlcsimTarget(instance, _plcsimWatch), run, null, new ISuiteHook[] { hook }, suite.AllowOutputs);
            double budget = (double?)a["time_budget_s"] ?? 120;
            string aborted = null;
            // A plain test cannot be continued later. Running out of budget aborts it, and the
            // reason is carried into every result as aborted.
            if (runner.Run(DateTime.UtcNow.AddSeconds(budget)) == SuiteRunner.Outcome.Paused)
                runner.Abort(aborted = "time budget of " + budget.ToString(CultureInfo.InvariantCulture) + " s used up");

            var results = new JArray();
            foreach (TestResult r in run.Tests)
            {
                var files = new List<string>();
                // Chart files are written only when there is a folder and the hook recorded a
                // table for the test, which requires trace tags.
                if (dir != null && hook.Tables.TryGetValue(r.Id, out TraceTable table))
                    files.AddRange(TrajectoryChart.WriteFiles(Path.Combine(dir, "trace_" + TrajectoryChart.SafeName(r.Id)), table, SuiteCharts.Windows(r),
                        new ChartOptions { Title = r.Id, Subtitle = "PLCSIM instance " + instance }));
                JToken result = PlainResult(r, instance, aborted, files);
                if (dir != null)
                {
                    string file = Path.Combine(dir, "result_" + TrajectoryChart.SafeName(r.Id) + ".txt");
                    // The header line holds the local start time, or the current time if the test
                    // never started, followed by the call. The indented JSON comes after it.
                    File.WriteAllText(file, "[" + (r.StartedUtc ?? DateTime.UtcNow).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) +
                        "] call tia_plcsim_test " + instance + "\n" + result.ToString(Formatting.Indented) + "\n", new UTF8Encoding(false));
                    result["file"] = file;
                }
                results.Add(result);
            }
            // A single test returns its result object, and several return an array.
            return results.Count == 1 ? results[0] : results;
        }

        /// <summary>One test's result as PlainImport.ImportResults reads it back; a test that could not run gets an error step.</summary>
        private static JObject PlainResult(TestResult r, string instance, string aborted, List<string> files)
        {
            // The step's VirtualMs is reported as elapsedMs.
            var details = r.Steps.Select(s => new
            {
                name = s.Name, type = s.Type, ok = s.Ok, error = s.Error, values = s.Values, cycles = s.Cycles, elapsedMs = s.VirtualMs,
                observed = s.Observed?.ToDictionary(o => o.Key, o => new { value = o.Value.Value, expected = o.Value.Expected, tolerance = o.Value.Tolerance, ok = o.Value.Ok, why = o.Value.Why }),
            }).Cast<object>().ToList();
            if (r.Error != null) details.Add(new { type = "error", ok = false, error = r.Error });
            // NoNull drops null fields such as aborted, note and trace when they are unset.
            return (JObject)NoNull(new
            {
                test = r.Id, instance, status = r.Status, wallMs = r.WallMs, virtualMs = r.VirtualMs, cycles = r.Cycles, aborted, note = r.Note, details,
                trace = files.Count > 0 ? files : null,
            });
        }

        /// <summary>The plant model driving the tags and the trace recorder of a plain test, joined as one cycle hook.</summary>
        private sealed class PlainTestHook : ISuiteHook, IStepObserver
        {
            private readonly PlantModel _model;
            private readonly List<string> _trace;
            private readonly double _traceMs;
            /// <summary>
            /// The cycle hook and the recorder are rebuilt for each test, so no state carries over
            /// between tests.
            /// </summary>
            private CompositeHook _cycle;
            private TraceRecorder _rec;
            /// <summary>
            /// Trace tables are kept per test id, and PlcsimTestTool charts them after the run.
            /// </summary>
            public readonly Dictionary<string, TraceTable> Tables = new Dictionary<string, TraceTable>();

            public PlainTestHook(PlantModel model, List<string> trace, double traceMs) { _model = model; _trace = trace; _traceMs = traceMs; }

            /// <summary>
            /// The model is reset and its driver started at the test's current virtual time. A
            /// recorder is made only when trace tags are given. Either part may be null inside
            /// CompositeHook.
            /// </summary>
            public void OnTestStart(HookContext ctx)
            {
                IPlcIo io = SuitePlantHook.IoFor(ctx);
                PlantModelDriver driver = null;
                if (_model != null)
                {
                    _model.Reset();
                    driver = new PlantModelDriver(_model, io, _traceMs);
                    driver.Start(ctx.VirtualMs);
                }
                _rec = _trace.Count > 0 ? new TraceRecorder(io, _model, _trace, _traceMs) : null;
                _rec?.Start(ctx.VirtualMs);
                _cycle = new CompositeHook(driver, _rec);
            }

            public void BeforeCycle(HookContext ctx) => _cycle.BeforeCycle();
            public void AfterCycle(HookContext ctx) => _cycle.AfterCycle(ctx.VirtualMs);
            /// <summary>
            /// An extra sample at each step end adds points between the trace_ms samples.
            /// </summary>
            public void OnStepEnd(HookContext ctx) => _rec?.SampleNow(ctx.VirtualMs);
            /// <summary>
            /// A test without a recorder leaves no table.
            /// </summary>
            public void OnTestEnd(HookContext ctx, TestResult result) { if (_rec != null) Tables[result.Id] = _rec.ToTable(); }
        }
    }
}
