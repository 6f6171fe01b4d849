// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Siemens.Engineering
{
    /// <summary>One block or PLC data type of an SCL source.</summary>
    internal sealed class SclUnit
    {
        public string Kind;            // OB, FB, FC, GlobalDB, InstanceDB, ArrayDB, Type
        public string Name, Text, InstanceOf, Author, Title, Comment;
        public bool Optimized = true;
    }

    /// <summary>Splits SCL sources into their units and checks what a plain reading can check.</summary>
    internal static class Scl
    {
        private static readonly Regex Header = new Regex(
            @"^[ \t]*(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)[ \t]+(?:""([^""]+)""|([A-Za-z_]\w*))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private static readonly Dictionary<string, string> Pairs = new Dictionary<string, string>
        {
            ["IF"] = "END_IF", ["CASE"] = "END_CASE", ["FOR"] = "END_FOR", ["WHILE"] = "END_WHILE",
            ["REPEAT"] = "END_REPEAT", ["REGION"] = "END_REGION", ["STRUCT"] = "END_STRUCT", ["VAR"] = "END_VAR",
        };

        /// <summary>The units of a source, in order; throws when a unit has no end or none is found.</summary>
        public static List<SclUnit> Units(string text, string sourceName)
        {
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            var units = new List<SclUnit>();
            for (int i = 0; i < lines.Length; i++)
            {
                var m = Header.Match(lines[i]);
                if (!m.Success) continue;
                string keyword = m.Groups[1].Value.ToUpperInvariant();
                string name = ProjectFiles.CheckName(m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
                var end = new Regex(@"^\s*END_" + keyword + @"\b", RegexOptions.IgnoreCase);
                int j = i + 1;
                while (j < lines.Length && !end.IsMatch(lines[j]))
                {
                    if (Header.IsMatch(lines[j])) break;
                    j++;
                }
                if (j >= lines.Length || !end.IsMatch(lines[j]))
                    throw new EngineeringTargetInvocationException(sourceName + ": '" + name + "' (line " + (i + 1) + ") has no END_" + keyword + ". No block was generated.");
                units.Add(Unit(keyword, name, string.Join("\n", lines, i, j - i + 1) + "\n"));
                i = j;
            }
            if (units.Count == 0)
                throw new EngineeringTargetInvocationException(sourceName + " holds no block or PLC data type (FUNCTION_BLOCK, FUNCTION, ORGANIZATION_BLOCK, DATA_BLOCK or TYPE).");
            return units;
        }

        private static SclUnit Unit(string keyword, string name, string text)
        {
            var u = new SclUnit { Name = name, Text = text };
            u.Kind = keyword == "FUNCTION_BLOCK" ? "FB" : keyword == "FUNCTION" ? "FC" : keyword == "ORGANIZATION_BLOCK" ? "OB" : keyword == "TYPE" ? "Type" : "GlobalDB";
            u.Optimized = !Regex.IsMatch(text, @"S7_Optimized_Access\s*:=\s*'FALSE'", RegexOptions.IgnoreCase);
            var author = Regex.Match(text, @"^\s*AUTHOR\s*:\s*'?([^'\n]*?)'?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (author.Success) u.Author = author.Groups[1].Value;
            // TITLE = ... and the // lines before the declarations are the block title and comment.
            var head = text.Split('\n').Skip(1).TakeWhile(l => !Regex.IsMatch(l, @"^\s*(VAR\w*|STRUCT|BEGIN)\b", RegexOptions.IgnoreCase)).ToList();
            u.Title = head.Select(l => Regex.Match(l, @"^\s*TITLE\s*=\s*(.*?)\s*$", RegexOptions.IgnoreCase)).Where(m => m.Success).Select(m => m.Groups[1].Value).FirstOrDefault();
            var comment = head.Select(l => Regex.Match(l, @"^\s*//(.*)$")).Where(m => m.Success).Select(m => m.Groups[1].Value.Trim()).ToList();
            if (comment.Count > 0) u.Comment = string.Join("\n", comment);
            if (u.Kind != "GlobalDB") return u;
            foreach (var line in text.Split('\n').Skip(1))
            {
                if (Regex.IsMatch(line, @"^\s*(VAR|STRUCT|BEGIN|END_DATA_BLOCK)\b", RegexOptions.IgnoreCase)) break;
                var instance = Regex.Match(line, @"^\s*""([^""]+)""\s*;?\s*$");
                if (instance.Success) { u.Kind = "InstanceDB"; u.InstanceOf = instance.Groups[1].Value; }
                else if (Regex.IsMatch(line, @"^\s*ARRAY\s*\[", RegexOptions.IgnoreCase)) u.Kind = "ArrayDB";
            }
            return u;
        }

        private struct Token { public string Text; public int Line; public bool Quoted, Keyword; }

        /// <summary>Words, quoted names and symbols of SCL text; comments and strings are left out.</summary>
        private static List<Token> Tokens(string s)
        {
            var list = new List<Token>();
            int line = 1;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\n') { line++; continue; }
                if (char.IsWhiteSpace(c)) continue;
                string close = c == '/' && i + 1 < s.Length && s[i + 1] == '/' ? "\n"
                             : c == '(' && i + 1 < s.Length && s[i + 1] == '*' ? "*)"
                             : c == '/' && i + 1 < s.Length && s[i + 1] == '*' ? "*/"
                             : c == '\'' ? "'" : c == '"' ? "\"" : null;
                if (close != null)
                {
                    int end = s.IndexOf(close, i + (close.Length == 2 ? 2 : 1), StringComparison.Ordinal);
                    if (end < 0) end = s.Length;
                    if (c == '"') list.Add(new Token { Text = s.Substring(i + 1, end - i - 1), Line = line, Quoted = true });
                    for (int k = i; k < end && k < s.Length; k++) if (s[k] == '\n') line++;
                    i = close == "\n" ? end - 1 : end + close.Length - 1;
                    continue;
                }
                if (char.IsLetter(c) || c == '_')
                {
                    int start = i;
                    while (i + 1 < s.Length && (char.IsLetterOrDigit(s[i + 1]) || s[i + 1] == '_')) i++;
                    char before = start > 0 ? s[start - 1] : ' ';
                    list.Add(new Token { Text = s.Substring(start, i - start + 1).ToUpperInvariant(), Line = line, Keyword = before != '#' && before != '.' });
                    // TITLE = runs to the end of the line, like a comment
                    if (list[list.Count - 1].Text == "TITLE" && Regex.IsMatch(s.Substring(i + 1), @"^[ \t]*="))
                        i = (s.IndexOf('\n', i) < 0 ? s.Length : s.IndexOf('\n', i)) - 1;
                    continue;
                }
                list.Add(new Token { Text = c.ToString(), Line = line });
            }
            return list;
        }

        /// <summary>The quoted names a unit's text uses after its own: blocks, data types, tags and constants (no members after '.' or '#').</summary>
        internal static IEnumerable<string> Names(string text)
        {
            var tokens = Tokens(text);
            return tokens.Skip(2).Where((t, k) => t.Quoted && tokens[k + 1].Text != "." && tokens[k + 1].Text != "#").Select(t => t.Text);
        }

        /// <summary>
        /// Errors and warnings of one unit: unbalanced keywords, a missing BEGIN, names that are
        /// no block, data type, tag or constant, an empty code section.
        /// </summary>
        public static void Check(SclUnit u, Func<string, bool> known, List<string> errors, List<string> warnings)
        {
            // Only three things are checked: keyword pairs, quoted names that are not known, and a
            // missing BEGIN in an OB, FB or FC. The TIA Portal compiler also checks statement
            // syntax, data types and operands, so a unit that passes here can still fail to
            // compile in TIA Portal.
            var tokens = Tokens(u.Text);
            int last = tokens.FindLastIndex(t => t.Keyword && t.Text.StartsWith("END_"));
            var body = tokens.Skip(2).Take(Math.Max(0, last - 2)).ToList();
            var open = new Stack<Token>();
            foreach (var t in body.Where(t => t.Keyword))
            {
                string opener = t.Text == "VAR" || t.Text.StartsWith("VAR_") ? "VAR" : t.Text;
                if (Pairs.ContainsKey(opener)) { open.Push(new Token { Text = opener, Line = t.Line }); continue; }
                if (!Pairs.ContainsValue(t.Text)) continue;
                if (open.Count == 0 || Pairs[open.Peek().Text] != t.Text)
                {
                    errors.Add("line " + t.Line + ": " + t.Text + (open.Count == 0 ? " has no opening keyword" : " where " + Pairs[open.Peek().Text] + " (for " + open.Peek().Text + " in line " + open.Peek().Line + ") is expected"));
                    return;
                }
                open.Pop();
            }
            foreach (var t in open) errors.Add("line " + t.Line + ": " + t.Text + " is not closed (" + Pairs[t.Text] + " missing)");
            foreach (var t in body.Where(t => t.Quoted && !known(t.Text)).GroupBy(t => t.Text.ToLowerInvariant()).Select(g => g.First()))
                errors.Add("line " + t.Line + ": \"" + t.Text + "\" is not defined (no block, PLC data type, tag or constant of that name)");
            if (u.Kind != "OB" && u.Kind != "FB" && u.Kind != "FC") return;
            int begin = body.FindIndex(t => t.Keyword && t.Text == "BEGIN");
            if (begin < 0) errors.Add("BEGIN is missing");
            else if (begin == body.Count - 1) warnings.Add("The block has no instructions.");
        }
    }
}
