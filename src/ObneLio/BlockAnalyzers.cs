/*
 * Fills a CcBlock with the interface members, code references and a code hash of a PLC block,
 * either from SCL text or from SimaticML XML. For SCL, SclLexer tokens go through
 * ParseDeclarations, which finds the members and the range of the body. Analyze then walks the
 * body tokens with a stack of open control structures and records local, global, call, timer,
 * absolute, number and GOTO references. XmlBlockAnalyzer builds one CcNetwork per compile unit and
 * collects references with ExtractRefs. It reuses SclAnalyzer.Hash, SclAnalyzer.TimerMethods and
 * SclLexer for constant values. SplitSources cuts a multi-block SCL file into per-block texts
 * keyed by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ObneLio
{
    // Block code analysis: a token pass over SCL source and, separately, a walk over
    // SimaticML network logic. Both fill the same CcBlock model; CodeHash is a hash of
    // the code without comments and layout.
    internal static class SclAnalyzer
    {
        /// <summary>
        /// Returns the index of the first token after i that is neither a comment nor an attribute,
        /// or -1 at the end. The result is always greater than i, so the callers' test "nx &gt; 0"
        /// means the same as "found".
        /// </summary>
        static int NextSig(List<SclToken> toks, int i)
        {
            for (int k = i + 1; k < toks.Count; k++)
                if (toks[k].Kind != SclTok.Comment && toks[k].Kind != SclTok.Attribute) return k;
            return -1;
        }

        // Block-interface parse: locals with their Input/Output/InOut/Static/Temp/Constant
        // sections, data types and the first comment on the declaration's own line, plus the
        // range of the executable part between BEGIN and the block end.
        public static List<CcMember> ParseDeclarations(List<SclToken> toks, out int bodyStart, out int bodyEnd)
        {
            var members = new List<CcMember>();
            // When no block-end keyword is found later, bodyEnd stays toks.Count and the body runs
            // to the last token.
            bodyStart = -1; bodyEnd = toks.Count;
            // A null section means the scan is outside any VAR…END_VAR group. There only section
            // keywords and BEGIN are acted on.
            string section = null;
            int structDepth = 0;
            // Set when the next name may start a declaration: on entering a section and after each
            // ';'. Cleared once "name :" is read, so identifiers in the type or initializer never
            // start a member before the next ';'.
            bool any = false;
            CcMember cur = null;
            StringBuilder type = null;
            for (int i = 0; i < toks.Count; i++)
            {
                var t = toks[i];
                // Attaches only the first non-empty comment that sits on the same line as the
                // current member's name. Comments on lines above a declaration are dropped, e.g.
                // "x : Int; // speed" gives x the comment "speed".
                if (t.Kind == SclTok.Comment) { if (cur != null && cur.Comment == null && t.Line == cur.Line && t.Text.Length > 0) cur.Comment = t.Text; continue; }
                if (t.Kind == SclTok.Attribute) continue;
                if (section == null)
                {
                    if (t.Kind == SclTok.Ident)
                    {
                        switch (t.Up)
                        {
                            // Declarations end at the first BEGIN outside a section: the check
                            // after the switch leaves the loop at once.
                            case "BEGIN": bodyStart = i + 1; break;
                            case "VAR_INPUT": section = "Input"; break;
                            case "VAR_OUTPUT": section = "Output"; break;
                            case "VAR_IN_OUT": section = "InOut"; break;
                            case "VAR_TEMP": section = "Temp"; break;
                            // VAR and VAR_STAT both count as Static. A CONSTANT keyword on the
                            // same line turns the section into Constant, while RETAIN, NON_RETAIN
                            // and DB_SPECIFIC are skipped by moving i onto them.
                            case "VAR_STAT": case "VAR":
                                section = "Static";
                                {
                                    int nx = NextSig(toks, i);
                                    if (nx > 0 && toks[nx].Kind == SclTok.Ident && toks[nx].Line == t.Line)
                                    {
                                        string d = toks[nx].Up;
                                        if (d == "CONSTANT") { section = "Constant"; i = nx; }
                                        else if (d == "RETAIN" || d == "NON_RETAIN" || d == "DB_SPECIFIC") i = nx;
                                    }
                                }
                                break;
                        }
                        if (bodyStart >= 0) break;
                        // Each new section resets the struct depth and forgets the current member,
                        // so a later comment cannot bind to a member of the previous section.
                        if (section != null) { structDepth = 0; any = true; cur = null; }
                    }
                    continue;
                }
                // An END_VAR inside an open STRUCT does not close the section; only one at depth
                // zero does.
                if (t.Kind == SclTok.Ident && t.Up == "END_VAR" && structDepth <= 0) { section = null; continue; }
                // A STRUCT right after "name :" sets that member's type to "Struct" and finishes
                // it. Every token up to the matching END_STRUCT is then skipped by the depth
                // check, so inline struct fields never become members.
                if (t.Kind == SclTok.Ident && t.Up == "STRUCT") { if (structDepth == 0 && type != null) { type.Append("Struct"); FinishType(cur, ref type); } structDepth++; continue; }
                if (t.Kind == SclTok.Ident && t.Up == "END_STRUCT") { structDepth--; continue; }
                if (structDepth > 0) continue;
                // A member name is an identifier or quoted name whose next significant token is
                // ':'. i jumps onto the colon so the colon is not added to the type text.
                if (any && (t.Kind == SclTok.Ident || t.Kind == SclTok.Quoted))
                {
                    int nx = NextSig(toks, i);
                    if (nx > 0 && toks[nx].IsSym(":"))
                    {
                        cur = new CcMember { Name = t.Text, Section = section, Line = t.Line };
                        members.Add(cur);
                        any = false; type = new StringBuilder();
                        i = nx; continue;
                    }
                }
                // A ';' ends the declaration. Its type is fixed if still open, and the next name
                // may start a new member.
                if (t.IsSym(";")) { FinishType(cur, ref type); any = true; continue; }
                // An initializer ends the type text here. Its tokens are not appended because type
                // becomes null, and no member can start until the following ';'.
                if (t.IsSym(":=")) { FinishType(cur, ref type); continue; }
                // Rebuilds the type from its tokens, adding a space only before a name and never
                // directly after '['. For example "Array [ 0 .. 9 ] of Int" becomes "Array[0..9]
                // of Int". Quoted names are wrapped in quotes again.
                if (type != null) { if (type.Length > 0 && (t.Kind == SclTok.Ident || t.Kind == SclTok.Quoted) && !type.ToString().EndsWith("[")) type.Append(' '); type.Append(t.Kind == SclTok.Quoted ? "\"" + t.Text + "\"" : t.Text); }
            }
            if (bodyStart >= 0)
            {
                // Searches backwards, so the last END_FUNCTION, END_FUNCTION_BLOCK or
                // END_ORGANIZATION_BLOCK at or after the body start becomes the exclusive body
                // end.
                for (int k = toks.Count - 1; k >= bodyStart; k--)
                    if (toks[k].Kind == SclTok.Ident && (toks[k].Up.StartsWith("END_FUNCTION") || toks[k].Up == "END_ORGANIZATION_BLOCK")) { bodyEnd = k; break; }
            }
            return members;
        }

        /// <summary>
        /// Keeps the first type recorded for a member. It always clears the builder, so later
        /// tokens are not collected until a new member starts.
        /// </summary>
        static void FinishType(CcMember cur, ref StringBuilder type)
        {
            if (cur != null && type != null && cur.DataType == null) cur.DataType = type.ToString().Trim();
            type = null;
        }

        // SCL text: declarations, then the code between BEGIN and the block end.
        public static void Analyze(string source, CcBlock b)
        {
            var toks = SclLexer.Tokenize(source);
            int bodyStart, bodyEnd;
            b.Members = ParseDeclarations(toks, out bodyStart, out bodyEnd);
            // Without BEGIN the members are kept, but no references or hash are produced and
            // CodeAnalyzed is left unset.
            if (bodyStart < 0) { b.Note = "SCL source without BEGIN: code not analyzed"; return; }
            var code = new List<SclToken>();
            // Only significant tokens are kept. Their neighbours, the line count, the size and the
            // hash therefore ignore comments and attributes.
            for (int i = bodyStart; i < bodyEnd; i++) if (toks[i].Kind != SclTok.Comment && toks[i].Kind != SclTok.Attribute) code.Add(toks[i]);
            var frames = new List<Frame>();
            // Depth of open '[' brackets, used to mark numbers that sit inside an array index.
            int bracket = 0;
            // Distinct source lines holding at least one code token; its count becomes CodeLines.
            var lines = new HashSet<int>();
            for (int i = 0; i < code.Count; i++)
            {
                var t = code[i];
                lines.Add(t.Line);
                var prev = i > 0 ? code[i - 1] : null;
                var next = i + 1 < code.Count ? code[i + 1] : null;
                switch (t.Kind)
                {
                    case SclTok.Ident:
                        if (prev != null && prev.IsSym(".")) break; // member access, not a keyword
                        if (Openers.Contains(t.Up))
                        {
                            frames.Add(new Frame { Kw = t.Up, Line = t.Line });
                            // Strict comparison: MaxDepthLine is the first line that reaches the
                            // deepest nesting.
                            if (frames.Count > b.MaxDepth) { b.MaxDepth = frames.Count; b.MaxDepthLine = t.Line; }
                        }
                        else if (Closers.TryGetValue(t.Up, out var open))
                        {
                            // A closer pairs with the nearest open frame of its own keyword. Any
                            // frames still open above it are dropped too, e.g. IF, FOR, END_IF
                            // removes both frames. A closer with no match is ignored.
                            int f = frames.FindLastIndex(fr => fr.Kw == open);
                            if (f >= 0)
                            {
                                var fr = frames[f];
                                frames.RemoveRange(f, frames.Count - f);
                                // HasElse is set by any ELSE met while this frame was innermost,
                                // so a CASE counts as lacking ELSE only if none appeared at its
                                // own level. It is reported by the line of its CASE keyword.
                                if (open == "CASE" && !fr.HasElse) b.CaseWithoutElse.Add(fr.Line);
                            }
                        }
                        else if (t.Up == "ELSE" && frames.Count > 0) frames[frames.Count - 1].HasElse = true;
                        else if (t.Up == "GOTO") b.Refs.Add(new CcRef { Kind = CcRefKind.Goto, Name = next != null ? next.Text : null, Text = "GOTO " + (next != null ? next.Text : null), Line = t.Line });
                        break;
                    case SclTok.Local:
                        // Local tokens come from the lexer without their '#'; the prefix is added
                        // back for the display text.
                        b.Refs.Add(new CcRef { Kind = CcRefKind.Local, Name = t.Text, Text = "#" + t.Text, Line = t.Line });
                        break;
                    case SclTok.Quoted:
                        if (prev != null && prev.IsSym(".")) break; // quoted member name, not a global
                        // A quoted name directly followed by '(' is a call of a global block.
                        if (next != null && next.IsSym("(")) { b.Refs.Add(new CcRef { Kind = CcRefKind.GlobalCall, Name = t.Text, Text = "\"" + t.Text + "\"(...)", Line = t.Line }); break; }
                        // The pattern "Inst".TON( needs four tokens: name, '.', a timer or counter
                        // method and '('. A shorter tail falls through to a plain global access.
                        if (next != null && next.IsSym(".") && i + 3 < code.Count && code[i + 2].Kind == SclTok.Ident && TimerMethods.Contains(code[i + 2].Text) && code[i + 3].IsSym("("))
                        {
                            b.Refs.Add(new CcRef { Kind = CcRefKind.TimerCall, Name = t.Text, Text = "\"" + t.Text + "\"." + code[i + 2].Text + "(...)", Line = t.Line });
                            break;
                        }
                        // global access with its member path: "Data".Field.Sub
                        {
                            var txt = new StringBuilder("\"" + t.Text + "\"");
                            // Appends ".member" pairs while a dot is followed by a name. It stops
                            // at the first other token, so "Data".Arr[1].x is recorded as
                            // "Data".Arr.
                            for (int k = i + 1; k + 1 < code.Count && code[k].IsSym(".") && (code[k + 1].Kind == SclTok.Ident || code[k + 1].Kind == SclTok.Quoted); k += 2)
                                txt.Append('.').Append(code[k + 1].Kind == SclTok.Quoted ? "\"" + code[k + 1].Text + "\"" : code[k + 1].Text);
                            b.Refs.Add(new CcRef { Kind = CcRefKind.Global, Name = t.Text, Text = txt.ToString(), Line = t.Line });
                        }
                        break;
                    case SclTok.Absolute:
                        // An absolute token after a dot belongs to a member path and is not
                        // recorded as an address.
                        if (prev != null && prev.IsSym(".")) break;
                        b.Refs.Add(new CcRef { Kind = CcRefKind.Absolute, Name = t.Text, Text = t.Text, Line = t.Line });
                        break;
                    case SclTok.Number:
                        // InIndex is true inside brackets. CaseLabel is true only when the
                        // innermost open frame is a CASE and IsCaseLabel finds the label colon.
                        b.Refs.Add(new CcRef { Kind = CcRefKind.Number, Name = t.Text, Text = t.Text, Line = t.Line, Value = t.Value, Based = t.Based, InIndex = bracket > 0, CaseLabel = frames.Count > 0 && frames[frames.Count - 1].Kw == "CASE" && IsCaseLabel(code, i) });
                        break;
                    case SclTok.Symbol:
                        // An unmatched ']' never drives the depth below zero.
                        if (t.Text == "[") bracket++;
                        else if (t.Text == "]" && bracket > 0) bracket--;
                        break;
                }
            }
            b.CodeLines = lines.Count;
            b.CodeSize = code.Count;
            // Identifiers enter the hash uppercased and other tokens as "Kind:Text". Code that
            // differs only in keyword or name case, comments or layout therefore gets the same
            // hash.
            b.CodeHash = Hash(string.Join(" ", code.Select(t => t.Kind == SclTok.Ident ? t.Up : t.Kind + ":" + t.Text)));
            b.CodeAnalyzed = true;
        }

        // A number is a CASE label when a ':' follows with only label-list tokens
        // (separators, ranges, constants) in between.
        static bool IsCaseLabel(List<SclToken> code, int k)
        {
            // Scans forward from the number. In "1, 3..5 :" a colon is reached, so the result is
            // true. In "x := 1 + 2;" the '+' stops the scan with false, as does running out of
            // tokens.
            for (int m = k + 1; m < code.Count; m++)
            {
                var t = code[m];
                if (t.IsSym(":")) return true;
                if (!t.IsSym(",") && !t.IsSym("..") && !t.IsSym("-") && t.Kind != SclTok.Number && t.Kind != SclTok.Typed && t.Kind != SclTok.Local && t.Kind != SclTok.Quoted) return false;
            }
            return false;
        }

        static readonly HashSet<string> Openers = new HashSet<string> { "IF", "CASE", "FOR", "WHILE", "REPEAT" };
        static readonly Dictionary<string, string> Closers = new Dictionary<string, string>
            { { "END_IF", "IF" }, { "END_CASE", "CASE" }, { "END_FOR", "FOR" }, { "END_WHILE", "WHILE" }, { "END_REPEAT", "REPEAT" } };
        /// <summary>
        /// Compared without case, and also used by XmlBlockAnalyzer to classify part names.
        /// </summary>
        internal static readonly HashSet<string> TimerMethods = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TON", "TOF", "TP", "TONR", "CTU", "CTD", "CTUD" };
        /// <summary>
        /// One open control structure: its keyword, the line it opened on, and whether an ELSE was
        /// seen at its level.
        /// </summary>
        sealed class Frame { public string Kw; public int Line; public bool HasElse; }

        /// <summary>
        /// SHA-1 over the UTF-8 bytes, returned as 40 uppercase hex digits with the dashes removed.
        /// </summary>
        internal static string Hash(string s)
        {
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        // Splits an SCL source file into its blocks, keyed by block name.
        static readonly Regex _sclBlockStart = new Regex("^(FUNCTION_BLOCK|FUNCTION|ORGANIZATION_BLOCK|DATA_BLOCK|TYPE)\\s+\"([^\"]+)\"", RegexOptions.Multiline);
        /// <summary>
        /// Each block runs from its header to the next header or the end of text, and text before
        /// the first header is dropped. The regex needs the header at a line start with a quoted
        /// name. A repeated name keeps the later block, compared without case.
        /// </summary>
        public static Dictionary<string, string> SplitSources(string text)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var ms = _sclBlockStart.Matches(text);
            for (int i = 0; i < ms.Count; i++)
            {
                int s = ms[i].Index, e = i + 1 < ms.Count ? ms[i + 1].Index : text.Length;
                d[ms[i].Groups[2].Value] = text.Substring(s, e - s);
            }
            return d;
        }
    }

#region SimaticML network code

    internal static class XmlBlockAnalyzer
    {
        /// <summary>
        /// Matches children by local name only, ignoring namespaces. A null parent yields nothing,
        /// so nested Kid calls on missing elements return null instead of throwing.
        /// </summary>
        static IEnumerable<XElement> Kids(XElement e, string local) { return e != null ? e.Elements().Where(x => x.Name.LocalName == local) : Enumerable.Empty<XElement>(); }
        static XElement Kid(XElement e, string local) { return Kids(e, local).FirstOrDefault(); }
        // a title/comment counts only when one of its language texts is filled
        static bool MlHasText(XElement owner, string composition)
        {
            // Looks only in the owner's direct ObjectList for the MultilingualText with the given
            // CompositionName. Any non-blank Text descendant counts as filled.
            var t = Kids(Kid(owner, "ObjectList"), "MultilingualText").FirstOrDefault(m => (string)m.Attribute("CompositionName") == composition);
            return t != null && t.Descendants().Any(e => e.Name.LocalName == "Text" && !string.IsNullOrWhiteSpace(e.Value));
        }

        public static void Analyze(XDocument doc, CcBlock b)
        {
            // The block element is the first root child whose local name starts with "SW.Blocks.".
            var block = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.", StringComparison.Ordinal));
            if (block == null) { b.Note = "SimaticML without block element"; return; }
            // member table (informative members are skipped)
            b.Members = new List<CcMember>();
            // Takes the first Sections element whose parent is Interface; its Section children
            // give the member section names.
            var iface = block.Descendants().FirstOrDefault(e => e.Name.LocalName == "Sections" && e.Parent?.Name.LocalName == "Interface");
            foreach (var sec in Kids(iface, "Section"))
                foreach (var m in Kids(sec, "Member"))
                {
                    if (string.Equals((string)m.Attribute("Informative"), "true", StringComparison.OrdinalIgnoreCase)) continue;
                    // The member comment is the first non-blank MultiLanguageText value; otherwise
                    // it is null.
                    var cmt = Kids(Kid(m, "Comment"), "MultiLanguageText").Select(x => x.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                    b.Members.Add(new CcMember { Name = (string)m.Attribute("Name"), Section = (string)sec.Attribute("Name"), DataType = (string)m.Attribute("Datatype"), Comment = cmt });
                }
            b.Networks = new List<CcNetwork>();
            var src = new StringBuilder();
            int refCount = 0;
            // Compile units are taken in document order, and network indexes are 1-based in that
            // order.
            var units = block.Descendants().Where(e => e.Name.LocalName == "SW.Blocks.CompileUnit").ToList();
            for (int n = 0; n < units.Count; n++)
            {
                var unit = units[n];
                var attrs = Kid(unit, "AttributeList");
                var logic = Kid(attrs, "NetworkSource");
                var nw = new CcNetwork { Index = n + 1, Language = Kid(attrs, "ProgrammingLanguage")?.Value, HasTitle = MlHasText(unit, "Title"), HasComment = MlHasText(unit, "Comment"), Empty = logic == null || !logic.HasElements };
                b.Networks.Add(nw);
                // Empty networks stay in the list with their title and comment flags, but add
                // nothing to references, size or hash.
                if (nw.Empty) continue;
                refCount += ExtractRefs(logic, nw.Index, b);
                // normalized code: the network source without UIds
                var norm = new XElement(logic);
                // The copy is stripped of UId attributes so the hash does not change when only
                // element ids differ. The source document itself stays untouched.
                foreach (var e in norm.DescendantsAndSelf()) e.Attributes().Where(a => a.Name.LocalName == "UId").Remove();
                // Serialized without indentation and appended in network order, so the order of
                // networks affects the hash.
                src.Append(norm.ToString(SaveOptions.DisableFormatting));
            }
            // For SimaticML, CodeSize is the number of access and part/call elements counted by
            // ExtractRefs, not a token count.
            b.CodeSize = refCount;
            b.CodeHash = SclAnalyzer.Hash(src.ToString());
            b.CodeAnalyzed = true;
        }

        /// <summary>
        /// Name of the first Component anywhere below the element, or null when there is none.
        /// </summary>
        static string FirstComponent(XElement e) { return (string)e.Descendants().FirstOrDefault(c => c.Name.LocalName == "Component")?.Attribute("Name"); }
        static string SymbolText(XElement access)
        {
            var parts = Kids(Kid(access, "Symbol"), "Component").Select(c => (string)c.Attribute("Name")).ToList();
            // Joins the Symbol's direct components, quoting only the first, e.g. Data, Field gives
            // "Data".Field. It falls back to the first component name.
            return parts.Count > 0 ? "\"" + parts[0] + "\"" + string.Concat(parts.Skip(1).Select(c => "." + c)) : FirstComponent(access);
        }
        static string AddressText(XElement access)
        {
            var addr = Kid(access, "Address");
            // An access with no Address child gets a fixed placeholder text.
            if (addr == null) return "absolute address";
            string area = (string)addr.Attribute("Area") ?? "", type = (string)addr.Attribute("Type") ?? "";
            // A missing or unparsable BitOffset leaves bit at 0.
            int.TryParse((string)addr.Attribute("BitOffset"), out int bit);
            // Maps the area to its operand prefix. DB and DI become "DB<number>.DB", and an
            // unknown area name is used as is.
            string prefix = area == "Input" ? "I" : area == "Output" ? "Q" : area == "Memory" ? "M" : area == "PeripheryInput" ? "PI" : area == "PeripheryOutput" ? "PQ" : area == "Timer" ? "T" : area == "Counter" ? "C" : area == "Local" ? "L" : (area == "DB" || area == "DI") ? "DB" + (string)addr.Attribute("BlockNumber") + ".DB" : area;
            // Bool addresses show byte.bit from the bit offset. For example Input with offset 13
            // gives "%I1.5", and DB 5 with offset 16 gives "%DB5.DBX2.0".
            if (string.Equals(type, "Bool", StringComparison.OrdinalIgnoreCase)) return "%" + prefix + (prefix.EndsWith(".DB") ? "X" : "") + (bit / 8) + "." + (bit % 8);
            // Word-size types get W, double-word types D, and every other type B. For example
            // Memory Int at offset 32 gives "%MW4 (Int)".
            string sym = type == "Word" || type == "Int" || type == "UInt" ? "W" : (type == "DWord" || type == "DInt" || type == "Real" || type == "UDInt") ? "D" : "B";
            return "%" + prefix + sym + (bit / 8) + " (" + type + ")";
        }

        static int ExtractRefs(XElement src, int network, CcBlock b)
        {
            // Counts Access and Part/Call elements only; Instance and Token elements add
            // references but not to this count.
            int n = 0;
            foreach (var x in src.Descendants())
            {
                var local = x.Name.LocalName;
                if (local == "Access")
                {
                    n++;
                    // An access with an unlisted scope is still counted but produces no reference.
                    switch ((string)x.Attribute("Scope"))
                    {
                        case "LocalVariable":
                            b.Refs.Add(new CcRef { Kind = CcRefKind.Local, Name = FirstComponent(x), Text = "#" + FirstComponent(x), Network = network }); break;
                        case "GlobalVariable":
                            b.Refs.Add(new CcRef { Kind = CcRefKind.Global, Name = FirstComponent(x), Text = SymbolText(x), Network = network }); break;
                        case "Address":
                            var tx = AddressText(x); b.Refs.Add(new CcRef { Kind = CcRefKind.Absolute, Name = tx, Text = tx, Network = network }); break;
                        // A named local constant is recorded as a local reference; one without a
                        // Constant name adds nothing.
                        case "LocalConstant":
                            { var nm = (string)x.Descendants().FirstOrDefault(e => e.Name.LocalName == "Constant")?.Attribute("Name"); if (nm != null) b.Refs.Add(new CcRef { Kind = CcRefKind.Local, Name = nm, Text = "#" + nm, Network = network }); break; }
                        // Typed and literal constants become Number references only when NumberRef
                        // accepts their value.
                        case "TypedConstant": case "LiteralConstant":
                            { var cref = NumberRef(x, network); if (cref != null) b.Refs.Add(cref); break; }
                        // Label accesses carry no usable name here, so each is recorded as a Goto
                        // named "label".
                        case "Label":
                            b.Refs.Add(new CcRef { Kind = CcRefKind.Goto, Name = "label", Text = "label", Network = network }); break;
                    }
                }
                else if (local == "Instance")
                {
                    string scope = (string)x.Attribute("Scope");
                    var comp = Kids(x, "Component").FirstOrDefault();
                    // Prefers a direct Component child's name and falls back to any Component
                    // below the instance. Instances with no name are skipped.
                    var nm = (string)(comp?.Attribute("Name")) ?? FirstComponent(x);
                    if (nm == null) continue;
                    if (scope == "LocalVariable") b.Refs.Add(new CcRef { Kind = CcRefKind.Local, Name = nm, Text = "#" + nm, Network = network });
                    else if (scope == "GlobalVariable") // global instance of a called part, e.g. an IEC timer/counter
                    {
                        var parent = x.Parent;
                        // An instance inside a Part is a timer or counter call when the part name
                        // matches IecType or TimerMethods; otherwise it is a plain global call.
                        if (parent?.Name.LocalName == "Part")
                        {
                            var t = (string)parent.Attribute("Name") ?? "";
                            bool timer = IecType.IsMatch(t) || SclAnalyzer.TimerMethods.Contains(t);
                            b.Refs.Add(new CcRef { Kind = timer ? CcRefKind.TimerCall : CcRefKind.GlobalCall, Name = nm, Text = t + " \"" + nm + "\"", Network = network });
                        }
                        else
                        {
                            // Outside a Part, the parent's Name attribute is shown in parentheses.
                            // A missing name leaves the parentheses empty.
                            var fn = (string)(parent?.Attribute("Name"));
                            b.Refs.Add(new CcRef { Kind = CcRefKind.GlobalCall, Name = nm, Text = "\"" + nm + "\" (" + fn + ")", Network = network });
                        }
                    }
                }
                else if (local == "Part" || local == "Call")
                {
                    n++;
                    // Every Part and Call counts toward the size, whether or not it adds a
                    // reference.
                    string nm = (string)x.Attribute("Name") ?? "";
                    // jump instructions count as GOTO
                    if (nm.StartsWith("Jump", StringComparison.OrdinalIgnoreCase) || nm.StartsWith("JMP", StringComparison.OrdinalIgnoreCase)) b.Refs.Add(new CcRef { Kind = CcRefKind.Goto, Name = nm, Text = nm, Network = network });
                }
                else if (local == "Token")
                {
                    // Each GOTO token inside the network source is recorded, compared without
                    // case.
                    if (string.Equals((string)x.Attribute("Text"), "GOTO", StringComparison.OrdinalIgnoreCase)) b.Refs.Add(new CcRef { Kind = CcRefKind.Goto, Name = "GOTO", Text = "GOTO", Network = network });
                }
            }
            return n;
        }

        /// <summary>
        /// Anchored and case-insensitive: matches whole names such as IEC_TIMER, IEC_LTIMER,
        /// TON_TIME or CTU_INT.
        /// </summary>
        internal static readonly Regex IecType = new Regex("^(IEC_L?TIMER|IEC_[A-Z]*COUNTER|TON|TOF|TP|TONR|(TON|TOF|TP|TONR)_L?TIME|CTU|CTD|CTUD|(CTU|CTD|CTUD)_[A-Z]+)$", RegexOptions.IgnoreCase);
        // constant types whose value is not taken as a numeric reference
        static readonly HashSet<string> NonNumericTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            "Bool","Time","LTime","S5Time","Date","Time_Of_Day","TimeOfDay","LTime_Of_Day","Date_And_Time","DTL","LDT","Char","WChar","String","WString"
        };

        static CcRef NumberRef(XElement access, int network)
        {
            var c = access.Descendants().FirstOrDefault(x => x.Name.LocalName == "Constant");
            string raw = c?.Descendants().FirstOrDefault(x => x.Name.LocalName == "ConstantValue")?.Value?.Trim();
            string type = c?.Descendants().FirstOrDefault(x => x.Name.LocalName == "ConstantType")?.Value?.Trim();
            // Values of listed non-numeric types are rejected. A constant with no ConstantType is
            // still tried as a number.
            if (string.IsNullOrEmpty(raw) || (type != null && NonNumericTypes.Contains(type))) return null;
            var toks = SclLexer.Tokenize(raw);
            var nums = toks.Where(t => t.Kind == SclTok.Number).ToList();
            // Accepts only a lone number or '-' followed by a number, e.g. "-5" gives Value -5.
            // Anything longer, such as an expression, yields no reference.
            if (nums.Count != 1 || toks.Count > 2 || (toks.Count == 2 && !toks[0].IsSym("-"))) return null;
            // a constant inside a component access is an array index
            bool index = access.Ancestors().TakeWhile(x => x.Name.LocalName != "NetworkSource").Any(x => x.Name.LocalName == "Component");
            return new CcRef { Kind = CcRefKind.Number, Name = raw, Text = raw, Network = network, Value = toks.Count == 2 ? -nums[0].Value : nums[0].Value, Based = nums[0].Based, InIndex = index };
        }
    }
#endregion
}
