using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObneLio
{
    // =====================================================================
    // SCL TOKENIZER
    //
    // One pass over the source, tracking 1-based line numbers. Handwritten
    // rather than regex-driven: the things that break a regex splitter are
    // all positional - comments that span lines, strings that contain the
    // word VAR_INPUT, directed references (#x.out), case labels (1..5:),
    // typed timestamp literals (D#2024-01-01-08:00:00) and {S7_Optimized_
    // Access := 'TRUE'} attributes - and every one of them needs to see the
    // previous and next character, not a fixed window.
    //
    // Quoted names ("My Tag" as Quoted, #"My Tag" as Local) arrive with their
    // quotes already stripped: every caller wants the member name rather
    // than its rendering.
    // =====================================================================
    internal enum SclTok
    {
        /// <summary>
        /// Keywords are not separated from identifiers; callers compare with IsWord on the
        /// upper-cased form.
        /// </summary>
        Ident,      // keyword or plain identifier, original case kept in .Text
        Quoted,     // "name" with the quotes removed
        Local,      // #name, #"name" - block interface member, quotes removed
        Absolute,   // %I0.0, %MW10, %DB5.DBX0.1 - addressed PLC variable
        Number,     // 123, 1.5, 1.0e-3, 2#1010_1110, 16#FF, 8#17
        String,     // 'abc' as written
        Typed,      // D#2024-01-01-08:00:00, INT#-3, W#16#FF - whole literal is one token
        Comment,    // // line tail or (* ... *), delimiters stripped
        Attribute,  // { S7_Optimized_Access := 'TRUE' } - kept whole
        Symbol,     // := ( ) [ ] , . : ; + - * ** / < > <= >= = <> => ..
        Eof
    }

    internal sealed class SclToken
    {
        public SclTok Kind;
        public string Text;         // raw slice from the source, case preserved
        public int Line;            // 1-based, line of the first character
        /// <summary>
        /// Only Number tokens get a parsed value; Typed tokens other than numeric-prefix ones leave
        /// it 0.
        /// </summary>
        public double Value;        // numeric value; NaN when unparseable
        public bool Based;          // 2#/16#/8# form
        private string _up;
        /// <summary>
        /// Upper-cased once on first use and cached; Text must not change after Up has been read.
        /// </summary>
        public string Up { get { return _up ?? (_up = Text.ToUpperInvariant()); } }

        public bool IsSym(string s) { return Kind == SclTok.Symbol && Text == s; }
        public bool IsWord(string s) { return Kind == SclTok.Ident && Up == s; }
        public override string ToString() { return Kind + ":" + Text + "@" + Line; }
    }

    internal static class SclLexer
    {
        /// <summary>
        /// Checked before single characters, so ":=" is one symbol rather than ':' then '='.
        /// </summary>
        static readonly string[] TwoChar = { ":=", "<=", ">=", "<>", "=>", "**", "..", "?=" };

        // Prefixes that can carry a numeric payload (2#101, W#16#FF, INT#-3).
        static readonly HashSet<string> NumPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "INT", "DINT", "SINT", "LINT", "UINT", "UDINT", "USINT", "ULINT",
          "REAL", "LREAL", "BYTE", "WORD", "DWORD", "LWORD", "B", "W", "DW", "LW" };
        static readonly HashSet<string> DatePrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "D", "DATE", "DT", "DATE_AND_TIME", "LDT", "DTL", "TOD", "TIME_OF_DAY", "LTOD", "LTIME_OF_DAY" };

        static bool IsIdStart(char c) { return char.IsLetter(c) || c == '_'; }
        static bool IsId(char c) { return char.IsLetterOrDigit(c) || c == '_'; }
        static bool IsHex(char c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); }

        public static List<SclToken> Tokenize(string s)
        {
            var list = new List<SclToken>();
            // Line counts only '\n', so CRLF and LF input give the same line numbers.
            int i = 0, n = s.Length, line = 1;

            while (i < n)
            {
                char c = s[i];

                // ---- structure we never need to look inside of ----
                if (c == '\n') { line++; i++; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }

                // // tail comment
                char d = i + 1 < n ? s[i + 1] : '\0';
                // Multi-line tokens take the line where they start; the counter is advanced
                // afterwards.
                int from = line;
                if (c == '/' && d == '/')
                {
                    int end = s.IndexOf('\n', i);
                    // A line comment at end of input without a newline runs to the end of the
                    // text.
                    if (end < 0) end = n;
                    Add(list, SclTok.Comment, s.Substring(i + 2, end - i - 2).Trim(), from, n, s);
                    i = end; continue;
                }
                // (* block comment *) or /* block comment */
                if (c == '(' && d == '*' || c == '/' && d == '*')
                {
                    string close = c == '(' ? "*)" : "*/";
                    int end = s.IndexOf(close, i + 2, StringComparison.Ordinal);
                    // An unclosed block comment swallows the rest of the source as comment text.
                    int endText = end < 0 ? n : end;
                    int step = end < 0 ? n : end + 2;
                    Add(list, SclTok.Comment, s.Substring(i + 2, endText - i - 2).Trim(), from, n, s);
                    // Lines inside the comment are counted so later tokens keep their true line
                    // numbers.
                    line += CountNewlines(s, i, step);
                    i = step; continue;
                }
                // { attribute } - S7_Optimized_Access is the one that matters
                if (c == '{')
                {
                    int end = s.IndexOf('}', i + 1);
                    int step = end < 0 ? n : end + 1;
                    Add(list, SclTok.Attribute, s.Substring(i, step - i), from, n, s);
                    line += CountNewlines(s, i, step);
                    i = step; continue;
                }
                // 'string'
                if (c == '\'')
                {
                    int end = ScanString(s, i);
                    Add(list, SclTok.String, s.Substring(i, end - i), from, n, s);
                    line += CountNewlines(s, i, end);
                    i = end; continue;
                }
                // "quoted" variable (space-bounded names)
                if (c == '"')
                {
                    // An unterminated quoted name runs to end of input; names never contain a '"'.
                    int end = s.IndexOf('"', i + 1);
                    if (end < 0) end = n;
                    Add(list, SclTok.Quoted, s.Substring(i + 1, end - i - 1), from, n, s);
                    line += CountNewlines(s, i, end);
                    i = Math.Min(n, end + 1); continue;
                }

                // ---- # local member vs operator ----
                // `#name`, `#"my tag"` and `#Array[#i]` all reference the block
                // interface; `x # y`, `n#3` and `1#3` mean something else.
                if (c == '#' && (IsIdStart(d) || d == '"'))
                {
                    if (d == '"')
                    {
                        int end = s.IndexOf('"', i + 2);
                        if (end < 0) end = n;
                        Add(list, SclTok.Local, s.Substring(i + 2, end - i - 2), from, n, s);
                        i = Math.Min(n, end + 1);
                    }
                    else
                    {
                        int j = i + 1; while (j < n && IsId(s[j])) j++;
                        Add(list, SclTok.Local, s.Substring(i + 1, j - i - 1), from, n, s);
                        i = j;
                    }
                    continue;
                }

                // %I0.0, %MW10, %DB5.DBX0.1 - addressed PLC variable.
                if (c == '%' && char.IsLetter(d))
                {
                    int j = i + 1;
                    while (j < n && (IsId(s[j]) || (s[j] == '.' && j + 1 < n && char.IsLetterOrDigit(s[j + 1])))) j++;
                    Add(list, SclTok.Absolute, s.Substring(i, j - i), from, n, s);
                    i = j; continue;
                }

                // ---- numbers (also the head of typed literals) ----
                if (char.IsDigit(c))
                {
                    SclToken num;
                    // ScanNumber consumes typed prefixes like 16#, so radix literals never reach
                    // the identifier branch.
                    i = ScanNumber(s, i, out num);
                    num.Line = from; list.Add(num); continue;
                }

                // ---- identifiers, keywords, typed literals ----
                if (IsIdStart(c))
                {
                    int j = i; while (j < n && IsId(s[j])) j++;
                    string word = s.Substring(i, j - i);

                    // T#5s, W#16#FF, INT#-3, D#2024-01-01-08:00:00
                    if (j + 1 < n && s[j] == '#' && (IsId(s[j + 1]) || s[j + 1] == '\'' || s[j + 1] == '-' || s[j + 1] == '+'))
                    {
                        i = ScanTyped(s, word, j + 1, from, list);
                        continue;
                    }
                    Add(list, SclTok.Ident, word, from, n, s);
                    i = j;
                    // `REGION text` and `TITLE = text` - keep the rest of the line as a comment
                    if (word.Equals("REGION", StringComparison.OrdinalIgnoreCase) || word.Equals("TITLE", StringComparison.OrdinalIgnoreCase) && s.Substring(i).TrimStart(' ', '\t').StartsWith("="))
                    {
                        int end = s.IndexOf('\n', i); if (end < 0) end = n;
                        Add(list, SclTok.Comment, s.Substring(i, end - i).Trim(), from, n, s);
                        i = end;
                    }
                    continue;
                }

                // ---- symbols ----
                if (i + 1 < n && Array.IndexOf(TwoChar, s.Substring(i, 2)) >= 0)
                {
                    Add(list, SclTok.Symbol, s.Substring(i, 2), from, n, s); i += 2; continue;
                }
                // Any other single character, including unknown ones, becomes a one-character
                // symbol, so the loop always advances.
                Add(list, SclTok.Symbol, c.ToString(), from, n, s); i++;
            }
            return list;
        }

        // $-escapes are skipped; the string ends at the next unescaped '
        static int ScanString(string s, int i)
        {
            int n = s.Length; i++;
            while (i < n)
            {
                // A '$' skips the next character, so "$'" does not close the string; a trailing
                // '$' can step past the end, which the loop bound handles.
                if (s[i] == '$') { i += 2; continue; }          // $' $L $$
                if (s[i] == '\'') return i + 1;
                i++;
            }
            // An unterminated string runs to end of input.
            return n;
        }

        // 2#1010_1110, 16#FF_FF, 1.5E-3, 12. (trailing dot not followed by a digit stays separate,
        // so `3.5` vs `3 .. 5` in an index range matters)
        static int ScanNumber(string s, int i, out SclToken tok)
        {
            int n = s.Length;
            int j = i; while (j < n && (char.IsDigit(s[j]) || s[j] == '_')) j++;

            // radix part
            if (j + 1 < n && s[j] == '#' && IsHex(s[j + 1]))
            {
                int k = j + 1; while (k < n && (IsHex(s[k]) || s[k] == '_')) k++;
                double v = 0;
                try
                {
                    // Digits invalid for the base or too large for ulong make Value NaN instead of
                    // throwing, e.g. 2#102.
                    int radix = int.Parse(s.Substring(i, j - i).Replace("_", ""), CultureInfo.InvariantCulture);
                    string digits = s.Substring(j + 1, k - j - 1).Replace("_", "");
                    if (radix == 2 || radix == 8 || radix == 16)
                        v = Convert.ToUInt64(digits, radix);
                }
                catch (Exception) { v = double.NaN; }
                tok = new SclToken { Kind = SclTok.Number, Text = s.Substring(i, k - i), Value = v, Based = true };
                return k;
            }

            // A '.' not followed by a digit is left alone, so "1..5" lexes as 1, "..", 5.
            if (j + 1 < n && s[j] == '.' && char.IsDigit(s[j + 1]))
            {
                j++; while (j < n && (char.IsDigit(s[j]) || s[j] == '_')) j++;
            }
            if (j < n && (s[j] == 'e' || s[j] == 'E'))
            {
                int k = j + 1; if (k < n && (s[k] == '+' || s[k] == '-')) k++;
                // An 'e' without digits after it is not taken as an exponent and starts the next
                // token.
                if (k < n && char.IsDigit(s[k])) { j = k; while (j < n && char.IsDigit(s[j])) j++; }
            }
            string text = s.Substring(i, j - i);
            double num;
            if (!double.TryParse(text.Replace("_", ""), System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out num))
                num = double.NaN;
            tok = new SclToken { Kind = SclTok.Number, Text = text, Value = num };
            return j;
        }

        // prefix already lexed; k points just past '#'
        static int ScanTyped(string s, string prefix, int k, int ln, List<SclToken> list)
        {
            int n = s.Length; int j = k;
            // A quoted payload is scanned as a string, with '$' escapes honored.
            if (s[j] == '\'')                                   // T#'3s' - keep the token whole
            {
                j = ScanString(s, j);
                list.Add(new SclToken { Kind = SclTok.Typed, Text = prefix + "#" + s.Substring(k, j - k), Line = ln });
                return j;
            }
            if (NumPrefixes.Contains(prefix))
            {
                // Numeric payload: optional sign, then any number or hex.
                bool neg = s[j] == '-';
                // The sign is consumed before the number and applied afterwards, so INT#-3 gets
                // Value -3 and Text "INT#-3".
                if (s[j] == '-' || s[j] == '+') j++;
                if (j < n && char.IsDigit(s[j]))
                {
                    SclToken val; j = ScanNumber(s, j, out val);
                    val.Text = prefix + "#" + s.Substring(k, j - k);
                    if (neg) val.Value = -val.Value;
                    val.Line = ln; list.Add(val); return j;
                }
                // A numeric prefix with no digit after the sign rewinds and is lexed like any
                // other typed literal.
                j = k;
            }
            // Everything else (durations, BCD, dates, characters): the whole literal
            // is one token - D#2024-01-01-08:00:00 must not dissolve into number/minus/number.
            bool date = DatePrefixes.Contains(prefix);
            if (s[j] == '-' || s[j] == '+') j++;
            while (j < n && (IsId(s[j]) || s[j] == '.' || s[j] == ':' || (date && s[j] == '-'))) j++;
            list.Add(new SclToken { Kind = SclTok.Typed, Text = prefix + "#" + s.Substring(k, j - k), Line = ln });
            return j;
        }

        /// <summary>
        /// Only the first three arguments are used; n and s are ignored.
        /// </summary>
        static void Add(List<SclToken> list, SclTok k, string text, int ln, int n, string s)
        {
            list.Add(new SclToken { Kind = k, Text = text, Line = ln });
        }

        static int CountNewlines(string s, int from, int to)
        {
            int n = 0;
            for (int i = from; i < to && i < s.Length; i++) if (s[i] == '\n') n++;
            return n;
        }
    }
}
