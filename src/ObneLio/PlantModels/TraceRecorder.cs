using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// Cycle hook that records the watched PLC tags and model signals into a Trajectory
    /// at a uniform interval of virtual time, counted from Start.
    /// </summary>
    internal sealed class TraceRecorder : ICycleHook
    {
        private readonly IPlcIo _io;
        private readonly IPlantModel _model;
        private double _t0;
        private bool _started;

        public readonly Trajectory Trajectory;
        public long ReadCalls;
        public long Errors;
        public string LastError;
        private readonly List<string> _plcTags = new List<string>();
        private readonly List<string> _modelSignals = new List<string>();
        private readonly HashSet<string> _bools = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Names = new List<string>();

        /// <summary>
        /// Batch reading of measurement tags: one read call per sample. With a remote link
        /// every read is a roundtrip, so it is worth reading ALL the watched tags at once.
        /// If the IO does not support batching (or the batch fails once), it falls back to
        /// single-tag reads.
        /// </summary>
        public bool UseBatch = true;

        /// <param name="io">Where the measurement tags are read from.</param>
        /// <param name="model">The model: where the 'model:*' signal series are read from.</param>
        /// <param name="names">Tag names; quotes are stripped and duplicates are removed. A name that
        /// starts with "model:" is a MODEL SIGNAL, not a tag.</param>
        public TraceRecorder(IPlcIo io, IPlantModel model, IEnumerable<string> names, double intervalMs = 1000.0, int maxSamples = 20000)
        {
            _io = io;
            _model = model;
            // The interval is at least 1 ms.
            Trajectory = new Trajectory(Math.Max(1.0, intervalMs), maxSamples);
            foreach (string raw in names ?? Enumerable.Empty<string>())
            {
                string n = (raw ?? "").Replace("\"", "").Trim();
                // Duplicates are compared case-insensitively after quotes and whitespace are
                // stripped; the first spelling is kept.
                if (n.Length == 0 || Names.Contains(n, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }
                Names.Add(n);
                if (IsModel(n)) { _modelSignals.Add(n); } else { _plcTags.Add(n); }
            }
        }

        /// <summary> Is it a model signal ('model:*') and not a tag. </summary>
        public static bool IsModel(string n) { return n.StartsWith("model:", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// Cuts off the "model:" prefix, which is 6 characters long; only valid for names where
        /// IsModel is true.
        /// </summary>
        public static string ModelName(string n) { return n.Substring(6).Trim(); }

        /// <summary> Tags read from the PLC (excluding the model ones) — the watched set. </summary>
        public IReadOnlyList<string> PlcTags { get { return _plcTags; } }

        public double StartMs { get { return _t0; } }

        /// <summary> Start of recording; t=0 of the story is the virtual time of this moment. </summary>
        public void Start(double virtualMs)
        {
            _t0 = virtualMs;
            _started = true;
            // Restarting discards the earlier recording; times are measured from this virtual
            // moment.
            Trajectory.Clear();
            Sample(virtualMs, force: true);
        }

        public void BeforeCycle() { }

        public void AfterCycle(double virtualMs)
        {
            if (!_started)
            {
                return;
            }
            // Due is called with time relative to _t0, the same base used in Record.
            if (!Trajectory.Due(virtualMs - _t0))
            {
                return; // no PLC read at all if no sample is due (the reads are not free, especially not remote)
            }
            Sample(virtualMs, force: false);
        }

        /// <summary> It guarantees a final sample at the given moment (e.g. the end of the verification). </summary>
        public void SampleNow(double virtualMs)
        {
            if (!_started)
            {
                return;
            }
            // A final sample is skipped only when the last one is already at this moment, which
            // avoids a duplicate time.
            if (Trajectory.Count == 0 || Math.Abs(Trajectory.Times[Trajectory.Count - 1] - (virtualMs - _t0)) > 1e-6)
            {
                Sample(virtualMs, force: true); // the last moment of the story, even if it is not exactly at the reporting interval
            }
        }

        private void Sample(double virtualMs, bool force)
        {
            var vals = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (_plcTags.Count > 0 && _io != null)
            {
                try
                {
                    // One call per sample (instead of one per tag) if the IO can; otherwise per-tag reads.
                    object[] raw = null;
                    if (UseBatch)
                    {
                        var b = _io as IPlcBatchIo;
                        if (b != null)
                        {
                            try { raw = b.ReadMany(_plcTags); ReadCalls++; }
                            catch (Exception be) { UseBatch = false; LastError = "batch read failed, single tags from now on: " + be.Message; }
                        }
                    }
                    // raw is null when batching is off, the IO has no batch support, or the batch
                    // just failed.
                    if (raw == null)
                    {
                        raw = new object[_plcTags.Count];
                        for (int i = 0; i < _plcTags.Count; i++)
                        {
                            raw[i] = _io.Read(_plcTags[i]);
                            ReadCalls++;
                        }
                    }
                    for (int i = 0; i < _plcTags.Count; i++)
                    {
                        // Once a tag has been seen as bool it stays marked digital.
                        if (raw[i] is bool) { _bools.Add(_plcTags[i]); }
                        vals[_plcTags[i]] = PlantModel.ToDouble(raw[i]);
                    }
                }
                catch (Exception e)
                {
                    Errors++;
                    LastError = e.Message;
                    // Any read failure blanks all PLC tags for this sample; model signals are
                    // still recorded.
                    foreach (string n in _plcTags) { vals[n] = double.NaN; }
                }
            }
            foreach (string n in _modelSignals)
            {
                double v;
                vals[n] = _model != null && _model.TryGetSignal(ModelName(n), out v) ? v : double.NaN;
            }
            Trajectory.Record(virtualMs - _t0, vals, force);
        }

        /// <summary>
        /// The recorded story as a table; tags that were read as BOOL are marked digital.
        /// </summary>
        public TraceTable ToTable()
        {
            var t = TraceTable.From(Trajectory, Names);
            foreach (string b in _bools) { t.Digital.Add(b); }
            return t;
        }
    }
}
