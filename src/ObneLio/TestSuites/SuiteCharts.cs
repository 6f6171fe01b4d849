/*
 * Turns each test's timed check steps into shaded chart windows, stores them as JSON beside the
 * test's sample log, and later reads them back to draw one SVG trajectory chart per test. Windows
 * builds the bands from a TestResult, WindowsJson writes them with rounded times, and
 * WindowsFromJson restores them. Render walks the report's tests and loads each CSV log with its
 * digital signal list and its windows. It writes the SVG under a charts folder beside the report,
 * adds the path to files when that list is given, and returns the drawings keyed by test id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;

namespace ObneLio.TestSuites
{
    /// Trajectory charts for the report, drawn from the per-test sample logs saved next to it.
    internal static class SuiteCharts
    {
        /// Every timed step in a test's log becomes a window band on its chart.
        public static List<ChartWindow> Windows(TestResult t)
        {
            var ws = new List<ChartWindow>();
            foreach (var s in t.Steps)
            {
                // A step with no start time has no place on the time axis, so it gets no band.
                if (s.StartMs == null) continue;
                switch (s.Type)
                {
                    // Only these four expect types become windows; every other type falls to
                    // default and is skipped.
                    case "expect": case "expect_range": case "expect_rate": case "expect_eventually": break;
                    default: continue;
                }
                var w = new ChartWindow
                {
                    StartMs = s.StartMs.Value,
                    // the full declared window, not only where the verdict landed — the shaded
                    // breadth is what shows WHAT the step was watching and HOW LONG
                    EndMs = s.StartMs.Value + s.VirtualMs,
                    Ok = s.Ok,
                    Label = "#" + s.Index + (s.Name != null ? " " + s.Name : "")
                };
                if (s.Observed != null) w.Signals.AddRange(s.Observed.Keys);
                // Limits are taken only when the range check watched exactly one signal, since one
                // band cannot show different limits for several signals.
                if (s.Type == "expect_range" && s.Observed != null && s.Observed.Count == 1)
                {
                    var exp = s.Observed.Values.First().Expected as JObject;
                    if (exp != null) { w.Min = (double?)exp["min"]; w.Max = (double?)exp["max"]; }
                }
                if (!s.Ok && s.Observed != null)
                {
                    // the signal the step was failing on
                    var f = s.Observed.FirstOrDefault(o => o.Value.Ok == false);
                    if (f.Value != null)
                    {
                        w.FailSignal = f.Key;
                        // A failure with no timestamp puts its marker at the window's end.
                        w.FailMs = f.Value.AtMs ?? w.EndMs;
                        var v = f.Value.Value;
                        // Only numbers and booleans get a value marker; strings, objects and null
                        // leave FailValue unset.
                        if (v != null && (v.Type == JTokenType.Integer || v.Type == JTokenType.Float || v.Type == JTokenType.Boolean))
                            w.FailValue = PlantModel.ToDouble(((JValue)v).Value);
                    }
                }
                ws.Add(w);
            }
            return ws;
        }

        // the windows travel next to each test's sample log, so a rerender needs nothing
        // but the folder — the same file the chart is drawn from
        public static JArray WindowsJson(IEnumerable<ChartWindow> ws)
        {
            return new JArray(ws.Select(w =>
            {
                // Times are rounded to 0.1 ms, so a start of 1234.56 is stored as 1234.6;
                // fail_value keeps 4 decimals.
                var o = new JObject { ["label"] = w.Label, ["start_ms"] = Math.Round(w.StartMs, 1),
                                      ["end_ms"] = Math.Round(w.EndMs, 1), ["ok"] = w.Ok };
                // Unset optional fields are left out rather than written as null, and
                // WindowsFromJson reads the missing keys back as null.
                if (w.Signals.Count > 0) o["signals"] = new JArray(w.Signals);
                if (w.Min.HasValue) o["min"] = w.Min;
                if (w.Max.HasValue) o["max"] = w.Max;
                if (w.FailMs.HasValue) o["fail_ms"] = Math.Round(w.FailMs.Value, 1);
                if (w.FailValue.HasValue) o["fail_value"] = Math.Round(w.FailValue.Value, 4);
                if (w.FailSignal != null) o["fail_signal"] = w.FailSignal;
                return (JToken)o;
            }));
        }

        /// <summary>
        /// A null array gives an empty list, entries that are not objects are dropped, and a
        /// missing start or end becomes 0.
        /// </summary>
        public static List<ChartWindow> WindowsFromJson(JArray a) => (a ?? new JArray()).OfType<JObject>().Select(o =>
            new ChartWindow { Label = (string)o["label"], StartMs = (double?)o["start_ms"] ?? 0, EndMs = (double?)o["end_ms"] ?? 0,
                              Ok = (bool?)o["ok"], Signals = (o["signals"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>(),
                              Min = (double?)o["min"], Max = (double?)o["max"], FailMs = (double?)o["fail_ms"],
                              FailValue = (double?)o["fail_value"], FailSignal = (string)o["fail_signal"] }).ToList();

        /// Renders an SVG per test next to the report and returns the id → drawing map.
        public static Dictionary<string, string> Render(JObject data, string dir, List<string> files)
        {
            var charts = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var t in ((JArray)data["tests"]).OfType<JObject>())
            {
                JObject log = t["trace"] as JObject;
                // A test with no trace object, no csv path, or no file on disk gets no chart and
                // no entry in the returned map.
                if (log == null || log["csv"] == null) continue;
                // The stored path uses forward slashes relative to the report folder, converted
                // here to the local separator.
                string csv = Path.Combine(dir, ((string)log["csv"]).Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(csv)) continue;
                // A failure while reading, parsing or drawing one test is logged and skips only
                // that test.
                try
                {
                    var tab = TraceTable.ParseCsv(File.ReadAllText(csv));
                    var digi = log["digital"] as JArray;
                    if (digi != null) foreach (var d in digi) tab.Digital.Add((string)d);
                    var ws = WindowsFromJson(log["windows"] as JArray);
                    string svg = TrajectoryChart.RenderSvg(tab, ws,
                        new ChartOptions { Title = (string)t["id"] + " — " + (string)t["status"],
                            Subtitle = (string)t["name"] + " · " + tab.Count + " samples every " + ((double?)log["interval_ms"] ?? 0).ToString(CultureInfo.InvariantCulture) + " ms of PLC time" });
                    // The file name goes through SafeName, but the returned map is keyed by the
                    // raw id.
                    string rel = "charts/" + TrajectoryChart.SafeName((string)t["id"]) + ".svg"; // the figure IS the vector drawing
                    string svgPath = Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(svgPath));
                    // UTF8Encoding(false) writes the SVG without a byte order mark.
                    File.WriteAllText(svgPath, svg, new System.Text.UTF8Encoding(false));
                    files?.Add(svgPath);
                    // A later test with the same id replaces the earlier drawing in the map.
                    charts[(string)t["id"]] = svg;
                }
                catch (Exception ex) { Log.Write("test suite report: chart of " + (string)t["id"] + " failed: " + ex.Message); }
            }
            return charts;
        }
    }
}
