/*
 * Turns a tool name and its JSON arguments into a list of category/name targets, and tests
 * protected-object patterns against one such target. FromArgs walks each top-level argument: a
 * "source" string is scanned for declaration headers, an "xml" string for SW.Blocks/Types/Tags
 * elements with a Name, and any other key listed in KeyCategory yields names through Names. Add
 * trims each name and drops blank or repeated entries. For generic name keys, the category comes
 * from the "kind" argument on delete and rename tools, and otherwise from the tool-name table.
 * Matches splits an optional category prefix off a pattern and globs the rest against the target's
 * name or against a folder path the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    // What a tool call touches, as objects a protected_objects pattern can name:
    // category:name, category:folder-path, name (folder-aware).
    internal sealed class ObjectTarget
    {
        /// <summary>
        /// Besides the listed values, the tables below also assign watch_table, tag and unit.
        /// "object" marks a name whose category was never resolved, and Matches lets any category
        /// prefix apply to such a target.
        /// </summary>
        public string Category;                 // block, type, tag_table, screen, device, folder, object
        public string Name;                     // object name (or folder path for category folder)
        /// <summary>
        /// Add sets this only for folder targets, to the name itself, and leaves it null otherwise.
        /// </summary>
        public string Folder;                   // containing folder, when known without a lookup
        /// <summary>
        /// This form, for example block:MAIN, is what Describe returns.
        /// </summary>
        public override string ToString() { return Category + ":" + Name; }
    }

    internal static class ObjectTargets
    {
        // values of the "kind" argument -> category
        private static readonly Dictionary<string, string> KindCategory =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["block"] = "block", ["type"] = "type",
            ["tag_table"] = "tag_table", ["watch_table"] = "watch_table", ["tag"] = "tag",
            ["block_group"] = "folder", ["type_group"] = "folder", ["tag_group"] = "folder",
            ["watch_group"] = "folder", ["device"] = "device", ["alarm_textlist"] = "object",
            ["plc_tag"] = "tag", ["hmi_tag"] = "tag", ["db_member"] = "object",
        };

        // per-key category overrides for tools whose args are that category (create/rename...)
        private static readonly Dictionary<string, string> KeyCategory =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["block"] = "block", ["blocks"] = "block", ["fb"] = "block", ["code_blocks"] = "block",
            ["instance_db"] = "block",
            ["type"] = "type", ["types"] = "type", ["udt"] = "type",
            ["table"] = "tag_table", ["tables"] = "tag_table", ["tag_table"] = "tag_table", ["target_table"] = "tag_table",
            ["watch_table"] = "watch_table",
            ["tag"] = "tag", ["tags"] = "tag", ["names"] = "tag", ["constants"] = "tag",
            ["plc_tag"] = "tag", ["hmi_tag"] = "tag",
            ["screen"] = "screen", ["screens"] = "screen", ["target_screen"] = "screen",
            ["new_screen"] = "screen", ["source_screen"] = "screen",
            ["group"] = "folder", ["folder"] = "folder", ["target_group"] = "folder",
            ["device"] = "device", ["device_name"] = "device", ["item"] = "device", ["module"] = "device",
            ["unit"] = "unit", ["software_unit"] = "unit",
            ["name"] = "object", ["new_name"] = "object", ["old_name"] = "object",
        };

        /// <summary>
        /// Returns targets in argument order with per-category duplicates removed. A null argument
        /// object gives an empty list, never null.
        /// </summary>
        public static List<ObjectTarget> FromArgs(string tool, JObject a)
        {
            var list = new List<ObjectTarget>();
            if (a == null) return list;

            // tia_delete/rename/rename_everywhere target a kind; take the category from it,
            // otherwise derive the category from the tool name.
            string targetCategory = null;
            // The JValue cast yields null when kind is absent or is an object or array, so those
            // calls fall through to the tool-name table.
            string kind = (string)(a["kind"] as JValue);
            // For example, tia_rename with kind "block_group" sets the category to "folder". The
            // same kind on any other tool is ignored. An unknown kind on a rename tool falls back
            // to ToolNameCategory, which may leave the category null.
            if (kind != null && KindCategory.TryGetValue(kind, out string kindCategory) &&
                (tool == "tia_delete" || tool == "tia_rename" || tool == "tia_rename_everywhere"))
                targetCategory = kindCategory;
            else if (tool != null && ToolNameCategory.TryGetValue(tool, out string tc))
                targetCategory = tc;

            foreach (JProperty p in a.Properties())
            {
                string key = p.Name;
                // Only a string source is scanned, and one target is added for each header line it
                // contains.
                if (key == "source" && p.Value.Type == JTokenType.String)
                {
                    foreach (Match m in SourceHeader.Matches((string)p.Value))
                        Add(list,
                            m.Groups[1].Value.Equals("TYPE", StringComparison.OrdinalIgnoreCase) ? "type" : "block",
                            m.Groups[2].Value);
                    continue;
                }
                if (key == "xml" && p.Value.Type == JTokenType.String)
                {
                    foreach (Match m in XmlObject.Matches((string)p.Value))
                    {
                        // The first segment decides between block and type. For Tags elements, a
                        // second segment containing "Table" (for example SW.Tags.PlcTagTable)
                        // means tag_table, and any other second segment means a single tag.
                        string category = m.Groups[1].Value == "Blocks" ? "block"
                                     : m.Groups[1].Value == "Types" ? "type"
                                     : m.Groups[2].Value.IndexOf("Table", StringComparison.OrdinalIgnoreCase) >= 0 ? "tag_table"
                                     : "tag";
                        Add(list, category, m.Groups[3].Value);
                    }
                    continue;
                }
                // Keys outside KeyCategory contribute no targets.
                if (!KeyCategory.TryGetValue(key, out string cat))
                    continue;
                // Generic keys such as name, new_name and old_name take the call's category when
                // one was found, and otherwise stay "object".
                if (cat == "object" && targetCategory != null) cat = targetCategory;
                if (key == "path" && tool == "tia_create_group") cat = "folder";

                // A single key can add several targets, one for each name found in an array value.
                foreach (string name in Names(p.Value))
                    Add(list, cat, name);
            }

            // tia_create_group with a "path" arg creates the final folder in that path
            if (tool == "tia_create_group" && a["path"] is JToken pt && pt.Type == JTokenType.String)
                Add(list, "folder", (string)a["path"]);

            // tia_delete with category folder: the name IS the folder path
            if (tool == "tia_delete" && targetCategory == "folder")
                foreach (ObjectTarget t in list.Where(t => t.Category == "folder")) t.Folder = t.Name;

            return list;
        }

        // names drawn from a value: string, array of strings, or objects with a name field
        private static IEnumerable<string> Names(JToken t)
        {
            // A non-string scalar, such as a number or a JSON null, gives no name.
            if (t is JValue v)
            {
                if (v.Type == JTokenType.String) yield return (string)v;
                yield break;
            }
            // Array items that are neither strings nor objects with a string name are skipped, and
            // nested arrays are not descended into.
            if (t is JArray arr)
            {
                // Every item is read from each array.
                foreach (JToken e in arr)
                {
                    if (e.Type == JTokenType.String) yield return (string)e;
                    else if (e is JObject eo && eo["name"] is JToken en && en.Type == JTokenType.String)
                        yield return (string)eo["name"];
                }
                yield break;
            }
            // Only the object's "name" field is read; its other fields are ignored.
            if (t is JObject o && o["name"] is JToken n && n.Type == JTokenType.String)
                yield return (string)o["name"];
        }

        /// <summary>
        /// Blank names are dropped and the rest are trimmed before the duplicate check. That check
        /// compares category exactly and name case-insensitively, so "Main" and " MAIN " under
        /// block yield one target.
        /// </summary>
        private static void Add(List<ObjectTarget> list, string category, string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            if (list.Any(x => x.Category == category && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
                return;
            list.Add(new ObjectTarget { Category = category, Name = name,
                Folder = category == "folder" ? name : null });
        }

        // ---- matching a pattern against a target (folder = folder path) ----

        // pattern forms: glob (matched against the object name), category:glob,
        // folder:F/glob (everything filed under F), F/glob (object lives in folder F)
        public static bool Matches(string pattern, ObjectTarget t, string folder)
        {
            // A blank pattern or a null target never matches.
            if (string.IsNullOrWhiteSpace(pattern) || t == null) return false;
            pattern = pattern.Trim();
            string cat = null;
            // A prefix counts as a category only when it is one or more letters or underscores
            // before the first colon. Otherwise the whole pattern, colon included, is used as the
            // glob.
            int colon = pattern.IndexOf(':');
            if (colon > 0 && Regex.IsMatch(pattern.Substring(0, colon), "^[a-z_]+$", RegexOptions.IgnoreCase))
            {
                // The prefix is lowercased so that "Block:X" compares equal to the category
                // "block".
                cat = pattern.Substring(0, colon).ToLowerInvariant();
                pattern = pattern.Substring(colon + 1).Trim();
            }
            // Backslashes become slashes and outer slashes are removed, so "Safety\Motors\" is
            // compared as "Safety/Motors".
            folder = folder?.Replace('\\', '/').Trim('/');
            // Only folder names are normalised this way; other names are compared exactly as
            // given.
            string name = t.Category == "folder" ? t.Name.Replace('\\', '/').Trim('/') : t.Name;

            // A folder target is tested on its own path, while any other target is tested on its
            // containing folder. Each side is tried both as is and with a trailing "/". A
            // non-folder target with no known folder never matches a folder: pattern.
            if (cat == "folder")
            {
                if (t.Category == "folder")
                    return Glob.IsMatch(pattern, name) || Glob.IsMatch(pattern, name + "/");
                return folder != null && (Glob.IsMatch(pattern, folder) || Glob.IsMatch(pattern, folder + "/"));
            }
            // A category prefix that differs from the target's category rejects the target, unless
            // the target is "object". For example, tag:X never matches a block target.
            if (cat != null && cat != t.Category && t.Category != "object") return false;
            // name match, or folder + name when the object is filed under that path
            if (Glob.IsMatch(pattern, name)) return true;
            if (cat == null && folder != null &&
                (Glob.IsMatch(pattern, folder) || Glob.IsMatch(pattern, folder + "/" + name)))
                return true;
            return false;
        }

        // compact summary of what a call touches, for approval windows
        public static List<string> Describe(string tool, JObject args)
        {
            // Output is capped at 50 entries.
            var list = FromArgs(tool, args).Select(t => t.ToString()).Take(50).ToList();
            // Returns null, not an empty list, when no targets were found.
            return list.Count == 0 ? null : list;
        }

        // tool names whose category cannot come from a key or kind
        private static readonly Dictionary<string, string> ToolNameCategory =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["tia_create_tag_table"] = "tag_table", ["tia_create_instance_db"] = "block",
            ["tia_rename_block"] = "block", ["tia_move_block"] = "block",
            ["tia_create_block_graphic"] = "block", ["tia_create_lad_block"] = "block",
            ["tia_create_prodiag_fb"] = "block",
            ["tia_set_watch_table"] = "watch_table",
            ["tia_software_unit_create"] = "unit", ["tia_software_unit_set"] = "unit",
            ["tia_software_unit_delete"] = "unit",
            ["tia_hmi_screens"] = "screen", ["tia_hmi_screen_copy"] = "screen",
            ["tia_delete_hardware"] = "device", ["tia_add_device"] = "device",
        };

        /// <summary>
        /// Multiline makes ^ match at every line start, so each declaration header in the text
        /// counts. Group 1 is the keyword, and only TYPE maps to type. Group 2 is the quoted name.
        /// </summary>
        private static readonly Regex SourceHeader = new Regex(
            @"^\s*(FUNCTION_BLOCK|FUNCTION|DATA_BLOCK|ORGANIZATION_BLOCK|TYPE)\s+""([^""]+)""",
            RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
        /// <summary>
        /// Singleline lets the lazy .*? cross line breaks up to the first Name after AttributeList.
        /// Group 2 is the element's second segment and group 3 is the object name.
        /// </summary>
        private static readonly Regex XmlObject = new Regex(
            @"<SW\.(Blocks|Types|Tags)\.([A-Za-z]+)[^>]*>\s*<AttributeList>.*?<Name>([^<]+)</Name>",
            RegexOptions.Singleline | RegexOptions.CultureInvariant);
    }
}
