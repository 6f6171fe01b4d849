/*
 * Compares the before and after text of one object and classifies the result as missing, added,
 * removed, unchanged or changed. Compare detects the format from whichever side exists and
 * normalizes XML and JSON before asking TextDiff for the line diff. Changed objects also get a
 * format-specific summary from SclDiff, XmlDiff or JsonDiff, while added objects get a listing of
 * their contents. Exceptions from summarizing become a note instead of failing the comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneLio.Governance.Diff
{
    // Result of comparing one object (method, form file, settings) across a change set.
    internal sealed class ObjectDiff
    {
        public string Title;
        public string Status;         // added | removed | unchanged | changed | missing
        public string Format;         // source | xml | json | text
        /// <summary>
        /// Added and Removed are counted from Lines on every read, so they follow any later change
        /// to the list.
        /// </summary>
        public int Added { get { return Lines.Count(l => l.Op == '+'); } }
        public int Removed { get { return Lines.Count(l => l.Op == '-'); } }
        public List<string> Summary = new List<string>(); // semantic ops; empty falls back to +/-
        public string Note;           // e.g. semantic summary failure
        public List<DiffLine> Lines = new List<DiffLine>();
    }

    // Compares revised text objects. The textual form is the truth for method source,
    // XML and JSON files, so the line diff is always available;
    // the format-aware summary is best effort and omitted on any surprise (diff must not fail).
    internal static class DiffEngine
    {
        /// <summary>
        /// The status is decided after the line diff is built: a null before means added, a null
        /// after means removed, and all-context lines mean unchanged. The format comes from before
        /// when present, otherwise from after, so both sides are treated as the same format.
        /// </summary>
        public static ObjectDiff Compare(string title, string before, string after)
        {
            var d = new ObjectDiff { Title = title };
            if (before == null && after == null) { d.Status = "missing"; return d; }
            var format = DetectFormat(before ?? after);
            d.Format = format;
            string a = before, b = after;
            if (format == "xml")
            {
                // XML is compared in normalized form. When normalization yields an empty string,
                // the raw text is compared instead.
                if (before != null) { var n = XmlDiff.Normalized(XmlDiff.TryParse(before)); a = n.Length > 0 ? n : before; }
                if (after != null) { var n = XmlDiff.Normalized(XmlDiff.TryParse(after)); b = n.Length > 0 ? n : after; }
            }
            else if (format == "json")
            {
                // JSON is re-serialized with indentation so that whitespace and line-break
                // differences do not show up as changed lines. Text that does not parse is
                // compared as is.
                a = before != null ? JsonDiff.TryParse(before)?.ToString(Newtonsoft.Json.Formatting.Indented) ?? before : null;
                b = after != null ? JsonDiff.TryParse(after)?.ToString(Newtonsoft.Json.Formatting.Indented) ?? after : null;
            }
            // A missing side is diffed as an empty string, so added and removed objects still get
            // their full set of lines.
            d.Lines = TextDiff.Lines(a ?? "", b ?? "", true);

            if (before == null) { d.Status = "added"; d.Summary.Add("created"); d.Summary.AddRange(Contents(format, after)); return d; }
            if (after == null) { d.Status = "removed"; d.Summary.Add("deleted"); return d; }
            // An object counts as unchanged only when every line is a context line.
            if (d.Lines.All(l => l.Op == ' ')) { d.Status = "unchanged"; return d; }
            d.Status = "changed";
            // The summary is built only for changed objects. A failure keeps the line diff and
            // records the exception message in Note. The text format has no case here, so it
            // always ends at the fallback below.
            try
            {
                switch (format)
                {
                    case "source":
                        d.Summary.AddRange(SclDiff.Summarize(before, after));
                        break;
                    case "xml":
                    {
                        var x1 = XmlDiff.TryParse(before); var x2 = XmlDiff.TryParse(after);
                        if (XmlDiff.IsBlockXml(x1) || XmlDiff.IsBlockXml(x2))
                            d.Summary.AddRange(XmlDiff.SummarizeBlock(x1, x2));
                        else
                        {
                            d.Summary.AddRange(SclDiff.MemberChanges(XmlDiff.InterfaceMembers(x1), XmlDiff.InterfaceMembers(x2)));
                            d.Summary.AddRange(XmlDiff.SummarizeItems(x1, x2));
                        }
                        break;
                    }
                    case "json":
                        d.Summary.AddRange(JsonDiff.Summarize(JsonDiff.TryParse(before), JsonDiff.TryParse(after), 400));
                        break;
                }
            }
            catch (Exception ex)
            {
                d.Note = "semantic summary failed: " + ex.Message;
            }
            // Plain text, or a summarizer that found nothing, falls back to line counts, for
            // example "changed: +3 -1 line(s)".
            if (d.Summary.Count == 0) d.Summary.Add("changed: +" + d.Added + " -" + d.Removed + " line(s)");
            return d;
        }

        /// <summary>
        /// Decides by the first non-blank character after any byte-order mark. A '&lt;' means XML.
        /// A '{' or '[' means JSON only if the text parses, and text otherwise. Anything else goes
        /// to SclDiff.LooksLikeSource, which receives the untrimmed text.
        /// </summary>
        public static string DetectFormat(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return "text";
            var t = text.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (t.StartsWith("<")) return "xml";
            if (t.StartsWith("{") || t.StartsWith("[")) return JsonDiff.TryParse(t) != null ? "json" : "text";
            return SclDiff.LooksLikeSource(text) ? "source" : "text";
        }

        /// <summary>
        /// Lists what a newly added object contains. For source, it gives up to 12 members as path
        /// and type, plus the body line count. For XML, it gives network and interface counts for a
        /// block, or up to 12 item names otherwise. JSON and text yield nothing, and any exception
        /// leaves the list as filled so far.
        /// </summary>
        private static List<string> Contents(string format, string text)
        {
            var list = new List<string>();
            try
            {
                if (format == "source")
                {
                    var u = SclDiff.Parse(text);
                    if (u.Members.Count > 0) list.Add(u.Members.Count + " member(s): " + string.Join(", ", u.Members.Take(12).Select(m => m.Path + " : " + m.Type)) + (u.Members.Count > 12 ? ", ..." : ""));
                    if (u.Body.Count > 0) list.Add(u.Body.Count + " body line(s)");
                }
                else if (format == "xml")
                {
                    var doc = XmlDiff.TryParse(text);
                    if (XmlDiff.IsBlockXml(doc))
                        list.Add(XmlDiff.Networks(doc).Count + " network(s), " + XmlDiff.InterfaceMembers(doc).Count + " interface member(s)");
                    else
                    {
                        var its = XmlDiff.Items(doc);
                        if (its.Count > 0) list.Add(its.Count + " item(s): " + string.Join(", ", its.Take(12).Select(i => i.Name)) + (its.Count > 12 ? ", ..." : ""));
                    }
                }
            }
            catch { }
            return list;
        }
    }
}
