/*
 * Parses SimaticML-style XML exports and turns the differences between an old and a new document
 * into readable change lines. Block documents are summarized by SummarizeBlock, which compares
 * leaf block attributes, interface members through SclDiff.MemberChanges, and networks aligned by
 * their structural signatures. Tag tables and similar documents are summarized by SummarizeItems,
 * which matches named items by kind and name whatever their order. Networks, InterfaceMembers and
 * Items are the extraction steps that feed these summaries with plain Network, SclMember and Item
 * records. Every lookup goes through local element names, so namespaces never affect matching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace ObneLio.Governance.Diff
{
    // Namespace-agnostic XML traversal for SimaticML blocks and tag tables. We work on
    // local element names only so a block and a table are treated uniformly.
    internal static class XmlDiff
    {
        /// <summary>
        /// Returns null instead of throwing for blank input, for input with no '&lt;' and for any
        /// parse error, so callers only need a null check.
        /// </summary>
        public static XDocument TryParse(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml)) return null;
            try
            {
                var s = xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
                // Anything before the first '<' is dropped, so leading text ahead of the XML
                // declaration or root element does not stop the parse.
                var i = s.IndexOf('<');
                if (i < 0) return null;
                return XDocument.Parse(s.Substring(i), LoadOptions.None);
            }
            catch { return null; }
        }

        private static string Local(XElement e) => e.Name.LocalName;
        /// <summary>
        /// Searches all descendants at any depth, not only direct children, and ignores the
        /// namespace of each element.
        /// </summary>
        private static IEnumerable<XElement> Desc(XContainer c, string local) => c.Descendants().Where(e => e.Name.LocalName == local);

        // True when the XML contains an SW.Blocks.<Type> element other than a CompileUnit.
        public static bool IsBlockXml(XDocument d) =>
            d?.Root != null && d.Root.Descendants().Any(e => Local(e).StartsWith("SW.Blocks.", StringComparison.Ordinal) && Local(e) != "SW.Blocks.CompileUnit");

        // One entry per network (CompileUnit) in document order, with its operands (symbols,
        // constants and addresses), statement-list instructions and structured-text code.
        public static List<Network> Networks(XDocument d)
        {
            var list = new List<Network>();
            // A null document or a document without a root yields an empty list rather than null.
            if (d?.Root == null) return list;
            int n = 0;
            // Index counts from 1 in document order of the CompileUnits, so it is the network
            // number a reader sees.
            foreach (var cu in Desc(d, "SW.Blocks.CompileUnit"))
            {
                var net = new Network { Index = ++n };
                var al = cu.Elements().FirstOrDefault(e => Local(e) == "AttributeList");
                net.Language = al?.Elements().FirstOrDefault(e => Local(e) == "ProgrammingLanguage")?.Value;
                // For both Title and Comment, the first MultilingualText that supplies a non-blank
                // Text wins, and later ones are ignored.
                foreach (var txt in Desc(cu, "MultilingualText"))
                {
                    var comp = (string)txt.Attribute("CompositionName");
                    var val = Desc(txt, "Text").Select(t => t.Value).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                    if (comp == "Title" && net.Title == null) net.Title = val;
                    else if (comp == "Comment" && net.Comment == null) net.Comment = val;
                }
                foreach (var acc in Desc(cu, "Access"))
                {
                    var scope = (string)acc.Attribute("Scope");
                    string o = null;
                    // Constants prefer a ConstantValue element and fall back to a Value element,
                    // and both are searched at any depth under the Access.
                    if (scope == "LiteralConstant" || scope == "TypedConstant")
                        o = Desc(acc, "ConstantValue").Select(v => v.Value).FirstOrDefault() ?? Desc(acc, "Value").Select(v => v.Value).FirstOrDefault();
                    else
                    {
                        var sym = acc.Elements().FirstOrDefault(e => Local(e) == "Symbol");
                        // Symbol components are joined with dots, so components Motor and Speed
                        // give "Motor.Speed".
                        if (sym != null) o = string.Join(".", sym.Elements().Where(e => Local(e) == "Component").Select(c => (string)c.Attribute("Name")));
                        var addr = acc.Elements().FirstOrDefault(e => Local(e) == "Address");
                        // An address is used only when there is no symbol: Area "Input" with
                        // BitOffset "8" becomes "%Input8".
                        if (o == null && addr != null) o = "%" + (string)addr.Attribute("Area") + (string)addr.Attribute("BitOffset");
                        // Local variables get a '#' prefix, e.g. "#Count", so they stay distinct
                        // from global symbols of the same name.
                        if (o != null && scope == "LocalVariable") o = "#" + o;
                    }
                    // Duplicates are kept on purpose, because DescribeChanged compares operand
                    // counts through Multiset.
                    if (!string.IsNullOrEmpty(o)) net.Operands.Add(o);
                }
                foreach (var part in Desc(cu, "Part"))
                {
                    var name = (string)part.Attribute("Name");
                    // A Negated child adds a "(negated)" suffix, so flipping a negation shows up
                    // as one instruction removed and another added.
                    if (!string.IsNullOrEmpty(name)) net.Instructions.Add(name + (part.Elements().Any(e => Local(e) == "Negated") ? "(negated)" : ""));
                }
                foreach (var call in Desc(cu, "CallInfo"))
                {
                    var name = (string)call.Attribute("Name");
                    // Calls get a "call " prefix, which keeps them apart from Part instructions
                    // that have the same name.
                    if (!string.IsNullOrEmpty(name)) net.Instructions.Add("call " + name);
                }
                // Only the first code body is used, and StructuredText is tried before
                // StatementList.
                var st = Desc(cu, "StructuredText").Concat(Desc(cu, "StatementList")).FirstOrDefault();
                // Leaf elements supply their Text attribute, then their Name attribute, then their
                // value, and blank pieces are skipped. Text stays null when the network has no
                // code body, and DescribeChanged checks for that.
                if (st != null)
                    net.Text = string.Join(" ", st.Descendants().Where(e => !e.HasElements).Select(e => (string)e.Attribute("Text") ?? (string)e.Attribute("Name") ?? e.Value).Where(v => !string.IsNullOrWhiteSpace(v)));
                // The signature is the only thing SummarizeBlock uses to align old and new
                // networks.
                net.Signature = Signature(cu);
                list.Add(net);
            }
            return list;
        }

        // A position-independent fingerprint of a network: element names, non-UId attributes
        // and trimmed text, in document order. UIds and IDs are SIMATIC's stable graphic
        // identities, so they are excluded - a pure move then matches structurally.
        private static string Signature(XElement e)
        {
            var sb = new System.Text.StringBuilder();
            // Includes the CompileUnit element itself, so its own attributes count towards the
            // fingerprint.
            foreach (var x in e.DescendantsAndSelf())
            {
                sb.Append('<').Append(Local(x));
                // Namespace declarations are skipped as well, so a change of prefix or declaration
                // alone does not change the fingerprint.
                foreach (var a in x.Attributes().Where(a => a.Name.LocalName != "UId" && a.Name.LocalName != "ID" && !a.IsNamespaceDeclaration))
                    sb.Append(' ').Append(a.Name.LocalName).Append('=').Append(a.Value);
                // Only leaf text is appended, trimmed, so indentation and line-break differences
                // do not count as changes.
                if (!x.HasElements && !string.IsNullOrWhiteSpace(x.Value)) sb.Append('|').Append(x.Value.Trim());
                sb.Append('>');
            }
            return sb.ToString();
        }

        // Members in the block interface (<Section Name="Input|Output|InOut|Static|Temp">).
        public static List<SclMember> InterfaceMembers(XDocument d)
        {
            var list = new List<SclMember>();
            if (d?.Root == null) return list;
            foreach (var sec in Desc(d, "Section"))
            {
                // The section name is handed down unchanged to every member beneath this section,
                // including nested ones.
                var section = (string)sec.Attribute("Name");
                foreach (var m in sec.Elements().Where(e => Local(e) == "Member")) AddMember(list, m, section, null);
            }
            return list;
        }

        /// <summary>
        /// Adds members depth-first, each parent before its children, and builds dotted paths: a
        /// member "Data" with child "Speed" yields "Data" and then "Data.Speed". Children come both
        /// from direct Member elements and from Member elements inside Sections/Section wrappers.
        /// </summary>
        private static void AddMember(List<SclMember> list, XElement m, string section, string parent)
        {
            var name = (string)m.Attribute("Name");
            var path = parent == null ? name : parent + "." + name;
            // Only the first MultiLanguageText found under a Comment child is kept.
            var comment = m.Elements().Where(e => Local(e) == "Comment").SelectMany(c => Desc(c, "MultiLanguageText")).Select(t => t.Value).FirstOrDefault();
            var start = m.Elements().FirstOrDefault(e => Local(e) == "StartValue")?.Value;
            // Attribute elements are rendered as "Name=value" and joined with spaces, so an empty
            // AttributeList gives "".
            var attrs = string.Join(" ", m.Elements().Where(e => Local(e) == "AttributeList").SelectMany(a => a.Elements()).Select(a => (string)a.Attribute("Name") + "=" + a.Value));
            list.Add(new SclMember { Section = section, Path = path, Type = (string)m.Attribute("Datatype"), StartValue = start, Comment = comment, Attributes = attrs });
            foreach (var sub in m.Elements().Where(e => Local(e) == "Member")) AddMember(list, sub, section, path);
            foreach (var subsec in m.Elements().Where(e => Local(e) == "Sections").SelectMany(s => s.Elements()).Where(e => Local(e) == "Section"))
                foreach (var sub in subsec.Elements().Where(e => Local(e) == "Member")) AddMember(list, sub, section, path);
        }

        /// <summary>
        /// Output order is fixed: block attribute changes sorted by key, then interface member
        /// changes, then network changes in the order of the edit script.
        /// </summary>
        public static List<string> SummarizeBlock(XDocument ow, XDocument cw)
        {
            var out_ = new List<string>();
            var oa = BlockAttributes(ow); var na = BlockAttributes(cw);
            foreach (var k in oa.Keys.Union(na.Keys).OrderBy(k => k))
            {
                // A key present on only one side gives null, which is printed as "-", e.g. "block
                // attribute Number: - -> 5".
                oa.TryGetValue(k, out var ov); na.TryGetValue(k, out var nv);
                if (ov != nv) out_.Add("block attribute " + k + ": " + (ov ?? "-") + " -> " + (nv ?? "-"));
            }
            out_.AddRange(SclDiff.MemberChanges(InterfaceMembers(ow), InterfaceMembers(cw)));

            var on_ = Networks(ow); var nn = Networks(cw);
            // Networks are compared only by signature, with ordinal comparison, so any difference
            // in a signature counts as a removal plus an insertion.
            var ops = on_.Select(n => n.Signature).ToList();
            var nps = nn.Select(n => n.Signature).ToList();
            var script = TextDiff.Diff(ops, nps, StringComparer.Ordinal);
            // i and j are cursors into the old and new network lists, and each script character
            // advances one or both of them.
            int i = 0, j = 0;
            // Collect an update block: consecutive removed and inserted networks are one
            // change, matched positionally ('-' then '+') or reported as add/remove.
            var removed = new List<Network>(); var added = new List<Network>();
            // Pairs removed and added networks in order and reports the leftovers separately. With
            // removed [A, B] and added [C], A is described as changed into C and B is reported as
            // removed. Both buffers are cleared at the end so the next run starts empty.
            void Flush()
            {
                int pairs = Math.Min(removed.Count, added.Count);
                for (int k = 0; k < pairs; k++) out_.Add(DescribeChanged(removed[k], added[k]));
                foreach (var n in removed.Skip(pairs)) out_.Add("network removed: " + n.Label + Content(n));
                foreach (var n in added.Skip(pairs)) out_.Add("network added: " + n.Label + Content(n));
                removed.Clear(); added.Clear();
            }
            foreach (var c in script)
            {
                // An unchanged network closes the pending run first, so changes on either side of
                // it are never paired with each other.
                if (c == ' ') { Flush(); i++; j++; }
                else if (c == '-') removed.Add(on_[i++]);
                else added.Add(nn[j++]);
            }
            // The last run has no unchanged network after it, so it needs this final flush.
            Flush();
            return out_;
        }

        // Leaf elements of the block's AttributeList, except Interface.
        private static Dictionary<string, string> BlockAttributes(XDocument d)
        {
            // Uses the same test as IsBlockXml, the first SW.Blocks element that is not a
            // CompileUnit, and takes its direct AttributeList.
            var blk = d?.Root?.Descendants().FirstOrDefault(e => Local(e).StartsWith("SW.Blocks.", StringComparison.Ordinal) && Local(e) != "SW.Blocks.CompileUnit");
            var al = blk?.Elements().FirstOrDefault(e => Local(e) == "AttributeList");
            var result = new Dictionary<string, string>();
            if (al == null) return result;
            // Only leaf attributes are kept and their values trimmed; if an element name repeats,
            // the later value overwrites the earlier one.
            foreach (var a in al.Elements().Where(e => !e.HasElements && Local(e) != "Interface")) result[Local(a)] = a.Value.Trim();
            return result;
        }

        private static string Content(Network n)
        {
            var b = new List<string>();
            // Each list is de-duplicated and capped at 12 entries to keep a single line short.
            if (n.Instructions.Count > 0) b.Add("instructions " + string.Join(", ", n.Instructions.Distinct().Take(12)));
            if (n.Operands.Count > 0) b.Add("operands " + string.Join(", ", n.Operands.Distinct().Take(12)));
            return b.Count == 0 ? "" : " (" + string.Join("; ", b) + ")";
        }

        private static string DescribeChanged(Network o, Network n)
        {
            var bits = new List<string>();
            // string.Equals handles nulls, so a title added where there was none is reported as
            // "'' -> 'New'".
            if (!string.Equals(o.Title, n.Title)) bits.Add("title '" + o.Title + "' -> '" + n.Title + "'");
            if (!string.Equals(o.Comment, n.Comment)) bits.Add("comment changed");
            if (!string.Equals(o.Language, n.Language)) bits.Add("language " + o.Language + " -> " + n.Language);
            // Uses count-aware differences, so an operand used twice before and once after is
            // listed as removed.
            var added = Multiset(n.Operands, o.Operands);
            var removed = Multiset(o.Operands, n.Operands);
            var addedOps = Multiset(n.Instructions, o.Instructions);
            var removedOps = Multiset(o.Instructions, n.Instructions);
            if (added.Count > 0) bits.Add("operands added " + string.Join(", ", added.Take(12)));
            if (removed.Count > 0) bits.Add("operands removed " + string.Join(", ", removed.Take(12)));
            if (addedOps.Count > 0) bits.Add("instructions added " + string.Join(", ", addedOps.Take(12)));
            if (removedOps.Count > 0) bits.Add("instructions removed " + string.Join(", ", removedOps.Take(12)));
            // Code text is compared only when at least one side has text, so two graphic networks
            // without a code body never report it.
            if ((o.Text != null || n.Text != null) && !string.Equals(o.Text, n.Text)) bits.Add("code text changed");
            // Reached when the signatures differ but none of the extracted fields do, for example
            // a change only in how parts are wired or in attributes that are not extracted.
            if (bits.Count == 0) bits.Add("wiring / layout changed");
            // The old index is shown only when the network moved, e.g. "network changed: network 4
            // 'Start' (was network 3): ...".
            return "network changed: " + n.Label + (o.Index != n.Index ? " (was network " + o.Index + ")" : "") + ": " + string.Join("; ", bits);
        }

        // Values present in a more often than in b.
        private static List<string> Multiset(List<string> a, List<string> b)
        {
            // Counts each value of b, so every occurrence in a can use up one of them.
            var count = b.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
            var extra = new List<string>();
            foreach (var x in a)
            {
                // Each occurrence in a uses up one remaining count from b, and only occurrences
                // beyond that count become extra.
                if (count.TryGetValue(x, out var c) && c > 0) count[x] = c - 1;
                else extra.Add(x);
            }
            // With a = [x, x, y] and b = [x], the first x uses up the single count and the second
            // x and y are extra, so the result is [x, y].
            return extra.Distinct().ToList();
        }

        internal sealed class Network
        {
            public int Index;
            public string Title, Language, Comment, Text, Signature;
            public List<string> Operands = new List<string>();
            public List<string> Instructions = new List<string>();
            /// <summary>
            /// Gives "network 3 'Start'", or just "network 3" when the title is blank.
            /// </summary>
            public string Label => "network " + Index + (string.IsNullOrWhiteSpace(Title) ? "" : " '" + Title + "'");
        }

        // Named SW.* objects below the top object, each with its attribute and text fields.
        public static List<Item> Items(XDocument d)
        {
            var list = new List<Item>();
            if (d?.Root == null) return list;
            // All SW.* descendants in document order. The first is taken as the top object, the
            // same element TopObject reports, and is skipped.
            var roots = d.Root.Descendants().Where(e => Local(e).StartsWith("SW.", StringComparison.Ordinal)).ToList();
            foreach (var root in roots.Skip(1))
            {
                var attrs = root.Elements().FirstOrDefault(e => Local(e) == "AttributeList");
                var name = attrs?.Elements().FirstOrDefault(e => Local(e) == "Name")?.Value;
                // Objects whose AttributeList has no Name are left out, since the name is part of
                // their identity.
                if (name == null) continue;
                // The type is the text after the last dot, e.g. "SW.Tags.PlcTag" becomes "PlcTag".
                var item = new Item { Type = Local(root).Substring(Local(root).LastIndexOf('.') + 1), Name = name };
                // Structured attribute values are flattened to their leaf values joined by commas.
                // Plain values are trimmed.
                foreach (var a in attrs.Elements().Where(e => Local(e) != "Name"))
                    item.Fields[Local(a)] = a.HasElements ? string.Join(",", a.Descendants().Where(x => !x.HasElements).Select(x => x.Value)) : a.Value.Trim();
                var om = root.Elements().FirstOrDefault(e => Local(e) == "ObjectList");
                if (om != null)
                    foreach (var txt in om.Elements().Where(e => Local(e) == "MultilingualText"))
                    {
                        // Texts without a CompositionName go under the key "Text". Several
                        // non-blank language texts are joined with " | ", and they overwrite an
                        // attribute field that has the same key.
                        var comp = (string)txt.Attribute("CompositionName") ?? "Text";
                        var val = string.Join(" | ", Desc(txt, "Text").Select(t => t.Value).Where(v => !string.IsNullOrWhiteSpace(v)));
                        if (val.Length > 0) item.Fields[comp] = val;
                    }
                list.Add(item);
            }
            return list;
        }

        internal sealed class Item
        {
            public string Type, Name;
            /// <summary>
            /// Ordinal ordering keeps the field order the same from run to run.
            /// </summary>
            public SortedDictionary<string, string> Fields = new SortedDictionary<string, string>(StringComparer.Ordinal);
        }

        // The kind and name of a block, tag table, watch table or DB.
        public static string TopObject(XDocument d)
        {
            // Picks the same first SW.* element that Items skips.
            var root = d?.Root?.Descendants().FirstOrDefault(e => Local(e).StartsWith("SW.", StringComparison.Ordinal));
            var attrs = root?.Elements().FirstOrDefault(e => Local(e) == "AttributeList");
            var name = attrs?.Elements().FirstOrDefault(e => Local(e) == "Name")?.Value;
            // Returns null when no SW.* element exists, otherwise e.g. "PlcTagTable 'Motors'".
            return root == null ? null : Local(root).Substring(Local(root).LastIndexOf('.') + 1) + (name == null ? "" : " '" + name + "'");
        }

        // Names-and-kinds view for tag tables / DBs (identity is the kind and Name; rows are unordered).
        public static List<string> SummarizeItems(XDocument ow, XDocument cw)
        {
            var changes = new List<string>();
            var o = Items(ow); var n = Items(cw);
            // Keys compare without regard to case, and when a key repeats the first item wins.
            var oldBy = o.GroupBy(ItemKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var newBy = n.GroupBy(ItemKey, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Additions are reported first, then removals, then changes, each in document order.
            foreach (var item in n.Where(x => !oldBy.ContainsKey(ItemKey(x)))) changes.Add(Noun(item.Type) + " added: " + item.Name + Fields(item));
            foreach (var item in o.Where(x => !newBy.ContainsKey(ItemKey(x)))) changes.Add(Noun(item.Type) + " removed: " + item.Name + Fields(item));
            foreach (var item in n.Where(x => oldBy.ContainsKey(ItemKey(x))))
            {
                var before = oldBy[ItemKey(item)];
                var delta = new List<string>();
                // Iterates the union of field names, and a field present on one side only is shown
                // against "-".
                foreach (var k in before.Fields.Keys.Union(item.Fields.Keys))
                {
                    before.Fields.TryGetValue(k, out var bv); item.Fields.TryGetValue(k, out var av);
                    if (bv != av) delta.Add(k + " " + (bv ?? "-") + " -> " + (av ?? "-"));
                }
                if (delta.Count > 0) changes.Add(Noun(item.Type) + " changed: " + item.Name + ": " + string.Join(", ", delta));
            }
            return changes;
        }

        /// <summary>
        /// The type and name are joined by a control character, so each pair forms a single key
        /// string.
        /// </summary>
        internal static string ItemKey(Item x) => x.Type + "\u0001" + x.Name;

        /// <summary>
        /// Known item types get a short label, and any other type is shown as it stands.
        /// </summary>
        private static string Noun(string type)
        {
            switch (type)
            {
                case "PlcTag": return "tag";
                case "PlcUserConstant": return "constant";
                case "PlcSystemConstant": return "system constant";
                case "PlcWatchTableEntry": return "watch entry";
                case "PlcForceTableEntry": return "force entry";
                default: return type;
            }
        }

        private static string Fields(Item x)
        {
            // Only these fields are shown, always in this order, and each value is shortened with
            // SclDiff.Short to 60.
            var interesting = new[] { "DataTypeName", "LogicalAddress", "Value", "Address", "DisplayFormat", "ModifyValue", "Comment" };
            var parts = interesting.Where(k => x.Fields.ContainsKey(k) && !string.IsNullOrEmpty(x.Fields[k])).Select(k => k + "=" + SclDiff.Short(x.Fields[k], 60)).ToList();
            return parts.Count == 0 ? "" : " (" + string.Join(", ", parts) + ")";
        }

        // Canonical form for "did anything actually change?": UIds are stripped before comparing.
        public static string Normalized(XDocument d)
        {
            if (d?.Root == null) return "";
            // Works on a copy so the caller's document is left unchanged.
            var clone = new XDocument(d);
            // The matches are collected into a list first, so removing them does not alter the
            // sequence being enumerated.
            foreach (var a in clone.Root.DescendantsAndSelf().SelectMany(e => e.Attributes()).Where(a => a.Name.LocalName == "UId").ToList()) a.Remove();
            // Build metadata varies between openings; ignore it for change detection.
            foreach (var info in clone.Root.Elements().Where(e => e.Name.LocalName == "DocumentInfo").ToList()) info.Remove();
            // A missing root gives "", so two empty or unparsed documents compare equal.
            return clone.Root.ToString(SaveOptions.None);
        }
    }
}
