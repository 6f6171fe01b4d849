/*
 * Turns one recorded test run into a single JSON report object and renders that same object as
 * HTML, Markdown and an XLSX workbook. BuildData gathers per-test results, failed-step
 * observations with engineering-unit values from the suite's rules, requirement coverage and
 * summary counts, and drops null-valued properties through Clean. Write marks trial data first,
 * serializes it canonically, hashes those bytes with SHA-256 and writes them as the data file. It
 * then calls each requested renderer with that hash for the footer. The renderers read only the
 * data object and share IdentityRows, SummaryLabels, V and StatusClass, so the three formats list
 * the same rows in the same order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;
using ObneLio.Traceability;

namespace ObneLio.TestSuites
{
    /// <summary>
    /// Static report builder: BuildData produces the data object, Write persists it, and Html,
    /// Markdown and Xlsx only read from it.
    /// </summary>
    internal static class SuiteReport
    {
        internal const string Css = ":root{--fg:#1d2433;--muted:#5b6475;--line:#d9dee7;--bg:#fff;--head:#f3f5f9;--ok:#1f7a3a;--okbg:#e5f4ea;--bad:#b42318;--badbg:#fdecea;--known:#9a5b00;--knownbg:#fff4e0;--na:#5b6475;--nabg:#eef0f4}\r\n*{box-sizing:border-box}body{font:14px/1.45 -apple-system,'Segoe UI',Roboto,Arial,sans-serif;color:var(--fg);background:var(--bg);margin:0;padding:24px 16px}\r\nmain{max-width:1100px;margin:0 auto}h1{font-size:22px;margin:0 0 4px}h2{font-size:17px;margin:28px 0 8px;border-bottom:1px solid var(--line);padding-bottom:4px}h3{font-size:15px;margin:18px 0 6px}\r\n.verdict{display:inline-block;font-weight:700;padding:6px 12px;border-radius:6px;margin:8px 0 12px}\r\ntable{border-collapse:collapse;width:100%;margin:6px 0 12px}th,td{border:1px solid var(--line);padding:5px 7px;text-align:left;vertical-align:top}\r\nth{background:var(--head);font-weight:600}td.num{text-align:right;white-space:nowrap}.kv th{width:200px}\r\n.st{font-weight:700;white-space:nowrap;padding:1px 6px;border-radius:4px}.ok{color:var(--ok);background:var(--okbg)}.bad{color:var(--bad);background:var(--badbg)}\r\n.known{color:var(--known);background:var(--knownbg)}.na{color:var(--na);background:var(--nabg)}\r\n.cards{display:flex;flex-wrap:wrap;gap:8px;margin:8px 0}.card{border:1px solid var(--line);border-radius:6px;padding:6px 12px;min-width:120px}.card b{font-size:20px;display:block}\r\n.small{color:var(--muted);font-size:12px}.fail{margin:4px 0 0 0;font-size:13px}.fail td,.fail th{padding:3px 6px}code{font:12px Consolas,monospace;word-break:break-all}\r\n.chart{margin:10px 0 18px;break-inside:avoid}.chart svg{max-width:100%;height:auto;border:1px solid var(--line);border-radius:4px}.chart figcaption{color:var(--muted);font-size:12px}\r\nfooter{margin-top:28px;border-top:1px solid var(--line);padding-top:8px;color:var(--muted);font-size:12px;word-break:break-all}\r\n@page{size:A4;margin:14mm}\r\n@media print{body{padding:0;font-size:11px}h2{break-after:avoid}tr{break-inside:avoid}.test{break-inside:avoid}a{color:inherit}}\r\n@media (max-width:640px){.kv th{width:auto}table{font-size:12px}}\r\n";

        /// <summary>
        /// Invariant culture keeps every number and timestamp written with '.' as the decimal
        /// separator on any machine locale, so the report text and its hash do not change with
        /// regional settings.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Each row holds the summary key, the display label and the CSS class. Row order sets the
        /// order of the summary cards and rows in all three formats. HTML shows a card only when
        /// its count is above zero, except pass and fail, which always appear. Markdown and XLSX
        /// list every row.
        /// </summary>
        private static readonly string[][] SummaryLabels = new[]
        {
            new[] { "pass", "Passed", "ok" },
            new[] { "fail", "Failed", "bad" },
            new[] { "expected_fail", "Expected fail (known deviation)", "known" },
            new[] { "unexpected_pass", "Unexpected pass (deviation fixed)", "known" },
            new[] { "error", "Error (not executable)", "bad" },
            new[] { "not_applicable", "Not applicable", "na" },
            new[] { "not_run", "Not run", "na" }
        };

        /// <summary>
        /// Requirement coverage statuses as written into the report. StatusClass matches these
        /// literal strings, and the summary counts compare against NotCovered and Failing, so
        /// renaming a value changes both its colour and those counts.
        /// </summary>
        internal static class ReqStatus
        {
            /// <summary>
            /// Shares its text with the test status "PASS", so StatusClass colours both green.
            /// </summary>
            public const string Covered = "PASS";
            public const string Failing = "FAILING";
            public const string KnownDeviation = "KNOWN DEVIATION";
            public const string Incomplete = "INCOMPLETE";
            public const string NotCovered = "NO TESTS";
            public const string NotApplicable = "N/A";
        }

        /// <summary>
        /// Builds a test's trace entry. A null signal list becomes an empty array, because the
        /// renderers cast trace.signals to JArray. The digital array appears only when present, and
        /// the windows come from SuiteCharts. Clean then removes any null fields.
        /// </summary>
        private static JObject TraceJson(TestResult t)
        {
            return Clean(new JObject
            {
                ["csv"] = t.Trace.Csv,
                ["sha256"] = t.Trace.Sha256,
                ["signals"] = new JArray(t.Trace.Signals ?? new List<string>()),
                ["digital"] = t.Trace.Digital != null ? new JArray(t.Trace.Digital) : null,
                ["samples"] = t.Trace.Samples,
                ["interval_ms"] = t.Trace.IntervalMs,
                ["error"] = t.Trace.Error,
                ["windows"] = SuiteCharts.WindowsJson(SuiteCharts.Windows(t))
            });
        }

        // ---- report data (report-data.json) ----

        public static JObject BuildData(RunRecord run, Suite suite, DateTime generatedUtc, string title = null, JObject traceability = null)
        {
            // Counts per status. The indexers below read PASS, FAIL, XFAIL, XPASS, ERROR, N/A and
            // NOT_RUN directly, so each of those keys must exist in the dictionary.
            var counts = run.Counts();
            var tests = new JArray();
            foreach (var t in run.Tests)
            {
                var failed = new JArray();
                // Only failing steps are listed in the report; passing steps contribute only to
                // steps_total.
                foreach (var s in t.Steps.Where(x => !x.Ok))
                {
                    var obsArr = new JArray();
                    if (s.Observed != null)
                    {
                        // Keeps only observations whose Ok compares equal to false, so
                        // observations without a verdict are left out.
                        foreach (var o in s.Observed.Where(kv => kv.Value.Ok == false))
                        {
                            var obs = o.Value;
                            double? engExp = obs.EngExpected, engObs = obs.EngValue;
                            string eu = obs.Unit;
                            // Looks up a scaling rule for the tag. suite may be null, in which
                            // case no engineering values are derived.
                            var rule = suite?.RuleFor(o.Key);
                            if (rule != null)
                            {
                                // A unit stored on the observation takes precedence; the rule's
                                // unit only fills the gap.
                                eu = eu ?? rule.Unit;
                                // Converts the raw expected value through the rule and rounds it
                                // to 4 decimals, for example 12.345678 becomes 12.3457. Boolean
                                // expectations are excluded even if TryNumber accepts them, so a
                                // TRUE/FALSE check gets no bracketed engineering value.
                                if (!engExp.HasValue && obs.Expected != null && SuiteRunner.TryNumber(obs.Expected, out double ed) && obs.Expected.Type != JTokenType.Boolean)
                                    engExp = Math.Round(rule.ToEng(ed), 4);
                                // The observed value is converted only when it is an integer or
                                // float token. A string value is not parsed, so it stays without
                                // an engineering value.
                                if (!engObs.HasValue && obs.Value != null && (obs.Value.Type == JTokenType.Integer || obs.Value.Type == JTokenType.Float))
                                    engObs = Math.Round(rule.ToEng((double)obs.Value), 4);
                            }
                            // The unit is emitted only when at least one engineering value exists,
                            // so ExpectedText and ObservedText never print a unit without a
                            // bracketed number.
                            obsArr.Add(Clean(new JObject
                            {
                                ["tag"] = o.Key,
                                ["expected"] = obs.Expected,
                                ["observed"] = obs.Value,
                                ["tolerance"] = obs.Tolerance,
                                ["eng_expected"] = engExp,
                                ["eng_observed"] = engObs,
                                ["unit"] = (engExp.HasValue || engObs.HasValue) ? eu : null,
                                ["why"] = obs.Why
                            }));
                        }
                    }
                    // waited_ms is set only for "expect" steps. The JToken cast gives both ternary
                    // branches one type so null can be used, and Clean then drops the field.
                    failed.Add(Clean(new JObject
                    {
                        ["step"] = s.Index,
                        ["name"] = s.Name,
                        ["error"] = s.Error,
                        ["waited_ms"] = s.Type == "expect" ? (JToken)s.VirtualMs : null,
                        ["observations"] = obsArr.Count > 0 ? obsArr : null
                    }));
                }
                // expect_fail_reason becomes "" rather than null when ExpectFail has no reason. An
                // empty string survives Clean, so the renderers, which test for the key's
                // presence, still show "Expected to fail" for the test. wall_ms is rounded to
                // whole milliseconds.
                tests.Add(Clean(new JObject
                {
                    ["id"] = t.Id,
                    ["name"] = t.Name,
                    ["description"] = t.Description,
                    ["requirements"] = new JArray(t.Requirements ?? new List<string>()),
                    ["status"] = t.Status,
                    ["expect_fail_reason"] = t.ExpectFail ? (t.ExpectFailReason ?? "") : null,
                    ["not_applicable_reason"] = t.NotApplicableReason,
                    ["error"] = t.Error,
                    ["note"] = t.Note,
                    ["steps_total"] = t.Steps.Count,
                    ["steps_failed"] = t.Steps.Count(s => !s.Ok),
                    ["virtual_ms"] = t.VirtualMs,
                    ["wall_ms"] = Math.Round(t.WallMs),
                    ["calls"] = t.Calls,
                    ["failed_steps"] = failed.Count > 0 ? failed : null,
                    ["trace"] = t.Trace != null ? TraceJson(t) : null
                }));
            }

            // Requirement IDs are ordered with the suite catalog first, in catalog order, then IDs
            // that appear only in tests, in first-seen order. Keys are compared
            // case-insensitively, so "R1" and "r1" merge under the first spelling. A test-only ID
            // gets null text, which Clean later removes.
            var reqIds = new List<string>();
            var descr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (suite != null)
                foreach (var kv in suite.RequirementCatalog)
                    if (!descr.ContainsKey(kv.Key)) { reqIds.Add(kv.Key); descr[kv.Key] = kv.Value; }
            foreach (var t in run.Tests)
                foreach (var r in t.Requirements ?? new List<string>())
                    if (!descr.ContainsKey(r)) { reqIds.Add(r); descr[r] = null; }
            var reqs = new JArray();
            foreach (var id in reqIds)
            {
                // Collects the tests that list this requirement, compared case-insensitively to
                // match the dictionary above.
                var ts = run.Tests.Where(t => t.Requirements != null && t.Requirements.Contains(id, StringComparer.OrdinalIgnoreCase)).ToList();
                // Each test appears as "id status", for example "T3 FAIL". The coverage status is
                // derived from those same tests.
                reqs.Add(Clean(new JObject
                {
                    ["id"] = id,
                    ["text"] = descr[id],
                    ["status"] = RequirementStatus(ts),
                    ["tests"] = new JArray(ts.Select(t => t.Id + " " + t.Status))
                }));
            }

            // Computed from the counts and the run status only; the requirement statuses do not
            // affect it.
            string verdict = Verdict(counts, run.Status);
            // format and version name the schema of this object. Timestamps use a literal "Z" in
            // the format string, so each DateTime is written as given, with no conversion.
            var data = new JObject
            {
                ["format"] = "obnelio-acceptance-report",
                ["version"] = 1,
                ["title"] = title ?? ("Acceptance test report: " + (run.Suite.Name ?? "suite")),
                ["verdict"] = verdict,
                ["generated_utc"] = generatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", IC),
                ["run"] = Clean(new JObject
                {
                    ["id"] = run.RunId,
                    ["status"] = run.Status,
                    ["source"] = run.Source,
                    ["started_utc"] = run.StartedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", IC),
                    ["finished_utc"] = run.FinishedUtc?.ToString("yyyy-MM-ddTHH:mm:ssZ", IC),
                    ["wall_s"] = Math.Round(run.WallMs / 1000.0, 1),
                    ["tool_calls"] = run.Calls,
                    ["mode"] = run.Mode,
                    ["cycle_time_ms"] = run.CycleTimeMs,
                    ["selection"] = run.Select?.OnlyFailed == true ? "only failed of run " + run.Select.FromRun :
                                    (run.Select?.Tests != null && run.Select.Tests.Count > 0 ? string.Join(", ", run.Select.Tests) : "all tests"),
                    ["notes"] = (run.Notes != null && run.Notes.Count > 0) ? new JArray(run.Notes) : null
                }),
                ["identity"] = Clean(new JObject
                {
                    ["project"] = run.Suite.Project,
                    ["plc"] = run.Suite.Plc,
                    ["cpu"] = run.Suite.Cpu,
                    ["program_version"] = run.Suite.ProgramVersion,
                    ["plcsim_instance"] = run.Target != null && run.Target.TryGetValue("instance", out var pi) ? JToken.FromObject(pi ?? "") : null,
                    ["plcsim_cpu"] = run.Target != null && run.Target.TryGetValue("cpu_type", out var pc) ? JToken.FromObject(pc ?? "") : null,
                    ["identity_tags"] = (run.Identity != null && run.Identity.Count > 0) ? JObject.FromObject(run.Identity) : null,
                    ["suite"] = run.Suite.Name,
                    ["suite_file"] = run.Suite.Path != null ? Path.GetFileName(run.Suite.Path) : null,
                    ["suite_sha256"] = run.Suite.Sha256,
                    ["obnelio_version"] = run.ObneLioVersion,
                    ["machine"] = run.Machine
                }),
                ["summary"] = new JObject
                {
                    ["total"] = run.Tests.Count,
                    ["pass"] = counts["PASS"],
                    ["fail"] = counts["FAIL"],
                    ["expected_fail"] = counts["XFAIL"],
                    ["unexpected_pass"] = counts["XPASS"],
                    ["error"] = counts["ERROR"],
                    ["not_applicable"] = counts["N/A"],
                    ["not_run"] = counts["NOT_RUN"] + Math.Max(0, run.Planned.Count - run.Tests.Count),
                    ["requirements"] = reqs.Count,
                    ["requirements_without_tests"] = reqs.Count(r => (string)r["status"] == ReqStatus.NotCovered),
                    ["requirements_failing"] = reqs.Count(r => (string)r["status"] == ReqStatus.Failing)
                },
                ["tests"] = tests,
                ["requirements"] = reqs
            };
            // Traceability is attached before the object is returned, so Write hashes it along
            // with everything else.
            if (traceability != null)
                data["traceability"] = traceability;
            return data;
        }

        /// <summary>
        /// The first matching rule wins. For example, {PASS, XFAIL} gives KNOWN DEVIATION, {PASS,
        /// NOT_RUN, XFAIL} gives INCOMPLETE, {N/A, N/A} gives N/A and {N/A, PASS} gives PASS. XPASS
        /// has no rule of its own and ends as PASS unless another status takes precedence.
        /// </summary>
        internal static string RequirementStatus(List<TestResult> ts)
        {
            if (ts.Count == 0) return ReqStatus.NotCovered;
            if (ts.Any(t => t.Status == "FAIL" || t.Status == "ERROR")) return ReqStatus.Failing;
            if (ts.Any(t => t.Status == "NOT_RUN")) return ReqStatus.Incomplete;
            if (ts.Any(t => t.Status == "XFAIL")) return ReqStatus.KnownDeviation;
            if (ts.All(t => t.Status == "N/A")) return ReqStatus.NotApplicable;
            return ReqStatus.Covered;
        }

        /// <summary>
        /// Any run status other than "completed" short-circuits to INCOMPLETE. Otherwise FAIL,
        /// ERROR or NOT_RUN decide first, then XFAIL. An XPASS note is appended in every branch.
        /// For example, FAIL=0, ERROR=0, NOT_RUN=0, XFAIL=2 and XPASS=1 give "PASSED WITH KNOWN
        /// DEVIATIONS (1 known deviation(s) no longer reproduced: remove expect_fail)". NOT_RUN
        /// here does not include planned tests that have no result.
        /// </summary>
        internal static string Verdict(Dictionary<string, int> c, string runStatus)
        {
            if (runStatus != "completed") return "INCOMPLETE (run " + runStatus + ")";
            string up = c["XPASS"] > 0 ? " (" + c["XPASS"] + " known deviation(s) no longer reproduced: remove expect_fail)" : "";
            if (c["FAIL"] + c["ERROR"] + c["NOT_RUN"] > 0) return "NOT PASSED" + up;
            if (c["XFAIL"] > 0) return "PASSED WITH KNOWN DEVIATIONS" + up;
            return "PASSED" + up;
        }

        /// <summary>
        /// Removes properties whose value is C# null, JSON null or a JValue holding null. ToList
        /// copies the property list first so removing entries does not disturb the enumeration.
        /// Empty strings and empty arrays are kept. The renderers depend on this, because they test
        /// o["key"] != null to decide whether to print something.
        /// </summary>
        private static JObject Clean(JObject o)
        {
            foreach (var p in o.Properties().ToList())
                if (p.Value == null || p.Value.Type == JTokenType.Null ||
                    (p.Value is JValue jv && jv.Value == null))
                    p.Remove();
            return o;
        }

        /// <summary>Canonical serialization (UTF-8 without BOM, LF) for the report hash.</summary>
        public static byte[] Canonical(JObject data)
        {
            // Whatever line ending the JSON writer emits is normalized to LF, so identical data
            // gives identical bytes, and the same hash, on any platform.
            string json = data.ToString(Formatting.Indented);
            // UTF8Encoding(false) omits the byte-order mark, so the first byte of the data file is
            // the opening brace.
            return new UTF8Encoding(false).GetBytes(json.Replace("\r\n", "\n"));
        }

        public static string Sha256(JObject data)
        {
            // Hashes the same canonical bytes that Write stores as the data file, so this value
            // equals the footer hash of a report written from the same data. The digest is
            // formatted by Suite.Hex.
            using (var sha = SHA256.Create())
                return Suite.Hex(sha.ComputeHash(Canonical(data)));
        }

        // ---- table cell formatting ----

        internal static string Duration(double ms)
        {
            // Below 1000 ms the value is shown in whole milliseconds, so 850 gives "850 ms" and
            // 999.6 gives "1000 ms". Below 60 s one decimal is shown, so 45300 gives "45.3 s" and
            // 59960 gives "60.0 s".
            if (ms < 1000) return ms.ToString("0", IC) + " ms";
            double s = ms / 1000.0;
            if (s < 60) return s.ToString("0.0", IC) + " s";
            // Seconds are rounded before the minutes are split off, so 119.6 s gives "2 min 00 s".
            s = Math.Round(s);
            // Example: 3725000 ms is s = 3725, so min = 62, which takes the hours branch and gives
            // "1 h 02 min". Seconds are dropped at that scale.
            int min = (int)(s / 60);
            if (min < 60) return min + " min " + (s - min * 60).ToString("00", IC) + " s";
            return (min / 60) + " h " + (min % 60).ToString("00", IC) + " min";
        }

        /// <summary>
        /// Converts a token to display text. Missing or JSON null gives "", strings come out
        /// without quotes, and booleans become TRUE/FALSE. Floats keep up to six decimals with
        /// trailing zeros removed, so 1.50 gives "1.5" and 0.1234567 gives "0.123457". Integers,
        /// arrays and objects become compact JSON.
        /// </summary>
        private static string V(JToken t)
        {
            if (t == null) return "";
            if (t.Type == JTokenType.Null) return "";
            if (t.Type == JTokenType.String) return (string)t;
            if (t.Type == JTokenType.Boolean) return (bool)t ? "TRUE" : "FALSE";
            if (t.Type == JTokenType.Float) return ((double)t).ToString("0.######", IC);
            return t.ToString(Formatting.None);
        }

        /// <summary>
        /// Example: expected 500, tolerance 5, eng_expected 12.5 and unit "bar" give "500 ±5 [12.5
        /// bar]". Each part appears only when its key survived Clean.
        /// </summary>
        internal static string ExpectedText(JToken o)
        {
            string s = V(o["expected"]);
            if (o["tolerance"] != null) s += " ±" + V(o["tolerance"]);
            if (o["eng_expected"] != null) s += " [" + V(o["eng_expected"]) + (o["unit"] != null ? " " + V(o["unit"]) : "") + "]";
            return s;
        }

        /// <summary>
        /// The raw value comes first, then the engineering value in brackets and the reason in
        /// parentheses. For example, 480 with eng_observed 12 and unit "bar" gives "480 [12 bar]".
        /// </summary>
        internal static string ObservedText(JToken o)
        {
            string s = V(o["observed"]);
            if (o["eng_observed"] != null) s += " [" + V(o["eng_observed"]) + (o["unit"] != null ? " " + V(o["unit"]) : "") + "]";
            if (o["why"] != null) s += " (" + V(o["why"]) + ")";
            return s;
        }

        /// <summary>
        /// Maps verdicts, test statuses and requirement statuses to CSS classes. "PASSED WITH" is
        /// tested before "PASSED" because the shorter prefix also matches it. Any unlisted value
        /// falls to "bad", including FAIL, ERROR, FAILING and the verdict "INCOMPLETE (run ...)".
        /// The requirement status "INCOMPLETE" matches the switch exactly and gets "na".
        /// </summary>
        private static string StatusClass(string s)
        {
            if (s != null && s.StartsWith("PASSED WITH")) return "known";
            if (s != null && s.StartsWith("PASSED")) return "ok";
            if (s != null && s.StartsWith("NOT PASSED")) return "bad";
            switch (s)
            {
                case "PASS": return "ok";
                case "XPASS": return "known";
                case "XFAIL":
                case "KNOWN DEVIATION": return "known";
                case "N/A":
                case "NOT_RUN":
                case "NO TESTS":
                case "INCOMPLETE": return "na";
                default: return "bad";
            }
        }

        // ---- HTML ----

        private static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// Renders the token through V and then HTML-encodes it. Text from the data object goes
        /// through one of the E overloads before being appended to the HTML.
        /// </summary>
        private static string E(JToken t) { return E(V(t)); }

        /// <summary>
        /// Identification rows shared by all three formats, in a fixed order. Program version,
        /// identity tags and machine appear only when present. Combined cells join only their
        /// non-empty parts, so a missing CPU shows just the PLC name with no trailing " / ".
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> IdentityRows(JObject d)
        {
            var id = (JObject)d["identity"];
            var run = (JObject)d["run"];
            yield return new KeyValuePair<string, string>("Project", V(id["project"]));
            yield return new KeyValuePair<string, string>("PLC / CPU", string.Join(" / ", new[] { V(id["plc"]), V(id["cpu"]) }.Where(x => x != "")));
            if (id["program_version"] != null) yield return new KeyValuePair<string, string>("Program version", V(id["program_version"]));
            // Each identity tag becomes its own row, named by the tag key, in the order the
            // properties appear in the object.
            if (id["identity_tags"] is JObject it) foreach (var p in it.Properties())
                yield return new KeyValuePair<string, string>(p.Name, V(p.Value));
            yield return new KeyValuePair<string, string>("PLCSIM instance", string.Join(" / ", new[] { V(id["plcsim_instance"]), V(id["plcsim_cpu"]) }.Where(x => x != "")));
            yield return new KeyValuePair<string, string>("Suite", V(id["suite"]) + (id["suite_file"] != null ? " (" + V(id["suite_file"]) + ")" : ""));
            yield return new KeyValuePair<string, string>("Suite SHA-256", V(id["suite_sha256"]));
            // Runs with source "recorded" get a note that they were imported rather than executed.
            yield return new KeyValuePair<string, string>("Run", V(run["id"]) + " (" + V(run["status"]) + (V(run["source"]) == "recorded" ? ", imported from recorded results" : "") + ")");
            // Timestamps are shown with the T replaced by a space and the Z removed. The finish
            // time is appended only when the run recorded one.
            yield return new KeyValuePair<string, string>("Run date (UTC)", V(run["started_utc"]).Replace("T", " ").Replace("Z", "") +
                (run["finished_utc"] != null ? " - " + V(run["finished_utc"]).Replace("T", " ").Replace("Z", "") : ""));
            // The mode clause is omitted entirely when mode is empty. Otherwise it reads, for
            // example, "M, 10 ms virtual time per cycle; " when cycle_time_ms is 10, followed by
            // the wall-clock seconds and the call count.
            yield return new KeyValuePair<string, string>("Execution", (V(run["mode"]) == "" ? "" : V(run["mode"]) + (run["cycle_time_ms"] != null ? ", " + V(run["cycle_time_ms"]) + " ms virtual time per cycle" : "") + "; ")
                + V(run["wall_s"]) + " s wall clock in " + V(run["tool_calls"]) + " call(s)");
            yield return new KeyValuePair<string, string>("Selection", V(run["selection"]));
            yield return new KeyValuePair<string, string>("ObneLio version", V(id["obnelio_version"]));
            if (id["machine"] != null) yield return new KeyValuePair<string, string>("Machine", V(id["machine"]));
        }

        /// <summary>
        /// Builds one self-contained HTML page from the data object. charts maps test IDs to
        /// ready-made figure markup, which is inserted unencoded. The hash is also inserted as
        /// given. The section numbers match the Markdown output.
        /// </summary>
        public static string Html(JObject d, string hash, Dictionary<string, string> charts = null)
        {
            var sb = new StringBuilder();
            string title = V(d["title"]);
            sb.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            sb.Append("<title>").Append(E(title)).Append("</title>\n<style>\n");
            sb.Append(Css);
            sb.Append("</style></head><body>");
            // The presence of the "trial" key, which Write adds, triggers both a banner and a
            // fixed, semi-transparent overlay that cannot be clicked.
            if (d["trial"] != null)
                sb.Append("<div class=\"obnelio-trial\" style=\"background:#b00020;color:#fff;font:bold 14px sans-serif;padding:6px 12px;text-align:center\">TRIAL - made with the ObneLio demo trial, not licensed for production use</div>" + "<div aria-hidden=\"true\" style=\"position:fixed;top:40%;left:0;right:0;text-align:center;font:bold 120px sans-serif;color:rgba(176,0,32,0.10);transform:rotate(-30deg);pointer-events:none;z-index:9999\">TRIAL</div>");
            sb.Append("<main>\n");
            sb.Append("<h1>").Append(E(title)).Append("</h1>\n");
            // The generated time is shown as "yyyy-MM-dd HH:mm:ss UTC" by replacing the T and the
            // Z of the stored value.
            sb.Append("<div class=\"small\">Generated ").Append(E(V(d["generated_utc"]).Replace("T", " ").Replace("Z", " UTC"))).Append(" by ObneLio</div>\n");
            string verdict = V(d["verdict"]);
            // The verdict's leading words choose its colour through StatusClass.
            sb.Append("<div class=\"verdict ").Append(StatusClass(verdict)).Append("\">").Append(E(verdict)).Append("</div>\n");

            sb.Append("<h2>1. Identification</h2>\n<table class=\"kv\">");
            foreach (var row in IdentityRows(d))
            {
                sb.Append("<tr><th>").Append(E(row.Key)).Append("</th><td>").Append(E(row.Value)).Append("</td></tr>");
            }
            sb.Append("</table>\n");

            var s = (JObject)d["summary"];
            sb.Append("<h2>2. Summary</h2>\n<div class=\"cards\">");
            // The total count always comes first, ahead of the per-status cards.
            sb.Append("<div class=\"card\"><b>").Append(E(s["total"])).Append("</b>tests</div>");
            foreach (var lbl in SummaryLabels)
            {
                // The (int) cast requires every SummaryLabels key in the summary object; BuildData
                // always writes all of them.
                if ((int)s[lbl[0]] > 0 || lbl[0] == "pass" || lbl[0] == "fail")
                    sb.Append("<div class=\"card ").Append(lbl[2]).Append("\"><b>").Append(E(s[lbl[0]])).Append("</b>").Append(E(lbl[1])).Append("</div>");
            }
            sb.Append("</div>\n<p>Requirements: ").Append(E(s["requirements"])).Append(", without tests: ").Append(E(s["requirements_without_tests"])).Append(", failing: ").Append(E(s["requirements_failing"])).Append(".</p>\n");
            // notes exists only when the run had at least one note, because BuildData stores null
            // otherwise and Clean removes it.
            if (d["run"]["notes"] is JArray notes)
            {
                sb.Append("<p class=\"small\">Notes: ");
                sb.Append(string.Join("; ", notes.Select(note => E(note))));
                sb.Append("</p>\n");
            }

            sb.Append("<h2>3. Tests</h2>\n<table><tr><th>#</th><th>Test</th><th>Requirements</th><th>Result</th><th>Duration (PLC time)</th></tr>\n");
            int n = 0;
            // Tests are numbered from 1 in the order BuildData stored them, which is the run's
            // result order.
            foreach (JObject t in (JArray)d["tests"])
            {
                n++;
                string status = V(t["status"]);
                sb.Append("<tr class=\"test\"><td class=\"num\">").Append(n).Append("</td><td><b>").Append(E(t["id"])).Append("</b>");
                // The name is added below the ID only when it differs, so tests named after their
                // ID are not shown twice.
                if (V(t["name"]) != V(t["id"])) sb.Append("<br>").Append(E(t["name"]));
                if (t["description"] != null) sb.Append("<div class=\"small\">").Append(E(t["description"])).Append("</div>");
                if (t["expect_fail_reason"] != null) sb.Append("<div class=\"small\">Expected to fail: ").Append(E(t["expect_fail_reason"])).Append("</div>");
                if (t["not_applicable_reason"] != null) sb.Append("<div class=\"small\">Not applicable: ").Append(E(t["not_applicable_reason"])).Append("</div>");
                if (t["error"] != null) sb.Append("<div class=\"small bad\">Error: ").Append(E(t["error"])).Append("</div>");
                if (t["note"] != null) sb.Append("<div class=\"small\">Note: ").Append(E(t["note"])).Append("</div>");
                // Failed steps are rendered as a nested table inside the test's cell, with one row
                // per failing observation.
                if (t["failed_steps"] is JArray fs)
                {
                    sb.Append("<table class=\"fail\"><tr><th>Step</th><th>Tag</th><th>Expected</th><th>Observed</th></tr>");
                    foreach (JObject fst in fs)
                    {
                        var obsA = fst["observations"] as JArray;
                        // Example: step 3 named "Open valve" in an expect step that waited 2500 ms
                        // gives "#3 Open valve (after 2.5 s)".
                        string sref = "#" + V(fst["step"]) + (fst["name"] != null ? " " + V(fst["name"]) : "") + (fst["waited_ms"] != null ? " (after " + SuiteReport.Duration((double)fst["waited_ms"]) + ")" : "");
                        // A step that has no failing observations shows its error across the Tag,
                        // Expected and Observed columns.
                        if (obsA == null || obsA.Count == 0)
                            sb.Append("<tr><td>").Append(E(sref)).Append("</td><td colspan=\"3\">").Append(E(fst["error"])).Append("</td></tr>");
                        else
                            for (int j = 0; j < obsA.Count; j++)
                            {
                                sb.Append("<tr>");
                                // Only the first observation row carries the step cell, with a
                                // rowspan equal to the observation count, so the step label covers
                                // all of its rows.
                                if (j == 0) sb.Append("<td rowspan=\"").Append(obsA.Count).Append("\">").Append(E(sref)).Append("</td>");
                                sb.Append("<td><code>").Append(E(obsA[j]["tag"])).Append("</code></td><td>").Append(E(ExpectedText(obsA[j]))).Append("</td><td>").Append(E(ObservedText(obsA[j]))).Append("</td></tr>");
                            }
                    }
                    sb.Append("</table>");
                }
                // BuildData always writes a requirements array, empty when the test lists none, so
                // this cast finds an array.
                sb.Append("</td><td>").Append(E(string.Join(", ", ((JArray)t["requirements"]).Select(V)))).Append("</td>");
                sb.Append("<td><span class=\"st ").Append(StatusClass(status)).Append("\">").Append(E(status)).Append("</span>");
                // The step count line is skipped for tests without steps.
                if (t["steps_total"] != null && (int)t["steps_total"] > 0)
                    sb.Append("<div class=\"small\">").Append(E(t["steps_total"])).Append(" steps, ").Append(E(t["steps_failed"])).Append(" failed</div>");
                sb.Append("</td><td class=\"num\">");
                // N/A and NOT_RUN tests leave the duration cell empty. All others show virtual PLC
                // time, with wall time below it.
                if (status != "N/A" && status != "NOT_RUN")
                    sb.Append(E(Duration((double)t["virtual_ms"]))).Append("<div class=\"small\">wall ").Append(E(Duration((double)t["wall_ms"]))).Append("</div>");
                sb.Append("</td></tr>\n");
            }
            sb.Append("</table>\n");

            // The trajectory subsection is written only when the caller supplied at least one
            // chart.
            if (charts != null && charts.Count > 0)
            {
                sb.Append("<h3>3.1 Trajectories</h3>\n<p class=\"small\">Recorded PLC tags and plant-model signals over PLC (virtual) time. Shaded: assertion windows (green passed, red failed); dashed: expect_range bounds; red ring / line: first violation. Data: one CSV per test next to this report.</p>\n");
                foreach (JObject t in ((JArray)d["tests"]).OfType<JObject>())
                {
                    // Tests without a rendered chart are skipped. For those that have one, the
                    // code expects a trace entry with signals, csv and sha256.
                    if (!charts.TryGetValue(V(t["id"]), out var fig)) continue;
                    var tr = (JObject)t["trace"];
                    // The figure markup from the charts dictionary is inserted raw. The CSV link
                    // and checksum are encoded.
                    sb.Append("<figure class=\"chart\">").Append(fig).Append("<figcaption>")
                      .Append(E(t["id"])).Append(": ").Append(E(string.Join(", ", ((JArray)tr["signals"]).Select(V))))
                      .Append(" — <a href=\"").Append(E(tr["csv"])).Append("\">CSV</a>, SHA-256 <code>").Append(E(tr["sha256"])).Append("</code></figcaption></figure>\n");
                }
            }

            // One row per requirement, in BuildData's order: catalog entries first, then IDs found
            // only in tests.
            sb.Append("<h2>4. Requirement coverage</h2>\n");
            var reqs = (JArray)d["requirements"];
            if (reqs.Count == 0)
                sb.Append("<p>No requirement IDs in the suite.</p>\n");
            else
            {
                sb.Append("<table><tr><th>Requirement</th><th>Status</th><th>Tests</th></tr>\n");
                foreach (JObject r in reqs)
                {
                    sb.Append("<tr><td><b>").Append(E(r["id"])).Append("</b>");
                    if (r["text"] != null) sb.Append("<div class=\"small\">").Append(E(r["text"])).Append("</div>");
                    sb.Append("</td><td><span class=\"st ").Append(StatusClass(V(r["status"]))).Append("\">").Append(E(r["status"])).Append("</span></td><td>")
                      .Append(E(string.Join(", ", ((JArray)r["tests"]).Select(V)))).Append("</td></tr>\n");
                }
                sb.Append("</table>\n");
            }

            // When a traceability section is present it takes number 5 and the sign-off moves to
            // 6.
            string nextSec = "5.";
            var trace = d["traceability"] as JObject;
            if (trace != null)
            {
                sb.Append(TraceMatrix.HtmlSection(trace, "5."));
                nextSec = "6.";
            }
            // The sign-off table has empty Name, Date and Signature cells for the Supplier and
            // Customer rows, to be filled in on a printout.
            sb.Append("<h2>").Append(nextSec).Append(" Sign-off</h2>\n<table><tr><th>Role</th><th>Name</th><th>Date</th><th>Signature</th></tr>")
              .Append("<tr><td>Supplier</td><td>&nbsp;</td><td></td><td></td></tr><tr><td>Customer</td><td>&nbsp;</td><td></td><td></td></tr></table>\n");

            // The footer carries the hash of the data file, so a printed report can be matched to
            // its report-data.json.
            sb.Append("<footer>Result legend: PASS = requirement met; FAIL = not met; XFAIL = expected to fail (known deviation confirmed); XPASS = expected to fail but passed; ")
              .Append("ERROR = could not be executed; N/A = not applicable on this site. Durations are virtual PLC time (deterministic single-step simulation).<br>")
              .Append("SHA-256 of the report content (report-data.json): <code>").Append(hash).Append("</code></footer>\n");
            sb.Append("</main></body></html>\n");
            return sb.ToString();
        }

        // ---- Markdown ----

        private static string M(string s)
        {
            // also flattens multi-line cells
            return (s ?? "").Replace("|", "\\|").Replace("\r", "").Replace("\n", " ");
        }

        /// <summary>
        /// Builds the Markdown report with the same sections as Html, except that it has no
        /// sign-off table. The charts flag only switches on image links to SVG files. Table cells
        /// go through M, which escapes pipes and joins lines.
        /// </summary>
        public static string Markdown(JObject d, string hash, bool charts = false)
        {
            var sb = new StringBuilder();
            // A trial notice is placed above the title as a block quote when the data carries the
            // trial key.
            if (d["trial"] != null)
                sb.Append("> **TRIAL** - made with the ObneLio demo trial, not licensed for production use.\n\n");
            // The title is a heading, not a table cell, so it is not passed through M.
            sb.Append("# ").Append(V(d["title"])).Append("\n\n");
            sb.Append("**Verdict: ").Append(V(d["verdict"])).Append("**  \nGenerated ").Append(V(d["generated_utc"]).Replace("T", " ").Replace("Z", " UTC")).Append(" by ObneLio\n\n");

            sb.Append("## 1. Identification\n\n| | |\n|---|---|\n");
            foreach (var row in IdentityRows(d))
            {
                sb.Append("| ").Append(M(row.Key)).Append(" | ").Append(M(row.Value)).Append(" |\n");
            }

            var s = (JObject)d["summary"];
            // Unlike the HTML cards, this table lists every status row, including zero counts.
            sb.Append("\n## 2. Summary\n\n| Result | Count |\n|---|---:|\n| Tests | ").Append(V(s["total"])).Append(" |\n");
            foreach (var lbl in SummaryLabels)
                sb.Append("| ").Append(lbl[1]).Append(" | ").Append(V(s[lbl[0]])).Append(" |\n");
            sb.Append("\nRequirements: ").Append(V(s["requirements"])).Append(", without tests: ").Append(V(s["requirements_without_tests"])).Append(", failing: ").Append(V(s["requirements_failing"])).Append(".\n");
            if (d["run"]["notes"] is JArray notes)
                sb.Append("\nNotes: ").Append(string.Join("; ", notes.Select(V))).Append("\n");

            sb.Append("\n## 3. Tests\n\n| # | Test | Requirements | Result | PLC time | Wall |\n|---:|---|---|---|---:|---:|\n");
            int n = 0;
            foreach (JObject t in (JArray)d["tests"])
            {
                n++;
                string status = V(t["status"]);
                // Tests that did not run, or are not applicable, get empty PLC time and wall time
                // cells.
                bool hasTime = status != "N/A" && status != "NOT_RUN";
                // The name is appended after a dash only when it differs from the ID. The status
                // is wrapped in bold.
                sb.Append("| ").Append(n).Append(" | ").Append(M(V(t["id"]))).Append(V(t["name"]) != V(t["id"]) ? " — " + M(V(t["name"])) : "")
                  .Append(" | ").Append(M(string.Join(", ", ((JArray)t["requirements"]).Select(V)))).Append(" | **").Append(status).Append("** | ")
                  .Append(hasTime ? SuiteReport.Duration((double)t["virtual_ms"]) : "").Append(" | ").Append(hasTime ? SuiteReport.Duration((double)t["wall_ms"]) : "").Append(" |\n");
            }

            // A details subsection is written for tests with failed steps, an error, an N/A reason
            // or an expect-fail reason. A note alone does not qualify, but it is printed when the
            // test qualifies for another reason.
            var detailed = ((JArray)d["tests"]).OfType<JObject>().Where(t => t["failed_steps"] != null ||
                t["error"] != null || t["not_applicable_reason"] != null || t["expect_fail_reason"] != null).ToList();
            if (detailed.Count > 0)
            {
                sb.Append("\n### Details\n");
                foreach (JObject t in detailed)
                {
                    sb.Append("\n#### ").Append(V(t["id"])).Append(" — ").Append(V(t["status"])).Append("\n\n");
                    if (t["description"] != null) sb.Append(V(t["description"])).Append("\n\n");
                    if (t["expect_fail_reason"] != null) sb.Append("- Expected to fail: ").Append(V(t["expect_fail_reason"])).Append("\n");
                    if (t["not_applicable_reason"] != null) sb.Append("- Not applicable: ").Append(V(t["not_applicable_reason"])).Append("\n");
                    if (t["error"] != null) sb.Append("- Error: ").Append(V(t["error"])).Append("\n");
                    if (t["note"] != null) sb.Append("- Note: ").Append(V(t["note"])).Append("\n");
                    if (t["failed_steps"] is JArray fs)
                    {
                        sb.Append("\n| Step | Tag | Expected | Observed |\n|---|---|---|---|\n");
                        foreach (JObject fst in fs)
                        {
                            // The step reference is built as in the HTML table, for example "#3
                            // Open valve (after 2.5 s)".
                            string sref = "#" + V(fst["step"]) + (fst["name"] != null ? " " + V(fst["name"]) : "") + (fst["waited_ms"] != null ? " (after " + SuiteReport.Duration((double)fst["waited_ms"]) + ")" : "");
                            var obsA = fst["observations"] as JArray;
                            // A step without observations leaves Tag and Expected empty and puts
                            // its error in the last column.
                            if (obsA == null || obsA.Count == 0)
                                sb.Append("| ").Append(M(sref)).Append(" | | | ").Append(M(V(fst["error"]))).Append(" |\n");
                            else
                                for (int j = 0; j < obsA.Count; j++)
                                    sb.Append("| ").Append(j == 0 ? M(sref) : "").Append(" | `").Append(M(V(obsA[j]["tag"]))).Append("` | ")
                                      .Append(M(ExpectedText(obsA[j]))).Append(" | ").Append(M(ObservedText(obsA[j]))).Append(" |\n");
                        }
                    }
                }
            }

            // Write passes true only when SuiteCharts.Render returned at least one chart.
            if (charts)
            {
                sb.Append("\n### Trajectories\n\nShaded: assertion windows (green passed, red failed); dashed: expect_range bounds; red ring / line: first violation.\n");
                foreach (JObject t in ((JArray)d["tests"]).OfType<JObject>())
                {
                    var tr = t["trace"] as JObject;
                    // Tests without a trace or CSV get no image. The image is linked as
                    // charts/<SafeName(id)>.svg, relative to the Markdown file.
                    if (tr == null || tr["csv"] == null) continue;
                    string tid = V(t["id"]);
                    sb.Append("\n![").Append(M(tid)).Append("](charts/").Append(TrajectoryChart.SafeName(tid)).Append(".svg)\n\n")
                      .Append(M(tid)).Append(": ").Append(M(string.Join(", ", ((JArray)tr["signals"]).Select(V)))).Append(" — [CSV](").Append(V(tr["csv"])).Append("), SHA-256 `").Append(V(tr["sha256"])).Append("`\n");
                }
            }

            // The requirement coverage section has the same content as in the HTML, and
            // descriptions follow the ID after a dash.
            sb.Append("\n## 4. Requirement coverage\n\n");
            var reqs = (JArray)d["requirements"];
            if (reqs.Count == 0)
                sb.Append("No requirement IDs in the suite.\n");
            else
            {
                sb.Append("| Requirement | Status | Tests |\n|---|---|---|\n");
                foreach (JObject r in reqs)
                    sb.Append("| ").Append(M(V(r["id"]))).Append(r["text"] != null ? " — " + M(V(r["text"])) : "").Append(" | ").Append(V(r["status"]))
                      .Append(" | ").Append(M(string.Join(", ", ((JArray)r["tests"]).Select(V)))).Append(" |\n");
            }

            // The traceability section, when present, is numbered 5.
            var tracem = d["traceability"] as JObject;
            if (tracem != null)
                sb.Append("\n").Append(TraceMatrix.MarkdownSection(tracem, "5."));

            // The legend and hash close the document, which takes the place of the HTML footer.
            sb.Append("\n---\nLegend: PASS met; FAIL not met; XFAIL expected to fail (known deviation confirmed); XPASS expected to fail but passed; ERROR not executable; N/A not applicable on this site. PLC time = virtual time of the deterministic simulation.\n\n");
            sb.Append("SHA-256 of the report content (report-data.json): `").Append(hash).Append("`\n");
            return sb.ToString();
        }

        // ---- XLSX ----

        public static void Xlsx(JObject d, string hash, string file)
        {
            // The workbook has Summary, Tests, Failed steps and Requirements sheets, plus any
            // sheets TraceMatrix adds. The file is written once at the end by SaveAs.
            using (var wb = new ClosedXML.Excel.XLWorkbook())
            {
                string hashNote = "SHA-256 (report-data.json): " + hash;

                var ws = wb.Worksheets.Add("Summary");
                ws.Cell(1, 1).Value = V(d["title"]); ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = "Verdict"; ws.Cell(2, 2).Value = V(d["verdict"]); ws.Cell(2, 2).Style.Font.Bold = true;
                // Row 3 is used only for the trial marker. Identity rows start at row 4 in either
                // case, so row 3 stays blank otherwise.
                if (d["trial"] != null)
                {
                    ws.Cell(3, 1).Value = "TRIAL"; ws.Cell(3, 2).Value = V(d["trial"]);
                    ws.Range(3, 1, 3, 2).Style.Font.Bold = true; ws.Range(3, 1, 3, 2).Style.Font.FontColor = ClosedXML.Excel.XLColor.FromHtml("#B00020");
                }
                int r = 4;
                foreach (var row in IdentityRows(d))
                {
                    ws.Cell(r, 1).Value = row.Key; ws.Cell(r, 2).Value = row.Value; r++;
                }
                // Leaves one empty row between identification and counts.
                r++;
                var s = (JObject)d["summary"];
                // Counts are stored as integers rather than text, so they remain numeric cells in
                // the sheet.
                ws.Cell(r, 1).Value = "Tests"; ws.Cell(r, 2).Value = (int)s["total"]; r++;
                foreach (var lbl in SummaryLabels)
                {
                    ws.Cell(r, 1).Value = lbl[1]; ws.Cell(r, 2).Value = (int)s[lbl[0]]; r++;
                }
                ws.Cell(r, 1).Value = "Requirements"; ws.Cell(r, 2).Value = (int)s["requirements"]; r++;
                ws.Cell(r, 1).Value = "Requirements without tests"; ws.Cell(r, 2).Value = (int)s["requirements_without_tests"]; r++;
                // r += 2 leaves a blank row before the generation time and hash.
                ws.Cell(r, 1).Value = "Requirements failing"; ws.Cell(r, 2).Value = (int)s["requirements_failing"]; r += 2;
                ws.Cell(r, 1).Value = "Generated (UTC)"; ws.Cell(r, 2).Value = V(d["generated_utc"]); r++;
                ws.Cell(r, 1).Value = "SHA-256 (report-data.json)"; ws.Cell(r, 2).Value = hash;
                ws.Column(1).Style.Font.Bold = true;
                ws.Column(1).Width = 30; ws.Column(2).Width = 90;

                var wt = wb.Worksheets.Add("Tests");
                var th = new[] { "#", "Test id", "Name", "Requirements", "Result", "Expected-fail reason / N/A reason / error",
                                 "Steps", "Failed steps", "PLC time (s)", "Wall time (s)", "Calls" };
                for (int c = 0; c < th.Length; c++) wt.Cell(1, c + 1).Value = th[c];
                // i is the test number; row i + 1 holds it because row 1 is the header.
                int i = 1;
                foreach (JObject t in (JArray)d["tests"])
                {
                    int rr = i + 1;
                    wt.Cell(rr, 1).Value = i;
                    wt.Cell(rr, 2).Value = V(t["id"]);
                    wt.Cell(rr, 3).Value = V(t["name"]);
                    wt.Cell(rr, 4).Value = string.Join(", ", ((JArray)t["requirements"]).Select(V));
                    wt.Cell(rr, 5).Value = V(t["status"]);
                    // Non-empty reasons, the error and the note share one cell, separated by " |
                    // ".
                    wt.Cell(rr, 6).Value = string.Join(" | ", new[] { V(t["expect_fail_reason"]), V(t["not_applicable_reason"]), V(t["error"]), V(t["note"]) }.Where(x => x != ""));
                    wt.Cell(rr, 7).Value = t["steps_total"] != null ? (int)t["steps_total"] : 0;
                    wt.Cell(rr, 8).Value = t["steps_failed"] != null ? (int)t["steps_failed"] : 0;
                    // A missing value counts as 0, and milliseconds become seconds rounded to 0.1,
                    // so 12345 ms gives 12.3.
                    wt.Cell(rr, 9).Value = Math.Round((double)(t["virtual_ms"] ?? (JToken)0) / 1000.0, 1);
                    wt.Cell(rr, 10).Value = Math.Round((double)(t["wall_ms"] ?? (JToken)0) / 1000.0, 1);
                    wt.Cell(rr, 11).Value = t["calls"] != null ? (int)t["calls"] : 0;
                    string cls = StatusClass(V(t["status"]));
                    // The fill colours match the CSS backgrounds for ok, bad, known and na, so
                    // each result has the same colour as in the HTML.
                    wt.Cell(rr, 5).Style.Fill.BackgroundColor = cls == "ok" ? ClosedXML.Excel.XLColor.FromHtml("#E5F4EA") : cls == "bad" ? ClosedXML.Excel.XLColor.FromHtml("#FDECEA") : cls == "known" ? ClosedXML.Excel.XLColor.FromHtml("#FFF4E0") : ClosedXML.Excel.XLColor.FromHtml("#EEF0F4");
                    i++;
                }
                // After the loop i equals the number of tests plus 1, which is the last data row.
                // For example, 3 tests fill rows 2 to 4 and i ends at 4.
                FinishSheet(wt, th.Length, i);

                var wf = wb.Worksheets.Add("Failed steps");
                var fh = new[] { "Test id", "Result", "Step", "Step name", "Tag", "Expected", "Observed", "Error" };
                for (int c = 0; c < fh.Length; c++) wf.Cell(1, c + 1).Value = fh[c];
                int fr = 2;
                foreach (JObject t in (JArray)d["tests"])
                {
                    // Tests without failed steps add no rows to this sheet.
                    if (!(t["failed_steps"] is JArray fs)) continue;
                    foreach (JObject fst in fs)
                    {
                        var obsA = fst["observations"] as JArray;
                        // A failed step without observations still gets one row: null stands for
                        // "no observation", which leaves Tag, Expected and Observed blank.
                        var rows = obsA != null && obsA.Count > 0 ? obsA.Cast<JToken>().ToList() : new List<JToken> { null };
                        foreach (var o in rows)
                        {
                            wf.Cell(fr, 1).Value = V(t["id"]);
                            wf.Cell(fr, 2).Value = V(t["status"]);
                            wf.Cell(fr, 3).Value = (int)fst["step"];
                            wf.Cell(fr, 4).Value = V(fst["name"]);
                            if (o != null) { wf.Cell(fr, 5).Value = V(o["tag"]); wf.Cell(fr, 6).Value = ExpectedText(o); wf.Cell(fr, 7).Value = ObservedText(o); }
                            wf.Cell(fr, 8).Value = V(fst["error"]);
                            fr++;
                        }
                    }
                }
                // fr has moved one past the last written row, so fr - 1 is the last data row, or 1
                // when the sheet has only its header.
                FinishSheet(wf, fh.Length, fr - 1);

                var wq = wb.Worksheets.Add("Requirements");
                var qh = new[] { "Requirement", "Text", "Status", "Tests" };
                for (int c = 0; c < qh.Length; c++) wq.Cell(1, c + 1).Value = qh[c];
                int qr = 2;
                foreach (JObject rq in (JArray)d["requirements"])
                {
                    wq.Cell(qr, 1).Value = V(rq["id"]);
                    wq.Cell(qr, 2).Value = V(rq["text"]);
                    wq.Cell(qr, 3).Value = V(rq["status"]);
                    wq.Cell(qr, 4).Value = string.Join(", ", ((JArray)rq["tests"]).Select(V));
                    qr++;
                }
                // qr - 1 is the last requirement row, or 1 when there are no requirements.
                FinishSheet(wq, qh.Length, qr - 1);

                var traceX = d["traceability"] as JObject;
                if (traceX != null)
                    TraceMatrix.XlsxSheets(wb, traceX);

                // Every sheet gets the hash at bottom left and "Page &P of &N" at bottom right. &P
                // and &N are Excel header/footer codes for the page number and page count.
                // FitToPages(1, 0) fits one page wide with no limit on height.
                foreach (var sheet in wb.Worksheets)
                {
                    sheet.PageSetup.Footer.Left.AddText(hashNote);
                    sheet.PageSetup.Footer.Right.AddText("Page &P of &N");
                    if (d["trial"] != null) sheet.PageSetup.Header.Center.AddText(V(d["trial"]));
                    sheet.PageSetup.PageOrientation = ClosedXML.Excel.XLPageOrientation.Landscape;
                    sheet.PageSetup.FitToPages(1, 0);
                }
                wb.SaveAs(file);
            }
        }

        /// <summary>
        /// Formats a table sheet: bold shaded header row, an autofilter only when at least one data
        /// row exists, and a frozen header. Column widths are fitted to the first 200 rows at most,
        /// between 8 and 80 character widths. The columns wrap text and align to the top.
        /// </summary>
        private static void FinishSheet(ClosedXML.Excel.IXLWorksheet ws, int cols, int lastRow)
        {
            var head = ws.Range(1, 1, 1, cols);
            head.Style.Font.Bold = true;
            head.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#F3F5F9");
            if (lastRow >= 2)
                ws.Range(1, 1, lastRow, cols).SetAutoFilter();
            ws.SheetView.FreezeRows(1);
            ws.Columns(1, cols).AdjustToContents(1, Math.Min(lastRow, 200), 8, 80);
            ws.Columns(1, cols).Style.Alignment.WrapText = true;
            ws.Columns(1, cols).Style.Alignment.Vertical = ClosedXML.Excel.XLAlignmentVerticalValues.Top;
        }

        // ---- write all formats ----

        public static (List<string> files, string hash) Write(JObject data, string dir, IEnumerable<string> formats, string baseName = "report")
        {
            // Creates the output directory if needed; files lists every path written, in order.
            Directory.CreateDirectory(dir);
            var files = new List<string>();
            // The trial key is added to the caller's data object before hashing, so the trial text
            // is covered by the hash and appears in every rendered format.
            if (ObneLio.Licensing.TrialWatermark.Active && data["trial"] == null)
                data["trial"] = "TRIAL - made with the ObneLio demo trial, not licensed for production use";
            // The same bytes are hashed and written as the data file, so recomputing SHA-256 over
            // that file reproduces the hash shown in the reports.
            byte[] canon = Canonical(data);
            string hash;
            using (var sha = SHA256.Create()) hash = Suite.Hex(sha.ComputeHash(canon));

            // Format names are trimmed and lower-cased, so " HTML " and "html" are treated alike.
            var fmts = formats.Select(f => f.Trim().ToLowerInvariant()).ToList();
            // Charts are rendered only when HTML or Markdown is requested, and before the data
            // file is written. Render receives the files list and the output directory.
            var chartRefs = fmts.Any(f => f == "html" || f == "md" || f == "markdown")
                ? SuiteCharts.Render(data, dir, files)
                : new Dictionary<string, string>();

            // With the default baseName this is report-data.json, the name the report footers
            // cite.
            string dataPath = Path.Combine(dir, baseName + "-data.json");
            File.WriteAllBytes(dataPath, canon);
            files.Add(dataPath);

            // "markdown" is taken as "md", so with Distinct "md" plus "markdown" writes report.md once. An unknown format throws
            // only after the data file and charts are already on disk.
            foreach (var f in fmts.Select(x => x == "markdown" ? "md" : x).Distinct())
            {
                switch (f)
                {
                    case "html":
                        // The HTML file is written as UTF-8 without a BOM, with the rendered
                        // charts embedded.
                        string htmlPath = Path.Combine(dir, baseName + ".html");
                        File.WriteAllText(htmlPath, Html(data, hash, chartRefs), new UTF8Encoding(false));
                        files.Add(htmlPath); break;
                    case "md":
                    case "markdown":
                        string mdPath = Path.Combine(dir, baseName + ".md");
                        // Markdown gets only a yes/no for charts and links the SVG files by test
                        // ID.
                        File.WriteAllText(mdPath, Markdown(data, hash, chartRefs.Count > 0), new UTF8Encoding(false));
                        files.Add(mdPath); break;
                    case "xlsx":
                        string xPath = Path.Combine(dir, baseName + ".xlsx");
                        // Xlsx saves the workbook to the given path itself.
                        Xlsx(data, hash, xPath);
                        files.Add(xPath); break;
                    default:
                        throw new ArgumentException("Unknown report format '" + f + "' (html, md, xlsx).");
                }
            }
            // Returns the written paths, in write order, together with the hash shown in every
            // report.
            return (files, hash);
        }
    }
}
