/*
 * Turns a stored change set into a plain-text summary capped in size and a standalone HTML page
 * saved next to the snapshots. Both renderers call Diffs, which reads each object's before,
 * preview and after snapshots through ChangeSetManager.ReadRel and compares them with
 * DiffEngine.Compare, so the comparison logic lives in one place. CompactText and Html present the
 * same sections in the same order: header, approval, calls, notes, rollback, then one block per
 * object. WriteHtml is the only method that touches the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance.Diff;

namespace ObneLio.Governance.ChangeSets
{
    // A readable rendering of a change set: per-object diffs with a compact
    // inline diff in the text (for MCP responses) and a self-contained HTML file.
    // The HTML is generated from the snapshots on demand, so it always reflects
    // exactly the stored data.
    internal static class ReportBuilder
    {
        /// <summary>
        /// Builds one diff per change object, in the change set's object order. The before side is
        /// null when the object did not exist beforehand. The after side is chosen in priority
        /// order: the preview snapshot, then the before text when ExistsAfter is unset, then the
        /// after snapshot, or null if the object no longer exists. A null on one side makes
        /// DiffEngine report the object as added or removed, and a null on both sides as missing.
        /// </summary>
        public static List<(ChangeObject Obj, ObjectDiff Diff)> Diffs(ChangeSet cs)
        {
            var result = new List<(ChangeObject Obj, ObjectDiff Diff)>();
            foreach (var o in cs.Objects)
            {
                var before = o.ExistedBefore ? ChangeSetManager.ReadRel(cs, o.Before) : null;
                // A preview wins; without a recorded after-state the current state equals the before snapshot.
                string after;
                if (o.Preview != null) after = ChangeSetManager.ReadRel(cs, o.Preview);
                else if (!o.ExistsAfter.HasValue) after = before;
                else after = o.ExistsAfter.Value ? ChangeSetManager.ReadRel(cs, o.After) : null;
                var diff = DiffEngine.Compare(o.Title, before, after);
                if (o.Preview != null)
                {
                    // Notes are appended rather than replaced, so a note DiffEngine already set,
                    // such as a failed semantic summary, stays first.
                    diff.Note = Join(diff.Note, "preview: intended state from the call's arguments (not executed yet)");
                }
                else if (!o.ExistsAfter.HasValue && cs.Status == "pending_approval")
                {
                    // An unset after-state gets this hint only while the set awaits approval. In
                    // any other status the object silently shows its before text on both sides.
                    diff.Note = Join(diff.Note, "current state; the change is only described by the call's arguments");
                }
                // The object's own note comes last, after any preview or pending hint.
                if (!string.IsNullOrEmpty(o.Note)) diff.Note = Join(diff.Note, o.Note);
                result.Add((o, diff));
            }
            return result;
        }

        /// <summary>
        /// Joins two notes with "; " and leaves out the separator when the first is null or empty.
        /// For example, Join(null, "x") gives "x" and Join("a", "b") gives "a; b".
        /// </summary>
        private static string Join(string a, string b) => string.IsNullOrEmpty(a) ? b : a + "; " + b;

        /// <summary>
        /// Renders the change set as plain text. Size is limited in two stages. Before each object
        /// block, the method checks whether maxChars is already exceeded and, if so, stops with a
        /// pointer to the HTML report. At the end, the text is cut to maxChars only if it overshot
        /// by more than 2000 characters. With maxChars 20000, a 21500-character text is returned
        /// whole, while a 22500-character text is cut to its first 20000 characters plus a
        /// truncation line.
        /// </summary>
        public static string CompactText(ChangeSet cs, int maxChars = 20000, int maxDiffLinesPerObject = 60)
        {
            var sb = new StringBuilder();
            sb.Append("change set ").Append(cs.Id).Append(" [").Append(cs.Status).Append("]");
            if (!string.IsNullOrEmpty(cs.Project)) sb.Append(" project ").Append(cs.Project);
            sb.Append('\n');
            // Times are converted to local time. The close time shows only hours, minutes and
            // seconds, with no date.
            sb.Append("created ").Append(cs.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"));
            if (cs.Closed.HasValue) sb.Append(", closed ").Append(cs.Closed.Value.ToLocalTime().ToString("HH:mm:ss")).Append(" (").Append(cs.CloseReason).Append(')');
            sb.Append(", client ").Append(cs.Client ?? "?").Append('\n');
            if (cs.Approval != null)
            {
                var a = cs.Approval;
                // A null Decision means the approval is still open, and only then is the expiry
                // time printed.
                sb.Append("approval: ").Append(a.Tool).Append(" (").Append(a.Kind).Append(") ").Append(a.Decision ?? "waiting for the user");
                if (a.Decision == null) sb.Append(", expires ").Append(a.Expires.ToLocalTime().ToString("HH:mm:ss"));
                if (a.DecidedBy != null) sb.Append(", by ").Append(a.DecidedBy);
                if (a.Result != null) sb.Append(", execution ").Append(a.Result).Append(a.Message != null ? ": " + a.Message : "");
                sb.Append('\n');
            }
            sb.Append("calls:\n");
            foreach (var c in cs.Calls)
            {
                // Calls without a Result are shown as running, and the audit sequence number is
                // added only when present.
                sb.Append("  ").Append(c.Index).Append(". ").Append(c.Ts.ToLocalTime().ToString("HH:mm:ss")).Append(' ')
                  .Append(c.Tool).Append(" (").Append(c.Kind).Append(") ").Append(c.Result ?? "running")
                  .Append(c.AuditSeq.HasValue ? " audit#" + c.AuditSeq.ToString() : "").Append('\n');
            }
            foreach (var n in cs.Notes) sb.Append("note: ").Append(n).Append('\n');
            if (cs.Rollback != null)
            {
                sb.Append("rolled back ").Append(cs.Rollback.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")).Append(cs.Rollback.Ok ? " (ok)" : " (with problems)").Append('\n');
            }
            foreach (var (o, d) in Diffs(cs))
            {
                // The check runs before an object is written, so the last block may push the text
                // past maxChars. The final cut below handles overshoots beyond 2000 characters.
                if (sb.Length > maxChars) { sb.Append("... (truncated; full diff in the HTML report)\n"); break; }
                sb.Append('\n').Append("== ").Append(o.Title).Append(" [").Append(d.Status).Append(']');
                if (!o.Restorable) sb.Append(" (not restorable)");
                sb.Append('\n');
                if (!string.IsNullOrEmpty(d.Note)) sb.Append("   (").Append(d.Note).Append(")\n");
                // At most 40 summary lines are printed per object, followed by a count of the
                // rest. For example, 45 lines show 40 and then "... 5 more".
                foreach (var s in d.Summary.Take(40)) sb.Append(" - ").Append(s).Append('\n');
                if (d.Summary.Count > 40) sb.Append(" - ... ").Append(d.Summary.Count - 40).Append(" more\n");
                // Only changed objects get an inline diff from TextDiff.Unified, limited by
                // maxDiffLinesPerObject. Added and removed objects show only their summary lines.
                if (d.Status == "changed") sb.Append(TextDiff.Unified(d.Lines, 2, maxDiffLinesPerObject));
            }
            var text = sb.ToString();
            return text.Length <= maxChars + 2000 ? text : text.Substring(0, maxChars) + "\n... (truncated)\n";
        }

        /// <summary>
        /// Writes the page as report.html inside the change set's directory, replacing any earlier
        /// file, and returns that path. The file is UTF-8 without a byte-order mark, which matches
        /// the charset the page declares.
        /// </summary>
        public static string WriteHtml(ChangeSet cs)
        {
            var path = Path.Combine(cs.Dir, "report.html");
            File.WriteAllText(path, Html(cs), new UTF8Encoding(false));
            return path;
        }

        /// <summary>
        /// HTML-encodes text for element content and attribute values and turns null into an empty
        /// string, so optional fields can be passed directly.
        /// </summary>
        private static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// Builds the whole page as one string with inline CSS, including a dark color scheme, so
        /// the file needs no other assets. Text from the change set passes through H before
        /// insertion. Only fixed markup, numbers, the fixed badge class and the diff op character
        /// are appended raw.
        /// </summary>
        public static string Html(ChangeSet cs)
        {
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">");
            sb.Append("<title>ObneLio change set ").Append(H(cs.Id)).Append("</title><style>");
            sb.Append(@":root{--bg:#fff;--fg:#1d2330;--muted:#5d6675;--line:#d9dee7;--add:#e6f6ea;--addfg:#126b2f;--del:#fdeaea;--delfg:#a32020;--hunk:#eef2fa;--card:#f7f8fb}
@media (prefers-color-scheme: dark){:root{--bg:#16181d;--fg:#e4e7ee;--muted:#9aa3b2;--line:#2c313b;--add:#173322;--addfg:#8fe0a8;--del:#3a1b1d;--delfg:#f3a3a3;--hunk:#1f2633;--card:#1c1f26}}
body{margin:0;padding:24px 16px;background:var(--bg);color:var(--fg);font:14px/1.45 Segoe UI,system-ui,sans-serif}
main{max-width:1100px;margin:0 auto}h1{font-size:20px;margin:0 0 4px}h2{font-size:16px;margin:28px 0 8px}
.muted{color:var(--muted)}.badge{display:inline-block;padding:1px 8px;border-radius:10px;border:1px solid var(--line);font-size:12px;margin-left:6px}
.added{color:var(--addfg)}.removed{color:var(--delfg)}table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid var(--line);padding:4px 6px;text-align:left;vertical-align:top}
.card{background:var(--card);border:1px solid var(--line);border-radius:8px;padding:12px 14px;margin:12px 0}
ul{margin:6px 0 6px 18px;padding:0}pre{margin:8px 0 0;overflow-x:auto;font:12px/1.4 Consolas,monospace;border:1px solid var(--line);border-radius:6px}
pre span{display:block;padding:0 8px;white-space:pre}.a{background:var(--add);color:var(--addfg)}.d{background:var(--del);color:var(--delfg)}.h{background:var(--hunk);color:var(--muted)}
.note{color:var(--muted);font-style:italic}details summary{cursor:pointer;color:var(--muted);margin-top:6px}code{font-family:Consolas,monospace}
</style></head><body><main>");
            sb.Append("<h1>Change set <code>").Append(H(cs.Id)).Append("</code><span class=\"badge\">").Append(H(cs.Status)).Append("</span></h1>");
            sb.Append("<div class=\"muted\">Project ").Append(H(cs.Project ?? "-")).Append(" &middot; client ").Append(H(cs.Client ?? "-")).Append(" &middot; created ")
              .Append(H(cs.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")));
            if (cs.Closed.HasValue) sb.Append(" &middot; closed ").Append(H(cs.Closed.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(" (").Append(H(cs.CloseReason)).Append(')');
            sb.Append("</div>");
            if (cs.Approval != null)
            {
                var a = cs.Approval;
                sb.Append("<div class=\"card\"><b>Approval request</b>: <code>").Append(H(a.Tool)).Append("</code> (").Append(H(a.Kind)).Append(") &mdash; ").Append(H(a.Decision ?? "waiting for the user"))
                  .Append(a.DecidedBy != null ? " by " + H(a.DecidedBy) : "")
                  .Append(a.Result != null ? "; execution: " + H(a.Result) + (a.Message != null ? " &mdash; " + H(a.Message) : "") : "")
                  .Append("<pre><span>")
                  .Append(H((a.Args ?? new JObject()).ToString(Formatting.Indented)).Replace("\n", "</span><span>"))
                  .Append("</span></pre></div>");
            }
            sb.Append("<h2>Calls</h2><table><tr><th>#</th><th>Time</th><th>Tool</th><th>Kind</th><th>Result</th><th>Audit</th></tr>");
            foreach (var c in cs.Calls)
            {
                sb.Append("<tr><td>").Append(c.Index).Append("</td><td>").Append(H(c.Ts.ToLocalTime().ToString("HH:mm:ss"))).Append("</td><td><code>").Append(H(c.Tool))
                  .Append("</code></td><td>").Append(H(c.Kind)).Append("</td><td>").Append(H(c.Result ?? "running")).Append(c.Message != null && c.Result != "ok" ? "<div class=\"note\">" + H(c.Message) + "</div>" : "")
                  .Append("</td><td>").Append(c.AuditSeq.HasValue ? "#" + c.AuditSeq.ToString() : "").Append("</td></tr>");
            }
            sb.Append("</table>");
            if (cs.Notes.Count > 0)
            {
                sb.Append("<h2>Notes</h2><ul>");
                foreach (var n in cs.Notes) sb.Append("<li>").Append(H(n)).Append("</li>");
                sb.Append("</ul>");
            }
            if (cs.Rollback != null)
            {
                sb.Append("<h2>Rollback</h2><p>").Append(H(cs.Rollback.At.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"))).Append(cs.Rollback.Ok ? " &mdash; ok" : " &mdash; with problems").Append("</p><ul>");
                // Each rollback entry is a JSON object whose property values are joined with " / "
                // in property order. Trim('"') removes the quotes that JSON serialization puts
                // around string values.
                foreach (JObject o in cs.Rollback.Objects) sb.Append("<li>").Append(H(string.Join(" / ", o.Properties().Select(p => p.Value.ToString(Formatting.None).Trim('"'))))).Append("</li>");
                sb.Append("</ul>");
            }
            sb.Append("<h2>Objects</h2>");
            var diffs = Diffs(cs);
            if (diffs.Count == 0) sb.Append("<p class=\"muted\">No objects were snapshotted.</p>");
            foreach (var (o, d) in diffs)
            {
                // Only the added and removed statuses get a colored badge class; every other
                // status uses the plain badge.
                var cls = d.Status == "added" ? "added" : d.Status == "removed" ? "removed" : "";
                sb.Append("<div class=\"card\"><b>").Append(H(o.Title)).Append("</b><span class=\"badge ").Append(cls).Append("\">").Append(H(d.Status)).Append("</span>");
                if (!o.Restorable) sb.Append("<span class=\"badge\">not restorable</span>");
                if (o.Folder != null) sb.Append(" <span class=\"muted\">folder ").Append(H(o.Folder)).Append("</span>");
                if (!string.IsNullOrEmpty(d.Note)) sb.Append("<div class=\"note\">").Append(H(d.Note)).Append("</div>");
                if (d.Summary.Count > 0)
                {
                    sb.Append("<ul>");
                    foreach (var s in d.Summary) sb.Append("<li>").Append(H(s)).Append("</li>");
                    sb.Append("</ul>");
                }
                // Unchanged and missing objects get no diff block. Changed objects are split into
                // hunks by TextDiff.Hunks and start expanded. Added and removed objects are put
                // into one header-less hunk holding all their lines and start collapsed.
                if (d.Status == "changed" || d.Status == "added" || d.Status == "removed")
                {
                    sb.Append("<details").Append(d.Status == "changed" ? " open" : "").Append("><summary>diff (+").Append(d.Added).Append(" -").Append(d.Removed).Append(")</summary><pre>");
                    var hunks = d.Status == "changed" ? TextDiff.Hunks(d.Lines, 3) : new List<DiffHunk> { new DiffHunk { Lines = d.Lines } };
                    int shown = 0;
                    foreach (var hu in hunks)
                    {
                        if (d.Status == "changed") sb.Append("<span class=\"h\">").Append(H(hu.Header)).Append("</span>");
                        foreach (var l in hu.Lines)
                        {
                            // The counter runs across all hunks of one object and caps the printed
                            // lines at 4000. The break leaves only the current hunk.
                            if (++shown > 4000) { sb.Append("<span class=\"h\">... truncated</span>"); break; }
                            // Each line starts with its op character and is colored with class a
                            // for additions or d for removals.
                            sb.Append("<span").Append(l.Op == '+' ? " class=\"a\"" : l.Op == '-' ? " class=\"d\"" : "").Append('>')
                              .Append(l.Op).Append(H(l.Text)).Append("</span>");
                        }
                    }
                    sb.Append("</pre></details>");
                }
                sb.Append("</div>");
            }
            // The footer shows the local generation time and the snapshot directory, so the page
            // can be traced back to its source data.
            sb.Append("<p class=\"muted\">Generated by ObneLio ").Append(H(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"))).Append(". Snapshots: <code>").Append(H(cs.Dir)).Append("</code></p>");
            sb.Append("</main></body></html>");
            return sb.ToString();
        }
    }
}
