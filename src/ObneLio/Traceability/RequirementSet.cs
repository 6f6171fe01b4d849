/*
 * Keeps a register of requirements as a JSON document. Load reads a file, Parse checks its format
 * tag and id uniqueness and builds each entry with Requirement.FromJson, and Save writes ToJson
 * back while recording the full path and a SHA-256 of the written text. Merge folds a fresh
 * extraction into Items: it pairs new entries with earlier extracted ones by fingerprint, then by
 * word similarity. Paired entries are updated in place, unpaired old ones are marked removed, and
 * unpaired new ones get ids from NextId. The returned Diff reports the outcome, and Summary
 * supplies the counts stored with the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Legacy;
using ObneLio.TestSuites;

namespace ObneLio.Traceability
{
    /// <summary>
    /// One requirement: requirement id, specification reference (section, page,
    /// line), text, classification (category, priority), the parameters it names,
    /// the tests linked to it, notes, and the bookkeeping of merges (origin,
    /// status, edited fields, previous text and timestamps).
    /// </summary>
    internal sealed class Requirement
    {
        /// <summary>
        /// Unique within a set without regard to case: Parse rejects duplicates and Find looks up
        /// with the same comparison.
        /// </summary>
        public string Id;
        public string Text;
        /// <summary>The text exactly as the specification reads it, kept when
        /// the edited Text diverges; null while the two are the same.</summary>
        public string SpecText;
        public string Section;          // "2.1.3"
        public string SectionTitle;
        public string Heading;
        public string Context;
        public int? Page;
        public int? Line;
        public string Category;
        public string Priority;
        public string Kind;             // shall|must|should|may|look-for
        /// <summary>what the requirement constrains: the numbers, ranges,
        /// tags and raw addresses the text names.</summary>
        public List<string> Parameters = new List<string>();
        /// <summary>
        /// Derived from SpecText ?? Text by the extractor; Merge pairs entries whose fingerprints
        /// are equal before it tries any looser match, and FromJson recomputes it when the file
        /// lacks one.
        /// </summary>
        public string Fingerprint;
        /// <summary>
        /// Merge only pairs, updates and removes "extracted" entries; "manual" ones are never
        /// touched by it and are sorted last.
        /// </summary>
        public string Origin = "extracted";     // extracted | manual
        /// <summary>
        /// Merge sets "removed" on an unpaired active entry and brings it back to "active" when it
        /// is paired again; "rejected" is left as it is.
        /// </summary>
        public string Status = "active";        // active | removed | rejected
        /// <summary>fields the operator edited: the next extraction keeps the
        /// edit instead of reverting it</summary>
        public List<string> UserFields = new List<string>();
        public string Notes;
        /// <summary>
        /// The specification wording before the most recent merge changed it; that merge clears it
        /// when the wording did not change or the entry was not paired.
        /// </summary>
        public string PreviousText;
        /// <summary>
        /// Timestamps are kept as the strings the caller passed to Merge; Load disables date
        /// parsing so they round-trip unchanged.
        /// </summary>
        public string AddedUtc, ChangedUtc, RemovedUtc;

        /// <summary>A requirement only counts while it may be implemented:
        /// removed from the specification or judged wrong by a person is kept so
        /// links made from earlier tests do not dangle, and so "scoped out" can
        /// be told apart from "never looked at".</summary>
        public bool Active { get { return Status == "active"; } }

        public JObject ToJson()
        {
            // Empty lists are written as null here so that the loop below drops them along with
            // every other null value. spec_text is written only when it differs from Text. Section
            // falls back to "" rather than null, so the key always stays in the output.
            var o = new JObject
            {
                ["id"] = Id,
                ["text"] = Text,
                ["spec_text"] = SpecText != null && SpecText != Text ? SpecText : null,
                ["section"] = Section ?? "",
                ["section_title"] = SectionTitle,
                ["heading"] = Heading,
                ["context"] = Context,
                ["page"] = Page,
                ["line"] = Line,
                ["category"] = Category,
                ["priority"] = Priority,
                ["kind"] = Kind,
                ["parameters"] = Parameters.Count > 0 ? new JArray(Parameters) : null,
                ["tests"] = Tests.Count > 0 ? new JArray(Tests) : null,
                ["notes"] = Notes,
                ["origin"] = Origin,
                ["status"] = Status,
                ["user_fields"] = UserFields.Count > 0 ? new JArray(UserFields) : null,
                ["fingerprint"] = Fingerprint,
                ["previous_text"] = PreviousText,
                ["added_utc"] = AddedUtc,
                ["changed_utc"] = ChangedUtc,
                ["removed_utc"] = RemovedUtc,
            };
            // Iterates over a copied list because removing a property while enumerating the live
            // collection would break the enumeration.
            foreach (var p in o.Properties().ToList())
                if (RequirementSet.IsNull(p.Value)) p.Remove();
            return o;
        }

        public static Requirement FromJson(JObject o)
        {
            // Reads a string array, drops blank entries, and yields an empty list when the key is
            // missing or not an array.
            List<string> L(string k)
            {
                return (o[k] as JArray)?.Select(x => (string)x).Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
            }
            // Missing values get the same defaults a new entry has, so files written with nulls
            // stripped by ToJson read back unchanged.
            var r = new Requirement
            {
                Id = (string)o["id"],
                Text = (string)o["text"] ?? "",
                SpecText = (string)o["spec_text"],
                Section = (string)o["section"] ?? "",
                SectionTitle = (string)o["section_title"],
                Heading = (string)o["heading"],
                Context = (string)o["context"],
                Page = (int?)o["page"],
                Line = (int?)o["line"],
                Category = (string)o["category"] ?? "function",
                Priority = (string)o["priority"] ?? "medium",
                Kind = (string)o["kind"],
                Parameters = L("parameters"),
                Tests = L("tests"),
                Notes = (string)o["notes"],
                Origin = (string)o["origin"] ?? "extracted",
                Status = (string)o["status"] ?? "active",
                UserFields = L("user_fields"),
                Fingerprint = (string)o["fingerprint"],
                PreviousText = (string)o["previous_text"],
                AddedUtc = (string)o["added_utc"],
                ChangedUtc = (string)o["changed_utc"],
                RemovedUtc = (string)o["removed_utc"],
            };
            if (string.IsNullOrEmpty(r.Fingerprint)) r.Fingerprint = RequirementExtractor.Fingerprint(r.SpecText ?? r.Text);
            return r;
        }
        /// <summary>
        /// Ids of the tests linked to this requirement; FromJson drops blank entries and ToJson
        /// omits the key when the list is empty.
        /// </summary>
        public List<string> Tests = new List<string>();
    }

    /// <summary>
    /// A register of implementable requirements extracted from a design
    /// specification, kept as JSON inside the project so it travels and merges
    /// with the rest of the repository.
    /// <para>
    /// Merging a later revision of the specification into the register matches
    /// by identity, keeps stable ids, records what changed and when, and does not
    /// end requirements silently — what vanished is marked removed and reported.
    /// </para>
    /// </summary>
    internal sealed class RequirementSet
    {
        public RequirementSet()
        {
        }

        /// <summary>
        /// Written as "format" by ToJson and checked by Parse; a file without a format key is still
        /// accepted.
        /// </summary>
        public const string FormatName = "obnelio-req/1";
        /// <summary>
        /// Full path of the file last loaded or saved; Save falls back to it when no path is given.
        /// </summary>
        public string Path;
        /// <summary>
        /// First part of every id made by NextId, e.g. "REQ-2.1.3-R01".
        /// </summary>
        public string Prefix = "REQ";
        public string Title;
        public List<Requirement> Items = new List<Requirement>();
        /// <summary>where the requirements came from: the file and how it was read</summary>
        public JObject Source;
        /// <summary>the parameters of the extraction</summary>
        public JObject Options;
        /// <summary>
        /// Stored as read and written back only when non-empty; this class only carries it and does
        /// not add entries.
        /// </summary>
        public JArray History = new JArray();   // record of merges
        /// <summary>The reading plan of the specification, kept as read.</summary>
        public JObject Outline;
        /// <summary>
        /// Hash of the file text as last loaded or saved, so a caller can compare it with a fresh
        /// read to see whether the file changed.
        /// </summary>
        public string Sha256;

        /// <summary>
        /// Summary reports only these buckets; an entry with any other category or priority counts
        /// toward "active" but not toward any bucket.
        /// </summary>
        public static readonly string[] Categories = { "function", "alarm", "setpoint", "safety" };
        public static readonly string[] Priorities = { "high", "medium", "low" };

        /// <summary>Requirements that may be implemented — see Requirement.Active.</summary>
        public IEnumerable<Requirement> Active { get { return Items.Where(r => r.Active); } }
        /// <summary>
        /// Returns the first entry whose id matches without regard to case, or null when there is
        /// none.
        /// </summary>
        public Requirement Find(string id)
        {
            return Items.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Counts a missing token, a JSON null and a JValue holding null as absent; both ToJson
        /// methods use it to strip such keys.
        /// </summary>
        internal static bool IsNull(JToken t)
        {
            return t == null || t.Type == JTokenType.Null || (t is JValue v && v.Value == null);
        }

        public static RequirementSet Load(string path)
        {
            var raw = File.ReadAllText(path, Encoding.UTF8);
            // DateParseHandling.None keeps ISO-like timestamp strings as strings, so they are not
            // turned into DateTime values and reformatted.
            var o = JsonConvert.DeserializeObject<JObject>(raw, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            var set = Parse(o);
            set.Path = System.IO.Path.GetFullPath(path);
            // A leading BOM character is trimmed before hashing, so the hash matches the BOM-less
            // bytes that Save writes for the same text.
            set.Sha256 = Suite.ContentSha256(Encoding.UTF8.GetBytes(raw.TrimStart('\uFEFF')));
            return set;
        }

        public static RequirementSet Parse(JObject o)
        {
            var fmt = (string)o["format"];
            // Only a format value that is present but does not match is an error.
            if (fmt != null && !LegacyNames.FormatMatches(fmt, FormatName))
                throw new InvalidDataException("not a requirements file (format '" + fmt + "', expected " + FormatName + ")");
            var set = new RequirementSet
            {
                Prefix = (string)o["prefix"] ?? "REQ",
                Title = (string)o["title"],
                Source = o["source"] as JObject,
                Options = o["options"] as JObject,
                History = (o["history"] as JArray) ?? new JArray(),
                Outline = o["outline"] as JObject,
            };
            var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries in "requirements" that are not JSON objects are skipped silently; a missing
            // array gives an empty set.
            foreach (var item in ((o["requirements"] as JArray) ?? new JArray()).OfType<JObject>())
            {
                var r = Requirement.FromJson(item);
                if (string.IsNullOrWhiteSpace(r.Id))
                    throw new InvalidDataException("a requirement without id: " + item.ToString(Formatting.None));
                // HashSet.Add returns false for an id already seen, e.g. "req-1" after "REQ-1",
                // because the set ignores case.
                if (!ids.Add(r.Id)) throw new InvalidDataException("duplicate requirement id '" + r.Id + "'");
                set.Items.Add(r);
            }
            return set;
        }

        public JObject ToJson()
        {
            var o = new JObject
            {
                ["format"] = FormatName,
                ["prefix"] = Prefix,
                ["title"] = Title,
                ["source"] = Source,
                ["options"] = Options,
                ["summary"] = Summary(),
                ["requirements"] = new JArray(Items.Select(r => r.ToJson())),
                ["outline"] = Outline,
                ["history"] = History.Count > 0 ? History : null,
            };
            foreach (var p in o.Properties().ToList())
                if (IsNull(p.Value)) p.Remove();
            return o;
        }

        /// <summary>counts of what may be implemented — the denominator of a gap analysis</summary>
        public JObject Summary()
        {
            // "manual" and the bucket counts cover active entries only, while "removed" and
            // "rejected" count across all Items.
            var act = Active.ToList();
            return new JObject
            {
                ["active"] = act.Count,
                ["removed"] = Items.Count(r => r.Status == "removed"),
                ["rejected"] = Items.Count(r => r.Status == "rejected"),
                ["manual"] = act.Count(r => r.Origin == "manual"),
                ["by_category"] = new JObject(Categories.Select(c => new JProperty(c, act.Count(r => r.Category == c)))),
                ["by_priority"] = new JObject(Priorities.Select(c => new JProperty(c, act.Count(r => r.Priority == c)))),
            };
        }

        public void Save(string path = null)
        {
            path = path ?? Path;
            // Creates the target folder first so a save into a new directory succeeds.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            // The output always has "\n" line endings and a trailing newline, so the file text
            // does not depend on the platform's newline.
            var text = ToJson().ToString(Formatting.Indented).Replace("\r\n", "\n") + "\n";
            // UTF8Encoding(false) writes no BOM, so the bytes on disk match the bytes hashed
            // below.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            Path = System.IO.Path.GetFullPath(path);
            Sha256 = Suite.ContentSha256(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>next id for a section: prefix, section, letter, running
        /// number of at least two digits</summary>
        public string NextId(string section, string kindLetter = "R")
        {
            // An empty or null section becomes "0", giving ids such as "REQ-0-R01".
            var sec = string.IsNullOrEmpty(section) ? "0" : section;
            var stem = Prefix + "-" + sec + "-" + kindLetter;
            var max = 0;
            foreach (var r in Items)
            {
                // Only ids that begin with this exact stem are counted, so "REQ-2.1-R" does not
                // pick up "REQ-2.1.3-R05".
                if (!r.Id.StartsWith(stem, StringComparison.OrdinalIgnoreCase)) continue;
                int n;
                // NumberStyles.None accepts digits only, so a suffix such as "07a" or "-3" is
                // ignored rather than counted.
                if (int.TryParse(r.Id.Substring(stem.Length), NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    max = Math.Max(max, n);
            }
            // Example: with REQ-2.1.3-R01 and REQ-2.1.3-R07 present, max is 7 and the result is
            // REQ-2.1.3-R08. Numbers keep growing past 99 ("100"), and ids of removed entries
            // still count, so a number is never handed out twice.
            return stem + (max + 1).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Cuts s to n characters in total, the last being an ellipsis, e.g. Short("abcdef", 4)
        /// gives "abc…"; shorter strings and null pass through unchanged.
        /// </summary>
        internal static string Short(string s, int n)
        {
            return s != null && s.Length > n ? s.Substring(0, n - 1) + "…" : s;
        }

        //  ---- merging a later revision ----

        internal sealed class Diff
        {
            /// <summary>
            /// Paired entries that are active, were not restored, and had no text or section
            /// change.
            /// </summary>
            public int Unchanged;
            public List<Requirement> Added = new List<Requirement>();
            /// <summary>
            /// Each entry comes with a comma-joined description of what changed, e.g. "text,
            /// section 2.1 -&gt; 2.2".
            /// </summary>
            public List<KeyValuePair<Requirement, string>> Changed = new List<KeyValuePair<Requirement, string>>();
            public List<Requirement> Removed = new List<Requirement>();
            public List<Requirement> Restored = new List<Requirement>();
            /// <summary>
            /// The counts always cover every entry, but each item list is capped at max, so a large
            /// merge still produces a bounded report.
            /// </summary>
            public JObject ToJson(int max = 200)
            {
                return new JObject
                {
                    ["added"] = Added.Count, ["changed"] = Changed.Count, ["removed"] = Removed.Count, ["restored"] = Restored.Count,
                    ["unchanged"] = Unchanged,
                    ["added_items"] = new JArray(Added.Take(max).Select(r => Brief(r))),
                    ["changed_items"] = new JArray(Changed.Take(max).Select(kv => { var o = Brief(kv.Key); o["change"] = kv.Value; if (kv.Key.PreviousText != null) o["previous_text"] = Short(kv.Key.PreviousText, 240); return o; })),
                    ["removed_items"] = new JArray(Removed.Take(max).Select(r => Brief(r))),
                    ["restored_items"] = new JArray(Restored.Take(max).Select(r => Brief(r))),
                };
            }
            static JObject Brief(Requirement r) { 
                return new JObject { ["id"] = r.Id, ["section"] = r.Section, ["page"] = r.Page, ["text"] = Short(r.Text, 240) }; 
            }
        }

        /// <summary>Merge the result of a fresh extraction into this register.</summary>
        public Diff Merge(List<Requirement> fresh, string nowUtc)
        {
            // Nothing in Merge throws away an entry: paired ones are updated in place, and the
            // fresh object is only kept when it stays unpaired.
            var diff = new Diff();
            // Manual entries are left out of every pairing step, so they cannot be updated,
            // restored or marked removed by a merge.
            var extracted = Items.Where(r => r.Origin == "extracted").ToList();
            var matched = new Dictionary<Requirement, Requirement>();
            var usedOld = new HashSet<Requirement>();

            // identical wording first, preferring the same section
            foreach (var f in fresh)
            {
                // Removed and rejected entries stay candidates, so a requirement that reappears
                // keeps its old id. Each old entry pairs at most once, and earlier fresh entries
                // take the first pick.
                var old = extracted.Where(o => !usedOld.Contains(o) && o.Fingerprint == f.Fingerprint)
                                   .OrderBy(o => o.Section == f.Section ? 0 : 1)
                                   .FirstOrDefault();
                if (old != null)
                {
                    matched[f] = old;
                    usedOld.Add(old);
                }
            }

            // then similar wording within the same section, best pairs first
            var pairs = new List<Tuple<double, Requirement, Requirement>>();
            foreach (var f in fresh.Where(x => !matched.ContainsKey(x)))
            {
                // Compared against the old SpecText when one exists, so a user's edit of the text
                // does not prevent the match.
                foreach (var o in extracted.Where(x => !usedOld.Contains(x) && x.Section == f.Section))
                {
                    // Example: "Pump shall stop" against "Pump must stop" gives words {pump,
                    // shall, stop} and {pump, must, stop}. Two words are shared, so the score is
                    // 2*2/6 ≈ 0.67, which passes the 0.6 threshold.
                    var s = Similarity(f.Text, o.SpecText ?? o.Text);
                    if (s >= 0.6) pairs.Add(Tuple.Create(s, f, o));
                }
            }
            // Pairs are taken greedily from the highest score down, so a strong match is not lost
            // to a weaker one found earlier. OrderByDescending is stable, so equal scores keep
            // their input order.
            foreach (var p in pairs.OrderByDescending(p => p.Item1))
            {
                if (matched.ContainsKey(p.Item2) || usedOld.Contains(p.Item3)) continue;
                matched[p.Item2] = p.Item3;
                usedOld.Add(p.Item3);
            }

            var added = new List<Requirement>();
            foreach (var f in fresh)
            {
                Requirement old;
                if (!matched.TryGetValue(f, out old))
                {
                    added.Add(f);
                    continue;
                }
                var changes = new List<string>();
                if (old.Fingerprint != f.Fingerprint)
                {
                    // PreviousText is taken from the specification wording, not from any user
                    // edit.
                    old.PreviousText = old.SpecText ?? old.Text;
                    // When the operator edited the text, only SpecText follows the specification
                    // and the visible Text is kept.
                    if (old.UserFields.Contains("text"))
                    {
                        old.SpecText = f.Text;
                        changes.Add("text (specification; the edited text is kept)");
                    }
                    else
                    {
                        old.Text = f.Text;
                        changes.Add("text");
                    }
                    old.Fingerprint = f.Fingerprint;
                }
                else old.PreviousText = null;
                if ((old.Section ?? "") != (f.Section ?? ""))
                {
                    changes.Add("section " + old.Section + " -> " + f.Section);
                    old.Section = f.Section;
                }
                // Location and parameters always follow the new extraction and are not reported as
                // changes; only the text and the section are.
                old.SectionTitle = f.SectionTitle;
                old.Heading = f.Heading;
                old.Context = f.Context;
                old.Page = f.Page;
                old.Line = f.Line;
                old.Kind = f.Kind;
                old.Parameters = f.Parameters;
                // Category and priority follow the extraction unless the operator edited them.
                if (!old.UserFields.Contains("category")) old.Category = f.Category;
                if (!old.UserFields.Contains("priority")) old.Priority = f.Priority;
                if (old.Status == "removed")
                {
                    old.Status = "active";
                    old.RemovedUtc = null;
                    diff.Restored.Add(old);
                }
                // A rejected entry still gets its change timestamp but is left out of the Changed
                // report.
                if (changes.Count > 0 && old.Status == "rejected")
                    old.ChangedUtc = nowUtc;
                else if (changes.Count > 0)
                {
                    old.ChangedUtc = nowUtc;
                    diff.Changed.Add(new KeyValuePair<Requirement, string>(old, string.Join(", ", changes)));
                }
                else if (old.Status == "active" && !diff.Restored.Contains(old))
                    diff.Unchanged++;
            }

            // what vanished from the specification is marked, never deleted
            foreach (var o in extracted.Where(x => !usedOld.Contains(x)))
            {
                // Only active entries move to "removed"; those already removed or rejected keep
                // their status and their earlier timestamp.
                if (o.Status == "active")
                {
                    o.Status = "removed";
                    o.RemovedUtc = nowUtc;
                    diff.Removed.Add(o);
                }
                o.PreviousText = null;
            }

            // Ids are handed out after pairing, and NextId sees entries added earlier in this
            // loop. Two new entries in the same section therefore get consecutive numbers, and any
            // id the fresh entry already carried is replaced.
            foreach (var f in added)
            {
                f.Id = NextId(f.Section, "R");
                f.AddedUtc = nowUtc;
                Items.Add(f);
                diff.Added.Add(f);
            }

            // keep the specification's order, then what it no longer holds, then manual entries
            var order = new Dictionary<Requirement, int>();
            var i = 0;
            foreach (var f in fresh)
            {
                Requirement old;
                // Each position goes to the stored entry, either the old partner or the newly
                // added fresh object, so both sort by the new specification order.
                order[matched.TryGetValue(f, out old) ? old : f] = i++;
            }
            // Entries in the new specification come first, in its order. Next come extracted
            // entries it no longer holds, sorted by section and then id. Manual entries come last.
            Items = Items.OrderBy(r => r.Origin == "manual" ? 2 : !order.ContainsKey(r) ? 1 : 0)
                         .ThenBy(r => { int n; return order.TryGetValue(r, out n) ? n : int.MaxValue; })
                         .ThenBy(r => SectionKey(r.Section))
                         .ThenBy(r => r.Id, StringComparer.OrdinalIgnoreCase)
                         .ToList();
            return diff;
        }

        internal static string SectionKey(string section)
        {
            // Numeric parts are padded to four digits so sections sort by number, e.g. "2.10"
            // becomes "0002.0010" and follows "2.9" ("0002.0009"); parts that are not numbers are
            // kept as they are.
            return string.Join(".", (section ?? "").Split('.').Select(p => { int n; return int.TryParse(p, out n) ? n.ToString("0000", CultureInfo.InvariantCulture) : p; }));
        }

        /// <summary>Dice coefficient over alphanumeric word sets.</summary>
        internal static double Similarity(string a, string b)
        {
            var wa = Words(a);
            var wb = Words(b);
            // Text without any qualifying word scores 0, so it can only be paired through an exact
            // fingerprint match.
            if (wa.Count == 0 || wb.Count == 0) return 0;
            return 2.0 * wa.Intersect(wb).Count() / (wa.Count + wb.Count);
        }

        internal static HashSet<string> Words(string s)
        {
            // Words are lowercased runs of at least three letters or decimal digits. Shorter
            // tokens such as "a", "of" or the digits of "1.5" are dropped, and repeated words
            // count once.
            return new HashSet<string>(System.Text.RegularExpressions.Regex.Matches((s ?? "").ToLowerInvariant(), @"[\p{L}\p{Nd}]{3,}").Cast<System.Text.RegularExpressions.Match>().Select(m => m.Value));
        }
    }
}
