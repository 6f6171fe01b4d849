/*
 * Turns two JSON documents into per-item property maps and lists what was added, removed or
 * changed between them. Flatten walks the tree recursively. Objects extend a dotted property path,
 * and an array whose elements are all objects carrying a name key starts a new item labelled by
 * that name. Scalar arrays collapse to one joined string, and any other array is walked by index.
 * Put files each scalar under its item and property. Summarize flattens both sides and reports
 * items found only in the new map, then items found only in the old map, then property deltas for
 * shared items, capping the list at max entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.Diff
{
    // Name-keyed structural compare for agent demands / plan / integration-graph.
    // Flattens a JObject tree into
    //   item-path -> { property -> canonical value }
    // where an array of objects that share a recognisable name key (name / Name /
    // screen / table / id ...) flattens under that name rather than an index, so a
    // reordered or reformatted file produces NO false drift and a diff names the
    // TYPE.OBJECT that changed.  Pure.
    internal static class JsonDiff
    {
        /// <summary>
        /// ItemName checks these keys in this order, and the first key holding a non-blank string
        /// wins, so an object with both name and id is labelled by name. Key lookup is
        /// case-sensitive, which is why both name and Name are listed.
        /// </summary>
        static readonly string[] NameKeys = { "name", "Name", "screen", "table", "id" };

        public static JToken TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Null stands for both blank and unparseable text. Flatten of null yields an empty map
            // because Walk ignores a token that is not an object, an array or a value.
            try { return JToken.Parse(text); } catch { return null; }
        }

        public static Dictionary<string, Dictionary<string, string>> Flatten(JToken t)
        {
            var r = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            // Item and property both start empty. Scalars reached before any named array land
            // under the item key "", which Label prints as (root).
            Walk(t, "", "", r);
            return r;
        }

        static string ItemName(JObject o)
        {
            foreach (var k in NameKeys)
            {
                var v = o[k] as JValue;
                // Only a non-blank string names an object; a numeric id or an empty name does not.
                if (v != null && v.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)v))
                    return (string)v;
            }
            return null;
        }

        static void Walk(JToken t, string item, string prop, Dictionary<string, Dictionary<string, string>> r)
        {
            var o = t as JObject;
            if (o != null)
            {
                foreach (var p in o.Properties())
                    Walk(p.Value, item, prop.Length == 0 ? p.Name : prop + "." + p.Name, r);
                return;
            }
            var a = t as JArray;
            if (a != null)
            {
                // Every element must be a named object, so one unnamed or non-object element sends
                // the whole array down the scalar or index branches. An empty array fails here and
                // takes the scalar branch, because All is true on no elements, and stores an empty
                // string.
                if (a.Count > 0 && a.All(x => x is JObject && ItemName((JObject)x) != null))
                {
                    var seen = new Dictionary<string, int>();
                    foreach (JObject x in a)
                    {
                        var nm = ItemName(x);
                        // Repeated names get a counter suffix: three objects named Pump become
                        // Pump, Pump#2 and Pump#3, so later ones do not overwrite the first. The
                        // suffix follows position among the duplicates.
                        seen[nm] = seen.TryGetValue(nm, out var c) ? c + 1 : 1;
                        if (seen[nm] > 1) nm = nm + "#" + seen[nm];   // duplicate name
                        // Example: with property path demands.screens and name Main the prefix is
                        // "screen Main". Under item "plan X" the key becomes "plan X / screen
                        // Main", and the property path restarts empty inside it.
                        var prefix = (prop.Length == 0 ? "" : Singular(LastSegment(prop)) + " ") + nm;
                        Walk(x, item.Length == 0 ? prefix : item + " / " + prefix, "", r);
                    }
                    return;
                }
                if (a.All(x => x is JValue))            // scalar array: compare whole
                {
                    // Element order still counts here: [a, b] and [b, a] give different strings.
                    Put(r, item, prop, string.Join(", ", a.Select(x => x.ToString())));
                    return;
                }
                for (var i = 0; i < a.Count; i++)       // nested / unnamed objects: by index
                    Walk(a[i], item, prop + "[" + i + "]", r);
                return;
            }
            var v = t as JValue;
            if (v == null) return;
            // JSON null is stored as a null value, which Summarize shows as "-" and Props leaves
            // out. Surrounding quotes are trimmed, so the string "5" and the number 5 compare
            // equal.
            Put(r, item, prop, v.Type == JTokenType.Null ? (string)null
                : v.ToString(Formatting.None).Trim('"'));
        }

        static string LastSegment(string prop)
        {
            var i = prop.LastIndexOf('.');
            return i >= 0 ? prop.Substring(i + 1) : prop;
        }
        static string Singular(string s)
        {
            // Examples: entries becomes entry, tables becomes table, and a lone "s" is kept as is.
            if (s.EndsWith("ies")) return s.Substring(0, s.Length - 3) + "y";
            if (s.EndsWith("s") && s.Length > 1) return s.Substring(0, s.Length - 1);
            return s;
        }

        static void Put(Dictionary<string, Dictionary<string, string>> r,
                        string item, string prop, string value)
        {
            Dictionary<string, string> m;
            if (!r.TryGetValue(item, out m)) r[item] = m = new Dictionary<string, string>(StringComparer.Ordinal);
            // A scalar sitting directly at an item, with no property path, is stored under
            // "(value)". A later write to the same item and property replaces the earlier one.
            m[prop.Length == 0 ? "(value)" : prop] = value;
        }

        /// <summary>
        /// Name-keyed diff of two parsed JSON documents.  Each entry:
        ///   "changed: OBJECT: property OLD -> NEW" / "added: OBJECT ..." / "removed: OBJECT"
        /// </summary>
        public static List<string> Summarize(JToken a, JToken b, int max = 400)
        {
            var outp = new List<string>();
            var fa = Flatten(a); var fb = Flatten(b);
            // Items are keyed by their name path, so a renamed item reads as one removal plus one
            // addition rather than as a change.
            foreach (var item in fb.Keys.Where(k => !fa.ContainsKey(k)))
                outp.Add("added: " + Label(item) + Props(fb[item]));
            foreach (var item in fa.Keys.Where(k => !fb.ContainsKey(k)))
                outp.Add("removed: " + Label(item));
            foreach (var item in fb.Keys.Where(fa.ContainsKey))
            {
                var pa = fa[item]; var pb = fb[item];
                var deltas = new List<string>();
                foreach (var prop in pa.Keys.Union(pb.Keys))
                {
                    // A property missing on one side reads as null and prints as "-". Null on both
                    // sides counts as equal.
                    string va, vb; pa.TryGetValue(prop, out va); pb.TryGetValue(prop, out vb);
                    if (va != vb) deltas.Add(prop + " " + Short(va) + " -> " + Short(vb));
                }
                // At most 30 deltas are printed per item, followed by an ellipsis when there are
                // more.
                if (deltas.Count > 0)
                    outp.Add("changed: " + Label(item) + ": " + string.Join(", ", deltas.Take(30))
                        + (deltas.Count > 30 ? ", ..." : ""));
            }
            // Example: 450 entries with max 400 keep the first 400 and append "... 50 more", so
            // the result holds at most max + 1 lines.
            if (outp.Count > max)
            {
                var total = outp.Count;
                outp = outp.Take(max).ToList();
                outp.Add("... " + (total - max) + " more");
            }
            return outp;
        }
        static string Label(string item) { return item.Length == 0 ? "(root)" : item; }
        static string Props(Dictionary<string, string> p)
        {
            // Shows up to six non-null properties of an added item. The trailing ellipsis is
            // decided by the full property count, nulls included.
            var some = p.Where(kv => kv.Value != null).Take(6).Select(kv => kv.Key + "=" + Short(kv.Value)).ToList();
            return some.Count == 0 ? "" : " (" + string.Join(", ", some) + (p.Count > 6 ? ", ..." : "") + ")";
        }
        static string Short(string v) { return v == null ? "-" : SclDiff.Short(v, 80); }
    }
}
