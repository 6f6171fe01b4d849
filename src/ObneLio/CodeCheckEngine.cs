/*
 * Works out which code-check rules are active from a JSON config and include/exclude patterns,
 * builds each rule's effective parameters, and runs the rules over blocks and the project. Resolve
 * checks every config key and pattern, then calls Effective for each enabled rule in CcRules.All
 * order. Effective overlays config values on a copy of the rule's defaults and compiles its
 * regexes, so mistakes surface before any rule runs. Run gives every active rule one shared
 * findings list, turns rule exceptions into notes, filters each rule's own findings by its
 * exclude_objects regex, and sorts the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // --- Run ---------------------------------------------------------------
    internal sealed class CcRun
    {
        /// <summary>
        /// The rules resolved for this run, in the order they ran.
        /// </summary>
        public List<CcActive> Active;
        /// <summary>
        /// Every rule context appends to this same list; after Run returns it holds the sorted
        /// findings.
        /// </summary>
        public List<CcFinding> Findings = new List<CcFinding>();
        /// <summary>
        /// Messages for rule failures and for findings suppressed by exclude_objects.
        /// </summary>
        public List<string> Notes = new List<string>();
    }

    internal static class CodeCheckEngine
    {
        // --- configuration resolution --------------------------------------
        // Pattern match: "*" matches all, a trailing "*" matches by prefix
        // (Naming.* -> Naming.DB), a group id matches any rule below it
        // ("Naming" -> Naming.DB), plain ids match exactly.
        private static bool Matches(string id, string pattern)
        {
            pattern = (pattern ?? "").Trim();
            // Worked cases, all ignoring case: "Naming.*" trims to prefix "Naming." and matches
            // "Naming.DB"; "Naming" becomes prefix "Naming." so it matches "Naming.DB" but not
            // "NamingX"; "Naming*" trims to "Naming" and matches both.
            return pattern == "*"
                || string.Equals(pattern, id, StringComparison.OrdinalIgnoreCase)
                // "Naming" matches "Naming.DB", "Naming.*" or "Naming*" too
                || id.StartsWith(pattern.EndsWith("*") ? pattern.TrimEnd('*')
                                                       : pattern + ".",
                                 StringComparison.OrdinalIgnoreCase);
        }

        public static List<CcActive> Resolve(JObject config, List<string> include,
                                             List<string> exclude)
        {
            // Every key under "rules" must name a known rule, otherwise resolution fails and lists
            // the valid ids.
            JObject rules = config?["rules"] as JObject;
            if (rules != null)
                foreach (JProperty p in rules.Properties())
                    if (!CcRules.All.Any(r => string.Equals(r.Id, p.Name,
                            StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException("config: unknown rule '" + p.Name
                            + "'. Rules: " + string.Join(", ", CcRules.All.Select(r => r.Id)));
            // unknown include/exclude patterns are an error too
            foreach (string pat in include.Concat(exclude))
                if (!CcRules.All.Any(r => Matches(r.Id, pat)))
                    throw new ArgumentException("No rule matches '" + pat
                        + "'. Rules: " + string.Join(", ", CcRules.All.Select(r => r.Id)));

            var active = new List<CcActive>();
            foreach (CcRule rule in CcRules.All)
            {
                // Looks up this rule's own config by case-insensitive name; a missing or
                // non-object entry gives null, meaning all defaults.
                JObject cfg = (rules?.Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, rule.Id,
                        StringComparison.OrdinalIgnoreCase)))?.Value as JObject;
                // An explicit, non-null "enabled" wins over the rule's default; its value must
                // convert to bool.
                bool enabled = cfg?["enabled"] != null && cfg["enabled"].Type
                    != JTokenType.Null ? (bool)cfg["enabled"] : rule.EnabledByDefault;
                // A non-empty include list replaces the enabled decision entirely, switching on
                // matched rules even if they are off by default and switching off all others;
                // exclude is applied afterwards and always wins.
                if (include.Count > 0) enabled = include.Any(p => Matches(rule.Id, p));
                if (exclude.Any(p => Matches(rule.Id, p))) enabled = false;
                if (enabled) active.Add(Effective(rule, cfg));
            }
            return active;
        }

        // the effective configuration of a rule: defaults overlaid with its
        // personal config (null = unconfigured = all defaults)
        public static CcActive Effective(CcRule rule, JObject cfg)
        {
            // The copy keeps the rule's shared defaults unchanged, because later calls of
            // Effective read them again.
            JObject p = (JObject)rule.Params.DeepClone();
            bool sevOverridden = false;
            CcSeverity sev = rule.Severity;
            System.Text.RegularExpressions.Regex excl = null;
            if (cfg != null)
                foreach (JProperty prop in cfg.Properties())
                {
                    if (prop.Name == "enabled") continue;
                    if (prop.Name == "exclude_objects")
                    {   // post-suppression of findings by object name
                        var lst = prop.Value.Type == JTokenType.Array
                            ? prop.Value.Select(x => (string)x).ToList()
                            : new List<string> { (string)prop.Value };
                        // Each entry is wrapped in a non-capturing group before joining, so
                        // alternation inside one entry stays local: ["A|B", "C"] gives
                        // "(?:A|B)|(?:C)". Empty entries are dropped; if none remain, excl stays
                        // null and nothing is suppressed.
                        string alt = string.Join("|", lst.Where(x => !string.IsNullOrEmpty(x))
                                                         .Select(x => "(?:" + x + ")"));
                        if (alt.Length > 0)
                            try { excl = CcRules.Rx(alt, true); }
                            catch (ArgumentException e)
                            { throw new ArgumentException("Rule " + rule.Id
                                + ", exclude_objects: invalid regex: " + e.Message); }
                        continue;
                    }
                    if (prop.Name == "severity")
                    { sev = CcRules.ParseSeverity((string)prop.Value); sevOverridden = true; continue; }
                    // a misspelled parameter must NOT silently fall back to
                    // its default — the user wanted to change something
                    if (p[prop.Name] == null
                        && !rule.Params.Properties().Any(x => x.Name == prop.Name))
                        throw new ArgumentException("config: rule " + rule.Id
                            + " has no parameter '" + prop.Name + "'. Parameters: "
                            + string.Join(", ", rule.Params.Properties().Select(x => x.Name)
                                        .Concat(new[] { "enabled", "severity", "exclude_objects" })));
                    p[prop.Name] = prop.Value.DeepClone();
                }
            // config regexes (pattern and the naming abbreviations) are
            // validated here, including ones the rule would not search
            foreach (JProperty prop in p.Properties())
                if (prop.Value.Type == JTokenType.String
                    && (prop.Name == "pattern" || prop.Name == "allow"
                        || char.IsUpper(prop.Name[0])))
                    try { CcRules.Rx((string)prop.Value, false); }
                    catch (ArgumentException e)
                    { throw new ArgumentException("Rule " + rule.Id + ", parameter "
                        + prop.Name + ": invalid regex: " + e.Message); }

            return new CcActive { Rule = rule, P = p, Severity = sev,
                                  SeverityFromConfig = sevOverridden,
                                  ExcludeObjects = excl };
        }

        // --- execution ------------------------------------------------------
        // Block rules run once per block, project rules once for the whole
        // project — only when the whole PLC is checked or the rule is
        // ProjectAlways.
        public static CcRun Run(List<CcActive> active, CcProject project,
                                List<CcBlock> blocks)
        {
            var run = new CcRun { Active = active };
            foreach (CcActive a in active)
            {
                // Marks where this rule's findings start in the shared list, so the exclude filter
                // below touches only them.
                int before = run.Findings.Count;
                if (a.Rule.BlockRun != null)
                    foreach (CcBlock b in blocks)
                    {
                        var ctx = new CcContext { Active = a, Project = project, Block = b,
                            Blocks = blocks, Out = run.Findings };
                        // An exception on one block becomes a note, and the loop goes on with the
                        // next block.
                        try { a.Rule.BlockRun(ctx); }
                        catch (Exception e)
                        { run.Notes.Add("Rule " + a.Rule.Id + " failed on " + b.Name + ": "
                            + e.GetType().Name + ": " + e.Message); }
                    }
                // Project rules run only for a whole-PLC check or when flagged ProjectAlways;
                // their context has no Block.
                if (a.Rule.ProjectRun != null && (project.WholePlc || a.Rule.ProjectAlways))
                {
                    var ctx = new CcContext { Active = a, Project = project,
                        Blocks = blocks, Out = run.Findings };
                    try { a.Rule.ProjectRun(ctx); }
                    catch (Exception e)
                    { run.Notes.Add("Rule " + a.Rule.Id + " failed: " + e.GetType().Name
                        + ": " + e.Message); }
                }
                if (a.ExcludeObjects != null && run.Findings.Count > before)
                {
                    var own = run.Findings.GetRange(before, run.Findings.Count - before);
                    // Findings without an Object are always kept.
                    var kept = own.Where(f => f.Object == null
                        || !a.ExcludeObjects.IsMatch(f.Object)).ToList();
                    if (kept.Count != own.Count)
                    {
                        run.Notes.Add("Rule " + a.Rule.Id + ": " + (own.Count - kept.Count)
                            + " finding(s) suppressed by exclude_objects.");
                        // This rule's findings sit at the end of the list, so replacing that range
                        // with the kept ones keeps their order and leaves earlier rules' findings
                        // in place.
                        run.Findings.RemoveRange(before, own.Count);
                        run.Findings.AddRange(kept);
                    }
                }
            }
            // Order: severity descending, then rule, then object ignoring case, then network and
            // line, with missing values sorted as 0.
            run.Findings = run.Findings
                .OrderByDescending(f => f.Severity).ThenBy(f => f.Rule)
                .ThenBy(f => f.Object, StringComparer.OrdinalIgnoreCase)
                .ThenBy(f => f.Network ?? 0).ThenBy(f => f.Line ?? 0).ToList();
            return run;
        }
    }
}
