/*
 * Tests the tia_requirements tool and its use by the test suite. Requirements are extracted from a
 * Markdown or PDF spec into a register beside it, edited, compared on a later extract, matched to
 * tag lists for test skeletons, and joined with a suite and its stored run into a traceability
 * matrix. Run sends arguments through CallGoverned with a fresh audit record, Call also demands
 * success and parses the reply, and Col pulls one field from each item. Register and SuiteWithRun
 * set up shared fixtures; SuiteWithRun stores a run record through RunStore instead of running the
 * suite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Licensing;
using ObneLio.TestSuites;
using Xunit;

namespace ObneLio.Tests
{
    public class TraceabilityTests
    {
        /// <summary>
        /// One page whose content stream draws a heading and one requirement sentence with font
        /// object 7.
        /// </summary>
        const string Page1 = "3 0 obj << /Type /Page /Parent 2 0 R /Resources << /Font << /F1 7 0 R >> >> /Contents 4 0 R >> endobj\n4 0 obj << >> stream\n" +
            "BT /F1 12 Tf 72 720 Td (1 General) Tj ET\nBT /F1 12 Tf 72 690 Td (The pump shall stop when the tank level is high.) Tj ET\nendstream endobj\n";
        const string Page2 = "5 0 obj << /Type /Page /Parent 2 0 R /Resources << /Font << /F1 7 0 R >> >> /Contents 6 0 R >> endobj\n6 0 obj << >> stream\n" +
            "BT /F1 12 Tf 72 720 Td (2 Alarms) Tj ET\nBT /F1 12 Tf 72 690 Td (An alarm must be raised if the level sensor fails.) Tj ET\nendstream endobj\n";

        /// <summary>
        /// Builds a minimal PDF by hand: catalog 1, page tree 2 holding page 3 and, when twoPages
        /// is set, page 5, and the shared font 7. Count always matches the Kids list.
        /// </summary>
        static string Pdf(bool twoPages) => "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj\n2 0 obj << /Type /Pages /Kids [3 0 R" + (twoPages ? " 5 0 R] /Count 2" : "] /Count 1") +
            " >> endobj\n" + Page1 + (twoPages ? Page2 : "") + "7 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj\ntrailer << /Root 1 0 R >>\n%%EOF\n";

        /// <summary>
        /// The Markdown lines are 1 "# Tank", 3 "## 3.1 Pumps", 5 the pump sentence and 7 the alarm
        /// sentence, with blank lines between. The asserted line numbers and section 3.1 come from
        /// this layout.
        /// </summary>
        const string Spec = "# Tank\n\n## 3.1 Pumps\n\nThe pump shall stop when the tank level is high.\n\nAn alarm must be raised if the level sensor fails.\n";

        /// <summary>Tools behind a Pro licence (modules analysis and, for the suite report, online).</summary>
        static TiaTools Pro()
        {
            var tools = new TiaTools();
            // The same licence override as in SuiteToolTests, without the simulator variable,
            // since nothing here runs an instance.
            tools.LicenseAt = now => new LicenseState { Tier = LicenseTier.Pro, Source = "license",
                Modules = new HashSet<string>(LicenseTiers.TierModules[LicenseTier.Pro], StringComparer.OrdinalIgnoreCase) };
            return tools;
        }

        static ToolOutcome Run(TiaTools tools, object args) =>
            tools.CallGoverned("tia_requirements", JObject.FromObject(args), new AuditRecord { Tool = "tia_requirements" });

        static JToken Call(TiaTools tools, object args)
        {
            var o = Run(tools, args);
            Assert.False(o.IsError, o.Text);
            return JToken.Parse(o.Text);
        }

        /// <summary>
        /// Gives one string field per item, in item order, so a whole column can be compared at
        /// once.
        /// </summary>
        static IEnumerable<string> Col(JToken items, string key) => items.Select(i => (string)i[key]);

        /// <summary>tank.md extracted into tank.requirements.json: TANK-3.1-R01 (pump) and TANK-3.1-R02 (alarm).</summary>
        static string Register(TestEnv env, TiaTools tools)
        {
            // extract without dry_run writes tank.requirements.json beside the spec and returns
            // its path.
            string spec = env.Write("tank.md", Spec);
            return (string)Call(tools, new { action = "extract", spec })["register"];
        }

        [Fact]
        public void Requirements_tool_is_refused_on_free_naming_module_analysis()
        {
            using (var env = new TestEnv())
            {
                // Even a dry run is refused, because the default licence lacks the analysis
                // module.
                var o = Run(new TiaTools(), new { action = "extract", spec = env.Write("tank.md", Spec), dry_run = true });
                Assert.True(o.Refused && o.IsError);
                Assert.StartsWith("Refused by the licence: tool 'tia_requirements' needs the module 'analysis' (Standard licence)", o.Text);
            }
        }

        [Fact]
        public void Extract_dry_run_lists_requirements_of_a_pdf_and_a_markdown_spec_with_sections_pages_and_lines()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                var pdf = Call(tools, new { action = "extract", spec = env.Write("s.pdf", Pdf(true)), dry_run = true });
                // The built-in extractor reads the PDF, and each requirement gets its heading's
                // number as section and the page it was on.
                Assert.Equal("builtin", (string)pdf["source"]["extractor"]);
                Assert.Equal(2, (int)pdf["source"]["pages"]);
                var reqs = pdf["requirements"];
                Assert.Equal(new[] { "1", "2" }, Col(reqs, "section"));
                Assert.Equal(new[] { "1", "2" }, Col(reqs, "page"));
                // The shall sentence is categorised as function and the alarm sentence as alarm.
                Assert.Equal(new[] { "function", "alarm" }, Col(reqs, "category"));
                // A fixed expected fingerprint: any change in the first requirement's text or in
                // how the fingerprint is derived fails here.
                Assert.Equal("fa3a767aea2bc46d", (string)reqs[0]["fingerprint"]);

                var md = Call(tools, new { action = "extract", spec = env.Write("tank.md", Spec), dry_run = true })["requirements"];
                // Both sentences sit under "## 3.1 Pumps" and report Markdown line numbers 5 and 7
                // where a PDF gives pages.
                Assert.Equal(new[] { "3.1", "3.1" }, Col(md, "section"));
                Assert.Equal(new[] { "Pumps", "Pumps" }, Col(md, "section_title"));
                Assert.Equal(new[] { "5", "7" }, Col(md, "line"));
                // dry_run returns the list and writes no register.
                Assert.False(File.Exists(Path.Combine(env.Root, "tank.requirements.json")));
            }
        }

        [Fact]
        public void Extract_of_a_single_page_pdf_gives_page_1()
        {
            using (var env = new TestEnv())
            {
                var r = Call(Pro(), new { action = "extract", spec = env.Write("s.pdf", Pdf(false)), dry_run = true })["requirements"].Single();
                // The nullable cast turns a missing page into a failed comparison instead of a
                // cast exception.
                Assert.Equal(1, (int?)r["page"]);
            }
        }

        [Fact]
        public void Extract_writes_the_register_and_a_second_extract_keeps_the_ids_and_marks_what_changed()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                string spec = env.Write("tank.md", Spec);
                var first = Call(tools, new { action = "extract", spec });
                Assert.Equal(Path.Combine(env.Root, "tank.requirements.json"), (string)first["register"]);
                // The first extract numbers both sentences in spec order within section 3.1,
                // giving R01 and R02.
                Assert.Equal(new[] { "TANK-3.1-R01", "TANK-3.1-R02" }, Col(first["added_items"], "id"));

                // Changes the pump sentence and deletes the alarm sentence from the spec.
                File.WriteAllText(spec, Spec.Replace("tank level is high", "tank level is very high").Replace("An alarm must be raised if the level sensor fails.", ""));
                var second = Call(tools, new { action = "extract", spec });
                // Nothing is added: the changed sentence keeps R01 and carries its previous text.
                // R02 is marked removed but stays in the register, as the summary's 1 active and 1
                // removed shows.
                Assert.Equal(0, (int)second["added"]);
                Assert.Equal("TANK-3.1-R01", (string)second["changed_items"].Single()["id"]);
                Assert.Equal("The pump shall stop when the tank level is high.", (string)second["changed_items"].Single()["previous_text"]);
                Assert.Equal("TANK-3.1-R02", (string)second["removed_items"].Single()["id"]);

                var summary = Call(tools, new { action = "summary", register = (string)first["register"] })["summary"];
                Assert.Equal(new[] { 1, 1 }, new[] { (int)summary["active"], (int)summary["removed"] });
            }
        }

        [Fact]
        public void Edit_keeps_the_edited_text_over_a_new_extract_and_rejects_an_unknown_id()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                string register = Register(env, tools);
                // The id is given in lower case and still matches TANK-3.1-R01; only text is
                // reported as a user field.
                var r = Call(tools, new { action = "edit", register, id = "tank-3.1-r01", text = "The pump P1 shall stop at high level.", tests = new[] { "T*" } })["requirement"];
                Assert.Equal(new[] { "text" }, r["user_fields"].Select(x => (string)x));
                // A new extract keeps the edited text and refreshes spec_text from the spec.
                Call(tools, new { action = "extract", spec = Path.Combine(env.Root, "tank.md") });
                var kept = JObject.Parse(File.ReadAllText(register))["requirements"][0];
                Assert.Equal("The pump P1 shall stop at high level.", (string)kept["text"]);
                Assert.Equal("The pump shall stop when the tank level is high.", (string)kept["spec_text"]);

                // An unknown id is an error that names the register path.
                var o = Run(tools, new { action = "edit", register, id = "TANK-9-R01", notes = "x" });
                Assert.True(o.IsError);
                Assert.StartsWith("Requirement 'TANK-9-R01' is not in " + register + ".", o.Text);
            }
        }

        /// <summary>A suite naming the register, with T1 (R01, a step on DB_Tank) and T2 (no reference), and a completed run.</summary>
        static string SuiteWithRun(TestEnv env, string catalog = "")
        {
            // catalog is spliced in just before the tests array, so a non-empty value must be a
            // JSON member ending in a comma.
            string suite = env.Write("s.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"suite\":{\"name\":\"tank\",\"requirements_file\":\"tank.requirements.json\"}," + catalog +
                "\"tests\":[{\"id\":\"T1\",\"requirements\":[\"TANK-3.1-R01\"],\"steps\":[{\"set\":{\"DB_Tank.Level\":90}},{\"expect\":{\"DB_Tank.Pump.Run\":false}}]}," +
                "{\"id\":\"T2\",\"steps\":[{\"wait_ms\":1}]}]}");
            // Saves the run straight into the suite's results folder, so matrix and report find a
            // completed run without a simulator. T1 passes and covers R01; T2 fails and covers
            // nothing.
            var run = new RunRecord { RunId = "r1", Status = "completed", StartedUtc = DateTime.UtcNow };
            run.Tests.Add(new TestResult { Id = "T1", Status = "PASS", Requirements = { "TANK-3.1-R01" } });
            run.Tests.Add(new TestResult { Id = "T2", Status = "FAIL" });
            RunStore.Save(RunStore.ResultsDir(suite), run);
            return suite;
        }

        [Fact]
        public void Matrix_of_a_suite_with_a_run_writes_html_md_xlsx_and_the_report_takes_it_as_section_5()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                Register(env, tools);
                string suite = SuiteWithRun(env);
                // Maps the tag DB_Tank.Level to the block FC_Control.
                string xref = env.Write("xref.json", "{\"DB_Tank.Level\":[\"FC_Control\"]}");
                // matrix takes the saved run r1 and writes its four files into s.results beside
                // the suite.
                var m = Call(tools, new { action = "matrix", suite, xref });
                Assert.Equal("r1", (string)m["run"]);
                Assert.Equal(new[] { "traceability-data.json", "traceability.html", "traceability.md", "traceability.xlsx" }, m["files"].Select(f => Path.GetFileName((string)f)));
                Assert.All(m["files"], f => Assert.Equal(Path.Combine(env.Root, "s.results"), Path.GetDirectoryName((string)f)));
                // T1 covers R01, one of the two register requirements, which gives 50 percent.
                Assert.Equal(50.0, (double)m["summary"]["coverage_percent"]);
                var row = JObject.Parse(File.ReadAllText((string)m["files"][0]))["traceability"]["requirements"][0];
                Assert.Equal("PASS", (string)row["status"]);
                // DB_Tank comes from the tag names in T1's steps, and FC_Control from the xref
                // entry for DB_Tank.Level.
                Assert.Equal(new[] { "DB_Tank", "FC_Control" }, row["plc_blocks"].Select(x => (string)x));

                // The suite report, limited to Markdown, includes the traceability matrix as its
                // section 5.
                var rep = tools.CallGoverned("tia_test_suite", JObject.FromObject(new { action = "report", suite, formats = new[] { "md" } }), new AuditRecord());
                Assert.False(rep.IsError, rep.Text);
                Assert.Contains("## 5. Traceability", File.ReadAllText(Path.Combine(env.Root, "s.results", "r1", "report.md")));
            }
        }

        [Fact]
        public void Matrix_tells_a_reference_to_a_section_of_the_outline_without_requirements_from_an_unknown_one()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                string register = Register(env, tools);
                // The outline gives the top heading the section 1 and keeps 3.1 with its title.
                Assert.Equal("{\"1\":\"Tank\",\"3.1\":\"Pumps\"}", Call(tools, new { action = "summary", register })["outline"].ToString(Newtonsoft.Json.Formatting.None));
                // T1 refers to section 1, which holds no requirements, to the unknown "9", to
                // section 3.1, and directly to R01.
                string suite = env.Write("s.json", "{\"format\":\"obnelio-test-suite\",\"version\":1,\"suite\":{\"name\":\"tank\",\"requirements_file\":\"tank.requirements.json\"}," +
                    "\"tests\":[{\"id\":\"T1\",\"requirements\":[\"TANK-1\",\"9\",\"TANK-3.1\",\"TANK-3.1-R01\"],\"steps\":[{\"wait_ms\":1}]}]}");
                var matrix = JObject.Parse(File.ReadAllText((string)Call(tools, new { action = "matrix", suite, formats = new[] { "md" } })["files"][0]))["traceability"];
                // R01 is covered directly, and R02 only through the section reference TANK-3.1.
                Assert.Equal(new[] { "direct", "section" }, Col(matrix["requirements"], "coverage"));
                var gaps = matrix["gaps"];
                var row = gaps["refs_to_sections_without_requirements"].Single();
                // The reference to the empty section 1 is a gap with the section title as its
                // status, while "9" is listed as unknown.
                Assert.Equal(new[] { "T1", "TANK-1", "Tank" }, new[] { (string)row["test"], (string)row["ref"], (string)row["status"] });
                Assert.Equal("9", (string)gaps["unknown_refs"].Single()["ref"]);
            }
        }

        [Fact]
        public void Matrix_takes_catalog_ids_differing_in_case_once()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                Register(env, tools);
                // CAT-1 and cat-1 count once, so 2 register requirements plus 1 catalog entry give
                // 3.
                string suite = SuiteWithRun(env, "\"requirements\":[\"CAT-1\",\"cat-1\"],");
                Assert.Equal(3, (int)Call(tools, new { action = "matrix", suite, formats = new[] { "md" } })["summary"]["requirements"]);
            }
        }

        [Fact]
        public void Suggest_takes_a_two_line_comment_of_a_csv_and_an_xlsx_tag_list_as_one_tag()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                string register = Register(env, tools);
                // A semicolon-separated CSV whose Comment field holds a quoted line break. The
                // xlsx below has the same row with the break inside the cell.
                string csv = env.Write("tags.csv", "Name;Data Type;Logical Address;Comment\nLevel_High;Bool;%I0.0;\"Tank level high\nlevel switch see drawing E12\"\n");
                string xlsx = Path.Combine(env.Root, "tags.xlsx");
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Tags");
                    string[][] rows = { new[] { "Name", "Data Type", "Logical Address", "Comment" }, new[] { "Level_High", "Bool", "%I0.0", "Tank level high\nlevel switch see drawing E12" } };
                    for (int r = 0; r < 2; r++) for (int c = 0; c < 4; c++) ws.Cell(r + 1, c + 1).Value = rows[r][c];
                    wb.SaveAs(xlsx);
                }
                foreach (string tags in new[] { csv, xlsx })
                {
                    // Either source yields exactly one tag, and its comment keeps the line break.
                    var c = Call(tools, new { action = "suggest", register, id = "TANK-3.1-R01", tags })["candidate_tags"].Single();
                    Assert.Equal("Level_High", (string)c["name"]);
                    Assert.Equal("Tank level high\nlevel switch see drawing E12", (string)c["comment"]);
                }
            }
        }

        [Fact]
        public void Suggest_gives_a_test_skeleton_with_candidate_tags_for_a_requirement()
        {
            using (var env = new TestEnv())
            {
                var tools = Pro();
                string register = Register(env, tools);
                string tags = env.Write("tags.csv", "Name;Data Type;Logical Address;Comment\nLevel_High;Bool;%I0.0;Tank level high\nHeater_Q;Bool;%Q0.1;Heater\n");
                // Only Level_High is offered, with the role stimulus, and the skeleton's first
                // step sets it.
                var s = Call(tools, new { action = "suggest", register, id = "TANK-3.1-R01", tags });
                // The skeleton id is REQ_ followed by the requirement id with "-" and "." turned
                // into "_". The source joins the spec file name and the section.
                Assert.Equal("REQ_TANK_3_1_R01", (string)s["skeleton"]["id"]);
                Assert.Equal("tank.md, 3.1 Pumps", (string)s["skeleton"]["source"]);
                Assert.Equal("Level_High:stimulus", string.Join(",", s["candidate_tags"].Select(c => (string)c["name"] + ":" + (string)c["role"])));
                Assert.True(((JObject)s["skeleton"]["steps"][0]["set"]).ContainsKey("Level_High"));

                // Given an export folder, suggest reads the variables of this data block. The
                // array of structs contributes only its first element's Run.
                env.Write("export/Program blocks/DB_Tank.db", "DATA_BLOCK \"DB_Tank\"\nVAR\n   Pump : Array[0..1] of Struct\n      Run : Bool;\n   END_STRUCT;\n   Level : Real;\nEND_VAR\nBEGIN\nEND_DATA_BLOCK\n");
                var fromExport = Call(tools, new { action = "suggest", register, id = "TANK-3.1-R01", tags = Path.Combine(env.Root, "export") });
                Assert.Equal("DB_Tank.Level,DB_Tank.Pump[0].Run", string.Join(",", fromExport["candidate_tags"].Select(c => (string)c["name"])));
            }
        }
    }
}
