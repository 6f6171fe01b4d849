/*
 * Turns PLC tag lists and cross-reference data into TagInfo lists and maps from names to blocks.
 * LoadTags chooses a parser by whether the path is a folder or by the file's extension. The json,
 * delimited text, xlsx and tag table xml readers all produce TagInfo objects, and the xlsx reader
 * reuses the delimited parser by rebuilding the sheet as tab-separated text. An export folder goes
 * to the nested ExportFolder, which indexes block source files, caches their text, and flattens
 * data block declarations and PLC data types into dotted member tag names. LoadXref builds a
 * case-insensitive map of sorted block sets, while Head and MemberKey reduce a tag to the parts
 * UsedBy searches for in block sources.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Siemens.Engineering;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace ObneLio.Traceability
{
    /// <summary>
    /// Reads PLC tag lists and cross references from files and exported program folders.
    /// </summary>
    internal static class PlcObjects
    {
        /// <summary>
        /// Loads a tag list from an export folder or from a json, tag table xml, xlsx or delimited text file.
        /// </summary>
        public static List<TagInfo> LoadTags(string path, List<string> notes)
        {
            // The directory test comes before the file test, so a folder path never reaches the
            // extension switch; notes are passed on only to the folder reader.
            if (Directory.Exists(path))
            {
                return ExportFolder.Open(path).Tags(notes);
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("tag list not found: " + path, path);
            }
            // The extension is lower-cased, so ".JSON" and ".json" both match; a path without an
            // extension gives an empty string and ends in the default branch.
            string ext = Path.GetExtension(path).ToLowerInvariant();
            switch (ext)
            {
                case ".json":
                    return TagsFromJson(JToken.Parse(File.ReadAllText(path, Encoding.UTF8)));
                case ".xml":
                    return TagsFromTagTableXml(XDocument.Load(path));
                case ".xlsx":
                    return TagsFromXlsx(path);
                case ".csv":
                case ".tsv":
                case ".txt":
                    // These three extensions share one reader, which picks the delimiter from the
                    // header line rather than from the extension.
                    return TagsFromCsv(SpecReader.ReadTextFile(path));
                default:
                    throw new ArgumentException("unsupported tag list '" + ext + "' (json, csv, xlsx, tag table xml or an export folder)");
            }
        }

        /// <summary>
        /// Walk the JSON for arrays of tag objects or tag name strings; tolerant to export-format changes (name, dataType or type, area, address, comment keys).
        /// </summary>
        internal static List<TagInfo> TagsFromJson(JToken t)
        {
            // Walk fills this captured list; Dedup then drops blank names and case-insensitive
            // repeats, keeping the first one met in walk order.
            List<TagInfo> list = new List<TagInfo>();
            Walk(t, 0);
            return Dedup(list);
            void Walk(JToken x, int depth)
            {
                // Tokens more than six levels below the root are ignored: the root is depth 0, an
                // array under one of its properties is depth 1, and so on.
                if (depth > 6 || x == null)
                {
                    return;
                }
                switch (x)
                {
                    case JArray a:
                        foreach (JToken y in a)
                        {
                            // A bare string element is a tag name with no other fields, so
                            // ["Motor_On","Valve"] yields two tags.
                            if (y.Type == JTokenType.String)
                            {
                                list.Add(new TagInfo { Name = (string)y });
                                continue;
                            }
                            // An object counts as a tag only when "name" or "Name" holds a string,
                            // with the lowercase key tried first; for the data type the keys are
                            // tried in order dataType, datatype, data_type, DataType, type.
                            if (y is JObject o && (o["name"] ?? o["Name"]) != null &&
                                (o["name"] ?? o["Name"]).Type == JTokenType.String)
                            {
                                list.Add(new TagInfo
                                {
                                    Name = (string)(o["name"] ?? o["Name"]),
                                    DataType = (string)(o["dataType"] ?? o["datatype"] ?? o["data_type"] ?? o["DataType"] ?? o["type"]),
                                    Area = (string)(o["area"] ?? o["Area"]),
                                    Address = (string)(o["address"] ?? o["logicalAddress"] ?? o["LogicalAddress"]),
                                    Comment = (string)(o["comment"] ?? o["Comment"])
                                });
                                continue;
                            }
                            // Elements that are neither strings nor named objects are walked one
                            // level deeper; numbers and other primitives stop there, because the
                            // switch only handles arrays and objects.
                            Walk(y, depth + 1);
                        }
                        break;
                    // Every property of an object is walked, so tag arrays under any key are
                    // collected, down to the depth limit.
                    case JObject o:
                        foreach (var p in o.Properties())
                        {
                            Walk(p.Value, depth + 1);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Delimited tag list: ';', tab or ',' separated, header matched on Name/Tag Name,
        /// optional columns Data Type, Logical address, Comment.
        /// </summary>
        internal static List<TagInfo> TagsFromCsv(string text)
        {
            // A line break inside a quoted field does not end the row: while a row has an odd number
            // of quotes, the next line is joined to it. Blank and whitespace-only rows are then
            // removed before the header is chosen, so leading empty lines do not become the header.
            List<string> lines = new List<string>();
            foreach (string l in text.Replace("\r\n", "\n").Split('\n'))
            {
                // Example: the line a;"x has one quote, so the next line y";b is appended to give
                // a;"x\ny";b, which has two quotes and closes the row. A doubled quote adds two
                // and does not change the parity.
                if (lines.Count > 0 && lines[lines.Count - 1].Count(c => c == '"') % 2 == 1) lines[lines.Count - 1] += "\n" + l;
                else lines.Add(l);
            }
            lines = lines.Where(l => l.Trim().Length > 0).ToList();
            if (lines.Count == 0)
            {
                return new List<TagInfo>();
            }
            // The delimiter is the one that appears most often in the first line.
            // OrderByDescending is stable, so ties keep the order tab, semicolon, comma, and a
            // header with no delimiter at all gets tab. For Name;Type;Note,x the count is two
            // semicolons to one comma, so ';' wins.
            char delim = new[] { '\t', ';', ',' }.OrderByDescending(c => lines[0].Count(x => x == c)).First();
            // Header cells are trimmed and lower-cased, and Col needs an exact match, so "Tag
            // Name" is found but "Tag name (PLC)" is not; if several headers match, the first
            // column wins.
            List<string> head = SplitCsv(lines[0], delim).Select(h => h.Trim().ToLowerInvariant()).ToList();
            int Col(string[] names) => head.FindIndex(h => names.Contains(h));
            int name = Col(new[] { "name", "tag", "tag name" });
            // With no recognised name column, every line, the first included, is read as a tag
            // name from its first field; empty names are dropped, but duplicates are kept on this
            // path.
            if (name < 0)
            {
                return lines.Select(l => new TagInfo { Name = SplitCsv(l, delim)[0].Trim() })
                            .Where(t => t.Name.Length > 0).ToList();
            }
            // A column that is not found gives -1, and Get turns it into null for every row.
            int type = Col(new[] { "data type", "datatype", "type" });
            int addr = Col(new[] { "logical address", "address" });
            int comment = Col(new[] { "comment", "description" });
            List<TagInfo> list = new List<TagInfo>();
            foreach (string line in lines.Skip(1))
            {
                List<string> f = SplitCsv(line, delim);
                // Get also returns null when a row is shorter than the header, so a short row
                // still gives a tag and only its optional fields are missing.
                string Get(int i) => i >= 0 && i < f.Count ? f[i].Trim() : null;
                if (!string.IsNullOrEmpty(Get(name)))
                {
                    // The area comes from the address, for example "%I0.0" gives Input.
                    list.Add(new TagInfo { Name = Get(name), DataType = Get(type), Address = Get(addr), Comment = Get(comment), Area = AreaOf(Get(addr)) });
                }
            }
            return Dedup(list);
        }

        /// <summary>
        /// A quote toggles quoted mode and is not copied, a doubled quote inside quoted mode gives
        /// one literal quote, and the delimiter only splits outside quotes. With ';', "a;b";c gives
        /// ["a;b","c"]; an empty line gives one empty field, so the result is never empty.
        /// </summary>
        private static List<string> SplitCsv(string line, char d)
        {
            List<string> fields = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    if (quoted && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        cur.Append('"');
                        i++;
                    }
                    else
                    {
                        quoted = !quoted;
                    }
                    continue;
                }
                if (c == d && !quoted)
                {
                    fields.Add(cur.ToString());
                    cur.Clear();
                }
                else
                {
                    cur.Append(c);
                }
            }
            fields.Add(cur.ToString());
            return fields;
        }

        /// <summary>
        /// First worksheet as tab-separated text, parsed like a delimited tag list.
        /// </summary>
        private static List<TagInfo> TagsFromXlsx(string path)
        {
            // The using block disposes the workbook after parsing, and only the first worksheet is
            // read.
            using (XLWorkbook wb = new XLWorkbook(path))
            {
                IXLWorksheet ws = wb.Worksheets.First();
                StringBuilder sb = new StringBuilder();
                // RowsUsed skips rows that are entirely empty, so the first used row becomes the
                // header.
                foreach (IXLRow row in ws.RowsUsed())
                {
                    // Every row is padded to the last used column of the sheet, so column
                    // positions match the header even when a row's trailing cells are empty. Tabs
                    // inside cells become spaces so they cannot split a field, and a cell with a
                    // line break is quoted so the break stays in the field.
                    sb.Append(string.Join("\t", row.Cells(1, Math.Max(1, ws.LastColumnUsed()?.ColumnNumber() ?? 1))
                        .Select(c => c.GetString().Replace("\t", " ")).Select(v => v.Contains("\n") ? "\"" + v.Replace("\"", "\"\"") + "\"" : v))).Append('\n');
                }
                // Each column boundary adds one tab, so the delimited parser normally picks tab as
                // the delimiter for this text.
                return TagsFromCsv(sb.ToString());
            }
        }

        /// <summary>
        /// Elements are matched by local name, so the XML namespace of the tag table does not
        /// matter. The comment is the first non-blank text of any MultilingualTextItem under the
        /// tag, whatever its language. Duplicates are not removed here.
        /// </summary>
        internal static List<TagInfo> TagsFromTagTableXml(XDocument x)
        {
            List<TagInfo> list = new List<TagInfo>();
            foreach (XElement pt in x.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTag"))
            {
                XElement attrs = pt.Element("AttributeList");
                // A tag without an AttributeList gets a null name and is skipped, so the later
                // attrs accesses only run when attrs is present.
                string name = (string)attrs?.Element("Name");
                if (name == null)
                {
                    continue;
                }
                string addr = (string)attrs.Element("LogicalAddress");
                string comment = pt.Descendants().Where(e => e.Name.LocalName == "MultilingualTextItem")
                                   .Select(e => (string)e.Element("AttributeList")?.Element("Text"))
                                   .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
                list.Add(new TagInfo
                {
                    Name = name,
                    DataType = (string)attrs.Element("DataTypeName"),
                    Address = addr,
                    Area = AreaOf(addr),
                    Comment = comment
                });
            }
            return list;
        }

        /// <summary>
        /// A leading % is removed and the letters are upper-cased. I/E mean input and Q/A mean
        /// output, covering both English and German mnemonics, M means memory and DB means a data
        /// block. For example "%QW64" gives Output, "DB5.DBX0.0" gives DB, and anything else gives
        /// null.
        /// </summary>
        internal static string AreaOf(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            string a = address.TrimStart('%').ToUpperInvariant();
            if (a.StartsWith("I") || a.StartsWith("E")) return "Input";
            if (a.StartsWith("Q") || a.StartsWith("A")) return "Output";
            if (a.StartsWith("M")) return "Memory";
            if (a.StartsWith("DB")) return "DB";
            return null;
        }

        /// <summary>
        /// Names are grouped case-insensitively, and GroupBy keeps groups in order of first
        /// appearance, so "Motor" followed by "MOTOR" keeps only the first entry with its own
        /// fields.
        /// </summary>
        internal static List<TagInfo> Dedup(List<TagInfo> l) => l
            .Where(t => !string.IsNullOrWhiteSpace(t.Name))
            .GroupBy(t => t.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();

        /// <summary>
        /// XRef JSON: an array of { name, usedBy: [...], sources: [{ name, references: [{ name }] }] },
        /// a single such object, or a plain object mapping names to lists of blocks.
        /// A folder yields an empty map.
        /// </summary>
        public static Dictionary<string, SortedSet<string>> LoadXref(string path, List<string> notes)
        {
            // A folder returns an empty map and notes go unused; a file that does not exist or
            // holds invalid JSON makes the reading or parsing below throw.
            if (Directory.Exists(path))
            {
                return new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            }
            JToken t = JToken.Parse(File.ReadAllText(path, Encoding.UTF8));
            Dictionary<string, SortedSet<string>> map = new Dictionary<string, SortedSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Blank object or block names are ignored. Leading and trailing double quotes are
            // stripped from the block name only, so "\"Main\"" is stored as Main. Each set
            // compares case-insensitively, so Main and MAIN count once.
            void AddRef(string obj, string block)
            {
                if (string.IsNullOrWhiteSpace(obj) || string.IsNullOrWhiteSpace(block)) return;
                if (!map.TryGetValue(obj, out SortedSet<string> set)) map[obj] = set = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                set.Add(block.Trim('"'));
            }
            void FromResult(JObject r)
            {
                string obj = (string)r["name"];
                // usedBy entries are filed under the result's own name; a missing or non-array
                // usedBy is treated as empty.
                foreach (JToken u in r["usedBy"] as JArray ?? new JArray()) AddRef(obj, (string)u);
                // Each source's reference names are filed under that source's name, falling back
                // to the result's name when the source has none.
                foreach (JObject s in (r["sources"] as JArray ?? new JArray()).OfType<JObject>())
                    foreach (JObject ref1 in (s["references"] as JArray ?? new JArray()).OfType<JObject>())
                        AddRef((string)s["name"] ?? obj, (string)ref1["name"]);
            }
            // Three shapes are tried in order: an array of result objects, a single object
            // carrying sources or usedBy, and otherwise a flat name-to-list object.
            if (t is JArray arr)
            {
                arr.OfType<JObject>().ToList().ForEach(FromResult);
            }
            else if (t is JObject root && (root["sources"] != null || root["usedBy"] != null))
            {
                FromResult(root);
            }
            else if (t is JObject flat)
            {
                foreach (var p in flat.Properties())
                    foreach (JToken u in p.Value as JArray ?? new JArray(p.Value)) AddRef(p.Name, (string)u);
            }
            return map;
        }

        /// <summary>
        /// Top-level object of a logical tag address: "DB Run".Cycle[1] → DB Run, IN → IN (empty for untagged names).
        /// </summary>
        internal static string Head(string tag)
        {
            // Example: "DB Run".Cycle[1] splits on dots to "DB Run", and removing the quotes gives
            // DB Run. Arr[2].x gives Arr[2], then the cut at '[' gives Arr. Null gives an empty
            // string.
            var h = (tag ?? "").Split('.')[0].Replace("\"", "");
            int i = h.IndexOf('[');
            // The test is i > 0, so a head that starts with '[' is returned whole.
            return i > 0 ? h.Substring(0, i) : h;
        }

        /// <summary>
        /// Last two members of a tag with array indices removed
        /// (stShiftInfooCleaningShift.value for Shift_Work[1].stShiftInfooCleaningShift.value);
        /// the last member for a two-part tag, null when the tag has no nested member.
        /// </summary>
        internal static string MemberKey(string tag)
        {
            // Quotes are removed, the tag is split on dots, and every index in brackets is removed
            // from each part. A.b gives b, a one-part name such as Motor gives null, and three or
            // more parts give the last two joined by a dot.
            var p = (tag ?? "").Replace("\"", "").Split('.').Select(x => Regex.Replace(x, @"\[[^\]]*\]", "")).ToList();
            if (p.Count < 2) return null;
            return p.Count < 3 ? p[p.Count - 1] : p[p.Count - 2] + "." + p[p.Count - 1];
        }

        /// <summary>
        /// Exported PLC program folder: manifest.json or a Program blocks folder with the block sources,
        /// PLC data types/*.udt and PLC tags/*.xml tag tables.
        /// </summary>
        internal sealed class ExportFolder
        {
            /// <summary>
            /// Caches block text by block name, empty text for missing files included, so each file
            /// is read at most once per ExportFolder.
            /// </summary>
            private readonly Dictionary<string, string> _src = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Stays null until LoadTypes first runs; after that it maps UDT names to their parsed
            /// members.
            /// </summary>
            private Dictionary<string, List<Decl>> _types;

            /// <summary>
            /// The resolved export folder, which can be a subfolder of the path given to Open.
            /// </summary>
            public string Dir;
            /// <summary>
            /// Maps block names to full file paths. Lookups ignore case, and a later entry with the
            /// same name replaces an earlier one.
            /// </summary>
            public readonly Dictionary<string, string> BlockFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Filled only from the manifest's type field, so it stays empty when the blocks come
            /// from scanning the Program blocks folder.
            /// </summary>
            public readonly Dictionary<string, string> BlockTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            private static bool IsPlcDir(string d) =>
                File.Exists(Path.Combine(d, "manifest.json")) || Directory.Exists(Path.Combine(d, "Program blocks"));

            /// <summary>
            /// &amp;&amp; binds tighter than ||, so a folder qualifies when it is an export itself
            /// or when any of its direct subfolders is; only one level is searched.
            /// </summary>
            public static bool IsExport(string dir) => IsPlcDir(dir) || Directory.Exists(dir) &&
                Directory.GetDirectories(dir).Any(IsPlcDir);

            /// <summary>
            /// Also accepts a folder holding PLC export subfolders: the first one in ordinal order is used.
            /// </summary>
            public static ExportFolder Open(string dir)
            {
                // Subfolders are sorted ordinally, so the choice is deterministic: PLC_1 comes
                // before PLC_2, and uppercase sorts before lowercase.
                if (!IsPlcDir(dir))
                {
                    List<string> sub = Directory.GetDirectories(dir).Where(IsPlcDir).OrderBy(d => d, StringComparer.Ordinal).ToList();
                    if (sub.Count == 0)
                    {
                        throw new FileNotFoundException("no manifest.json or 'Program blocks' folder (tia_export_program layout) in " + dir);
                    }
                    dir = sub[0];
                }
                ExportFolder f = new ExportFolder { Dir = dir };
                string manifest = Path.Combine(dir, "manifest.json");
                // A missing manifest becomes an empty object, which leaves BlockFiles empty and
                // triggers the Program blocks scan below.
                JObject m = File.Exists(manifest) ? JObject.Parse(File.ReadAllText(manifest, Encoding.UTF8)) : new JObject();
                foreach (JObject b in (m["blocks"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string name = (string)b["name"];
                    string file = (string)b["file"];
                    // Entries without a name or file are skipped, and forward slashes in file
                    // paths become the platform separator.
                    if (name != null && file != null)
                    {
                        f.BlockFiles[name] = Path.Combine(dir, file.Replace('/', Path.DirectorySeparatorChar));
                        f.BlockTypes[name] = (string)b["type"];
                    }
                }
                // Program blocks is scanned only when the manifest gave no blocks. Files at any
                // depth are keyed by file name without extension, and because the order is
                // ordinal, a later path with the same name replaces an earlier one.
                if (f.BlockFiles.Count == 0)
                {
                    string prog = Path.Combine(dir, "Program blocks");
                    if (Directory.Exists(prog))
                    {
                        foreach (string fp in Directory.GetFiles(prog, "*.*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                        {
                            f.BlockFiles[Path.GetFileNameWithoutExtension(fp)] = fp;
                        }
                    }
                }
                return f;
            }

            /// <summary>
            /// An unknown block or a missing file gives an empty string, and that empty result is
            /// cached as well.
            /// </summary>
            public string Source(string block)
            {
                if (_src.TryGetValue(block, out string cached))
                {
                    return cached;
                }
                string text = BlockFiles.TryGetValue(block, out string p) && File.Exists(p) ? File.ReadAllText(p, Encoding.UTF8) : "";
                _src[block] = text;
                return text;
            }

            /// <summary>
            /// Blocks (other than .db and .udt sources) referencing the tag: nested member tags match their member path
            /// in the source; plain tags match "name" or Name="name".
            /// </summary>
            public SortedSet<string> UsedBy(string tag)
            {
                SortedSet<string> refs = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
                string head = PlcObjects.Head(tag);
                string member = PlcObjects.MemberKey(tag);
                // For the member stShiftInfooCleaningShift.value the pattern is
                // \.stShiftInfooCleaningShift(?:\s*\[[^\]]*\])?\s*\.\s*value\b. It matches
                // .stShiftInfooCleaningShift[2].value with an index or spaces, and the first
                // member must follow a dot; a two-part tag gives \.value\b.
                Regex memberRx = member == null ? null : new Regex(@"\." + string.Join(@"(?:\s*\[[^\]]*\])?\s*\.\s*", member.Split('.').Select(Regex.Escape)) + @"\b", RegexOptions.IgnoreCase);
                foreach (string block in BlockFiles.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    string ext = Path.GetExtension(BlockFiles[block]).ToLowerInvariant();
                    // Data block and type sources are skipped by file extension, so they never
                    // count as users of a tag.
                    if (ext == ".db" || ext == ".udt")
                    {
                        continue;
                    }
                    string s = Source(block);
                    if (s.Length == 0)
                    {
                        continue;
                    }
                    // A plain tag matches its head in double quotes anywhere in the text, ignoring
                    // case, or as an XML-style Name="head" attribute, where the regex is
                    // case-sensitive. A nested tag must match the member pattern.
                    if (member == null
                        ? s.IndexOf("\"" + head + "\"", StringComparison.OrdinalIgnoreCase) >= 0
                          || Regex.IsMatch(s, @"Name=""" + Regex.Escape(head) + @"""")
                        : memberRx.IsMatch(s))
                    {
                        refs.Add(block);
                    }
                }
                return refs;
            }

            /// <summary>
            /// Flattens DB blocks and PLC tag tables into tag names.
            /// </summary>
            public List<TagInfo> Tags(List<string> notes)
            {
                // Tag table entries are added before data block members, so when both give the
                // same name, Dedup keeps the tag table entry.
                List<TagInfo> o = new List<TagInfo>();
                string tagDir = Path.Combine(Dir, "PLC tags");
                if (Directory.Exists(tagDir))
                {
                    foreach (string file in Directory.GetFiles(tagDir, "*.xml", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                    {
                        try
                        {
                            o.AddRange(TagsFromTagTableXml(XDocument.Load(file)));
                        }
                        catch (Exception ex)
                        {
                            // A tag table that cannot be read or parsed is recorded as a note with
                            // its file name and message, and reading goes on; notes may be null.
                            notes?.Add(Path.GetFileName(file) + ": " + ex.Message);
                        }
                    }
                }
                // Flatten reads _types, so the UDT definitions must be loaded before any block is
                // flattened.
                LoadTypes();
                foreach (string block in BlockFiles.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    if (!BlockFiles[block].EndsWith(".db", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string src = Source(block);
                    List<Decl> members;
                    // Finds the first line that consists of nothing but a quoted name, such as
                    // "Motor_FB", which an instance data block uses to name its block type.
                    Match iface = Regex.Match(src, @"^\s*""([^""]+)""\s*$", RegexOptions.Multiline);
                    // A line starting with VAR means the data block declares its own members.
                    // Otherwise an instance data block takes the inputs, outputs and static VAR of
                    // the block it names, if that block is known; any other block is skipped.
                    if (Regex.IsMatch(src, @"^\s*VAR", RegexOptions.Multiline))
                    {
                        members = ParseDecls(SectionText(src, new[] { "VAR", "VAR RETAIN", "VAR NON_RETAIN", "STRUCT" }));
                    }
                    else if (iface.Success && BlockFiles.ContainsKey(iface.Groups[1].Value))
                    {
                        members = ParseDecls(SectionText(Source(iface.Groups[1].Value),
                            new[] { "VAR_INPUT", "VAR_OUTPUT", "VAR" }));
                    }
                    else
                    {
                        continue;
                    }
                    // The block name is the prefix, so member Cycle of block DB Run becomes "DB
                    // Run.Cycle".
                    Flatten(block, members, o, 0);
                    // The limit is checked after each whole block, so the last block's members can
                    // push the count past 50000 before the loop stops and the remaining blocks are
                    // skipped.
                    if (o.Count > 50000)
                    {
                        notes?.Add("tag list truncated at 50000 members");
                        break;
                    }
                }
                return PlcObjects.Dedup(o);
            }

            /// <summary>
            /// _types is set before the folder check, so a missing folder leaves an empty map and
            /// later calls return at once.
            /// </summary>
            private void LoadTypes()
            {
                if (_types != null)
                {
                    return;
                }
                _types = new Dictionary<string, List<Decl>>(StringComparer.OrdinalIgnoreCase);
                string udtDir = Path.Combine(Dir, "PLC data types");
                if (!Directory.Exists(udtDir))
                {
                    return;
                }
                foreach (string file in Directory.GetFiles(udtDir, "*.udt", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.Ordinal))
                {
                    string src = File.ReadAllText(file, Encoding.UTF8);
                    Match m = Regex.Match(src, @"TYPE\s+""([^""]+)""");
                    if (m.Success)
                    {
                        // Files without a TYPE "name" header are skipped, and a later file with
                        // the same type name replaces an earlier one.
                        _types[m.Groups[1].Value] = ParseDecls(SectionText(src, new[] { "STRUCT" }));
                    }
                }
            }

            private void Flatten(string prefix, List<Decl> members, List<TagInfo> o, int depth)
            {
                // Recursion stops past eight levels, so a type that contains itself cannot recurse
                // without end.
                if (depth > 8)
                {
                    return;
                }
                foreach (Decl m in members)
                {
                    string type = m.Type ?? "";
                    string name = prefix + "." + m.Name;
                    // Array[1..10] of Int turns the name into name[1] and the type into Int;
                    // Array[0..3, 0..5] of Bool only adds [0]. So only the first element of each
                    // array becomes a tag.
                    Match arr = Regex.Match(type, @"^Array\s*\[\s*(-?\d+)\s*\.\.\s*-?\d+\s*(?:,[^\]]*)?\]\s+of\s+(.+)$", RegexOptions.IgnoreCase);
                    if (arr.Success)
                    {
                        name = name + "[" + arr.Groups[1].Value + "]";
                        type = arr.Groups[2].Value.Trim();
                    }
                    // A struct member already carries its index in its name from ParseDecls and
                    // has a null type, so it skips the array step and is flattened by name.
                    if (m.Members != null)
                    {
                        Flatten(name, m.Members, o, depth + 1);
                        continue;
                    }
                    string t = type.Trim('"');
                    // A quoted type that names a loaded UDT is expanded. A quoted type that is not
                    // found gives no tag. Unquoted timer, counter, edge and IEC_ types are
                    // dropped, and every other unquoted type becomes a leaf tag in the DB area.
                    if (type.StartsWith("\"") && _types.TryGetValue(t, out List<Decl> nested))
                    {
                        Flatten(name, nested, o, depth + 1);
                    }
                    else if (!type.StartsWith("\"") && !Regex.IsMatch(type, @"^(TON|TOF|TP|CTU|CTD|CTUD|R_TRIG|F_TRIG|IEC_)", RegexOptions.IgnoreCase))
                    {
                        o.Add(new TagInfo { Name = name, DataType = type, Area = "DB", Comment = m.Comment });
                    }
                }
            }

            /// <summary>
            /// Joins the declaration lines of every section whose header is one of starts, up to its closing END_VAR/END_STRUCT;
            /// nested Struct lines and their END_STRUCT stay in.
            /// </summary>
            private static string SectionText(string src, string[] starts)
            {
                StringBuilder sb = new StringBuilder();
                // depth is 0 outside any chosen section, 1 inside one, and higher inside nested
                // structs.
                int depth = 0;
                foreach (string raw in src.Replace("\r\n", "\n").Split('\n'))
                {
                    string t = raw.Trim();
                    if (depth == 0)
                    {
                        // A header matches when a start word is followed by whitespace or the line
                        // ends, so "VAR" also matches "VAR RETAIN" and "VAR CONSTANT". That is why
                        // CONSTANT, VAR_TEMP and VAR_IN_OUT are excluded, and a VAR_ header opens
                        // only when it is itself in starts. Header lines are never copied.
                        if (starts.Any(s => Regex.IsMatch(t, "^" + Regex.Escape(s) + @"(\s|$)", RegexOptions.IgnoreCase)))
                        {
                            if (!t.StartsWith("VAR_TEMP", StringComparison.OrdinalIgnoreCase) && !t.StartsWith("VAR_IN_OUT", StringComparison.OrdinalIgnoreCase)
                                && !t.StartsWith("VAR CONSTANT", StringComparison.OrdinalIgnoreCase)
                                && (!t.StartsWith("VAR_", StringComparison.OrdinalIgnoreCase) || starts.Any(s => t.StartsWith(s + " ", StringComparison.OrdinalIgnoreCase) || t.Equals(s, StringComparison.OrdinalIgnoreCase))))
                            {
                                depth = 1;
                            }
                        }
                        continue;
                    }
                    // END_VAR or END_STRUCT at depth 1 closes the section and is not copied, so a
                    // UDT's STRUCT section ends at its own closing END_STRUCT.
                    if (depth == 1 && Regex.IsMatch(t, @"^(END_VAR|END_STRUCT)\s*;?\s*$", RegexOptions.IgnoreCase))
                    {
                        depth = 0;
                        continue;
                    }
                    // A nested header such as Data : Struct or Arr : Array[0..3] of Struct raises
                    // the depth, so its END_STRUCT lowers it again and is copied instead of ending
                    // the section.
                    if (Regex.IsMatch(t, @"(:|\bof)\s*Struct\s*(//.*)?$", RegexOptions.IgnoreCase))
                    {
                        depth++;
                    }
                    else if (Regex.IsMatch(t, @"^END_STRUCT", RegexOptions.IgnoreCase))
                    {
                        depth--;
                    }
                    sb.Append(raw).Append('\n');
                }
                return sb.ToString();
            }

            /// <summary>
            /// Declarations of a section: nested Struct and Array of Struct members become Members (arrays keep their first index
            /// in the name); attributes and := defaults are dropped.
            /// </summary>
            private static List<Decl> ParseDecls(string text)
            {
                List<Decl> root = new List<Decl>();
                // The top of the stack is the list that receives declarations; root stays at the
                // bottom.
                Stack<List<Decl>> st = new Stack<List<Decl>>();
                st.Push(root);
                foreach (string raw in text.Split('\n'))
                {
                    string line = raw.TrimEnd();
                    if (line.Trim().Length == 0)
                    {
                        continue;
                    }
                    // A struct header opens a new Decl, and its Members list takes the following
                    // declarations until the matching END_STRUCT.
                    Match s = StructRx.Match(line);
                    if (s.Success)
                    {
                        Decl d = new Decl { Name = s.Groups[1].Value, Type = s.Groups[2].Value.ToLowerInvariant().StartsWith("array") ? Regex.Replace(s.Groups[2].Value, @"Struct$", "Struct", RegexOptions.IgnoreCase) : null, Comment = s.Groups[3].Value, Members = new List<Decl>() };
                        // For Array of Struct only the first lower bound is kept, so Shift_Work :
                        // Array[1..3] of Struct becomes Decl Shift_Work[1]; Type ends null either
                        // way.
                        if (d.Type != null)
                        {
                            var b = Regex.Match(d.Type, @"^Array\s*\[\s*(-?\d+)", RegexOptions.IgnoreCase);
                            d.Name += b.Success ? "[" + b.Groups[1].Value + "]" : "";
                            d.Type = null;
                        }
                        st.Peek().Add(d);
                        st.Push(d.Members);
                        continue;
                    }
                    if (Regex.IsMatch(line, @"^\s*END_STRUCT", RegexOptions.IgnoreCase))
                    {
                        // An END_STRUCT with no open struct never pops the root list.
                        if (st.Count > 1)
                        {
                            st.Pop();
                        }
                        continue;
                    }
                    {
                        // Example: Speed {S7_SetPoint := 'True'} : Real := 1.5; // rpm gives name
                        // Speed, type Real and comment rpm. Lines without a ';', such as END_VAR
                        // or comment lines, do not match and are skipped.
                        Match m = DeclRx.Match(line);
                        if (m.Success)
                        {
                            st.Peek().Add(new Decl { Name = m.Groups[1].Value, Type = m.Groups[2].Value.Trim(), Comment = m.Groups[3].Success ? m.Groups[3].Value.Trim() : null });
                        }
                    }
                }
                return root;
            }

            /// <summary>
            /// Members is non-null only for structs, and then Type is null.
            /// </summary>
            private sealed class Decl
            {
                public string Name;
                public string Type;
                public string Comment;
                public List<Decl> Members;
            }

            /// <summary>
            /// Names must start with a letter or underscore and contain only word characters, so
            /// quoted names with spaces or other characters do not match and are skipped.
            /// </summary>
            private static readonly Regex DeclRx = new Regex(@"^\s*""?([A-Za-z_][\w]*)""?\s*(?:\{[^}]*\})?\s*:\s*(.+?)\s*(?::=\s*[^;]*)?;\s*(?://\s*(.*))?$");
            /// <summary>
            /// Case-insensitive, unlike DeclRx; a header line may end with a // comment, which
            /// becomes the Decl's comment.
            /// </summary>
            private static readonly Regex StructRx = new Regex(@"^\s*""?([A-Za-z_][\w]*)""?\s*(?:\{[^}]*\})?\s*:\s*(Struct|Array\s*\[[^\]]*\]\s+of\s+Struct)\s*(?://\s*(.*))?$", RegexOptions.IgnoreCase);
        }
    }
}
