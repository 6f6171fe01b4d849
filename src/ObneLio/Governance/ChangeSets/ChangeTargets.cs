/*
 * Works out, from a write tool's name and its JSON arguments, which project objects the call can
 * change, so they can be snapshotted before and after. For returns a TargetPlan. Reads and the
 * listed untracked tools come back with Tracked false. Known tools get block, type, tag table,
 * watch table or json targets; json targets carry the tool and arguments that read the state back.
 * When the targets cannot be determined, the plan is marked Incomplete and a note says the change
 * cannot be rolled back. Source text and XML payloads are scanned with regular expressions for
 * object headers, and SplitSource reuses the source pattern to cut a source into per-object texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>One TIA object a write can change (snapshot target).</summary>
    internal sealed class SnapshotTarget
    {
        public string Category;        // block | type | tag_table | watch_table | json
        public string Name;            // for `json` this is a human label
        public string Plc;             // PLC software owning it; null/empty when not applicable
        public string ReadTool;        // `json` targets only
        public JObject ReadArgs;       // `json` targets only

        /// <summary>
        /// Lowercased category, owner and name joined by colons; Category "block", Plc null and
        /// Name "Main" give "block::main".
        /// </summary>
        public string Key { get { return (Category + ":" + (Plc ?? "") + ":" + Name).ToLowerInvariant(); } }

        /// <summary>
        /// The owner is added in parentheses only when Plc is set, giving "block:Main (PLC_1)" or
        /// just "block:Main".
        /// </summary>
        public override string ToString() { return Category + ":" + Name + (string.IsNullOrEmpty(Plc) ? "" : " (" + Plc + ")"); }
    }

    internal sealed class TargetPlan
    {
        /// <summary>
        /// Add skips duplicates by category and name, while Json adds without checking.
        /// </summary>
        public List<SnapshotTarget> Targets = new List<SnapshotTarget>();
        public bool Tracked = true;   // pure reads and save/open/close/diagnostics are not changes
        public bool Incomplete;       // some targets could not be determined (names come from arguments)
        /// <summary>
        /// Sentences accumulate here through Join, except for block protection, which assigns the
        /// note directly.
        /// </summary>
        public string Note;
    }

    /// <summary>
    /// Maps a write tool + its arguments to the TIA objects it can change, so the right
    /// snapshot can be taken before and after.
    /// </summary>
    internal static class ChangeTargets
    {
        /// <summary>
        /// Appended to every note from Unknown and to the json-state note.
        /// </summary>
        private const string ArchiveHint = " Use tia_changes protect (project archive) before such changes to be able to go back.";

        /// <summary>
        /// Matched case-insensitively; these tools are never treated as changes and get no targets.
        /// </summary>
        private static readonly HashSet<string> Untracked = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "tia_save_project", "tia_create_project", "tia_retrieve_project", "tia_close_project",
            "tia_open_project", "tia_connect", "tia_license", "tia_download",
            "tia_plcsim_instances", "tia_plcsim_tags", "tia_plcsim_test",
            "tia_global_libraries",
            "tia_changes", "tia_policy", "tia_audit", "tia_profile", "tia_go_online", "tia_go_offline"
        };

        /// <summary>
        /// kind "read" or an untracked tool returns an untracked plan with no targets; the switch
        /// below compares tool names exactly, so a differently cased name reaches the default case.
        /// </summary>
        public static TargetPlan For(string tool, JObject a, string kind)
        {
            // Null arguments are treated as an empty object so every lookup below yields null
            // instead of throwing.
            a = a ?? new JObject();
            var plan = new TargetPlan();

            if (kind == "read" || Untracked.Contains(tool ?? ""))
            {
                plan.Tracked = false;
                return plan;
            }

            // plc is read once and shared by every case; action is lowercased and consulted only
            // for HMI screens.
            string plc = S(a, "plc");
            string action = (S(a, "action") ?? "").ToLowerInvariant();
            switch (tool)
            {
                case "tia_import_source":
                case "tia_software_unit_import_source":
                    // Each block or type header found in the source text becomes a target under
                    // the call's plc.
                    foreach (var h in SourceObjects(S(a, "source")))
                        Add(plan, h.Item1, h.Item2, plc);
                    if (tool == "tia_software_unit_import_source")
                    {
                        // blocks of software units are not snapshotted: drop what was found.
                        plan.Targets.Clear();
                        // Software-unit imports discard the headers just found, so the plan ends
                        // up with no targets and is marked incomplete.
                        Unknown(plan, "blocks of software units are not snapshotted.");
                        break;
                    }
                    if (plan.Targets.Count == 0) Unknown(plan, "no block / type header found in the source.");
                    break;

                case "tia_import_xml":
                case "tia_import_tag_table":
                case "tia_import_watch_table":
                    // Each top-level block, data type, tag table or watch/force table found in the
                    // XML becomes a target.
                    foreach (var h in XmlObjects(S(a, "xml")))
                        Add(plan, h.Item1, h.Item2, plc);
                    if (plan.Targets.Count == 0) Unknown(plan, "no object found in the XML.");
                    break;

                case "tia_move_block":
                case "tia_update_interface":
                case "tia_add_lad_networks":
                    Add(plan, "block", S(a, "block"), plc);
                    break;

                case "tia_block_protect":
                    // Accepts both a "blocks" array and a single "block" string; Add drops names
                    // given in both.
                    foreach (var n in Names(a["blocks"]).Concat(Names(a["block"]))) Add(plan, "block", n, plc);
                    plan.Note = "Know-how protected blocks cannot be exported: their state after protection is not snapshotted.";
                    break;

                case "tia_rename_block":
                    Add(plan, "block", S(a, "block"), plc);
                    // Both the old and the new name are targeted, so the object is captured under
                    // the name it has before and the name it has after.
                    Add(plan, "block", S(a, "new_name"), plc);
                    break;

                case "tia_create_instance_db":
                    // An explicit name wins; otherwise fb "Motor" gives "Motor_DB"; with neither,
                    // null is passed and Add adds nothing.
                    Add(plan, "block", S(a, "name") ?? (S(a, "fb") == null ? null : S(a, "fb") + "_DB"), plc);
                    break;

                case "tia_create_lad_block":
                case "tia_create_block_graphic":
                case "tia_create_prodiag_fb":
                    Add(plan, "block", S(a, "name") ?? S(a, "block"), plc);
                    if (plan.Targets.Count == 0) Unknown(plan, "block name not given.");
                    break;

                case "tia_create_tag_table":
                    Add(plan, "tag_table", S(a, "name"), plc);
                    break;

                case "tia_set_constants":
                case "tia_set_tags":
                case "tia_delete_tags":
                    // A missing table becomes an empty name, which Add accepts only for the
                    // tag_table category.
                    Add(plan, "tag_table", S(a, "table") ?? "", plc);
                    break;

                case "tia_set_watch_table":
                    Add(plan, "watch_table", S(a, "table"), plc);
                    break;

                case "tia_delete":
                {
                    // Only the four snapshot categories are handled; any other kind, or none,
                    // marks the plan incomplete.
                    string k = (S(a, "kind") ?? "").ToLowerInvariant();
                    string name = S(a, "name");
                    if (k == "block") Add(plan, "block", name, plc);
                    else if (k == "type") Add(plan, "type", name, plc);
                    else if (k == "tag_table") Add(plan, "tag_table", name, plc);
                    else if (k == "watch_table") Add(plan, "watch_table", name, plc);
                    else Unknown(plan, "deleting " + (k.Length == 0 ? "this kind of object" : k) + " is not snapshotted (folders may hold many objects).");
                    break;
                }

                case "tia_rename":
                {
                    string k = (S(a, "kind") ?? "").ToLowerInvariant();
                    // Tags and other kinds map to null and go to Unknown, since their tag table
                    // cannot be named from the arguments.
                    string cat = k == "tag_table" ? "tag_table" : k == "type" ? "type" : k == "watch_table" ? "watch_table" : null;
                    if (cat != null) { Add(plan, cat, S(a, "name"), plc); Add(plan, cat, S(a, "new_name"), plc); }
                    else Unknown(plan, "renaming a " + (k.Length == 0 ? "object" : k) + " is not snapshotted (tags: the tag table is not known from the arguments).");
                    break;
                }

                case "tia_hw_attributes":
                {
                    // The read-back uses the call's own arguments with "set" removed, so the same
                    // tool reads the state instead of writing it; the label uses item, then
                    // device, then "device".
                    var readArgs = (JObject)a.DeepClone();
                    readArgs.Remove("set");
                    Json(plan, "hardware attributes " + (S(a, "item") ?? S(a, "device") ?? "device"), plc, tool, readArgs);
                    break;
                }

                case "tia_hmi_alarms":
                case "tia_hmi_alarm_classes":
                case "tia_hmi_tags":
                case "tia_hmi_logging":
                case "tia_hmi_connections":
                case "tia_hmi_text_lists":
                    // The label drops the "tia_" prefix and turns underscores into spaces:
                    // tia_hmi_alarms with hmi "HMI_1" gives "hmi alarms HMI_1". The owner is the
                    // HMI, and the read is action=list for that HMI.
                    Json(plan, tool.Substring(4).Replace('_', ' ') + " " + S(a, "hmi"), S(a, "hmi"), tool, ReadArgs(a, "hmi"));
                    break;

                case "tia_hmi_screens":
                {
                    var screens = new List<string>();
                    // Trims each name and skips blank ones and names already collected, comparing
                    // case-insensitively.
                    void AddScreen(string s) { if (!string.IsNullOrWhiteSpace(s) && !screens.Contains(s.Trim(), StringComparer.OrdinalIgnoreCase)) screens.Add(s.Trim()); }
                    AddScreen(S(a, "screen"));
                    // batched update/set: the change may span several screens; snapshot
                    // every screen it names, or rollback could not restore what it writes.
                    bool batch = action == "update_items" || action == "set_items";
                    if (batch)
                    {
                        // Batched calls also collect the screen of each items entry and of each
                        // layout entry, whether layout is an array or a single object.
                        if (a["items"] is JArray ia) foreach (var it in ia.OfType<JObject>()) AddScreen(S(it, "screen"));
                        if (a["layout"] is JArray la) foreach (var it in la.OfType<JObject>()) AddScreen(S(it, "screen"));
                        else if (a["layout"] is JObject lo) AddScreen(S(lo, "screen"));
                    }
                    // With no screen named, or a create carrying a screens array, nothing is
                    // targeted and the plan is marked incomplete.
                    if (screens.Count == 0 || (action == "create" && a["screens"] != null))
                    { Unknown(plan, "screen not given."); break; }  // multi-screen creates: unknown until done
                    foreach (var screen in screens)
                    {
                        // Each screen is read back with properties and full scripts, so the
                        // recorded JSON covers what the call can write.
                        var readArgs = ReadArgs(a, "hmi"); readArgs["screen"] = screen;
                        readArgs["properties"] = true; readArgs["full_scripts"] = true;
                        Json(plan, "screen " + screen, S(a, "hmi"), tool, readArgs);
                    }
                    // a select expression may match screens outside the named list:
                    // those would be changed but never snapshotted (unverified rollback).
                    if (batch && a["select"] != null) plan.Incomplete = true;
                    break;
                }

                case "tia_alarm_textlists":
                    // PLC alarm text lists are recorded as one json target read with action=list
                    // for the call's plc.
                    Json(plan, "PLC alarm text lists", plc, tool, ReadArgs(a, "plc"));
                    break;

                default:
                    Unknown(plan, "ObneLio does not know which objects '" + tool + "' changes.");
                    break;
            }

            // Any json target adds the note that this state serves only the diff and is not
            // restored by rollback.
            if (plan.Targets.Any(t => t.Category == "json"))
                plan.Note = Join(plan.Note, "HMI / hardware state is recorded as JSON for the diff; it is not restored by tia_changes rollback." + ArchiveHint);

            return plan;
        }

        /// <summary>
        /// Joins two note sentences with a space, returning the second alone when the first is
        /// empty.
        /// </summary>
        private static string Join(string a, string b) { return string.IsNullOrEmpty(a) ? b : a + " " + b; }

        private static void Unknown(TargetPlan p, string why)
        {
            // The note wording includes "cannot be rolled back", which ChangeSet.FullyRestorable
            // searches for.
            p.Incomplete = true;
            p.Note = Join(p.Note, "Not snapshotted: " + why + " This change cannot be rolled back by ObneLio." + ArchiveHint);
        }

        private static JObject ReadArgs(JObject a, string key)
        {
            // Read-back arguments always use action=list and copy only the owner key; a missing
            // owner is left out.
            var r = new JObject { ["action"] = "list" };
            if (a[key] != null) r[key] = a[key].DeepClone();
            return r;
        }

        private static void Json(TargetPlan p, string label, string owner, string tool, JObject readArgs)
        {
            // Json targets are not deduplicated, and the label is trimmed, so a null HMI name
            // leaves no trailing space.
            p.Targets.Add(new SnapshotTarget { Category = "json", Name = label.Trim(), Plc = owner,
                                               ReadTool = tool, ReadArgs = readArgs });
        }

        private static void Add(TargetPlan p, string cat, string name, string plc)
        {
            // Null names are dropped; after trimming, empty names are dropped except for tag
            // tables.
            if (name == null) return;
            name = name.Trim();
            if (name.Length == 0 && cat != "tag_table") return;
            // Duplicates are matched by category and name ignoring case; plc is not compared.
            if (p.Targets.Any(t => t.Category == cat && string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))) return;
            p.Targets.Add(new SnapshotTarget { Category = cat, Name = name, Plc = plc });
        }

        /// <summary>
        /// Absent keys and JSON null give null. Other tokens go through ToString, so 5 gives "5".
        /// Whitespace-only values give null, and the rest come back trimmed.
        /// </summary>
        private static string S(JObject a, string key)
        {
            var t = a == null ? null : a[key];
            if (t == null || t.Type == JTokenType.Null) return null;
            string v = t.Type == JTokenType.String ? (string)t : t.ToString();
            return string.IsNullOrWhiteSpace(v) ? null : v.Trim();
        }

        /// <summary>
        /// Yields a lone string, or the string elements of an array; other token types and
        /// non-string elements are skipped.
        /// </summary>
        private static IEnumerable<string> Names(JToken t)
        {
            if (t == null) yield break;
            if (t.Type == JTokenType.String) { yield return (string)t; yield break; }
            if (t is JArray arr) foreach (var x in arr) if (x.Type == JTokenType.String) yield return (string)x;
        }

        // ---- source / xml inventories ---------------------------------------------------

        private static readonly Regex SourceHeader = new Regex(
            @"^\s*(FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\s+(?:""([^""]+)""|([A-Za-z_]\w*))",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches SW.Blocks elements other than CompileUnit, plus PLC structs, tag tables and
        /// watch or force tables, and captures the first Name after the AttributeList lazily;
        /// Singleline lets the match span lines.
        /// </summary>
        private static readonly Regex XmlTop = new Regex(
            @"<SW\.(Blocks\.(?!CompileUnit)[A-Za-z]+|Types\.PlcStruct|Tags\.PlcTagTable|WatchAndForceTables\.Plc(?:Watch|Force)Table)" +
            @"\b[^>]*>\s*<AttributeList>.*?<Name>([^<]+)</Name>",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);

        /// <summary>
        /// TYPE headers become "type" and all others "block"; the name is the quoted form if
        /// present, else the bare identifier, so FUNCTION_BLOCK "Motor" gives ("block", "Motor").
        /// </summary>
        public static IEnumerable<ValueTuple<string, string>> SourceObjects(string source)
        {
            if (string.IsNullOrEmpty(source)) yield break;
            foreach (Match m in SourceHeader.Matches(source))
                yield return ValueTuple.Create(
                    m.Groups[1].Value.Equals("TYPE", StringComparison.OrdinalIgnoreCase) ? "type" : "block",
                    m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
        }

        public static IEnumerable<ValueTuple<string, string>> XmlObjects(string xml)
        {
            if (string.IsNullOrEmpty(xml)) yield break;
            foreach (Match m in XmlTop.Matches(xml))
            {
                string t = m.Groups[1].Value;
                // The category comes from the element prefix; force tables fall to watch_table
                // along with watch tables.
                string cat = t.StartsWith("Blocks.") ? "block" : t.StartsWith("Types.") ? "type"
                           : t.StartsWith("Tags.") ? "tag_table" : "watch_table";
                yield return ValueTuple.Create(cat, m.Groups[2].Value.Trim());
            }
        }

        /// <summary>Splits a TIA source file into its top-level objects: name -&gt; source text.</summary>
        public static Dictionary<string, string> SplitSource(string source)
        {
            // Keys ignore case, and a later object with the same name overwrites an earlier one.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(source)) return dict;
            var matches = SourceHeader.Matches(source).Cast<Match>().ToList();
            for (int i = 0; i < matches.Count; i++)
            {
                int start = matches[i].Index;
                // Each object's text runs from its header to the next header, or to the end of the
                // source, so comments between objects go with the preceding one.
                int end = i + 1 < matches.Count ? matches[i + 1].Index : source.Length;
                string name = matches[i].Groups[2].Success ? matches[i].Groups[2].Value : matches[i].Groups[3].Value;
                // Trailing whitespace is replaced by exactly one newline.
                dict[name] = source.Substring(start, end - start).TrimEnd() + "\n";
            }
            return dict;
        }
    }
}
