/*
 * Turns indentation-based YAML text into Newtonsoft JSON tokens. Parse drops blank and comment
 * lines and records each line's count of leading spaces. ParseNode then walks those lines with one
 * shared cursor passed by ref, building a JArray when the current line is a dash item and a
 * JObject otherwise, and recursing for nested values. KeyOf, Unquote and Scalar split keys and
 * convert values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // Minimal indentation-YAML reader: "key: value" pairs, "- " list items,
    // quoted or plain scalars, "|" and ">" blocks. No anchors, flow style or
    // multi-document files.
    internal static class SimpleYaml
    {
        private sealed class Line { public int Indent; public string Text; }

        public static JObject Parse(string text)
        {
            var lines = new List<Line>();
            foreach (string raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                // Only spaces count as indentation, and only whole lines starting with "#" are
                // dropped, so text after a value, as in "a: b # c", stays part of the value.
                string full = raw.TrimEnd();
                string trimmed = full.TrimStart(' ');
                if (trimmed.Length == 0 || trimmed.StartsWith("#")) continue;
                lines.Add(new Line { Indent = full.Length - trimmed.Length, Text = trimmed });
            }
            int pos = 0;
            // A root that is a list or a scalar yields an empty object.
            return ParseNode(lines, ref pos, 0) as JObject ?? new JObject();
        }

        private static JToken ParseNode(List<Line> lines, ref int pos, int indent)
        {
            if (pos >= lines.Count) return JValue.CreateNull();
            if (lines[pos].Text.StartsWith("- ") || lines[pos].Text == "-")
            {
                var arr = new JArray();
                int itemIndent = lines[pos].Indent;
                while (pos < lines.Count && lines[pos].Indent == itemIndent &&
                       (lines[pos].Text.StartsWith("- ") || lines[pos].Text == "-"))
                {
                    // For a bare "-" the item is empty, and its value is parsed from the following
                    // lines.
                    string item = lines[pos].Text.Length > 1
                        ? lines[pos].Text.Substring(2).TrimStart() : "";
                    if (item.Length == 0)
                    { pos++; arr.Add(ParseNode(lines, ref pos, itemIndent + 1)); }
                    else if (KeyOf(item) != null)
                    {
                        // "- key: value" opens a map; continuation keys are
                        // indented by the two columns of "- "
                        lines[pos] = new Line { Indent = itemIndent + 2, Text = item };
                        arr.Add(ParseNode(lines, ref pos, itemIndent + 2));
                    }
                    else
                    { arr.Add(Scalar(item)); pos++; }
                }
                return arr;
            }
            var obj = new JObject();
            int mapIndent = lines[pos].Indent;
            // The map ends at the first line with another indent: deeper lines were already
            // consumed by recursive calls, and a shallower line belongs to a caller.
            while (pos < lines.Count && lines[pos].Indent == mapIndent)
            {
                Line l = lines[pos];
                string key = KeyOf(l.Text);
                if (key == null) { pos++; continue; }
                // Searching from key.Length finds the colon after a quoted key, even if the key
                // itself contains colons.
                string rest = l.Text.Substring(l.Text.IndexOf(':', key.Length) + 1).Trim();
                pos++;
                // Both "|" and ">" collect every following deeper line, each without its leading
                // spaces, joined by newlines.
                if (rest.StartsWith("|") || rest.StartsWith(">"))
                {
                    var sb = new StringBuilder();
                    while (pos < lines.Count && lines[pos].Indent > mapIndent)
                    { sb.Append(lines[pos].Text).Append('\n'); pos++; }
                    obj[Unquote(key)] = sb.ToString();
                }
                else if (rest.Length > 0)
                    obj[Unquote(key)] = Scalar(rest);
                else if (pos < lines.Count && (lines[pos].Indent > mapIndent
                         || (lines[pos].Indent == mapIndent && lines[pos].Text.StartsWith("- "))))
                    obj[Unquote(key)] = ParseNode(lines, ref pos, lines[pos].Indent);
                else
                    obj[Unquote(key)] = JValue.CreateNull();
            }
            return obj;
        }

        // "key:" splits at the first colon followed by whitespace or end;
        // quoted keys may contain colons.
        private static string KeyOf(string text)
        {
            if (text.StartsWith("'") || text.StartsWith("\""))
            {
                char q = text[0];
                int end = text.IndexOf(q, 1);
                // Inside single quotes a doubled quote is an escape, so the search continues past
                // it.
                while (end > 0 && q == '\'' && end + 1 < text.Length && text[end + 1] == '\'')
                    end = text.IndexOf(q, end + 2);
                return end > 0 && end + 1 < text.Length && text[end + 1] == ':'
                    ? text.Substring(0, end + 1) : null;
            }
            int colon = text.IndexOf(": ", StringComparison.Ordinal);
            if (colon < 0 && text.EndsWith(":")) colon = text.Length - 1;
            return colon > 0 ? text.Substring(0, colon) : null;
        }

        private static string Unquote(string s)
        {
            if (s.Length >= 2 && s[0] == '\'' && s[s.Length - 1] == '\'')
                return s.Substring(1, s.Length - 2).Replace("''", "'");
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"')
            {
                // Double-quoted text is decoded with JSON string escapes; if that fails, the
                // quotes are just stripped.
                try { return JsonConvert.DeserializeObject<string>(s); }
                catch { return s.Substring(1, s.Length - 2); }
            }
            return s;
        }

        private static JToken Scalar(string s)
        {
            if (s.StartsWith("'") || s.StartsWith("\"")) return Unquote(s);
            long n;
            // Only quoted values and whole integers are converted; true, false, null and decimals
            // stay strings as written.
            return long.TryParse(s, out n) ? (JToken)n : s;
        }
    }

}
