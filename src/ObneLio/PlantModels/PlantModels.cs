/*
 * Evaluates properties of time-stamped numeric samples and reports each outcome as a CheckResult
 * that flattens to a dictionary with rounded numbers. The properties are a value range, a rate of
 * change and a bounded "eventually". Each check first fills the summary statistics, then scans the
 * samples in list order and returns at the first violation, so the reported violation is the
 * earliest one found. TraceTable holds a multi-signal recording as one time axis with
 * index-aligned name and column lists, and round-trips it through CSV. ChartWindow and
 * ChartOptions are plain data holders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObneLio.PlantModels
{
    // =========================================================================
    // Checks over numeric sample trajectories.
    // =========================================================================

    /// <summary>One property-check outcome.</summary>
    internal sealed class CheckResult
    {
        /// <summary>
        /// Ok stays false unless a check reaches its success path, so every early return reports
        /// failure.
        /// </summary>
        public bool Ok;
        public string Why;
        public int Samples;
        public double? First, Last, MinSeen, MaxSeen;
        public double? ViolationT, ViolationV;
        public double? RatePerHour;
        public double? AtMs;                 // eventually(): when the target became true

        /// <summary>
        /// Only the nullable fields that were set are emitted. Times are rounded to 1 digit and
        /// values to 4, so a ViolationT of 1234.56 becomes 1234.6.
        /// </summary>
        public Dictionary<string, object> ToJson()
        {
            var d = new Dictionary<string, object> { ["ok"] = Ok, ["samples"] = Samples };
            void Put(string k, double? v, int digits = 4) { if (v.HasValue) d[k] = Math.Round(v.Value, digits); }
            Put("first", First); Put("last", Last); Put("min", MinSeen); Put("max", MaxSeen);
            Put("ratePerHour", RatePerHour); Put("violationAtMs", ViolationT, 1);
            Put("violationValue", ViolationV); Put("metAtMs", AtMs, 1);
            if (Why != null) d["why"] = Why;
            return d;
        }
    }

    internal static class TrajectoryChecks
    {
        /// <summary>
        /// On an empty list only the count is set, so the nullable stats stay null and ToJson
        /// leaves them out.
        /// </summary>
        static void Stats(IList<Sample> s, CheckResult r)
        {
            r.Samples = s.Count;
            if (s.Count == 0) return;
            r.First = s[0].V; r.Last = s[s.Count - 1].V;
            r.MinSeen = s.Min(x => x.V); r.MaxSeen = s.Max(x => x.V);
        }

        /// <summary>"variable is always <op> limit" — op from ValueCondition.</summary>
        public static CheckResult Range(IList<Sample> s, ValueCondition c)
        {
            var r = new CheckResult(); Stats(s, r);
            // An empty trajectory counts as a failure rather than as trivially true.
            if (s.Count == 0) { r.Why = "no samples"; return r; }
            foreach (var v in s) if (!c.Test(v.V))
            { r.ViolationT = v.T; r.ViolationV = v.V; r.Why = $"value {v.V.ToString("0.####", CultureInfo.InvariantCulture)} at {v.T.ToString("0.#", CultureInfo.InvariantCulture)} ms is not {c.Text}"; return r; }
            r.Ok = true; return r;
        }

        /// <summary>Least-squares slope of the whole trajectory, converted to value units per hour.</summary>
        public static double? SlopePerHour(IList<Sample> s)
        {
            // Worked example: samples (0,0), (1000,1), (2000,2) give tm=1000 and vm=1. Then
            // num=2000 and den=2e6, a slope of 0.001 per ms, which is 3600 per hour.
            if (s.Count < 2) return null;
            double tm = s.Average(x => x.T), vm = s.Average(x => x.V);
            double num = 0, den = 0;
            foreach (var z in s) { num += (z.T - tm) * (z.V - vm); den += (z.T - tm) * (z.T - tm); }
            // den is zero when all sample times are equal, so there is no slope to report.
            if (den <= 0) return null;
            return (num / den) * 3600000.0;   // value per ms -> value per hour
        }

        /// <summary>
        /// Rate check along the record. With no window_ms this is "slope of the whole
        /// trajectory"; with one every slope over the sliding window is checked.
        /// </summary>
        public static CheckResult Rate(IList<Sample> s, double? maxPerHour, double? minPerHour,
                                       double? maxAbsPerHour, double? windowMs = null)
        {
            var r = new CheckResult(); Stats(s, r);
            // The span is measured from the first sample to the last one.
            if (s.Count < 2 || s[s.Count - 1].T - s[0].T <= 0)
            { r.Why = "need at least 2 samples over a time span"; return r; }

            var rates = new List<KeyValuePair<double, double>>();   // (window start t, rate per hour)
            // A missing or non-positive window falls back to the single least-squares slope of the
            // whole trajectory.
            if (windowMs == null || windowMs <= 0)
            {
                var whole = SlopePerHour(s);
                if (whole == null) { r.Why = "no time span"; return r; }
                rates.Add(new KeyValuePair<double, double>(s[0].T, whole.Value));
            }
            else
            {
                // sliding window over the samples: rate(t..t+w) = (v(t+w) - v(t)) / w
                int j = 0;
                // j is shared across starting points and never moves back. For each i it advances
                // until the span reaches the window or the last sample is hit.
                for (int i = 0; i < s.Count; i++)
                {
                    while (j < s.Count - 1 && s[j].T - s[i].T < windowMs.Value) j++;
                    // The 0.999 factor tolerates a span just short of the window. Once even the
                    // last sample is too close, later starting points are no closer to the end, so
                    // the loop stops.
                    if (s[j].T - s[i].T < windowMs.Value * 0.999) break;        // not enough span left
                    rates.Add(new KeyValuePair<double, double>(s[i].T,
                        (s[j].V - s[i].V) / (s[j].T - s[i].T) * 3600000.0));
                }
                if (rates.Count == 0) { r.Why = "the recorded span is shorter than window_ms"; return r; }
            }
            // The default reported rate is the one with the largest magnitude. A violating rate
            // found below overwrites it.
            r.RatePerHour = rates.OrderByDescending(x => Math.Abs(x.Value)).First().Value;

            foreach (var rt in rates)
            {
                string why = null;
                // Limits are tested in the order max, min, then absolute, and only the first
                // failing limit is reported. The 1e-12 margin keeps a rate exactly at a limit from
                // failing.
                if (maxPerHour != null && rt.Value > maxPerHour.Value + 1e-12) why = "above max_per_hour " + maxPerHour.Value.ToString(CultureInfo.InvariantCulture);
                else if (minPerHour != null && rt.Value < minPerHour.Value - 1e-12) why = "below min_per_hour " + minPerHour.Value.ToString(CultureInfo.InvariantCulture);
                else if (maxAbsPerHour != null && Math.Abs(rt.Value) > maxAbsPerHour.Value + 1e-12) why = "|rate| above max_abs_per_hour " + maxAbsPerHour.Value.ToString(CultureInfo.InvariantCulture);
                if (why != null)
                {
                    r.RatePerHour = rt.Value; r.ViolationT = rt.Key;
                    r.Why = "rate " + rt.Value.ToString("0.####", CultureInfo.InvariantCulture) + "/h " + why
                            + (windowMs == null ? "" : " (window from " + rt.Key.ToString("0.#", CultureInfo.InvariantCulture) + " ms)");
                    return r;
                }
            }
            r.Ok = true; return r;
        }

        /// <summary>
        /// "eventually <condition> within <ms>" — the bounded-future check over a sampled trajectory,
        /// looking at the samples from t0 up to t0 + ms.
        /// </summary>
        public static CheckResult Eventually(IList<Sample> s, ValueCondition c, double t0, double withinMs)
        {
            var r = new CheckResult(); Stats(s, r);
            foreach (var v in s)
            {
                // The loop stops at the first sample past t0 + withinMs, and samples before t0 are
                // skipped. Both bounds allow 1e-9 ms of slack. An empty list falls through to
                // failure.
                if (v.T > t0 + withinMs + 1e-9) break;
                // AtMs is measured from t0, not from the start of the record.
                if (v.T >= t0 - 1e-9 && c.Test(v.V)) { r.Ok = true; r.AtMs = v.T - t0; return r; }
            }
            r.Why = "not " + c.Text + " within " + withinMs.ToString(CultureInfo.InvariantCulture) + " ms";
            return r;
        }
    }

    // =========================================================================
    // Multi-signal trace: a time axis plus any number of named columns.
    // =========================================================================

    /// <summary>A recording as a table: one time axis and any number of named columns.</summary>
    internal sealed class TraceTable
    {
        /// <summary>
        /// T, Names and Columns are parallel: Names[i] labels Columns[i], and every column is meant
        /// to hold one value per entry of T.
        /// </summary>
        public readonly List<double> T = new List<double>();
        public readonly List<string> Names = new List<string>();
        public readonly List<double[]> Columns = new List<double[]>();
        /// <summary>Column names flagged as BOOL.</summary>
        public readonly HashSet<string> Digital = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public int Count { get { return T.Count; } }

        public static TraceTable From(Trajectory tr, IEnumerable<string> names = null)
        {
            var t = new TraceTable();
            t.T.AddRange(tr.Times);
            // Requested names that tr.Has rejects are dropped silently. The others keep the order
            // in which they were requested.
            foreach (var nm in (names ?? tr.Names).Where(tr.Has))
            {
                t.Names.Add(nm);
                t.Columns.Add(tr.Values(nm).ToArray());
            }
            return t;
        }

        public double[] Column(string name)
        {
            // The match ignores case, the first of any duplicate names wins, and an absent name
            // gives null.
            int i = Names.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? Columns[i] : null;
        }

        /// <summary>True for an explicitly flagged column, or one whose values are all exactly 0 or 1 (and runs both ways).</summary>
        public bool IsDigital(string name)
        {
            // Flag lookups ignore case because of the set's comparer.
            if (Digital.Contains(name)) return true;
            var c = Column(name);
            if (c == null) return false;
            bool z = false, o = false;
            foreach (var v in c)
            {
                // NaN gaps are skipped. A column that is constant 0, constant 1, or all NaN is
                // therefore not digital.
                if (double.IsNaN(v)) continue;
                if (v != 0 && v != 1) return false;
                if (v == 0) z = true; else o = true;
            }
            return z && o;
        }

        /// <summary>
        /// A field is quoted only when it holds a comma, a quote or a line break, and inner quotes
        /// are doubled.
        /// </summary>
        static string Q(string s) => s.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        public static string Num(double v)
        {
            // NaN and infinity become an empty cell, which ParseCsv reads back as NaN.
            if (double.IsNaN(v) || double.IsInfinity(v)) return "";
            return Math.Round(v, 6).ToString("0.######", IC);
        }

        public string ToCsv(int maxRows = 0)
        {
            var sb = new StringBuilder(); sb.Append("t_ms");
            foreach (var n in Names) sb.Append(',').Append(Q(n));
            sb.Append('\n');
            int step = 1;
            // Example: 1000 rows with maxRows 300 give step ceil(3.33)=4. Rows 0, 4, …, 996 are
            // written, plus row 999, which makes 251 rows.
            if (maxRows > 0 && Count > maxRows) step = (int)Math.Ceiling(Count / (double)maxRows);
            for (int i = 0; i < Count; i++)
            {
                // The last row is always kept, so the output can slightly exceed maxRows.
                if (i % step != 0 && i != Count - 1) continue;
                sb.Append(Num(T[i]));
                foreach (var c in Columns) sb.Append(',').Append(Num(c[i]));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        public static TraceTable ParseCsv(string csv)
        {
            var t = new TraceTable();
            // Only \r\n endings are normalised, and empty lines are dropped.
            var lines = (csv ?? "").Replace("\r\n", "\n").Split('\n').Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return t;
            var hdr = SplitCsv(lines[0]);
            // The header must begin with exactly "t_ms", case-sensitively.
            if (hdr.Count == 0 || hdr[0] != "t_ms") throw new FormatException("trace CSV must start with the column t_ms.");
            t.Names.AddRange(hdr.Skip(1));
            var cols = t.Names.Select(_ => new List<double>()).ToList();
            for (int i = 1; i < lines.Count; i++)
            {
                var f = SplitCsv(lines[i]);
                if (f.Count == 0) continue;
                // A time cell that does not parse makes double.Parse throw.
                t.T.Add(double.Parse(f[0], NumberStyles.Float, IC));
                for (int c = 0; c < cols.Count; c++)
                    cols[c].Add(c + 1 < f.Count && f[c + 1].Length > 0 ? double.Parse(f[c + 1], NumberStyles.Float, IC) : double.NaN);
            }
            t.Columns.AddRange(cols.Select(c => c.ToArray()));
            return t;
        }

        /// <summary>
        /// Quote characters are stripped rather than kept, and a doubled quote inside quotes yields
        /// one quote. At least one field is always returned, even for an empty line.
        /// </summary>
        static List<string> SplitCsv(string line)
        {
            var outp = new List<string>(); var cur = new StringBuilder(); bool q = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (q)
                {
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') q = false;
                    else cur.Append(c);
                }
                else if (c == '"') q = true;
                else if (c == ',') { outp.Add(cur.ToString()); cur.Clear(); }
                else cur.Append(c);
            }
            outp.Add(cur.ToString());
            return outp;
        }
    }

    /// <summary>
    /// Describes one time span between StartMs and EndMs with a label, its signals, and an optional
    /// outcome: Ok plus the min/max and where and on which signal it failed.
    /// </summary>
    internal sealed class ChartWindow
    {
        public double StartMs, EndMs;
        public string Label;
        public List<string> Signals = new List<string>();
        public bool? Ok;
        public double? Min, Max, FailMs, FailValue;
        public string FailSignal;
    }

    /// <summary>
    /// Chart layout settings with default sizes in pixels and a panel limit. Panels groups signal
    /// names per panel, and Labels maps names to display text.
    /// </summary>
    internal sealed class ChartOptions
    {
        public string Title, Subtitle;
        public int Width = 1000;
        public int PanelHeight = 200;
        public int LaneHeight = 22;
        public int MaxPanels = 4;
        public List<List<string>> Panels;
        public Dictionary<string, string> Labels;
    }
}
