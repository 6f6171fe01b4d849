using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace ObneLio.Traceability
{
    /// <summary>
    /// Hardware specification reading (pdf / docx / md / txt → SpecDocument).
    /// 
    /// PDF text comes from the built-in extractor or, optionally, from the pdftotext utility
    /// (PATH or OBNELIO_PDFTOTEXT). With -layout the visual columns of spreadsheet lists are
    /// preserved, and they are read via gaps of ≥3 spaces.
    /// DOCX is read straight from the XML (word/document.xml, styles.xml) -
    /// headings and lists come out with their structure, tables as rows split by columns.
    /// TXT goes through the same gap parser.
    /// The result lists the blocks the recognizer built (heading, subheading, para, item, row)
    /// and notes what it skipped.
    /// </summary>
    internal static class SpecReader
    {
        // ---------------- entry point ----------------

        public static SpecDocument Read(string path, string pdfEngine = "builtin")
        {
            if (!File.Exists(path)) throw new FileNotFoundException("Specification not found: " + path, path);
            var ext = Path.GetExtension(path).ToLowerInvariant();
            SpecDocument doc;
            switch (ext)
            {
                case ".pdf":
                    doc = ReadPdf(path, pdfEngine);
                    break;
                case ".docx":
                case ".docm":
                    doc = ReadDocx(path);
                    break;
                case ".md":
                case ".markdown":
                    // Markdown is always decoded as UTF-8, without the 1251 fallback used for text
                    // files.
                    doc = ReadMarkdown(File.ReadAllText(path, Encoding.UTF8));
                    doc.Type = "md";
                    break;
                case ".txt":
                case ".text":
                // A file with no extension is read as plain text.
                case "":
                    doc = ReadLayoutText(ReadTextFile(path));
                    doc.Type = "txt";
                    doc.Extractor = "text";
                    break;
                default:
                    throw new ArgumentException("Unsupported specification type '" + ext + "' (pdf, docx, md, txt).");
            }
            // The full path is set after reading, whichever reader was used.
            doc.Path = Path.GetFullPath(path);
            return doc;
        }

        /// <summary>Text file reading with encoding detection (BOM, UTF-8, otherwise code page 1251).</summary>
        internal static string ReadTextFile(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // Only UTF-16 byte order marks take this path. A UTF-8 mark is trimmed after decoding
            // below.
            if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
                return new StreamReader(new MemoryStream(bytes), detectEncodingFromByteOrderMarks: true).ReadToEnd();
            // Strict decoding throws on invalid UTF-8, and that failure falls back to code page
            // 1251.
            try { return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
            catch (DecoderFallbackException) { return Encoding.GetEncoding(1251).GetString(bytes); }
        }

        /// <summary>
        /// PDF text.
        ///
        /// engine=builtin (default): the in-process extractor PdfText.Extract - bytes → pages,
        /// no external tools. Page attribution is exact.
        ///
        /// engine=pdftotext/auto: pdftotext (OBNELIO_PDFTOTEXT / PATH) with -layout, which preserves
        /// the spacing of wide spreadsheet lists. The result is separated into pages by FF.
        /// With auto, the built-in extractor is used when pdftotext is not found.
        /// OCR for scans is not supported.
        /// </summary>
        private static SpecDocument ReadPdf(string path, string engine)
        {
            // A null engine means builtin. Any value other than pdftotext or auto also ends on the
            // built-in extractor.
            engine = (engine ?? "builtin").Trim().ToLowerInvariant();
            string text = null, extractor = null;
            var notes = new List<string>();

            if (engine == "pdftotext" || engine == "auto")
            {
                var exe = FindPdfToText();
                if (exe != null)
                {
                    text = RunPdfToText(exe, path);
                    extractor = "pdftotext -layout (" + exe + ")";
                }
                else if (engine == "pdftotext")
                {
                    // An explicit pdftotext request fails without the tool. auto falls back with a
                    // note.
                    throw new InvalidOperationException("pdftotext was not found (PATH or OBNELIO_PDFTOTEXT); use pdf_engine=builtin.");
                }
                else notes.Add("pdftotext not found, built-in PDF text extractor used");
            }
            if (text == null)
            {
                var pdf = PdfText.Extract(File.ReadAllBytes(path));
                // Pages are joined with form feeds so the layout parser splits them just like
                // pdftotext output.
                text = string.Join("\f", pdf.Pages);
                extractor = "builtin";
                notes.AddRange(pdf.Notes);
            }
            var doc = ReadLayoutText(text);
            // With a single page ReadLayoutText leaves Page null. For PDF every block gets page 1.
            if (doc.Pages == 1) foreach (var b in doc.Blocks) b.Page = 1;
            doc.Type = "pdf";
            doc.Extractor = extractor;
            doc.Notes.AddRange(notes);
            if (doc.Blocks.Count == 0) doc.Notes.Add("no text found in the PDF (scanned image?); OCR is not supported - provide a text or DOCX version");
            return doc;
        }

        internal static string FindPdfToText()
        {
            var env = Environment.GetEnvironmentVariable("OBNELIO_PDFTOTEXT");
            if (!string.IsNullOrWhiteSpace(env) && File.Exists(env)) return env;
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                // PATH entries may be quoted. Entries that throw ArgumentException are skipped.
                // Only pdftotext.exe is looked for.
                try { var c = Path.Combine(dir.Trim().Trim('"'), "pdftotext.exe"); if (File.Exists(c)) return c; }
                catch (ArgumentException) { }
            }
            return null;
        }

        private static string RunPdfToText(string exe, string pdf)
        {
            // A unique temp name keeps concurrent runs apart. The file is deleted in finally even
            // on failure.
            var tmp = Path.Combine(Path.GetTempPath(), "obnelio-spec-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                var psi = new ProcessStartInfo(exe, "-layout -enc UTF-8 \"" + pdf + "\" \"" + tmp + "\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardError = true, RedirectStandardOutput = true
                };
                using (var p = Process.Start(psi))
                {
                    var err = p.StandardError.ReadToEnd();
                    // The wait is limited to 120 s. On timeout the process is killed and a
                    // TimeoutException is thrown.
                    if (!p.WaitForExit(120000)) { try { p.Kill(); } catch { } throw new TimeoutException("pdftotext did not finish in 120 s"); }
                    if (p.ExitCode != 0) throw new InvalidOperationException("pdftotext failed (" + p.ExitCode + "): " + err.Trim());
                }
                return File.ReadAllText(tmp, Encoding.UTF8);
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        // ---------------- layout-text parser (pdftotext output and plain .txt) ----------------

        private static readonly Regex HeadingRx = new Regex(@"^\s{0,16}(\d{1,2}(?:\.\d{1,3}){0,5})\.?\s+([\p{L}""'«(\[].*?)\s*$", RegexOptions.Compiled);
        private static readonly Regex DotLeaderRx = new Regex(@"(\.\s?){4,}|…{2,}|_{4,}", RegexOptions.Compiled);
        private static readonly Regex GapRx = new Regex(@"\s{3,}", RegexOptions.Compiled);
        private static readonly Regex BulletRx = new Regex(@"^\s*([•●▪■◦‣⁃∙·–—\-\*→\uE000-\uF8FF])\s+(.*)$", RegexOptions.Compiled);
        private static readonly Regex NumItemRx = new Regex(@"^\s*((?:\d{1,2}|[a-zа-я])[.)])\s+(\S.*)$", RegexOptions.Compiled);
        private static readonly Regex DigitsRx = new Regex(@"\d+", RegexOptions.Compiled);

        /// <summary>Key for comparing edge cells across pages: lower case, single spaces, digit runs as '#'.</summary>
        internal static string NormKey(string s)
        {
            // "Page 12 of 40" becomes "page # of #", so the same running footer matches on every
            // page.
            return DigitsRx.Replace(Regex.Replace((s ?? "").Trim().ToLowerInvariant(), @"\s+", " "), "#");
        }

        #region reader state

        /// <summary>
        /// Tracks the heading numbering so that only plausible continuations (1, 1.1, 1.1.1, 1.2, 2 ...) become headings.
        /// </summary>
        internal sealed class HeadingTracker
        {
            /// <summary>The previous heading number (parsed).</summary>
            public int[] Last;
            /// <summary>The last emitted heading block (to re-fit the title when it was cut short).</summary>
            public SpecBlock LastBlock;
            /// <summary>Content blocks since the last heading (for title recovery).</summary>
            public int BlocksSinceHeading;
            /// <summary>
            /// Counts accepted new headings. A count of 1 enables the "section 1 may still start
            /// the document" exception.
            /// </summary>
            public int Count;

            /// <summary>
            /// Throws on non-numeric parts. Callers pass only numbers already matched by digit-only
            /// patterns.
            /// </summary>
            public static int[] Parse(string number)
            {
                return number.Split('.').Select(x => int.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            }

            /// <summary>
            /// 0 = not a heading; 1 = new heading; 2 = repeat of the same number.
            /// One number can legitimately come twice: the section head and the subsection dock
            /// (as in MIL-STD-704), so 1.1 → 1.1 is accepted as a repeat.
            /// </summary>
            public int Accept(int[] p)
            {
                // A component over 99 cannot be a heading number, so "206" is rejected here.
                if (p.Length == 0 || p.Any(x => x > 99)) return 0;
                // The first heading may have at most two levels, a top number of 1..30 and later
                // parts of at most 3. "3" and "1.2" pass, while a table value such as "1.95" is
                // rejected.
                if (Last == null)
                    return (p.Length <= 2 && p[0] >= 1 && p[0] <= 30 && p.Skip(1).All(x => x <= 3)) ? 1 : 0;
                var l = Last;
                // An identical number is reported as a repeat (2), never as a new heading.
                if (p.SequenceEqual(l)) return 2;
                // after a single accepted heading, section 1 may still start the document
                if (Count == 1 && p.Length == 1 && p[0] == 1 && l[0] > 1) return 1;
                // one level deeper: 4.1 → 4.1.1 or 4.1.2
                if (p.Length == l.Length + 1 && p.Take(l.Length).SequenceEqual(l) && p[p.Length - 1] >= 1 && p[p.Length - 1] <= 2) return 1;
                // same or higher level, same parent, the last number advanced by 1..3: 4.0 → 4.1, 3.3 → 4
                if (p.Length <= l.Length && p.Take(p.Length - 1).SequenceEqual(l.Take(p.Length - 1)))
                {
                    // The last component must advance by 1..3 under the same parent. [3,3] → [4]
                    // gives d = 1 and is accepted. [4,1] → [4,9] gives d = 8 and is rejected.
                    var d = p[p.Length - 1] - l[p.Length - 1];
                    if (d >= 1 && d <= 3) return 1;
                }
                // first subsection of a new section: 2.7.3 → 2.8.1
                if (p.Length >= 2 && p.Length <= l.Length + 1 && p[p.Length - 1] == 1)
                {
                    var d = p.Take(p.Length - 1).ToArray();
                    // Handles the first subsection of a new section. For 2.7.3 → 2.8.1, d is
                    // [2,8], which sorts after [2,7,3], and Accept2 sees 8 − 7 = 1 under the same
                    // parent [2], so the line is accepted.
                    if (Compare(d, l) > 0 && Accept2(d, l)) return 1;
                }
                // Anything else is treated as body text, so a number out of sequence does not open
                // an empty chapter.
                return 0;
            }

            private static bool Accept2(int[] p, int[] l)
            {
                if (p.Length <= l.Length && p.Take(p.Length - 1).SequenceEqual(l.Take(p.Length - 1)))
                {
                    var d = p[p.Length - 1] - l[p.Length - 1];
                    return d >= 1 && d <= 2;
                }
                return false;
            }

            /// <summary>
            /// Compares component by component, and a prefix sorts first: [2,7] &lt; [2,7,3] &lt;
            /// [2,8].
            /// </summary>
            private static int Compare(int[] a, int[] b)
            {
                for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                    if (a[i] != b[i]) return a[i].CompareTo(b[i]);
                return a.Length.CompareTo(b.Length);
            }
        }

        #endregion
        /// <summary>Parses layout text (pages separated by form feeds) into blocks, skipping running heads and table-of-contents pages.</summary>
        internal static SpecDocument ReadLayoutText(string text)
        {
            var doc = new SpecDocument();
            // Line endings are normalised first so CR-only and CRLF input split the same way.
            text = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            var pages = new List<List<KeyValuePair<int, string>>>();   // (no, line)
            var cur = new List<KeyValuePair<int, string>>();
            // This is the 1-based source line. Parts of one line split by form feeds share the
            // same number.
            int no = 1;
            foreach (var line in text.Split('\n'))
            {
                // form feed (pdftotext -layout separates pages with it): line(s) after it start the next page
                var parts = line.Split('\f');
                for (int i = 0; i < parts.Length; i++)
                {
                    // Each form feed starts a new page. Text after it on the same line opens that
                    // page.
                    if (i > 0) { pages.Add(cur); cur = new List<KeyValuePair<int, string>>(); }
                    cur.Add(new KeyValuePair<int, string>(no, parts[i].Replace('\t', ' ').TrimEnd()));
                }
                no++;
            }
            pages.Add(cur);
            // A trailing empty page left by a final form feed is dropped, so the page count is not
            // inflated.
            if (pages.Count > 1 && pages[pages.Count - 1].All(l => l.Value.Trim().Length == 0)) pages.RemoveAt(pages.Count - 1);
            doc.Pages = pages.Count;

            bool paged = pages.Count > 1;
            // repeated edge lines (header/footer): text that repeats on many pages at the margins
            var edgeCount = new Dictionary<string, int>();
            var headPage = new List<HashSet<int>>();    // per page: indices of the first/last three non-blank lines
            foreach (var pg in pages)
            {
                var nonblank = Enumerable.Range(0, pg.Count).Where(i => pg[i].Value.Trim().Length > 0).ToList();
                // Takes the first three and last three non-blank lines. On short pages these
                // overlap, and the set removes duplicates.
                var headRows = new HashSet<int>(nonblank.Take(3).Concat(nonblank.Skip(Math.Max(0, nonblank.Count - 3))));
                headPage.Add(headRows);
                // Distinct keys per page make the count a number of pages, not of occurrences.
                foreach (var key in headRows.SelectMany(i => GapRx.Split(pg[i].Value.Trim())).Select(NormKey).Distinct())
                    edgeCount[key] = edgeCount.TryGetValue(key, out var c) ? c + 1 : 1;
            }
            // a cell repeated on at least 8% of pages and at least 3 times counts as running head/footer
            int minRepeat = Math.Max(3, (int)Math.Ceiling(pages.Count * 0.08));
            // The threshold is max(3, ceil(8% of pages)). For 20 pages that is 3, for 100 pages 8.
            // A single-page text never strips anything.
            var repeated = paged ? new HashSet<string>(edgeCount.Where(kv => kv.Value >= minRepeat && kv.Key.Length > 0).Select(kv => kv.Key)) : new HashSet<string>();

            var heads = new HeadingTracker();
            for (int pi = 0; pi < pages.Count; pi++)
            {
                var pg = pages[pi];
                // strip repeated running head/footer from edge lines (without collapsing wide table cells)
                var stripped = new List<KeyValuePair<int, string>>();
                for (int j = 0; j < pg.Count; j++)
                {
                    var ln = pg[j].Value;
                    // heading lines are never stripped
                    var mm = HeadingRx.Match(ln);
                    // This is the same heading test as in ParsePage, so a heading line in the page
                    // margin is never stripped as a running head.
                    bool isHeading = mm.Success && !DotLeaderRx.IsMatch(ln) && LooksLikeHeadingTitle(GapRx.Split(mm.Groups[2].Value.Trim())[0]) && !Regex.IsMatch(mm.Groups[2].Value.Trim(), @"\s\d+$");
                    if (headPage[pi].Contains(j) && repeated.Count > 0 && !isHeading)
                    {
                        var cells = GapRx.Split(ln.Trim()).ToList();
                        var kept = cells.Where(cell => !repeated.Contains(NormKey(cell))).ToList();
                        // If every cell repeats, the line is blanked, which later closes any open
                        // paragraph. If none repeat, the line is kept as is. Otherwise the indent
                        // is kept and the surviving cells are joined with four spaces, so GapRx
                        // still splits them into cells.
                        ln = kept.Count == 0 ? "" : kept.Count == cells.Count ? ln : new string(' ', ln.Length - ln.TrimStart().Length) + string.Join("    ", kept);
                    }
                    stripped.Add(new KeyValuePair<int, string>(pg[j].Key, ln));
                }

                // A skipped contents page still counts in doc.Pages, and the note uses the 1-based
                // page number.
                if (IsTocPage(stripped)) { doc.Notes.Add("page " + (pi + 1) + ": table of contents skipped"); continue; }
                // One tracker is shared by all pages, so heading numbering continues across page
                // breaks. Page is null when there is only one page.
                ParsePage(stripped, paged ? pi + 1 : (int?)null, doc.Blocks, heads);
            }
            // Joining runs after all pages, because the split usually falls across a page break.
            doc.Blocks = JoinBrokenParagraphs(doc.Blocks);
            return doc;
        }

        #region paragraph joining

        /// <summary>
        /// Paragraphs that a page break cut in half: a previous paragraph without terminal punctuation and a following one
        /// starting with a lowercase letter belong together. The second piece is attached to the first even past
        /// blocks in between (a running head or a table), up to four blocks and one page away. Headings and list items
        /// in between stop the search.
        /// </summary>
        internal static List<SpecBlock> JoinBrokenParagraphs(List<SpecBlock> blocks)
        {
            var res = new List<SpecBlock>();
            for (int i = 0; i < blocks.Count; i++)
            {
                var b = blocks[i];
                res.Add(b);
                if (b.Kind != "para" && b.Kind != "item") continue;
                // A paragraph ending in . ! ? : ; or … is complete and never takes a continuation.
                if (Regex.IsMatch(b.Text, @"[.!?:;…]$")) continue;
                for (int j = i + 1; j < blocks.Count && j <= i + 4; j++)
                {
                    var c = blocks[j];
                    if (c.Kind == "heading" || c.Kind == "item") break;
                    // A candidate more than one page after the paragraph stops the search.
                    if (c.Page.HasValue && b.Page.HasValue && c.Page > b.Page + 1) break;
                    // Rows and subheadings are stepped over, and they stay in the output after the
                    // joined paragraph.
                    if (c.Kind != "para") continue;
                    // The first paragraph met must start lowercase, otherwise the search stops.
                    if (c.Text.Length == 0 || !char.IsLower(c.Text[0])) break;
                    b.Text = JoinLine(b.Text, c.Text);
                    for (int k = i + 1; k < j; k++) res.Add(blocks[k]);
                    // The absorbed block is skipped. Each paragraph takes at most one
                    // continuation.
                    i = j;
                    break;
                }
            }
            return res;
        }

        #endregion
        /// <summary>
        /// A page of the document's table of contents ("1.1 ... 7" with dot leaders): its numbers would
        /// interleave with the chapter headings and pollute the whole heading spine. Detected within the page.
        /// </summary>
        private static bool IsTocPage(List<KeyValuePair<int, string>> lines)
        {
            var ne = lines.Where(l => l.Value.Trim().Length > 0).ToList();
            if (ne.Count < 4) return false;
            // A page is a contents page when at least 40% of its non-blank lines have dot leaders
            // and end in a digit. For 10 lines that means 4 matches. Pages with fewer than 4 lines
            // never qualify.
            return ne.Count(l => DotLeaderRx.IsMatch(l.Value) && Regex.IsMatch(l.Value, @"\d\s*$")) >= ne.Count * 0.4;
        }

        /// <summary>"21.2    4" is a running head "section  pageNo", not the start of paragraph 21.2.</summary>
        private static bool LooksLikeHeadingTitle(string title)
        {
            title = title.Trim();
            if (title.Length < 2 || title.Length > 120) return false;
            if (DotLeaderRx.IsMatch(title)) return false;
            // More than two gap-separated cells look like a table row, not a title.
            if (GapRx.IsMatch(title) && GapRx.Split(title).Length > 2) return false;
            // Trailing sentence punctuation marks body text rather than a title.
            if (Regex.IsMatch(title, @"[.;,:]$")) return false;
            if (Regex.IsMatch(title, @"\s\d+$")) return false;   // running head: ends with the page number
            return true;
        }

        private static void ParsePage(List<KeyValuePair<int, string>> lines, int? page, List<SpecBlock> blocks, HeadingTracker heads)
        {
            SpecBlock open = null;
            int openLines = 0;
            // table: consecutive rows with ≥2 cells
            var tableRows = new List<SpecBlock>();

            void Close()
            {
                if (open != null)
                {
                    // Whitespace is collapsed before the emptiness check, so blank-only blocks are
                    // never added or counted.
                    open.Text = Collapse(open.Text);
                    if (open.Text.Length > 0)
                    {
                        // a short one-line paragraph is a sub-heading ("Discrete Input Status", "Current Status Word", "Discrete Commands")
                        if (open.Kind == "para" && openLines == 1 && IsSubheading(open.Text)) open.Kind = "subheading";
                        blocks.Add(open);
                        // Counts emitted blocks so a repeated heading number can tell whether it
                        // directly follows its heading.
                        heads.BlocksSinceHeading++;
                    }
                }
                open = null; openLines = 0;
            }

            foreach (var ln in lines)
            {
                string raw = ln.Value;
                // the indent is kept in raw for the heading/list patterns; paragraph text is collapsed via Collapse().
                string t = raw.Trim();
                if (t.Length == 0) { Close(); continue; }

                // heading: "2.3.5.8 ..." or "1.1 ..." NOT part of a table (dot leaders) and the title looks real.
                var hm = HeadingRx.Match(raw);
                if (hm.Success && !DotLeaderRx.IsMatch(raw) && LooksLikeHeadingTitle(GapRx.Split(hm.Groups[2].Value.Trim())[0])
                    && !Regex.IsMatch(hm.Groups[2].Value.Trim(), @"\s\d+$"))
                {
                    string numTxt = hm.Groups[1].Value;
                    int acc = heads.Accept(HeadingTracker.Parse(numTxt));
                    // Only the first gap-separated cell is the title, so trailing columns on the
                    // line are dropped.
                    string title = Collapse(GapRx.Split(hm.Groups[2].Value.Trim())[0]);
                    // the heading number accepts only a continuation of the numbering: table values such as "206",
                    // "1.95", "1.100" would otherwise report empty chapters and break the requirement attribution
                    if (acc == 1)
                    {
                        // A heading ends the open paragraph and the current table, so the next row
                        // is a header row again.
                        Close(); tableRows.Clear();
                        // Level is the number of dot-separated parts: "2.3.5" → 3.
                        var hb = new SpecBlock { Kind = "heading", Number = numTxt, Level = numTxt.Count(c => c == '.') + 1, Text = title, Page = page, Line = ln.Key };
                        blocks.Add(hb);
                        heads.Last = HeadingTracker.Parse(numTxt); heads.LastBlock = hb; heads.BlocksSinceHeading = 0;
                        heads.Count++;
                        continue;
                    }
                    // a repeat of the last heading number right after it: a longer title replaces the one cut short
                    if (acc == 2)
                    {
                        Close();
                        // A repeated number replaces the title only when nothing was emitted since
                        // the heading and the new title is longer. Otherwise the line is dropped.
                        if (heads.BlocksSinceHeading != 0 || heads.LastBlock == null || title.Length <= heads.LastBlock.Text.Length) continue;
                        heads.LastBlock.Text = title;
                        continue;
                    }
                }
                var bm = BulletRx.Match(raw);
                // Bullets are tried first, so a bullet line is never also read as a numbered item.
                var nm = bm.Success ? null : NumItemRx.Match(raw);
                if (bm.Success || (nm != null && nm.Success))
                {
                    Close(); tableRows.Clear();
                    var mm = bm.Success ? bm : nm;
                    open = new SpecBlock { Kind = "item", Marker = mm.Groups[1].Value, Text = mm.Groups[2].Value, Page = page, Line = ln.Key };
                    openLines = 1;
                    continue;
                }
                var cells = GapRx.Split(t);
                // A row needs 3+ cells, or exactly 2 cells of ≤ 40 characters each whose first
                // cell does not end in a comma. Wrapped prose with a wide gap therefore stays a
                // paragraph.
                bool tableish = cells.Length >= 3 || (cells.Length == 2 && cells.All(x => x.Length <= 40) && !Regex.IsMatch(cells[0], @"[,]$"));
                if (tableish)
                {
                    // a two-cell line right after an open list item is a continuation of that item, not the start of a new table
                    if (open == null || openLines == 0 || open.Kind != "item" || cells.Length >= 3)
                    {
                        Close();
                        var r = new SpecBlock { Kind = "row", Cells = cells.Select(Collapse).ToList(), Text = string.Join(" | ", cells.Select(Collapse)), Page = page, Line = ln.Key };
                        // The first row after the table was cleared is the header row.
                        r.HeaderRow = tableRows.Count == 0;
                        tableRows.Add(r); blocks.Add(r); heads.BlocksSinceHeading++;
                        continue;
                    }
                }

                // a one-cell lowercase line right after a table row continues that row's last cell
                if (open == null && tableRows.Count > 0 && blocks.Count > 0 && ReferenceEquals(blocks[blocks.Count - 1], tableRows[tableRows.Count - 1])
                    && cells.Length == 1 && char.IsLower(t[0]))
                {
                    var tr2 = tableRows[tableRows.Count - 1];
                    // Only the last cell grows, and Text is rebuilt so it matches Cells.
                    tr2.Cells[tr2.Cells.Count - 1] = JoinLine(tr2.Cells[tr2.Cells.Count - 1], Collapse(t));
                    tr2.Text = string.Join(" | ", tr2.Cells);
                    continue;
                }

                // Any plain text line ends the table, so a later row starts a new table.
                tableRows.Clear();
                if (open == null)
                {
                    open = new SpecBlock { Kind = "para", Text = t, Page = page, Line = ln.Key };
                    openLines = 1;
                }
                else
                {
                    open.Text = JoinLine(open.Text, t);
                    openLines++;
                }
            }
            Close();
        }

        internal static string JoinLine(string a, string b)
        {
            // hyphenation across a line: "регла-" + "мент" → "регламент"
            if (a.EndsWith("-") && a.Length > 1 && char.IsLetter(a[a.Length - 2]) && b.Length > 0 && char.IsLower(b[0]))
                return a.Substring(0, a.Length - 1) + b;
            return a + " " + b;
        }

        internal static string Collapse(string s)
        {
            return System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\s+", " ").Trim();
        }

        private static bool IsSubheading(string t)
        {
            // A subheading has 3..70 characters, starts with a capital, has no closing punctuation
            // and has at most 9 words.
            return t.Length >= 3 && t.Length <= 70 && char.IsUpper(t[0])
                && !Regex.IsMatch(t, @"[.;,:!?]$")
                && t.Split(' ').Length <= 9;
        }

        // ---------------- markdown ----------------

        internal static SpecDocument ReadMarkdown(string text)
        {
            var doc = new SpecDocument { Extractor = "markdown" };
            var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            var counters = new int[7];
            SpecBlock open = null;
            bool inCode = false;
            int tableRow = 0;
            Action close = () => { if (open != null) { open.Text = Collapse(open.Text); if (open.Text.Length > 0) doc.Blocks.Add(open); } open = null; };

            for (int i = 0; i < lines.Length; i++)
            {
                var raw = lines[i];
                int ln = i + 1;
                var t = raw.Trim();
                // A fence toggles code mode, and fenced lines are dropped. An unclosed fence drops
                // the rest of the file.
                if (t.StartsWith("```") || t.StartsWith("~~~")) { close(); inCode = !inCode; continue; }
                if (inCode) continue;
                // A blank line ends the paragraph and makes the next table row a header.
                if (t.Length == 0) { close(); tableRow = 0; continue; }
                var hm = Regex.Match(t, @"^(#{1,6})\s+(.*?)\s*#*\s*$");
                if (hm.Success)
                {
                    close(); tableRow = 0;
                    int level = hm.Groups[1].Value.Length;
                    string title = hm.Groups[2].Value.Trim();
                    // a numbered head ("1.1 …") carries its own number, otherwise the hash depth is used
                    var nm = Regex.Match(title, @"^(\d{1,2}(?:\.\d{1,3}){0,5})\.?\s+(.+)$");
                    string num;
                    if (nm.Success)
                    {
                        num = nm.Groups[1].Value;
                        title = nm.Groups[2].Value;
                        var np = HeadingTracker.Parse(num);
                        level = np.Length;
                        // An explicit number resets the counters. "## 3.2 Power" gives level 2,
                        // and a following "###" without a number becomes 3.2.1.
                        for (int k = 1; k <= 6; k++) counters[k] = k <= np.Length ? np[k - 1] : 0;
                    }
                    else
                    {
                        counters[level]++;
                        for (int k = level + 1; k <= 6; k++) counters[k] = 0;
                        // Skipped levels count as 1, so a "###" at the start of a document becomes
                        // "1.1.1".
                        num = string.Join(".", Enumerable.Range(1, level).Select(k => Math.Max(counters[k], 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    doc.Blocks.Add(new SpecBlock { Kind = "heading", Level = level, Number = num, Text = StripMd(title), Line = ln });
                    continue;
                }
                // table row: "| a | b |" with a delimiter line in between
                if (t.StartsWith("|"))
                {
                    close();
                    // The delimiter line is skipped without advancing tableRow, so the row above
                    // stays the only header.
                    if (Regex.IsMatch(t, @"^\|?\s*:?-{2,}")) continue;
                    var cells = t.Trim('|').Split('|').Select(c => StripMd(c.Trim())).ToList();
                    doc.Blocks.Add(new SpecBlock { Kind = "row", Cells = cells, Text = string.Join(" | ", cells), Line = ln, HeaderRow = tableRow == 0 });
                    tableRow++;
                    continue;
                }
                // The raw line is matched so indented list items are recognised too.
                var mm = Regex.Match(raw, @"^\s*([-*+]|\d{1,3}[.)])\s+(.*)$");
                if (mm.Success) { close(); open = new SpecBlock { Kind = "item", Marker = mm.Groups[1].Value, Text = StripMd(mm.Groups[2].Value), Line = ln }; continue; }
                if (t.StartsWith(">")) t = t.TrimStart('>').Trim();
                if (open == null) open = new SpecBlock { Kind = "para", Text = StripMd(t), Line = ln };
                else open.Text = JoinLine(open.Text, StripMd(t));
            }
            close();
            return doc;
        }

        private static string StripMd(string s)
        {
            // Images are handled before links so "![alt](x)" leaves "alt", not "!alt".
            s = Regex.Replace(s ?? "", @"!\[([^\]]*)\]\([^)]*\)", "$1");
            s = Regex.Replace(s, @"\[([^\]]+)\]\([^)]*\)", "$1");
            s = Regex.Replace(s, @"(\*\*|__)(.+?)\1", "$2");
            // Single-asterisk emphasis is removed only when not touching word characters, so
            // "2*3*4" stays as written.
            s = Regex.Replace(s, @"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])", "$1");
            s = Regex.Replace(s, @"`([^`]*)`", "$1");
            return s;
        }

        // ---------------- docx ----------------

        internal static SpecDocument ReadDocx(string path)
        {
            using (var fs = File.OpenRead(path)) return ReadDocx(fs);
        }

        internal static SpecDocument ReadDocx(Stream stream)
        {
            var doc = new SpecDocument { Type = "docx", Extractor = "docx" };
            // leaveOpen is true, so the caller's stream stays open. The path overload disposes it
            // itself.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read, true))
            {
                // A zip without word/document.xml is rejected as not being a Word document.
                XDocument main = ReadXml(zip, "word/document.xml") ?? throw new InvalidDataException("not a Word document (word/document.xml missing)");
                var styles = ReadXml(zip, "word/styles.xml");
                ReadXml(zip, "word/numbering.xml");

                // style → heading level / list behaviour
                var headStyle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var numbUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (styles != null)
                    foreach (var s in styles.Descendants(W + "style"))
                    {
                        var id = (string)s.Attribute(W + "styleId");
                        if (id == null) continue;
                        var name = ((string)s.Element(W + "name")?.Attribute(W + "val") ?? "").ToLowerInvariant();
                        // A style name such as "heading 2" gives level 2, whatever the style id
                        // is.
                        var mh = Regex.Match(name, @"^heading\s*(\d)$");
                        if (mh.Success) headStyle[id] = int.Parse(mh.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                        else if (Regex.IsMatch(id, @"^(heading|berschrift|titre|заголовок)\s*\d$", RegexOptions.IgnoreCase)) headStyle[id] = int.Parse(id.Substring(id.Length - 1), System.Globalization.CultureInfo.InvariantCulture);
                        else { var ol = s.Element(W + "pPr")?.Element(W + "outlineLvl")?.Attribute(W + "val"); if (ol != null && int.TryParse((string)ol, out var o) && o < 9) headStyle[id] = o + 1; }
                        // Styles carrying their own numbering mark their paragraphs as list items.
                        if (s.Element(W + "pPr")?.Element(W + "numPr") != null) numbUsed.Add(id);
                    }

                int[] counters = new int[10];
                int page = 1;
                int r = 0;
                foreach (var body in main.Root.Element(W + "body")?.Elements() ?? Enumerable.Empty<XElement>())
                {
                    if (body.Name == W + "p")
                    {
                        // Any paragraph between two tables, even an empty one, makes the next
                        // table's first row a header.
                        r = 0;
                        int breaks = body.Descendants().Count(x => x.Name == W + "lastRenderedPageBreak" || (x.Name == W + "br" && (string)x.Attribute(W + "type") == "page"));
                        // A break before any text puts the paragraph on the new page. A break
                        // after text leaves it on the old one. From page 3 with one break
                        // mid-paragraph, atPara is 3 and page becomes 4.
                        int atPara = page + ((breaks > 0 && ParaStartsWithBreak(body)) ? breaks : 0);
                        page += breaks;
                        var pPr = body.Element(W + "pPr");
                        string text = ParaText(body);
                        // Empty paragraphs are skipped only after their breaks were counted, so
                        // page numbers stay aligned.
                        if (text.Length == 0) continue;
                        string styleId = (string)pPr?.Element(W + "pStyle")?.Attribute(W + "val");
                        var outline = pPr?.Element(W + "outlineLvl")?.Attribute(W + "val");
                        int level = 0;
                        // The paragraph style wins over direct outline formatting. outlineLvl is
                        // 0-based, so 0 means level 1.
                        if (styleId != null && headStyle.TryGetValue(styleId, out var hs)) level = hs;
                        else if (outline != null && int.TryParse((string)outline, out var ol) && ol < 9) level = ol + 1;
                        if (level > 0 && level <= 9)
                        {
                            // a numbered heading carries its number explicitly; otherwise the level counters are used
                            var mnum = Regex.Match(text, @"^(\d{1,2}(?:\.\d{1,3}){0,5})\.?\s+(.+)$");
                            string num;
                            // An explicit number overwrites all counters, so later unnumbered
                            // headings continue from it. The level then comes from the number's
                            // depth, not the style.
                            if (mnum.Success) { num = mnum.Groups[1].Value; text = mnum.Groups[2].Value; var np = HeadingTracker.Parse(num); for (int k = 1; k <= 9; k++) counters[k] = k <= np.Length ? np[k - 1] : 0; level = np.Length; }
                            else { counters[level]++; for (int k = level + 1; k <= 9; k++) counters[k] = 0; num = string.Join(".", Enumerable.Range(1, level).Select(k => Math.Max(counters[k], 1).ToString(System.Globalization.CultureInfo.InvariantCulture))); }
                            doc.Blocks.Add(new SpecBlock { Kind = "heading", Level = level, Number = num, Text = text, Page = atPara });
                        }
                        else
                        {
                            // A paragraph is an item if it has direct numbering, a style with
                            // numbering, or a style id containing "list".
                            bool isItem = pPr?.Element(W + "numPr") != null || (styleId != null && (numbUsed.Contains(styleId) || Regex.IsMatch(styleId, @"list", RegexOptions.IgnoreCase)));
                            doc.Blocks.Add(new SpecBlock { Kind = isItem ? "item" : "para", Marker = isItem ? "•" : null, Text = text, Page = atPara });
                        }
                    }
                    else if (body.Name == W + "tbl")
                    {
                        foreach (var tr in body.Elements(W + "tr"))
                        {
                            var cells = tr.Elements(W + "tc").Select(tc => Collapse(string.Join(" ", tc.Elements(W + "p").Select(ParaText)))).ToList();
                            // Empty rows are skipped without advancing r, so the header flag stays
                            // with the first non-empty row.
                            if (cells.All(c => c.Length == 0)) continue;
                            // All rows take the page where the table starts. Breaks inside the
                            // table are added only after it.
                            doc.Blocks.Add(new SpecBlock { Kind = "row", Cells = cells, Text = string.Join(" | ", cells), Page = page, HeaderRow = r == 0 || tr.Element(W + "trPr")?.Element(W + "tblHeader") != null });
                            r++;
                        }
                        page += body.Descendants(W + "lastRenderedPageBreak").Count();
                    }
                }
                // Pages is the page counter reached, one more than the number of breaks seen.
                doc.Pages = page;
            }
            doc.Notes.Add("DOCX page numbers come from the page breaks Word stored when the file was last saved (approximate)");
            return doc;
        }

        private static bool ParaStartsWithBreak(XElement p)
        {
            foreach (var x in p.Descendants())
            {
                if (x.Name == W + "t" && ((string)x).Trim().Length > 0) return false;
                // Returns true only when a page break comes before any non-blank text run.
                if (x.Name == W + "lastRenderedPageBreak" || (x.Name == W + "br" && (string)x.Attribute(W + "type") == "page")) return true;
            }
            return false;
        }

        private static string ParaText(XElement p)
        {
            var sb = new StringBuilder();
            foreach (var x in p.Descendants())
            {
                // Tabs and ordinary line breaks become spaces. Page breaks add no text. A
                // non-breaking hyphen becomes '-'.
                if (x.Name == W + "t") sb.Append((string)x);
                else if (x.Name == W + "tab") sb.Append(' ');
                else if (x.Name == W + "br" && (string)x.Attribute(W + "type") != "page") sb.Append(' ');
                else if (x.Name == W + "noBreakHyphen") sb.Append('-');
            }
            return Collapse(sb.ToString());
        }

        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        private static XDocument ReadXml(ZipArchive zip, string name)
        {
            var e = zip.GetEntry(name);
            if (e == null) return null;
            using (var s = e.Open()) return XDocument.Load(s);
        }
    }
}
