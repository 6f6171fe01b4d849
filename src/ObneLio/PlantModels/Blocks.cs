using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    // Simulation blocks. Low-fidelity, deliberately simple models — the point is that
    // control logic can be exercised end to end, not process accuracy.

    /// <summary>
    /// A water storage tank. Fully self-contained block: any number of inflows/outflows 
    /// (a list — "name" or ["name", ...]; each value in m3/h) and a leak fault, which
    /// adds EXTRA loss on top of the outflow. Integration: level += (inlet - outlet) / area * dt 
    /// clamped to [0, height].
    ///
    /// Example: { "type": "Tank", "inflow": "p_out", "outflow": ["p_tap", "p_loss"] }
    ///          { "type": "Tank", "inflow": [...], "outflow": [...] }
    /// </summary>
    internal sealed class Tank : Block
    {
        private List<Port> _inflow = new List<Port>();
        private List<Port> _outflow = new List<Port>();
        private double _level; private double _leak;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            get
            {
                return new[]
                {
                    Kv.P("area_m2", 2.0), Kv.P("height_m", 4.0),
                    Kv.P("initial_level_m", 2.0), Kv.P("empty_level_m", 0.05)
                };
            }
        }

        /// <summary> 'where' for shape errors ("one or a list of ..."). Shared by inflow/outflow and pump. </summary>
        internal static List<Port> ParseList(JToken t, string where)
        {
            // A missing key yields an empty list, so a tank with no inflow or outflow is valid and
            // only the leak can change its level.
            if (t == null) { return new List<Port>(); }
            var arr = t as JArray;
            if (arr != null)
            {
                // Each element is tagged with its index, so a shape error names the exact entry,
                // e.g. "...inflow[1]".
                return arr.Select((x, i) => Port.Parse(x, where + "[" + i + "]")).ToList();
            }
            return new List<Port> { Port.Parse(t, where) };
        }

        protected override IEnumerable<string> InputPorts { get { return Enumerable.Empty<string>(); } }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "inflow", "outflow" }; } }

        protected override IEnumerable<System.Tuple<string, OutKind, string>> OutputPorts
        {
            get
            {
                return new[]
                {
                    Kv.O("level_m", OutKind.Internal, "{name}.level_m"),
                    Kv.O("level_pct", OutKind.Internal, "{name}.level_pct"),
                    Kv.O("volume_m3", OutKind.Internal, "{name}.volume_m3"),
                    Kv.O("empty", OutKind.Internal, "{name}.empty"),
                    Kv.O("full", OutKind.Internal, "{name}.full")
                };
            }
        }

        // "leak" — which adds EXTRA loss on top of the outflow.
        
        public override IEnumerable<string> FaultTypes { get { return new[] { "leak" }; } }

        protected override void ConfigureExtra(JObject j)
        {
            _inflow = ParseList(j["inflow"], "block '" + Name + "' (Tank) inflow");
            _outflow = ParseList(j["outflow"], "block '" + Name + "' (Tank) outflow");
            // Both are divisors further on (level change over area, level_pct over height), so
            // zero or negative values are rejected at configuration.
            if (this["area_m2"] <= 0 || this["height_m"] <= 0)
            {
                throw new PlantModelException("block '" + Name + "' (Tank): area_m2 and height_m must be > 0.");
            }
        }

        public override IEnumerable<Port> AllInputs()
        {
            // Outflows are inputs too: the tank reads their values rather than driving them.
            return _inflow.Concat(_outflow);
        }

        public double Level { get { return _level; } }

        public override void Init(StepContext ctx)
        {
            // The start level is clamped into [0, height_m], so an out-of-range parameter cannot
            // start the tank overfull or negative.
            _level = Clamp(this["initial_level_m"]);
            Emit(ctx);
        }

        protected override void OnParamChanged(string p)
        {
            if (string.Equals(p, "initial_level_m", System.StringComparison.OrdinalIgnoreCase))
            {
                // Changing initial_level_m while running resets the current level at once, not
                // only at the next Init.
                _level = Clamp(this["initial_level_m"]); // Live
            }
        }

        private double Clamp(double l)
        {
            return System.Math.Max(0.0, System.Math.Min(this["height_m"], l));
        }

        public override void Step(StepContext ctx, double dtS)
        {
            // Negative port values are floored at 0, so an inflow can never drain the tank and an
            // outflow can never fill it; direction comes only from the list a port is in.
            double inlet = _inflow.Sum(p => System.Math.Max(0.0, ctx.Get(p)));
            // The leak counts only while the active fault is "leak"; _leak keeps its value after
            // the fault changes but then adds nothing.
            double outlet = _outflow.Sum(p => System.Math.Max(0.0, ctx.Get(p))) + (Fault == "leak" ? _leak : 0.0);
            // Flows are in m3/h, so dividing by 3600 gives m3/s; times dtS gives m3, and over
            // area_m2 gives metres. Example: a 7.2 m3/h net inflow for 10 s into 2 m2 raises the
            // level by 0.01 m.
            _level = Clamp(_level + ((inlet - outlet) / 3600.0 * dtS) / this["area_m2"]);
            Emit(ctx);
        }

        private void Emit(StepContext ctx)
        {
            ctx.Set(Out["level_m"], _level);
            ctx.Set(Out["level_pct"], _level / this["height_m"] * 100.0);
            ctx.Set(Out["volume_m3"], _level * this["area_m2"]);
            // The 1e-12 margins let a level clamped exactly to a bound still report empty or full
            // despite floating-point rounding.
            ctx.Set(Out["empty"], _level <= this["empty_level_m"] + 1e-12);
            ctx.Set(Out["full"], _level >= this["height_m"] - 1e-12);
        }

        public override string ApplyFault(string type, JObject args)
        {
            if (type == "leak")
            {
                // Without an m3h argument the leak defaults to 1 m3/h.
                _leak = args?["m3h"] != null ? Num(args["m3h"], "fault leak m3h") : 1.0;
                Fault = type;
                return "leak " + _leak + " m3/h";
            }
            return base.ApplyFault(type, args);
        }
    }

    /// <summary>
    /// The pump module: a pressure header with up to 6 pumps. The total flow follows
    /// the pump curve, the pressure follows the balance point with a first-order lag
    /// (tau_ms) and the pump speeds ramp (ramp_ms). Per pump: run (BOOL), optional speed (%).
    /// </summary>
    internal sealed class PumpHeader : Block
    {
        /// <summary> Per pump: its run/speed ports and its current speed. </summary>
        private sealed class PumpPorts
        {
            public Port Run;
            public Port Speed;
            /// <summary>
            /// Current speed as a fraction of full speed, 0..1; it ramps towards the target and
            /// never jumps.
            /// </summary>
            public double N; // aktuelle Drehzahl [0..1]
        }

        private const int MaxPumps = 6;
        private readonly List<PumpPorts> _pumps = new List<PumpPorts>();
        private double _p;
        private double _burst;

        protected override IEnumerable<KeyValuePair<string, double>> ParamDefaults
        {
            get
            {
                return new[]
                {
                    Kv.P("q_max_m3h", 25.0), Kv.P("h_max_bar", 6.0), Kv.P("p_nom_bar", 4.0),
                    Kv.P("demand_exponent", 0.5),
                    Kv.P("tau_ms", 1000.0), Kv.P("ramp_ms", 3000.0),
                    Kv.P("initial_pressure_bar", 0.0),
                    Kv.P("max_substep_ms", 200.0),
                    // No flow from a dry source: a wired suction must exceed this.
                    Kv.P("min_suction", 0.0)
                };
            }
        }

        protected override IEnumerable<string> InputPorts { get { return new[] { "demand", "suction" }; } }
        protected override IEnumerable<string> ExtraKeys { get { return new[] { "pumps" }; } }

        // "burst" — extra outflow (m3/h).
        public override IEnumerable<string> FaultTypes { get { return new[] { "burst" }; } } 

        protected override IEnumerable<System.Tuple<string, OutKind, string>> OutputPorts
        {
            get
            {
                var outs = new List<System.Tuple<string, OutKind, string>>
                {
                    Kv.O("pressure_bar", OutKind.Internal, "{name}.pressure_bar"),
                    Kv.O("flow_m3h", OutKind.Internal, "{name}.flow_m3h")
                };
                // All MaxPumps pairs of outputs are always declared, even when fewer pumps are
                // configured; Emit writes 0 for the unused ones.
                for (int i = 1; i <= MaxPumps; i++)
                {
                    outs.Add(Kv.O("p" + i + "_flow", OutKind.Internal, "{name}.p" + i + "_flow"));
                    outs.Add(Kv.O("p" + i + "_speed", OutKind.Internal, "{name}.p" + i + "_speed"));
                }
                return outs;
            }
        }

        protected override void ConfigureExtra(JObject j)
        {
            string where = "block '" + Name + "' (PumpHeader)";
            var pumps = j["pumps"] as JArray;
            if (pumps == null || pumps.Count == 0)
            {
                throw new PlantModelException(where + ": 'pumps' must be a non-empty list of {run, speed}.");
            }
            // The cap matches the fixed p1..p6 outputs declared above.
            if (pumps.Count > MaxPumps)
            {
                throw new PlantModelException(where + ": at most " + MaxPumps + " pumps.");
            }
            _pumps.Clear();
            for (int i = 0; i < pumps.Count; i++)
            {
                var p = pumps[i] as JObject;
                if (p == null || p["run"] == null)
                {
                    throw new PlantModelException(where + " pumps[" + i + "]: needs 'run' (and optionally 'speed').");
                }
                // Only run and speed are accepted, so a misspelt key fails at configuration
                // instead of being silently ignored.
                foreach (var prop in p.Properties())
                {
                    if (prop.Name != "run" && prop.Name != "speed")
                    {
                        throw new PlantModelException(where + " pumps[" + i + "]: unknown key '" + prop.Name + "' (run, speed).");
                    }
                }
                _pumps.Add(new PumpPorts
                {
                    Run = Port.Parse(p["run"], where + " pumps[" + i + "].run"),
                    Speed = p["speed"] != null ? Port.Parse(p["speed"], where + " pumps[" + i + "].speed") : null
                });
            }
            // h_max_bar feeds the closing pressure, and p_nom_bar is a divisor in DemandFlow.
            if (this["q_max_m3h"] <= 0 || this["h_max_bar"] <= 0 || this["p_nom_bar"] <= 0)
            {
                throw new PlantModelException(where + ": q_max_m3h, h_max_bar and p_nom_bar must be > 0.");
            }
        }

        public override IEnumerable<Port> AllInputs()
        {
            // Pumps without a speed port contribute only their run port.
            return _pumps.SelectMany(p => p.Speed == null ? new[] { p.Run } : new[] { p.Run, p.Speed })
                         .Concat(In.Values);
        }

        public double Pressure { get { return _p; } }

        public override void Init(StepContext ctx)
        {
            // Every pump starts at standstill, so pressure builds through the ramp after Init.
            foreach (var p in _pumps) { p.N = 0; }
            _p = System.Math.Max(0.0, this["initial_pressure_bar"]);
            Emit(ctx);
        }

        protected override void OnParamChanged(string p)
        {
            if (string.Equals(p, "initial_pressure_bar", System.StringComparison.OrdinalIgnoreCase))
            {
                _p = System.Math.Max(0.0, this["initial_pressure_bar"]); // Live
            }
        }

        /// <summary> Pump curve: Q = Qmax * n * sqrt(1 - P / (Hmax*n^2)). 0 on 'n = 0' or on close. </summary>
        internal double PumpFlow(double n, double p)
        {
            // Below 1e-6 speed the pump is treated as stopped, which also keeps closeP from
            // reaching 0 in the division below.
            if (n <= 1e-6)
            {
                return 0.0;
            }
            // The closing (shut-off) pressure scales with speed squared. Example: h_max_bar 6 at n
            // 0.5 gives 1.5 bar, and above that pressure the pump delivers nothing.
            double closeP = this["h_max_bar"] * n * n;
            return p >= closeP
                ? 0.0
                : this["q_max_m3h"] * n * System.Math.Sqrt(System.Math.Max(0.0, 1.0 - p / closeP));
        }

        /// <summary> consumption based on the pressure: (0 on P <= 0). </summary>
        internal double DemandFlow(double demand, double p)
        {
            // With exponent 0.5 and p_nom 4: demand 10 at 1 bar gives 10*sqrt(0.25) = 5 m3/h.
            return p <= 0.0 || demand <= 0.0
                ? 0.0
                : demand * System.Math.Pow(p / this["p_nom_bar"], this["demand_exponent"]);
        }

        /// <summary> The pressure at which supply and consumption balance (bisection: the supply falls and the consumption rises with P). </summary>
        private double Equilibrium(double demand)
        {
            // The upper bracket is the highest closing pressure of any pump; no pump can deliver
            // above it.
            double hi = _pumps.Max(x => this["h_max_bar"] * x.N * x.N);
            if (hi <= 1e-9)
            {
                return 0.0; // it is not running → 0 bar regardless of consumption
            }
            if (demand <= 0.0)
            {
                return hi; // closed line → it reaches the maximum pressure that the pumps give
            }
            double lo = 0.0;
            // 60 halvings shrink the bracket below double precision relative to hi. This relies on
            // supply minus demand falling monotonically with pressure.
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (lo + hi);
                double f = _pumps.Sum(x => PumpFlow(x.N, mid)) - DemandFlow(demand, mid);
                if (f > 0.0) { lo = mid; } else { hi = mid; }
            }
            return 0.5 * (lo + hi);
        }

        public override void Step(StepContext ctx, double dtS)
        {
            // An unwired suction counts as always available; a wired one must be strictly above
            // min_suction.
            bool suction = !Wired("suction") || ctx.Get(InPort("suction")) > this["min_suction"]; // dry inlet = no water = pump idle
            // A burst adds its flow to the demand and never reduces it; the total is floored at 0.
            double demand = System.Math.Max(0.0, (Wired("demand") ? ctx.Get(InPort("demand")) : 0.0) +
                                                 (Fault == "burst" ? _burst : 0.0));
            // The wanted speeds (run/speed) — they do NOT move in one jump, each pump ramps towards them.
            double[] target = _pumps.Select(x =>
            {
                if (!suction || !ctx.GetBool(x.Run))
                {
                    return 0.0;
                }
                double s = x.Speed == null ? 100.0 : ctx.Get(x.Speed);
                // Speed is clamped to 0..100 % and scaled to 0..1. A pump without a speed port
                // runs at full speed when its run input is set.
                return System.Math.Max(0.0, System.Math.Min(100.0, s)) / 100.0;
            }).ToArray();
            // Hydraulics on small steps for the duration of the cycle: the ramp is an explicit integration,
            // so the cycle is sliced into substeps of at most max_substep_ms.
            double maxMs = System.Math.Max(0.001, this["max_substep_ms"] / 1000.0);
            // The 1e-9 stops rounding from adding an extra substep. Example: dt 1 s with 0.2 s
            // substeps gives 5 substeps of 0.2 s.
            int subSteps = System.Math.Max(1, (int)System.Math.Ceiling(dtS / maxMs - 1e-9));
            double h = dtS / subSteps;
            // When dtS is 0 the loop does not run, and Emit just republishes the current state.
            for (int s = 0; s < subSteps && dtS > 0.0; s++)
            {
                // ramp: the full speed range takes ramp_ms per pump
                double step = this["ramp_ms"] <= 0.0 ? double.PositiveInfinity : h / (this["ramp_ms"] / 1000.0);
                for (int i = 0; i < _pumps.Count; i++)
                {
                    var x = _pumps[i];
                    double d = target[i] - x.N;
                    x.N = System.Math.Abs(d) <= step ? target[i] : x.N + System.Math.Sign(d) * step;
                }
                double p = Equilibrium(demand);
                double tau = this["tau_ms"] / 1000.0;
                // First-order (exact): P follows the balance with a time constant tau.
                _p = tau <= 0.0 ? p : _p + (p - _p) * (1.0 - System.Math.Exp(-h / tau));
            }
            Emit(ctx);
        }

        private void Emit(StepContext ctx)
        {
            double total = 0.0;
            for (int i = 0; i < MaxPumps; i++)
            {
                // Per-pump flow is taken at the lagged pressure _p, not at the balance point, so
                // flow_m3h can differ from demand during transients.
                double q = i < _pumps.Count ? PumpFlow(_pumps[i].N, _p) : 0.0;
                total += q;
                string f;
                // TryGetValue allows an output to be left unmapped without failing.
                if (Out.TryGetValue("p" + (i + 1) + "_flow", out f)) { ctx.Set(f, q); }
                string sp;
                if (Out.TryGetValue("p" + (i + 1) + "_speed", out sp)) { ctx.Set(sp, i < _pumps.Count ? _pumps[i].N * 100.0 : 0.0); }
            }
            ctx.Set(Out["pressure_bar"], _p);
            ctx.Set(Out["flow_m3h"], total);
        }

        public override string ApplyFault(string type, JObject args)
        {
            if (type == "burst")
            {
                // Without an m3h argument the burst defaults to 10 m3/h.
                _burst = args?["m3h"] != null ? Num(args["m3h"], "fault burst m3h") : 10.0;
                Fault = type;
                return "burst " + _burst + " m3/h";
            }
            return base.ApplyFault(type, args);
        }
    }

    /// <summary>
    /// Runs several cycle hooks in the given order; null hooks are skipped.
    /// </summary>
    internal sealed class CompositeHook : ICycleHook
    {
        public readonly List<ICycleHook> Hooks = new List<ICycleHook>();

        public CompositeHook(params ICycleHook[] hooks)
        {
            // Hooks run in the order given; nulls are dropped here so the loops below need no
            // checks.
            Hooks.AddRange(hooks.Where(h => h != null));
        }

        public void BeforeCycle()
        {
            foreach (var h in Hooks) { h.BeforeCycle(); }
        }

        public void AfterCycle(double virtualMs)
        {
            foreach (var h in Hooks) { h.AfterCycle(virtualMs); }
        }
    }
}
