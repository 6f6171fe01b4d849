using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>What a cycle hook needs of a plant: PLC outputs in, PLC inputs out, signals.</summary>
    internal interface IPlantModel
    {
        double TimeMs { get; }
        IReadOnlyCollection<string> PlcOutputs { get; }
        IReadOnlyCollection<string> PlcInputs { get; }
        IDictionary<string, object> Step(IReadOnlyDictionary<string, object> plcOutputs, double dtMs);
        IDictionary<string, double> Signals();
        bool TryGetSignal(string name, out double value);
    }

    /// <summary>
    /// Construction validates the wiring: duplicate block names and two producers of one
    /// signal are rejected.
    /// </summary>
    sealed class PlantModel : IPlantModel
    {
        private readonly List<Block> _blocks;
        private readonly Dictionary<string, Block> _byName;
        private readonly List<string> _plcOutputs;
        private readonly ulong _seed;
        private readonly double _maxDtMs;
        private readonly Dictionary<string, double> _bus = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, double> _forced = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, OutKind> _plcInputs = new Dictionary<string, OutKind>(StringComparer.OrdinalIgnoreCase);
        public readonly List<KeyValuePair<double, string>> EventLog = new List<KeyValuePair<double, string>>();
        private bool _initialized;
        private readonly StepContext _ctx;

        public PlantModel(string name, string description, IEnumerable<Block> blocks, ulong seed, double maxDtMs = 60000.0)
        {
            Name = name;
            Description = description;
            _blocks = blocks.ToList();
            _seed = seed;
            _maxDtMs = maxDtMs;
            _ctx = new StepContext(this);
            Rng = new PlantRng(seed);

            _byName = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in _blocks)
            {
                // Block names are matched case-insensitively, so "Pump" and "pump" count as
                // duplicates.
                if (_byName.ContainsKey(b.Name)) throw new PlantModelException("Duplicate block name '" + b.Name + "'.");
                _byName[b.Name] = b;
            }
            // bus producers and PLC-driven inputs
            var produced = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in _blocks)
                foreach (var o in b.DeclaredOutputs())
                {
                    string prev;
                    // At most one producer per signal, silent ones included, so WriteSignal never
                    // has two blocks overwriting each other within one tick.
                    if (produced.TryGetValue(o.Item1, out prev))
                        throw new PlantModelException("Signal '" + o.Item1 + "' is produced by both '" + prev + "' and '" + b.Name + "'.");
                    produced[o.Item1] = b.Name;
                    // Producing a signal and being exposed to the PLC are separate: silent and
                    // internal outputs are still claimed on the bus but are never sent to the PLC.
                    if (o.Item2 != OutKind.Silent && o.Item2 != OutKind.Internal) _plcInputs[o.Item1] = o.Item2;
                }
            // inputs that no block produces are read from the PLC; constant ports are skipped
            _plcOutputs = _blocks.SelectMany(b => b.AllInputs()).Where(p => p != null && !p.IsConstant && !produced.ContainsKey(p.Signal))
                .Select(p => p.Signal).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public PlantRng Rng { get; private set; }
        public double TimeMs { get; private set; }

        public IReadOnlyList<Block> Blocks { get { return _blocks; } }
        public IReadOnlyCollection<string> PlcOutputs { get { return _plcOutputs; } }
        public IReadOnlyCollection<string> PlcInputs { get { return _plcInputs.Keys; } }
        public IReadOnlyCollection<string> ForcedSignals { get { return _forced.Keys; } }

        public Block GetBlock(string name)
        {
            Block b;
            if (!_byName.TryGetValue(name, out b))
                throw new PlantModelException("No block '" + name + "'. Blocks: " + string.Join(", ", _byName.Keys) + ".");
            return b;
        }

        /// <summary>
        /// An unwritten signal reads as 0, which is the value every input sees before the first
        /// write.
        /// </summary>
        internal double Read(string signal) { double v; return _bus.TryGetValue(signal, out v) ? v : 0; }
        internal void WriteSignal(string signal, double value)
        {
            if (signal == null) return;                 // silent output — computed, not bound to a bus signal
            // A forced value takes priority over every writer, block outputs and PLC values alike,
            // until it is released.
            double forced; _bus[signal] = _forced.TryGetValue(signal, out forced) ? forced : value;
        }

        /// <summary>Current bus value, e.g. for neighbour checks in tests and the client's verbs.</summary>
        public bool TryGetSignal(string name, out double value) { return _bus.TryGetValue((name ?? "").Replace("\"", "").Trim(), out value); }
        public IDictionary<string, double> Signals() { return new Dictionary<string, double>(_bus, StringComparer.OrdinalIgnoreCase); }

        private void EnsureInit()
        {
            if (_initialized) return;
            _initialized = true;
            foreach (var b in _blocks) b.Init(_ctx);
        }

        /// <summary>
        /// Fixed sub-steps (max dt), so a long scan interval stays stable. Returns the PLC-facing
        /// values rendered by output kind. With dtMs == 0 the blocks step once with zero time.
        /// </summary>
        public IDictionary<string, object> Step(IReadOnlyDictionary<string, object> plcOutputs, double dtMs)
        {
            // Rejected up front because NaN or infinity would either never end the sub-step loop
            // or corrupt TimeMs.
            if (dtMs < 0 || double.IsNaN(dtMs) || double.IsInfinity(dtMs)) throw new ArgumentOutOfRangeException("dtMs");
            if (plcOutputs != null)
                foreach (var kv in plcOutputs) WriteSignal(kv.Key.Replace("\"", "").Trim(), ToDouble(kv.Value));
            // Init runs lazily on the first Step and again after Reset, once the PLC values are
            // already on the bus.
            EnsureInit();

            double left = dtMs;
            // do/while so dtMs == 0 still steps once. Example: dtMs 150000 with max 60000 gives
            // sub-steps 60000, 60000, 30000.
            do
            {
                double h = Math.Min(left, _maxDtMs);
                left -= h;
                TimeMs += h;
                foreach (var b in _blocks) b.Step(_ctx, h / 1000.0);
            } while (left > 1e-9);
            return PlcValues();
        }

        /// <summary>PLC-facing values rendered by output kind, for a cycle hook to feed the tags.</summary>
        public IDictionary<string, object> PlcValues()
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _plcInputs)
            {
                double v = Read(kv.Key);
                switch (kv.Value)
                {
                    // Bool uses a 0.5 threshold, so an analog value of 0.4 is false and 0.6 is
                    // true.
                    case OutKind.Bool: result[kv.Key] = v > 0.5; break;
                    case OutKind.Raw: result[kv.Key] = (int)Math.Round(v); break;
                    default: result[kv.Key] = v; break;
                }
            }
            return result;
        }

        public static double ToDouble(object v)
        {
            if (v == null) return 0;
            if (v is bool) return (bool)v ? 1 : 0;
            if (v is string)
            {
                double d;
                string s = ((string)v).Trim();
                if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
                // A string that is not a number is 1 only when it is "true", ignoring case; any
                // other text is 0.
                return s.ToLowerInvariant() == "true" ? 1 : 0;
            }
            var jv = v as JValue;
            if (jv != null) return ToDouble(jv.Value);    // tags stream as JValue, not bare bool
            var c = v as IConvertible;
            return c == null ? 0 : c.ToDouble(CultureInfo.InvariantCulture);
        }

        // ---- test levers ----

        /// <summary>
        /// Set one block parameter by address "block.parameter". Rejects unknown blocks and
        /// parameters with the list (no silent no-op).
        /// </summary>
        public void SetParameter(string address, double value)
        {
            string a = (address ?? "").Trim();
            // LastIndexOf, so a block name containing dots still works: "a.b.gain" means block
            // "a.b", parameter "gain".
            int dot = a.LastIndexOf('.');
            if (dot <= 0 || dot == a.Length - 1)
                throw new PlantModelException("Parameter address '" + address + "' must be 'block.parameter'.");
            GetBlock(a.Substring(0, dot)).SetParam(a.Substring(dot + 1), value);
            EventLog.Add(new KeyValuePair<double, string>(TimeMs, "set " + a + " = " + value.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// Apply or clear a fault: {block, type}, {signal, force|release}, or {clear_all}.
        /// </summary>
        public string ApplyFault(JObject f)
        {
            if (f == null) throw new PlantModelException("fault must be an object.");
            string what;
            // Checked in order: clear_all, then signal, then block; an object with several keys
            // takes only the first branch that matches.
            if (f["clear_all"] != null && (bool)f["clear_all"])
            {
                foreach (var b in _blocks) if (b.Fault != null) b.ApplyFault("clear", f);
                _forced.Clear();
                what = "all faults cleared";
            }
            else if (f["signal"] != null)
            {
                string sig = ((string)f["signal"]).Replace("\"", "").Trim();
                if (f["release"] != null && (bool)f["release"]) { _forced.Remove(sig); what = "released " + sig; }
                else if (f["force"] != null)
                {
                    double v = f["force"].Type == JTokenType.Boolean ? ((bool)f["force"] ? 1 : 0) : Block.Num(f["force"], "fault.force");
                    // The bus is written too, so the forced value is visible immediately rather
                    // than only after the next write.
                    _forced[sig] = v; _bus[sig] = v;
                    what = "forced " + sig + " = " + v.ToString(CultureInfo.InvariantCulture);
                }
                else throw new PlantModelException("A signal fault needs force (value) or release=true.");
            }
            else if (f["block"] != null)
            {
                Block b = GetBlock((string)f["block"]);
                string type = ((string)f["type"] ?? "").Trim().ToLowerInvariant();
                if (type.Length == 0)
                    throw new PlantModelException("fault needs type. Block '" + b.Name + "' supports: "
                        + string.Join(", ", b.FaultTypes.Concat(new[] { "clear" })) + ".");
                what = b.Name + ": " + b.ApplyFault(type, f);
            }
            else throw new PlantModelException("fault needs block + type, signal + force/release, or clear_all.");
            EventLog.Add(new KeyValuePair<double, string>(TimeMs, "fault " + what));
            return what;
        }

        /// <summary>Time 0 again: clock, bus, forces, parameters and the random stream (repeatable runs).</summary>
        public void Reset()
        {
            TimeMs = 0;
            _bus.Clear();
            _forced.Clear();
            EventLog.Clear();
            // A new generator from the same seed makes the random stream repeat after a reset.
            Rng = new PlantRng(_seed);
            foreach (var b in _blocks) b.ResetParams();
            // Makes the next Step call Init on every block again.
            _initialized = false;
        }

        /// <summary>Facts for validate: block list with resolved ports and the PLC I/O surface.</summary>
        public object Describe()
        {
            return new
            {
                name = Name,
                description = Description,
                blocks = _blocks.Select(b => new
                {
                    name = b.Name,
                    type = b.Type,
                    inputs = b.In.ToDictionary(k => k.Key, k => k.Value.ToString()),
                    outputs = b.Out,
                }).ToList(),
                plc_outputs = _plcOutputs,
                plc_inputs = _plcInputs.Keys.OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList(),
            };
        }
    }
}
