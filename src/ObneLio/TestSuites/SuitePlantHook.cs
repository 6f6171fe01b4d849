using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json.Linq;

using ObneLio.PlantModels;
using ObneLio.Targets;

namespace ObneLio.TestSuites
{
    /// <summary>Tag I/O over an arbitrary <see cref="ISuiteTarget"/>: the plant
    /// model's and the trace recorder's tag-access path when the target does
    /// not provide its own <see cref="IPlcIo"/>.</summary>
    internal sealed class TargetIo : IPlcIo
    {
        private readonly ISuiteTarget _t;
        public TargetIo(ISuiteTarget t) { _t = t; }

        public object Read(string tag) { return _t.Read(tag); }

        public void Write(string tag, object value)
        {
            // Bool and int keep their JSON type; every other value is written as a double.
            if (value is bool) _t.Write(tag, new Newtonsoft.Json.Linq.JValue((bool)value), true);
            else if (value is int) _t.Write(tag, new Newtonsoft.Json.Linq.JValue((int)value), true);
            else _t.Write(tag, new Newtonsoft.Json.Linq.JValue(PlantModel.ToDouble(value)), true);
        }
    }

    /// <summary>Suite-level plant-model integration: for a test with
    /// "use_model", resets the model and starts a model driver on OnTestStart,
    /// steps it around each scan cycle, and on OnTestEnd adds the per-test
    /// PLC-communication statistics and the model events to the result note.
    /// Also serves the model read / set / fault / series services
    /// (<see cref="ISuitePlant"/>).</summary>
    internal sealed class SuitePlantHook : ISuiteHook, ISuitePlant
    {
        private readonly PlantModel _model;
        private readonly double _recordMs;
        private PlantModelDriver _driver;
        private bool _active;
        public long ReadCalls, WriteCalls, Steps;
        public double IoMs, ModelMs;
        public string BatchNote;

        public SuitePlantHook(PlantModel model, double recordMs = 1000)
        {
            if (model == null) throw new ArgumentNullException("model");
            _model = model;
            // Both intervals are clamped to at least 1 ms, so zero or negative settings cannot
            // make sampling run every cycle without bound.
            _recordMs = Math.Max(1.0, recordMs);
        }

        public PlantModel Model { get { return _model; } }
        public bool Active { get { return _active; } }
        /// <summary>The driver of the test currently running, or null.</summary>
        public PlantModelDriver Driver { get { return _driver; } }

        internal static IPlcIo IoFor(HookContext ctx)
        {
            // A target that exposes its own IPlcIo is used directly; any other target is wrapped
            // in TargetIo.
            var p = ctx.Target as IPlcIoProvider;
            if (p != null && p.PlcIo != null) return p.PlcIo;
            return new TargetIo(ctx.Target);
        }

        public void OnTestStart(HookContext ctx)
        {
            _active = ctx.Test.UseModel;
            // Cleared first so a test without "use_model" never sees the previous test's driver
            // through Driver or the ISuitePlant services.
            _driver = null;
            if (!_active) return;
            // Reset before the driver is built, so each test starts from the model's initial state
            // regardless of earlier tests and faults.
            _model.Reset();
            _driver = new PlantModelDriver(_model, IoFor(ctx), _recordMs);
            _driver.Start(ctx.VirtualMs);
        }

        public void BeforeCycle(HookContext ctx)
        {
            if (_active) _driver.BeforeCycle();
        }

        public void AfterCycle(HookContext ctx)
        {
            if (_active) _driver.AfterCycle(ctx.VirtualMs);
        }

        public void OnTestEnd(HookContext ctx, TestResult result)
        {
            if (_driver != null)
            {
                // Running totals across all tests in the suite; the note below reports only this
                // test's figures.
                ReadCalls += _driver.ReadCalls;
                WriteCalls += _driver.WriteCalls;
                Steps += _driver.Steps;
                // Keeps the last non-null note, so a test without one does not clear a note from
                // an earlier test.
                if (_driver.BatchNote != null) BatchNote = _driver.BatchNote;
                IoMs += _driver.IoMs;
                ModelMs += _driver.ModelMs;
                result.Note =
                    SuiteRunner.Join(result.Note, string.Format(CultureInfo.InvariantCulture,
                        "plant model: {0} steps, tag I/O {1:0} ms in {2} read + {3} write calls, model {4:0} ms",
                        _driver.Steps, _driver.IoMs, _driver.ReadCalls, _driver.WriteCalls, _driver.ModelMs));
                if (_model.EventLog.Count > 0)
                    result.Note = SuiteRunner.Join(result.Note, "model events: " +
                        string.Join("; ", _model.EventLog.Select(delegate(KeyValuePair<double, string> e)
                            { return (e.Key / 1000.0).ToString("0.#", CultureInfo.InvariantCulture) + " s " + e.Value; })));
            }
            // Cleared even when no driver ran, so cycle callbacks before the next OnTestStart do
            // nothing.
            _active = false;
        }

        // ---- ISuitePlant -------------------------------------------------
        public double ReadModel(string signal)
        {
            var v = double.NaN;
            // Unknown signals give NaN rather than an exception.
            return _model.TryGetSignal(signal, out v) ? v : double.NaN;
        }

        public void ModelSet(string address, double value)
        {
            _model.SetParameter(address, value);
            // After a parameter or fault changes the model, the driver is refreshed so the next
            // cycle uses the new state; with no running test only the model changes.
            if (_driver != null) _driver.Refresh();
        }

        public string Fault(JObject fault)
        {
            var label = _model.ApplyFault(fault);
            if (_driver != null) _driver.Refresh();
            return label;
        }

        public List<Sample> ModelSeries(string signal, double sinceMs)
        {
            // Without an active driver the result is an empty list, never null.
            if (_driver == null) return new List<Sample>();
            return _driver.Trajectory.Series(signal, sinceMs, double.PositiveInfinity);
        }

        public void Invalidate(IEnumerable<string> tags)
        {
            if (_driver == null) return;
            // Only tags the driver actually drives are passed on; the others are ignored.
            _driver.Invalidate(tags.Where(_driver.DrivesTag).ToList());
        }
    }

    /// <summary>Suite-level recorder integration: for a test with a "trace",
    /// starts a <see cref="TraceRecorder"/> that samples the requested signals
    /// every N ms while the sequence runs (also reading the plant model when one
    /// is active), takes a sample at each step end (<see cref="IStepObserver"/>),
    /// and on OnTestEnd writes the sampled table to the suite run directory as a
    /// CSV (per test id) and attaches the relative path + sha256 to the result,
    /// tolerating read and write errors.</summary>
    internal sealed class SuiteTraceHook : ISuiteHook, IStepObserver
    {
        private readonly Func<string> _runDir;
        private readonly double _intervalMs;
        private readonly SuitePlantHook _plant;
        private TraceRecorder _rec;

        public SuiteTraceHook(Func<string> runDir, double intervalMs, SuitePlantHook plant = null)
        {
            _runDir = runDir;
            _intervalMs = Math.Max(1.0, intervalMs);
            _plant = plant;
        }

        /// <summary>The recorder of the test currently running, or null.</summary>
        public TraceRecorder Recorder { get { return _rec; } }

        public void OnTestStart(HookContext ctx)
        {
            _rec = null;
            // A null or empty trace list means no recorder for this test.
            if (ctx.Test.Trace == null || ctx.Test.Trace.Count == 0) return;
            _rec = new TraceRecorder(SuitePlantHook.IoFor(ctx),
                _plant != null && _plant.Active ? _plant.Model : null, ctx.Test.Trace, _intervalMs, 20000);
            _rec.Start(ctx.VirtualMs);
        }

        public void BeforeCycle(HookContext ctx) { }

        public void AfterCycle(HookContext ctx) { if (_rec != null) _rec.AfterCycle(ctx.VirtualMs); }

        public void OnStepEnd(HookContext ctx) { if (_rec != null) _rec.SampleNow(ctx.VirtualMs); }

        public void OnTestEnd(HookContext ctx, TestResult result)
        {
            if (_rec == null) return;
            var rec = _rec;
            var tt = rec.ToTable();
            var info = new TraceInfo
            {
                Signals = tt.Names.ToList(),
                Digital = tt.Digital.Count > 0 ? tt.Digital.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList() : null,
                Samples = tt.Count,
                IntervalMs = rec.Trajectory.IntervalMs,
                Error = rec.Errors > 0 ? (rec.Errors + " read error(s), last: " + rec.LastError) : null
            };
            // Csv and Sha256 are set only after the file is fully written, so a failed write
            // leaves both null and only the error text is reported.
            try
            {
                // The relative path always uses '/', so the stored result path is
                // platform-neutral; it is converted only to build the local path.
                var rel = "traces/" + TrajectoryChart.SafeName(result.Id) + ".csv";
                var path = Path.Combine(_runDir(), rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The hash is computed over the same bytes written to disk, without a BOM, so the
                // recorded sha256 matches the file as read back.
                var bytes = new UTF8Encoding(false).GetBytes(tt.ToCsv(0));
                File.WriteAllBytes(path, bytes);
                info.Csv = rel;
                info.Sha256 = Suite.Hex(SHA256.Create().ComputeHash(bytes));
            }
            catch (Exception e)
            {
                info.Error = SuiteRunner.Join(info.Error, "writing the trace failed: " + e.Message);
            }
            result.Trace = info;
            _rec = null;
        }
    }
}
