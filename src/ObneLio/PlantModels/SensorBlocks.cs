/*
 * Defines three plant-model blocks that turn simulated physics into I/O signals: a debounced
 * boolean feedback monitor, an actuator with travel time and limit switches, and an analog input
 * card that turns an engineering value into a raw word. Each block declares its parameter
 * defaults, ports and fault types through overridden properties, and checks its wiring and extra
 * JSON keys in ConfigureExtra. Init sets the starting state and publishes it, and Step advances
 * the block by dtS seconds, reading inputs from and writing outputs to the StepContext. ApplyFault
 * records the fault name plus any per-fault state, which Step or Emit check on every tick; fault
 * types a block does not handle go to the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// Tiny helper for short parameter defaults (shared by the blocks in this file).
    /// </summary>
    internal static class Kv
    {
        /// <summary>
        /// Builds a (parameter name, default value) pair for ParamDefaults lists.
        /// </summary>
        public static KeyValuePair<string, double> P(string k, double v) { return new KeyValuePair<string, double>(k, v); }
        /// <summary>
        /// Builds a (port, kind, default) triple for OutputPorts; the third item is passed through
        /// unchanged.
        /// </summary>
        public static Tuple<string, OutKind, string> O(string port, OutKind kind, string dflt) { return Tuple.Create(port, kind, dflt); }
    }

    /// <summary>
    /// Debounces a Bool condition: the raw value must hold for on-delay (rising) / off-delay
    /// (falling) before the output follows. The classic out-of-sync feedback monitor; fault
    /// injection "never_confirms" / "stuck_on" / "stuck_off" reproduces the sync-error case on demand.
    /// </summary>
    internal sealed class FeedbackDelay : Block
    {
        /// <summary>
        /// Every port wired to "in"; it has more than one entry only when "in" was given as a JSON
        /// list, and AllInputs exposes it.
        /// </summary>
        private List<Port> _ins = new List<Port>();
        /// <summary>
        /// True when combine is "all" (every input must be true), false for "any".
        /// </summary>
        private bool _all;
        /// <summary>
        /// Debounced state before any fault mask is applied in Emit.
        /// </summary>
        private bool _state;
        /// <summary>
        /// Seconds the raw condition has disagreed with _state; it resets to 0 when they agree or
        /// when the state flips.
        /// </summary>
        private double _timerS;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            // "initial" is read as a boolean by testing it against 0.5.
            get { return new[] { Kv.P("on_delay_ms", 1000), Kv.P("off_delay_ms", 500), Kv.P("initial", 0) }; }
        }
        protected override IEnumerable<string> InputPorts { get { return new[] { "in" }; } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts
        {
            get { return new[] { Kv.O("out", OutKind.Bool, null) }; }
        }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "combine" }; } }
        public override IEnumerable<string> FaultTypes { get { return new[] { "never_confirms", "stuck_on", "stuck_off" }; } }

        /// <summary>
        /// Accepts an input given either as one port or as a JSON array of ports; an array fills
        /// _ins with every entry, each labelled with its index for error messages, and returns the
        /// first so the caller still receives a single Port. An empty array is rejected.
        /// </summary>
        protected override Port ParsePortOrList(JToken t, string where)
        {
            var arr = t as JArray;
            if (arr != null)
            {
                if (arr.Count == 0) throw new PlantModelException(where + ": empty list.");
                _ins = arr.Select((x, i) => Port.Parse(x, where + "[" + i + "]")).ToList();
                return _ins[0];
            }
            var one = Port.Parse(t, where);
            _ins = new List<Port> { one };
            return one;
        }

        protected override void ConfigureExtra(JObject j)
        {
            if (!In.ContainsKey("in")) throw new PlantModelException("block '" + Name + "' (FeedbackDelay): 'in' must be wired.");
            // combine defaults to "any"; surrounding spaces and letter case are ignored.
            var c = ((string)j["combine"] ?? "any").Trim().ToLowerInvariant();
            if (c != "any" && c != "all") throw new PlantModelException("block '" + Name + "': combine must be any or all.");
            _all = c == "all";
        }

        public override IEnumerable<Port> AllInputs() { return _ins; }

        public override void Init(StepContext ctx)
        {
            _state = this["initial"] > 0.5;
            _timerS = 0;
            Emit(ctx);
        }

        public override void Step(StepContext ctx, double dtS)
        {
            // With three contacts and combine "any", one true contact makes cond true; with "all",
            // all three must be true.
            bool cond = _all ? _ins.All(ctx.GetBool) : _ins.Any(ctx.GetBool);
            // Resetting on agreement means a brief deviation that reverts before the delay runs
            // out leaves no accumulated time behind.
            if (cond == _state) _timerS = 0;
            else
            {
                _timerS += dtS;
                // The rising edge uses on_delay_ms and the falling edge off_delay_ms. With 1000 ms
                // and dt 0.1 s, ten steps sum to about 0.9999999999999999 s, and the 1e-9 slack
                // lets the switch happen on that tenth step.
                if (_timerS * 1000.0 >= (cond ? this["on_delay_ms"] : this["off_delay_ms"]) - 1e-9)
                { _state = cond; _timerS = 0; }
            }
            Emit(ctx);
        }

        private void Emit(StepContext ctx)
        {
            // stuck_on forces true; never_confirms and stuck_off force false; with no fault the
            // output is _state. The debounce keeps running underneath, so _state stays current
            // while masked.
            bool o = Fault == "stuck_on" || (Fault != "never_confirms" && Fault != "stuck_off" && _state);
            ctx.Set(Out["out"], o);
        }

        public override string ApplyFault(string type, JObject args)
        {
            // Returns the fault name itself as the description.
            if (type == "never_confirms" || type == "stuck_on" || type == "stuck_off") { Fault = type; return type; }
            return base.ApplyFault(type, args);
        }
    }

    /// <summary>
    /// A valve/actuator with travel time: drives 0..100 % toward open/close (digital pair) or
    /// toward a target percentage, with real limit-switch outputs near the ends of travel.
    /// </summary>
    internal sealed class ActuatorTravel : Block
    {
        /// <summary>
        /// Position in percent, kept within 0..100 by Clamp.
        /// </summary>
        private double _pos;
        /// <summary>
        /// Position held while the stuck_at fault is active.
        /// </summary>
        private double _stuckAt;

        /// <summary>Current position in percent of travel.</summary>
        public double Position { get { return _pos; } }

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            get
            {
                // travel_ms is the full-stroke time in either direction; travel_open_ms and
                // travel_close_ms override it per direction when > 0. limit_band_pct sets the
                // limit-switch window and deadband_pct the target tolerance.
                return new[]
                {
                    Kv.P("travel_ms", 60000), Kv.P("travel_open_ms", 0), Kv.P("travel_close_ms", 0),
                    Kv.P("initial_pct", 0), Kv.P("limit_band_pct", 0.5), Kv.P("deadband_pct", 0.2),
                };
            }
        }
        protected override IEnumerable<string> InputPorts { get { return new[] { "open", "close", "target" }; } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts
        {
            get
            {
                return new[]
                {
                    Kv.O("position", OutKind.Internal, "{name}.position"),
                    Kv.O("open_limit", OutKind.Bool, ""),
                    Kv.O("closed_limit", OutKind.Bool, ""),
                };
            }
        }
        public override IEnumerable<string> FaultTypes { get { return new[] { "stuck_at" }; } }

        protected override void ConfigureExtra(JObject j)
        {
            // At least one control mode must be wired: either a target percentage or the
            // open/close pair.
            if (!Wired("target") && !Wired("open") && !Wired("close"))
                throw new PlantModelException("block '" + Name + "' (ActuatorTravel): wire open/close or target.");
        }

        public override void Init(StepContext ctx)
        {
            _pos = Clamp(this["initial_pct"]);
            Emit(ctx);
        }

        private static double Clamp(double v) { return v < 0 ? 0 : (v > 100 ? 100 : v); }

        public override void Step(StepContext ctx, double dtS)
        {
            if (Fault == "stuck_at")
            {
                _pos = _stuckAt;
            }
            else
            {
                // travel_open_ms 0 and travel_ms 60000 give upMs 60000, so upRate is 100 / 60 ≈
                // 1.667 % per second.
                double upMs = this["travel_open_ms"] > 0 ? this["travel_open_ms"] : this["travel_ms"];
                double dnMs = this["travel_close_ms"] > 0 ? this["travel_close_ms"] : this["travel_ms"];
                // A travel time of zero or less gives an infinite rate, so the actuator reaches
                // its end or target in a single step.
                double upRate = upMs > 0 ? 100.0 / (upMs / 1000.0) : double.PositiveInfinity;
                double dnRate = dnMs > 0 ? 100.0 / (dnMs / 1000.0) : double.PositiveInfinity;

                int dir;
                double target = double.NaN;
                // When target is wired it takes precedence, and open/close are ignored.
                if (Wired("target"))
                {
                    double tg = Clamp(ctx.Get(InPort("target")));
                    // With _pos 50 and deadband 0.2, target 50.1 gives dir 0 (hold) and 50.3 gives
                    // dir +1, so small target jitter does not keep the actuator moving.
                    dir = tg > _pos + this["deadband_pct"] ? 1 : (tg < _pos - this["deadband_pct"] ? -1 : 0);
                    target = tg;
                }
                else
                {
                    bool o = ctx.GetBool(InPort("open")), c = ctx.GetBool(InPort("close"));
                    // Both commands true or both false hold the position.
                    dir = o && !c ? 1 : (c && !o ? -1 : 0);
                }
                // The move is capped at the target (or at 100 / 0 in open/close mode) so it never
                // overshoots: _pos 40, target 41, rate 1.667, dt 1 gives min(41, 41.667) = 41.
                if (dir > 0) _pos = Math.Min(double.IsNaN(target) ? 100 : target, _pos + upRate * dtS);
                else if (dir < 0) _pos = Math.Max(double.IsNaN(target) ? 0 : target, _pos - dnRate * dtS);
                _pos = Clamp(_pos);
            }
            Emit(ctx);
        }

        private void Emit(StepContext ctx)
        {
            ctx.Set(Out["position"], _pos);
            string limit;
            // Limit outputs are written only when they are present in Out; with limit_band_pct
            // 0.5, open_limit is true at ≥ 99.5 % and closed_limit at ≤ 0.5 %.
            if (Out.TryGetValue("open_limit", out limit)) ctx.Set(limit, _pos >= 100.0 - this["limit_band_pct"]);
            string closed;
            if (Out.TryGetValue("closed_limit", out closed)) ctx.Set(closed, _pos <= this["limit_band_pct"]);
        }

        public override string ApplyFault(string type, JObject args)
        {
            if (type == "stuck_at")
            {
                // The held value is fault.value when given, otherwise the current position,
                // clamped to 0..100; the description is formatted with up to two decimals in
                // invariant culture.
                _stuckAt = Clamp(args != null && args["value"] != null ? Num(args["value"], "fault.value") : _pos);
                Fault = type;
                return "stuck at " + _stuckAt.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " %";
            }
            return base.ApplyFault(type, args);
        }
    }
    /// <summary>
    /// An AI input card as the CPU sees it: a physical value (engineering units) through
    /// "scaling" and an analog format into a raw word, with noise, quantisation, clamping and
    /// fault injection (open circuit = overrange word, short circuit = underrange word, forced
    /// out-of-range word, frozen value, engineering offset, drift).
    /// </summary>
    internal sealed class AnalogSensor : Block
    {
        /// <summary>
        /// Last raw word produced with no raw-replacing fault active; "frozen" falls back to it.
        /// </summary>
        private double _last;
        private double _lagged = double.NaN;  // first-order lag state, seeded at Init (NaN = unset)
        /// <summary>
        /// Raw word output while the "frozen" fault is active.
        /// </summary>
        private double _frozenRaw;
        /// <summary>
        /// Raw word output while the "out_of_range" fault is active.
        /// </summary>
        private double _forcedRaw;
        /// <summary>
        /// Engineering offset added while the "offset" fault is active.
        /// </summary>
        private double _faultOffset;
        /// <summary>
        /// Drift rate in engineering units per hour, and below it the drift accumulated since the
        /// fault was applied.
        /// </summary>
        private double _driftPerH;
        private double _drift;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            get
            {
                // With the defaults the raw word equals the engineering value rounded to whole
                // counts and clamped to the signed 16-bit range.
                return new[]
                {
                    Kv.P("factor", 1), Kv.P("offset", 0), Kv.P("offset_eng", 0), Kv.P("noise", 0),
                    Kv.P("quant", 1), Kv.P("clamp_min", -32768), Kv.P("clamp_max", 32767),
                    // First-order lag time constant (ms) applied to the engineering value before
                    // the raw word is formed; 0 = instantaneous.
                    Kv.P("lag_ms", 0),
                };
            }
        }
        protected override IEnumerable<string> InputPorts { get { return new[] { "in" }; } }
        protected override IEnumerable<Tuple<string, OutKind, string>> OutputPorts { get { return new[] { Kv.O("out", OutKind.Raw, null) }; } }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "scaling" }; } }
        public override IEnumerable<string> FaultTypes
        {
            get { return new[] { "open_circuit", "short_circuit", "out_of_range", "frozen", "offset", "drift" }; }
        }

        protected override void ConfigureExtra(JObject j)
        {
            if (!Wired("in")) throw new PlantModelException("block '" + Name + "' (AnalogSensor): 'in' must be wired.");
            var sc = j["scaling"];
            if (sc == null) return;
            // "scaling" is block sugar resolved into concrete numbers (factor/offset/clamp_*), so the
            // compiled parameters stay the engine's one model: explicit keys always win.
            var explicitKeys = new HashSet<string>(j.Properties().Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
            Action<string, double> Def = (d, v) => { if (!explicitKeys.Contains(d)) P[d] = v; };
            // fullS is the raw full-scale word; overMax and underMin are the clamp limits that
            // scaling presets install.
            const double fullS = 27648, overMax = 32511, underMin = -4864;
            if (sc.Type == JTokenType.String)
            {
                switch (((string)sc).Trim().ToLowerInvariant())
                {
                    // factor 10 maps 21.5 degC to raw 215.
                    case "pt1000": case "pt100": case "rtd":  // 0.1 degC per count
                        Def("factor", 10.0); Def("offset", 0.0); break;
                    // 276.48 = 27648 / 100, so 100 %RH maps to full scale; the same holds for the
                    // CO2 presets: 5.5296 = 27648 / 5000 and 13.824 = 27648 / 2000.
                    case "rh": case "percent":                // full scale = 100 (%RH)
                        Def("factor", 276.48); Def("offset", 0.0); Def("clamp_min", underMin); Def("clamp_max", overMax); break;
                    case "co2_5000":                          // full scale = 5000 ppm
                        Def("factor", 5.5296); Def("offset", 0.0); Def("clamp_min", underMin); Def("clamp_max", overMax); break;
                    case "co2_2000":                          // full scale = 2000 ppm
                        Def("factor", 13.824); Def("offset", 0.0); Def("clamp_min", underMin); Def("clamp_max", overMax); break;
                    default: throw new PlantModelException("block '" + Name + "': unknown scaling '" + sc + "' (pt1000, rh, percent, co2_5000, co2_2000 or {eng_min, eng_max, raw_min, raw_max}).");
                }
            }
            else if (sc is JObject so)
            {
                // Linear scaling; raw bounds default to the analog format's full scale (0..27648),
                // which also brings the format's underrange/overrange clamp.
                string w = "block '" + Name + "' scaling";
                // eng −50..150 with default raw 0..27648 gives factor 27648 / 200 = 138.24 and
                // offset 0 − (−50)·138.24 = 6912, so −50 maps to 0 and 150 to 27648.
                double emin = Num(so["eng_min"], w + ".eng_min"), emax = Num(so["eng_max"], w + ".eng_max");
                double rmin = so["raw_min"] != null ? Num(so["raw_min"], w + ".raw_min") : 0;
                double rmax = so["raw_max"] != null ? Num(so["raw_max"], w + ".raw_max") : fullS;
                // Equal engineering bounds would make the factor a division by zero.
                if (Math.Abs(emax - emin) < 1e-12) throw new PlantModelException(w + ": eng_min = eng_max.");
                double factor = (rmax - rmin) / (emax - emin);
                Def("factor", factor);
                Def("offset", rmin - emin * factor);
                // Only the default raw range gets the format clamp; custom raw bounds keep the
                // clamp_min/clamp_max already in force.
                if (rmin == 0 && rmax == fullS) { Def("clamp_min", underMin); Def("clamp_max", overMax); }
            }
            else throw new PlantModelException("block '" + Name + "': scaling must be a preset name or an object.");
        }

        public override void Init(StepContext ctx)
        {
            _lagged = double.NaN;     // force the first Step to seed the lag with the real input
            Step(ctx, 0);             // publish the initial value (also seeds the lag state)
        }

        public override void Step(StepContext ctx, double dtS)
        {
            // offset_eng is applied before the lag, so the lag smooths the shifted value.
            double e = ctx.Get(InPort("in")) + this["offset_eng"];
            double lag = this["lag_ms"];
            if (lag > 0)
            {
                if (double.IsNaN(_lagged)) _lagged = e;
                else _lagged += (e - _lagged) * (1.0 - Math.Exp(-dtS * 1000.0 / lag));
                e = _lagged;
            }
            // Fault shaping acts on the physical value before conversion; the noise does too
            // (an analog converter's noise lives in the physical signal, not in the scaling).
            if (Fault == "offset") e += _faultOffset;
            else if (Fault == "drift") { _drift += _driftPerH * dtS / 3600.0; e += _drift; }
            if (this["noise"] > 0) e += this["noise"] * ctx.Rng.NextGaussian();
            // The engineering value becomes the raw word through factor and offset.
            double raw = e * this["factor"] + this["offset"];
            double q = this["quant"];
            // Rounds to a multiple of quant, with halves away from zero: q 1 turns 215.5 into 216
            // and −2.5 into −3; q 10 turns 213 into 210.
            raw = q > 0 ? Math.Round(raw / q, MidpointRounding.AwayFromZero) * q : raw;
            raw = Math.Max(this["clamp_min"], Math.Min(this["clamp_max"], raw));
            // Raw-replacing faults override after the clamp, so their words are not limited by
            // clamp_min/clamp_max. _last updates in every other case, including the offset and
            // drift faults.
            switch (Fault)
            {
                case "open_circuit": raw = 32767; break;   // sensor/wire fault -> overrange word
                case "short_circuit": raw = -32768; break; // wire short / low limit -> underrange word
                case "out_of_range": raw = _forcedRaw; break;
                case "frozen": raw = _frozenRaw; break;
                default: _last = raw; break;
            }
            ctx.Set(Out["out"], raw);
        }

        public override string ApplyFault(string type, JObject args)
        {
            switch (type)
            {
                case "open_circuit":
                case "short_circuit":
                    Fault = type;
                    return type;
                case "out_of_range":
                    // Without fault.raw the forced word is 32511, the same value as overMax.
                    _forcedRaw = args != null && args["raw"] != null ? Num(args["raw"], "fault.raw") : 32511;
                    Fault = type; return "out of range, raw " + _forcedRaw.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "frozen":
                    // An explicit value goes through factor and offset and is rounded to a whole
                    // count, bypassing quant and clamp; without one, the last healthy word is
                    // held.
                    _frozenRaw = args != null && args["value"] != null
                        ? Math.Round(Num(args["value"], "fault.value") * this["factor"] + this["offset"])
                        : _last;
                    Fault = type; return "frozen at raw " + _frozenRaw.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "offset":
                    // The engineering offset is read from "value", falling back to "offset".
                    _faultOffset = Num(args != null && args["value"] != null ? args["value"] : (args != null ? args["offset"] : null), "fault.value (engineering offset)");
                    Fault = type; return "offset " + _faultOffset.ToString(System.Globalization.CultureInfo.InvariantCulture) + " (engineering units)";
                case "drift":
                    _driftPerH = Num(args != null ? args["per_hour"] : null, "fault.per_hour");
                    // Reapplying drift restarts the accumulation from zero.
                    _drift = 0;
                    Fault = type; return "drift " + _driftPerH.ToString(System.Globalization.CultureInfo.InvariantCulture) + " per hour (engineering units)";
                default:
                    return base.ApplyFault(type, args);
            }
        }
    }
}
