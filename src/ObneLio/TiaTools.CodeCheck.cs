/*
 * Registers two analysis tools for the PLC code check. One lists every rule in CcRules.All with
 * its settings and the shape of the config object. The other, CodeCheck, resolves the active rules
 * from config, include and exclude. It then derives whether any active rule needs block code or
 * cross references and passes those flags to the Openness step. That step fills the block list the
 * engine then runs over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // The code check over the open project (group analysis).
    internal sealed partial class TiaTools
    {
        private void AddCodeCheckTools()
        {
            // perBlock and wholePlc come from whether a rule has a BlockRun or a ProjectRun
            // delegate. The config string is a template for callers, not a value that is used.
            Add("tia_code_check_rules", "analysis", "The rules of tia_code_check: id, group, description, default severity, on by default, parameters with their defaults, and whether a rule reads block code or cross references and runs per block or over the whole PLC.",
                null, a => new
                {
                    count = CcRules.All.Count,
                    config = "config = {\"rules\": {\"<rule id>\": {\"enabled\": true|false, \"severity\": \"error|warning|info\", \"exclude_objects\": \"<regex>\", \"<parameter>\": <value>}}}",
                    rules = CcRules.All.Select(r => new
                    {
                        id = r.Id, group = r.Category, description = r.Description, severity = r.Severity.ToString().ToLowerInvariant(),
                        enabledByDefault = r.EnabledByDefault, parameters = r.Params, perBlock = r.BlockRun != null, wholePlc = r.ProjectRun != null,
                        projectAlways = r.ProjectAlways, needsCode = r.NeedsCode, needsXref = r.NeedsXref,
                    }),
                });
            Add("tia_code_check", "analysis", "Check the program of a PLC against the code check rules (tia_code_check_rules): naming, documentation, code smells, size, SCL structure, block state. " +
                "include / exclude = rule ids, groups (naming) or prefixes (code.*); config = per-rule settings {\"rules\": {\"<id>\": {...}}}; blocks = block names (default: the whole PLC); plc optional when the project has one PLC. " +
                "Returns the findings, highest severity first.",
                "{config:{type:['object','string']},include:{type:'array',items:{type:'string'}},exclude:{type:'array',items:{type:'string'}},blocks:{type:'array',items:{type:'string'}},plc:{type:'string'}}",
                CodeCheck);
        }

        private object CodeCheck(JObject a)
        {
            JToken c = a["config"];
            // A string config is parsed as JSON, for example "{\"rules\":{}}", and malformed text
            // throws. An object is used as is, and any other type becomes null.
            JObject config = c?.Type == JTokenType.String ? JObject.Parse((string)c) : c as JObject;
            List<CcActive> active = CodeCheckEngine.Resolve(config, Strs(a, "include"), Strs(a, "exclude"));
            // These flags let CodeCheckInput load block code or cross references only when an
            // active rule reads them.
            bool code = active.Any(r => r.Rule.NeedsCode);
            bool xref = active.Any(r => r.Rule.NeedsXref);
            var blocks = new List<CcBlock>();
            // CodeCheckInput fills blocks as a side effect inside the Openness call. Run then uses
            // that same list, and its count is reported.
            CcProject p = Openness(s => s.CodeCheckInput(Str(a, "plc"), Strs(a, "blocks"), code, xref, blocks));
            CcRun run = CodeCheckEngine.Run(active, p, blocks);
            return new { plc = p.Plc, wholePlc = p.WholePlc, blocks = blocks.Count, findings = run.Findings.Select(f => f.ToJson()).ToList(), notes = run.Notes };
        }

        /// <summary>A list argument: an array of strings, or one string; never null.</summary>
        private static List<string> Strs(JObject a, string key)
        {
            // An array is read through Strings. A single string becomes a one-item list, for
            // example include:"naming" becomes ["naming"]. Anything else gives an empty list.
            return Strings(a, key) ?? (Str(a, key) is string s ? new List<string> { s } : new List<string>());
        }
    }
}
