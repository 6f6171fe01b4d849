/*
 * Extracts plain text, page by page, from PDF bytes without any library beyond the .NET base
 * classes. Extract finds every "N G obj" header by regex and parses each object with the Lexer
 * into Doc.Objects, where a later definition of a number replaces an earlier one. It then unpacks
 * object streams and walks the Pages tree to collect page dictionaries. For each page, PageText
 * decodes and joins its content streams, and Run turns text and matrix operators into positioned
 * Span runs, loading each font once into a cache shared by all pages. Layout then orders the spans
 * into text lines. Input that is not a PDF, or is encrypted, throws; other problems become short
 * notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneLio.Traceability
{
    /// <summary>
    /// Dependency-free text extraction from PDF files.
    /// Content streams (Flate, ASCIIHex and ASCII85 filters), Type0 and simple fonts,
    /// ToUnicode CMaps, object-stream documents, files read without their xref table
    /// and text painted through Form XObjects. Page order follows the Pages tree and falls back
    /// to object order if that tree cannot be read.
    /// </summary>
    internal static class PdfText
    {
        /// <summary>
        /// Pages holds one string per page in page order, and a page that failed gets an empty
        /// string so indices still match page numbers. Notes holds at most 20 distinct diagnostics.
        /// </summary>
        internal sealed class Result { public List<string> Pages = new List<string>(); public List<string> Notes = new List<string>(); }

        // ===================== object model =====================
        internal sealed class Name { public string V; public Name(string v) { V = v; } public override string ToString() { return "/" + V; } }
        /// <summary>
        /// An indirect reference "N G R". Lookups in this class use only N, so the generation G is
        /// carried but not compared.
        /// </summary>
        internal sealed class Ref { public int N; public int G; public override string ToString() { return N + " " + G + " R"; } }
        /// <summary>
        /// Raw bytes of a literal or hex string; they become text only when a Font decodes them.
        /// </summary>
        internal sealed class Str { public byte[] B; }
        /// <summary>
        /// A bare keyword, such as a content operator (Tj, cm), R, obj or endstream, or a stray
        /// closing delimiter returned by the lexer.
        /// </summary>
        internal sealed class Op { public string V; public override string ToString() { return V; } }
        /// <summary>
        /// A stream's dictionary plus its still-encoded bytes between "stream" and "endstream";
        /// Decode applies the filters.
        /// </summary>
        internal sealed class Stream { public Dictionary<string, object> Dict; public byte[] Raw; }

        // ===================== lexer =====================
        private sealed class Lexer
        {
            /// <summary>
            /// _b is the whole buffer being read. Pos is public so owners can reposition the lexer,
            /// as the BI handler does to skip inline image data.
            /// </summary>
            private readonly byte[] _b; public int Pos;
            public Lexer(byte[] b, int pos = 0) { _b = b; Pos = pos; }
            public bool Eof { get { return Pos >= _b.Length; } }
            /// <summary>
            /// PDF white-space bytes: NUL, tab, LF, form feed, CR and space.
            /// </summary>
            private static bool IsWs(byte c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
            /// <summary>
            /// Delimiters end a name or bare token even with no white space before them, so "/F1 12
            /// Tf" and "/F1/F2" both split correctly.
            /// </summary>
            private static bool IsDelim(byte c)
            {
                return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
            }
            public void SkipWs()
            {
                while (Pos < _b.Length)
                {
                    if (IsWs(_b[Pos])) { Pos++; continue; }
                    // A % comment runs to the end of the line and counts as white space. Inside
                    // strings it is never reached, because literal and hex strings are read by
                    // their own loops.
                    if (_b[Pos] == '%') { while (Pos < _b.Length && _b[Pos] != '\n' && _b[Pos] != '\r') Pos++; continue; }
                    break;
                }
            }
            /// <summary>
            /// Returns a double, bool, Name, Str, Op, List&lt;object&gt; for an array or
            /// Dictionary&lt;string, object&gt; for a dictionary. It returns null both for the
            /// keyword null and at end of input.
            /// </summary>
            public object Next() { return NextRaw(); }   // streams are consumed by the owner

            /// <summary>
            /// Dispatches on the first non-space byte. References such as "5 0 R" are only formed
            /// by ReadValue, which handles dictionary values and array elements.
            /// </summary>
            private object NextRaw()
            {
                SkipWs();
                if (Pos >= _b.Length) return null;
                byte c = _b[Pos];
                if (c == '/')
                {
                    Pos++;
                    var sb = new StringBuilder();
                    while (Pos < _b.Length && !IsWs(_b[Pos]) && !IsDelim(_b[Pos]))
                    {
                        // "#xx" with two hex digits becomes one character, so /A#20B yields the
                        // name "A B". Every other byte becomes the char with the same code.
                        if (_b[Pos] == '#' && Pos + 2 < _b.Length && IsHex(_b[Pos + 1]) && IsHex(_b[Pos + 2]))
                        { sb.Append((char)Convert.ToByte(Encoding.ASCII.GetString(_b, Pos + 1, 2), 16)); Pos += 3; }
                        else sb.Append((char)_b[Pos++]);
                    }
                    return new Name(sb.ToString());
                }
                if (c == '(') return ReadLiteral();
                if (c == '<')
                {
                    // "<<" starts a dictionary, while a single "<" starts a hex string.
                    if (Pos + 1 < _b.Length && _b[Pos + 1] == '<')
                    {
                        Pos += 2;
                        // Keys are compared ordinally, so case matters as it does for PDF names.
                        var d = new Dictionary<string, object>(StringComparer.Ordinal);
                        while (true)
                        {
                            SkipWs();
                            if (Pos >= _b.Length) break;
                            // The closing ">>" ends the dictionary. Reaching end of input also
                            // ends it and returns the entries read so far.
                            if (_b[Pos] == '>' && Pos + 1 < _b.Length && _b[Pos + 1] == '>') { Pos += 2; break; }
                            object key = NextRaw();
                            var n = key as Name;
                            // A token that is not a name where a key is expected is dropped and
                            // scanning continues. A null token, at end of input or from the null
                            // keyword, stops the dictionary.
                            if (n == null) { if (key == null) break; continue; }  // skip junk
                            // ReadValue turns "12 0 R" values into Ref. A duplicate key keeps the
                            // value read last.
                            object val = ReadValue();
                            d[n.V] = val;
                        }
                        return d;
                    }
                    Pos++;
                    var bytes = new List<byte>();
                    int hi = -1;
                    // Characters that are not hex digits, such as white space, are skipped inside
                    // the angle brackets.
                    while (Pos < _b.Length && _b[Pos] != '>')
                    {
                        byte ch = _b[Pos++];
                        if (!IsHex(ch)) continue;
                        int v = HexVal(ch);
                        // Digits pair high then low, so "<48 65>" gives bytes 0x48 and 0x65.
                        if (hi < 0) hi = v; else { bytes.Add((byte)(hi * 16 + v)); hi = -1; }
                    }
                    // With an odd number of digits the last one is padded with zero, so "<4>"
                    // yields 0x40.
                    if (hi >= 0) bytes.Add((byte)(hi * 16));
                    // Steps over the closing '>'.
                    Pos++;
                    return new Str { B = bytes.ToArray() };
                }
                if (c == '[')
                {
                    Pos++;
                    var arr = new List<object>();
                    while (true)
                    {
                        SkipWs();
                        if (Pos >= _b.Length) break;
                        if (_b[Pos] == ']') { Pos++; break; }
                        // Elements are read with ReadValue, so references inside arrays become
                        // Ref.
                        arr.Add(ReadValue());
                    }
                    return arr;
                }
                // Stray closing delimiters come back as one-character Op tokens. This way the
                // position always advances and callers can skip them.
                if (c == ']' || c == '>' || c == ')' || c == '{' || c == '}') { Pos++; return new Op { V = ((char)c).ToString() }; }
                // number / keyword
                int s = Pos;
                while (Pos < _b.Length && !IsWs(_b[Pos]) && !IsDelim(_b[Pos])) Pos++;
                if (Pos == s) { Pos++; return new Op { V = ((char)c).ToString() }; }
                string tok = Encoding.ASCII.GetString(_b, s, Pos - s);
                // A number is an optional sign followed by digits with an optional fraction, or by
                // a bare fraction, so "-.5" and "3." parse. Exponent forms such as "1e5" fall
                // through and become Op tokens.
                if (Regex.IsMatch(tok, @"^[+-]?(\d+\.?\d*|\.\d+)$"))
                    return double.Parse(tok, NumberStyles.Float, CultureInfo.InvariantCulture);
                switch (tok)
                {
                    case "true": return true;
                    case "false": return false;
                    case "null": return null;
                    default: return new Op { V = tok };
                }
            }

            /// <summary>
            /// Reads one value. When it is a non-negative integer, it looks ahead for a second
            /// non-negative integer and then the R keyword, which together form a Ref. For example,
            /// "12 0 R" becomes Ref{N=12,G=0}. For "12 0 Td" the 12 is returned and Pos goes back
            /// to just after it, so the 0 and Td are read again by the next call.
            /// </summary>
            private object ReadValue()
            {
                object o = NextRaw();
                if (o is double)
                {
                    double v = (double)o;
                    if (v == Math.Floor(v) && v >= 0)
                    {
                        int save = Pos;
                        object o2 = NextRaw();
                        if (o2 is double && (double)o2 == Math.Floor((double)o2) && (double)o2 >= 0)
                        {
                            int save2 = Pos;
                            var op = NextRaw() as Op;
                            if (op != null && op.V == "R") return new Ref { N = (int)v, G = (int)(double)o2 };
                            // Two integers not followed by R: rewind to before the lookahead
                            // operator.
                            Pos = save2;
                        }
                        // The first integer alone is the value: rewind so the second number is
                        // read later.
                        Pos = save;
                    }
                }
                return o;
            }

            /// <summary>
            /// Reads "(...)" with balanced, unescaped parentheses kept as content. Depth counts
            /// nesting, so "(a(b)c)" yields "a(b)c". Unterminated input returns everything up to
            /// the end.
            /// </summary>
            private Str ReadLiteral()
            {
                Pos++;   // (
                int depth = 1;
                var bytes = new List<byte>();
                while (Pos < _b.Length)
                {
                    byte ch = _b[Pos++];
                    if (ch == '\\')
                    {
                        if (Pos >= _b.Length) break;
                        byte e = _b[Pos++];
                        switch (e)
                        {
                            case (byte)'n': bytes.Add(10); break;
                            case (byte)'r': bytes.Add(13); break;
                            case (byte)'t': bytes.Add(9); break;
                            case (byte)'b': bytes.Add(8); break;
                            case (byte)'f': bytes.Add(12); break;
                            // A backslash before a line break is a line continuation and adds
                            // nothing. CR, LF and CR+LF are all accepted.
                            case (byte)'\n': break;
                            case (byte)'\r': if (Pos < _b.Length && _b[Pos] == '\n') Pos++; break;
                            default:
                                // An octal escape takes one to three digits, so \101 yields 65
                                // ('A'), and \7 followed by a non-digit yields 7.
                                if (e >= '0' && e <= '7')
                                {
                                    int val = e - '0';
                                    for (int k = 0; k < 2 && Pos < _b.Length && _b[Pos] >= '0' && _b[Pos] <= '7'; k++)
                                        val = val * 8 + (_b[Pos++] - '0');
                                    bytes.Add((byte)val);
                                }
                                else bytes.Add(e);
                                break;
                        }
                        continue;
                    }
                    if (ch == '(') depth++;
                    else if (ch == ')') { if (--depth == 0) break; }
                    bytes.Add(ch);
                }
                return new Str { B = bytes.ToArray() };
            }

            private static bool IsHex(byte c) { return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'); }
            /// <summary>
            /// c | 0x20 lowercases A–F, so both cases map to 10–15. It is only valid for bytes that
            /// passed IsHex.
            /// </summary>
            private static int HexVal(byte c) { return c <= '9' ? c - '0' : (c | 0x20) - 'a' + 10; }
        }

        // ===================== document model =====================
        private sealed class Doc
        {
            /// <summary>
            /// The whole file; ParseIndirect lexes objects directly from these bytes.
            /// </summary>
            public byte[] Bytes;
            /// <summary>
            /// Maps object number to its parsed value (dictionary, Stream, array, number, etc.).
            /// The generation number plays no part in the key.
            /// </summary>
            public readonly Dictionary<int, object> Objects = new Dictionary<int, object>();
            /// <summary>
            /// Diagnostics gathered while parsing and rendering; Extract removes duplicates and
            /// keeps at most 20.
            /// </summary>
            public readonly List<string> Notes = new List<string>();

            /// <summary>
            /// Follows chains of Ref up to 32 hops, so reference cycles end. A number missing from
            /// Objects yields null, while after 32 hops the last unresolved Ref is returned as is.
            /// </summary>
            public object Resolve(object o, int depth = 0)
            {
                while (o is Ref)
                {
                    if (depth++ >= 32) break;
                    object r;
                    o = Objects.TryGetValue(((Ref)o).N, out r) ? r : null;
                }
                return o;
            }
            /// <summary>
            /// A Stream yields its dictionary, so callers can read keys from page, form or font
            /// objects whether or not they carry data.
            /// </summary>
            public Dictionary<string, object> Dict(object o)
            {
                o = Resolve(o);
                if (o is Dictionary<string, object>) return (Dictionary<string, object>)o;
                if (o is Stream) return ((Stream)o).Dict;
                return null;
            }
            /// <summary>
            /// Null when the dictionary is null or the key is absent; otherwise the resolved value.
            /// </summary>
            public object Get(Dictionary<string, object> d, string key)
            {
                object v;
                return d != null && d.TryGetValue(key, out v) ? Resolve(v) : null;
            }
            /// <summary>
            /// Returns def when the key is missing or its value is not a number, for example a
            /// Name.
            /// </summary>
            public double Num(Dictionary<string, object> d, string key, double def)
            {
                object v = Get(d, key);
                return v is double ? (double)v : def;
            }
            /// <summary>
            /// The text of a Name after resolving references, or null for anything else.
            /// </summary>
            public string NameOf(object o) { var n = Resolve(o) as Name; return n == null ? null : n.V; }
        }

        // ===================== fonts =====================
        private sealed class Font
        {
            /// <summary>
            /// Code to Unicode text from a ToUnicode CMap. It stays null when no CMap was read,
            /// which Decode uses to decide on the single-byte fallback.
            /// </summary>
            public Dictionary<int, string> ToUni;
            /// <summary>
            /// Each entry is [byte length, low code, high code]. When set, Decode uses these
            /// instead of the fixed length chosen by TwoByte.
            /// </summary>
            public List<int[]> Ranges;           // codespace [length,lo,hi]
            public List<int> CodeLengths = new List<int> { 1 };
            /// <summary>
            /// Glyph widths in thousandths of the text size. Codes not listed use DefaultWidth,
            /// which stays 500 for simple fonts and becomes DW or 1000 for Type0.
            /// </summary>
            public Dictionary<int, double> Widths = new Dictionary<int, double>();
            public double DefaultWidth = 500;
            /// <summary>
            /// Code page 1252 is used for single-byte codes when no ToUnicode map exists. LoadFont
            /// swaps in Mac Roman (10000) when the font's encoding asks for it.
            /// </summary>
            public Encoding Simple = Encoding.GetEncoding(1252);
            /// <summary>
            /// Code to text taken from an /Encoding /Differences array; it is consulted after ToUni
            /// and before Simple.
            /// </summary>
            public Dictionary<int, string> Differences;
            /// <summary>
            /// Fixed two-byte codes when Ranges is absent. Show also uses it to turn off word
            /// spacing, since Tw applies only to single-byte code 32.
            /// </summary>
            public bool TwoByte;

            /// <summary>
            /// Splits bytes into character codes and pairs each code with its text. With Ranges
            /// set, each position tries the ranges from shortest to longest and takes the first
            /// whose value over that many bytes lies in [low, high]. For example, with [1,0,0x7F]
            /// and [2,0x8140,0xFFFF], the bytes 81 40 41 decode as code 0x8140 and then 0x41. Text
            /// comes from ToUni, then Differences, then Simple for one-byte codes only when no CMap
            /// exists. Otherwise the text is empty, and the code is still yielded so its width
            /// still counts.
            /// </summary>
            public IEnumerable<KeyValuePair<int, string>> Decode(byte[] b)
            {
                int i = 0;
                while (i < b.Length)
                {
                    int len = TwoByte ? 2 : 1;
                    if (Ranges != null && Ranges.Count > 0)
                    {
                        len = 0;
                        foreach (var r in Ranges.OrderBy(r => r[0]))
                        {
                            if (i + r[0] > b.Length) continue;
                            int v = 0;
                            for (int k = 0; k < r[0]; k++) v = (v << 8) | b[i + k];
                            if (v >= r[1] && v <= r[2]) { len = r[0]; break; }
                        }
                        // No range matched: take the shortest declared length, clipped to the
                        // bytes left.
                        if (len == 0) len = Math.Min(Ranges.Min(r => r[0]), b.Length - i);
                    }
                    // A code cut off by the end of the string is built from the bytes that remain.
                    if (i + len > b.Length) len = b.Length - i;
                    int code = 0;
                    for (int k = 0; k < len; k++) code = (code << 8) | b[i + k];
                    i += len;
                    string text;
                    if (ToUni != null && ToUni.TryGetValue(code, out text))
                        yield return new KeyValuePair<int, string>(code, text);
                    else
                        yield return new KeyValuePair<int, string>(code,
                            Differences != null && Differences.TryGetValue(code, out text) ? text
                            : len == 1 && ToUni == null ? Simple.GetString(new[] { (byte)code })
                            : "");
                }
            }
            /// <summary>
            /// The listed width for the code, or DefaultWidth when the code has none.
            /// </summary>
            public double Width(int code)
            {
                double w;
                return Widths.TryGetValue(code, out w) ? w : DefaultWidth;
            }
        }

        // ===================== glyph names =====================
        private static readonly Dictionary<string, string> Glyphs = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"space"," "},{"period","."},{"comma",","},{"colon",":"},{"semicolon",";"},{"hyphen","-"},
            {"endash","–"},{"emdash","—"},{"quotesingle","'"},{"quotedbl","\""},{"quoteleft","‘"},
            {"quoteright","’"},{"quotedblleft","“"},{"quotedblright","”"},{"guillemotleft","«"},
            {"guillemotright","»"},{"parenleft","("},{"parenright",")"},{"bracketleft","["},
            {"bracketright","]"},{"slash","/"},{"percent","%"},{"degree","°"},{"plus","+"},
            {"minus","−"},{"equal","="},{"less","<"},{"greater",">"},{"bullet","•"},{"numbersign","#"},
            {"ampersand","&"},{"asterisk","*"},{"question","?"},{"exclam","!"},{"underscore","_"},
            {"zero","0"},{"one","1"},{"two","2"},{"three","3"},{"four","4"},{"five","5"},
            {"six","6"},{"seven","7"},{"eight","8"},{"nine","9"},
            {"afii10023","Ё"},{"afii10071","ё"},{"afii61352","№"},
            {"afii10056","Ї"},{"afii10104","ї"},{"afii10055","І"},{"afii10103","і"},
            {"afii10053","Є"},{"afii10101","є"},{"afii10050","Ґ"},{"afii10098","ґ"},
        };

        /// <summary>
        /// Maps a glyph name to text. It checks the fixed table first, then treats a one-character
        /// name as the character itself ("A" gives "A"). Next it reads "uniXXXX" from the first
        /// four hex digits, "uXXXX" to "uXXXXXX" as a code point, and "afiiNNNNN" in four Cyrillic
        /// number ranges computed arithmetically. Any other name gives null, and LoadFont then
        /// leaves that Differences code unmapped.
        /// </summary>
        internal static string GlyphToUnicode(string g)
        {
            if (g == null) return null;
            string u;
            if (Glyphs.TryGetValue(g, out u)) return u;
            if (g.Length == 1) return g;                      // AGL-less name that is actually the letter
            var m = Regex.Match(g, @"^uni([0-9A-Fa-f]{4})");
            if (m.Success) return ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString();
            m = Regex.Match(g, @"^u([0-9A-Fa-f]{4,6})$");
            if (m.Success) return char.ConvertFromUtf32(Convert.ToInt32(m.Groups[1].Value, 16));
            m = Regex.Match(g, @"^afii(\d{5})$");
            if (m.Success)
            {
                int c = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // Contiguous runs: afii10017 gives U+0410 and afii10066 gives U+0431. The table
                // above covers the numbers between the runs, such as afii10023 and afii10071.
                if (c >= 10017 && c <= 10022) return ((char)(0x0410 + c - 10017)).ToString();
                if (c >= 10024 && c <= 10049) return ((char)(0x0416 + c - 10024)).ToString();
                if (c >= 10065 && c <= 10070) return ((char)(0x0430 + c - 10065)).ToString();
                if (c >= 10072 && c <= 10097) return ((char)(0x0436 + c - 10072)).ToString();
            }
            return null;
        }

        // ===================== document parsing =====================
        private static readonly Regex ObjRx = new Regex(@"(?<![0-9])(\d{1,7})\s+(\d{1,5})\s+obj\b", RegexOptions.Compiled);

        /// <summary>
        /// Throws InvalidDataException when the input is under 8 bytes or "%PDF" is absent from the
        /// first 1024 bytes, and NotSupportedException for encrypted files. All later failures are
        /// caught per object or per page and recorded as notes, so a damaged file still yields
        /// whatever pages could be read.
        /// </summary>
        public static Result Extract(byte[] bytes)
        {
            var result = new Result();
            if (bytes.Length < 8 || Encoding.ASCII.GetString(bytes, 0, Math.Min(1024, bytes.Length)).IndexOf("%PDF", StringComparison.Ordinal) < 0)
                throw new InvalidDataException("not a PDF file (no %PDF header)");
            var doc = new Doc { Bytes = bytes };
            // Latin-1 maps each byte to exactly one char, so string indices equal byte offsets.
            // Regex match positions and IndexOf results are used directly as positions in bytes.
            string latin = Encoding.GetEncoding(28591).GetString(bytes);   // 1:1 byte<->char

            // A purely textual test: "/Encrypt" followed by a reference or an inline dictionary
            // anywhere in the file counts as encryption.
            if (Regex.IsMatch(latin, @"/Encrypt\s*(\d+\s+\d+\s+R|<<)"))
                throw new NotSupportedException("the PDF is encrypted; the built-in extractor cannot read it - use pdf_engine=pdftotext, save an unencrypted copy or export the text");

            // 1. every indirect object, in order (later definitions win)
            var firstAt = new Dictionary<int, int>();
            // Scans the text instead of reading the cross-reference table, so files with a broken
            // or missing xref still parse. Since matches come in file order, an object redefined
            // by an appended update ends up with its last definition. The lookbehind stops a match
            // from starting in the middle of a longer run of digits.
            foreach (Match m in ObjRx.Matches(latin))
            {
                int num = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                // On failure the error is noted and any earlier definition of the same number
                // stays in place.
                try
                {
                    // Parsing starts right after the "obj" keyword.
                    object val = ParseIndirect(doc, latin, m.Index + m.Length);
                    doc.Objects[num] = val;
                    // Holds the file offset of the most recent successful definition of each
                    // number; later passes compare against it.
                    firstAt[num] = m.Index;
                }
                catch (Exception ex) { doc.Notes.Add("object " + num + " unreadable: " + ex.Message); }
            }
            // streams whose /Length is an indirect reference: parse again now that every object is known
            foreach (Match m in ObjRx.Matches(latin))
            {
                // Only the definition that ended up in Objects is reparsed; overwritten or failed
                // headers for the same number are skipped here.
                int num = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int first;
                if (!firstAt.TryGetValue(num, out first) || first != m.Index) continue;
                // On the first pass, a /Length reference to an object defined later in the file
                // resolves to null, so ParseIndirect fell back to searching for "endstream".
                // Reparsing now uses the declared length.
                var st = doc.Objects[num] as Stream;
                if (st == null || doc.Objects[num] == null) continue;
                object lenRef;
                if (st.Dict.TryGetValue("Length", out lenRef) && lenRef is Ref)
                    doc.Objects[num] = ParseIndirect(doc, latin, m.Index + m.Length);
            }
            // 2. object streams
            foreach (var kv in doc.Objects.ToList())
            {
                // ToList takes a snapshot, because the loop writes the unpacked objects back into
                // Objects.
                var s = kv.Value as Stream;
                if (s == null || doc.NameOf(doc.Get(s.Dict, "Type")) != "ObjStm") continue;
                try
                {
                    byte[] data = Decode(doc, s);
                    // N is the number of objects packed in the stream, and First is the offset of
                    // the first object's data within the decoded bytes.
                    int n = (int)doc.Num(s.Dict, "N", 0), first = (int)doc.Num(s.Dict, "First", 0);
                    var lex = new Lexer(data);
                    var offs = new List<int[]>();
                    // The stream begins with N pairs of object number and offset relative to
                    // First; reading stops at the first pair that is not two numbers.
                    for (int i = 0; i < n; i++)
                    {
                        object a = lex.Next(), b = lex.Next();
                        if (!(a is double) || !(b is double)) break;
                        offs.Add(new[] { (int)(double)a, (int)(double)b });
                    }
                    foreach (var o in offs)
                    {
                        int at;
                        // A plain definition found later in the file than this object stream
                        // overrides the packed copy. If object 7 sits at offset 3000 and the
                        // stream at 2000, the plain object stays; at offset 500, the packed one
                        // replaces it.
                        if (firstAt.TryGetValue(o[0], out at) && at > firstAt[kv.Key]) continue;  // a later ordinary definition wins
                        // Each object is one value starting at First plus its offset.
                        var l = new Lexer(data, first + o[1]);
                        doc.Objects[o[0]] = l.Next();
                    }
                }
                catch (Exception ex) { doc.Notes.Add("object stream " + kv.Key + " unreadable: " + ex.Message); }
            }
            // 3. page tree
            var pages = new List<Dictionary<string, object>>();
            // The first dictionary in Objects with /Type /Catalog supplies the root of the page
            // tree.
            var catalog = doc.Objects.Values.Select(doc.Dict).FirstOrDefault(d => d != null && doc.NameOf(doc.Get(d, "Type")) == "Catalog");
            // The walk starts at the catalog's /Pages with no inherited resources.
            if (catalog != null)
                CollectPages(doc, doc.Dict(doc.Get(catalog, "Pages")), pages, null, 0);
            // If the tree gave nothing, every /Type /Page object is used, ordered by object
            // number.
            if (pages.Count == 0)
                pages = doc.Objects.OrderBy(kv => kv.Key).Select(kv => doc.Dict(kv.Value)).Where(d => d != null && doc.NameOf(doc.Get(d, "Type")) == "Page").ToList();

            // One cache for the whole document, so a font used on many pages is parsed once;
            // LoadFont chooses the keys.
            var fonts = new Dictionary<object, Font>();
            for (int i = 0; i < pages.Count; i++)
            {
                // An exception on a page stores empty text and a note, and the remaining pages
                // still run.
                try { result.Pages.Add(PageText(doc, pages[i], fonts)); }
                catch (Exception ex) { result.Pages.Add(""); doc.Notes.Add("page " + (i + 1) + ": " + ex.Message); }
            }
            // Distinct comes before Take, so a note repeated on every page, such as a missing
            // ToUnicode map, uses a single slot.
            result.Notes.AddRange(doc.Notes.Distinct().Take(20));
            return result;
        }

        /// <summary>
        /// Reads one object at pos. Only a dictionary followed by the "stream" keyword becomes a
        /// Stream, and its data starts after "stream" plus an optional CR and an optional LF. The
        /// declared /Length is trusted only if "endstream" appears within 40 bytes after that many
        /// bytes. Otherwise the data runs up to the first "endstream" after its start, or to end of
        /// file, with trailing CR and LF bytes trimmed. For example, /Length 100 with "endstream"
        /// 300 bytes later yields 300 bytes, less any line-end bytes.
        /// </summary>
        private static object ParseIndirect(Doc doc, string latin, int pos)
        {
            var lex = new Lexer(doc.Bytes, pos);
            object o = lex.Next();
            var dict = o as Dictionary<string, object>;
            if (dict == null) return o;
            int save = lex.Pos;
            lex.SkipWs();
            if (lex.Pos + 6 <= doc.Bytes.Length && latin.Substring(lex.Pos, 6) == "stream")
            {
                int p = lex.Pos + 6;
                if (p < doc.Bytes.Length && doc.Bytes[p] == '\r') p++;
                if (p < doc.Bytes.Length && doc.Bytes[p] == '\n') p++;
                object lenObj;
                // The cast yields null for anything that is not a number, so a missing length, or
                // a reference to an unknown object, gives -1.
                double? declared = (doc.Resolve(dict.TryGetValue("Length", out lenObj) ? lenObj : null) as double?);
                int len = declared.HasValue ? (int)declared.Value : -1;
                // Earlier conditions guarantee p + len lies within the file before the search
                // runs. Math.Min keeps the 40-byte window from running past the end.
                if (len < 0 || p + len > doc.Bytes.Length || latin.IndexOf("endstream", p + len, Math.Min(40, doc.Bytes.Length - p - len), StringComparison.Ordinal) < 0)
                {
                    int end = latin.IndexOf("endstream", p, StringComparison.Ordinal);
                    if (end < 0) end = doc.Bytes.Length;
                    // len is measured back from "endstream" and then loses any line-end bytes that
                    // come before the keyword.
                    len = end - p;
                    while (len > 0 && (doc.Bytes[p + len - 1] == '\n' || doc.Bytes[p + len - 1] == '\r')) len--;
                }
                var raw = new byte[len]; Buffer.BlockCopy(doc.Bytes, p, raw, 0, len);
                return new Stream { Dict = dict, Raw = raw };
            }
            lex.Pos = save;
            return dict;
        }

        /// <summary>
        /// Depth-first walk in Kids order, so pages come out in document order. A node is a leaf
        /// when its Type is Page or it has no Kids array. The nearest /Resources found on the way
        /// down is passed to children and written into a leaf that lacks its own, which changes
        /// that page dictionary in place so PageText can read it. The depth limit of 64 stops
        /// cyclic trees.
        /// </summary>
        private static void CollectPages(Doc doc, Dictionary<string, object> node, List<Dictionary<string, object>> pages,
                                          Dictionary<string, object> inherited, int depth)
        {
            if (node == null || depth > 64) return;
            // A node's own /Resources replaces the inherited set for itself and its subtree.
            Dictionary<string, object> resources = doc.Get(node, "Resources") != null ? doc.Dict(node["Resources"]) : inherited;
            if (doc.NameOf(doc.Get(node, "Type")) == "Page" || !(doc.Get(node, "Kids") is List<object>))
            {
                if (!node.ContainsKey("Resources") && resources != null) node["Resources"] = resources;
                pages.Add(node);
                return;
            }
            // Kids are visited in array order; entries that do not resolve to a dictionary end at
            // the null check.
            foreach (var kid in (List<object>)doc.Get(node, "Kids"))
                CollectPages(doc, doc.Dict(kid), pages, resources, depth + 1);
        }

        /// <summary>
        /// Applies the filters in listed order. DecodeParms may be a single dictionary or an array
        /// matched to the filters by index. Any other filter, such as LZW or image codecs, throws
        /// NotSupportedException, and the caller records it as a note.
        /// </summary>
        private static byte[] Decode(Doc doc, Stream s)
        {
            byte[] data = s.Raw;
            object f = doc.Get(s.Dict, "Filter");
            var filters = f is List<object> ? ((List<object>)f).Select(doc.NameOf).ToList()
                        : f == null ? new List<string>() : new List<string> { doc.NameOf(f) };
            object parms = doc.Get(s.Dict, "DecodeParms");
            for (int i = 0; i < filters.Count; i++)
            {
                // With an array of parameters, a filter without a matching entry gets null, and
                // Num then supplies defaults.
                var p = parms is List<object> ? doc.Dict(i < ((List<object>)parms).Count ? ((List<object>)parms)[i] : null) : doc.Dict(parms);
                switch (filters[i])
                {
                    case "FlateDecode": case "Fl":
                        data = Inflate(data);
                        // Predictor values of 10 and up select PNG row filters. Row width is
                        // Columns × Colors × BitsPerComponent / 8 bytes, so Columns 5, Colors 1
                        // and 8 bits give 5 data bytes per row plus one tag byte; smaller
                        // predictor values leave the data unchanged.
                        if (doc.Num(p, "Predictor", 1) >= 10)
                            data = PngUnpredict(data, (int)doc.Num(p, "Columns", 1) * (int)doc.Num(p, "Colors", 1) * (int)doc.Num(p, "BitsPerComponent", 8) / 8);
                        break;
                    case "ASCIIHexDecode": case "AHx": data = AsciiHex(data); break;
                    case "ASCII85Decode": case "A85": data = Ascii85(data); break;
                    default: throw new NotSupportedException("stream filter " + filters[i] + " is not supported");
                }
            }
            return data;
        }

        /// <summary>
        /// Strips a two-byte zlib header when present, because DeflateStream reads raw deflate
        /// data. The test is that the low nibble of the first byte is 8 and the two bytes as a
        /// big-endian number divide by 31; for example 0x78 0x9C gives 30876, which is 31 × 996.
        /// The trailing checksum is not verified.
        /// </summary>
        internal static byte[] Inflate(byte[] data)
        {
            int skip = data.Length >= 2 && (data[0] & 0x0F) == 8 && ((data[0] << 8) | data[1]) % 31 == 0 ? 2 : 0;
            using (var ms = new MemoryStream(data, skip, data.Length - skip))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var outMs = new MemoryStream())
            {
                try { ds.CopyTo(outMs); }
                catch (InvalidDataException) { if (outMs.Length == 0) throw; }   // keep what decoded before a damaged tail
                return outMs.ToArray();
            }
        }

        /// <summary>
        /// Each input row is one filter-type byte followed by cols data bytes. Rows = length /
        /// (cols + 1), rounded down, so an incomplete final row is dropped. Types 1 to 4 are Sub,
        /// Up, Average and Paeth, and any other type copies the bytes unchanged. The left neighbour
        /// is always the previous byte in the same output row.
        /// </summary>
        private static byte[] PngUnpredict(byte[] data, int cols)
        {
            if (cols <= 0) return data;
            int rows = data.Length / (cols + 1);
            var outp = new byte[rows * cols];
            // prev starts as zeros, so Up, Average and Paeth on the first row see zero above.
            var prev = new byte[cols];
            for (int r = 0; r < rows; r++)
            {
                byte ft = data[r * (cols + 1)];
                for (int i = 0; i < cols; i++)
                {
                    byte x = data[r * (cols + 1) + 1 + i];
                    int left = i > 0 ? outp[r * cols + i - 1] : 0, up = prev[i], ul = i > 0 ? prev[i - 1] : 0;
                    int v;
                    switch (ft)
                    {
                        case 1: v = x + left; break;
                        case 2: v = x + up; break;
                        // The average rounds down, as integer division on non-negative values.
                        case 3: v = x + (left + up) / 2; break;
                        case 4:
                            // Paeth picks whichever of left, up or upper-left is closest to left +
                            // up − upper-left, preferring left, then up, on ties. With left 10, up
                            // 20 and upper-left 15, the estimate is 15, the distances are 5, 5 and
                            // 0, so upper-left is chosen.
                            int p = left + up - ul, pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - ul);
                            v = x + (pa <= pb && pa <= pc ? left : pb <= pc ? up : ul);
                            break;
                        default: v = x; break;
                    }
                    // The byte cast keeps the sum modulo 256, which is the wrap these filters rely
                    // on.
                    outp[r * cols + i] = (byte)v;
                }
                Buffer.BlockCopy(outp, r * cols, prev, 0, cols);
            }
            return outp;
        }

        /// <summary>
        /// Only text before the first '&gt;' (end of data) is used, and non-hex characters are
        /// dropped. An odd digit count is padded with 0, so "4&gt;" yields 0x40.
        /// </summary>
        private static byte[] AsciiHex(byte[] d)
        {
            string s = Regex.Replace(Encoding.ASCII.GetString(d).Split('>')[0], "[^0-9A-Fa-f]", "");
            if (s.Length % 2 == 1) s += "0";
            return Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();
        }
        /// <summary>
        /// Removes "&lt;~" and everything from "~&gt;" on. Each group of five characters, each
        /// minus '!' as a base-85 digit, becomes four big-endian bytes. A 'z' at the start of a
        /// group stands for four zero bytes. A final group of k characters is padded with the top
        /// digit 84 and yields k − 1 bytes, so two trailing characters give one byte.
        /// </summary>
        private static byte[] Ascii85(byte[] d)
        {
            string s = Encoding.ASCII.GetString(d);
            int end = s.IndexOf("~>", StringComparison.Ordinal);
            if (end >= 0) s = s.Substring(0, end);
            if (s.StartsWith("<~")) s = s.Substring(2);
            var outp = new List<byte>(); var grp = new List<int>();
            Action<List<int>, int> Emit = (g, count) =>
            {
                long v = 0;
                foreach (int x in g) v = v * 85 + x;
                // Byte i of the group is taken from bits 31−8i down to 24−8i of the value.
                for (int i = 0; i < count; i++) outp.Add((byte)(v >> (24 - 8 * i)));
            };
            foreach (char ch in s)
            {
                if (char.IsWhiteSpace(ch)) continue;
                if (ch == 'z' && grp.Count == 0) { outp.AddRange(new byte[4]); continue; }
                grp.Add(ch - '!');
                if (grp.Count == 5) { Emit(grp, 4); grp.Clear(); }
            }
            if (grp.Count > 0)
            {
                int keep = grp.Count - 1;
                while (grp.Count < 5) grp.Add(84);
                Emit(grp, keep);
            }
            return outp.ToArray();
        }

        // ----- fonts -----
        private static Font LoadFont(Doc doc, object fontRef, Dictionary<object, Font> cache)
        {
            // A font given by reference is cached by object number, so the same font object is
            // parsed once across all pages. A direct font dictionary is cached under that
            // dictionary instance.
            object key = fontRef is Ref ? ((Ref)fontRef).N : fontRef;
            Font cached;
            if (key != null && cache.TryGetValue(key, out cached)) return cached;
            var f = doc.Dict(fontRef);
            var font = new Font();
            if (f != null)
            {
                string subtype = doc.NameOf(doc.Get(f, "Subtype"));
                // Type0 fonts start with a two-byte code space covering 0 to 0xFFFF; a ToUnicode
                // CMap read below can replace it.
                if (subtype == "Type0")
                {
                    font.TwoByte = true;
                    font.Ranges = new List<int[]> { new[] { 2, 0, 0xFFFF } };
                    var desc = doc.Get(f, "DescendantFonts") as List<object>;
                    var df = desc != null && desc.Count > 0 ? doc.Dict(desc[0]) : null;
                    // Widths come from the first descendant font; DW there defaults to 1000.
                    font.DefaultWidth = doc.Num(df, "DW", 1000);
                    var w = doc.Get(df, "W") as List<object>;
                    if (w != null)
                    {
                        // W holds two entry forms. "c [w1 w2 …]" gives consecutive codes from c,
                        // and "c1 c2 w" gives one width to every code from c1 to c2. For example,
                        // [1 [500 600] 10 20 250] sets code 1 to 500, code 2 to 600 and codes 10
                        // through 20 to 250. The loop stops at the first entry that fits neither
                        // form.
                        for (int i = 0; i < w.Count; )
                        {
                            var first = doc.Resolve(w[i]) as double?;
                            if (first == null) break;
                            var second = doc.Resolve(i + 1 < w.Count ? w[i + 1] : null);
                            var arr = second as List<object>;
                            if (arr != null)
                            {
                                for (int k = 0; k < arr.Count; k++)
                                {
                                    var v = doc.Resolve(arr[k]) as double?;
                                    if (v != null) font.Widths[(int)first.Value + k] = v.Value;
                                }
                                i += 2;
                            }
                            else if (second is double && i + 2 < w.Count)
                            {
                                var h = doc.Resolve(w[i + 2]) as double?;
                                if (h == null) break;
                                // At most 65536 codes per range, which bounds the work for a huge
                                // or reversed range.
                                for (int c = (int)first.Value; c <= (int)((double)second) && c - (int)first.Value < 0x10000; c++)
                                    font.Widths[c] = h.Value;
                                i += 3;
                            }
                            else break;
                        }
                    }
                }
                else
                {
                    // Simple fonts: Widths[i] belongs to code FirstChar + i, so with FirstChar 32,
                    // Widths[0] is the width of the space code.
                    int firstChar = (int)doc.Num(f, "FirstChar", 0);
                    var w = doc.Get(f, "Widths") as List<object>;
                    if (w != null)
                        for (int i = 0; i < w.Count; i++)
                            if (doc.Resolve(w[i]) is double) font.Widths[firstChar + i] = (double)doc.Resolve(w[i]);
                    object enc = doc.Get(f, "Encoding");
                    // /Encoding may be a Name or a dictionary with /BaseEncoding. Only
                    // MacRomanEncoding changes the code page; every other value keeps 1252.
                    string baseEnc = (enc as Name) != null ? ((Name)enc).V : doc.NameOf(doc.Get(doc.Dict(enc), "BaseEncoding"));
                    if (baseEnc == "MacRomanEncoding") font.Simple = Encoding.GetEncoding(10000);
                    var d = doc.Dict(enc);
                    if (d != null)
                    {
                        var diffs = doc.Get(d, "Differences") as List<object>;
                        if (diffs != null)
                        {
                            font.Differences = new Dictionary<int, string>();
                            // In Differences, a number sets the current code and each following
                            // name takes that code and advances it. For example, [65 /A /B 200 /x]
                            // maps 65 to "A", 66 to "B" and 200 to "x".
                            int code = 0;
                            foreach (object o in diffs)
                            {
                                object r = doc.Resolve(o);
                                if (r is double) code = (int)(double)r;
                                else if (r is Name)
                                {
                                    string u = GlyphToUnicode(((Name)r).V);
                                    if (u != null) font.Differences[code] = u;
                                    // Names GlyphToUnicode cannot map still advance the code, so
                                    // later names keep their positions.
                                    code++;
                                }
                            }
                        }
                    }
                }
                // Any font subtype may carry a ToUnicode stream. When present, it takes priority
                // in Font.Decode and may redefine the code lengths.
                var tuc = doc.Resolve(doc.Get(f, "ToUnicode")) as Stream;
                if (tuc != null)
                {
                    // A CMap that cannot be decoded or parsed leaves a note, and the font keeps
                    // whatever the parse had filled in before the failure.
                    try { ParseCMap(Decode(doc, tuc), font); }
                    catch (Exception ex) { doc.Notes.Add("ToUnicode CMap unreadable: " + ex.Message); }
                }
                else if (subtype == "Type0")
                    doc.Notes.Add("font " + doc.NameOf(doc.Get(f, "BaseFont")) + " has no ToUnicode map: its text cannot be extracted");
            }
            // Even a font whose dictionary was missing is cached, as an empty Font, so later
            // lookups for the same key return it directly.
            if (key != null) cache[key] = font;
            return font;
        }

        /// <summary>
        /// Scans a CMap as plain tokens. Operands are collected only between a begincodespacerange,
        /// beginbfchar or beginbfrange keyword and the next operator, and any operator clears them.
        /// Code-space pairs become [length, low, high], bfchar pairs map a code to text, and
        /// bfrange triples map a run of codes. Found code-space ranges replace Ranges, with TwoByte
        /// set only if all are two bytes long. Without them, any mapped code above 255 switches the
        /// font to fixed two-byte codes.
        /// </summary>
        private static void ParseCMap(byte[] data, Font f)
        {
            var lex = new Lexer(data);
            var stack = new List<object>();
            var ranges = new List<int[]>();
            // A fresh map each call, so a font's text mapping comes from one CMap only.
            f.ToUni = new Dictionary<int, string>();
            string block = null;
            while (!lex.Eof)
            {
                object o = lex.Next();
                if (o == null) break;
                var op = o as Op;
                if (op != null)
                {
                    switch (op.V)
                    {
                        case "begincodespacerange": case "beginbfchar": case "beginbfrange":
                            block = op.V; stack.Clear(); continue;
                        case "endcodespacerange":
                            // Operands are read in pairs; a pair that is not two strings is
                            // skipped and the next pair starts two tokens on.
                            for (int i = 0; i + 1 < stack.Count; i += 2)
                                if (stack[i] is Str && stack[i + 1] is Str)
                                    ranges.Add(new[] { ((Str)stack[i]).B.Length, ToInt(((Str)stack[i]).B), ToInt(((Str)stack[i + 1]).B) });
                            break;
                        case "endbfchar":
                            // Codes and targets are read in pairs; a code mapped twice keeps its
                            // last target.
                            for (int i = 0; i + 1 < stack.Count; i += 2)
                                if (stack[i] is Str && stack[i + 1] is Str)
                                    f.ToUni[ToInt(((Str)stack[i]).B)] = Utf16(((Str)stack[i + 1]).B);
                            break;
                        case "endbfrange":
                            for (int i = 0; i + 2 < stack.Count; i += 3)
                            {
                                if (!(stack[i] is Str) || !(stack[i + 1] is Str)) continue;
                                int lo = ToInt(((Str)stack[i]).B), hi = ToInt(((Str)stack[i + 1]).B);
                                // Ranges spanning more than 65536 codes are skipped entirely.
                                if (hi - lo > 0xFFFF) continue;
                                if (stack[i + 2] is Str)
                                {
                                    // The copy keeps the parsed Str intact while its last byte is
                                    // incremented with carry for each further code. For example,
                                    // codes 0x10 to 0x12 with target <0041> map to "A", "B" and
                                    // "C".
                                    var b = (byte[])((Str)stack[i + 2]).B.Clone();
                                    for (int c = lo; c <= hi; c++)
                                    {
                                        f.ToUni[c] = Utf16(b);
                                        for (int k = b.Length - 1; k >= 0; k--) if (++b[k] != 0) break;
                                    }
                                }
                                else if (stack[i + 2] is List<object>)
                                {
                                    // The array form lists one target string per code; codes past
                                    // the array's end, or with a non-string entry, stay unmapped.
                                    var arr = (List<object>)stack[i + 2];
                                    for (int c = lo; c <= hi && c - lo < arr.Count; c++)
                                        if (arr[c - lo] is Str) f.ToUni[c] = Utf16(((Str)arr[c - lo]).B);
                                }
                            }
                            break;
                    }
                    // Any operator, including ones with no case above such as def, closes the
                    // current block and discards pending operands.
                    block = null; stack.Clear();
                    continue;
                }
                if (block != null) stack.Add(o);
            }
            if (ranges.Count > 0)
            {
                f.Ranges = ranges;
                f.TwoByte = ranges.All(r => r[0] == 2);
            }
            else if (f.ToUni.Keys.Any(k => k > 255))   // no codespace: assume 2-byte (Identity-H)
            {
                // Same identity two-byte code space as a Type0 font without a CMap.
                f.TwoByte = true;
                f.Ranges = new List<int[]> { new[] { 2, 0, 0xFFFF } };
            }
        }

        /// <summary>
        /// Big-endian integer from at most the first four bytes, so &lt;01 02&gt; gives 258.
        /// </summary>
        private static int ToInt(byte[] b)
        {
            int v = 0;
            foreach (byte x in b.Take(4)) v = (v << 8) | x;
            return v;
        }
        /// <summary>
        /// A single byte is taken as a character code directly. Longer values decode as UTF-16BE,
        /// ignoring an odd trailing byte and removing NUL characters; surrogate pairs give
        /// characters beyond the Basic Multilingual Plane.
        /// </summary>
        private static string Utf16(byte[] b)
        {
            if (b.Length == 1) return ((char)b[0]).ToString();
            return Encoding.BigEndianUnicode.GetString(b, 0, b.Length - (b.Length % 2)).Replace("\0", "");
        }

        // ----- content streams -----
        private sealed class Span
        {
            /// <summary>
            /// X and Y give the run's start and X2 its end along x, in the coordinates produced by
            /// the current matrix. Size is an estimated glyph height.
            /// </summary>
            public double X, Y, X2, Size;
            public string Text;
            /// <summary>
            /// Key in the form "resource name#object number@height", which Layout compares to find
            /// font changes between lines.
            /// </summary>
            public string Font;
        }
        /// <summary>
        /// An affine matrix in PDF order [A B C D E F], with points as row vectors. Mul(x, y)
        /// applies x first and then y, so translating by 5 and then scaling by 2 moves x = 0 to 10.
        /// </summary>
        private struct M3
        {
            public double A, B, C, D, E, F;
            public static M3 Id { get { return new M3 { A = 1, D = 1 }; } }
            public static M3 Mul(M3 x, M3 y)
            {
                return new M3
                {
                    A = x.A * y.A + x.B * y.C, B = x.A * y.B + x.B * y.D,
                    C = x.C * y.A + x.D * y.C, D = x.C * y.B + x.D * y.D,
                    E = x.E * y.A + x.F * y.C + y.E, F = x.E * y.B + x.F * y.D + y.F
                };
            }
        }

        /// <summary>
        /// /Contents may be one stream or an array of streams. They are decoded and joined with a
        /// newline between them, so tokens at a boundary never merge. The result uses the page's
        /// (possibly inherited) resources, starts from the identity matrix and passes through
        /// Layout. A page with no readable content yields "".
        /// </summary>
        private static string PageText(Doc doc, Dictionary<string, object> page, Dictionary<object, Font> fonts)
        {
            var spans = new List<Span>();
            object contents = doc.Get(page, "Contents");
            var list = contents is List<object>
                ? ((List<object>)contents).Select(o => doc.Resolve(o)).OfType<Stream>().ToList()
                : new List<Stream> { contents as Stream };
            var all = new List<byte>();
            foreach (var s in list) { if (s == null) continue; all.AddRange(Decode(doc, s)); all.Add((byte)'\n'); }
            var resources = doc.Dict(doc.Get(page, "Resources"));
            Run(doc, all.ToArray(), resources, M3.Id, spans, fonts, 0);
            return Layout(spans);
        }

        /// <summary>
        /// Interprets one content stream. Operands pile up until an operator arrives, which reads
        /// them from the end through N, and then the pile is cleared. The state covers the CTM with
        /// a q/Q save stack, the text and line matrices, the current font, and size and spacing
        /// values. Text operators call Show, which appends Spans. Do recurses into Form XObjects up
        /// to depth 4, with the form's matrix applied before the current CTM and with the form's
        /// own resources or else the caller's.
        /// </summary>
        private static void Run(Doc doc, byte[] content, Dictionary<string, object> res, M3 ctm0, List<Span> spans,
                                 Dictionary<object, Font> fonts, int depth)
        {
            var lex = new Lexer(content);
            var ops = new List<object>();        // pending operands
            var ctm = ctm0;
            var stack = new Stack<M3>();
            var tm = M3.Id; var tlm = M3.Id;
            // Size 10 applies until a Tf sets it; th is horizontal scaling as a fraction, so 1
            // means 100%.
            Font font = null; string fontKey = null; double size = 10, tc = 0, tw = 0, th = 1, tl = 0, rise = 0;
            var fontsRes = doc.Dict(doc.Get(res, "Font"));
            var xobjs = doc.Dict(doc.Get(res, "XObject"));

            while (true)
            {
                object tok = lex.Next();
                if (tok == null) break;
                var op = tok as Op;
                if (op == null) { ops.Add(tok); continue; }

                switch (op.V)
                {
                    case "q": stack.Push(ctm); break;
                    // A Q without a matching q is ignored.
                    case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                    case "cm":
                        // The new matrix goes before the CTM (cm × CTM), so it acts in the current
                        // user space.
                        if (ops.Count >= 6)
                            ctm = M3.Mul(new M3 { A = N(ops, -6), B = N(ops, -5), C = N(ops, -4), D = N(ops, -3), E = N(ops, -2), F = N(ops, -1) }, ctm);
                        break;
                    // BT resets both text matrices to identity; the other text state carries over
                    // from earlier text objects.
                    case "BT": tm = M3.Id; tlm = M3.Id; break;
                    case "Tf":
                        if (ops.Count >= 2)
                        {
                            size = N(ops, -1);
                            var fn = ops[ops.Count - 2] as Name;
                            // The key pairs the resource name with the referenced object number,
                            // for example "F1#12", so the same name bound to different fonts in
                            // different forms gives different keys.
                            fontKey = (fn == null ? "" : fn.V) + "#" + (fn != null && fontsRes != null && fontsRes.ContainsKey(fn.V) && fontsRes[fn.V] is Ref
                                ? ((Ref)fontsRes[fn.V]).N.ToString(CultureInfo.InvariantCulture) : "");
                            // A name missing from the font resources gets an empty Font: code page
                            // 1252 and width 500.
                            font = fn != null && fontsRes != null && fontsRes.ContainsKey(fn.V)
                                ? LoadFont(doc, fontsRes[fn.V], fonts) : new Font();
                        }
                        break;
                    case "TL": tl = N(ops, -1); break;
                    case "Tc": tc = N(ops, -1); break;
                    case "Tw": tw = N(ops, -1); break;
                    // Tz is given in percent, so Tz 100 becomes a factor of 1.
                    case "Tz": th = N(ops, -1) / 100.0; break;
                    case "Ts": rise = N(ops, -1); break;
                    // Td moves the start of the line by (tx, ty) in the line matrix's space, and
                    // the text matrix restarts there.
                    case "Td": { tlm = M3.Mul(new M3 { A = 1, D = 1, E = N(ops, -2), F = N(ops, -1) }, tlm); tm = tlm; } break;
                    // TD also sets the leading to −ty, so a later T* repeats the same vertical
                    // step.
                    case "TD": tl = -N(ops, -1); { tlm = M3.Mul(new M3 { A = 1, D = 1, E = N(ops, -2), F = N(ops, -1) }, tlm); tm = tlm; } break;
                    case "Tm": if (ops.Count >= 6) { tlm = new M3 { A = N(ops, -6), B = N(ops, -5), C = N(ops, -4), D = N(ops, -3), E = N(ops, -2), F = N(ops, -1) }; tm = tlm; } break;
                    // T* moves to the next line by the leading; a positive TL moves down.
                    case "T*": { tlm = M3.Mul(new M3 { A = 1, D = 1, F = -tl }, tlm); tm = tlm; } break;
                    case "Tj":
                        if (ops.Count > 0 && ops[ops.Count - 1] is Str) Show(((Str)ops[ops.Count - 1]).B);
                        break;
                    case "'":
                        { tlm = M3.Mul(new M3 { A = 1, D = 1, F = -tl }, tlm); tm = tlm;
                          if (ops.Count > 0 && ops[ops.Count - 1] is Str) Show(((Str)ops[ops.Count - 1]).B); }
                        break;
                    // The " operator sets word spacing and then character spacing from its first
                    // two operands, then behaves like the ' operator.
                    case "\"":
                        if (ops.Count >= 3) { tw = N(ops, -3); tc = N(ops, -2); }
                        { tlm = M3.Mul(new M3 { A = 1, D = 1, F = -tl }, tlm); tm = tlm;
                          if (ops.Count > 0 && ops[ops.Count - 1] is Str) Show(((Str)ops[ops.Count - 1]).B); }
                        break;
                    case "TJ":
                        if (ops.Count > 0 && ops[ops.Count - 1] is List<object>)
                            foreach (object it in (List<object>)ops[ops.Count - 1])
                            {
                                // Numbers in a TJ array are in thousandths of the text size and
                                // are subtracted. At size 10 with 100% scaling, 120 shifts the
                                // next string left by 1.2, and −250 widens the gap by 2.5.
                                if (it is Str) Show(((Str)it).B);
                                else if (it is double) tm = M3.Mul(new M3 { A = 1, D = 1, E = -(double)it / 1000.0 * size * th }, tm);
                            }
                        break;
                    case "Do":
                        // The depth limit bounds recursion, including forms that invoke
                        // themselves.
                        if (depth < 4 && ops.Count > 0 && ops[ops.Count - 1] is Name && xobjs != null
                            && xobjs.ContainsKey(((Name)ops[ops.Count - 1]).V))
                        {
                            var xo = doc.Resolve(xobjs[((Name)ops[ops.Count - 1]).V]) as Stream;
                            if (xo != null && doc.NameOf(doc.Get(xo.Dict, "Subtype")) == "Form")
                            {
                                var m = doc.Get(xo.Dict, "Matrix") as List<object>;
                                // The form's Matrix maps form space into the space current at Do.
                                M3 m3 = m != null && m.Count == 6 ? new M3 { A = (double)doc.Resolve(m[0]), B = (double)doc.Resolve(m[1]), C = (double)doc.Resolve(m[2]), D = (double)doc.Resolve(m[3]), E = (double)doc.Resolve(m[4]), F = (double)doc.Resolve(m[5]) } : M3.Id;
                                try
                                {
                                    // A form without its own resources uses the caller's.
                                    Run(doc, Decode(doc, xo), doc.Dict(doc.Get(xo.Dict, "Resources")) ?? res, M3.Mul(m3, ctm), spans, fonts, depth + 1);
                                }
                                catch (Exception ex) { doc.Notes.Add("form XObject: " + ex.Message); }
                            }
                        }
                        break;
                    case "BI":
                        {
                            // inline images are skipped to EI
                            var m = Regex.Match(Encoding.GetEncoding(28591).GetString(content).Substring(lex.Pos), @"\sEI\s");
                            lex.Pos = m.Success ? lex.Pos + m.Index + m.Length : content.Length;
                        }
                        break;
                }
                // Operands are cleared after every operator, handled or not, so none carry over to
                // the next operator.
                ops.Clear();
            }

            // A local function that reads and advances the enclosing Run's state. The start point
            // comes from [size×th 0 0 size 0 rise] × tm × CTM. Each code advances by (width/1000 ×
            // size + Tc, plus Tw for single-byte code 32) × th; with width 500, size 12 and no
            // spacing, that is 6 units. The end x comes from moving tm × CTM by the total advance,
            // and tm then advances so the next string continues from there.
            void Show(byte[] bytes)
            {
                if (font == null) font = new Font();
                M3 trm = M3.Mul(new M3 { A = size * th, D = size, F = rise }, M3.Mul(tm, ctm));
                var sb = new StringBuilder();
                double adv = 0;
                foreach (var kv in font.Decode(bytes))
                {
                    sb.Append(kv.Value);
                    double w = font.Width(kv.Key) / 1000.0 * size + tc + (kv.Key == 32 && !font.TwoByte ? tw : 0);
                    adv += w * th;
                }
                double x = trm.E, y = trm.F;
                M3 end = M3.Mul(new M3 { A = 1, D = 1, E = adv }, M3.Mul(tm, ctm));
                // Height is size × √|A×D| of tm × CTM. A 90-degree rotation gives A = D = 0, and
                // then the fallback below uses the raw font size.
                double hgt = Math.Abs(size * Math.Sqrt(Math.Abs((tm.A * ctm.A + tm.B * ctm.C) * (tm.D * ctm.D + tm.C * ctm.B))));
                if (hgt <= 0) hgt = Math.Abs(size);
                // Runs with no decoded text add no Span, but their advance still moves the text
                // matrix.
                if (sb.Length > 0)
                    spans.Add(new Span { X = x, Y = y, X2 = end.E, Size = hgt, Text = sb.ToString(),
                        Font = fontKey + "@" + Math.Round(hgt, 1).ToString(CultureInfo.InvariantCulture) });
                tm = M3.Mul(new M3 { A = 1, D = 1, E = adv }, tm);
            }
        }

        /// <summary>
        /// Indexes from the end, so N(ops, -1) is the last operand. A missing or non-numeric
        /// operand reads as 0.
        /// </summary>
        private static double N(List<object> ops, int i)
        {
            int idx = ops.Count + i;
            return idx >= 0 && ops[idx] is double ? (double)ops[idx] : 0;
        }

        // ----- layout: group glyph runs into lines and order by position -----
        // Horizontal gap, in multiples of the font size, that separates table columns.
        private const double ColumnGap = 2.5;
        /// <summary>
        /// Keeps spans with visible text or exactly one space, sorted from top to bottom (PDF y
        /// grows upward) and then from left to right. A span joins the current line when its Y is
        /// within half the larger height, or at least 1, of the line's first span. With size 10, Y
        /// 700 and 696 share a line while 690 starts a new one.
        /// </summary>
        private static string Layout(List<Span> spans)
        {
            if (spans.Count == 0) return "";
            // Runs made only of white space are dropped, except a single space.
            var ordered = spans.Where(s => s.Text.Trim().Length > 0 || s.Text == " ")
                             .OrderByDescending(s => s.Y).ThenBy(s => s.X).ToList();
            var lines = new List<List<Span>>();
            foreach (var s in ordered)
            {
                var cur = lines.LastOrDefault();
                // Nearness is measured against the line's first span, so a line does not drift as
                // spans are added.
                if (cur != null && Math.Abs(cur[0].Y - s.Y) <= Math.Max(1, Math.Max(cur.Max(x => x.Size), s.Size) * 0.5)) cur.Add(s);
                else lines.Add(new List<Span> { s });
            }
            var sb = new StringBuilder();
            double? prevY = null, prevSize = null;
            string prevFont = null;
            bool prevColumn = false;
            // The leftmost start on the page is the zero point for indentation.
            double pageLeft = ordered.Min(s => s.X);
            foreach (var line in lines)
            {
                var parts = line.OrderBy(s => s.X).ToList();
                double size = parts.Max(s => s.Size);
                // The dominant font of a line is the key carrying the most non-space characters.
                string dom = parts.GroupBy(s => s.Font)
                                  .OrderByDescending(g => g.Sum(s => s.Text.Trim().Length)).First().Key;
                // A vertical drop of more than 1.75 times the larger line height adds a blank
                // line: with size 10, a drop of 18 does and a drop of 14 does not.
                bool gap = prevY != null && (prevY.Value - parts[0].Y) > (Math.Max(size, prevSize ?? size) * 1.75);
                // a wide gap between runs marks a table row: a font change there starts no new paragraph
                bool column = parts.Count > 1 && parts.Zip(parts.Skip(1), (p, q) => p.Text.Trim().Length > 1 && q.X - p.X2 > size * ColumnGap).Any(b => b);
                // A change of dominant font also adds a blank line, unless this line or the one
                // before looked like a table row.
                if (gap || (prevFont != null && dom != prevFont && !column && !prevColumn)) sb.Append('\n');
                var lineText = new StringBuilder();
                // One space per half the font size from the page's left edge, at most 40. For
                // example, page left 72, x 102 and size 10 give 30 / 5 = 6 spaces.
                int indent = (int)Math.Round(Math.Max(0, parts[0].X - pageLeft) / Math.Max(size * 0.5, 1));
                lineText.Append(' ', Math.Min(indent, 40));
                double? prevX2 = null;
                foreach (var p in parts)
                {
                    if (prevX2 != null)
                    {
                        double gapX = p.X - prevX2.Value;
                        // Gaps wider than ColumnGap × size become four spaces. Gaps from 0.18 ×
                        // size up to that add one space unless one is already there, and smaller
                        // gaps join runs directly, as with kerned pieces of one word.
                        if (gapX > size * ColumnGap) lineText.Append("    ");
                        else if (gapX > size * 0.18 && lineText.Length > 0 && lineText[lineText.Length - 1] != ' ' && !p.Text.StartsWith(" "))
                            lineText.Append(' ');
                    }
                    lineText.Append(p.Text.Replace('\t', ' ').Replace("\0", ""));
                    // Gaps are measured from the furthest right edge so far, so overlapping runs
                    // do not create false gaps.
                    prevX2 = Math.Max(prevX2 ?? p.X2, p.X2);
                }
                // Trailing spaces are trimmed and every line ends with '\n', so the page text ends
                // with a newline when it has any lines.
                sb.Append(lineText.ToString().TrimEnd()).Append('\n');
                prevY = parts[0].Y; prevSize = size; prevFont = dom; prevColumn = column;
            }
            return sb.ToString();
        }
    }
}
