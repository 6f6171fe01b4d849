/*
 * Registers the tia_requirements tool and answers it by dispatching on action. extract is handled
 * alone by ExtractRequirements. Every other action first loads the optional suite, expands its
 * tests and resolves the register from the register argument or the suite's requirements_file.
 * summary, edit and suggest need that register, and matrix needs the suite. Extraction reads the
 * spec and merges the fresh requirements into an existing register, so ids are kept. It then
 * records the source hash, the section outline and a history entry, and saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using ObneLio.TestSuites;
using ObneLio.Traceability;

namespace ObneLio
{
    // Requirements from specifications, the traceability matrix and test skeletons (group analysis).
    internal sealed partial class TiaTools
    {
        private void AddRequirementTools()
        {
            Add("tia_requirements", "analysis", "Requirements of a specification (spec = pdf, docx, md or txt) and their traceability: extract (into the register, format obnelio-req/1; a later extract keeps the ids and reports what changed; dry_run only lists them), edit (text, category, priority, status, tests, notes of requirement id), summary (counts of the register), matrix (requirements x tests of the suite x its latest results, with the blocks using the tags from xref; traceability.html/.md/.xlsx into out_dir, default the suite's results folder), suggest (a draft test for requirement id, candidate tags from tags). register = the requirements file (default: next to the spec, or the suite's requirements_file); tags and xref = a file or a program export folder.",
                "{action:{type:'string',enum:['extract','edit','summary','matrix','suggest']},spec:{type:'string'},pdf_engine:{type:'string',enum:['builtin','pdftotext','auto']},dry_run:{type:'boolean'},register:{type:'string'}," +
                "prefix:{type:'string'},sections:{type:'array',items:{type:'string'}},include_conditionals:{type:'boolean'},include_front_matter:{type:'boolean'},include_tables:{type:'boolean'},include_ui_instructions:{type:'boolean'},min_length:{type:'integer'}," +
                "id:{type:'string'},text:{type:'string'},category:{type:'string',enum:['function','alarm','setpoint','safety']},priority:{type:'string',enum:['high','medium','low']},status:{type:'string',enum:['active','rejected']}," +
                "tests:{type:'array',items:{type:'string'}},notes:{type:'string'},suite:{type:'string'},results_dir:{type:'string'},tags:{type:'string'},xref:{type:'string'},formats:{type:'array',items:{type:'string'}},out_dir:{type:'string'},title:{type:'string'},max_candidates:{type:'integer'}}",
                RequirementsTool);
        }

        private static object RequirementsTool(JObject a)
        {
            // With no action the call returns the register summary.
            string action = Str(a, "action") ?? "summary";
            // Handled before anything is loaded, so suite, register and tests play no part in an
            // extract.
            if (action == "extract") return ExtractRequirements(a);
            Suite suite = Str(a, "suite") != null ? Suite.Load(Str(a, "suite")) : null;
            List<ExpandedTest> tests = suite?.Expand();
            // The register argument wins; otherwise the suite's requirements_file is resolved
            // against the suite's BaseDir.
            string register = Str(a, "register") ?? (suite?.RequirementsFile != null ? Path.Combine(suite.BaseDir, suite.RequirementsFile) : null);
            RequirementSet set = register != null ? RequirementSet.Load(register) : null;
            // Throws only when an action actually needs the register, so matrix can run without
            // one.
            RequirementSet Register() => set ?? throw new ArgumentException("register (the requirements file) or a suite naming its requirements_file is required.");
            var notes = new List<string>();
            switch (action)
            {
                case "summary":
                    return NoNull(new { register = Register().Path, prefix = set.Prefix, source = set.Source, summary = set.Summary(), outline = set.Outline });
                case "edit":
                {
                    Requirement r = FindRequirement(Register(), Str(a, "id"));
                    foreach (string field in new[] { "text", "category", "priority" })
                    {
                        string v = Str(a, field);
                        if (v == null) continue;
                        // The original spec text is kept only on the first text edit. Example:
                        // extracted "A", edited to "B" gives SpecText "A" and Text "B"; a later
                        // edit to "C" leaves SpecText at "A".
                        if (field == "text") { r.SpecText = r.SpecText ?? r.Text; r.Text = v; }
                        else if (field == "category") r.Category = v;
                        else r.Priority = v;
                        // Records each edited field once, with no duplicates.
                        if (!r.UserFields.Contains(field)) r.UserFields.Add(field);
                    }
                    // Status and tests keep their values when not given. Notes are replaced
                    // whenever the key is present.
                    r.Status = Str(a, "status") ?? r.Status;
                    r.Tests = Strings(a, "tests") ?? r.Tests;
                    if (a["notes"] != null) r.Notes = Str(a, "notes");
                    set.Save();
                    return new JObject { ["register"] = set.Path, ["requirement"] = r.ToJson() };
                }
                case "matrix":
                {
                    if (suite == null) throw new ArgumentException("suite (the suite file) is required.");
                    string resultsDir = RunStore.ResultsDir(suite.Path, Str(a, "results_dir"));
                    string xref = Str(a, "xref");
                    // Trailing slashes are trimmed first, so the folder "exports/" gives the name
                    // "exports".
                    var opt = new TraceMatrix.Options { XrefSource = xref != null ? Path.GetFileName(xref.TrimEnd('/', '\\')) : null };
                    // An export folder answers through its UsedBy lookup. Otherwise the xref file
                    // is loaded into a map whose lookup returns null for unknown tags, and load
                    // messages go into notes.
                    if (xref != null && PlcObjects.ExportFolder.IsExport(xref)) opt.Xref = PlcObjects.ExportFolder.Open(xref).UsedBy;
                    else if (xref != null)
                    {
                        var map = PlcObjects.LoadXref(xref, notes);
                        opt.Xref = tag => map.TryGetValue(tag, out SortedSet<string> blocks) ? blocks : null;
                    }
                    // Only the latest results of the runs stored in resultsDir enter the matrix.
                    JObject tr = TraceMatrix.Build(suite, tests, set, TraceMatrix.LatestResults(RunStore.List(resultsDir)), opt);
                    // Defaults are the results folder, all three formats and a title built from
                    // the suite name.
                    var written = TraceMatrix.Write(tr, Str(a, "out_dir") ?? resultsDir, Strings(a, "formats") ?? new List<string> { "html", "md", "xlsx" },
                        Str(a, "title") ?? "Traceability: " + suite.Name, DateTime.UtcNow);
                    return NoNull(new { run = tr["run"], files = written.Paths, sha256 = written.Hash, summary = tr["summary"], notes = notes.Count > 0 ? notes : null });
                }
                case "suggest":
                {
                    Requirement r = FindRequirement(Register(), Str(a, "id"));
                    List<TagInfo> tags = Str(a, "tags") != null ? PlcObjects.LoadTags(Str(a, "tags"), notes) : new List<TagInfo>();
                    // Written tags are supplied only when the suite was expanded. max_candidates
                    // defaults to 8, and the spec file name comes from the register's source.
                    JObject s = TestSuggester.Skeleton(r, tags, tests != null ? Suite.WrittenTags(tests) : null, suite, tests, set,
                        (int?)a["max_candidates"] ?? 8, null, (string)set.Source?["file"]);
                    if (notes.Count > 0) s["notes"] = new JArray(notes);
                    return s;
                }
                default: throw new ArgumentException("action must be extract, edit, summary, matrix or suggest.");
            }
        }

        private static Requirement FindRequirement(RequirementSet set, string id)
        {
            // A null id and an unknown id raise different messages; the second names the register
            // path.
            return set.Find(id ?? throw new ArgumentException("id (the requirement id) is required."))
                ?? throw new ArgumentException("Requirement '" + id + "' is not in " + set.Path + ".");
        }

        private static object ExtractRequirements(JObject a)
        {
            string spec = Str(a, "spec") ?? throw new ArgumentException("spec (the specification file) is required.");
            // The built-in PDF engine is used unless pdf_engine says otherwise.
            SpecDocument doc = SpecReader.Read(spec, Str(a, "pdf_engine") ?? "builtin");
            var o = new ExtractOptions { Prefix = Str(a, "prefix"), Sections = Strings(a, "sections") };
            // Each option is overridden only when given; otherwise ExtractOptions keeps its own
            // default.
            if (a["include_conditionals"] != null) o.IncludeConditionals = (bool)a["include_conditionals"];
            if (a["include_front_matter"] != null) o.IncludeFrontMatter = (bool)a["include_front_matter"];
            if (a["include_tables"] != null) o.IncludeTables = (bool)a["include_tables"];
            if (a["include_ui_instructions"] != null) o.IncludeUiInstructions = (bool)a["include_ui_instructions"];
            if (a["min_length"] != null) o.MinLength = (int)a["min_length"];
            List<Requirement> fresh = RequirementExtractor.Extract(doc, o);
            var source = new JObject
            {
                ["file"] = Path.GetFileName(doc.Path), ["sha256"] = Suite.Hex(SHA256.Create().ComputeHash(File.ReadAllBytes(doc.Path))),
                ["type"] = doc.Type, ["extractor"] = doc.Extractor, ["pages"] = doc.Pages,
            };
            List<string> notes = doc.Notes.Count > 0 ? doc.Notes : null;
            // Only a real JSON boolean true counts. A string "true" is not a Boolean token, so the
            // register is still written.
            if (a["dry_run"]?.Type == JTokenType.Boolean && (bool)a["dry_run"])
                return NoNull(new { source, notes, requirements = fresh.Select(r => r.ToJson()) });

            // The default register sits next to the spec: "plant.pdf" gives
            // "plant.requirements.json".
            string path = Str(a, "register") ?? Path.Combine(Path.GetDirectoryName(doc.Path), Path.GetFileNameWithoutExtension(doc.Path) + ".requirements.json");
            // Loading an existing register lets Merge keep its ids. A new register takes the
            // prefix argument, or one derived from the file name.
            RequirementSet set = File.Exists(path) ? RequirementSet.Load(path) : new RequirementSet { Prefix = o.Prefix ?? RequirementExtractor.PrefixFromFile(doc.Path) };
            // UTC to the second with a trailing Z, using the invariant culture.
            string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            RequirementSet.Diff diff = set.Merge(fresh, now);
            set.Source = source;
            set.Options = o.ToJson();
            // The outline as read: each numbered section of the spec with its title, or why it was left out.
            set.Outline = new JObject();
            // The outline is rebuilt on each extract, from numbered headings only.
            foreach (SpecBlock b in doc.Blocks.Where(b => b.Kind == "heading" && b.Number != null))
                set.Outline[b.Number] = RequirementExtractor.InSections(b.Number, o.Sections) ? b.Text : "not in sections";
            // Appends one entry per extract with the four diff counts, so the history grows with
            // every run.
            set.History.Add(new JObject { ["utc"] = now, ["file"] = source["file"], ["sha256"] = source["sha256"], ["added"] = diff.Added.Count,
                ["changed"] = diff.Changed.Count, ["removed"] = diff.Removed.Count, ["restored"] = diff.Restored.Count });
            set.Save(path);
            JObject result = diff.ToJson();
            // The register path is placed first, ahead of the diff fields.
            result.AddFirst(new JProperty("register", set.Path));
            if (notes != null) result["notes"] = new JArray(notes);
            return result;
        }
    }
}
