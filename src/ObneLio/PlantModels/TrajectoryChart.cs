/*
 * Renders a TraceTable of time-stamped samples as a standalone SVG chart and writes it beside a
 * CSV export of the same table. RenderSvg separates channels that t.IsDigital accepts from the
 * rest, which are analog. It groups the analog ones into panels, either from ChartOptions.Panels
 * or through AutoPanels. It computes the whole vertical layout first, then writes elements in
 * paint order: window shading, legends, grids, limit lines, traces, failure marks, digital lanes
 * and the time axis. One x-mapping over [0, t1] is shared by everything, while each panel builds
 * its own y-mapping. WriteFiles creates the target directory and writes both files, and SafeName
 * reduces an id to a usable file-name stem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using ObneLio.PlantModels;

namespace ObneLio.PlantModels
{
    // Optional: turn a TraceTable into CSV + an SVG trajectory chart with engineering units,
    // one panel per ~unit of data. Deliberately dependency-free: the SVG is built as plain text
    // so you can open it in any browser and edit it in Inkscape/Illustrator for a paper or report.
    internal static class TrajectoryChart
    {
        /// <summary>
        /// Pixels reserved left of the plot for y tick labels and lane names; the plot width is the
        /// SVG width minus Left and Right.
        /// </summary>
        private const int Left = 150;
        private const int Right = 24;
        /// <summary>
        /// Y of the first layout row; the title, subtitle and window-tag rows stack below it.
        /// </summary>
        private const int Top0 = 8;

        /// <summary>
        /// Invariant culture keeps a dot as the decimal separator in every SVG attribute, whatever
        /// the machine locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros, e.g. 12.3456 gives "12.35" and 4.0
        /// gives "4"; used for coordinates.
        /// </summary>
        private static string F(double v) { return Math.Round(v, 2).ToString("0.##", IC); }
        /// <summary>
        /// One decimal is enough for the dense path data of analog traces and keeps the file small.
        /// </summary>
        private static string F1(double v) { return Math.Round(v, 1).ToString("0.#", IC); }
        /// <summary>
        /// Encodes &amp;, &lt; and quotes so names can go into SVG text and attributes; null
        /// becomes empty text.
        /// </summary>
        private static string X(string s) { return WebUtility.HtmlEncode(s ?? ""); }

        // Okabe-Ito: distinguishable under common colour-vision deficiencies.
        internal static readonly string[] Palette = { "#0072B2", "#D55E00", "#009E73", "#CC79A7",
                                                      "#E69F00", "#56B4E9", "#8C564B", "#000000",
                                                      "#7F7F7F", "#6A3D9A" };
        /// <summary>
        /// Matches a standalone T token bounded on the left by the start or one of '.', '_' or ':'
        /// and on the right by '_' or the end, an embedded _T_, or any name containing temp,
        /// ignoring case; e.g. "Zone1.T" matches.
        /// </summary>
        private static readonly Regex TempRx = new Regex(@"(^|[._:])T(_|$)|_T_|temp", RegexOptions.IgnoreCase);
        private static readonly Regex RhRx = new Regex(@"(^|[._:])RH(_|$)|_RH_|humid", RegexOptions.IgnoreCase);
        private static readonly Regex Co2Rx = new Regex(@"co2", RegexOptions.IgnoreCase);

        // Engineering-unit family of an analog channel (°C / % RH / ppm), or null.
        internal static string UnitClass(string name)
        {
            // The six-character "model:" prefix is stripped so a model series classifies like its
            // measured channel. CO2 is tested first, then RH, then temperature, so a name
            // containing both co2 and temp counts as co2.
            string n = name.StartsWith("model:", StringComparison.OrdinalIgnoreCase) ? name.Substring(6) : name;
            if (Co2Rx.IsMatch(n)) return "co2";
            if (RhRx.IsMatch(n)) return "rh";
            if (TempRx.IsMatch(n)) return "temp";
            return null;
        }

        /// <summary>
        /// The range hi - lo, but at least 10% of the larger magnitude and at least 1e-6. For
        /// example, lo = hi = 20 gives 2, so flat signals never make the ratio divisor zero.
        /// </summary>
        private static double Span(double lo, double hi)
        {
            return Math.Max(hi - lo, Math.Max(0.1 * Math.Max(Math.Abs(lo), Math.Abs(hi)), 1e-6));
        }

        // One panel per engineering unit, then split where scales diverge by more than 4x
        // (a heater trace must not be flattened to a line by a 0-100 % RH panel).
        internal static List<List<string>> AutoPanels(TraceTable t, IList<string> analog, int maxPanels)
        {
            // A greedy single pass in input order, with no regrouping afterwards. For each
            // candidate group, the ratio is the merged range divided by the wider of the two
            // spans. For example, a signal at 60..65 against a group at 20..25 gives 45 / 6.5 ≈
            // 6.9, so it starts a new group. A signal at 0..5 against a group at 0..100 gives 100
            // / 100 = 1, so it joins.
            var groups = new List<PanelGroup>();
            foreach (string n in analog)
            {
                // NaN samples are ignored; an empty or all-NaN column counts as the range 0..0.
                var vals = t.Column(n).Where(v => !double.IsNaN(v)).ToList();
                double lo = vals.Count == 0 ? 0 : vals.Min(), hi = vals.Count == 0 ? 0 : vals.Max();
                PanelGroup best = null; double bestRatio = double.MaxValue; string cls = UnitClass(n);
                // Only groups of the same unit class are candidates, and null matches null. A
                // group is closed once it holds six signals.
                foreach (PanelGroup g in groups.Where(x => x.Signals.Count < 6 && x.Class == cls))
                {
                    double ratio = (Math.Max(hi, g.Hi) - Math.Min(lo, g.Lo)) / Math.Max(Span(lo, hi), Span(g.Lo, g.Hi));
                    // The lowest ratio not above 4 wins; on a tie the earlier group is kept.
                    if (ratio <= 4 && ratio < bestRatio) { best = g; bestRatio = ratio; }
                }
                // Once the panel budget is used up, the signal goes to the group with the lowest
                // ratio regardless of class or size, so no new group is created.
                if (best == null && groups.Count >= maxPanels)
                    best = groups.OrderBy(g => (Math.Max(hi, g.Hi) - Math.Min(lo, g.Lo)) / Math.Max(Span(lo, hi), Span(g.Lo, g.Hi))).First();
                if (best == null)
                {
                    best = new PanelGroup { Lo = lo, Hi = hi, Class = cls };
                    groups.Add(best);
                }
                // The group's range widens to the union, so later signals are compared against
                // everything already in it.
                best.Lo = Math.Min(best.Lo, lo);
                best.Hi = Math.Max(best.Hi, hi);
                best.Signals.Add(n);
            }
            return groups.Select(g => g.Signals).ToList();
        }

        private sealed class PanelGroup
        {
            /// <summary>
            /// Lo and Hi hold the union of the members' non-NaN ranges; Class is the unit class of
            /// the signal that founded the group.
            /// </summary>
            public double Lo, Hi;
            public string Class;
            public readonly List<string> Signals = new List<string>();
        }

        // Round axis ticks (1/2/5 x 10^k steps) covering [lo, hi].
        internal static List<double> NiceTicks(double lo, double hi, int target = 5)
        {
            // NaN bounds yield no ticks, and callers then keep their own range.
            if (double.IsNaN(lo) || double.IsNaN(hi)) return new List<double>();
            // A zero-width range is widened by one unit on each side so Log10 gets a positive
            // argument.
            if (hi - lo < 1e-12) { lo -= 1; hi += 1; }
            double raw = (hi - lo) / Math.Max(1, target);
            double mag = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double norm = raw / mag;
            // Step is 1, 2, 5 or 10 times the decade of the raw step. For example, lo 0, hi 23 and
            // target 5 give raw 4.6 and norm 4.6, hence step 5 and ticks 0, 5, 10, 15, 20.
            double step = (norm < 1.5 ? 1 : norm < 3 ? 2 : norm < 7 ? 5 : 10) * mag;
            var ticks = new List<double>();
            // Ticks start at the first multiple of step at or above lo and stop at hi, with 1e-9
            // tolerances against rounding. A value within a billionth of a step of zero is snapped
            // to exactly 0 so it prints as 0.
            for (double v = Math.Ceiling(lo / step - 1e-9) * step; v <= hi + step * 1e-9; v += step)
                ticks.Add(Math.Abs(v) < step * 1e-9 ? 0 : v);
            return ticks;
        }

        // Time ticks in engineering units (s / min / h) spanning [0, spanMs].
        internal static List<double> TimeTicks(double spanMs, out double unitMs, out string unit, int target = 8)
        {
            // Hours are used from 3 h (1.08e7 ms), minutes from 3 min, otherwise seconds. For
            // example, a 600000 ms span picks minutes, and NiceTicks(0, 10, 8) gives step 1, so
            // ticks fall every 60000 ms.
            double u = spanMs >= 1.08e7 ? 3.6e6 : (spanMs >= 180e3 ? 60e3 : 1e3);
            unitMs = u;
            unit = unitMs == 3.6e6 ? "h" : (unitMs == 60e3 ? "min" : "s");
            // Ticks are rounded in the chosen unit and converted back to milliseconds; negative
            // ones are dropped.
            return NiceTicks(0, spanMs / u, target).Where(v => v >= 0).Select(v => v * u).ToList();
        }

        // Print name for a signal; CSV and model-series keys (and the tooltips) stay the
        // exported NB names.
        private static string Label(ChartOptions o, string n)
        {
            string l;
            // Falls back to the raw name when there are no options, no label map or no entry.
            return o?.Labels != null && o.Labels.TryGetValue(n, out l) ? l : n;
        }

        /// <summary>
        /// Keeps the tail of a long name. For example, max 10 on a 15-character name gives "…" plus
        /// the last 9 characters, 10 in all.
        /// </summary>
        private static string Short(string s, int max) { return s.Length > max ? "…" + s.Substring(s.Length - max + 1) : s; }

        // Whole chart as one SVG document: window shading, analog panels with legends and
        // limit lines, digital lanes, failure markers and the time axis.
        public static string RenderSvg(TraceTable t, IList<ChartWindow> windows = null, ChartOptions o = null)
        {
            // Both optional arguments default to empty, so a bare table still renders.
            o = o ?? new ChartOptions();
            windows = windows ?? new List<ChartWindow>();
            var sb = new StringBuilder();
            // A 400 px floor keeps plotW positive, since 400 - 150 - 24 = 226.
            int width = Math.Max(400, o.Width);
            int plotW = width - Left - Right;
            // The time axis always starts at 0. An empty table starts with t1 = 1 ms, any later
            // window end extends t1, and a degenerate span becomes 1000 ms so xp never divides by
            // zero.
            double t0 = 0, t1 = t.Count > 0 ? t.T[t.Count - 1] : 1;
            foreach (ChartWindow w in windows) t1 = Math.Max(t1, w.EndMs);
            if (t1 - t0 < 1e-9) t1 = t0 + 1000;
            Func<double, double> xp = ms => Left + (ms - t0) / (t1 - t0) * plotW;

            // Every channel that is not digital is analog, so each name lands in exactly one of
            // the two lists.
            List<string> digital = t.Names.Where(t.IsDigital).ToList();
            List<string> analog = t.Names.Where(n => !digital.Contains(n)).ToList();

            List<List<string>> panels;
            if (o.Panels != null && o.Panels.Count > 0)
            {
                // Explicit panels keep only names matching an analog channel, ignoring case;
                // unknown or digital names are dropped, and panels left empty are removed.
                panels = o.Panels.Select(p => p.Where(n => analog.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList())
                                 .Where(p => p.Count > 0).ToList();
                // Analog channels not placed explicitly are auto-grouped into the remaining
                // budget. The budget is at least one more panel even when the explicit panels
                // already reach MaxPanels.
                var rest = analog.Where(n => !panels.Any(p => p.Contains(n, StringComparer.OrdinalIgnoreCase))).ToList();
                if (rest.Count > 0) panels.AddRange(AutoPanels(t, rest, Math.Max(1, o.MaxPanels - panels.Count)));
            }
            else panels = AutoPanels(t, analog, Math.Max(1, o.MaxPanels));

            // Colours are assigned by position, analog channels first, cycling through the ten
            // palette entries. The lookup ignores case, so names spelled differently in
            // ChartOptions.Panels still find their colour.
            var colors = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int colorIndex = 0;
            foreach (string n in analog.Concat(digital)) colors[n] = Palette[colorIndex++ % Palette.Length];

            // --- layout ---
            int y = Top0;
            // Every y position is computed before any SVG is written, because the root element
            // needs the total height.
            int titleH = string.IsNullOrEmpty(o.Title) ? 0 : 22;
            int subH = string.IsNullOrEmpty(o.Subtitle) ? 0 : 16;
            // A 16 px row above the plots carries the window tags.
            int markH = windows.Count > 0 ? 16 : 0;
            y += titleH + subH + markH;
            int plotTop = y;
            var layout = new List<Tuple<List<string>, int, int, int>>();   // signals, legend top, plot top, plot bottom
            foreach (List<string> p in panels)
            {
                int legendTop = y;
                // Each panel gets legend rows of 16 px plus a 4 px gap, then PanelHeight, then 10
                // px of spacing. For example, 2 rows with PanelHeight 160 take 32 + 4 + 160 + 10 =
                // 206 px.
                y += LegendRows(p, o, plotW) * 16 + 4;
                layout.Add(Tuple.Create(p, legendTop, y, y + o.PanelHeight));
                y += o.PanelHeight + 10;
            }
            int lanesTop = y;
            // One lane of LaneHeight per digital channel, below all panels.
            y += digital.Count * o.LaneHeight;
            int plotBottom = y;
            int axisY = y + 4;
            // 34 px below the axis hold the tick labels and the caption.
            int height = axisY + 34;

            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(width).Append(' ').Append(height)
              .Append("\" width=\"").Append(width).Append("\" height=\"").Append(height)
              .Append("\" font-family=\"Segoe UI, Roboto, Arial, sans-serif\" font-size=\"11\" role=\"img\" aria-label=\"")
              .Append(X(o.Title ?? "trajectory")).Append("\">\n");
            sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"#ffffff\"/>\n");

            // The title and subtitle advance their own running y with the same heights the layout
            // reserved.
            int ty = Top0;
            if (titleH > 0)
            {
                sb.Append("<text x=\"").Append(Left).Append("\" y=\"").Append(ty + 15)
                  .Append("\" font-size=\"14\" font-weight=\"600\" fill=\"#1d2433\">").Append(X(o.Title)).Append("</text>\n");
                ty += titleH;
            }
            if (subH > 0)
                sb.Append("<text x=\"").Append(Left).Append("\" y=\"").Append(ty + 11)
                  .Append("\" fill=\"#5b6475\">").Append(X(o.Subtitle)).Append("</text>\n");

            // --- window shading ---
            int num = 0;
            foreach (ChartWindow w in windows)
            {
                num++;
                // The window is clipped to [t0, t1], and a 1.5 px minimum width keeps instant
                // windows visible.
                double x0 = xp(Math.Max(t0, w.StartMs));
                double x1 = Math.Max(x0 + 1.5, xp(Math.Min(t1, w.EndMs)));
                // Ok is three-valued: true is green, false is red and null is grey. Failed windows
                // are shaded a little more opaquely.
                string col = w.Ok == true ? "#1f7a3a" : (w.Ok == false ? "#b42318" : "#7f7f7f");
                string opacity = w.Ok == false ? "0.13" : "0.08";
                // Shading spans all panels and lanes and is written before them, so traces paint
                // over it; the title element gives a hover tooltip.
                sb.Append("<g><title>").Append(X(w.Label ?? "window")).Append("</title><rect x=\"").Append(F(x0))
                  .Append("\" y=\"").Append(plotTop).Append("\" width=\"").Append(F(x1 - x0)).Append("\" height=\"")
                  .Append(plotBottom - plotTop).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"").Append(opacity).Append("\"/>");
                sb.Append("<line x1=\"").Append(F(x0)).Append("\" x2=\"").Append(F(x0)).Append("\" y1=\"").Append(plotTop)
                  .Append("\" y2=\"").Append(plotBottom).Append("\" stroke=\"").Append(col)
                  .Append("\" stroke-opacity=\"0.5\" stroke-dasharray=\"2 2\"/></g>\n");
                // Labels of up to six characters are printed as the tag; longer or missing labels
                // fall back to the 1-based window number, e.g. "#3".
                string tag = w.Label != null && w.Label.Length <= 6 ? w.Label : "#" + num;
                sb.Append("<text x=\"").Append(F(x0 + 2)).Append("\" y=\"").Append(plotTop - 4).Append("\" fill=\"").Append(col)
                  .Append("\" font-size=\"10\">").Append(X(tag)).Append("</text>\n");
            }

            // --- analog panels ---
            foreach (var pl in layout)
            {
                List<string> sigs = pl.Item1;
                // The y range is the union of all non-NaN samples in the panel, widened to include
                // the Min and Max of windows that check any of its signals, so their limit lines
                // stay inside the plot.
                double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
                foreach (string n in sigs)
                    foreach (double v in t.Column(n))
                        if (!double.IsNaN(v)) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
                foreach (ChartWindow w in windows.Where(cw => cw.Signals.Any(s => sigs.Contains(s, StringComparer.OrdinalIgnoreCase))))
                {
                    if (w.Min.HasValue) { lo = Math.Min(lo, w.Min.Value); hi = Math.Max(hi, w.Min.Value); }
                    if (w.Max.HasValue) { lo = Math.Min(lo, w.Max.Value); hi = Math.Max(hi, w.Max.Value); }
                }
                // With no data and no limits, the range is 0..1.
                if (double.IsInfinity(lo)) { lo = 0; hi = 1; }
                // 6% padding on each side. A flat range gets max(0.5, 5% of |hi|) instead, e.g. a
                // constant 20 becomes 19..21.
                double pad = (hi - lo) * 0.06;
                if (pad < 1e-9) pad = Math.Max(0.5, Math.Abs(hi) * 0.05);
                lo -= pad; hi += pad;
                List<double> ticks = NiceTicks(lo, hi, 5);
                // Ticks lie inside the padded range, so this only widens the range if rounding
                // placed one outside; the range never shrinks.
                if (ticks.Count > 0) { lo = Math.Min(lo, ticks[0]); hi = Math.Max(hi, ticks[ticks.Count - 1]); }
                int top = pl.Item3, bot = pl.Item4;
                // Inverted so larger values sit higher in the panel.
                Func<double, double> yp = v => bot - (v - lo) / (hi - lo) * (bot - top);

                double lx = Left; int ly = pl.Item2 + 11;
                foreach (string n in sigs)
                {
                    string text = Short(Label(o, n), 48);
                    // Estimated entry width: 22 px for the swatch and gap, 6.2 px per character
                    // and 14 px spacing. LegendRows uses the same formula, so the rows drawn here
                    // match the rows reserved in the layout.
                    double lw = 22 + text.Length * 6.2 + 14;
                    // Wraps to a new row when an entry would overrun the right edge; the first
                    // entry of a row is always placed.
                    if (lx + lw > Left + plotW && lx > Left) { lx = Left; ly += 16; }
                    sb.Append("<line x1=\"").Append(F(lx)).Append("\" x2=\"").Append(F(lx + 16)).Append("\" y1=\"").Append(F(ly - 4))
                      .Append("\" y2=\"").Append(F(ly - 4)).Append("\" stroke=\"").Append(colors[n])
                      .Append("\" stroke-width=\"2.5\"/><text x=\"").Append(F(lx + 20)).Append("\" y=\"").Append(F(ly))
                      .Append("\" fill=\"#1d2433\">").Append(X(text)).Append("</text>\n");
                    lx += lw;
                }

                sb.Append("<rect x=\"").Append(Left).Append("\" y=\"").Append(top).Append("\" width=\"").Append(plotW)
                  .Append("\" height=\"").Append(bot - top).Append("\" fill=\"none\" stroke=\"#d9dee7\"/>\n");
                foreach (double v in ticks)
                {
                    if (v < lo - 1e-9 || v > hi + 1e-9) continue;
                    string gy = F(yp(v));
                    sb.Append("<line x1=\"").Append(Left).Append("\" x2=\"").Append(Left + plotW).Append("\" y1=\"").Append(gy)
                      .Append("\" y2=\"").Append(gy).Append("\" stroke=\"#eef0f4\"/>");
                    // The +3.5 offset centres the label vertically on its grid line.
                    sb.Append("<text x=\"").Append(Left - 6).Append("\" y=\"").Append(F(yp(v) + 3.5))
                      .Append("\" text-anchor=\"end\" fill=\"#5b6475\">").Append(X(TickText(v, ticks))).Append("</text>\n");
                }

                // limit lines of the windows that check a signal of this panel
                foreach (ChartWindow w in windows)
                {
                    // A window draws limits here when any of its checked signals is in this panel,
                    // coloured by the first such signal, or red when the window failed.
                    string sig = w.Signals.FirstOrDefault(s => sigs.Contains(s, StringComparer.OrdinalIgnoreCase));
                    if (sig == null) continue;
                    // Limit lines cover only the window's clipped time range.
                    string x0 = F(xp(Math.Max(t0, w.StartMs)));
                    string x1 = F(xp(Math.Min(t1, w.EndMs)));
                    foreach (double? limit in new[] { w.Min, w.Max })
                    {
                        if (!limit.HasValue) continue;
                        sb.Append("<line x1=\"").Append(x0).Append("\" x2=\"").Append(x1).Append("\" y1=\"").Append(F(yp(limit.Value)))
                          .Append("\" y2=\"").Append(F(yp(limit.Value))).Append("\" stroke=\"")
                          .Append(w.Ok == false ? "#b42318" : colors[sig])
                          .Append("\" stroke-width=\"1.2\" stroke-dasharray=\"6 3\"/>\n");
                    }
                }

                // Traces are written after the grid and limit lines so they sit on top.
                foreach (string n in sigs)
                    AppendAnalogPath(sb, t, n, colors[n], xp, yp, plotW);

                // A ring needs a failed window with a recorded time, value and signal, and that
                // signal must be in this panel; the remaining failures get the full-height line
                // further down.
                foreach (ChartWindow w in windows.Where(cw => cw.Ok == false && cw.FailMs.HasValue && cw.FailValue.HasValue
                                                              && cw.FailSignal != null
                                                              && sigs.Contains(cw.FailSignal, StringComparer.OrdinalIgnoreCase)))
                {
                    sb.Append("<circle cx=\"").Append(F(xp(w.FailMs.Value))).Append("\" cy=\"").Append(F(yp(w.FailValue.Value)))
                      .Append("\" r=\"5\" fill=\"none\" stroke=\"#b42318\" stroke-width=\"2\"><title>")
                      .Append(X(w.Label + ": " + w.FailSignal + " = " + TraceTable.Num(w.FailValue.Value) + " at " + FormatTime(w.FailMs.Value)))
                      .Append("</title></circle>\n");
                }
            }

            // --- digital lanes ---
            for (int i = 0; i < digital.Count; i++)
            {
                string n = digital[i];
                // High level sits 4 px below the lane top and low level 5 px above its bottom.
                int laneTop = lanesTop + i * o.LaneHeight;
                int yHigh = laneTop + 4;
                int yLow = laneTop + o.LaneHeight - 5;
                // Every other lane gets a light background band.
                if (i % 2 == 0)
                    sb.Append("<rect x=\"").Append(Left).Append("\" y=\"").Append(laneTop).Append("\" width=\"").Append(plotW)
                      .Append("\" height=\"").Append(o.LaneHeight).Append("\" fill=\"#f7f8fa\"/>");
                // The lane name is shortened to 23 characters; the tooltip shows the full exported
                // name.
                sb.Append("<text x=\"").Append(Left - 6).Append("\" y=\"").Append(laneTop + o.LaneHeight / 2 + 4)
                  .Append("\" text-anchor=\"end\" fill=\"").Append(colors[n]).Append("\"><title>").Append(X(n)).Append("</title>")
                  .Append(X(Short(Label(o, n), 23))).Append("</text>\n");

                double[] col = t.Column(n);
                var path = new StringBuilder();
                bool pen = false;
                int last = 0;
                for (int j = 0; j < t.Count; j++)
                {
                    // NaN lifts the pen, and the next valid sample starts a new subpath.
                    if (double.IsNaN(col[j])) { pen = false; continue; }
                    // Any value above 0.5 counts as on.
                    int yv = col[j] > 0.5 ? yHigh : yLow;
                    double x = xp(t.T[j]);
                    if (!pen) { path.Append('M').Append(F(x)).Append(' ').Append(yv); pen = true; }
                    else
                    {
                        // Step-after drawing: move horizontally at the old level to the new time,
                        // then vertically only if the level changed. For example, samples 0, 0, 1
                        // give M x0 low, H x1, H x2 V high.
                        path.Append('H').Append(F(x));
                        if (yv != last) path.Append('V').Append(yv);
                    }
                    last = yv;
                }
                if (path.Length > 0)
                    sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(colors[n])
                      .Append("\" stroke-width=\"1.8\"/>\n");

                // shade every run of "on" samples
                for (int j = 0; j < t.Count; j++)
                {
                    // Finds each maximal run of on samples; a NaN or off sample ends the run.
                    if (double.IsNaN(col[j]) || col[j] <= 0.5) continue;
                    int start = j;
                    while (j + 1 < t.Count && !double.IsNaN(col[j + 1]) && col[j + 1] > 0.5) j++;
                    // A run lasts until the next sample's time. A run ending at the table's last
                    // sample stops at that sample, and the 1 px minimum keeps it visible.
                    double xEnd = j + 1 < t.Count ? xp(t.T[j + 1]) : xp(t.T[j]);
                    sb.Append("<rect x=\"").Append(F(xp(t.T[start]))).Append("\" y=\"").Append(yHigh).Append("\" width=\"")
                      .Append(F(Math.Max(1, xEnd - xp(t.T[start])))).Append("\" height=\"").Append(yLow - yHigh)
                      .Append("\" fill=\"").Append(colors[n]).Append("\" fill-opacity=\"0.15\"/>");
                }
                sb.Append('\n');
            }

            // failures that cannot be pinned on an analog trace get a full-height line
            foreach (ChartWindow w in windows.Where(cw => cw.Ok == false && cw.FailMs.HasValue
                                                          && (cw.FailSignal == null
                                                              || digital.Contains(cw.FailSignal, StringComparer.OrdinalIgnoreCase)
                                                              || !cw.FailValue.HasValue)))
            {
                // This complements the ring filter: a failed window with a time gets a line here
                // when its signal is missing or digital, or its value is absent.
                string fx = F(xp(w.FailMs.Value));
                sb.Append("<line x1=\"").Append(fx).Append("\" x2=\"").Append(fx).Append("\" y1=\"").Append(plotTop)
                  .Append("\" y2=\"").Append(plotBottom).Append("\" stroke=\"#b42318\" stroke-width=\"1.5\"><title>")
                  .Append(X(w.Label + " failed at " + FormatTime(w.FailMs.Value))).Append("</title></line>\n");
            }

            // --- time axis ---
            double unitMs; string unit;
            List<double> timeTicks = TimeTicks(t1 - t0, out unitMs, out unit, 8);
            sb.Append("<line x1=\"").Append(Left).Append("\" x2=\"").Append(Left + plotW).Append("\" y1=\"").Append(axisY)
              .Append("\" y2=\"").Append(axisY).Append("\" stroke=\"#5b6475\"/>\n");
            // Tick values in display units are passed to TickText so the number of decimals
            // follows the step in that unit.
            List<double> scaled = timeTicks.Select(v => v / unitMs).ToList();
            foreach (double v in timeTicks)
            {
                // Ticks past the end of the span are skipped.
                if (v > t1 + 1e-9) continue;
                string tx = F(xp(t0 + v));
                sb.Append("<line x1=\"").Append(tx).Append("\" x2=\"").Append(tx).Append("\" y1=\"").Append(axisY)
                  .Append("\" y2=\"").Append(axisY + 4).Append("\" stroke=\"#5b6475\"/>");
                sb.Append("<text x=\"").Append(tx).Append("\" y=\"").Append(axisY + 16)
                  .Append("\" text-anchor=\"middle\" fill=\"#5b6475\">").Append(X(TickText(v / unitMs, scaled))).Append("</text>\n");
            }
            sb.Append("<text x=\"").Append(Left + plotW).Append("\" y=\"").Append(axisY + 30)
              .Append("\" text-anchor=\"end\" fill=\"#5b6475\">PLC time (virtual), ").Append(unit).Append("</text>\n");
            sb.Append("</svg>\n");
            return sb.ToString();
        }

        // In-plot series legend: one row, wrapping when a row would overrun the plot area;
        // returns the number of rows used.
        private static int LegendRows(List<string> sigs, ChartOptions o, int plotW)
        {
            // Mirrors the wrap rule of the legend loop in RenderSvg; an empty list still reports
            // one row.
            int rows = 1; double x = 0;
            foreach (string n in sigs)
            {
                double w = 22 + Short(Label(o, n), 48).Length * 6.2 + 14;
                if (x + w > plotW && x > 0) { rows++; x = 0; }
                x += w;
            }
            return rows;
        }

        private static string TickText(double v, IList<double> ticks)
        {
            double step = ticks.Count > 1 ? Math.Abs(ticks[1] - ticks[0]) : 1;
            // Decimals come from the tick step: a step of 1 or more gives 0, 0.2 gives 1, 0.05
            // gives 2, capped at 6. A single tick counts as step 1.
            int dp = step >= 1 ? 0 : (int)Math.Min(6, Math.Ceiling(-Math.Log10(step) - 1e-9));
            return v.ToString("F" + dp, IC);
        }

        internal static string FormatTime(double ms)
        {
            // Uses the largest unit reaching one. For example, 5400000 ms gives "1.5 h", 90000
            // gives "1.5 min" and 1500 gives "1.5 s".
            return ms >= 3.6e6 ? (ms / 3.6e6).ToString("0.##", IC) + " h"
                 : ms >= 6e4 ? (ms / 6e4).ToString("0.##", IC) + " min"
                 : (ms / 1e3).ToString("0.###", IC) + " s";
        }

        // gap-aware line path: a step is skipped (pen lift) when the value is NaN
        // (signal not yet captured) so gaps render as visible gaps, never vertical
        // jumps to 0. Each window is shaded behind the plot (green = passed,
        // red = failed, grey = no verdict); when the window recorded what failed
        // (FailSignal/FailValue) a ringed red dot anchors it on that trace. Digital signals
        // render as lanes with step-after lines.

        private static void AppendAnalogPath(StringBuilder sb, TraceTable t, string n, string color,
                                             Func<double, double> xp, Func<double, double> yp, int plotW)
        {
            // More samples than pixel columns: each column is reduced to its min/max (drawn in
            // the order they occurred), so no excursion disappears and the .svg stays small.
            // Short traces are drawn sample by sample.
            double[] col = t.Column(n);
            var path = new StringBuilder();
            bool pen = false;
            // Column reduction applies only when there are more samples than plot pixels.
            bool columns = t.Count > plotW;
            int prevCol = int.MinValue;
            // State of the open pixel column: its extremes, the x of its first sample, and whether
            // one is open.
            double cMin = 0, cMax = 0, cx = 0;
            // minFirst becomes false on a new minimum and true on a new maximum, so the extreme
            // reached later is drawn last and the line leaves the column from it.
            bool minFirst = true, cHave = false;

            // Flushes the open column: a single point when its extremes lie within 0.6 px,
            // otherwise a vertical stroke.
            void End()
            {
                if (!cHave) return;
                double yLo = yp(cMin), yHi = yp(cMax);
                if (Math.Abs(yLo - yHi) < 0.6) mv(cx, (yLo + yHi) / 2);
                else if (minFirst) { mv(cx, yLo); mv(cx, yHi); }
                else { mv(cx, yHi); mv(cx, yLo); }
                cHave = false;
            }
            // Emits M when the pen is up and L when it is down, so each gap starts a new subpath.
            void mv(double x, double y) { path.Append(pen ? 'L' : 'M').Append(F1(x)).Append(' ').Append(F1(y)); pen = true; }

            for (int i = 0; i < t.Count; i++)
            {
                double v = col[i];
                // In column mode the open column is flushed before the gap, so no segment crosses
                // it.
                if (double.IsNaN(v)) { if (columns) End(); pen = false; continue; }      // pen lift over the gap
                double x = xp(t.T[i]);
                if (!columns) { mv(x, yp(v)); pen = true; continue; }
                // Consecutive samples sharing the floor of x form one column. For example, 6000
                // evenly spaced samples over 600 px give about ten samples per column, reduced to
                // at most two points.
                int cc = (int)Math.Floor(x);
                if (cc != prevCol)
                {
                    End();
                    // A new column starts with its first value as both extremes.
                    prevCol = cc; cx = x; cMin = cMax = v; minFirst = true; cHave = true;
                }
                if (v < cMin) { cMin = v; minFirst = false; }
                if (v > cMax) { cMax = v; minFirst = true; }
            }
            // Flushes the last open column.
            if (columns) End();
            // An all-NaN column produces no path element.
            if (path.Length > 0)
                sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(color)
                  .Append("\" stroke-width=\"1.8\" stroke-linejoin=\"round\"><title>").Append(X(n))
                  .Append("</title></path>\n");
        }

        // --- OUTPUT ---------------------------------------------------------

        // Writes <dir>/<stem>.csv and <dir>/<stem>.svg.
        public static string[] WriteFiles(string basePath, TraceTable t, IList<ChartWindow> windows, ChartOptions o)
        {
            // The directory comes from the full path, so a bare stem resolves against the working
            // directory; an existing directory is left as it is.
            string dir = Path.GetDirectoryName(Path.GetFullPath(basePath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Extensions are appended to basePath as given, so "run.v2" becomes "run.v2.csv".
            string csv = basePath + ".csv", svg = basePath + ".svg";
            // Both files are written as UTF-8 without a byte-order mark.
            File.WriteAllText(csv, t.ToCsv(), new UTF8Encoding(false));
            File.WriteAllText(svg, RenderSvg(t, windows, o), new UTF8Encoding(false));
            // Returns the CSV path first, then the SVG path.
            return new[] { csv, svg };
        }

        // Make a string safe as a file-name stem.
        public static string SafeName(string id)
        {
            var sb = new StringBuilder();
            foreach (char c in (id ?? "trace"))
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
            // Leading and trailing underscores are trimmed and runs are collapsed, e.g. "a / b"
            // becomes "a___b" and then "a_b".
            string s = sb.ToString().Trim('_');
            while (s.Contains("__")) s = s.Replace("__", "_");
            // A result left empty becomes "trace", and longer results are cut to their first 80
            // characters.
            return s.Length == 0 ? "trace" : (s.Length > 80 ? s.Substring(0, 80) : s);
        }
    }
}
