/*
 * Parses SCL block source into an SclUnit and compares two snapshots by meaning rather than by
 * text. Parse runs a line-by-line state machine. The first header line sets kind and name, and
 * declaration sections and nested Structs yield members keyed by dotted path. Every line from
 * BEGIN to the block's END_ line is kept as body, and for data blocks its assignments are also
 * recorded as values. Summarize compares header fields, then members, then either data-block
 * values or the body. BodyChanges uses TextDiff.Lines together with Labels to attribute each run
 * of changed lines to a region or a top-level statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObneLio.Governance.Diff {
    /// <summary>
    /// Semantic comparison of two SCL source snapshots. Where the text diff shows lines,
    /// this shows what actually changed in the program: a tag's type, a changed initial
    /// value, a changed parameter, a logic statement. Pure logic code, no UI.
    /// </summary>
    internal static class SclDiff {

        /// <summary>Does the text look like SCL source?</summary>
        public static bool LooksLikeSource(string text) {
            if (string.IsNullOrEmpty(text)) return false;
            // Only the first 20 lines are searched for a block header.
            return TextDiff.SplitLines(text).Take(20).Any(l => Header.IsMatch(l));
        }

        // ---- Parsing ----

        static readonly Regex Header = new Regex(
            @"^\s*(FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\s+(""[^""]+""|[A-Za-z_]\w*)(\s*:\s*(.+))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Alternation takes the first alternative that matches, so plain VAR comes last; otherwise
        /// "VAR CONSTANT" would be captured as just VAR.
        /// </summary>
        static readonly Regex SectionStart = new Regex(
            @"^\s*(VAR_INPUT|VAR_OUTPUT|VAR_IN_OUT|VAR_TEMP|VAR_STAT|VAR\s+CONSTANT|VAR\s+RETAIN|VAR\s+NON_RETAIN|VAR\s+DB_SPECIFIC|VAR)\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures name, type, an optional start value after :=, and an optional trailing //
        /// comment, and requires a semicolon. Example: "Count : Int := 5; // pieces" gives Count,
        /// Int, 5 and pieces.
        /// </summary>
        static readonly Regex MemberLine = new Regex(
            @"^\s*(""[^""]+""|[A-Za-z_]\w*)\s*:\s*(.+?)\s*(?::=\s*(.+?))?\s*;\s*(?://\s*(.*))?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// A line that opens a Struct, optionally as Array[..] of Struct, ends without a semicolon,
        /// so MemberLine cannot catch it and this pattern handles it.
        /// </summary>
        static readonly Regex StructOpen = new Regex(
            @"^\s*(""[^""]+""|[A-Za-z_]\w*)\s*:\s*(Array\s*\[[^\]]*\]\s*of\s+)?Struct\s*(?://\s*(.*))?$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches one level of {...} attribute blocks. These are cut from a declaration before it
        /// is matched and are kept as the member's attributes.
        /// </summary>
        static readonly Regex AttrBlock = new Regex(@"\{[^{}]*\}", RegexOptions.CultureInvariant);
        static readonly Regex Opener = new Regex(@"^(IF|CASE|FOR|WHILE|REPEAT)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Closer = new Regex(@"^(END_IF|END_CASE|END_FOR|END_WHILE|END_REPEAT)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex RegionStart = new Regex(@"^REGION\b\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex RegionEnd = new Regex(@"^END_REGION\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static SclUnit Parse(string text) {
            var lines = TextDiff.SplitLines(text);
            var unit = new SclUnit();
            // Holds the dotted paths of the open Structs, and its top prefixes each member name.
            // For example, Speed inside Struct Motor gets the path Motor.Speed.
            var structPath = new Stack<string>();
            string section = null;
            // inCode runs from BEGIN to the block's END_ line. sawHeader makes only the first
            // header line set kind and name.
            bool inCode = false, isDb = false, sawHeader = false;

            for (int i = 0; i < lines.Length; i++) {
                string raw = lines[i];
                string t = raw.Trim();

                if (inCode) {
                    // The END_ line itself is not added to the body.
                    if (IsEnd(t)) { inCode = false; continue; }
                    if (isDb) {
                        // Each "path := value;" line records a value. A later assignment to the
                        // same path, compared case-insensitively, replaces the earlier one, and
                        // the line still goes into the body.
                        var av = Regex.Match(t, @"^(.+?)\s*:=\s*(.+?)\s*;");
                        if (av.Success) unit.DbValues[Unquote(av.Groups[1].Value.Trim())] = av.Groups[2].Value.Trim();
                    }
                    unit.Body.Add(raw);
                    continue;
                }

                if (!sawHeader) {
                    var hm = Header.Match(t);
                    if (hm.Success) {
                        unit.Kind = hm.Groups[1].Value.ToUpperInvariant();
                        unit.Name = Unquote(hm.Groups[2].Value);
                        // A return type is taken only for FUNCTION, from the header text after
                        // ':'.
                        if (unit.Kind == "FUNCTION" && hm.Groups[4].Success) unit.ReturnType = hm.Groups[4].Value.Trim();
                        sawHeader = true;
                        continue;
                    }
                }

                // Attribute lines before any section or struct are joined with spaces into the
                // block attributes.
                if (t.StartsWith("{") && section == null && structPath.Count == 0)
                    unit.BlockAttributes = (unit.BlockAttributes == null ? "" : unit.BlockAttributes + " ") + t;
                else if (section == null && t.StartsWith("VERSION", StringComparison.OrdinalIgnoreCase)) unit.Version = AfterColon(t);
                else if (section == null && t.StartsWith("TITLE", StringComparison.OrdinalIgnoreCase)) unit.Title = t.Substring(t.IndexOf('=') + 1).Trim();
                else if (t.Equals("BEGIN", StringComparison.OrdinalIgnoreCase)) { inCode = true; isDb = unit.Kind == "DATA_BLOCK"; unit.BodyStartLine = i + 2; section = null; }
                else if (Regex.IsMatch(t, @"^END_VAR\b", RegexOptions.IgnoreCase)) section = null;
                else {
                    var sm = SectionStart.Match(t);
                    // A line containing ':' is left to member parsing. Inner whitespace is
                    // collapsed, so "VAR   CONSTANT" becomes "VAR CONSTANT".
                    if (sm.Success && structPath.Count == 0 && !t.Contains(":")) section = Regex.Replace(sm.Groups[1].Value.ToUpperInvariant(), @"\s+", " ");
                    else if (Regex.IsMatch(t, @"^STRUCT\b", RegexOptions.IgnoreCase) && structPath.Count == 0) section = "STRUCT";
                    else if (Regex.IsMatch(t, @"^END_STRUCT\b", RegexOptions.IgnoreCase)) {
                        // END_STRUCT closes the innermost nested Struct, or, when none is open,
                        // ends the STRUCT section.
                        if (structPath.Count > 0) structPath.Pop(); else section = null;
                    }
                    else if (section != null) {
                        string withoutAttrs = AttrBlock.Replace(t, "");
                        string attrs = string.Join(" ", AttrBlock.Matches(t).Cast<Match>().Select(m => m.Value));

                        var so = StructOpen.Match(withoutAttrs);
                        if (so.Success) {
                            string name = Unquote(so.Groups[1].Value);
                            // Example: Struct Motor inside Struct Drive gets the path Drive.Motor,
                            // which is pushed so its members become Drive.Motor.x.
                            string path = structPath.Count == 0 ? name : structPath.Peek() + "." + name;
                            unit.Members.Add(new SclMember { Section = section, Path = path,
                                Type = (so.Groups[2].Success ? so.Groups[2].Value.Trim() + " " : "") + "Struct",
                                Comment = so.Groups[3].Success ? so.Groups[3].Value.Trim() : null,
                                Attributes = attrs.Length > 0 ? attrs : null });
                            structPath.Push(path);
                            continue;
                        }
                        // Section lines that match neither pattern, such as a declaration spread
                        // over several lines, add no member.
                        var ml = MemberLine.Match(withoutAttrs);
                        if (ml.Success) {
                            string name = Unquote(ml.Groups[1].Value);
                            unit.Members.Add(new SclMember {
                                Section = section,
                                Path = structPath.Count == 0 ? name : structPath.Peek() + "." + name,
                                Type = Regex.Replace(ml.Groups[2].Value.Trim(), @"\s+", " "),
                                StartValue = ml.Groups[3].Success ? ml.Groups[3].Value.Trim() : null,
                                Comment = ml.Groups[4].Success ? ml.Groups[4].Value.Trim() : null,
                                Attributes = attrs.Length > 0 ? attrs : null });
                        }
                    }
                }
            }
            return unit;
        }

        static bool IsEnd(string line) => Regex.IsMatch(line, @"^END_(FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\b", RegexOptions.IgnoreCase);

        static string AfterColon(string line) {
            int p = line.IndexOf(':');
            return p >= 0 ? line.Substring(p + 1).Trim() : line;
        }

        /// <summary>
        /// Removes one pair of surrounding double quotes, so "Motor" in quotes and Motor are the
        /// same name.
        /// </summary>
        internal static string Unquote(string s) =>
            s != null && s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // ---- Comparison ----

        public static List<string> Summarize(string before, string after) {
            // Text with no header still parses; its name and kind stay null and compare equal to
            // another null.
            SclUnit a = Parse(before), b = Parse(after);
            var changes = new List<string>();

            if (!string.Equals(a.Name, b.Name, StringComparison.Ordinal)) changes.Add("name: " + a.Name + " -> " + b.Name);
            if (!string.Equals(a.Kind, b.Kind, StringComparison.Ordinal)) changes.Add("kind: " + a.Kind + " -> " + b.Kind);
            if (!Eq(a.ReturnType, b.ReturnType)) changes.Add("return type: " + (a.ReturnType ?? "-") + " -> " + (b.ReturnType ?? "-"));
            if (!Eq(a.Version, b.Version)) changes.Add("version: " + (a.Version ?? "-") + " -> " + (b.Version ?? "-"));
            if (!Eq(a.Title, b.Title)) changes.Add("title: " + (a.Title ?? "-") + " -> " + (b.Title ?? "-"));
            if (!Eq(a.BlockAttributes, b.BlockAttributes)) changes.Add("block attributes: " + (a.BlockAttributes ?? "-") + " -> " + (b.BlockAttributes ?? "-"));

            changes.AddRange(MemberChanges(a.Members, b.Members));

            // When either side is a data block, its assignments are compared instead of the body.
            // Paths are merged case-insensitively and sorted so the output order is stable.
            if (a.Kind == "DATA_BLOCK" || b.Kind == "DATA_BLOCK") {
                foreach (var path in a.DbValues.Keys.Union(b.DbValues.Keys, StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                    a.DbValues.TryGetValue(path, out string av);
                    b.DbValues.TryGetValue(path, out string bv);
                    // A value absent before reads as set, a value absent after reads as removed,
                    // and otherwise the old and new values are shown.
                    if (av != bv) changes.Add(av == null ? "DB value set: " + path + " := " + bv
                        : bv == null ? "DB value removed: " + path + " (was " + av + ")" : "DB value: " + path + " " + av + " -> " + bv);
                }
            }
            else changes.AddRange(BodyChanges(a, b));

            return changes;
        }

        /// <summary>
        /// Null, empty and whitespace-only strings compare equal, and case still counts.
        /// </summary>
        static bool Eq(string x, string y) => string.Equals((x ?? "").Trim(), (y ?? "").Trim(), StringComparison.Ordinal);

        /// <summary>Match members by full path; report additions, removals, and attribute changes.</summary>
        public static List<string> MemberChanges(List<SclMember> before, List<SclMember> after) {
            var changes = new List<string>();
            // Paths match ignoring case, and for a duplicated path only its first declaration is
            // compared. Declaration order does not matter.
            var bMap = before.GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var aMap = after.GroupBy(m => m.Path, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Entries come as additions, then removals, then changes, each in declaration order.
            foreach (var m in after.Where(m => !bMap.ContainsKey(m.Path)))
                changes.Add("member added: " + m.Describe() + (string.IsNullOrEmpty(m.Comment) ? "" : "  // " + Short(m.Comment, 120)));
            foreach (var m in before.Where(m => !aMap.ContainsKey(m.Path)))
                changes.Add("member removed: " + m.Describe());
            foreach (var m in after.Where(m => bMap.ContainsKey(m.Path))) {
                var old = bMap[m.Path];
                var diffs = new List<string>();
                if (!Eq(old.Type, m.Type)) diffs.Add("type " + old.Type + " -> " + m.Type);
                if (!Eq(old.StartValue, m.StartValue)) diffs.Add("start value " + (old.StartValue ?? "(default)") + " -> " + (m.StartValue ?? "(default)"));
                // A member moved from VAR_INPUT to VAR_OUTPUT reads as a change, not as a removal
                // plus an addition.
                if (!Eq(old.Section, m.Section)) diffs.Add("section " + old.Section + " -> " + m.Section);
                if (!Eq(old.Attributes, m.Attributes)) diffs.Add("attributes " + (old.Attributes ?? "-") + " -> " + (m.Attributes ?? "-"));
                // Only the fact that the comment changed is reported, not its text.
                if (!Eq(old.Comment, m.Comment)) diffs.Add("comment changed");
                if (diffs.Count > 0) changes.Add("member changed: " + m.Path + ": " + string.Join(", ", diffs));
            }
            return changes;
        }

        /// <summary>
        /// Summarise a logic change per region instead of dumping every statement: which block
        /// changed, and roughly how much (statements added/removed, comment lines changed).
        /// Moved lines read as removed+added, which is what the text diff shows anyway.
        /// </summary>
        public static List<string> BodyChanges(SclUnit a, SclUnit b) {
            var changes = new List<string>();
            var diff = TextDiff.Lines(a.Body, b.Body, true);
            // Returns no entries when every diff line is context.
            if (diff.All(l => l.Op == ' ')) return changes;

            // Each array holds one label per body line, indexed by its 0-based position.
            string[] labelA = Labels(a.Body), labelB = Labels(b.Body);

            // One entry per block in the order the blocks appear, however many runs the edit
            // splits into.
            var blocks = new List<(string label, int added, int removed, int comments)>();
            foreach (var run in ChangedRuns(diff)) {
                string label = null;
                DiffLine add = run.FirstOrDefault(l => l.Op == '+'), del = run.FirstOrDefault(l => l.Op == '-');
                // NewNo and OldNo are 1-based. A run containing any addition is labelled from the
                // new code, so a replaced statement is named as it now reads.
                if (add != null) label = labelB[add.NewNo - 1];      // addition: block in the new code
                else if (del != null) label = labelA[del.OldNo - 1]; // removal: it existed before
                label = label ?? "(top level)";
                int added = run.Count(l => l.Op == '+' && !IsBlankOrComment(l.Text));
                int removed = run.Count(l => l.Op == '-' && !IsBlankOrComment(l.Text));
                // Non-blank comment lines are counted separately, and blank lines are counted
                // nowhere.
                int comments = run.Count(l => l.Op != ' ' && IsBlankOrComment(l.Text) && l.Text.Trim().Length > 0);

                // Runs in the same block merge. For example, two runs in REGION Scaling with +2 -1
                // and +1 -0 give one entry of +3 -1, placed where the block first appeared.
                int ix = blocks.FindIndex(g => g.label == label);
                if (ix >= 0) blocks[ix] = (label, blocks[ix].added + added, blocks[ix].removed + removed, blocks[ix].comments + comments);
                else blocks.Add((label, added, removed, comments));
            }

            foreach (var g in blocks) {
                // Blocks with only comment or blank-line changes report comments; changes to blank
                // lines alone read "0 line(s)".
                if (g.added == 0 && g.removed == 0) changes.Add("comments changed in " + g.label + " (" + g.comments + " line(s))");
                else changes.Add("statements changed in " + g.label + ": +" + g.added + " -" + g.removed + " line(s)"
                                 + (g.comments > 0 ? ", " + g.comments + " comment line(s)" : ""));
            }
            return changes;
        }

        /// <summary>Group consecutive changed lines into one run each; context lines end the run.</summary>
        internal static IEnumerable<List<DiffLine>> ChangedRuns(List<DiffLine> lines) {
            var run = new List<DiffLine>();
            foreach (var l in lines) {
                // A context line ends the current run, so each maximal stretch of '+' and '-'
                // lines becomes one run.
                if (l.Op == ' ') { if (run.Count > 0) { yield return run; run = new List<DiffLine>(); } }
                else run.Add(l);
            }
            if (run.Count > 0) yield return run;
        }

        static bool IsBlankOrComment(string t) {
            t = (t ?? "").Trim();
            // A (* *) comment counts only when it opens and closes on the same line.
            return t.Length == 0 || t.StartsWith("//") || (t.StartsWith("(*") && t.EndsWith("*)"));
        }

        /// <summary>
        /// A label for every body line, so a change can be reported against the block it sits
        /// in ("changes in REGION signal scaling") rather than "somewhere around line 847".
        /// REGION blocks name themselves; otherwise a statement is labelled by the top-level
        /// statement that opens the block it belongs to.
        /// </summary>
        internal static string[] Labels(List<string> body) {
            var labels = new string[body.Count];
            var regions = new Stack<string>();
            int control = 0;
            string statement = null;

            for (int i = 0; i < body.Count; i++) {
                string t = StripComment(body[i]).Trim();

                var rs = RegionStart.Match(t);
                // Nested regions are joined outermost first. For example, region B inside region A
                // labels its lines "REGION A / B".
                if (rs.Success) { regions.Push(rs.Groups[1].Value.Trim().Length > 0 ? rs.Groups[1].Value.Trim() : "(unnamed)");
                    labels[i] = "REGION " + string.Join(" / ", regions.Reverse()); }
                else if (RegionEnd.IsMatch(t)) { labels[i] = regions.Count > 0 ? "REGION " + string.Join(" / ", regions.Reverse()) : null;
                    if (regions.Count > 0) regions.Pop(); }
                else if (regions.Count > 0) labels[i] = "REGION " + string.Join(" / ", regions.Reverse());   // lines under their open region
                else if (t.Length == 0) labels[i] = control > 0 ? statement : null;                          // blank line: keep inside blocks, split gaps
                else {
                    if (control == 0) statement = "'" + Short(t, 70) + "' (line " + (i + 1) + " of body)";
                    labels[i] = statement;
                    // An opener closed on the same line, such as a one-line IF ... END_IF;, does
                    // not raise the depth, and a closer never drops it below zero.
                    if (Opener.IsMatch(t) && !Regex.IsMatch(t, @"\bEND_(IF|CASE|FOR|WHILE|REPEAT)\s*;?\s*$", RegexOptions.IgnoreCase)) control++;
                    else if (Closer.IsMatch(t)) control = Math.Max(0, control - 1);
                }
            }

            // Back-fill leading blanks/comments, gap-fill anything still unlabelled.
            for (int i = labels.Length - 1; i >= 0; i--) if (labels[i] == null) labels[i] = i + 1 < labels.Length ? labels[i + 1] : null;
            // After the backward pass only trailing unlabelled lines remain. Each takes the
            // previous line's label, and a body with no labels at all becomes (top level).
            for (int i = 0; i < labels.Length; i++) if (labels[i] == null) labels[i] = i > 0 ? labels[i - 1] : "(top level)";
            return labels;
        }

        /// <summary>Remove a trailing SCL comment so ';' endings and keywords are found in code only.</summary>
        static string StripComment(string s) {
            // Only // comments are cut; (* *) text stays in the line.
            int c = s.IndexOf("//", StringComparison.Ordinal);
            return c < 0 ? s : s.Substring(0, c);
        }

        internal static string Short(string s, int max) {
            // Whitespace runs collapse to single spaces. Longer text keeps max - 3 characters plus
            // "...", so max 80 keeps 77.
            s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
            return s.Length > max ? s.Substring(0, max - 3) + "..." : s;
        }
    }
}
