/*
 * Defines the built-in convention checks for a PLC project model and the small helpers they share.
 * Build fills the static All list once, during type initialization, through R. R parses each
 * rule's default parameter JSON and stores a block callback and an optional project callback. The
 * callbacks read options from a CcContext, inspect the block or project data (members, references,
 * networks, tags, types) and report findings through the context. Regexes built from parameter
 * text go through a shared, locked cache keyed by pattern and case mode. Classify maps a global
 * name to tag, DB, FC, block, constant or IEC instance, so the code rules can decide which
 * accesses to flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // The built-in convention checks. Patterns and options come from the rule's Params JSON.
    internal static class CcRules
    {
        // ---- regex helpers ----------------------------------------------------

        private static readonly Dictionary<string, Regex> RxCache = new Dictionary<string, Regex>();

        /// <summary>
        /// Returns a compiled Regex for a pattern and compiles it at most once per pattern and case
        /// mode. Callers pass raw parameter text, so an invalid pattern throws ArgumentException
        /// from the Regex constructor. That failure is not cached, so the next call tries again.
        /// </summary>
        public static Regex Rx(string pattern, bool ignoreCase = false)
        {
            // Prefixing the case mode keeps the two compilations apart: "^FB_" case-sensitive is
            // stored under "c:^FB_" and case-insensitive under "i:^FB_", so one is never returned
            // for the other.
            var key = (ignoreCase ? "i:" : "c:") + pattern;
            // Dictionary is not safe for concurrent reads and writes, so every lookup and insert
            // happens under this lock. Entries are never removed, so the cache grows by one per
            // distinct pattern and case mode.
            lock (RxCache)
            {
                // The chained assignment stores the new Regex and also puts it in r, so a miss and
                // every later hit return the same instance.
                if (!RxCache.TryGetValue(key, out var r)) RxCache[key] = r = new Regex(pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
                return r;
            }
        }

        /// <summary>
        /// Extension overload for rule callbacks that takes the case mode from the ignore_case key,
        /// with false as the fallback. Helpers that call Rx(pattern, false) directly, such as the
        /// auto-tag and ignore checks, stay case-sensitive whatever ignore_case says.
        /// </summary>
        private static Regex Rx(this CcContext c, string pattern) { return Rx(pattern, c.B("ignore_case", false)); }

        /// <summary>
        /// Whole-name check for plain ASCII identifiers: one or more of A-Z, a-z, 0-9 or '_'.
        /// "Motor_1" passes, while "Motor 1", "Pumpe_Ü" and "" fail. The naming rules use it to
        /// leave such names to naming.characters.
        /// </summary>
        private static readonly Regex Chars = new Regex("^[A-Za-z0-9_]+$");

        /// <summary>
        /// The severity text goes through ParseSeverity, so a typo there throws. The default
        /// parameter JSON is parsed with JObject.Parse, and null is treated as "{}". All is filled
        /// during type initialization, so a malformed default JSON or an unknown severity surfaces
        /// as a TypeInitializationException the first time CcRules is used.
        /// </summary>
        private static CcRule R(string id, string severity, string description, string paramsJson,
            Action<CcContext> block, Action<CcContext> project = null,
            bool on = true, bool code = false, bool projectAlways = false, bool xref = false)
        {
            return new CcRule
            {
                Id = id, Description = description, Severity = ParseSeverity(severity), EnabledByDefault = on,
                NeedsCode = code, ProjectAlways = projectAlways, NeedsXref = xref,
                Params = JObject.Parse(paramsJson ?? "{}"),
                BlockRun = block, ProjectRun = project,
            };
        }

        /// <summary>
        /// Trims and lower-cases the text before matching, so " Warning " gives Warning. Null
        /// becomes an empty string and, like any other unknown word, throws ArgumentException
        /// listing the allowed values.
        /// </summary>
        public static CcSeverity ParseSeverity(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "error": return CcSeverity.Error;
                case "warning": return CcSeverity.Warning;
                case "info": return CcSeverity.Info;
                default: throw new ArgumentException("Unknown severity '" + s + "' (error, warning, info).");
            }
        }

        // Literal prefix of a pattern of the form "^DB_" (used to suggest a rename), else null.
        private static string PrefixOf(string pattern)
        {
            // Only a caret followed by literal identifier characters qualifies. "^DB_" yields
            // "DB_", while "^(DB_|IDB_)" or "_DB$" fail the match and give null, so the rules fall
            // back to a generic rename hint.
            var m = Regex.Match(pattern ?? "", @"^\^([A-Za-z0-9_]+)$");
            if (!m.Success) return null;
            return m.Groups[1].Value;
        }

        private static string BadChars(string name)
        {
            // Each offending character is listed once, in order of first appearance. The c >= 128
            // test also catches letters that char.IsLetterOrDigit accepts, such as umlauts: "Motor
            // Ä-1" yields "' ' (space) 'Ä' '-'". A space is spelled out because a bare quoted
            // space is hard to read in a message.
            return string.Join(" ", name.Where(c => c >= 128 || !(char.IsLetterOrDigit(c) || c == '_')).Distinct().Select(c => c == ' ' ? "' ' (space)" : "'" + c + "'"));
        }

        // Address suffix for messages: " (%MW0)" when known.
        private static string AddrText(CcProject p, string tag)
        {
            string a;
            // A null tag name is looked up as "". A missing entry and an empty address both give
            // an empty suffix, so callers can append the result without checking.
            if (!p.TagAddresses.TryGetValue(tag ?? "", out a) || string.IsNullOrEmpty(a)) return "";
            return " (" + a + ")";
        }

        // Tags whose name matches the auto_tag_pattern parameter (tags TIA created for absolute accesses).
        private static bool IsAutoTag(CcContext c, string name)
        {
            string pat;
            // The pattern is read on each call and matched case-sensitively. With the default
            // "^Tag__?\d+$", "Tag_12" and "Tag__639" count as auto tags, but "tag_12" and "Tag_A"
            // do not. An empty pattern or an empty name means no tag counts as auto-created.
            return !string.IsNullOrEmpty(pat = c.S("auto_tag_pattern")) && !string.IsNullOrEmpty(name) && Rx(pat, false).IsMatch(name);
        }

        // What a global name is: "iec" (instance of an IEC type), "tag", "db", "fc", "block", "constant", else null.
        private static string Classify(CcProject p, string name)
        {
            // A null or empty name classifies as nothing, so unnamed references never count as
            // global accesses.
            if (string.IsNullOrEmpty(name)) return null;
            string type;
            // The IEC check runs first, so an instance of an IEC type is "iec" even if the name
            // also appears as a DB in BlockKinds. code.global_access depends on this to leave such
            // calls to code.timer_single_instance.
            if (p.InstanceOf.TryGetValue(name, out type) && type != null && XmlBlockAnalyzer.IecType.IsMatch(type)) return "iec"; // e.g. "IEC_TIMER_0" of type TON_TIME
            // When a name is registered in several maps, tags win over blocks, and blocks win over
            // constants.
            if (p.Tags.ContainsKey(name)) return "tag";
            string kind;
            if (p.BlockKinds.TryGetValue(name, out kind))
            {
                // All three data block kinds collapse to "db". FC is kept apart so callers can
                // tell FC calls from instance calls, and every other kind, such as FB or OB,
                // becomes "block".
                if (kind == "GlobalDB" || kind == "InstanceDB" || kind == "ArrayDB") return "db";
                return kind == "FC" ? "fc" : "block";
            }
            // Constants are checked last. A name found nowhere gives null, which no rule reports.
            if (p.Constants.Contains(name)) return "constant";
            return null;
        }

        // ---- the rules ---------------------------------------------------------

        public static readonly List<CcRule> All = Build();

        /// <summary>
        /// Only the rule objects are created here. No callback runs while the list is built, so
        /// neither the Regex cache nor Chars is used during initialization.
        /// </summary>
        private static List<CcRule> Build()
        {
            return new List<CcRule>
            {
                R("naming.block", "warning", "Block names must match a pattern per block type (OB, FB, FC, GlobalDB, InstanceDB, ArrayDB; null = not checked).",
                    @"{ ""OB"": null, ""FB"": ""^FB_"", ""FC"": ""^FC_"", ""GlobalDB"": ""^DB_"", ""ArrayDB"": ""^DB_"",
                        ""InstanceDB"": ""^(DB_|IDB_|iDB_|inst)|_i?DB(_\\d+)?$"", ""ignore_case"": false }",
                    c =>
                    {
                        // The block kind doubles as the parameter key, so a GlobalDB is checked
                        // against "^DB_", and an OB, whose default value is null, is not checked
                        // at all.
                        var kind = c.Block.Kind;
                        var pat = c.S(kind);
                        // Example: an FC named "Scale" fails "^FC_", PrefixOf gives "FC_", and the
                        // hint suggests "FC_Scale". The InstanceDB alternation pattern has no
                        // literal prefix, so its hint is the generic one.
                        if (string.IsNullOrEmpty(pat) || Rx(c, pat).IsMatch(c.Block.Name)) return;
                        var prefix = PrefixOf(pat);
                        c.ReportBlock(kind + " name '" + c.Block.Name + "' does not match " + pat + ".",
                            prefix != null ? "Rename to e.g. '" + prefix + c.Block.Name + "' (tia_rename_block)." : "Rename the block to match " + pat + ".");
                    }),

                R("naming.udt", "warning", "PLC data type (UDT) names must match pattern.",
                    @"{ ""pattern"": ""^UDT_"", ""ignore_case"": false }",
                    null,
                    c =>
                    {
                        // This rule has only a project callback, since data types are listed on
                        // the project. An empty pattern turns the rule off.
                        var pat = c.S("pattern");
                        if (string.IsNullOrEmpty(pat)) return;
                        // Rx runs once per type inside the filter; after the first call the cache
                        // returns the already compiled pattern.
                        foreach (var t in c.Project.Types.Where(t => !Rx(c, pat).IsMatch(t.Name)))
                            c.Report(t.Name, "UDT", t.Folder, "UDT name '" + t.Name + "' does not match " + pat + ".",
                                PrefixOf(pat) != null ? "Rename to e.g. '" + PrefixOf(pat) + t.Name + "'." : "Rename the type.");
                    }),

                R("naming.tag", "info", "PLC tag names must match pattern (default: letters/digits with single underscores; use e.g. ^[A-Z][A-Za-z0-9]*$ for PascalCase). Names with invalid characters are left to naming.characters. Tags auto-created by TIA for absolute operands (auto_tag_pattern, e.g. Tag__639308060148453339) are reported as auto tags (info) instead.",
                    @"{ ""pattern"": """ + @"^[A-Za-z][A-Za-z0-9]*(_[A-Za-z0-9]+)*$".Replace("\\", "\\\\") + @""", ""ignore_case"": false, ""exclude_tables"": [], ""auto_tag_pattern"": ""^Tag__?\\d+$"" }",
                    null,
                    c =>
                    {
                        // With the default pattern, "Motor_On" and "Pump1" pass, while "Motor__On"
                        // (double underscore) and "_Valve" are reported.
                        var pat = c.S("pattern");
                        foreach (var kv in c.Project.Tags)
                        {
                            // Tags of a table listed in exclude_tables are skipped before any
                            // other check, including the auto-tag check.
                            if (c.Has("exclude_tables", kv.Value)) continue;
                            // Auto-created tags are reported here at Info severity and then
                            // skipped, so they never also get a pattern finding.
                            if (IsAutoTag(c, kv.Key))
                            {
                                c.Report(kv.Key, "Tag", kv.Value, "Tag '" + kv.Key + "' was auto-created by TIA for an absolute operand" + AddrText(c.Project, kv.Key) + ".",
                                    "Give it a meaningful name and comment, or replace the absolute access in the code by a symbolic tag.", severity: CcSeverity.Info);
                                continue;
                            }
                            // Names with characters outside Chars are skipped so that
                            // naming.characters reports them alone. An empty pattern skips every
                            // remaining tag.
                            if (string.IsNullOrEmpty(pat) || !Chars.IsMatch(kv.Key) || Rx(c, pat).IsMatch(kv.Key)) continue; // invalid chars -> naming.characters
                            c.Report(kv.Key, "Tag", kv.Value, "Tag name '" + kv.Key + "' does not match " + pat + ".",
                                "Rename the tag (tag table " + kv.Value + ").");
                        }
                    }),

                R("naming.member", "info", "Interface member names (inputs, outputs, statics, temps, constants) must match pattern; per-section overrides Input/Output/InOut/Static/Temp/Constant (e.g. \"Temp\": \"^tmp\"). Names with invalid characters are left to naming.characters.",
                    @"{ ""pattern"": """ + @"^[A-Za-z][A-Za-z0-9]*(_[A-Za-z0-9]+)*$".Replace("\\", "\\\\") + @""", ""Input"": null, ""Output"": null, ""InOut"": null, ""Static"": null, ""Temp"": null, ""Constant"": null,
                        ""ignore_case"": false, ""kinds"": [""FB"", ""FC"", ""OB""] }",
                    c =>
                    {
                        if (!c.KindOk) return;
                        foreach (var m in c.Block.Members)
                        {
                            // A section-specific pattern wins, and when it comes back null the
                            // general pattern is used. With "Temp": "^tmp", a Temp member
                            // "counter" is reported, while an Input "counter" is judged by the
                            // general pattern.
                            var pat = c.S(m.Section) ?? c.S("pattern");
                            if (string.IsNullOrEmpty(pat) || !Chars.IsMatch(m.Name) || Rx(c, pat).IsMatch(m.Name)) continue;
                            // The member's declaration line and name go with the finding, so it
                            // can be located inside the block.
                            c.ReportBlock(m.Section + " member '" + m.Name + "' does not match " + pat + ".",
                                "Rename the member (tia_update_interface new_name; also rename its uses).", line: m.Line, ident: m.Name);
                        }
                    }, code: true),

                R("naming.characters", "warning", "Names may only contain A-Z, a-z, 0-9 and '_' (no spaces, umlauts or special characters). check: blocks, members, tags, tag_tables, types; ignore = regex of names to skip. The default tag table (TIA's own name) is never reported.",
                    @"{ ""check"": [""blocks"", ""members"", ""tags"", ""tag_tables"", ""types""], ""ignore"": null }",
                    c =>
                    {
                        // The ignore regex is always compiled case-sensitively, whatever
                        // ignore_case says, and an empty value skips nothing.
                        var ign = c.S("ignore");
                        Func<string, bool> skip = n => !string.IsNullOrEmpty(ign) && Rx(ign, false).IsMatch(n);
                        // Block-name and member checks run per block. Tags, tag tables and types
                        // are project-wide and are checked by the second callback.
                        if (c.Has("check", "blocks") && !Chars.IsMatch(c.Block.Name) && !skip(c.Block.Name))
                            c.ReportBlock("Block name '" + c.Block.Name + "' contains " + BadChars(c.Block.Name) + ".", "Rename using only A-Z, a-z, 0-9 and '_'.");
                        // Returning here ends the block callback when members are not in the check
                        // list, because nothing follows the member loop.
                        if (!c.Has("check", "members")) return;
                        foreach (var m in c.Block.Members.Where(m => !Chars.IsMatch(m.Name) && !skip(m.Name)))
                            c.ReportBlock(m.Section + " member '" + m.Name + "' contains " + BadChars(m.Name) + ".", "Rename using only A-Z, a-z, 0-9 and '_'.", line: m.Line, ident: m.Name);
                    },
                    c =>
                    {
                        // The project callback builds its own ignore filter because the two
                        // lambdas share no local state.
                        var ign = c.S("ignore");
                        Func<string, bool> skip = n => !string.IsNullOrEmpty(ign) && Rx(ign, false).IsMatch(n);
                        if (c.Has("check", "tags"))
                            foreach (var kv in c.Project.Tags.Where(kv => !Chars.IsMatch(kv.Key) && !skip(kv.Key)))
                                c.Report(kv.Key, "Tag", kv.Value, "Tag name '" + kv.Key + "' contains " + BadChars(kv.Key) + ".", "Rename using only A-Z, a-z, 0-9 and '_'.");
                        // The default tag table is excluded by comparing its name, so it is never
                        // flagged, even if that name contains spaces.
                        if (c.Has("check", "tag_tables"))
                            foreach (var t in c.Project.TagTables.Where(t => !Chars.IsMatch(t) && t != c.Project.DefaultTagTable && !skip(t)))
                                c.Report(t, "TagTable", null, "Tag table name '" + t + "' contains " + BadChars(t) + ".", "Rename using only A-Z, a-z, 0-9 and '_'.");
                        if (c.Has("check", "types"))
                            foreach (var t in c.Project.Types.Where(t => !Chars.IsMatch(t.Name) && !skip(t.Name)))
                                c.Report(t.Name, "UDT", t.Folder, "UDT name '" + t.Name + "' contains " + BadChars(t.Name) + ".", "Rename using only A-Z, a-z, 0-9 and '_'.");
                    }, code: true),

                R("doc.block_title", "warning", "Blocks need a title.", @"{ ""kinds"": [""OB"", ""FB"", ""FC"", ""GlobalDB""] }",
                    c => { if (c.KindOk && !c.Block.KnowHow && !c.Block.HasTitle) c.ReportBlock("Block has no title.", "Set a title in the block properties."); }),

                R("doc.block_comment", "info", "Blocks need a block comment (description).", @"{ ""kinds"": [""FB"", ""FC""] }",
                    c => { if (c.KindOk && !c.Block.KnowHow && !c.Block.HasComment) c.ReportBlock("Block has no comment.", "Describe purpose, inputs/outputs and side effects in the block comment."); }),

                R("doc.block_author", "info", "Blocks need an author in the block header.", @"{ ""kinds"": [""FB"", ""FC""] }",
                    c => { if (c.KindOk && !c.Block.KnowHow && !c.Block.HasAuthor) c.ReportBlock("Block header has no author.", "Set Author in the block properties (header)."); }, on: false),

                R("doc.member_comment", "info", "Interface members of the listed sections need a comment.", @"{ ""sections"": [""Input"", ""Output"", ""InOut""], ""kinds"": [""FB"", ""FC""] }",
                    c =>
                    {
                        // Blocks whose code was not analyzed are skipped here. doc.block_comment,
                        // by contrast, does not test CodeAnalyzed.
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // A comment of only whitespace counts as missing. Only sections in the
                        // sections list are checked; by default these are Input, Output and InOut.
                        foreach (var m in c.Block.Members.Where(m => c.Has("sections", m.Section) && string.IsNullOrWhiteSpace(m.Comment)))
                            c.ReportBlock(m.Section + " '" + m.Name + "' has no comment.", "Add a comment (tia_update_interface comment).", line: m.Line, ident: m.Name);
                    }, code: true),

                R("doc.network", "info", "LAD/FBD networks need a title (require: title, comment, either, both).",
                    @"{ ""require"": ""title"", ""skip_empty"": false }",
                    c =>
                    {
                        // Blocks without a network list are skipped; other rules treat a null list
                        // as an SCL block.
                        if (c.Block.Networks == null) return;
                        // A missing require falls back to "title". Any unrecognised value also
                        // behaves like "title", because the chained conditionals end in
                        // n.HasTitle.
                        var require = (c.S("require") ?? "title").ToLowerInvariant();
                        foreach (var n in c.Block.Networks)
                        {
                            if (n.Empty && c.B("skip_empty", false)) continue;
                            // Example: with "either", a network that has a comment but no title
                            // passes. With "both", the same network is reported as lacking "title
                            // and comment".
                            var ok = require == "comment" ? n.HasComment : require == "either" ? n.HasTitle || n.HasComment : require == "both" ? n.HasTitle && n.HasComment : n.HasTitle;
                            if (ok) continue;
                            var what = require == "comment" ? "comment" : require == "either" ? "title or comment" : require == "both" ? "title and comment" : "title";
                            // When skip_empty is off, empty networks are still reported and get a
                            // marker in the message. The network index goes with the finding.
                            c.ReportBlock("Network " + n.Index + " has no " + what + (n.Empty ? " (empty network)" : "") + ".", "Add a network " + what + ".", network: n.Index);
                        }
                    }, code: true),

                R("code.magic_number", "info", "Numeric literals in code other than the allowed values (named constants are better). SCL: comments, strings, region titles, time/date literals and declarations are ignored; LAD/FBD: literal constants of operands.",
                    @"{ ""allowed"": [0, 1], ""ignore_array_index"": true, ""ignore_case_labels"": true, ""ignore_based_literals"": false, ""include_lad"": true, ""kinds"": [""OB"", ""FB"", ""FC""] }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // Network blocks are recognised by a non-null network list, and
                        // include_lad false drops them entirely. Blocks without networks are
                        // always checked.
                        if (c.Block.Networks != null && !c.B("include_lad", true)) return;
                        var allowed = c.Nums("allowed");
                        foreach (var r in c.Block.Refs.Where(r => r.Kind == CcRefKind.Number))
                        {
                            // Allowed values are compared with r.Value, not r.Text, so the numeric
                            // value decides. The exemptions run in order and the first match skips
                            // the literal. With the defaults, 1 is allowed, 5 as an array index or
                            // case label is skipped, and 5 in an assignment is reported. A based
                            // literal is reported unless ignore_based_literals is true.
                            if (allowed.Contains(r.Value)) continue;
                            if (r.InIndex && c.B("ignore_array_index", true)) continue;
                            if (r.CaseLabel && c.B("ignore_case_labels", true)) continue;
                            if (r.Based && c.B("ignore_based_literals", false)) continue;
                            c.ReportRef(r, "Magic number " + r.Text + ".", "Use a named constant (VAR CONSTANT or a global user constant).");
                        }
                    }, code: true),

                R("code.unused_local", "warning", "Statics, temps and constants declared but never referenced in the block's code. Unused statics are reported as info (they may be accessed from outside, e.g. HMI or other blocks).",
                    @"{ ""sections"": [""Static"", ""Temp"", ""Constant""], ""static_severity"": ""info"", ""kinds"": [""OB"", ""FB"", ""FC""] }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // Only local references that carry a name count as uses, and names are
                        // compared case-insensitively, so a reference "Count" covers a member
                        // declared as "count".
                        var used = new HashSet<string>(c.Block.Refs.Where(r => r.Kind == CcRefKind.Local && r.Name != null).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                        // An unused Static takes its severity from static_severity, info by
                        // default, and an unknown word there throws from ParseSeverity. For every
                        // other section null is passed instead of a severity.
                        foreach (var m in c.Block.Members.Where(m => c.Has("sections", m.Section) && !used.Contains(m.Name)))
                            c.ReportBlock(m.Section + " '" + m.Name + "' is declared but not used in the code.",
                                m.Section == "Static" ? "Remove it if nothing outside the block (HMI, other blocks) uses it." : "Remove the declaration.",
                                line: m.Line, ident: m.Name, severity: m.Section == "Static" ? CcRules.ParseSeverity(c.S("static_severity") ?? "info") : (CcSeverity?)null);
                    }, code: true),

                R("code.unused_parameter", "warning", "Inputs, outputs and in/outs declared but never referenced in the block's code.",
                    @"{ ""sections"": [""Input"", ""Output"", ""InOut""], ""kinds"": [""FB"", ""FC""] }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // The use test is the same as in code.unused_local, so an Output counts as
                        // used when any local reference to its name exists.
                        var used = new HashSet<string>(c.Block.Refs.Where(r => r.Kind == CcRefKind.Local && r.Name != null).Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                        foreach (var m in c.Block.Members.Where(m => c.Has("sections", m.Section) && !used.Contains(m.Name)))
                            c.ReportBlock(m.Section + " '" + m.Name + "' is never " + (m.Section == "Output" ? "written" : "used") + " in the code.",
                                m.Section == "Output" ? "Assign the output or remove it." : "Use or remove the parameter.", line: m.Line, ident: m.Name);
                    }, code: true),

                R("code.global_access", "warning", "FBs/FCs accessing global tags or DBs directly (\"Tag\", \"DB\".member, single-instance FB calls) are not reusable; pass data via the interface. Global user constants and FC calls are fine; IEC timer/counter DBs are left to code.timer_single_instance.",
                    @"{ ""kinds"": [""FB"", ""FC""], ""allow"": ""^(AlwaysTRUE|AlwaysFALSE|FirstScan|DiagStatusUpdate|Clock_.*|System_Byte|Clock_Byte)$"", ""allow_constants"": true, ""auto_tag_pattern"": ""^Tag__?\\d+$"" }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // The allow regex follows ignore_case and is matched against the bare
                        // global name, with null matched as "".
                        var allow = c.S("allow");
                        foreach (var r in c.Block.Refs.Where(r => r.Kind == CcRefKind.Global || r.Kind == CcRefKind.GlobalCall))
                        {
                            // Allowed names are dropped before classification, so with the
                            // defaults "FirstScan" or "Clock_10Hz" never reach the checks below.
                            if (!string.IsNullOrEmpty(allow) && Rx(c, allow).IsMatch(r.Name ?? "")) continue;
                            // Names that classify as "fc", "block", "iec" or null never produce a
                            // finding below. Constants produce one only when allow_constants is
                            // false.
                            var what = Classify(c.Project, r.Name);
                            // Auto tags are skipped here because code.absolute_address reports
                            // them, which keeps one finding per access.
                            if (what == "tag" && IsAutoTag(c, r.Name)) continue; // reported once by code.absolute_address
                            // Calls are reported only when the callee classifies as a DB. FC calls
                            // pass silently, and IEC instances are left to
                            // code.timer_single_instance.
                            if (r.Kind == CcRefKind.GlobalCall)
                            {
                                if (what == "db") c.ReportRef(r, "Single-instance call " + r.Text + " (global instance DB) inside " + c.Block.Kind + ".", "Use a multi-instance (static member of the calling FB) or pass the instance as InOut.");
                            }
                            else if (what == "tag")
                                c.ReportRef(r, "Global tag access " + r.Text + " inside " + c.Block.Kind + ".", "Pass the value via an input/output/in-out parameter.");
                            else if (what == "db")
                                c.ReportRef(r, "Global DB access " + r.Text + " inside " + c.Block.Kind + ".", "Pass the data via an in-out parameter (e.g. of a UDT type).");
                            else if (what == "constant" && !c.B("allow_constants", true))
                                c.ReportRef(r, "Global constant " + r.Text + " inside " + c.Block.Kind + ".", "Use a local constant or an input.");
                        }
                    }, code: true),

                R("code.absolute_address", "warning", "Absolute addresses (%I, %Q, %M, %DB.DBX, %T, %C ...) in code; bit/byte slices like #w.%X3 are not reported. Also global tags that TIA auto-created for absolute operands on import (auto_tag_pattern, e.g. \"Tag__639308060148453339\"; code.global_access then skips them).",
                    @"{ ""kinds"": [""OB"", ""FB"", ""FC""], ""auto_tag_pattern"": ""^Tag__?\\d+$"" }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // Two kinds of reference feed this loop: literal absolute operands, and
                        // global references to a tag that matches auto_tag_pattern, which is
                        // exactly the case code.global_access skips.
                        foreach (var r in c.Block.Refs.Where(r => r.Kind == CcRefKind.Absolute || (r.Kind == CcRefKind.Global && Classify(c.Project, r.Name) == "tag" && IsAutoTag(c, r.Name))))
                        {
                            // Auto-tag findings append the tag's recorded address through
                            // AddrText, and get no suffix when no address is known.
                            if (r.Kind == CcRefKind.Absolute)
                                c.ReportRef(r, "Absolute address " + r.Text + ".", "Use a symbolic tag (and pass it via the interface in FBs/FCs).");
                            else
                                c.ReportRef(r, "Absolute address converted to auto tag '" + r.Name + "'" + AddrText(c.Project, r.Name) + ".", "Rename the tag to a meaningful symbol (and pass it via the interface in FBs/FCs).");
                        }
                    }, code: true),

                R("code.goto", "warning", "GOTO / jumps / labels (SCL GOTO, LAD/FBD jump instructions).", "{}",
                    c => { if (!c.Block.CodeAnalyzed) return; foreach (var r in c.Block.Refs.Where(r => r.Kind == CcRefKind.Goto)) c.ReportRef(r, "Jump/label used (" + r.Text + ").", "Use structured control flow (IF/CASE/loops) instead of jumps."); }, code: true),

                R("code.timer_single_instance", "warning", "IEC timers/counters (TON/TOF/TP/TONR/CTU/CTD/CTUD) with a global instance DB inside FBs/FCs; in FBs they should be multi-instances.",
                    @"{ ""kinds"": [""FB"", ""FC""] }",
                    c =>
                    {
                        if (!c.KindOk || !c.Block.CodeAnalyzed) return;
                        // Direct timer calls and global calls whose target classifies as "iec"
                        // both count. The hint differs: a multi-instance declaration for FBs,
                        // moving the logic or passing the timer as InOut for other kinds.
                        foreach (var r in c.Block.Refs.Where(r => r.Kind == CcRefKind.TimerCall || (r.Kind == CcRefKind.GlobalCall && Classify(c.Project, r.Name) == "iec")))
                            c.ReportRef(r, "IEC timer/counter " + r.Text + " uses a global instance DB.",
                                c.Block.Kind == "FB" ? "Declare it as a static multi-instance (e.g. tonDelay : TON_TIME) and call #tonDelay(...)." : "Move the logic into an FB with a multi-instance, or pass the timer as InOut (TON_TIME).");
                    }, code: true),

                R("code.duplicate", "info", "Blocks with identical code (comments and whitespace ignored).",
                    @"{ ""min_scl_tokens"": 40, ""min_lad_elements"": 10 }",
                    null,
                    c =>
                    {
                        // The size threshold depends on the block form. Blocks without networks
                        // need a CodeSize of at least min_scl_tokens (40), and network blocks at
                        // least min_lad_elements (10). Blocks with unanalyzed code or no hash are
                        // left out. Grouping by CodeHash keeps only groups of two or more, and
                        // each member is reported with the names of the others: for A, B and C
                        // sharing a hash, A gets "identical to B, C".
                        foreach (var g in c.Blocks.Where(b => b.CodeAnalyzed && b.CodeHash != null && b.CodeSize >= (b.Networks == null ? c.I("min_scl_tokens", 40) : c.I("min_lad_elements", 10))).GroupBy(b => b.CodeHash).Where(g => g.Count() > 1))
                            foreach (var b in g)
                                c.Report(b.Name, b.Kind, b.Folder, "Code is identical to " + string.Join(", ", g.Where(x => x != b).Select(x => x.Name)) + ".",
                                    "Keep one block and call it (parameterized FB/FC) instead of copies.");
                    }, projectAlways: true, code: true),

                R("size.block", "warning", "Blocks above a size limit: SCL code lines (non-empty, without comments) or LAD/FBD networks.",
                    @"{ ""max_scl_lines"": 300, ""max_networks"": 30 }",
                    c =>
                    {
                        var b = c.Block;
                        if (!b.CodeAnalyzed) return;
                        // SCL blocks are measured by CodeLines and network blocks by network
                        // count, so at most one of the two findings applies to a block. Example:
                        // 320 lines against the default 300 gives "320 code lines (limit 300)."
                        if (b.Networks == null && b.CodeLines > c.I("max_scl_lines", 300))
                            c.ReportBlock(b.CodeLines + " code lines (limit " + c.I("max_scl_lines", 300) + ").", "Split the block into smaller FBs/FCs or regions with sub-blocks.");
                        if (b.Networks != null && b.Networks.Count > c.I("max_networks", 30))
                            c.ReportBlock(b.Networks.Count + " networks (limit " + c.I("max_networks", 30) + ").", "Split the block into smaller blocks.");
                    }, code: true),

                R("scl.nesting_depth", "warning", "SCL nesting depth of IF/CASE/FOR/WHILE/REPEAT above the limit.",
                    @"{ ""max_depth"": 4 }",
                    c => { if (c.Block.IsScl && c.Block.MaxDepth > c.I("max_depth", 4)) c.ReportBlock("Nesting depth " + c.Block.MaxDepth + " (limit " + c.I("max_depth", 4) + ").", "Flatten with early exits, CASE, or move inner logic into FCs.", line: c.Block.MaxDepthLine); }, code: true),

                R("scl.case_without_else", "warning", "SCL CASE statements without an ELSE branch.", "{}",
                    c => { if (!c.Block.IsScl) return; foreach (var line in c.Block.CaseWithoutElse) c.ReportBlock("CASE without ELSE.", "Add ELSE to handle unexpected values (e.g. set an error/default state).", line: line); }, code: true),

                R("block.inconsistent", "error", "Blocks and PLC data types that are not compiled / inconsistent.", "{}",
                    c => { if (!c.Block.Consistent) c.ReportBlock("Block is inconsistent (not compiled).", "Compile it (tia_compile block=...) and fix the errors."); },
                    c => { foreach (var t in c.Project.Types.Where(t => !t.Consistent)) c.Report(t.Name, "UDT", t.Folder, "PLC data type is inconsistent (not compiled).", "Compile the PLC software."); }),

                R("block.know_how_protected", "info", "Know-how protected blocks/types cannot be checked.", "{}",
                    c => { if (c.Block.KnowHow) c.ReportBlock("Know-how protected: code not checked.", "Check it with the protection password in TIA, or ignore."); },
                    c => { foreach (var t in c.Project.Types.Where(t => t.KnowHow)) c.Report(t.Name, "UDT", t.Folder, "Know-how protected: not checked.", null); }),

                R("block.non_optimized", "warning", "Blocks with standard (non-optimized) block access.", @"{ ""kinds"": [""OB"", ""FB"", ""FC"", ""GlobalDB""] }",
                    c => { if (c.KindOk && c.Block.Optimized == false) c.ReportBlock("Standard (non-optimized) block access.", "Enable 'Optimized block access' unless absolute access is really needed."); }),

                R("meta.not_analyzed", "info", "Code blocks whose code could not be analyzed (STL/GRAPH/other languages, export failed).", "{}",
                    c => { var b = c.Block; if (b.IsCodeBlock && !b.KnowHow && !b.CodeAnalyzed) c.ReportBlock("Code not analyzed: " + (b.Note ?? "language " + b.Language + " is not supported") + ".", null); }, code: true),

                R("project.unused_object", "warning", "Blocks (except OBs), PLC data types and tags that nothing uses, from TIA cross references (slow on big projects: one cross-reference query per object; whole PLC only). objects: blocks, types, tags.",
                    @"{ ""objects"": [""blocks"", ""types"", ""tags""] }", null,
                    c =>
                    {
                        // Each unused list is skipped when it is null, and the objects parameter
                        // picks which lists are reported.
                        var p = c.Project;
                        // Block findings use the block's kind when BlockKinds knows the name, else
                        // the word "Block". Tag findings carry the tag's table when known, else
                        // null.
                        if (p.UnusedBlocks != null && c.Has("objects", "blocks"))
                            foreach (var name in p.UnusedBlocks) { string k; c.Report(name, p.BlockKinds.TryGetValue(name, out k) ? k : "Block", null, "Block is not used (no call / instance / access).", "Delete it if it is really obsolete."); }
                        if (p.UnusedTypes != null && c.Has("objects", "types"))
                            foreach (var name in p.UnusedTypes) c.Report(name, "UDT", null, "PLC data type is not used.", "Delete it if it is really obsolete.");
                        if (p.UnusedTags != null && c.Has("objects", "tags"))
                            foreach (var name in p.UnusedTags) { string t; c.Report(name, "Tag", p.Tags.TryGetValue(name, out t) ? t : null, "Tag is not used.", "Delete it, or mark it as a spare/reserve."); }
                    }, on: false, xref: true),
            };
        }
    }
}
