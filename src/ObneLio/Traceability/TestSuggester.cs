using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ObneLio.TestSuites;

namespace ObneLio.Traceability
{
    /// <summary>
    /// From a requirement's words to the tags that plausibly realise it, and to a draft test case.
    ///
    /// A concept glossary maps natural-language stems (Russian, Ukrainian, English, German) and tag-name
    /// tokens to the same concept, so a requirement about a humidity alarm resolves to tags whose names
    /// carry those concepts. A word of the requirement that is itself a token of a tag name adds to the score.
    /// </summary>
    internal static class TestSuggester
    {
        internal sealed class Concept
        {
            public string Name;
            public Regex Text;
            public string[] Tokens;
        }

        private static Concept C(string name, string stems, params string[] tokens)
        {
            return new Concept
            {
                Name = name,
                Text = new Regex(@"(?<![\p{L}])(" + stems + @")", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled),
                Tokens = tokens
            };
        }

        /// <summary>Concepts with their text stems and tag-name tokens. Russian, Ukrainian and German words
        /// change their endings, so the stems are prefixes that must start a word.</summary>
        internal static readonly List<Concept> Glossary = new List<Concept>
        {
            C("temperature", "температур|temperatur|temp", "t", "temp", "temperature", "tmp"),
            C("outside", "наружн|внешн|снаружи|улиц|зовнішн|ззовні|außen|aussen|outside|outdoor|ambient", "out", "outside", "outdoor", "ext", "amb", "oa"),
            C("product", "продукт|продукц|product|produkt|ware", "product", "prod"),
            C("channel", "канал|channel|duct|kanal|luftkanal", "channel", "chan", "duct"),
            C("valve", "клапан|заслонк|valve|damper|klappe|ventil(?!at)", "valve", "damper", "dmp", "vlv", "flap"),
            C("fan", "вентилятор|вентиляц|fan|ventilat|lüfter|luefter|gebläse", "fan", "vent", "ventilation", "blower"),
            C("cooling", "охлажд|охолод|холод|cool|kühl|kuehl|chill", "cool", "cooling", "chill"),
            C("compressor", "компрессор|компресор|холодильн|compressor|refrigerat|verdichter|kälte", "compressor", "comp", "refr"),
            C("heating", "обогрев|нагрев|подогрев|обігрів|нагрів|heat|heiz|wärm", "heat", "heating", "heater"),
            C("humidity", "влажн|вологіст|вологост|humid|feucht|rh\\b", "rh", "hum", "humidity", "ah"),
            C("humidifier", "увлажнит|зволожувач|humidifier|befeucht", "humidifier", "humid"),
            C("co2", "co2|со2|углекисл|carbon", "co2"),
            C("defrost", "разморозк|оттайк|розморож|defrost|abtau", "defrost", "dfr"),
            C("drying", "сушк|сушін|сушил|dry|trockn", "dry", "drying"),
            C("curing", "лечени|лікуван|curing|cure|wundheil", "cure", "curing"),
            C("alarm", "сигнализ|сигналізац|авари|аварі|тревог|alarm|störung|warn", "alarm", "alm", "a", "warn", "warning"),
            C("fault", "неисправн|несправн|отказ|сбо[йя]|fault|failure|defekt|fehler|error", "fault", "f", "err", "error", "fail"),
            C("setpoint", "уставк|установк|setpoint|set point|sollwert", "sp", "setpoint", "set"),
            C("minimum", "минимал|мин\\.|мінімал|minim|min\\b", "min"),
            C("maximum", "максимал|макс\\.|максим|maxim|max\\b", "max"),
            C("hysteresis", "гистерезис|гістерезис|hyster", "hyst", "hysteresis"),
            C("time", "время|времен|таймер|задержк|час[ауо]в|затримк|time|timer|delay|zeit|verzöger", "time", "timer", "delay", "wait", "tm"),
            C("phase", "фаз|phase", "phase"),
            C("stop", "стоп|останов|зупин|stop|halt", "stop"),
            C("start", "пуск|запуск|start|run\\b|betrieb", "start", "run"),
            C("sensor", "датчик|sensor|fühler|fuehler", "sensor", "sens"),
            C("thermostat", "термостат|thermostat", "thermostat", "thermo", "ts"),
            C("circulation", "циркуляц|рециркуляц|circulat|recirc|umluft|mix", "circ", "circulation", "recirc", "mix"),
            C("door", "двер|door|tür|tuer", "door"),
            C("light", "свет|світл|light|licht|lamp", "light", "lamp"),
            C("pressure", "давлен|тиск|pressure|druck", "pressure", "press"),
            C("manual", "ручн|manual|hand", "manual", "man", "hand"),
            C("automatic", "автомат|automat|auto", "auto"),
            C("position", "положени|позици|position|stellung", "pos", "position"),
            C("open", "открыв|открыт|відкри|open|öffn|auf\\b", "open"),
            C("close", "закрыв|закрыт|закри|close|schließ|zu\\b", "close", "closed"),
            C("daily", "ежедневн|дневн|щоденн|daily|per day|täglich", "daily", "day"),
            C("final", "окончательн|конечн|кінцев|final|end", "final", "end"),
            C("difference", "разниц|різниц|differen|delta", "dt", "diff", "delta"),
            C("runtime", "счетчик|моточас|наработ|runtime|operating hours|betriebsstunden", "hours", "runtime", "counter"),
            C("external", "внешн\\w* (?:стоп|останов|сигнал|контакт)|external|extern", "ext", "external"),
            C("feedback", "обратн\\w* связ|подтвержд|feedback|rückmeld", "fb", "feedback", "ack"),
        };

        /// <summary>Lower-case word tokens of a tag name: array indices are dropped, camelCase and
        /// acronym boundaries are split, and pure numbers are left out.</summary>
        internal static List<string> Tokens(string tagName)
        {
            // Example: "OATSensor_1[2]" loses its index, becomes "OAT Sensor_ 1 " and yields
            // ["oat", "sensor"]. The "1" is dropped as a pure number. Tokens are lower-case, so
            // glossary tokens must be lower-case too.
            string s = Regex.Replace(tagName ?? "", @"\[[^\]]*\]", " "); // [Index]
            s = Regex.Replace(s, @"([a-z])([A-Z])", "$1 $2");
            // This has to run after the lower-to-upper split. The acronym rule only separates an
            // upper-case run from a following capitalised word.
            s = Regex.Replace(s, @"([A-Z]+)([A-Z][a-z])", "$1 $2"); // OATSensor → OAT Sensor
            s = Regex.Replace(s, @"(\d+)", " $1 ");
            return Regex.Split(s.ToLowerInvariant(), @"[^a-z0-9]+")
                        .Where(x => x.Length > 0 && !Regex.IsMatch(x, @"^\d+$")).ToList();
        }

        internal sealed class Candidate
        {
            public TagInfo Tag;
            public double Score;
            public List<string> Matched = new List<string>();
            public string Role;
            /// <summary>How many candidates with the same name pattern this one stands for.</summary>
            public int Variants = 1;
        }

        /// <summary>Concepts found in a text: the glossary plus the caller's extra terms, each mapped
        /// to its own tag tokens.</summary>
        internal static List<Concept> ConceptsIn(string text, Dictionary<string, string[]> extra)
        {
            var found = new List<Concept>(Glossary.Where(c => c.Text.IsMatch(text ?? "")));
            // Extra terms are matched literally (escaped) at a word start. Their tokens are
            // lower-cased so they compare equal to what Tokens returns.
            if (extra != null)
                foreach (var kv in extra)
                    if (Regex.IsMatch(text ?? "", @"(?<![\p{L}])" + Regex.Escape(kv.Key), RegexOptions.IgnoreCase))
                        found.Add(new Concept { Name = kv.Key, Text = new Regex(Regex.Escape(kv.Key), RegexOptions.IgnoreCase), Tokens = kv.Value.Select(v => v.ToLowerInvariant()).ToArray() });
            return found;
        }

        internal static List<Candidate> Rank(Requirement r, List<TagInfo> tags, HashSet<string> written, int max, Dictionary<string, string[]> synonyms)
        {
            // Heading and section title widen the concept set. Only concepts that also occur in
            // the text itself get full strength, further down.
            List<Concept> req = ConceptsIn(r.Text + " " + r.Heading + " " + r.SectionTitle, synonyms);
            List<string> reqName = ConceptsIn(r.Text, synonyms).Select(c => c.Name).ToList();
            // Only Latin words of three or more characters count here. Cyrillic or umlauted words
            // never add the literal-token bonus.
            var words = new HashSet<string>(Regex.Matches(r.Text.ToLowerInvariant(), @"\b[a-z][a-z0-9]{2,}\b").Cast<Match>().Select(m => m.Value));

            var cands = new List<Candidate>();
            foreach (var tag in tags)
            {
                List<string> toks = Tokens(tag.Name);
                var c = new Candidate { Tag = tag };

                foreach (var concept in req)
                {
                    bool explicitIn = reqName.Contains(concept.Name);
                    double strength = explicitIn ? 1.0 : 0.4; // a concept only from the heading or section weighs less
                    string hit = concept.Tokens.FirstOrDefault(k => toks.Contains(k) ||
                                 (k.Length >= 4 && toks.Any(x => x.StartsWith(k, StringComparison.Ordinal))));
                    if (hit != null)
                    {
                        // Example: an explicit concept hit by "sp" adds 1.0. A heading-only
                        // concept hit by "a" adds 0.4 × 0.5 = 0.2.
                        c.Score += strength * (hit.Length == 1 ? 0.5 : 1.0); // a one-letter token is weak evidence
                        c.Matched.Add(concept.Name);
                        // A concept already found in the name is not counted again from the
                        // comment.
                        continue;
                    }
                    // A concept the tag names not in its own words but in the engineer's designation.
                    if (!string.IsNullOrEmpty(tag.Comment) && concept.Text.IsMatch(tag.Comment))
                    {
                        // A comment hit is worth less than a name hit: 0.8 for an explicit
                        // concept, 0.32 for a heading-only one.
                        c.Score += strength * 0.8;
                        c.Matched.Add(concept.Name + " (comment)");
                    }
                }

                // A word of the requirement that is literally a token of the tag name.
                foreach (string word in words)
                    if (toks.Contains(word) && !c.Matched.Any(m => m.StartsWith(word)))
                    {
                        c.Score += 0.5;
                        c.Matched.Add(word);
                    }

                // The designation itself may carry a tag's parameter: "Freezing point, setpoint [st_Frz_Tim]".
                // That is the inverse of the above — the requirement names a setpoint by its HMI word, not its
                // name — and it is what makes the parameter test suggestible at all.
                foreach (string p in r.Parameters)
                    if (!string.IsNullOrEmpty(tag.Comment) && tag.Comment.Contains(p))
                    {
                        // A parameter named in the comment outweighs any single concept. On its
                        // own it puts the tag over the threshold.
                        c.Score += 2.0;
                        c.Matched.Add("[" + p + "] (comment)");
                    }

                // A tag needs at least 1.0 to be kept. One explicit concept suffices, or two
                // literal words at 0.5 each. A heading-only concept alone (0.4) does not.
                if (c.Score >= 1.0) cands.Add(c);
            }

            // One candidate per name pattern: tags whose names differ only in their numbers are merged,
            // and the first one by name answers for all of them.
            var merged = cands.GroupBy(x => Regex.Replace(x.Tag.Name, @"\d+", "#"), StringComparer.OrdinalIgnoreCase)
                              .Select(g => { var c = g.OrderBy(x => x.Tag.Name, StringComparer.Ordinal).First(); c.Variants = g.Count(); return c; })
                              .ToList();

            // Role: what the step should do with the tag.
            foreach (var c in merged) c.Role = RoleOf(c.Tag, written);

            // Ties are broken by ordinal name, so the same input always gives the same order and
            // the same cut at max.
            return merged.OrderByDescending(x => x.Score).ThenBy(x => x.Tag.Name, StringComparer.Ordinal).Take(max).ToList();
        }

        /// <summary>
        /// The order of the tests decides the role. An output-looking or output-area name is
        /// "check" even if it is in written. A setpoint-looking name is "parameter" before it can
        /// become "stimulus".
        /// </summary>
        internal static string RoleOf(TagInfo t, HashSet<string> written)
        {
            string n = t.Name ?? "";
            // An output-area or output-looking tag is only ever checked, never set.
            if (t.Area == "Output" || Regex.IsMatch(n, @"(^|[._])(DO|AO|Q)_|\.Outputs\.|\.State\.|\.Alarms\.|(^|[._])A_", RegexOptions.IgnoreCase))
                return "check";
            if (Regex.IsMatch(n, @"\.Setpoints\.|\.Settings\.|\.Params?\.|(^|[._])SP_", RegexOptions.IgnoreCase))
                return "parameter";
            // Being in written only makes a tag a stimulus when neither earlier rule matched.
            if (t.Area == "Input" || (written != null && written.Contains(n)) || Regex.IsMatch(n, @"(^|[._])(DI|AI|I)_|\.Inputs\.|\.Cmd_", RegexOptions.IgnoreCase))
                return "stimulus";
            return "observe";
        }

        /// <summary>
        /// A draft test case for a requirement. Not shipped as a finished test — the author reviews the
        /// step content (set/expect values, wait times), which only they know — and it carries the
        /// requirement id in its requirements list.
        /// </summary>
        public static JObject Skeleton(Requirement r, List<TagInfo> tags, HashSet<string> written, Suite suite,
            List<ExpandedTest> tests, RequirementSet set, int maxCandidates, Dictionary<string, string[]> synonyms,
            string specLabel)
        {
            List<Candidate> ranked = Rank(r, tags, written, maxCandidates, synonyms);
            // At most four tags to set and three to check, taken in ranking order, so the draft
            // stays reviewable.
            var toSet = ranked.Where(c => c.Role == "stimulus" || c.Role == "parameter").Take(4).ToList();
            var chk = ranked.Where(c => c.Role == "check" || c.Role == "observe").Take(3).ToList();

            // Which fixture did this section's own tests use?
            var related = new List<JObject>();
            string fixture = null;
            if (suite != null && tests != null && !string.IsNullOrEmpty(r.Section))
            {
                var used = new Dictionary<string, int>(StringComparer.Ordinal);
                // Only one test per base id is counted, so expanded variants of one test do not
                // inflate a fixture's count.
                foreach (var t in tests.GroupBy(x => x.BaseId ?? x.Id).Select(g => g.First()))
                {
                    // A test is related if any of its references resolves to a requirement in the
                    // same section.
                    bool same = t.Requirements.SelectMany(rf => TraceMatrix.ResolveRef(set, rf, out _))
                                              .Any(q => q.Section == r.Section);
                    if (!same) continue;
                    var raw = suite.Tests.FirstOrDefault(x => (string)x["id"] == (t.BaseId ?? t.Id))?["steps"] as JArray;
                    var fx = (raw == null ? null : raw.OfType<JObject>().Select(s => (string)s["use"]).Where(u => u != null).Distinct().ToList()) ?? new List<string>();
                    foreach (var u in fx) used[u] = used.TryGetValue(u, out int c) ? c + 1 : 1;
                    related.Add(new JObject { ["id"] = t.BaseId ?? t.Id, ["refs"] = new JArray(t.Requirements), ["fixtures"] = fx.Count > 0 ? new JArray(fx) : null });
                    // After six related tests the loop stops. Fixture counting sees only those
                    // six.
                    if (related.Count >= 6) break;
                }
                // Most-used fixture wins; equal counts fall back to the ordinal-first name. It
                // stays null if none of the related tests used one.
                fixture = used.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key).FirstOrDefault();
            }
            // No precedent from this section → a fixture the suite leans on.
            if (fixture == null && suite != null && suite.Fixtures.Count > 0)
                fixture = suite.Tests.SelectMany(t => (t["steps"] as JArray ?? new JArray()).OfType<JObject>().Select(s => (string)s["use"]))
                              .Where(u => u != null).GroupBy(u => u).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                              .Select(g => g.Key).FirstOrDefault();

            var steps = new JArray();
            if (fixture != null)
                steps.Add(new JObject { ["name"] = "Setup", ["use"] = fixture, ["with"] = new JObject() });

            var setVals = new JObject();
            // Null values are deliberate placeholders. Steps are not passed through Clean, so the
            // keys survive for the author to fill.
            foreach (var c in toSet) setVals[c.Tag.Name] = null;
            steps.Add(new JObject { ["name"] = "Stimulus: TODO (condition of the requirement)", ["set"] = setVals });
            steps.Add(new JObject { ["name"] = "Let the program react: TODO duration", ["wait_ms"] = "TODO" });

            var expectVals = new JObject();
            foreach (var c in chk) expectVals[c.Tag.Name] = null;
            steps.Add(new JObject { ["name"] = "Check: TODO (reaction of the requirement)", ["expect"] = expectVals, ["within_ms"] = "TODO" });

            // CondSplit is anchored at the start, so only a requirement that opens with a
            // condition word yields hints.
            var m = CondSplit.Match(r.Text);
            // Example: "R-4.2.1" becomes "R_4_2_1", and the id becomes "REQ_R_4_2_1".
            string slug = Regex.Replace(r.Id, @"[^A-Za-z0-9]+", "_").Trim('_');
            // Longer texts are cut to 69 characters plus an ellipsis, at most 70 in all.
            string name = r.Text.Length > 70 ? r.Text.Substring(0, 69).TrimEnd() + "…" : r.Text;

            return new JObject
            {
                ["requirement"] = Clean(new JObject { ["id"] = r.Id, ["text"] = r.Text, ["section"] = r.Section,
                    ["section_title"] = r.SectionTitle, ["heading"] = r.Heading, ["context"] = r.Context,
                    ["page"] = r.Page, ["category"] = r.Category, ["priority"] = r.Priority }),
                ["hints"] = Clean(new JObject
                {
                    ["condition"] = m.Success ? m.Groups["cond"].Value.Trim() : null,
                    ["reaction"] = m.Success ? m.Groups["then"].Value.Trim().TrimEnd('.') : null,
                    ["values"] = ValueRx.Matches(r.Text).Count > 0
                                 ? new JArray(ValueRx.Matches(r.Text).Cast<Match>().Select(x => x.Value).Distinct())
                                 : null,
                    ["parameters"] = r.Parameters.Count > 0 ? new JArray(r.Parameters) : null,
                    ["concepts"] = new JArray(ConceptsIn(r.Text, synonyms).Select(c => c.Name).Distinct()),
                }),
                ["candidate_tags"] = new JArray(ranked.Select(c => Clean(new JObject
                {
                    ["name"] = c.Tag.Name, ["score"] = Math.Round(c.Score, 2), ["role"] = c.Role,
                    ["matched"] = new JArray(c.Matched), ["data_type"] = c.Tag.DataType,
                    ["address"] = c.Tag.Address, ["comment"] = c.Tag.Comment,
                    ["variants"] = c.Variants > 1 ? (JToken)c.Variants : null
                }))),
                ["related_tests"] = related.Count > 0 ? new JArray(related.Select(Clean)) : null,
                ["skeleton"] = new JObject
                {
                    ["id"] = "REQ_" + slug,
                    ["name"] = name,
                    ["description"] = r.Text,
                    ["requirements"] = new JArray(r.Id),
                    ["source"] = (specLabel ?? "specification") + (r.Page.HasValue ? " p. " + r.Page.Value.ToString(CultureInfo.InvariantCulture) : "")
                                 + (string.IsNullOrEmpty(r.Section) ? "" : ", " + r.Section + " " + r.SectionTitle),
                    ["steps"] = steps
                },
                ["todo"] = new JArray(
                    "replace the null values with the values that make the condition true (see hints.values / the requirement text)",
                    "set wait_ms / within_ms from the requirement's times (or a plant model's time constants)",
                    "remove candidate tags that do not belong to the requirement; add missing ones (tia_list_tags / tia_plcsim_tags)",
                    "add a negative case (condition false -> no reaction) if the requirement is a condition",
                    "validate with tia_test_suite action=validate before running")
            };
        }

        /// <summary>
        /// This drops null-valued properties, so absent information is missing from the output
        /// rather than written as null.
        /// </summary>
        private static JObject Clean(JObject o)
        {
            foreach (var p in o.Properties().ToList())
                if (RequirementSet.IsNull(p.Value)) p.Remove();
            return o;
        }

        /// <summary>Numbers with a unit: the values a stimulus or a check has to use. They are in the
        /// requirement text already — the draft carries them so the author does not retype them.</summary>
        private static readonly Regex ValueRx = new Regex(
            @"[-+]?\d+(?:[.,]\d+)?\s?(?:°\s?C|ºC|K\b|%|ppm|bar|Pa|сек\w*|с\b|s\b|мин\w*|min\b|час\w*|ч\b|h\b|дн\w*|days?\b|г/кг|g/kg)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The condition runs lazily up to the first comma. Example: "If T &gt; 5 °C, then fan on."
        /// gives cond "If T &gt; 5 °C" and then "fan on." (trimmed of the dot later). A condition
        /// that itself contains a comma is cut there.
        /// </summary>
        private static readonly Regex CondSplit = new Regex(
            @"^(?<cond>(?:если|когда|как только|якщо|коли|if|when|as soon as|wenn|falls|sobald)\b.+?),\s*(?:то\s+|then\s+|dann\s+|тоді\s+)?(?<then>.+)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
