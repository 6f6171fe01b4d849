/*
 * Drives the governed tool entry point end to end against simulator instances. Each test makes a
 * TestEnv and builds tools under a forced Pro licence with Pro. It then calls CallGoverned through
 * Call, which demands success and parses the JSON reply, or through Error, which demands failure
 * and returns the text. Instance brings a fresh instance to the running state and declares the
 * Fill and IW_level tags that the Tank model and the suites read and write. The tank numbers below
 * follow the assertions: a level of 2 m reads 2000, and a Fill of 36 raises the level by 0.01 m
 * per second.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Licensing;
using Xunit;

namespace ObneLio.Tests
{
    public class SuiteToolTests
    {
        /// <summary>
        /// T1 has an area of 1 m², starts at 2 m and fills from the PLC output Fill. LT multiplies
        /// T1.level_m by 1000 into the PLC input IW_level, so 2 m reads 2000 and 2.5 m reads 2500.
        /// </summary>
        const string Tank = "{\"format\":\"obnelio-plant/1\",\"name\":\"tank\",\"blocks\":[{\"type\":\"Tank\",\"name\":\"T1\",\"inflow\":\"Fill\",\"area_m2\":1,\"initial_level_m\":2}," +
            "{\"type\":\"AnalogSensor\",\"name\":\"LT\",\"in\":\"T1.level_m\",\"out\":\"IW_level\",\"factor\":1000}]}";

        /// <summary>Tools behind a Pro licence, with the PLCSIM stand-in copied beside the tests.</summary>
        static TiaTools Pro(TestEnv env)
        {
            // Points OBNELIO_PLCSIM_API at the folder the test binaries run from, where the
            // simulator API is looked for. TestEnv puts the earlier value back on Dispose.
            env.Set("OBNELIO_PLCSIM_API", AppDomain.CurrentDomain.BaseDirectory);
            var tools = new TiaTools();
            // Replaces the licence lookup with one that ignores the time it is given. It returns
            // Pro with every module of the Pro tier, matched without regard to case, so the online
            // tools are reachable without a licence file.
            tools.LicenseAt = now => new LicenseState { Tier = LicenseTier.Pro, Source = "license",
                Modules = new System.Collections.Generic.HashSet<string>(LicenseTiers.TierModules[LicenseTier.Pro], StringComparer.OrdinalIgnoreCase) };
            return tools;
        }

        /// <summary>
        /// Runs the tool through the governance layer with a fresh audit record. The tool's text is
        /// the assertion message, so a failure shows the tool's own error; on success the text must
        /// parse as JSON.
        /// </summary>
        static JToken Call(TiaTools tools, string tool, object args)
        {
            var o = tools.CallGoverned(tool, JObject.FromObject(args), new AuditRecord { Tool = tool });
            Assert.False(o.IsError, o.Text);
            return JToken.Parse(o.Text);
        }

        /// <summary>
        /// Counterpart of Call for calls that must fail. It returns the raw text, which need not be
        /// JSON.
        /// </summary>
        static string Error(TiaTools tools, string tool, object args)
        {
            var o = tools.CallGoverned(tool, JObject.FromObject(args), new AuditRecord { Tool = tool });
            Assert.True(o.IsError, o.Text);
            return o.Text;
        }

        /// <summary>A running instance with the tags Fill (Double) and IW_level (Int16).</summary>
        static string Instance(TiaTools tools)
        {
            // Six hex digits of a new GUID give each call its own instance name, so a repeated
            // create never hits AlreadyExists.
            string name = "plc" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The order is required: create leaves the instance Off, power_on brings it to Stop,
            // and run starts it.
            Call(tools, "tia_plcsim_instances", new { action = "create", name });
            Call(tools, "tia_plcsim_instances", new { action = "power_on", name });
            Call(tools, "tia_plcsim_instances", new { action = "run", name });
            // Writing 0 with an explicit type declares Fill as Double and IW_level as Int16. The
            // plant model reads and writes these names, and a tag it cannot read ends the test
            // with an error.
            Call(tools, "tia_plcsim_tags", new { action = "write", instance = name, type = "Double", values = new { Fill = 0 } });
            Call(tools, "tia_plcsim_tags", new { action = "write", instance = name, type = "Int16", values = new { IW_level = 0 } });
            return name;
        }

        [Fact]
        public void Online_tools_are_refused_on_free_naming_module_online()
        {
            using (var env = new TestEnv())
            {
                // There is no LicenseAt override here, so the tools use their default lookup,
                // which in this emptied environment lacks the online module.
                var tools = new TiaTools();
                foreach (string t in new[] { "tia_plant_model", "tia_test_suite", "tia_plcsim_instances", "tia_plcsim_tags", "tia_plcsim_test" })
                {
                    // An empty argument object is enough, because the licence refusal comes before
                    // any argument error.
                    var o = tools.CallGoverned(t, new JObject(), new AuditRecord { Tool = t });
                    Assert.True(o.Refused && o.IsError);
                    Assert.StartsWith("Refused by the licence: tool '" + t + "' needs the module 'online' (Pro licence)", o.Text);
                }
            }
        }

        [Fact]
        public void Plcsim_instances_are_created_powered_on_and_listed_and_their_tags_written_and_read()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string name = "plc" + Guid.NewGuid().ToString("N").Substring(0, 6);
                Assert.Equal("Off", (string)Call(tools, "tia_plcsim_instances", new { action = "create", name })["operating_state"]);
                Assert.Equal("Stop", (string)Call(tools, "tia_plcsim_instances", new { action = "power_on", name })["operating_state"]);
                // Other instances may exist, so only the presence of this name in the list is
                // checked.
                Assert.Contains(name, Call(tools, "tia_plcsim_instances", new { action = "list" }).Select(i => (string)i["name"]));
                Assert.Contains("AlreadyExists", Error(tools, "tia_plcsim_instances", new { action = "create", name }));
                Call(tools, "tia_plcsim_instances", new { action = "run", name });
                // A stop requested through the tool gives a null likely_cause, unlike the stop
                // below.
                Assert.Null(Call(tools, "tia_plcsim_instances", new { action = "stop", name })["likely_cause"]);
                Call(tools, "tia_plcsim_instances", new { action = "run", name });
                // Stops the instance through the API directly, outside the tools. The info call
                // that follows then reports a likely cause whose first entry mentions the maximum
                // cycle time.
                PlcsimApi.Call(PlcsimApi.Call(PlcsimApi.Manager, "CreateInterface", name), "Stop", 1000);
                Assert.Contains("maximum cycle time", (string)Call(tools, "tia_plcsim_instances", new { action = "info", name })["likely_cause"][0]);

                // The typed write creates MW10 as Int16. The next write has no type and still
                // succeeds on the existing tag, and its reply echoes the value written.
                Call(tools, "tia_plcsim_tags", new { action = "write", instance = name, type = "Int16", values = new { MW10 = 7 } });
                Assert.Equal(-3, (int)Call(tools, "tia_plcsim_tags", new { action = "write", instance = name, values = new { MW10 = -3 } })["MW10"]);
                Assert.Equal(-3, (int)Call(tools, "tia_plcsim_tags", new { action = "read", instance = name, tags = new[] { "MW10" } })["MW10"]);
                // This instance was made here and not by Instance, so MW10 is its only tag.
                Assert.Equal("Int16", (string)Call(tools, "tia_plcsim_tags", new { action = "list", instance = name }).Single()["type"]);
                // Reading an unknown tag is an error carrying a hint, not a null value.
                Assert.Contains("Hint: the instance or tag does not exist", Error(tools, "tia_plcsim_tags", new { action = "read", instance = name, tags = new[] { "nope" } }));
            }
        }

        [Fact]
        public void Plant_model_describes_and_simulates_a_tank_with_checks_and_a_chart()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                // describe splits the model's external signals into those it takes from the PLC
                // (plc_outputs) and those it writes back (plc_inputs).
                var d = Call(tools, "tia_plant_model", new { action = "describe", model = Tank });
                Assert.Equal(new[] { "Fill" }, d["plc_outputs"].Select(x => (string)x));
                Assert.Equal(new[] { "IW_level" }, d["plc_inputs"].Select(x => (string)x));

                string dir = Path.Combine(env.Root, "charts");
                // Simulates 100 s in 10 s steps. Fill 36 lifts the 1 m² tank by 0.01 m/s, so 2 m
                // becomes 2.5 m at 50 s, and the 36 m3h leak from 50000 ms then balances the
                // inflow, holding 2.5 m (IW_level 2500) to the end. The first check is met exactly
                // at 50000 ms; the second, a maximum of 2.4, fails.
                var s = Call(tools, "tia_plant_model", new
                {
                    action = "simulate", model = Tank, duration_ms = "100s", step_ms = "10s", inputs = new { Fill = 36 }, out_dir = dir,
                    faults = new[] { JObject.Parse("{\"at_ms\":50000,\"block\":\"T1\",\"type\":\"leak\",\"m3h\":36}") },
                    checks = new[] { JObject.Parse("{\"expect_eventually\":{\"T1.level_m\":{\"min\":2.5}},\"within_ms\":50000}"), JObject.Parse("{\"expect_range\":{\"T1.level_m\":{\"max\":2.4}}}") },
                });
                Assert.Equal(100000, (double)s["time_ms"]);
                Assert.Equal(2.5, (double)s["signals"]["T1.level_m"], 9);
                Assert.Equal(2500, (int)s["plc_values"]["IW_level"]);
                Assert.Equal(new[] { true, false }, s["checks"].Select(c => (bool)c["ok"]));
                Assert.Equal(50000, (double)s["checks"][0]["metAtMs"]);
                // The CSV and SVG are named after the model name, tank, and written into out_dir.
                Assert.Equal(new[] { "tank.csv", "tank.svg" }, s["files"].Select(f => Path.GetFileName((string)f)));
                Assert.StartsWith("t_ms,", File.ReadAllText(Path.Combine(dir, "tank.csv")));
            }
        }

        [Fact]
        public void Test_suite_validate_reports_a_duplicate_key_and_an_unknown_step()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                // The same key twice inside one test is rejected as invalid JSON and returned as
                // an error, not listed as a problem.
                string dup = env.Write("dup.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"tests\":[{\"id\":\"a\",\"id\":\"b\",\"steps\":[{\"wait_ms\":1}]}]}");
                Assert.Contains("is not valid JSON: Property with the name 'id' already exists", Error(tools, "tia_test_suite", new { action = "validate", suite = dup }));

                // A step with none of the known actions still parses, but validate answers valid
                // false and locates the problem by test index and id.
                string bad = env.Write("bad.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"tests\":[{\"id\":\"a\",\"steps\":[{\"jump\":1}]}]}");
                var v = Call(tools, "tia_test_suite", new { action = "validate", suite = bad });
                Assert.False((bool)v["valid"]);
                Assert.Contains(v["problems"], p => ((string)p).StartsWith("error at tests[0] (a).steps[0]: must have exactly one of set, expect"));
            }
        }

        /// <summary>t1 fills the tank and sees the level rise; t2 expects a level the tank never reaches.</summary>
        static string TwoTestSuite(TestEnv env, string instance) => env.Write("s.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"suite\":{\"name\":\"tank\",\"plcsim_instance\":\"" + instance +
            "\",\"cycle_time_ms\":100,\"plant_model\":" + Tank + ",\"trace\":[\"IW_level\",\"model:T1.level_m\"],\"trace_ms\":500,\"stop_on_fail\":false},\"tests\":[" +
            "{\"id\":\"t1\",\"steps\":[{\"set\":{\"Fill\":36}},{\"wait_ms\":\"1s\"},{\"expect\":{\"IW_level\":{\"value\":2010,\"tolerance\":5}}}]}," +
            "{\"id\":\"t2\",\"steps\":[{\"set\":{\"Fill\":0}},{\"expect\":{\"IW_level\":2500},\"within_ms\":500}]}]}");

        [Fact]
        public void Test_suite_run_pauses_at_its_budget_resumes_and_passes_and_fails_where_it_should()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string suite = TwoTestSuite(env, Instance(tools));
                // A zero time budget pauses the run at once, leaving it stored with the status
                // in_progress.
                var paused = Call(tools, "tia_test_suite", new { action = "run", suite, time_budget_s = 0 });
                Assert.Equal("in_progress", (string)paused["status"]);
                // A second run without a budget resumes the paused run, as the equal run_id shows.
                var run = Call(tools, "tia_test_suite", new { action = "run", suite });
                Assert.Equal((string)paused["run_id"], (string)run["run_id"]);
                Assert.Equal("completed", (string)run["status"]);
                // t1 waits 1 s at 0.01 m/s, so 2 m becomes 2.01 m, which reads 2010 and falls
                // within the tolerance of 5. t2 observes 2000, not 2500: the model starts each
                // test again from 2 m, and with Fill 0 the level cannot rise.
                Assert.Equal(new[] { "PASS", "FAIL" }, run["tests"].Select(t => (string)t["status"]));
                Assert.Equal(2000, (int)run["tests"][1]["failed_steps"][0]["observed"]["IW_level"]["value"]);
                // Trace paths in the run record are relative to the run's folder.
                Assert.Equal("traces/t1.csv", (string)run["tests"][0]["trace"]);
            }
        }

        [Fact]
        public void Test_suite_run_ends_a_test_whose_plant_model_drives_a_missing_tag_as_error_and_restores_the_mode()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string instance = Instance(tools);
                // Renames IW_level to IW_lvl in the model only. The instance has no such tag, so
                // the test ends as ERROR before its first step.
                string suite = env.Write("s.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"suite\":{\"name\":\"tank\",\"plcsim_instance\":\"" + instance +
                    "\",\"plant_model\":" + Tank.Replace("IW_level", "IW_lvl") + "},\"tests\":[{\"id\":\"t1\",\"steps\":[{\"wait_ms\":100}]}]}");
                var t = Call(tools, "tia_test_suite", new { action = "run", suite })["tests"].Single();
                Assert.Equal("ERROR", (string)t["status"]);
                Assert.StartsWith("could not start the test: PLCSIM Read failed: DoesNotExist", (string)t["error"]);
                // After the failed start, operating_mode is back to Default.
                Assert.Equal("Default", (string)Call(tools, "tia_plcsim_instances", new { action = "info", name = instance })["operating_mode"]);
            }
        }

        [Fact]
        public void Test_suite_abort_ends_a_paused_run_also_after_a_restart_with_its_tests_not_run()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string suite = TwoTestSuite(env, Instance(tools));
                // Pauses with a zero budget and then aborts, so both unrun tests carry the abort
                // reason.
                Call(tools, "tia_test_suite", new { action = "run", suite, time_budget_s = 0 });
                var run = Call(tools, "tia_test_suite", new { action = "abort", suite });
                Assert.Equal("aborted", (string)run["status"]);
                Assert.Equal(new[] { "aborted: by request", "aborted: by request" }, run["tests"].Select(t => (string)t["error"]));

                // Starts a new paused run, then builds a second TiaTools object as if the server
                // had restarted. That object still finds the paused run and aborts it, and a
                // further abort finds nothing paused or running to end.
                Call(tools, "tia_test_suite", new { action = "run", suite, time_budget_s = 0 });
                var restarted = Pro(env);
                Assert.Equal("aborted", (string)Call(restarted, "tia_test_suite", new { action = "abort", suite, reason = "restart" })["status"]);
                Assert.Contains("only a paused or running run", Error(restarted, "tia_test_suite", new { action = "abort", suite }));
            }
        }

        [Fact]
        public void Test_suite_report_writes_html_md_xlsx_with_charts_and_results_list_the_run()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string suite = TwoTestSuite(env, Instance(tools));
                // One complete run; report is then asked without a run id and reports on this run.
                string runId = (string)Call(tools, "tia_test_suite", new { action = "run", suite })["run_id"];
                var rep = Call(tools, "tia_test_suite", new { action = "report", suite });
                // t2 fails, so the verdict is NOT PASSED.
                Assert.Equal("NOT PASSED", (string)rep["verdict"]);
                // Runs are stored beside the suite in s.results, one subfolder per run id. File
                // paths are cut to that folder and sorted ordinally before they are compared.
                string runDir = Path.Combine(env.Root, "s.results", runId);
                Assert.Equal(new[] { "charts/t1.svg", "charts/t2.svg", "report-data.json", "report.html", "report.md", "report.xlsx" },
                    rep["files"].Select(f => ((string)f).Substring(runDir.Length + 1)).OrderBy(f => f, StringComparer.Ordinal));
                var runs = Call(tools, "tia_test_suite", new { action = "results", suite })["runs"];
                Assert.Equal(runId, (string)runs.Single()["run_id"]);
                Assert.Equal(1, (int)runs.Single()["counts"]["FAIL"]);
            }
        }

        [Fact]
        public void Plcsim_test_with_comments_and_a_duration_is_read_back_by_import_results_and_an_aborted_one_as_not_passed()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro(env);
                string instance = Instance(tools);
                // A plain test outside any suite, with a comment on its first step and the wait
                // given as the string 1s.
                string plain = env.Write("plain/fill.json", "{\"id\":\"fill\",\"steps\":[{\"comment\":\"open the valve\",\"set\":{\"Fill\":36}},{\"wait_ms\":\"1s\"},{\"expect\":{\"IW_level\":{\"value\":2010,\"tolerance\":5}}}]}");
                var r = Call(tools, "tia_plcsim_test", new { instance, test = plain, plant_model = Tank, trace = new[] { "IW_level", "model:T1.level_m" }, trace_ms = 500 });
                Assert.Equal("PASS", (string)r["status"]);
                Assert.Equal(new[] { "trace_fill.csv", "trace_fill.svg" }, r["trace"].Select(f => Path.GetFileName((string)f)));
                // trace_ms 500 over the 1 s test gives rows at 0, 500 and 1000 ms. The trace CSV
                // and chart are written next to the test file.
                Assert.Equal("t_ms,IW_level,model:T1.level_m\n0,2000,2\n500,2004,2.005\n1000,2009,2.01\n", File.ReadAllText(Path.Combine(env.Root, "plain", "trace_fill.csv")));

                string suite = Path.Combine(env.Root, "fill.suite.json");
                // import_plain wraps the plain test into a suite file. import_results then reads
                // the results left in the test's folder as a recorded run.
                Call(tools, "tia_test_suite", new { action = "import_plain", sources = new[] { plain }, suite });
                var run = Call(tools, "tia_test_suite", new { action = "import_results", suite, folder = Path.Combine(env.Root, "plain") });
                Assert.Equal("recorded", (string)run["source"]);
                Assert.Equal("PASS", (string)run["tests"].Single()["status"]);

                // A zero budget cuts this run short, and importing the folder again now reports
                // the test as ERROR.
                Call(tools, "tia_plcsim_test", new { instance, test = plain, time_budget_s = 0 });
                run = Call(tools, "tia_test_suite", new { action = "import_results", suite, folder = Path.Combine(env.Root, "plain") });
                Assert.Equal("ERROR", (string)run["tests"].Single()["status"]);
            }
        }
    }
}
