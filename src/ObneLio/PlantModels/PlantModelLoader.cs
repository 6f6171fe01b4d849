/*
 * Turns a plant model's JSON, given inline or as a file path, into a PlantModel of configured
 * blocks. LoadFromPathOrJson reads the text, ParseJson turns it into a JObject, and Load checks
 * the top-level keys and collects the vars and sections. Load then expands each block template
 * once, or once per section when it references section values. Each expansion runs Substitute on a
 * fresh copy of the block, builds the block with NewBlock, names it and configures it. VarRx is
 * used twice: to find which variables a block uses, and to replace them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Legacy;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// Load a model and turn its JSON into blocks.
    /// </summary>
    internal static class PlantModelLoader
    {
        /// <summary>
        /// A model's "format" key is checked against this only when the key is present.
        /// </summary>
        public const string Format = "obnelio-plant/1";

        /// <summary>
        /// Matches a {{ name }} reference, with optional spaces inside the braces; group 1 holds
        /// the identifier.
        /// </summary>
        private static readonly Regex VarRx = new Regex(@"\{\{\s*([A-Za-z_][A-Za-z0-9_]*)\s*\}\}");
        /// <summary>
        /// This list is used only in error messages; NewBlock's switch is separate, so a new block
        /// type must be added in both places.
        /// </summary>
        public static readonly string[] BlockTypes =
        {
            "FeedbackDelay", "ActuatorTravel", "AnalogSensor", "FirstOrderLag",
            "CoolStoreSection", "Schedule", "Scale", "Constant", "Tank", "PumpHeader",
        };

        /// <summary>
        /// Matching trims the name and ignores case, and null falls through to the error. Type is
        /// set to the canonical spelling, so "  TANK " gives Type "Tank", which the automatic
        /// naming then counts.
        /// </summary>
        public static Block NewBlock(string type)
        {
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "feedbackdelay":     return new FeedbackDelay { Type = "FeedbackDelay" };
                case "actuatortravel":    return new ActuatorTravel { Type = "ActuatorTravel" };
                case "analogsensor":      return new AnalogSensor { Type = "AnalogSensor" };
                case "firstorderlag":     return new FirstOrderLag { Type = "FirstOrderLag" };
                case "coolstoresection":  return new CoolStoreSection { Type = "CoolStoreSection" };
                case "schedule":          return new Schedule { Type = "Schedule" };
                case "scale":             return new Scale { Type = "Scale" };
                case "constant":          return new Constant { Type = "Constant" };
                case "tank":              return new Tank { Type = "Tank" };
                case "pumpheader":        return new PumpHeader { Type = "PumpHeader" };
                default:
                    throw new PlantModelException("Unknown block type '" + type + "'. Types: " +
                        string.Join(", ", BlockTypes) + ".");
            }
        }

        /// <summary>
        /// pathOrJson: a file path, or the model's JSON itself (starts with '{').
        /// </summary>
        public static PlantModel LoadFromPathOrJson(string pathOrJson, string baseDir = null,
                                                    ulong? seedOverride = null)
        {
            if (string.IsNullOrWhiteSpace(pathOrJson))
                throw new PlantModelException("Empty model.");

            var src = pathOrJson.Trim();
            // A leading '{' after trimming means inline JSON; anything else is treated as a path.
            if (src.StartsWith("{"))
                return Load(ParseJson(src, "inline model"), seedOverride);

            // Surrounding quotes from a pasted path are stripped. A relative path is joined to
            // baseDir only when baseDir is given; otherwise File.Exists resolves it against the
            // current directory.
            var path = src.Trim('"');
            if (!Path.IsPathRooted(path) && baseDir != null)
                path = Path.Combine(baseDir, path);
            if (!File.Exists(path))
                throw new PlantModelException("Model file not found: " + path);

            return Load(ParseJson(File.ReadAllText(path), path), seedOverride);
        }

        private static JObject ParseJson(string text, string where)
        {
            try
            {
                // DateParseHandling.None keeps date-like text as plain strings, so substitution
                // sees it unchanged. Comments in the JSON are skipped. Only JsonException is
                // rethrown as a model error.
                using (var r = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    return JObject.Load(r, new JsonLoadSettings { CommentHandling = CommentHandling.Ignore });
            }
            catch (JsonException ex)
            {
                throw new PlantModelException("Model JSON (" + where + ") is invalid: " + ex.Message);
            }
        }

        public static PlantModel Load(JObject root, ulong? seedOverride = null)
        {
            if (root == null)
                throw new PlantModelException("Model must be a JSON object.");

            // A missing format key skips the check.
            var format = (string)root["format"];
            if (format != null && !LegacyNames.FormatMatches(format, Format))
                throw new PlantModelException("Unsupported model format '" + format + "' (expected " + Format + ").");

            // A key that silently does nothing is how a model "didn't work".
            var known = new HashSet<string>(new[] { "format", "name", "description", "seed",
                "vars", "sections", "blocks", "max_step_ms", "comment", "notes" });
            foreach (var p in root.Properties())
                if (!known.Contains(p.Name))
                    throw new PlantModelException("Unknown top-level key '" + p.Name + "'. Keys: " +
                        string.Join(", ", known) + ".");

            // The vars: name/value properties, in file order — the block part may reference them.
            var vars = new Dictionary<string, JToken>(StringComparer.Ordinal);
            // The values stay as raw tokens, so a var can hold an array or object as well as a
            // scalar.
            var varsObj = root["vars"] as JObject;
            if (varsObj != null)
                foreach (var p in varsObj.Properties())
                    vars[p.Name] = p.Value;
            else if (root["vars"] != null)
                throw new PlantModelException("vars must be an object.");
            // Per-section expansion writes the section id under "section", which would replace a
            // var of that name.
            if (vars.ContainsKey("section"))
                throw new PlantModelException("'section' is reserved (use sections).");

            // The sections: each an id, which may carry more variables — the keys the
            // section provides are folded into the variables for that section's blocks.
            var sections = new List<KeyValuePair<string, Dictionary<string, JToken>>>();
            // Collects every extra key from every section. A block that references any of them is
            // expanded per section, even without {{section}}.
            var extraNames = new HashSet<string>(StringComparer.Ordinal);
            var secArr = root["sections"] as JArray;
            if (secArr != null)
            {
                for (int i = 0; i < secArr.Count; i++)
                {
                    var e = secArr[i];
                    var obj = e as JObject;
                    if (obj != null)
                    {
                        // The id comes from "id", or else from "section". A non-string id becomes
                        // compact JSON text, so sections [1, 2] get the keys "1" and "2".
                        var id = obj["id"] ?? obj["section"] ??
                            throw new PlantModelException("sections[" + i + "] needs an id.");
                        var extra = new Dictionary<string, JToken>(StringComparer.Ordinal);
                        foreach (var p in obj.Properties())
                            if (p.Name != "id" && p.Name != "section" && p.Name != "comment")
                            {
                                // Later, in the block scope, these values replace vars of the same
                                // name.
                                extra[p.Name] = p.Value;
                                extraNames.Add(p.Name);
                            }
                        sections.Add(new KeyValuePair<string, Dictionary<string, JToken>>(
                            id.Type == JTokenType.String ? (string)id : id.ToString(Formatting.None), extra));
                    }
                    else
                        sections.Add(new KeyValuePair<string, Dictionary<string, JToken>>(
                            e.Type == JTokenType.String ? (string)e : e.ToString(Formatting.None),
                            new Dictionary<string, JToken>(StringComparer.Ordinal)));
                }
                // Ids are compared after conversion to text, so 1 and "1" count as a duplicate.
                var dupSec = sections.GroupBy(s => s.Key).FirstOrDefault(g => g.Count() > 1);
                if (dupSec != null)
                    throw new PlantModelException("section '" + dupSec.Key + "' is listed twice.");
            }
            else if (root["sections"] != null)
                throw new PlantModelException("sections must be an array, e.g. [1, 2, 3] or [{\"id\": 1, ...}].");

            var blocksArr = root["blocks"] as JArray;
            if (blocksArr == null || blocksArr.Count == 0)
                throw new PlantModelException("blocks must be a non-empty array.");

            var blocks = new List<Block>();
            var perType = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < blocksArr.Count; i++)
            {
                var obj = blocksArr[i] as JObject;
                if (obj == null)
                    throw new PlantModelException("blocks[" + i + "] is not an object.");

                // Scanning the compact text finds references at any depth, including inside the
                // block's own "sections" filter.
                var raw = obj.ToString(Formatting.None);
                var used = new HashSet<string>(VarRx.Matches(raw).Cast<Match>().Select(m => m.Groups[1].Value),
                                               StringComparer.Ordinal);
                bool multi = used.Contains("section") || used.Overlaps(extraNames);
                if (multi && sections.Count == 0)
                    throw new PlantModelException("blocks[" + i + "] uses {{section}} but the model has no sections.");
                // A per-block "sections" list limits the block to those sections. It is only
                // allowed on a block that expands per section.
                var only = obj["sections"] as JArray;
                if (only != null && !multi)
                    throw new PlantModelException("blocks[" + i + "]: 'sections' needs {{section}} in the block.");

                // A block without section references gets one instance with a null key, meaning no
                // section scope. Filter entries are compared as text in the same way as ids, so 2
                // matches section 2. An entry that names no section matches nothing.
                var instances = !multi
                    ? new List<KeyValuePair<string, Dictionary<string, JToken>>>
                        { new KeyValuePair<string, Dictionary<string, JToken>>(null, null) }
                    : sections.Where(s => only == null ||
                          only.Any(o => (o.Type == JTokenType.String ? (string)o : o.ToString(Formatting.None)) == s.Key))
                              .ToList();
                foreach (var inst in instances)
                {
                    // Each instance gets its own scope, so values from one section do not carry
                    // over into the next.
                    var scope = new Dictionary<string, JToken>(vars, StringComparer.Ordinal);
                    if (inst.Key != null)
                    {
                        scope["section"] = inst.Key;
                        foreach (var kv in inst.Value)
                            scope[kv.Key] = kv.Value;
                    }
                    // Substitute changes containers in place, so each instance needs its own deep
                    // copy; without it, later sections would see text already filled in.
                    // "sections" is removed so the filter never reaches Configure.
                    var work = (JObject)obj.DeepClone();
                    work.Remove("sections");
                    var target = (JObject)Substitute(work, scope,
                        "blocks[" + i + "]" + (inst.Key != null ? " (section " + inst.Key + ")" : ""));
                    // The type is read after substitution, so it may come from a variable.
                    var block = NewBlock((string)target["type"] ?? throw
                        new PlantModelException("blocks[" + i + "] has no type."));
                    // An unnamed block is named from its type plus a running count, e.g. the first
                    // unnamed Tank gets "Tank1" and the next "Tank2", counting section instances
                    // too. Explicit names do not advance the count and are not checked for
                    // uniqueness here.
                    var name = ((string)target["name"])?.Trim();
                    if (string.IsNullOrEmpty(name))
                    {
                        int n;
                        perType.TryGetValue(block.Type, out n);
                        perType[block.Type] = ++n;
                        name = block.Type + n;
                    }
                    block.Name = name;
                    block.Configure(target);
                    blocks.Add(block);
                }
            }

            // The seed override wins over the model's seed, and the default is 1. A model seed of
            // -5 becomes 5, and 3.7 becomes 3.
            ulong seed = 1;
            if (seedOverride != null)
                seed = seedOverride.Value;
            else if (root["seed"] != null)
                seed = (ulong)Math.Abs((long)Block.Num(root["seed"], "seed"));
            // With no max_step_ms the default is 60000, and any value below 1 is raised to 1.
            double maxStepMs = root["max_step_ms"] != null
                ? Block.Num(root["max_step_ms"], "max_step_ms") : 60000;

            // A missing name becomes "model"; the description may stay null.
            return new PlantModel(
                (string)root["name"] ?? "model",
                (string)root["description"],
                blocks, seed, Math.Max(1, maxStepMs));
        }

        /// <summary>
        /// A missing value or JSON null gives "". Strings give their raw text without quotes;
        /// anything else gives compact JSON, e.g. 24 gives "24" and [1,2] gives "[1,2]".
        /// </summary>
        private static string Text(JToken v) => v == null || v.Type == JTokenType.Null ? "" :
            v.Type == JTokenType.String ? (string)v : v.ToString(Formatting.None);

        /// <summary>
        /// Works recursively. Objects and arrays are changed in place and returned; a string
        /// containing references is replaced by a new value.
        /// </summary>
        private static JToken Substitute(JToken t, Dictionary<string, JToken> vars, string where)
        {
            switch (t)
            {
                case JObject o:
                    foreach (var p in o.Properties().ToList())
                        p.Value = Substitute(p.Value, vars, where);
                    return o;
                case JArray a:
                    for (int i = 0; i < a.Count; i++)
                        a[i] = Substitute(a[i], vars, where);
                    return a;
                case JValue v when v.Type == JTokenType.String:
                    var s = (string)v;
                    if (!s.Contains("{{")) return v;
                    var whole = VarRx.Match(s);
                    JToken byRef;
                    // A string that is exactly one reference to an array or object var gets a deep
                    // copy of that structure. Because it is a copy, changes made during one
                    // instance cannot alter the shared var.
                    if (whole.Success && whole.Value == s && vars.TryGetValue(whole.Groups[1].Value, out byRef)
                        && (byRef is JArray || byRef is JObject))
                        return byRef.DeepClone();
                    // Each reference becomes the var's text. An unknown name fails and lists the
                    // names in scope.
                    var text = VarRx.Replace(s, m =>
                    {
                        var name = m.Groups[1].Value;
                        JToken val;
                        if (!vars.TryGetValue(name, out val))
                            throw new PlantModelException(where + ": unknown variable {{" + name +
                                "}}. vars: " + string.Join(", ", vars.Keys) + ".");
                        return Text(val);
                    });
                    // A field that was only a reference keeps its number/bool type: "{{h}}" -> 24
                    if (whole.Success && whole.Value == s)
                    {
                        // The value comes back as a double even when it was an integer var. A
                        // string var that holds "5" also turns into a number. Text around a
                        // reference, as in "T{{n}}", keeps the result a string.
                        double d;
                        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                            return new JValue(d);
                        // Only exact lowercase "true" or "false" becomes a bool.
                        if (text == "true" || text == "false")
                            return new JValue(text == "true");
                    }
                    return new JValue(text);
                default:
                    return t;
            }
        }
    }
}
