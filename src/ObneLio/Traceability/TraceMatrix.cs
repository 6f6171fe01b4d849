/*
 * Joins a requirement set, a suite's expanded tests and a run's results into one JSON traceability
 * object. It then renders that object as HTML, Markdown or Excel sheets and writes it to disk with
 * a SHA-256 of its canonical bytes. Build resolves each test reference to requirements by id, by
 * dotted section prefix or through a requirement's own wildcard test patterns. It derives a
 * worst-wins status per requirement and collects gap lists. LatestResults can merge several
 * persisted runs into the single RunRecord that Build takes. HtmlSection, MarkdownSection and
 * XlsxSheets only read the JObject Build returns, so its property names are the contract between
 * the two halves, and Write drives the output side.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.TestSuites;

namespace ObneLio.Traceability
{
    /// <summary>
    /// Traceability: requirements (<see cref="RequirementSet"/>) x tests (a suite's expanded
    /// cases) x the last run's results, plus the PLC objects each test touches — symbols from
    /// its steps, blocks named in its source and, through a callback, cross-referencing blocks.
    /// </summary>
    internal static class TraceMatrix
    {
        /// <summary>Status of a requirement with test links but no suite results.</summary>
        public const string NoResults = "NO RESULTS";
        /// <summary>How a test covers a requirement: the id itself, or its section.</summary>
        public const string SectionCoverage = "section";
        /// <summary>How a test covers a requirement through its id.</summary>
        public const string DirectCoverage = "direct";

        /// <summary>
        /// Optional inputs to Build; when the caller passes null, Build uses a new instance with
        /// these defaults. Xref is called once per symbol of every test, so its cost multiplies
        /// with the symbol count, and a null return from it is treated as an empty list.
        /// </summary>
        internal sealed class Options
        {
            /// <summary>Callback symbol -> PLC object names that reference the symbol (engine level).</summary>
            public Func<string, IEnumerable<string>> Xref;
            /// <summary>
            /// Free-text label for where the Xref data comes from. Build copies it unchanged into
            /// the "xref" property, and the HTML matrix note names it; no other code reads it.
            /// </summary>
            public string XrefSource;
            /// <summary>
            /// Tags beyond this count are dropped from a requirement row's plc_tags, and
            /// plc_tags_total then carries the full count. For example, 20 tags with the default of
            /// 15 keep the first 15 in case-insensitive sorted order and set plc_tags_total to 20.
            /// </summary>
            public int MaxTagsPerRow = 15;
            /// <summary>
            /// At most this many cross-referencing blocks are added to a requirement row's
            /// plc_blocks, and only blocks the linked tests do not already name are counted toward
            /// the cap.
            /// </summary>
            public int MaxXrefBlocksPerRow = 8;
        }

        /// <summary>
        /// Working row for one expanded test while Build runs. The symbol and block sets compare
        /// case-insensitively, so "db.x" and "DB.X" count once, and they enumerate in sorted order,
        /// which fixes the order of every list written from them.
        /// </summary>
        internal sealed class TestInfo
        {
            public string Id;
            /// <summary>
            /// Id of the suite entry the case was expanded from, falling back to Id. Build uses it
            /// to find the suite source text, and requirement wildcard patterns are matched against
            /// it as well as against Id.
            /// </summary>
            public string BaseId;
            public string Name;
            /// <summary>
            /// Last result status, or NOT_RUN, N/A or NO RESULTS as chosen in Build when the run
            /// has no result for this test.
            /// </summary>
            public string Status;
            public string Source;
            /// <summary>
            /// True when the expanded test carries any N/A marker; it only changes Status when
            /// Build gets no run at all.
            /// </summary>
            public bool NotApplicable;
            /// <summary>
            /// Requirement references as the test states them, with case-insensitive duplicates
            /// removed, in their first-seen order.
            /// </summary>
            public List<string> Refs = new List<string>();
            /// <summary>
            /// Symbol names taken from the keys of every step's "set" object, excluding keys that
            /// start with "$".
            /// </summary>
            public SortedSet<string> Written = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Symbol names taken from the keys of every step's "expect" object, excluding keys
            /// that start with "$".
            /// </summary>
            public SortedSet<string> Checked = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// String entries of every step's "read" array; these feed Blocks and Xref but not the
            /// requirement row's tag list.
            /// </summary>
            public SortedSet<string> Read = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Blocks named by this test: the head of each dotted symbol plus block names found in
            /// the source text by BlockNameRx.
            /// </summary>
            public SortedSet<string> Blocks = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Blocks the Xref callback reports for any of this test's symbols; the test row shows
            /// only those not already in Blocks.
            /// </summary>
            public SortedSet<string> XrefBlocks = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Requirement ids this test is linked to, in the order the links were made by
            /// references and then by requirement patterns.
            /// </summary>
            public List<string> Requirements = new List<string>();
            /// <summary>
            /// References that matched no requirement, no proposed catalog id and no outline
            /// section; each becomes an unknown_refs gap item.
            /// </summary>
            public List<string> UnknownRefs = new List<string>();
        }

        /// <summary>
        /// Finds PLC block names in test source: a type prefix plus underscore and name such as
        /// "FB_Motor", or FB, FC, OB or DB with one to five digits and an optional space such as
        /// "DB 12". Build removes the space, so "DB 12" and "DB12" become the same block.
        /// </summary>
        static readonly Regex BlockNameRx = new Regex(@"\b((?:FB|FC|OB|DB|SFB|SFC|UDT|iDB)_[A-Za-z0-9_]+|(?:FB|FC|OB|DB)\s?\d{1,5})\b",
            RegexOptions.Compiled);

        /// <summary>
        /// Gap keys paired with display labels, in the order the renderers list them. Each key must
        /// match a property Build writes under "gaps", because the renderers look the items up by
        /// this key. The renderers show the two without-tests entries even when empty and skip
        /// other empty ones.
        /// </summary>
        static readonly string[][] GapLabels = new[]
        {
            new[] { "requirements_without_tests_high", "High-priority requirements without tests" },
            new[] { "requirements_without_tests", "Requirements without tests" },
            new[] { "requirements_failing", "Requirements whose tests fail" },
            new[] { "requirements_not_applicable", "Requirements whose tests are all N/A" },
            new[] { "requirements_known_deviation", "Requirements with known deviations (XFAIL)" },
            new[] { "requirements_incomplete", "Requirements with tests not run" },
            new[] { "requirements_section_only", "Requirements covered only by a section reference" },
            new[] { "tests_without_requirements", "Tests without requirements" }
        };
        /// <summary>
        /// Reference-level gap keys with labels; their items are objects with test, ref and
        /// sometimes status rather than plain ids, and GapItems formats them accordingly.
        /// </summary>
        static readonly string[][] RefGapLabels = new[]
        {
            new[] { "unknown_refs", "Test references that match no requirement or section" },
            new[] { "refs_to_sections_without_requirements", "Test references to sections without extracted requirements (add them with action=edit)" },
            new[] { "refs_to_removed_requirements", "Test references to removed/rejected requirements" }
        };

        /// <summary>
        /// Stylesheet embedded in the standalone HTML file. The ok, bad, known and na classes are
        /// exactly the values Cls returns, so a new class from Cls needs a matching rule here to
        /// get its colors.
        /// </summary>
        static readonly string Css =
            ":root{--fg:#1d2433;--muted:#5b6475;--line:#d9dee7;--bg:#fff;--head:#f3f5f9;--ok:#1f7a3a;--okbg:#e5f4ea;--bad:#b42318;--badbg:#fdecea;--known:#9a5b00;--knownbg:#fff4e0;--na:#5b6475;--nabg:#eef0f4}\r\n"
            + "*{box-sizing:border-box}body{font:14px/1.45 -apple-system,'Segoe UI',Roboto,Arial,sans-serif;color:var(--fg);background:var(--bg);margin:0;padding:24px 16px}\r\n"
            + "main{max-width:1100px;margin:0 auto}h1{font-size:22px;margin:0 0 4px}h2{font-size:17px;margin:28px 0 8px;border-bottom:1px solid var(--line);padding-bottom:4px}h3{font-size:15px;margin:18px 0 6px}\r\n"
            + ".verdict{display:inline-block;font-weight:700;padding:6px 12px;border-radius:6px;margin:8px 0 12px}\r\n"
            + "table{border-collapse:collapse;width:100%;margin:6px 0 12px}th,td{border:1px solid var(--line);padding:5px 7px;text-align:left;vertical-align:top}\r\n"
            + "th{background:var(--head);font-weight:600}td.num{text-align:right;white-space:nowrap}.kv th{width:200px}\r\n"
            + ".st{font-weight:700;white-space:nowrap;padding:1px 6px;border-radius:4px}.ok{color:var(--ok);background:var(--okbg)}.bad{color:var(--bad);background:var(--badbg)}\r\n"
            + ".known{color:var(--known);background:var(--knownbg)}.na{color:var(--na);background:var(--nabg)}\r\n"
            + ".cards{display:flex;flex-wrap:wrap;gap:8px;margin:8px 0}.card{border:1px solid var(--line);border-radius:6px;padding:6px 12px;min-width:120px}.card b{font-size:20px;display:block}\r\n"
            + ".small{color:var(--muted);font-size:12px}.fail{margin:4px 0 0 0;font-size:13px}.fail td,.fail th{padding:3px 6px}code{font:12px Consolas,monospace;word-break:break-all}\r\n"
            + ".chart{margin:10px 0 18px;break-inside:avoid}.chart svg{max-width:100%;height:auto;border:1px solid var(--line);border-radius:4px}.chart figcaption{color:var(--muted);font-size:12px}\r\n"
            + "footer{margin-top:28px;border-top:1px solid var(--line);padding-top:8px;color:var(--muted);font-size:12px;word-break:break-all}\r\n"
            + "@page{size:A4;margin:14mm}\r\n"
            + "@media print{body{padding:0;font-size:11px}h2{break-after:avoid}tr{break-inside:avoid}.test{break-inside:avoid}a{color:inherit}}\r\n"
            + "@media (max-width:640px){.kv th{width:auto}table{font-size:12px}}\r\n";

        /// <summary>Resolve a test reference to requirements: by id, or by section (coverage of its subsections).</summary>
        internal static List<Requirement> ResolveRef(RequirementSet set, string reference, out string how)
        {
            // how stays null whenever nothing resolves, so a caller can tell direct coverage,
            // section coverage and no coverage apart from it alone.
            how = null;
            string r = (reference ?? "").Trim();
            // An empty or whitespace-only reference, or a missing set, resolves to an empty list
            // rather than failing.
            if (r.Length == 0 || set == null) return new List<Requirement>();
            // A hit from set.Find wins over any section reading of the same text, so an id that
            // looks like a section number is treated as that id.
            Requirement direct = set.Find(r);
            if (direct != null) { how = DirectCoverage; return new List<Requirement> { direct }; }
            // Only a reference that SectionOf turns into a dotted number is tried as a section;
            // anything else ends here with no match.
            string sec = SectionOf(set, r);
            if (sec == null) return new List<Requirement>();
            // Section matching takes the section itself plus every section below it by dotted
            // prefix: for "6.4" it takes 6.4 and 6.4.1 but not 6.41, because the compared prefix
            // ends with the dot. Inactive requirements are included here, and callers filter them.
            var list = set.Items.Where(q => q.Section == sec || (q.Section ?? "").StartsWith(sec + ".", StringComparison.Ordinal)).ToList();
            // Section coverage is reported only when at least one requirement sits in or under the
            // section, so an empty section leaves how null.
            if (list.Count > 0) how = SectionCoverage;
            return list;
        }

        /// <summary>Section number behind a reference: the body of "PREFIX-n.n", else the number itself if it exists.</summary>
        internal static string SectionOf(RequirementSet set, string reference)
        {
            // A null reference is treated like an empty one and ends with null at the final check.
            string r = (reference ?? "").Trim();
            string id = null;
            // With prefix REQ, "REQ-6.4" and, because the comparison ignores case, "req-6.4" both
            // yield "6.4".
            if (set != null && r.StartsWith(set.Prefix + "-", StringComparison.OrdinalIgnoreCase))
                id = r.Substring(set.Prefix.Length + 1);
            else if (Regex.IsMatch(r, @"^\d+(\.\d+)*$"))
                id = r;
            // The prefix branch does not check the remainder itself, so "REQ-abc" passes the
            // branch and is rejected here; plain "6.4" returns unchanged.
            if (id == null || !Regex.IsMatch(id, @"^\d+(\.\d+)*$")) return null;
            return id;
        }

        /// <summary>Wildcard match ("*" any chars); shared with the scaling-rule id matching.</summary>
        internal static bool Wildcard(string pattern, string id)
        {
            // Delegates to the pattern built by ScalingRule.Wildcard, so both features share one
            // matching rule; a null id is matched as an empty string.
            return ScalingRule.Wildcard(pattern).IsMatch(id ?? "");
        }

        /// <summary>Build the traceability data. <c>run</c> may be null (no or no completed run).</summary>
        public static JObject Build(Suite suite, List<ExpandedTest> tests, RequirementSet set, RunRecord run, Options opt = null)
        {
            // A null options argument gets the defaults: no Xref callback, 15 tags and 8 used-by
            // blocks per row.
            opt = opt ?? new Options();

            // Last results per test id.
            var results = (run == null) ? new Dictionary<string, TestResult>(StringComparer.OrdinalIgnoreCase)
                : run.Tests.GroupBy(t => t.Id, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            // Requirement sources per test case from the suite (plan entries included there).
            var sources = suite.Tests.Where(t => (string)t["id"] != null)
                .GroupBy(t => (string)t["id"], StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Without a requirement set Build still runs against a fresh set with prefix REQ, so
            // references of the form "REQ-n" are still read as sections.
            var set2 = set ?? new RequirementSet { Prefix = "REQ" };
            // Only active requirements become rows; references that reach inactive ones are
            // reported in refs_to_removed_requirements instead.
            var requirements = set2.Items.Where(r => r.Active).ToList();
            // Suite catalog entries not already in the set (by id or section): proposed entries.
            var added = new List<Requirement>();
            foreach (var kv in suite.RequirementCatalog)
            {
                // A catalog key that is already a requirement id, already proposed (in any case),
                // or that resolves through a section, is skipped. Only keys unknown to the set are
                // proposed with default category and priority.
                if (set2.Find(kv.Key) != null || added.Any(r => string.Equals(r.Id, kv.Key, StringComparison.OrdinalIgnoreCase))) continue;
                // ResolveRef sees only the set, not the proposed list, so a key that resolves
                // through a section, even only to inactive requirements, is skipped.
                string how;
                if (ResolveRef(set2, kv.Key, out how).Count > 0) continue;
                // Proposed entries get an empty section, so no later section lookup can link a
                // test to them; only direct references or catalog keys do.
                added.Add(new Requirement { Id = kv.Key, Text = kv.Value ?? "", Section = "", Category = "function", Priority = "medium", Origin = "suite catalog" });
            }
            // Rejected entries stay out of the matrix (tests citing them are refs_to_removed_requirements).
            var allReqs = requirements.Concat(added).ToList();
            // Holds only the proposed catalog ids. References matching them are linked directly,
            // because ResolveRef cannot find these ids in the set.
            var reqIds = new HashSet<string>(added.Select(r => r.Id), StringComparer.OrdinalIgnoreCase);

            // Build the test rows.
            var testInfos = new List<TestInfo>();
            // One TestInfo per expanded test, kept in input order; that order decides link order
            // and the order of the test rows.
            foreach (ExpandedTest t in tests)
            {
                // BaseId falls back to Id for tests that were not expanded from a template.
                var ti = new TestInfo
                {
                    Id = t.Id, BaseId = t.BaseId ?? t.Id, Name = t.Name,
                    NotApplicable = t.NotApplicable != null
                };
                // Deduplication ignores case, so "REQ-1" and "req-1" in one test produce a single
                // reference that keeps its first spelling.
                ti.Refs.AddRange(t.Requirements.Distinct(StringComparer.OrdinalIgnoreCase));
                TestResult res;
                // Status choice: a result from the run wins; a run without this id gives NOT_RUN;
                // with no run at all, N/A-marked tests show N/A and all others NO RESULTS.
                if (results.TryGetValue(t.Id, out res)) ti.Status = res.Status;
                else if (run != null) ti.Status = "NOT_RUN";
                else ti.Status = t.NotApplicable != null ? "N/A" : NoResults;
                JObject src;
                // Suite entries are keyed by the unexpanded id, hence the lookup by BaseId; a
                // missing entry or source leaves Source null and skips the block scan below.
                if (sources.TryGetValue(ti.BaseId, out src)) ti.Source = (string)src["source"];
                // Symbols from the expanded steps (data from case templates and per-case values).
                foreach (ExpandedStep st in t.Steps)
                {
                    // Each expanded step is a raw JSON object; missing or non-object "set" and
                    // "expect" and non-array "read" values are ignored.
                    JObject step = st.Step;
                    var sets = step["set"] as JObject;
                    if (sets != null)
                        foreach (JProperty p in sets.Properties()) if (!p.Name.StartsWith("$")) ti.Written.Add(p.Name);
                    var expect = step["expect"] as JObject;
                    if (expect != null)
                        foreach (JProperty p in expect.Properties()) if (!p.Name.StartsWith("$")) ti.Checked.Add(p.Name);
                    var read = step["read"] as JArray;
                    // Non-string entries in the read list, such as numbers or objects, are
                    // ignored.
                    if (read != null) foreach (JToken s in read) if (s.Type == JTokenType.String) ti.Read.Add((string)s);
                }
                // Blocks: DB part of qualified symbols ("DB.Var"), block names in the source.
                foreach (string sym in ti.Written.Concat(ti.Checked).Concat(ti.Read))
                    if (sym.Contains('.')) ti.Blocks.Add(PlcObjects.Head(sym));
                // Every regex match adds its first group with spaces removed, so the same block
                // found twice in the source is stored once.
                if (!string.IsNullOrEmpty(ti.Source))
                    foreach (Match m in BlockNameRx.Matches(ti.Source)) ti.Blocks.Add(m.Groups[1].Value.Replace(" ", ""));
                // Cross-referenced blocks using the tags (engine-level callback).
                if (opt.Xref != null)
                    foreach (string sym in ti.Written.Concat(ti.Checked).Concat(ti.Read))
                        foreach (string b in opt.Xref(sym) ?? Enumerable.Empty<string>()) ti.XrefBlocks.Add(b);
                // The test is added only after all its symbols and blocks are collected, so the
                // linking pass below sees complete rows.
                testInfos.Add(ti);
            }

            // Requirement -> tests (direct, section), in suite order.
            var reqTests = allReqs.ToDictionary(r => r.Id, r => new List<KeyValuePair<TestInfo, string>>(), StringComparer.OrdinalIgnoreCase);
            // Collected once per offending reference, so one test can appear several times, once
            // for each such reference.
            var removedRefRows = new List<JObject>();
            // References to an outline section that has no requirements under it, keeping the
            // outline text as the status.
            var emptySectionRefRows = new List<JObject>();
            foreach (TestInfo ti in testInfos)
            {
                foreach (string rf in ti.Refs)
                {
                    // Catalog-proposed ids skip ResolveRef and always count as direct coverage.
                    if (reqIds.Contains(rf))
                    {
                        reqTests[rf].Add(new KeyValuePair<TestInfo, string>(ti, DirectCoverage));
                        ti.Requirements.Add(rf);
                        continue;
                    }
                    string how;
                    // how is set fresh for each reference, so a section match and a direct match
                    // on the same test are judged separately.
                    var resolved = ResolveRef(set2, rf, out how);
                    foreach (var hit in resolved.Where(h => h.Active))
                    {
                        // Every active requirement and every proposed id has a list in reqTests,
                        // and only active hits reach this line, so the lookup cannot miss.
                        var list = reqTests[hit.Id];
                        // Links are deduplicated by TestInfo identity. A later direct reference
                        // upgrades an earlier section link in place, as the pattern pass below does.
                        int existing = list.FindIndex(l => ReferenceEquals(l.Key, ti));
                        // A first link is stored with its own kind, while an existing section link
                        // is replaced only when this reference is direct.
                        if (existing < 0) list.Add(new KeyValuePair<TestInfo, string>(ti, how));
                        else if (how == DirectCoverage && list[existing].Value != DirectCoverage) list[existing] = new KeyValuePair<TestInfo, string>(ti, DirectCoverage);
                        // The id is added to the test's list once, compared without case.
                        if (!ti.Requirements.Contains(hit.Id, StringComparer.OrdinalIgnoreCase)) ti.Requirements.Add(hit.Id);
                    }
                    // Nothing active matched, so the reference goes to exactly one of three gap
                    // lists, tested in this order: removed, empty section, unknown.
                    if (resolved.Where(h => h.Active).Count() == 0)
                    {
                        // Matches existed but all were inactive; the comma-joined distinct
                        // statuses of those requirements explain why the reference counts for
                        // nothing.
                        if (resolved.Count > 0)
                        {
                            removedRefRows.Add(new JObject { ["test"] = ti.Id, ["ref"] = rf, ["status"] = string.Join(",", resolved.Select(h => h.Status).Distinct()) });
                            continue;
                        }
                        string sec = SectionOf(set2, rf);
                        // The section exists in the set's outline but has no requirements under
                        // it; the outline entry's text is kept as status.
                        if (sec != null && set2.Outline?[sec] != null)
                        {
                            emptySectionRefRows.Add(new JObject { ["test"] = ti.Id, ["ref"] = rf, ["status"] = (string)set2.Outline[sec] });
                            continue;
                        }
                        // Only references that fit none of the cases above are listed as unknown
                        // for this test.
                        ti.UnknownRefs.Add(rf);
                    }
                }
            }
            // Requirements may name their tests themselves (wildcard patterns on the test or base id):
            // such links count as direct coverage.
            foreach (Requirement r in requirements)
            {
                // Patterns run after all references, so a pattern match can upgrade an earlier
                // section link to direct; only active set requirements carry patterns here, not
                // proposed ones.
                foreach (string pattern in r.Tests)
                {
                    // A pattern is tried against the expanded id and the base id, so one pattern
                    // naming a template's base id covers all of its cases.
                    foreach (TestInfo ti in testInfos.Where(x => Wildcard(pattern, x.Id) || Wildcard(pattern, x.BaseId)))
                    {
                        // Same dedup rule as the reference pass: one link per test and
                        // requirement, and direct always wins.
                        int existing = reqTests[r.Id].FindIndex(l => ReferenceEquals(l.Key, ti));
                        if (existing >= 0) { if (reqTests[r.Id][existing].Value != DirectCoverage) reqTests[r.Id][existing] = new KeyValuePair<TestInfo, string>(ti, DirectCoverage); }
                        else reqTests[r.Id].Add(new KeyValuePair<TestInfo, string>(ti, DirectCoverage));
                        // The id is added to the test's list once, compared without case.
                        if (!ti.Requirements.Contains(r.Id, StringComparer.OrdinalIgnoreCase)) ti.Requirements.Add(r.Id);
                    }
                }
            }

            // Requirement rows.
            JArray reqRows = new JArray();
            // Counts each requirement status; the summary then lists them in ordinal key order.
            var statusCounts = new Dictionary<string, int>();
            // Rows follow the set's active requirements first, then proposed catalog entries in
            // catalog order.
            foreach (Requirement r in allReqs)
            {
                // Every requirement has an entry in reqTests, possibly an empty list.
                List<KeyValuePair<TestInfo, string>> linked = reqTests[r.Id];
                // When any direct link exists, section links are ignored for status and PLC
                // objects but still shown in the tests list. For example, a direct PASS and a
                // section FAIL give PASS.
                List<KeyValuePair<TestInfo, string>> effective = linked.Any(l => l.Value == DirectCoverage)
                    ? linked.Where(l => l.Value == DirectCoverage).ToList() : linked;
                // With no links at all, effective is empty and the status is NO TESTS.
                string status = RequirementStatus(effective.Select(l => l.Key.Status).ToList(), run != null);
                // Increments the counter for this status, starting it at 1 on first sight.
                int c; statusCounts[status] = statusCounts.TryGetValue(status, out c) ? c + 1 : 1;
                // Coverage is "none" without links, "direct" with at least one direct link,
                // otherwise "section".
                string coverage = linked.Count == 0 ? "none"
                    : (linked.Any(l => l.Value == DirectCoverage) ? DirectCoverage : SectionCoverage);

                // Blocks and tags are unioned only from effective tests, so section links do not
                // add PLC objects once a direct link exists.
                var blocks = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                blocks.UnionWith(effective.SelectMany(l => l.Key.Blocks));
                var tags = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                // Only written and checked tags feed the requirement row; read-only symbols are
                // left out.
                tags.UnionWith(effective.SelectMany(l => l.Key.Written.Concat(l.Key.Checked)));
                // "Used by" blocks: the cross-referencing blocks not yet listed, most frequent first,
                // capped per row.
                List<string> refsUsedBy = effective.SelectMany(l => l.Key.XrefBlocks).GroupBy(b => b, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).Select(g => g.Key)
                    .Where(b => !blocks.Contains(b)).Take(opt.MaxXrefBlocksPerRow).ToList();
                // Used-by blocks are ranked and capped first, then merged, so in the sorted set
                // they appear alphabetically among the named blocks.
                blocks.UnionWith(refsUsedBy);

                // Clean drops properties that RequirementSet.IsNull flags, such as the null page,
                // PLC fields and link markers. An origin of "extracted" is mapped to null and so
                // dropped as well.
                reqRows.Add(Clean(new JObject
                {
                    ["id"] = r.Id,
                    ["text"] = r.Text,
                    ["section"] = r.Section,
                    ["section_title"] = r.SectionTitle,
                    ["page"] = r.Page,
                    ["category"] = r.Category,
                    ["priority"] = r.Priority,
                    ["origin"] = r.Origin != "extracted" ? r.Origin : null,
                    ["status"] = status,
                    ["coverage"] = coverage,
                    ["tests"] = new JArray(linked.OrderBy(l => l.Key.Id, StringComparer.Ordinal)
                        .Select(l => Clean(new JObject { ["id"] = l.Key.Id, ["status"] = l.Key.Status, ["link"] = l.Value == SectionCoverage ? SectionCoverage : null }))),
                    ["plc_blocks"] = blocks.Count > 0 ? new JArray(blocks) : null,
                    ["plc_tags"] = tags.Count > 0 ? new JArray(tags.Take(opt.MaxTagsPerRow)) : null,
                    ["plc_tags_total"] = tags.Count > opt.MaxTagsPerRow ? (JToken)tags.Count : null
                }));
            }

            // Test rows.
            var testRows = new JArray(testInfos.Select(ti => Clean(new JObject
            {
                ["id"] = ti.Id,
                ["status"] = ti.Status,
                ["refs"] = ti.Refs.Count > 0 ? new JArray(ti.Refs) : null,
                ["requirements"] = new JArray(ti.Requirements),
                ["unknown_refs"] = ti.UnknownRefs.Count > 0 ? new JArray(ti.UnknownRefs) : null,
                ["blocks"] = ti.Blocks.Count > 0 ? new JArray(ti.Blocks) : null,
                ["xref_blocks"] = ti.XrefBlocks.Count > 0 ? new JArray(ti.XrefBlocks.Except(ti.Blocks, StringComparer.OrdinalIgnoreCase)) : null,
                ["tags_written"] = ti.Written.Count > 0 ? new JArray(ti.Written) : null,
                ["tags_checked"] = ti.Checked.Count > 0 ? new JArray(ti.Checked) : null,
                ["tags_read"] = ti.Read.Count > 0 ? new JArray(ti.Read) : null
            })));

            // Gaps.
            JArray rows = reqRows;
            // Helper returning the ids of requirement rows that satisfy a predicate. It reads the
            // finished rows, so gap lists use exactly the status and coverage strings written to
            // them.
            Func<Func<JObject, bool>, List<string>> ids = (f) => rows.OfType<JObject>().Where(f).Select(x => (string)x["id"]).ToList();
            // High-priority entries are a subset of requirements_without_tests, and the renderers
            // list the high-priority set first.
            var gaps = new JObject
            {
                ["requirements_without_tests"] = new JArray(ids(x => (string)x["coverage"] == "none")),
                ["requirements_without_tests_high"] = new JArray(ids(x => (string)x["coverage"] == "none" && (string)x["priority"] == "high")),
                ["requirements_section_only"] = new JArray(ids(x => (string)x["coverage"] == SectionCoverage)),
                ["requirements_failing"] = new JArray(ids(x => (string)x["status"] == "FAILING")),
                ["requirements_not_applicable"] = new JArray(ids(x => (string)x["status"] == "N/A")),
                ["requirements_known_deviation"] = new JArray(ids(x => (string)x["status"] == "KNOWN DEVIATION")),
                ["requirements_incomplete"] = new JArray(ids(x => (string)x["status"] == "INCOMPLETE")),
                ["tests_without_requirements"] = new JArray(testInfos.Where(t => t.Requirements.Count == 0).Select(t => t.Id)),
                ["unknown_refs"] = new JArray(testInfos.SelectMany(t => t.UnknownRefs.Select(u => new JObject { ["test"] = t.Id, ["ref"] = u }))),
                ["refs_to_sections_without_requirements"] = new JArray(emptySectionRefRows),
                ["refs_to_removed_requirements"] = new JArray(removedRefRows)
            };

            // Covered means at least one link of either kind.
            int covered = rows.Count(x => (string)x["coverage"] != "none");
            // Summary numbers derive from the same rows. For example, 8 requirements with 6
            // covered give coverage_percent 75.0 rounded to one decimal, and 0 requirements give 0
            // instead of dividing by zero.
            var data = new JObject
            {
                ["format"] = "obnelio-traceability",
                ["version"] = 1,
                ["requirements_file"] = set2.Path != null ? Path.GetFileName(set2.Path) : null,
                ["requirements_sha256"] = set2.Sha256,
                ["specification"] = set2.Source != null ? Clean(new JObject
                {
                    ["file"] = set2.Source["file"],
                    ["sha256"] = set2.Source["sha256"],
                    ["pages"] = set2.Source["pages"]
                }) : null,
                ["suite"] = suite.Name,
                ["suite_file"] = suite.Path != null ? Path.GetFileName(suite.Path) : null,
                ["suite_sha256"] = suite.Sha256,
                ["run"] = run != null ? run.RunId : null,
                ["xref"] = opt.XrefSource,
                ["summary"] = new JObject
                {
                    ["requirements"] = rows.Count,
                    ["covered"] = covered,
                    ["covered_direct"] = rows.Count(x => (string)x["coverage"] == DirectCoverage),
                    ["covered_section_only"] = rows.Count(x => (string)x["coverage"] == SectionCoverage),
                    ["without_tests"] = ((JArray)gaps["requirements_without_tests"]).Count,
                    ["coverage_percent"] = rows.Count == 0 ? 0d : Math.Round(100.0 * covered / rows.Count, 1),
                    ["status"] = new JObject(statusCounts.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => new JProperty(kv.Key, kv.Value))),
                    ["tests"] = testInfos.Count,
                    ["tests_without_requirements"] = testInfos.Count(t => t.Requirements.Count == 0),
                    ["unknown_refs"] = testInfos.Sum(t => t.UnknownRefs.Count),
                    ["refs_to_sections_without_requirements"] = emptySectionRefRows.Count
                },
                ["gaps"] = gaps,
                ["requirements"] = rows,
                ["tests"] = testRows
            };
            // The outer object is cleaned too, so requirements_file, specification, run or xref
            // disappear when absent, and the renderers test for missing properties rather than
            // null values.
            return Clean(data);
        }

        /// <summary>
        /// Last result per test from a set of persisted runs: per test id, the most recent completed
        /// run in which it produced a real result (a run where it was not run must not dismiss a test
        /// that has a result in some other run). The combined run name lists the donor runs in
        /// chronological order, so coverage over time stays visible. Null without completed runs.
        /// </summary>
        internal static RunRecord LatestResults(IEnumerable<RunRecord> runs)
        {
            // Only completed runs count, oldest first; ties on start time are broken by ordinal
            // run id so the merge result does not depend on input order.
            var completed = runs.Where(r => r.Status == "completed")
                .OrderBy(r => r.StartedUtc).ThenBy(r => r.RunId, StringComparer.Ordinal).ToList();
            // No completed run gives null, which Build treats as having no results at all.
            if (completed.Count == 0) return null;
            // A single completed run is returned as the same object, without merging.
            if (completed.Count == 1) return completed[0];
            // latest holds the chosen result per test id, and from holds which run supplied it.
            var latest = new Dictionary<string, TestResult>(StringComparer.OrdinalIgnoreCase);
            var from = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var planned = new List<string>();
            // Runs are visited oldest first, so a later real result overwrites an earlier one.
            foreach (RunRecord run in completed)
                foreach (TestResult t in run.Tests)
                {
                    // NOT_RUN never replaces an earlier result, but a later real result does. For
                    // example, PASS in run A then NOT_RUN in run B keeps A's PASS, while a FAIL in
                    // B would replace it.
                    if (t.Status == "NOT_RUN" && latest.ContainsKey(t.Id)) continue;
                    // planned records test ids in first-seen order across all runs, which becomes
                    // the combined test order.
                    if (!latest.ContainsKey(t.Id)) planned.Add(t.Id);
                    latest[t.Id] = t;
                    from[t.Id] = run.RunId;
                }
            // Donors in chronological order (not result order).
            var donorIds = completed.Select(r => r.RunId).Where(id => from.Values.Contains(id)).ToList();
            // The suite and finish time come from the newest completed run even when that run
            // supplied no results.
            RunRecord last = completed[completed.Count - 1];
            // The run id is the sole donor's id, or for example "latest of A + C" when runs A and
            // C supplied results and B none; the time span runs from the first to the last
            // completed run.
            var combined = new RunRecord
            {
                RunId = donorIds.Count == 1 ? donorIds[0] : "latest of " + string.Join(" + ", donorIds),
                Status = "completed",
                Suite = last.Suite,
                StartedUtc = completed[0].StartedUtc,
                FinishedUtc = last.FinishedUtc
            };
            // Each planned id has an entry in latest, because both are filled in the same step.
            combined.Tests.AddRange(planned.Select(id => latest[id]));
            combined.Planned.AddRange(planned);
            return combined;
        }

        /// <summary>Worst-wins requirement status from its tests' statuses.</summary>
        internal static string RequirementStatus(List<string> statuses, bool haveRun)
        {
            // Rules are checked from worst to best and the first match decides. For example, PASS,
            // XFAIL and NOT_RUN together give INCOMPLETE.
            if (statuses.Count == 0) return "NO TESTS";
            // Any FAIL or ERROR makes the requirement FAILING, regardless of the other tests.
            if (statuses.Any(s => s == "FAIL" || s == "ERROR")) return "FAILING";
            if (statuses.Any(s => s == "NOT_RUN")) return "INCOMPLETE";
            if (statuses.Any(s => s == "XFAIL")) return "KNOWN DEVIATION";
            // N/A only when every linked test is N/A; a mix of N/A and PASS falls through to PASS.
            if (statuses.All(s => s == "N/A")) return "N/A";
            if (statuses.Any(s => s == NoResults)) return NoResults;
            // Everything else, including statuses not named above such as XPASS, counts as PASS.
            return "PASS";
        }

        /// <summary>
        /// Removes top-level properties of one object in place and returns that same object, so it
        /// can wrap an initializer; nested objects are not visited.
        /// </summary>
        static JObject Clean(JObject o)
        {
            // The property list is copied first, since removing properties from the live
            // collection while enumerating it would break the enumeration.
            foreach (JProperty p in o.Properties().ToList()) if (RequirementSet.IsNull(p.Value)) p.Remove();
            return o;
        }

        // ---------------------------------------------------------------- rendering

        static string V(JToken t) { return (t != null && t.Type != JTokenType.Null) ? (t.Type == JTokenType.String ? (string)t : t.ToString(Formatting.None)) : ""; }
        /// <summary>
        /// HTML-encodes text; null becomes an empty string.
        /// </summary>
        static string E(string s) { return System.Net.WebUtility.HtmlEncode(s ?? ""); }
        /// <summary>
        /// Makes text fit in one Markdown table cell: pipes are escaped, carriage returns removed
        /// and newlines turned into spaces.
        /// </summary>
        static string M(string s) { return (s ?? "").Replace("|", "\\|").Replace("\r", "").Replace("\n", " "); }
        /// <summary>
        /// Missing or non-array tokens join to an empty string; each element is formatted with V.
        /// </summary>
        static string Join(JToken a, string sep = ", ") { var arr = a as JArray; return arr == null ? "" : string.Join(sep, arr.Select(V)); }

        /// <summary>
        /// Maps any status string to one of four CSS class names. Statuses not listed, such as
        /// NOT_RUN, INCOMPLETE, NO RESULTS and N/A, all get na.
        /// </summary>
        internal static string Cls(string status)
        {
            switch (status)
            {
                case "PASS": return "ok";
                case "FAIL": case "FAILING": case "ERROR": return "bad";
                case "XFAIL": case "XPASS": case "KNOWN DEVIATION": return "known";
                default: return "na";
            }
        }

        static string TestsText(JToken tests)
        {
            var arr = tests as JArray;
            // Builds text such as "T1 PASS, T2 FAIL (§)"; Build writes "link" only for section
            // links, so the § mark means section-only.
            return arr == null ? "" : string.Join(", ", arr.Select(t => V(t["id"]) + " " + V(t["status"]) + (t["link"] != null ? " (§)" : "")));
        }

        static string PlcText(JObject r)
        {
            var parts = new List<string>();
            if (r["plc_blocks"] != null) parts.Add(Join(r["plc_blocks"], ", "));
            // plc_tags_total is present only when tags were truncated, giving for example "… (20
            // tags)" after the listed ones.
            if (r["plc_tags"] != null) parts.Add(Join(r["plc_tags"], ", ") + (r["plc_tags_total"] != null ? " … (" + V(r["plc_tags_total"]) + " tags)" : ""));
            return string.Join(" — ", parts);
        }

        static IEnumerable<string> GapItems(JToken g)
        {
            var arr = g as JArray;
            // Plain ids print as they are; reference gap objects print as "test → ref" with the
            // status in parentheses when present.
            return arr == null ? Enumerable.Empty<string>() : arr.Select(x => x.Type != JTokenType.Object ? V(x) : V(x["test"]) + " → " + V(x["ref"]) + (x["status"] != null ? " (" + V(x["status"]) + ")" : ""));
        }

        /// <summary>The HTML inside the report's "Traceability" section (h2 + cards + gaps + matrix).</summary>
        public static string HtmlSection(JObject tr, string number)
        {
            var sb = new StringBuilder();
            var summary = (JObject)tr["summary"];
            // The caller supplies the section number, for example "1.", so this block can sit
            // inside a larger report.
            sb.Append("<h2>").Append(E(number)).Append(" Traceability</h2>\n");
            sb.Append("<p>Requirements file <code>").Append(E(V(tr["requirements_file"]))).Append("</code>");
            if (tr["requirements_sha256"] != null) sb.Append(" (SHA-256 <code>").Append(E(V(tr["requirements_sha256"]))).Append("</code>)");
            if (tr["specification"] != null) sb.Append(", specification <code>").Append(E(V(tr["specification"]["file"]))).Append("</code>");
            sb.Append(".</p>\n");

            sb.Append("<div class=\"cards\">");
            sb.Append("<div class=\"card\"><b>").Append(E(V(summary["requirements"]))).Append("</b>requirements</div>");
            sb.Append("<div class=\"card ok\"><b>").Append(E(V(summary["coverage_percent"]))).Append(" %</b>covered (").Append(E(V(summary["covered_direct"]))).Append(" direct, ").Append(E(V(summary["covered_section_only"]))).Append(" by section)</div>");
            // Int32.Parse expects Build's integer count here; a missing summary value would give
            // an empty string and fail.
            sb.Append("<div class=\"card ").Append(Int32.Parse(V(summary["without_tests"])) > 0 ? "bad" : "ok").Append("\"><b>").Append(E(V(summary["without_tests"]))).Append("</b>without tests</div>");
            sb.Append("<div class=\"card ").Append(Int32.Parse(V(summary["tests_without_requirements"])) > 0 ? "known" : "ok").Append("\"><b>").Append(E(V(summary["tests_without_requirements"]))).Append("</b>tests without requirements</div>");
            // Status cards appear in the order Build sorted them, by ordinal status name.
            foreach (JProperty p in ((JObject)summary["status"]).Properties())
                sb.Append("<div class=\"card ").Append(Cls(p.Name)).Append("\"><b>").Append(E(V(p.Value))).Append("</b>").Append(E(p.Name)).Append("</div>");
            sb.Append("</div>\n");

            sb.Append("<h3>Coverage gaps</h3>\n<table class=\"kv\">");
            var gaps = (JObject)tr["gaps"];
            foreach (string[] l in GapLabels)
            {
                var items = GapItems(gaps[l[0]]).ToList();
                // Empty gaps are hidden, except the two without-tests rows, which show "none" so
                // their absence is visible.
                if (items.Count == 0 && l[0] != "requirements_without_tests" && l[0] != "tests_without_requirements") continue;
                sb.Append("<tr><th>").Append(E(l[1])).Append(" (").Append(items.Count).Append(")</th><td>").Append(items.Count == 0 ? "none" : E(string.Join(", ", items))).Append("</td></tr>");
            }
            foreach (string[] l in RefGapLabels)
            {
                var items = GapItems(gaps[l[0]]).ToList();
                // Reference gaps are shown only when non-empty, after the requirement gaps.
                if (items.Count > 0) sb.Append("<tr><th>").Append(E(l[1])).Append(" (").Append(items.Count).Append(")</th><td>").Append(E(string.Join(", ", items))).Append("</td></tr>");
            }
            sb.Append("</table>\n");

            sb.Append("<h3>Matrix</h3>\n<table><tr><th>Requirement</th><th>Category / priority</th><th>Status</th><th>Tests (last result)</th><th>PLC objects</th></tr>\n");
            // Matrix rows follow Build's row order: active set requirements, then proposed catalog
            // entries.
            foreach (JObject r in (JArray)tr["requirements"])
            {
                sb.Append("<tr><td><b>").Append(E(V(r["id"]))).Append("</b>");
                if (r["page"] != null) sb.Append(" <span class=\"small\">p. ").Append(E(V(r["page"]))).Append("</span>");
                sb.Append("<div class=\"small\">").Append(E(V(r["text"]))).Append("</div></td>");
                sb.Append("<td>").Append(E(V(r["category"]))).Append("<div class=\"small\">").Append(E(V(r["priority"]))).Append("</div></td>");
                sb.Append("<td><span class=\"st ").Append(Cls(V(r["status"]))).Append("\">").Append(E(V(r["status"]))).Append("</span>");
                // Section-only coverage is flagged under the status because that status may rest
                // on tests that only cite the section.
                if (V(r["coverage"]) == SectionCoverage) sb.Append("<div class=\"small\">section reference only</div>");
                sb.Append("</td>");
                sb.Append("<td>").Append(E(TestsText(r["tests"]))).Append("</td>");
                sb.Append("<td class=\"small\"><code>").Append(E(PlcText(r))).Append("</code></td></tr>\n");
            }
            sb.Append("</table>\n");
            // The example shown depends only on whether a requirements file name exists, not on
            // the set's real prefix.
            sb.Append("<p class=\"small\">(§) = linked through a section reference (e.g. ").Append(E(V(tr["requirements_file"]) != "" ? "PREFIX-6.4" : "6.4")).Append(") rather than the requirement id. PLC objects: data blocks of the tags, blocks named in the test source")
              .Append(tr["xref"] != null ? ", blocks using the tags (" + E(V(tr["xref"])) + ")" : "").Append(", then the tags written/checked by the tests.</p>\n");
            return sb.ToString();
        }

        /// <summary>The markdown version of the traceability section.</summary>
        public static string MarkdownSection(JObject tr, string number)
        {
            var sb = new StringBuilder();
            var summary = (JObject)tr["summary"];
            // Unlike the HTML, the number, file names and hashes are written without escaping.
            sb.Append("## ").Append(number).Append(" Traceability\n\n");
            sb.Append("Requirements file `").Append(V(tr["requirements_file"])).Append("`")
              .Append(tr["requirements_sha256"] != null ? " (SHA-256 `" + V(tr["requirements_sha256"]) + "`)" : "")
              .Append(tr["specification"] != null ? ", specification `" + V(tr["specification"]["file"]) + "`" : "").Append(".\n\n");
            sb.Append("| Requirements | Covered | Direct | By section | Without tests | Tests without requirements |\n|---:|---:|---:|---:|---:|---:|\n");
            sb.Append("| ").Append(V(summary["requirements"])).Append(" | ").Append(V(summary["coverage_percent"])).Append(" % | ").Append(V(summary["covered_direct"])).Append(" | ").Append(V(summary["covered_section_only"])).Append(" | ").Append(V(summary["without_tests"])).Append(" | ").Append(V(summary["tests_without_requirements"])).Append(" |\n\n");
            sb.Append("Status: ").Append(string.Join(", ", ((JObject)summary["status"]).Properties().Select(p => p.Name + " " + V(p.Value)))).Append("\n\n");
            sb.Append("### Coverage gaps\n\n");
            var gaps = (JObject)tr["gaps"];
            // Unlike the HTML, reference gaps share this loop and its show-empty rule for the two
            // without-tests keys.
            foreach (string[] l in GapLabels.Concat(RefGapLabels))
            {
                var items = GapItems(gaps[l[0]]).ToList();
                if (items.Count == 0 && l[0] != "requirements_without_tests" && l[0] != "tests_without_requirements") continue;
                // Gap items go through M so pipes or newlines in ids cannot break the list line.
                sb.Append("- **").Append(l[1]).Append(" (").Append(items.Count).Append(")**: ").Append(items.Count == 0 ? "none" : M(string.Join(", ", items))).Append("\n");
            }
            sb.Append("\n### Matrix\n\n| Requirement | Text | Cat. / prio | Status | Tests | PLC objects |\n|---|---|---|---|---|---|\n");
            // One table row per requirement; id, text, tests and PLC text go through M, while
            // category, priority and status are written raw.
            foreach (JObject r in (JArray)tr["requirements"])
                sb.Append("| ").Append(M(V(r["id"]))).Append(r["page"] != null ? " (p. " + V(r["page"]) + ")" : "").Append(" | ").Append(M(V(r["text"])))
                  .Append(" | ").Append(V(r["category"])).Append(" / ").Append(V(r["priority"]))
                  .Append(" | ").Append(V(r["status"])).Append(V(r["coverage"]) == SectionCoverage ? " (§)" : "")
                  .Append(" | ").Append(M(TestsText(r["tests"]))).Append(" | ").Append(M(PlcText(r))).Append(" |\n");
            sb.Append("\n(§) = linked through a section reference only.\n\n");
            return sb.ToString();
        }

        /// <summary>Add the traceability sheets to an existing workbook.</summary>
        public static void XlsxSheets(XLWorkbook wb, JObject tr)
        {
            // Adds three sheets after whatever the workbook already has; the caller keeps
            // ownership of the workbook and saves it.
            IXLWorksheet ws = wb.Worksheets.Add("Traceability");
            string[] headers = { "Requirement", "Section", "Page", "Text", "Category", "Priority", "Status", "Coverage", "Tests (last result)", "PLC blocks", "PLC tags" };
            // Row 1 holds the headers, so data starts at row 2, which Finish relies on.
            for (int c = 0; c < headers.Length; c++) ws.Cell(1, c + 1).Value = headers[c];
            int row = 2;
            foreach (JObject r in (JArray)tr["requirements"])
            {
                ws.Cell(row, 1).Value = V(r["id"]);
                ws.Cell(row, 2).Value = V(r["section"]);
                // Page is written as a number when present; the cast expects an integer-valued
                // token.
                if (r["page"] != null) ws.Cell(row, 3).Value = (int)r["page"];
                ws.Cell(row, 4).Value = V(r["text"]);
                ws.Cell(row, 5).Value = V(r["category"]);
                ws.Cell(row, 6).Value = V(r["priority"]);
                ws.Cell(row, 7).Value = V(r["status"]);
                ws.Cell(row, 8).Value = V(r["coverage"]);
                ws.Cell(row, 9).Value = TestsText(r["tests"]);
                ws.Cell(row, 10).Value = Join(r["plc_blocks"]);
                ws.Cell(row, 11).Value = Join(r["plc_tags"]);
                // The status cell fill uses the same background colors as the CSS classes Cls
                // returns.
                string cls = Cls(V(r["status"]));
                ws.Cell(row, 7).Style.Fill.BackgroundColor = cls == "ok" ? XLColor.FromHtml("#E5F4EA")
                    : cls == "bad" ? XLColor.FromHtml("#FDECEA") : cls == "known" ? XLColor.FromHtml("#FFF4E0") : XLColor.FromHtml("#EEF0F4");
                row++;
            }
            // row - 1 is the last written row; with no requirements it is 1, only the header.
            Finish(ws, headers.Length, row - 1);

            IXLWorksheet gw = wb.Worksheets.Add("Coverage gaps");
            gw.Cell(1, 1).Value = "Gap"; gw.Cell(1, 2).Value = "Item";
            int grow = 2;
            var gaps = (JObject)tr["gaps"];
            foreach (string[] l in GapLabels.Concat(RefGapLabels))
                foreach (string item in GapItems(gaps[l[0]]))
                {
                    // Each gap item gets its own row labelled with its gap, so one gap can span
                    // many rows.
                    gw.Cell(grow, 1).Value = l[1]; gw.Cell(grow, 2).Value = item; grow++;
                }
            // grow - 1 is the last written row, 1 when there are no gaps at all.
            Finish(gw, 2, grow - 1);

            IXLWorksheet tw = wb.Worksheets.Add("Tests to requirements");
            string[] th = { "Test", "Status", "References", "Requirements", "Blocks", "Tags written", "Tags checked" };
            for (int c = 0; c < th.Length; c++) tw.Cell(1, c + 1).Value = th[c];
            int trow = 2;
            foreach (JObject t in (JArray)tr["tests"])
            {
                tw.Cell(trow, 1).Value = V(t["id"]);
                tw.Cell(trow, 2).Value = V(t["status"]);
                tw.Cell(trow, 3).Value = Join(t["refs"]);
                tw.Cell(trow, 4).Value = Join(t["requirements"]);
                // Named and cross-referenced blocks share one cell, and an empty part is dropped
                // so no stray comma appears.
                tw.Cell(trow, 5).Value = string.Join(", ", new[] { Join(t["blocks"]), Join(t["xref_blocks"]) }.Where(x => x != ""));
                tw.Cell(trow, 6).Value = Join(t["tags_written"]);
                tw.Cell(trow, 7).Value = Join(t["tags_checked"]);
                trow++;
            }
            // trow - 1 is the last written row, 1 when there are no tests.
            Finish(tw, th.Length, trow - 1);
        }

        static void Finish(IXLWorksheet ws, int cols, int lastRow)
        {
            // Row 1 is the header row on every sheet this file builds.
            IXLRange head = ws.Range(1, 1, 1, cols);
            head.Style.Font.Bold = true;
            head.Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F5F9");
            // An autofilter is added only when at least one data row exists below the header.
            if (lastRow >= 2) ws.Range(1, 1, lastRow, cols).SetAutoFilter();
            ws.SheetView.FreezeRows(1);
            // Width fitting samples rows 1 through the last row, capped at 200, and clamps each
            // width to between 8 and 70.
            ws.Columns(1, cols).AdjustToContents(1, Math.Min(Math.Max(lastRow, 1), 200), 8, 70);
            ws.Columns(1, cols).Style.Alignment.WrapText = true;
            ws.Columns(1, cols).Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
        }

        /// <summary>
        /// Write the traceability files: traceability-data.json (title, generation time and the
        /// traceability data; its SHA-256 is the data hash) plus traceability.&lt;format&gt; per format.
        /// Returns the created file paths and the data hash.
        /// </summary>
        public static (List<string> Paths, string Hash) Write(JObject tr, string dir, IEnumerable<string> formats, string title, DateTime generatedUtc)
        {
            // The hashed object wraps the data with title and generation time, so the same data
            // generated at another time gets a different hash.
            var formed = new JObject
            {
                ["title"] = title,
                ["generated_utc"] = generatedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["traceability"] = tr
            };
            // The directory is created before any file is written; existing files with the same
            // names are overwritten.
            Directory.CreateDirectory(dir);
            // The data file gets exactly the bytes that are hashed, so the hash printed in each
            // rendered report can be checked against traceability-data.json.
            byte[] canon = SuiteReport.Canonical(formed);
            string hash = Suite.Hex(SHA256.Create().ComputeHash(canon));
            var files = new List<string>();

            string dataPath = Path.Combine(dir, "traceability-data.json");
            File.WriteAllBytes(dataPath, canon);
            files.Add(dataPath);

            // Format names are trimmed, lower-cased, "markdown" is taken as "md", and then
            // deduplicated, so " HTML" and "html", or "md" and "markdown", produce one file.
            foreach (string fmt in formats.Select(x => x.Trim().ToLowerInvariant()).Select(x => x == "markdown" ? "md" : x).Distinct())
            {
                // A file name is always traceability plus the normalized format, for example
                // traceability.md for "markdown".
                string path = Path.Combine(dir, "traceability." + (fmt == "markdown" ? "md" : fmt));
                switch (fmt)
                {
                    case "html":
                        // Written as UTF-8 without a byte-order mark.
                        File.WriteAllText(path, Html(formed, hash), new UTF8Encoding(false)); break;
                    case "md": case "markdown":
                        // The generation time is shown as "yyyy-MM-dd HH:mm:ss UTC" by replacing
                        // the ISO markers; the run part reads "no run results" when Build had no
                        // run.
                        File.WriteAllText(path, "# " + title + "\n\nGenerated " + V(formed["generated_utc"]).Replace("T", " ").Replace("Z", " UTC")
                            + " by ObneLio. Suite `" + V(tr["suite_file"]) + "`" + (tr["run"] != null ? ", run `" + V(tr["run"]) + "`" : ", no run results")
                            + ".\n\n" + MarkdownSection(tr, "1.")
                            + "---\nSHA-256 of the report content (traceability-data.json): `" + hash + "`\n", new UTF8Encoding(false)); break;
                    case "xlsx":
                        // The Summary sheet comes first, then the three matrix sheets; the footer
                        // and page setup loop covers all four.
                        using (var wb = new XLWorkbook())
                        {
                            IXLWorksheet ws = wb.Worksheets.Add("Summary");
                            var lines = new List<KeyValuePair<string, string>>
                            {
                                new KeyValuePair<string, string>("Title", title),
                                new KeyValuePair<string, string>("Suite", V(tr["suite_file"])),
                                new KeyValuePair<string, string>("Run", V(tr["run"])),
                                new KeyValuePair<string, string>("Requirements file", V(tr["requirements_file"])),
                                new KeyValuePair<string, string>("Requirements SHA-256", V(tr["requirements_sha256"]))
                            };
                            // Every summary property becomes one row; the nested status object is
                            // written as compact JSON by V.
                            foreach (JProperty p in ((JObject)tr["summary"]).Properties()) lines.Add(new KeyValuePair<string, string>(p.Name, V(p.Value)));
                            lines.Add(new KeyValuePair<string, string>("Generated (UTC)", V(formed["generated_utc"])));
                            lines.Add(new KeyValuePair<string, string>("SHA-256 (traceability-data.json)", hash));
                            for (int i = 0; i < lines.Count; i++)
                            {
                                ws.Cell(i + 1, 1).Value = lines[i].Key;
                                ws.Cell(i + 1, 2).Value = lines[i].Value;
                            }
                            ws.Column(1).Style.Font.Bold = true;
                            ws.Column(1).Width = 34; ws.Column(2).Width = 90;
                            XlsxSheets(wb, tr);
                            foreach (IXLWorksheet sheet in wb.Worksheets)
                            {
                                sheet.PageSetup.Footer.Left.AddText("SHA-256 (traceability-data.json): " + hash);
                                sheet.PageSetup.PageOrientation = XLPageOrientation.Landscape;
                                // FitToPages(1, 0) fits the width to one page and lets the height
                                // run over as many pages as needed.
                                sheet.PageSetup.FitToPages(1, 0);
                            }
                            wb.SaveAs(path);
                        }
                        break;
                    default:
                        // An unknown format throws after the data file and any earlier formats in
                        // the list have already been written.
                        throw new ArgumentException("Unknown format '" + fmt + "' (html, md, xlsx).");
                }
                files.Add(path);
            }
            // Paths come in creation order: the data file first, then one file per distinct
            // format.
            return (files, hash);
        }

        static string Html(JObject data, string hash)
        {
            // Reads the title and time from the wrapper that was hashed, so the page shows exactly
            // what the hash covers.
            var tr = (JObject)data["traceability"];
            string title = V(data["title"]);
            var sb = new StringBuilder();
            sb.Append("<!doctype html>\n<html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<title>").Append(E(title)).Append("</title>\n<style>\n")
              .Append(Css).Append("</style></head><body><main>\n");
            // Generation time is shown as "yyyy-MM-dd HH:mm:ss UTC"; the suite hash appears only
            // when Build recorded one.
            sb.Append("<h1>").Append(E(title)).Append("</h1>\n<div class=\"small\">Generated ").Append(E(V(data["generated_utc"]).Replace("T", " ").Replace("Z", " UTC"))).Append(" by ObneLio. Suite <code>").Append(E(V(tr["suite_file"]))).Append("</code>")
              .Append(tr["suite_sha256"] != null ? " (SHA-256 <code>" + E(V(tr["suite_sha256"])) + "</code>)" : "")
              .Append(tr["run"] != null ? ", run <code>" + E(V(tr["run"])) + "</code>" : ", no run results").Append(".</div>\n");
            sb.Append(HtmlSection(tr, "1."));
            // The footer repeats the hash of traceability-data.json, so a printed page can be
            // matched to its data file.
            sb.Append("<footer>SHA-256 of the report content (traceability-data.json): <code>").Append(hash).Append("</code></footer>\n</main></body></html>\n");
            return sb.ToString();
        }
    }
}
