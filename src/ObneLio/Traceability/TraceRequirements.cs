/*
 * Turns the reading-order blocks of a parsed spec into Requirement records for a traceability
 * matrix. Extract walks the blocks while keeping running state: the current section number and
 * titles, the latest subheading, a colon-ended intro sentence for the bullets that follow, and the
 * active table header. For each block kind it picks candidate texts. Sentences splits prose, and
 * Classify decides whether a sentence is a modal or conditional statement. The local Add then
 * filters by length, leading character, example wording, front matter, the section filter and
 * per-section duplicates before Categorize and Prioritize label the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.TestSuites;

namespace ObneLio.Traceability
{
    /// <summary>
    /// Switches and limits read by Extract, Add and Classify; by default conditionals and tables
    /// are taken, while unnumbered front matter and UI instructions are left out.
    /// </summary>
    sealed class ExtractOptions
    {
        public string Prefix;
        /// <summary>
        /// Section numbers handed to InSections; null or empty keeps every section.
        /// </summary>
        public List<string> Sections;
        public bool IncludeConditionals = true;
        public bool IncludeTables = true;
        public bool IncludeFrontMatter;
        public bool IncludeUiInstructions;
        /// <summary>
        /// Checked after Collapse and before truncation, so at the default a 19-character sentence
        /// is dropped.
        /// </summary>
        public int MinLength = 20;
        /// <summary>
        /// Longer text is cut to this many characters, trimmed and given a trailing "…".
        /// </summary>
        public int MaxLength = 800;
        /// <summary>
        /// Emits the filter settings; an empty section list becomes null, and Prefix and MaxLength
        /// are not written.
        /// </summary>
        public JObject ToJson()
        {
            return new JObject
            {
                ["sections"] = Sections != null && Sections.Count > 0 ? new JArray(Sections) : null,
                ["include_conditionals"] = IncludeConditionals,
                ["include_front_matter"] = IncludeFrontMatter,
                ["include_tables"] = IncludeTables,
                ["include_ui_instructions"] = IncludeUiInstructions,
                ["min_length"] = MinLength,
            };
        }
    }

    /// <summary>
    /// Classification and de-duplication of extracted requirements.
    /// <para>
    /// A sentence is a requirement when it is an <i>obligation</i> (shall / must /
    /// required / запрещается / muss / необходимо), a constrained <i>condition</i>
    /// ("If … Then …"), a <i>safety</i> or <i>alarm</i> statement, or a
    /// setpoint row. Everything else — examples, UI navigation, one-word table
    /// cells — stays in the source spec, not the traceability matrix.
    /// </para>
    /// </summary>
    static class RequirementExtractor
    {
        /// <summary>
        /// Case-insensitive, culture-invariant matching, so the multilingual word lists behave the
        /// same whatever the current culture is.
        /// </summary>
        const System.Text.RegularExpressions.RegexOptions O =
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant;

        /// <summary>
        /// Obligation words; a hit makes a sentence "modal" in Classify and "high" in Prioritize.
        /// </summary>
        static readonly Regex Mandatory = new Regex(
            @"\b(shall|must|is required to|are required to|has to|have to|is not allowed|must not|долж(?:ен|н\w*)|обязан\w*|необходимо|требуется|нельзя|запрещ\w*|не допускается|muss|müssen|darf nicht|dürfen nicht|ist sicherzustellen|повин\w*|необхідно|заборонено|не допускається)\b", O);
        /// <summary>
        /// Recommendation words; also "modal" in Classify, but priority "low" unless an obligation
        /// word is present too.
        /// </summary>
        static readonly Regex Advisory = new Regex(
            @"\b(should|is recommended|recommended|следует|рекомендуется|soll|sollte|sollen|слід|рекомендується)\b", O);
        /// <summary>
        /// Matches a condition keyword at the very start, a Russian "при" phrase reaching a limit
        /// or fault word within three words, or a ", then"-style clause anywhere in the sentence.
        /// </summary>
        static readonly Regex Conditional = new Regex(
            @"^(if|when|whenever|as soon as|once|in case|после того как|если|когда|как только|при\s+(?:\w+\s+){0,3}(?:выше|ниже|превыш\w*|отсутстви\w*|сбое|неисправн\w*|аварии)|wenn|falls|sobald|якщо|коли|як тільки)\b|,\s*(then|то|dann|тоді)\b", O);
        /// <summary>
        /// Unless UI instructions are requested, a hit vetoes the sentence in Classify before any
        /// obligation word is looked at.
        /// </summary>
        static readonly Regex Ui = new Regex(
            @"\b(press|click|key|button|cursor|scroll|select the|menu|display shows|нажм\w*|нажат\w*|клавиш\w*|курсор\w*|кнопк\w*|выберите|войдите|меню|экран\w*|дисплей\w*|вы можете|вы хотите|прочтите|прочитайте|you can|you may|you want|read the|sie können|drücken|taste|натисн\w*|оберіть|ви можете)\b", O);
        /// <summary>
        /// Anchored, so a cell only counts when it begins with one of these words.
        /// </summary>
        static readonly Regex AlarmType = new Regex(
            @"^(сигнал|предупреждение|тревога|авария|alarm|warning|fault|störung|warnung|сигналізація|попередження)\b", O);
        /// <summary>
        /// Column-label vocabulary; a header row matching it always starts a new table header.
        /// </summary>
        static readonly Regex HeaderWords = new Regex(
            @"\b(описани\w*|тип|причин\w*|параметр\w*|значени\w*|единиц\w*|меню|по умолчанию|символ|description|type|cause|parameter|value|default|unit|menu|symbol|beschreibung|ursache|wert|einheit|опис)\b", O);
        /// <summary>
        /// Anchored at the start, so only text that opens with an example marker is dropped.
        /// </summary>
        static readonly Regex Example = new Regex(
            @"^(пример|например|example|e\.g\.|for example|beispiel|z\.\s?b\.|приклад|наприклад)\b", O);
        /// <summary>
        /// Matches a piece ending in an abbreviation plus dot, preceded by start, space, quote or
        /// parenthesis.
        /// </summary>
        static readonly Regex Abbrev = new Regex(
            @"(?:^|[\s'""(«])(мин|макс|см|рис|стр|гл|напр|прим|ок|т\.е|т\.д|т\.п|min|max|approx|fig|ca|vgl|bzw|ggf|z\.b|e\.g|i\.e|no|nr|abb|мін)\.$", O);

        /// <summary>
        /// Categorize tests this before Alarm, so text matching both is "safety".
        /// </summary>
        static readonly Regex Safety = new Regex(
            @"\b(safety|safe state|hazard\w*|danger\w*|emergency|interlock\w*|e-stop|protective|безопасн\w*|опасн\w*|аварийн\w* (?:стоп|останов\w*|выключ\w*|отключ\w*)|травм\w*|пожар\w*|поражени\w* током|sicherheit\w*|gefahr\w*|not-aus|notaus|verriegel\w*|безпек\w*|небезпе\w*)\b", O);
        static readonly Regex Alarm = new Regex(
            @"\b(alarm\w*|warning\w*|fault\w*|failure|error message|сигнализаци\w*|сигнал\w*|тревог\w*|авари\w*|предупреж\w*|неисправн\w*|störung\w*|warnung\w*|fehlermeld\w*|сигналізац\w*|аварі\w*|попереджен\w*|несправн\w*)\b", O);
        /// <summary>
        /// Marks a setpoint only together with a ValueUnit hit.
        /// </summary>
        static readonly Regex SetpointWord = new Regex(
            @"\b(setpoint\w*|set point\w*|parameter\w*|default|range|limit\w*|hysteresis|delay|установк\w*|уставк\w*|параметр\w*|значени\w*|диапазон\w*|гистерезис\w*|задержк\w*|по умолчанию|предел\w*|sollwert\w*|grenzwert\w*|verzögerung\w*|уставк\w*|значенн\w*|затримк\w*)\b", O);
        /// <summary>
        /// A number with an optional dot or comma decimal, an optional space, then a unit, e.g.
        /// "3,5 bar", "20 °C" or "30 s".
        /// </summary>
        static readonly Regex ValueUnit = new Regex(
            @"[-+]?\d+(?:[.,]\d+)?\s?(°\s?C|°C|ºC|K\b|%|ppm|bar|mbar|kPa|Pa|s\b|сек\w*|с\b|min\b|мин\w*|h\b|ч\b|час\w*|д(?:ень|ня|ней)\b|days?\b|m3/h|м3/ч|V\b|A\b|kW|кВт|rpm|об/мин|g/kg|г/кг)", O);
        /// <summary>
        /// Bracketed dotted number such as "[3.12]", captured as "3.12"; "[3]" has no dot and does
        /// not match.
        /// </summary>
        internal static readonly Regex ParamRef = new Regex(@"\[(\d+(?:\.\d+)+)\]", RegexOptions.Compiled);
        /// <summary>
        /// Splits at whitespace after ., !, ? or … only when the next character is an uppercase
        /// letter, digit, quote, «, bracket or bullet, so "approx. 5" splits but "e.g. the" does
        /// not.
        /// </summary>
        static readonly Regex SentenceSplit = new Regex(@"(?<=[.!?…])\s+(?=[\p{Lu}\d""«(\[•])", RegexOptions.Compiled);

        public static string Fingerprint(string text)
        {
            // Every run of characters other than letters, decimal digits, brackets, dots, % and °
            // becomes one space; "Fan  SHALL, stop" and "fan shall stop" match, but "fan shall
            // stop." differs because the dot is kept.
            string norm = Regex.Replace((text ?? "").ToLowerInvariant(), @"[^\p{L}\p{Nd}\[\]\.%°]+", " ").Trim();
            // Keeps only the first 16 characters of the hashed form.
            using (var sha = SHA256.Create())
                return Suite.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(norm))).Substring(0, 16);
        }

        public static string PrefixFromFile(string path)
        {
            string name = Path.GetFileNameWithoutExtension(path ?? "") ?? "";
            // First run of a letter plus 1–15 letters or digits: "spec_hvac-v2.pdf" gives "SPEC";
            // "42.txt" or "x.pdf" give "REQ".
            Match m = Regex.Match(name, @"[A-Za-z][A-Za-z0-9]{1,15}");
            return m.Success ? m.Value.ToUpperInvariant() : "REQ";
        }

        internal static bool InSections(string section, List<string> filter)
        {
            if (filter == null || filter.Count == 0) return true;
            // A filter "3" or "3." keeps "3", "3.1" and "3.12.4" but not "30"; an empty section
            // matches no filter entry except an empty one.
            return filter.Any(f => section == f || section == f.TrimEnd('.') || (section ?? "").StartsWith(f.TrimEnd('.') + ".", StringComparison.Ordinal));
        }

        public static List<Requirement> Extract(SpecDocument doc, ExtractOptions o)
        {
            var list = new List<Requirement>();
            // Keyed by section plus fingerprint, so a repeated sentence is kept once per section
            // and again in another section.
            var seen = new HashSet<string>();

            // Headings overwrite these; chapterTitle is the title of the top-level chapter holding
            // the section.
            string section = null, sectionTitle = null, heading = null, chapterTitle = null;
            // Heading text by section number, used to find the chapter title for deeper headings.
            var titles = new Dictionary<string, string>();
            // introMandatory lets bullets without their own modal words through after an
            // obligating intro.
            string intro = null; bool introMandatory = false;
            // Cleared by any heading, subheading, paragraph or list item, so labels apply only to
            // consecutive rows.
            List<string> tableHeader = null;
            // Last real header and its section, used to recognise a header repeated mid-table.
            List<string> lastHeaderCells = null;
            string lastHeaderSection = null;

            // Closes over the running state, so each requirement records the section and headings
            // current at the moment of the call.
            void Add(string text, SpecBlock b, string kind, string context, string forcedCategory = null)
            {
                text = SpecReader.Collapse(text);
                if (text.Length < o.MinLength) return;
                // Drops fragments opening with a lowercase letter or other punctuation.
                if (!Regex.IsMatch(text, @"^[\p{Lu}\d""'«(\[•]")) return;
                if (Example.IsMatch(text)) return;
                // A 900-character sentence becomes its first 800 characters, trimmed, plus "…".
                if (text.Length > o.MaxLength) text = text.Substring(0, o.MaxLength).TrimEnd() + "…";

                // Null section covers both text before the first heading and text under a heading
                // without a number.
                if (section == null && !o.IncludeFrontMatter) return;
                // With a section filter set, unnumbered text never passes, since "" matches no
                // ordinary filter entry.
                if (!InSections(section ?? "", o.Sections)) return;

                string fp = Fingerprint(text);
                // First occurrence wins, keeping its page, line and context.
                if (!seen.Add(section + "|" + fp)) return;

                var param = ParamRef.Matches(text).Cast<Match>().Select(m => m.Groups[1].Value).Distinct().ToList();
                var r = new Requirement
                {
                    Text = text,
                    Section = section ?? "",
                    SectionTitle = sectionTitle,
                    Heading = heading,
                    Context = context,
                    Page = b.Page,
                    Line = b.Line,
                    Kind = kind,
                    Fingerprint = fp,
                    Parameters = param,
                };
                // Table rows pass their own category; other blocks are categorised from text and
                // surrounding titles.
                r.Category = forcedCategory ?? Categorize(text, context, heading, sectionTitle, chapterTitle);
                r.Priority = Prioritize(text, r.Category, kind);
                list.Add(r);
            }

            foreach (var b in doc.Blocks)
            {
                switch (b.Kind)
                {
                    case "heading":
                        // A heading without a number sets section to null, so what follows counts
                        // as front matter.
                        section = b.Number;
                        sectionTitle = b.Text;
                        if (section != null) titles[section] = b.Text;
                        // For a deeper heading, the title stored for its first number segment is
                        // used: "4.2" takes the title of "4". The previous chapter title stays
                        // when "4" was never seen.
                        if (b.Level == 1) chapterTitle = b.Text;
                        else if (section != null) chapterTitle = titles.TryGetValue(section.Split('.')[0], out var ct) ? ct : chapterTitle;
                        // A new heading ends any pending list intro and table.
                        heading = null; intro = null; introMandatory = false; tableHeader = null;
                        break;

                    case "subheading":
                        // Keeps the section number; only the heading changes.
                        heading = b.Text;
                        intro = null; introMandatory = false; tableHeader = null;
                        break;

                    case "para":
                        {
                            tableHeader = null;
                            // Each sentence is judged alone and gets no context.
                            var sents = Sentences(b.Text);
                            foreach (var s in sents)
                            {
                                var kind = Classify(s, o);
                                if (kind != null) Add(s, b, kind, null);
                            }
                            // Track context for following bullets.
                            string last = sents.LastOrDefault() ?? "";
                            // Mandatory is checked separately because Classify returns null for
                            // UI-worded sentences. The intro is cleared when the paragraph's last
                            // sentence does not end in a colon.
                            if (last.EndsWith(":")) { intro = last; introMandatory = Classify(last, o) != null || Mandatory.IsMatch(last); }
                            else { intro = null; introMandatory = false; }
                        }
                        break;

                    case "item":
                        {
                            tableHeader = null;
                            // Each sentence in a bullet is its own statement (bullets routinely
                            // carry several shall/must clauses).
                            var sents = Sentences(b.Text);
                            if (sents.Count > 1)
                            {
                                var with = sents.Select(s => new { s, k = Classify(s, o) }).Where(x => x.k != null).ToList();
                                // If any sentence classifies, only those sentences are added and
                                // the switch is left; otherwise the bullet is judged whole.
                                if (with.Count > 0) { foreach (var x in with) Add(x.s, b, x.k, intro); break; }
                            }
                            var kind = Classify(b.Text, o);
                            // Under an intro such as "The controller shall:", a bullet with no
                            // modal word is still taken, unless it reads as UI wording.
                            if (kind == null && introMandatory && (o.IncludeUiInstructions || !Ui.IsMatch(b.Text))) kind = "item";
                            if (kind == null) break;
                            Add(b.Text, b, kind == "item" ? "item" : kind, intro);
                        }
                        break;

                    case "row":
                        {
                            if (!o.IncludeTables) break;
                            if (b.HeaderRow && b.Cells != null && b.Cells.Count >= 2)
                            {
                                // A row with a digit in any cell is data, never column names.
                                bool numeric = b.Cells.Any(c => System.Text.RegularExpressions.Regex.IsMatch(c, @"\d"));
                                // A new header starts on label words, on the first header, or on a
                                // change of column count or section. Otherwise the earlier labels
                                // are reused and the row continues into the data path below.
                                if (!numeric)
                                    if (HeaderWords.IsMatch(b.Text) || lastHeaderCells == null || lastHeaderCells.Count != b.Cells.Count || lastHeaderSection != section)
                                    { tableHeader = b.Cells; lastHeaderCells = b.Cells; lastHeaderSection = section; break; }
                                    else tableHeader = lastHeaderCells;   // repeated mid-table header
                            }
                            // Header [Parameter, Default] with cells ["[3.1] Delay", "30 s"] gives
                            // "Parameter: [3.1] Delay; Default: 30 s". Empty cells are skipped,
                            // and on a column-count mismatch the cells are joined with " | ".
                            string txt = tableHeader != null && b.Cells != null && b.Cells.Count == tableHeader.Count
                                ? string.Join("; ", b.Cells.Select((c, i) => tableHeader[i] + ": " + c).Where((c, i) => b.Cells[i].Length > 0))
                                : string.Join(" | ", b.Cells ?? new List<string> { b.Text });

                            // "30 s" plus "[3.1]" makes the example row a setpoint row; a setpoint
                            // word in the header labels is enough too.
                            bool setpointRow = ValueUnit.IsMatch(b.Text)
                                               && (ParamRef.IsMatch(b.Text) || SetpointWord.IsMatch(b.Text)
                                                   || (tableHeader != null && SetpointWord.IsMatch(string.Join(" ", tableHeader))));
                            // Counts letter runs of three or more, so rows of bare numbers and
                            // short codes fail the two-word tests.
                            int words = Regex.Matches(b.Text, @"\p{L}{3,}").Count;
                            // Rows are tested as setpoint rows first, then as alarm tables
                            // (alarm-worded header, or a later cell opening with an alarm type),
                            // then as obligation text of four or more words; other rows are
                            // dropped.
                            if (setpointRow && words >= 2)
                            {
                                // txt includes the header labels, so label wording can also steer
                                // the category.
                                string cat = Safety.IsMatch(txt) ? "safety" : (Alarm.IsMatch(txt) ? "alarm" : "setpoint");
                                Add(txt, b, "table", tableHeader != null ? string.Join(" | ", tableHeader) : null, cat);
                            }
                            else if ((b.Cells != null && b.Cells.Count >= 2 && words >= 2) && (tableHeader != null && Alarm.IsMatch(string.Join(" ", tableHeader)) || b.Cells.Skip(1).Any(c => AlarmType.IsMatch(c))))
                            {
                                // Alarm table: first cell is the signal/message, the rest is cause/value/meaning.
                                Add(txt, b, "table", tableHeader != null ? string.Join(" | ", tableHeader) : null, Safety.IsMatch(txt) ? "safety" : "alarm");
                            }
                            else if (Mandatory.IsMatch(b.Text) && words >= 4)
                            {
                                // Gets null context and a category from Categorize.
                                Add(txt, b, "modal", null);
                            }
                        }
                        break;
                }
            }

            return list;
        }

        internal static List<string> Sentences(string text)
        {
            var result = new List<string>();
            // Null text yields an empty list; pieces that are empty after trimming are dropped.
            foreach (var raw in SentenceSplit.Split(text ?? "").Select(s => s.Trim()).Where(s => s.Length > 0))
            {
                // A piece ending in an abbreviation ("min.", "e.g.") is not a sentence end.
                if (result.Count > 0 && Abbrev.IsMatch(result[result.Count - 1])) result[result.Count - 1] += " " + raw;
                else result.Add(raw);
            }
            // A short capitalised phrase directly before a conditional start is a
            // cell label ("Sensor failure If RH … Then"), not part of the sentence.
            for (int i = 0; i < result.Count; i++)
            {
                // "Sensor failure If RH is above 90 % Then stop" becomes "Sensor failure" and "If
                // RH is above 90 % Then stop". The keyword match is case-sensitive.
                var m = LabelRx.Match(result[i]);
                // The extra i++ steps past the inserted label, and the loop then passes the rest,
                // so the rest is not scanned for a second label.
                if (m.Success) { result[i] = m.Groups["rest"].Value; result.Insert(i, m.Groups["label"].Value); i++; }
            }
            return result;
        }

        // A leading label: a capitalised phrase that merely introduces a condition.
        static readonly Regex LabelRx = new Regex(
            @"^(?<label>\p{Lu}[^.!?:;]{2,90}?)\s+(?<rest>(?:Если|Когда|Как только|Якщо|Коли|If|When|As soon as|Wenn|Falls|Sobald)\b.+)$",
            RegexOptions.Compiled);

        internal static string Classify(string s, ExtractOptions o)
        {
            // The UI veto comes first, so a sentence with "must" plus button wording returns null.
            if (!o.IncludeUiInstructions && Ui.IsMatch(s)) return null;
            if (Mandatory.IsMatch(s) || Advisory.IsMatch(s)) return "modal";
            // "If the sensor fails, then stop" has five letter runs of three or more (the
            // two-letter "If" is not counted), so it is conditional.
            if (o.IncludeConditionals && Conditional.IsMatch(s)
                && Regex.Matches(s, @"\p{L}{3,}").Count >= 5) return "conditional";
            return null;
        }

        internal static string Categorize(string text, string context, string heading,
            string sectionTitle, string chapterTitle)
        {
            // The text's own safety, alarm and setpoint wording decides first. Then scopes are
            // tried nearest first, and only safety or alarm is inherited from them.
            if (Safety.IsMatch(text)) return "safety";
            if (Alarm.IsMatch(text)) return "alarm";
            // A conditional sentence with a value and limit word stays out of "setpoint".
            if (ValueUnit.IsMatch(text) && SetpointWord.IsMatch(text)
                && !Conditional.IsMatch(text)) return "setpoint";
            foreach (var scope in new[] { context, heading, sectionTitle, chapterTitle })
            {
                if (string.IsNullOrEmpty(scope)) continue;
                if (Safety.IsMatch(scope)) return "safety";
                if (Alarm.IsMatch(scope)) return "alarm";
            }
            return "function";
        }

        internal static string Prioritize(string text, string category, string kind)
        {
            // Safety is always high; obligation wording is tested before advisory, so text with
            // both "must" and "should" is high.
            if (category == "safety") return "high";
            if (Mandatory.IsMatch(text)) return "high";
            if (Advisory.IsMatch(text)) return "low";
            return "medium";
        }
    }
}
