using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>How an output reaches the PLC: Number as double, Bool as bool, Raw as int;
    /// Internal and Silent outputs stay on the bus.</summary>
    internal enum OutKind { Number, Bool, Raw, Internal, Silent }

    /// <summary>
    /// One signal-flow block. The contract is deliberately small:
    /// Configure parses parameters and wires (engine side),
    /// then Step(dt) advances one tick and writes its outputs on the bus (scan time).
    /// Reading what the PLC writes is Ports' job, not the block's.
    /// </summary>
    abstract class Block
    {
        public string Name;
        public string Type;

        /// <summary>
        /// Whether the PLC sees this block's outputs; when false they stay on the bus only.
        /// </summary>
        public bool Plc = true;

        // ---- configuration -------------------------------------------------

        /// <summary>Numeric parameters with their defaults.</summary>
        protected abstract IEnumerable<KeyValuePair<string, double>> ParamDefaults { get; }

        /// <summary>Names of the input ports this type understands.</summary>
        protected abstract IEnumerable<string> InputPorts { get; }

        /// <summary>(output port, kind, default); default null = must be wired, empty = derived by the block.</summary>
        protected abstract IEnumerable<Tuple<string, OutKind, string>> OutputPorts { get; }

        // ---- parameters / inputs / outputs ----------------------------------

        public readonly Dictionary<string, double> P = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Port> In = new Dictionary<string, Port>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Out = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Order matters: defaults fill P before the JSON loop, so a key is a parameter only if the
        /// type declares a default, and the JSON value then overrides it.
        /// </summary>
        public void Configure(JObject j)
        {
            // Runs before the defaults and the port lists are read, so a block can use the raw
            // JSON to shape what it declares.
            PreConfigure(j);
            foreach (var d in ParamDefaults) P[d.Key] = d.Value;
            var inNames = new HashSet<string>(InputPorts, StringComparer.OrdinalIgnoreCase);
            var outDefs = OutputPorts.ToDictionary(o => o.Item1, o => o, StringComparer.OrdinalIgnoreCase);
            var reserved = new HashSet<string>(ExtraKeys, StringComparer.OrdinalIgnoreCase)
            { "type", "name", "plc", "comment", "description", "fault" };

            foreach (var p in j.Properties())
            {
                string where = "block '" + Name + "' (" + Type + ") " + p.Name;
                // Reserved and extra keys are skipped here and read later (plc below, extras in
                // ConfigureExtra); any other key must match an input, an output or a parameter, or
                // configuration fails.
                if (reserved.Contains(p.Name)) continue;
                if (inNames.Contains(p.Name)) { In[p.Name] = ParsePortOrList(p.Value, where); continue; }
                if (outDefs.ContainsKey(p.Name))
                {
                    // bare name only — no Port.Parse here, because binding an output to
                    // a constant or an {expr} would "compile" and then silently drop your
                    // write (the block recomputes the signal every tick). Rejected up front.
                    if (p.Value.Type != JTokenType.String || string.IsNullOrWhiteSpace((string)p.Value))
                        throw new PlantModelException(where + ": output must be a signal name.");
                    // Quotes are stripped so a quoted signal name matches the same bus key that
                    // PlantModel uses when it strips quotes from PLC tag names.
                    Out[p.Name] = ((string)p.Value).Trim().Replace("\"", "");
                    continue;
                }
                if (P.ContainsKey(p.Name)) { P[p.Name] = Num(p.Value, where); continue; }
                throw new PlantModelException(where + ": unknown key. Ports in: " + string.Join(", ", inNames)
                    + "; out: " + string.Join(", ", outDefs.Keys) + "; parameters: " + string.Join(", ", P.Keys)
                    + (ExtraKeys.Any() ? "; other: " + string.Join(", ", ExtraKeys) : "") + ".");
            }

            // defaults for unwired outputs, else require them
            foreach (var o in outDefs.Values)
            {
                if (Out.ContainsKey(o.Item1)) continue;
                if (o.Item3 == null) throw new PlantModelException("block '" + Name + "' (" + Type + "): output '" + o.Item1 + "' must be wired.");
                // A default may contain "{name}", replaced by the block name; for example block
                // "P1" with default "{name}.run" writes "P1.run". An empty default adds no entry,
                // so the output stays off the bus.
                if (o.Item3.Length > 0) Out[o.Item1] = o.Item3.Replace("{name}", Name);  // empty default = block computes, no write
            }
            // A non-boolean "plc" value makes the cast throw rather than being coerced.
            if (j["plc"] != null) Plc = (bool)j["plc"];
            ConfigureExtra(j);
            // Snapshot taken after ConfigureExtra, so values set there are also restored by
            // ResetParams.
            _initialP = new Dictionary<string, double>(P, StringComparer.OrdinalIgnoreCase);   // for reset
        }

        protected virtual void PreConfigure(JObject j) { }

        /// <summary>Property names the block reads itself (in ConfigureExtra).</summary>
        protected virtual IEnumerable<string> ExtraKeys { get { return Enumerable.Empty<string>(); } }

        /// <summary>Port for an input property; override when a block understands more (lists).</summary>
        protected virtual Port ParsePortOrList(JToken t, string where) { return Port.Parse(t, where); }

        protected virtual void ConfigureExtra(JObject j) { }

        /// <summary>Liberal number reading for block config: number, bool, or a numeric string.</summary>
        public static double Num(JToken t, string where)
        {
            if (t == null) throw new PlantModelException(where + ": missing number.");
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (double)t;
            if (t.Type == JTokenType.Boolean) return (bool)t ? 1 : 0;
            double d;
            // Invariant culture, so "1.5" parses the same on every machine locale and "1,5" is
            // rejected.
            if (t.Type == JTokenType.String && double.TryParse(((string)t).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                return d;
            throw new PlantModelException(where + ": '" + t + "' is not a number.");
        }

        /// <summary>
        /// Only outputs that are bound to a signal are returned; when Plc is false each one is
        /// reported as Silent so the model keeps it off the PLC inputs.
        /// </summary>
        public IEnumerable<Tuple<string, OutKind>> DeclaredOutputs()
        {
            foreach (var o in OutputPorts)
            {
                string s;
                if (!Out.TryGetValue(o.Item1, out s)) continue;
                yield return Tuple.Create(s, Plc ? o.Item2 : OutKind.Silent);
            }
        }

        /// <summary>Input ports of the block; signals no block produces are read from the PLC.</summary>
        public virtual IEnumerable<Port> AllInputs() { return In.Values; }

        /// <summary>Sets a parameter; an unknown name is rejected with the list of parameters.</summary>
        public void SetParam(string p, double v)
        {
            if (!P.ContainsKey(p))
                throw new PlantModelException("Block '" + Name + "' has no parameter '" + p + "'. Parameters: " + string.Join(", ", P.Keys) + ".");
            // P is updated before the hook runs, so OnParamChanged already sees the new value.
            P[p] = v;
            OnParamChanged(p);
        }

        /// <summary>Hook for derived state after a parameter change.</summary>
        protected virtual void OnParamChanged(string p) { }

        public virtual void Init(StepContext ctx) { }

        /// <summary>Injected failure mode; type "clear" is handled by every block. Returns what was done.</summary>
        public virtual string ApplyFault(string type, JObject args)
        {
            // Clearing only resets Fault; a subclass that keeps extra fault state has to override
            // to clear it.
            if (type == "clear") { Fault = null; return "cleared"; }
            throw new PlantModelException("Block '" + Name + "' (" + Type + ") supports no fault '" + type + "'. Faults: " + string.Join(", ", FaultTypes.Concat(new[] { "clear" })) + ".");
        }
        public virtual IEnumerable<string> FaultTypes { get { return Enumerable.Empty<string>(); } }
        /// <summary>Active injected fault, or null.</summary>
        public string Fault;

        public abstract void Step(StepContext ctx, double dtS);

        // ---- helpers ---------------------------------------------------------

        public void ResetParams()
        {
            // Clear first so any keys added after Configure disappear; the bus and time are reset
            // by PlantModel.Reset, not here.
            P.Clear();
            foreach (var kv in _initialP) P[kv.Key] = kv.Value;
            Fault = null;
        }

        private Dictionary<string, double> _initialP;

        /// <summary>
        /// Throws KeyNotFoundException for an undeclared parameter rather than returning 0.
        /// </summary>
        protected double this[string p] { get { return P[p]; } }
        protected Port InPort(string name) { Port p; return In.TryGetValue(name, out p) ? p : null; }
        protected bool Wired(string name) { return In.ContainsKey(name); }
    }
}
