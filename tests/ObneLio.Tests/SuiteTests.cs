/*
 * Runs test suites against an in-memory target and a simulated PLC target. StrictTarget keeps tags
 * in a dictionary and advances virtual time on each Cycle. Parse wraps a suite fragment in the
 * obnelio-test-suite envelope and fails on any parse problem. Plant builds a SuitePlantHook from
 * the suite's plant model, and Run expands the tests and requires the runner to complete before a
 * one-minute deadline. The tests cover tolerance, tracing and reports, expansion of includes,
 * fixtures, matrix and scaling, pause and resume, plain import, and the simulator target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;
using ObneLio.Targets;
using ObneLio.TestSuites;
using Xunit;

namespace ObneLio.Tests
{
    public class SuiteTests
    {
        /// <summary>A PLC that knows only the tags it was given and throws on any other, as PLCSIM does.</summary>
        internal sealed class StrictTarget : ISuiteTarget
        {
            /// <summary>
            /// Tag lookup ignores case, so "fill" and "Fill" reach the same entry.
            /// </summary>
            public readonly Dictionary<string, object> Tags = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public double CycleMs = 100;
            /// <summary>
            /// Only the tags passed here exist, and Read and Write throw for any other name.
            /// </summary>
            public StrictTarget(params (string, object)[] tags) { foreach (var (k, v) in tags) Tags[k] = v; }
            /// <summary>
            /// An unknown tag throws instead of returning null, so a suite that touches an
            /// undeclared tag fails.
            /// </summary>
            public object Read(string tag) => Tags.TryGetValue(tag, out var v) ? v : throw new InvalidOperationException("DoesNotExist " + tag);
            public void Write(string tag, JToken value, bool bypassScreen = false)
            { if (!Tags.ContainsKey(tag)) throw new InvalidOperationException("DoesNotExist " + tag); Tags[tag] = ((JValue)value).Value; }
            /// <summary>
            /// A null cycle time falls back to 100 ms.
            /// </summary>
            public void BeginTest(double? cycleTimeMs) { CycleMs = cycleTimeMs ?? 100; }
            public void EndTest() { }
            public void Freeze() { }
            /// <summary>
            /// Each cycle advances virtual time by CycleMs, and no real time passes.
            /// </summary>
            public void Cycle() { VirtualMs += CycleMs; Cycles++; }
            public double VirtualMs { get; private set; }
            public long Cycles { get; private set; }
        }

        /// <summary>
        /// Tank T1 fills from tag Fill and has a 1 m² area. Sensor LT reads T1.level_m and writes
        /// IW_level with a factor of 1000.
        /// </summary>
        static string TankAndSensor(double initialLevel) => "{\"blocks\":[{\"type\":\"Tank\",\"name\":\"T1\",\"inflow\":\"Fill\",\"area_m2\":1,\"initial_level_m\":" + initialLevel + "}," +
            "{\"type\":\"AnalogSensor\",\"name\":\"LT\",\"in\":\"T1.level_m\",\"out\":\"IW_level\",\"factor\":1000}]}";

        /// <summary>
        /// suiteProps is spliced after cycle_time_ms, so it must start with a comma. top goes
        /// before "tests", so it must end with a comma.
        /// </summary>
        static Suite Parse(string suiteProps, string tests, string top = "")
        {
            var s = Suite.Parse(JObject.Parse("{\"format\":\"obnelio-test-suite\",\"version\":1,\"suite\":{\"name\":\"s\",\"cycle_time_ms\":100" +
                suiteProps + "}," + top + "\"tests\":" + tests + "}"), Path.GetTempPath());
            Assert.False(s.HasErrors, string.Join("; ", s.Problems.Select(p => p.ToString())));
            return s;
        }

        /// <summary>
        /// recordMs is handed to the hook and defaults to 1000.
        /// </summary>
        static SuitePlantHook Plant(Suite s, double recordMs = 1000) => new SuitePlantHook(PlantModelLoader.Load((JObject)s.PlantModel), recordMs);

        static RunRecord Run(Suite s, ISuiteTarget target, SuitePlantHook plant, params ISuiteHook[] more)
        {
            // Expand turns matrix entries and fixture uses into concrete tests, and their ids form
            // the planned list.
            var tests = s.Expand();
            var run = new RunRecord { Planned = tests.Select(t => t.Id).ToList() };
            var hooks = new List<ISuiteHook>();
            // The plant hook, when present, goes ahead of the extra hooks and is also set as the
            // runner's Plant.
            if (plant != null) hooks.Add(plant);
            hooks.AddRange(more);
            var runner = new SuiteRunner(tests, target, run, null, hooks) { Plant = plant };
            // A deadline one minute out lets a short suite complete rather than pause.
            Assert.Equal(SuiteRunner.Outcome.Completed, runner.Run(DateTime.UtcNow.AddMinutes(1)));
            return run;
        }

        [Fact]
        public void Expect_range_applies_the_step_tolerance()
        {
            // The constant gives model:x = 5.2. A tolerance of 0.5 allows 4.5–5.5, so the first
            // step passes; 0.1 allows 4.9–5.1, so the second fails.
            var s = Parse(",\"plant_model\":{\"blocks\":[{\"type\":\"Constant\",\"name\":\"C\",\"value\":5.2,\"out\":\"x\",\"kind\":\"internal\"}]}",
                "[{\"id\":\"t\",\"steps\":[{\"expect_range\":{\"model:x\":5},\"tolerance\":0.5},{\"expect_range\":{\"model:x\":5},\"tolerance\":0.1}]}]");
            var steps = Run(s, new StrictTarget(), Plant(s)).Tests.Single().Steps;
            Assert.True(steps[0].Ok);
            Assert.False(steps[1].Ok);
        }

        [Fact]
        public void Traced_run_writes_trace_files_and_a_report_with_known_deviations()
        {
            // The two traced tags are sampled every 500 ms. The top-level requirements declare
            // R-1, which t1 references.
            var s = Parse(",\"plant_model\":" + TankAndSensor(0) + ",\"trace\":[\"IW_level\",\"model:T1.level_m\"],\"trace_ms\":500",
                "[{\"id\":\"t1\",\"requirements\":[\"R-1\"],\"steps\":[{\"set\":{\"Fill\":36}},{\"expect_eventually\":{\"model:T1.level_m\":{\"min\":0.005}},\"within_ms\":5000}," +
                "{\"expect\":{\"IW_level\":4}},{\"wait_ms\":1000},{\"expect_range\":{\"model:T1.level_m\":{\"min\":0,\"max\":1}}}]}," +
                "{\"id\":\"t2\",\"expect_fail\":true,\"steps\":[{\"expect\":{\"IW_level\":99999},\"within_cycles\":3}]}," +
                "{\"id\":\"t3\",\"not_applicable\":\"no hardware\",\"steps\":[{\"wait_ms\":100}]}]", "\"requirements\":[\"R-1\"],");
            // A unique temporary folder for the trace files and report, deleted in the finally
            // block.
            var dir = Path.Combine(Path.GetTempPath(), "obnelio-suite-" + Guid.NewGuid().ToString("N"));
            try
            {
                var plant = Plant(s, 500);
                // The trace hook writes under dir at the suite's trace interval and reads model
                // values from the plant hook.
                var run = Run(s, new StrictTarget(("Fill", 0.0), ("IW_level", 0)), plant, new SuiteTraceHook(() => dir, s.TraceMs, plant));
                // t2's expected failure yields XFAIL, and t3 is not run because it is marked not
                // applicable.
                Assert.Equal(new[] { "PASS", "XFAIL", "N/A" }, run.Tests.Select(t => t.Status));
                // The eventual expectation is recorded as met at 500 ms, the point where the trace
                // shows the level at 0.005.
                Assert.Equal(500, run.Tests[0].Steps[1].Observed["model:T1.level_m"].AtMs);
                // The level rises 0.005 m per 500 ms sample, and the rows stop at 1500 ms, the end
                // of t1's last step.
                Assert.Equal("t_ms,IW_level,model:T1.level_m\n0,0,0\n500,4,0.005\n1000,9,0.01\n1500,14,0.015\n", File.ReadAllText(Path.Combine(dir, "traces", "t1.csv")));

                var data = SuiteReport.BuildData(run, s, DateTime.UtcNow);
                // "md" and "markdown" both yield the one report.md. Charts are written for t1 and
                // t2 but not for the not-applicable t3.
                var files = SuiteReport.Write(data, dir, new[] { "html", "md", "xlsx", "markdown" }).files;
                Assert.Equal(new[] { "charts/t1.svg", "charts/t2.svg", "report-data.json", "report.html", "report.md", "report.xlsx" },
                    files.Select(f => f.Substring(dir.Length + 1).Replace('\\', '/')).OrderBy(f => f, StringComparer.Ordinal));
                // A single expected failure turns the verdict into a pass with known deviations
                // instead of a plain pass.
                Assert.Equal("PASSED WITH KNOWN DEVIATIONS", (string)data["verdict"]);
                // The total counts all three tests, including the not-applicable one.
                Assert.Equal(new[] { 3, 1, 1, 1 }, new[] { "total", "pass", "expected_fail", "not_applicable" }.Select(k => (int)data["summary"][k]));
            }
            finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
        }

        [Fact]
        public void Report_duration_carries_rounded_seconds_into_the_minute()
        {
            // 119600 ms is 119.6 s, which rounds to 120 s and is carried into the minute: 2 min 00
            // s, not 1 min 60 s.
            Assert.Equal("2 min 00 s", SuiteReport.Duration(119600));
        }

        [Fact]
        public void Loaded_suite_expands_includes_fixtures_matrix_and_scaling_and_resumes_after_a_pause()
        {
            var dir = Path.Combine(Path.GetTempPath(), "obnelio-suite-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // The include file supplies fixture "start" with a default sp of 10. It also gives
                // TT* tags a scaling that maps raw 0–27648 to 0–100 engineering units.
                File.WriteAllText(Path.Combine(dir, "inc.json"), "{\"fixtures\":{\"start\":{\"params\":{\"sp\":10},\"steps\":[{\"set\":{\"SP\":\"{{sp}}\"}}]}}," +
                    "\"scaling\":[{\"match\":\"TT*\",\"raw_min\":0,\"raw_max\":27648,\"eng_min\":0,\"eng_max\":100}]}");
                // The matrix v=[1,2] yields two tests, and each passes its v to the fixture as sp.
                File.WriteAllText(Path.Combine(dir, "s.json"), "{\"format\":\"obnelio-test-suite\",\"version\":1,\"include\":[\"inc.json\"],\"tests\":[{\"id\":\"t\",\"matrix\":{\"v\":[1,2]}," +
                    "\"steps\":[{\"use\":\"start\",\"with\":{\"sp\":\"{{v}}\"}},{\"set_eng\":{\"TT1\":50}},{\"expect_eng\":{\"TT1\":50},\"tolerance\":0.5}]}]}");
                var s = Suite.Load(Path.Combine(dir, "s.json"));
                Assert.Empty(s.Problems);
                var tests = s.Expand();
                Assert.Equal(new[] { "t[v=1]", "t[v=2]" }, tests.Select(t => t.Id));
                var st = tests[0].Steps;
                // {{sp}} is replaced by the matrix value 1 as a number, not as a string.
                Assert.Equal("{\"set\":{\"SP\":1}}", st[0].Step.ToString(Newtonsoft.Json.Formatting.None));
                // Origin records which fixture step produced the expanded step.
                Assert.Equal("fixture start step 1", st[0].Origin);
                // 50 engineering units scale to 50 / 100 × 27648 = 13824 raw.
                Assert.Equal("{\"set\":{\"TT1\":13824}}", st[1].Step.ToString(Newtonsoft.Json.Formatting.None));
                // The tolerance scales too, 0.5 × 27648 / 100 = 138.24, and expect_eng becomes a
                // plain expect on raw values.
                Assert.Equal("{\"value\":13824.0,\"tolerance\":138.24}", st[2].Step["expect"]["TT1"].ToString(Newtonsoft.Json.Formatting.None));

                var run = new RunRecord { Planned = tests.Select(t => t.Id).ToList() };
                // This runs with no hooks and no plant, so StrictTarget must declare both tags the
                // steps touch.
                var runner = new SuiteRunner(tests, new StrictTarget(("SP", 0), ("TT1", 0)), run);
                // A deadline already in the past pauses the run with the cursor still on the first
                // test.
                Assert.Equal(SuiteRunner.Outcome.Paused, runner.Run(DateTime.UtcNow.AddSeconds(-1)));
                Assert.Equal("in_progress", run.Status);
                Assert.Equal(0, run.Cursor.TestIndex);
                run.Identity = new Dictionary<string, JToken> { ["Build"] = "2026-05-01T08:00:00+02:00" };
                // The run's identity survives a ToJson/FromJson round trip unchanged.
                Assert.Equal("2026-05-01T08:00:00+02:00", (string)RunRecord.FromJson(run.ToJson()).Identity["Build"]);
                // Calling Run again on the same runner resumes from the cursor and finishes both
                // tests.
                Assert.Equal(SuiteRunner.Outcome.Completed, runner.Run(DateTime.UtcNow.AddMinutes(1)));
                Assert.Equal(new[] { "PASS", "PASS" }, run.Tests.Select(t => t.Status));

                var problems = new List<string>();
                // The brackets are taken literally, so the pattern selects only t[v=1] and reports
                // no problems.
                Assert.Equal(new[] { "t[v=1]" }, SuiteRunner.Plan(tests, new[] { "t[v=1*" }, null, problems));
                Assert.Empty(problems);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void Plain_import_extracts_the_shared_setup_as_a_fixture()
        {
            var dir = Path.Combine(Path.GetTempPath(), "obnelio-plain-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "p.json");
            // The two tests share the same X, the wait step and a differing Y in their first set;
            // only their expect steps differ otherwise.
            File.WriteAllText(path, "{\"tests\":[{\"id\":\"a\",\"steps\":[{\"set\":{\"X\":1,\"Y\":2}},{\"wait_ms\":100},{\"expect\":{\"Z\":1}}]}," +
                "{\"id\":\"b\",\"steps\":[{\"set\":{\"X\":1,\"Y\":3}},{\"wait_ms\":100},{\"expect\":{\"Z\":2}}]}]}");
            try
            {
                var rep = new PlainImport.Report();
                // Convert moves the shared prefix into fixture p_setup and turns the differing
                // values into parameters.
                var suite = PlainImport.Convert(new[] { path }, new PlainImport.Options(), rep);
                string J(JToken t) => t.ToString(Newtonsoft.Json.Formatting.None);
                var fx = suite["fixtures"]["p_setup"];
                // Y becomes a parameter whose default is the first test's value 2, while X, equal
                // in both tests, stays literal.
                Assert.Equal("{\"Y\":2}", J(fx["params"]));
                Assert.Equal("[{\"set\":{\"X\":1,\"Y\":\"{{Y}}\"}},{\"wait_ms\":100}]", J(fx["steps"]));
                // The first test matches the default, so it calls the fixture with no with; the
                // second passes Y=3.
                Assert.Equal("[{\"use\":\"p_setup\"},{\"expect\":{\"Z\":1}}]", J(suite["tests"][0]["steps"]));
                Assert.Equal("[{\"use\":\"p_setup\",\"with\":{\"Y\":3}},{\"expect\":{\"Z\":2}}]", J(suite["tests"][1]["steps"]));
                // Three steps per test before conversion give 6; each test keeps a use and an
                // expect afterwards, giving 4.
                Assert.Equal((6, 4), (rep.StepsBefore, rep.StepsAfter));
                Assert.Empty(rep.NotEquivalent);
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>A running instance of the PLCSIM stand-in (OBNELIO_PLCSIM_API, else the copy beside the tests) with two tags.</summary>
        static object PlcsimInstance(string name)
        {
            // The simulator API is taken from the environment if set, else from the test binaries'
            // folder. Setting the variable affects the whole process.
            if (Environment.GetEnvironmentVariable("OBNELIO_PLCSIM_API") == null)
                Environment.SetEnvironmentVariable("OBNELIO_PLCSIM_API", AppDomain.CurrentDomain.BaseDirectory);
            // A GUID suffix gives each instance a unique name, so repeated runs do not clash.
            var inst = PlcsimApi.Call(PlcsimApi.Manager, "RegisterInstance", name + Guid.NewGuid().ToString("N"));
            PlcsimApi.Call(inst, "PowerOn", 1000);
            PlcsimApi.Call(inst, "Run", 1000);
            // Seeds the two tags the plant suite reads and writes.
            PlcsimApi.Call(inst, "WriteDouble", "Fill", 0.0);
            PlcsimApi.Call(inst, "WriteInt16", "IW_level", 0);
            return inst;
        }

        [Fact]
        public void Plcsim_target_runs_a_plant_suite_in_single_steps_and_restores_the_mode()
        {
            var inst = PlcsimInstance("suite");
            var target = new PlcsimTarget((string)PlcsimApi.Get(inst, "Name"));
            // A snapshot of the instance clock, used to measure how much simulated time the run
            // advances.
            var clock0 = (DateTime)PlcsimApi.Get(inst, "SystemTime");
            var since = DateTime.UtcNow;
            var s = Parse(",\"plant_model\":" + TankAndSensor(2),
                "[{\"id\":\"t1\",\"steps\":[{\"set\":{\"Fill\":36}},{\"wait_ms\":\"1s\"},{\"expect\":{\"IW_level\":{\"value\":2010,\"tolerance\":5}}}]}]");
            var plant = Plant(s);
            var t1 = Run(s, target, plant).Tests.Single();
            Assert.Equal("PASS", t1.Status);
            // The 1 s wait at 100 ms cycles takes exactly 10 cycles.
            Assert.Equal((1000.0, 10L), (t1.Steps[1].VirtualMs, t1.Steps[1].Cycles));
            // The instance's tag holds 2009, inside the tolerance around 2010.
            Assert.Equal((short)2009, PlcsimApi.Field(PlcsimApi.Call(inst, "Read", "IW_level"), "Int16"));
            Assert.Null(plant.BatchNote);
            // The instance clock advanced by the 1000 ms of virtual time, not by wall time.
            Assert.Equal(1000, ((DateTime)PlcsimApi.Get(inst, "SystemTime") - clock0).TotalMilliseconds);
            Assert.Equal(22, target.Watch.FreezeStepsSince(since));
            // The target restores the instance to Default mode once the run ends.
            Assert.Equal("Default", PlcsimApi.Get(inst, "OperatingMode").ToString());
        }

        [Fact]
        public void Plcsim_target_reports_a_stopped_instance_as_not_running_with_the_likely_cause()
        {
            var inst = PlcsimInstance("stop");
            var target = new PlcsimTarget((string)PlcsimApi.Get(inst, "Name"));
            // The test starts with 50 ms cycles, and one cycle succeeds before the instance is
            // stopped.
            target.BeginTest(50);
            target.Cycle();
            PlcsimApi.Call(inst, "Stop", 1000);
            // Stopping the instance from outside makes the next cycle throw, with a message naming
            // the mode history and pointing to the maximum cycle time.
            var e = Assert.Throws<InvalidOperationException>(() => target.Cycle());
            Assert.Contains("is not running (Stop; " + target.Name + ": Freeze -> Stop", e.Message);
            Assert.Contains("maximum cycle time", e.Message);
            // The failed cycle is not counted, so virtual time and the cycle count stay at one
            // cycle.
            Assert.Equal((50.0, 1L), (target.VirtualMs, target.Cycles));
            // EndTest still restores Default mode after the failure.
            target.EndTest();
            Assert.Equal("Default", PlcsimApi.Get(inst, "OperatingMode").ToString());
        }
    }
}
