/*
 * Supplies signal-shaping and source blocks: a first-order lag, a saturating linear scale, a
 * constant, and a time-driven schedule. Every block follows the same lifecycle, publishing an
 * initial output in Init and recomputing it from the StepContext in each Step. The schedule also
 * keeps timed events that call back into ctx.Model to apply a fault or set parameters; each event
 * fires at most once between calls to Init.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// First-order lag (exponential approach): y += (x - y) * (1 - exp(-dt / tau)). Starts
    /// settled at the first input value unless "initial" is given.
    /// </summary>
    internal sealed class FirstOrderLag : Block
    {
        /// <summary>
        /// Filter state, seeded in Init.
        /// </summary>
        private double _y = double.NaN;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            // An "initial" of NaN means Init seeds _y from the current input.
            get { return new[] { Kv.P("tau_ms", 60000), Kv.P("initial", double.NaN) }; }
        }
        protected override IEnumerable<string> InputPorts { get { return new[] { "in" }; } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts
        {
            get { return new[] { Kv.O("out", OutKind.Internal, null) }; }
        }

        public override void Init(StepContext ctx)
        {
            _y = double.IsNaN(this["initial"]) ? ctx.Get(InPort("in")) : this["initial"];
            ctx.Set(Out["out"], _y);
        }

        public override void Step(StepContext ctx, double dtS)
        {
            double x = ctx.Get(InPort("in"));
            double tau = this["tau_ms"] / 1000.0;
            // tau_ms 60000 with dt 1 s blends in 1 − e^(−1/60) ≈ 1.65 % of the gap, so moving from
            // 0 toward 10 reaches about 0.165 after one step; tau ≤ 0 passes the input straight
            // through.
            _y = tau <= 0 ? x : _y + (x - _y) * (1.0 - Math.Exp(-dtS / tau));
            ctx.Set(Out["out"], _y);
        }
    }

    /// <summary>
    /// Linear scaling: out = in * factor + offset, saturated to min..max.
    /// </summary>
    internal sealed class Scale : Block
    {
        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            // The ±1e300 defaults leave the output effectively unsaturated.
            get { return new[] { Kv.P("factor", 1), Kv.P("offset", 0), Kv.P("min", -1e300), Kv.P("max", 1e300) }; }
        }
        protected override IEnumerable<string> InputPorts { get { return new[] { "in" }; } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts
        {
            get { return new[] { Kv.O("out", OutKind.Internal, null) }; }
        }
        /// <summary>
        /// Init computes the output once so it is valid before the first tick; Step does not use
        /// dtS.
        /// </summary>
        public override void Init(StepContext ctx) { Step(ctx, 0.0); }
        public override void Step(StepContext ctx, double dtS)
        {
            double v = ctx.Get(InPort("in")) * this["factor"] + this["offset"];
            ctx.Set(Out["out"], Math.Max(this["min"], Math.Min(this["max"], v)));   // saturate
        }
    }

    /// <summary>
    /// A fixed value: no input, an output. Without an explicit kind the output is Bool for a
    /// boolean value and Number otherwise.
    /// </summary>
    internal sealed class Constant : Block
    {
        /// <summary>
        /// OutputPorts reports whatever _kind holds when it is read, so the kind chosen in
        /// PreConfigure applies to every read after it.
        /// </summary>
        private OutKind _kind = OutKind.Bool;
        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults { get { return new[] { Kv.P("value", 0) }; } }
        protected override IEnumerable<string> InputPorts { get { return Enumerable.Empty<string>(); } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts { get { return new[] { Kv.O("out", _kind, null) }; } }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "kind" }; } }
        protected override void PreConfigure(JObject j)
        {
            switch (((string)j["kind"] ?? "").Trim().ToLowerInvariant())
            {
                // value true gives Bool; 3.5 or a missing value gives Number.
                case "": _kind = (j["value"] != null && j["value"].Type == JTokenType.Boolean) ? OutKind.Bool : OutKind.Number; break;
                case "bool": _kind = OutKind.Bool; break;
                case "raw": _kind = OutKind.Raw; break;
                case "number": _kind = OutKind.Number; break;
                case "internal": _kind = OutKind.Internal; break;
                default: throw new PlantModelException("block '" + Name + "' (Constant): kind must be bool, raw, number or internal.");
            }
        }
        public override void Init(StepContext ctx) { Step(ctx, 0.0); }
        /// <summary>
        /// The value is republished on every step.
        /// </summary>
        public override void Step(StepContext ctx, double dtS) { ctx.Set(Out["out"], this["value"]); }
    }

    /// <summary>
    /// Time-driven source: a curve plus one-shot events that apply a fault or set model
    /// parameters at a model time.
    /// curve: constant (value), sine (mean/amplitude/period_ms/phase_ms), daily
    /// (min/max, t_min_h/t_max_h ramp window, start_h = clock hour at model t=0), points.
    /// offset is added to every curve value.
    /// </summary>
    internal sealed class Schedule : Block
    {
        /// <summary>
        /// Curve selected for ValueAt: constant, sine, daily or points.
        /// </summary>
        private string _curve = "constant";
        private bool _stepInterp;
        /// <summary>
        /// Loop length for the points profile; 0 means no loop.
        /// </summary>
        private double _repeatMs;
        /// <summary>
        /// Event time in ms paired with its JSON object; _fired, parallel to this list, is sized in
        /// Init.
        /// </summary>
        private readonly List<Tuple<double, JObject>> _events = new List<Tuple<double, JObject>>();
        private bool[] _fired = new bool[0];
        /// <summary>
        /// Points sorted by time, which ValueAt's search relies on.
        /// </summary>
        private List<KeyValuePair<double, double>> _points = new List<KeyValuePair<double, double>>();

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            get
            {
                // The daily defaults put the minimum at 05:00 and the maximum at 15:00, with model
                // time 0 at 12:00; the sine default period is one day in ms.
                return new[]
                {
                    Kv.P("value", 0), Kv.P("offset", 0),
                    Kv.P("mean", 0), Kv.P("amplitude", 0), Kv.P("period_ms", 86400000), Kv.P("phase_ms", 0),
                    Kv.P("min", 0), Kv.P("max", 0), Kv.P("t_min_h", 5), Kv.P("t_max_h", 15), Kv.P("start_h", 12),
                };
            }
        }
        protected override IEnumerable<string> InputPorts { get { return Enumerable.Empty<string>(); } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts { get { return new[] { Kv.O("out", OutKind.Internal, "") }; } }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "curve", "points", "interp", "repeat_ms", "events" }; } }

        protected override void ConfigureExtra(JObject j)
        {
            string w = "block '" + Name + "' (Schedule)";
            // Piecewise curve: points = [[t_ms, value], ...] wins over curve; interp linear |
            // step (zero-order hold = a tap changer); repeat_ms loops the profile (0 = no loop).
            var pj = j["points"] as JArray;
            // Supplying points selects the points curve, though an explicit "curve" below can
            // replace it.
            if (pj != null)
            {
                _curve = "points";
                foreach (var pt in pj)
                {
                    var p2 = pt as JArray;
                    if (p2 == null || p2.Count != 2) throw new PlantModelException(w + ": points must be [[t_ms, value], ...].");
                    _points.Add(new KeyValuePair<double, double>(Num(p2[0], w + " point time"), Num(p2[1], w + " point value")));
                }
                if (_points.Count == 0) throw new PlantModelException(w + ": points is empty.");
                // OrderBy is stable, so points with equal times keep their file order.
                _points = _points.OrderBy(p => p.Key).ToList();   // users write these files by hand
            }
            if (j["curve"] != null)
            {
                string c = ((string)j["curve"]).Trim().ToLowerInvariant();
                if (c != "constant" && c != "sine" && c != "daily" && c != "points")
                    throw new PlantModelException(w + ": curve must be constant, sine, daily or points.");
                // Choosing "points" explicitly still requires a non-empty points list.
                if (c == "points" && _points.Count == 0) throw new PlantModelException(w + ": curve points needs points.");
                _curve = c;
            }
            string interp = ((string)j["interp"] ?? "linear").Trim().ToLowerInvariant();
            if (interp != "linear" && interp != "step") throw new PlantModelException(w + ": interp must be linear or step.");
            _stepInterp = interp == "step";
            _repeatMs = j["repeat_ms"] != null ? Num(j["repeat_ms"], w + ".repeat_ms") : 0;
            var ev = j["events"] as JArray;
            if (ev != null)
            {
                foreach (var e in ev)
                {
                    var o = e as JObject;
                    if (o == null) throw new PlantModelException(w + ": events must be objects.");
                    double atMs;
                    // at_ms takes precedence over at_s, and at_s over at_h; at_h 1.5 becomes
                    // 5400000 ms.
                    if (o["at_ms"] != null) atMs = Num(o["at_ms"], w + " event at_ms");
                    else if (o["at_s"] != null) atMs = Num(o["at_s"], w + " event at_s") * 1000.0;
                    else if (o["at_h"] != null) atMs = Num(o["at_h"], w + " event at_h") * 3600000.0;
                    else throw new PlantModelException(w + ": every event needs at_ms, at_s or at_h.");
                    if (o["fault"] == null && o["model_set"] == null)
                        throw new PlantModelException(w + ": an event needs fault or model_set.");
                    _events.Add(Tuple.Create(atMs, o));
                }
            }
            else if (j["events"] != null) throw new PlantModelException(w + ": events must be an array.");
            // Out may be left unwired when the block only carries events.
            if (!Out.ContainsKey("out") && _events.Count == 0)
                throw new PlantModelException(w + ": needs out (a curve) or events.");
        }

        /// <summary>Curve value at model time tMs (event pass not included).</summary>
        public double ValueAt(double tMs)
        {
            double v;
            switch (_curve)
            {
                case "sine":
                    // The period is floored at 1 ms to avoid dividing by zero. mean 20, amplitude
                    // 5 and a one-day period at 6 h give sin(π/2) = 1, so v = 25.
                    v = this["mean"] + this["amplitude"] * Math.Sin(2.0 * Math.PI * (tMs + this["phase_ms"]) / Math.Max(1.0, this["period_ms"]));
                    break;
                case "daily":
                    {
                        // Every hour value is wrapped into 0..24, negatives included. With start_h
                        // 12 at t = 0, h = 12; tn 5 and tx 15 give rise 10 and since 7, so f = (1
                        // − cos 0.7π) / 2 ≈ 0.794; with min 10 and max 20, v ≈ 17.94.
                        double h = ((this["start_h"] + tMs / 3600000.0) % 24.0 + 24.0) % 24.0;
                        double tn = ((this["t_min_h"] % 24.0) + 24.0) % 24.0;
                        double tx = ((this["t_max_h"] % 24.0) + 24.0) % 24.0;
                        double rise = ((tx - tn) % 24.0 + 24.0) % 24.0;
                        // Equal minimum and maximum hours (mod 24) give rise 0, which falls back
                        // to a 12-hour rise.
                        if (rise <= 0) rise = 12.0;
                        double since = ((h - tn) % 24.0 + 24.0) % 24.0;
                        double f;                                // 0 at min, 1 at max
                        // A half-cosine rises from min to max over rise hours, then a second
                        // half-cosine falls back over the remaining 24 − rise hours.
                        if (since <= rise) f = (1.0 - Math.Cos(Math.PI * since / rise)) / 2.0;
                        else f = (1.0 + Math.Cos(Math.PI * (since - rise) / (24.0 - rise))) / 2.0;
                        v = this["min"] + (this["max"] - this["min"]) * f;
                        break;
                    }
                case "points":
                {
                    // Piecewise points (the day/night schedule): [[0, 300], [43200000, 370], ...],
                    // times relative to the start of the run. Clamped hold before the first and
                    // after the last point; "interp": "step" gives a zero-order hold (tap changer)
                    // instead of the linear ramp; "repeat_ms" > 0 loops the profile.
                    double t = tMs;
                    // repeat_ms 86400000 maps t = 90000000 to 3600000.
                    if (_repeatMs > 0) t = (t % _repeatMs + _repeatMs) % _repeatMs;
                    if (t <= _points[0].Key) { v = _points[0].Value; break; }
                    if (t >= _points[_points.Count - 1].Key) { v = _points[_points.Count - 1].Value; break; }
                    int i = 1;
                    while (_points[i].Key < t) i++;                      // _points[i-1].Key <= t < _points[i].Key
                    var a = _points[i - 1];
                    var bpt = _points[i];
                    // Step mode keeps the earlier value until t reaches the next point's time.
                    // Linear mode with [[0, 300], [43200000, 370]] at t = 21600000 gives 335.
                    v = _stepInterp || bpt.Key <= a.Key ? (t >= bpt.Key ? bpt.Value : a.Value)
                                                       : a.Value + (bpt.Value - a.Value) * (t - a.Key) / (bpt.Key - a.Key);
                    break;
                }
                default:
                    v = this["value"];
                    break;
            }
            // offset is added to the result of every curve.
            return v + this["offset"];
        }

        public override void Init(StepContext ctx)
        {
            // A fresh _fired array lets each event fire again after every Init.
            _fired = new bool[_events.Count];
            // An event stamped at or before the run start would otherwise wait a tick for its
            // first Step; fire due events up front so "apply fault at model start" is exact.
            string outPort;
            if (Out.TryGetValue("out", out outPort)) ctx.Set(outPort, ValueAt(ctx.TimeMs));
            FireEvents(ctx);
        }

        public override void Step(StepContext ctx, double dtS)
        {
            // Events fire before the curve is evaluated, so any parameter change an event makes
            // this tick comes before this tick's output.
            FireEvents(ctx);
            string out_;
            if (Out.TryGetValue("out", out out_)) ctx.Set(out_, ValueAt(ctx.TimeMs));
        }

        private void FireEvents(StepContext ctx)
        {
            for (int i = 0; i < _events.Count; i++)
            {
                // The 1e-9 slack lets an event at 1000 ms fire when TimeMs is 999.999999999.
                if (!_fired[i] && ctx.TimeMs + 1e-9 >= _events[i].Item1)
                {
                    _fired[i] = true;
                    var o = _events[i].Item2;
                    JObject fj = o["fault"] as JObject;
                    if (fj != null) ctx.Model.ApplyFault(fj);
                    JObject ms = o["model_set"] as JObject;
                    // Each model_set property is parsed as a number and passed to the model by
                    // name; the error text names that property.
                    if (ms != null) foreach (var p in ms.Properties()) ctx.Model.SetParameter(p.Name, Num(p.Value, "event model_set " + p.Name));
                }
            }
        }
    }

}
