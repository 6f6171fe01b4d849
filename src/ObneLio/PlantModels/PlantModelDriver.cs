using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ObneLio.PlantModels
{
    /// <summary>Single-tag access to the PLC.</summary>
    internal interface IPlcIo { object Read(string tag); void Write(string tag, object value); }

    /// <summary>Optional batch access of an <see cref="IPlcIo"/>: one call for many tags, values in tag order.</summary>
    internal interface IPlcBatchIo { object[] ReadMany(IList<string> tags); void WriteMany(IList<string> tags, IList<object> values); }

    /// <summary>Called around every PLC scan cycle.</summary>
    internal interface ICycleHook { void BeforeCycle(); void AfterCycle(double virtualMs); }

    /// <summary>
    /// Steps a plant inside a cycle loop: the virtual clock advances
    /// once per scan (dt = scan interval), outputs are bound before, inputs and the trajectory after.
    /// Batch I/O is used when the transport provides it and falls back to single-tag access
    /// otherwise — every plant works over plain PLC reads.
    /// </summary>
    sealed class PlantModelDriver : ICycleHook
    {
        private readonly IPlantModel _model;
        private readonly IPlcIo _io;
        private IDictionary<string, object> _pending;
        private double _lastMs;
        private bool _started;
        private List<string> _outTags;

        public readonly Trajectory Trajectory;
        public long Reads, Writes, Steps, ReadCalls, WriteCalls;
        public string BatchNote;                 // non-null once batch had to be given up

        /// <summary>Monitor-only signals recorded from PLC tags the plant does not drive.</summary>
        public readonly List<string> RecordPlcTags = new List<string>();

        public PlantModelDriver(IPlantModel model, IPlcIo io, double recordIntervalMs = 1000.0)
        {
            _model = model ?? throw new ArgumentNullException("model");
            _io = io ?? throw new ArgumentNullException("io");
            Trajectory = new Trajectory(recordIntervalMs, 100000);
        }

        /// <summary>Use batch transport calls when available; cleared after a batch failure.</summary>
        public bool UseBatch = true;

        public IPlantModel Model { get { return _model; } }
        public double LastMs { get { return _lastMs; } }

        /// <summary>Diagnostics: time spent on transport I/O vs model stepping.</summary>
        public double IoMs { get { return _io_sw.Elapsed.TotalMilliseconds; } }
        public double ModelMs { get { return _model_sw.Elapsed.TotalMilliseconds; } }
        private readonly System.Diagnostics.Stopwatch _io_sw = new System.Diagnostics.Stopwatch();
        private readonly System.Diagnostics.Stopwatch _model_sw = new System.Diagnostics.Stopwatch();
        private Dictionary<string, object> ReadOutputs()
        {
            _io_sw.Start();
            try { return ReadOutputsCore(); } finally { _io_sw.Stop(); }
        }
        private Dictionary<string, object> ReadOutputsCore()
        {
            var outputs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Resolved once and cached, since the model's PLC outputs are fixed once the model has
            // been constructed.
            if (_outTags == null) _outTags = _model.PlcOutputs.ToList();
            if (_outTags.Count == 0) return outputs;
            if (UseBatch && _io is IPlcBatchIo)
            {
                try
                {
                    object[] vals = ((IPlcBatchIo)_io).ReadMany(_outTags);
                    ReadCalls++; Reads += _outTags.Count;
                    // Assumes ReadMany returns one value per tag, in the same order as the tags it
                    // was given.
                    for (int i = 0; i < _outTags.Count; i++) outputs[_outTags[i]] = vals[i];
                    return outputs;
                }
                catch (Exception ex) { DisableBatch("read", ex); }
            }
            foreach (string t in _outTags) { outputs[t] = _io.Read(t); Reads++; ReadCalls++; }
            return outputs;
        }
        private void DisableBatch(string what, Exception ex)
        {
            UseBatch = false;
            BatchNote = "batch " + what + " failed, switched to single-tag access: " + ex.Message;
        }

        /// <summary>Initial PLC inputs from the model's initial state.</summary>
        public void Start(double virtualMs)
        {
            _lastMs = virtualMs;
            _written.Clear();
            // Zero-time step: applies the current PLC outputs and computes initial values without
            // advancing the clock.
            _pending = _model.Step(ReadOutputs(), 0);
            Steps++;
            _started = true;
            // _written was cleared above, so this writes every tag even when a value matches what
            // an earlier run left in the PLC.
            Flush(true);     // first writes go out unconditionally
            Record(true);
        }

        public void BeforeCycle()
        {
            if (!_started) throw new InvalidOperationException("PlantModelDriver.Start was not called.");
            // Writes the values computed after the previous scan, so the PLC reads plant inputs
            // that are one scan behind its own outputs.
            Flush(false);
        }

        public void AfterCycle(double virtualMs)
        {
            if (!_started) throw new InvalidOperationException("PlantModelDriver.Start was not called.");
            // Clamped so a clock that goes backwards does not raise the model's out-of-range
            // exception.
            double dt = Math.Max(0, virtualMs - _lastMs);
            _lastMs = virtualMs;
            var outputs = ReadOutputs();
            _model_sw.Start();
            _pending = _model.Step(outputs, dt);
            _model_sw.Stop();
            Steps++;
            Record(false);
        }

        /// <summary>
        /// Re-read the model's outputs without advancing time; the next flush pushes whatever changed.
        /// Needed after another writer (the scenario, a command) set the same tag between cycles.
        /// </summary>
        public void Refresh()
        {
            if (!_started) return;
            // Counted as a step even though no time passes.
            _pending = _model.Step(ReadOutputs(), 0);
            Steps++;
        }

        /// <summary>Forget remembered values for these tags so the next flush writes them.</summary>
        public void Invalidate(IEnumerable<string> tags)
        {
            foreach (string t in tags) _written.Remove(t);
        }

        // last value written per tag: the steady part writes only what changed
        private readonly Dictionary<string, object> _written = new System.Collections.Generic.Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Transmit pending values: only changed tags (plus everything on the first flush),
        /// in one batch when the transport supports it.
        /// </summary>
        private void Flush(bool all)
        {
            _io_sw.Start();
            try { FlushCore(all); } finally { _io_sw.Stop(); }
        }
        private void FlushCore(bool all)
        {
            if (_pending == null) return;
            var tags = new List<string>();
            var vals = new List<object>();
            foreach (var kv in _pending)
            {
                object prev;
                // Equals on the boxed values, so an int and a double with the same number still
                // count as changed.
                if (all || !_written.TryGetValue(kv.Key, out prev) || !Equals(prev, kv.Value))
                { tags.Add(kv.Key); vals.Add(kv.Value); }
            }
            if (tags.Count == 0) return;
            if (UseBatch && _io is IPlcBatchIo)
            {
                try
                {
                    ((IPlcBatchIo)_io).WriteMany(tags, vals);
                    WriteCalls++; Writes += tags.Count;
                    // Tags are remembered only after the write succeeds, so a failed write is
                    // tried again on the next flush.
                    for (int i = 0; i < tags.Count; i++) _written[tags[i]] = vals[i];
                    return;
                }
                catch (Exception ex) { DisableBatch("write", ex); }
            }
            for (int i = 0; i < tags.Count; i++)
            { _io.Write(tags[i], vals[i]); _written[tags[i]] = vals[i]; Writes++; WriteCalls++; }
        }

        private void Record(bool force)
        {
            // checked first so monitor-only tags are not read when no sample is due
            if (!force && !Trajectory.Due(_model.TimeMs)) return;
            var snapshot = _model.Signals();
            foreach (var t in RecordPlcTags)
                try { snapshot["plc:" + t] = PlantModel.ToDouble(_io.Read(t)); Reads++; } catch { }
            Trajectory.Record(_model.TimeMs, snapshot, force);
        }

        /// <summary>True when the tag is one of the model's PLC inputs, i.e. written by this driver.</summary>
        public bool DrivesTag(string tag) { return _model.PlcInputs.Contains(tag, StringComparer.OrdinalIgnoreCase); }
    }
}
