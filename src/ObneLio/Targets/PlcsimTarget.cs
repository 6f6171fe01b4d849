using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.PlantModels;
using ObneLio.TestSuites;

namespace ObneLio.Targets
{
    /// <summary>A suite target that offers its own tag access to the plant driver and the trace recorder.</summary>
    internal interface IPlcIoProvider { IPlcIo PlcIo { get; } }

    /// <summary>
    /// Suite target over a registered PLCSIM Advanced instance, reached through <see cref="PlcsimApi"/>.
    /// A test runs in the single-step mode SingleStep_CT: every <see cref="Cycle"/> is one synchronised
    /// cycle that advances the virtual time by the test's cycle time. The operating mode found at
    /// <see cref="BeginTest"/> is restored by <see cref="EndTest"/>.
    /// </summary>
    internal sealed class PlcsimTarget : ISuiteTarget, IPlcIoProvider
    {
        public const double DefaultCycleMs = 100;

        private readonly object _inst;
        private readonly Io _io;
        private double _cycleMs = DefaultCycleMs;
        private object _foundMode;
        private DateTime _sinceUtc = DateTime.UtcNow;

        /// <summary>Throws a <see cref="PlcsimException"/> with code DoesNotExist for an unknown instance.</summary>
        public PlcsimTarget(string instanceName, PlcsimStateWatch watch = null)
        {
            Name = instanceName;
            _inst = PlcsimApi.Call(PlcsimApi.Manager, "CreateInterface", instanceName);
            Watch = watch ?? new PlcsimStateWatch();
            Watch.Attach(_inst, instanceName);
            _io = new Io(_inst);
        }

        public string Name { get; }
        public PlcsimStateWatch Watch { get; }
        public IPlcIo PlcIo => _io;
        public double VirtualMs { get; private set; }
        public long Cycles { get; private set; }

        public object Read(string tag) => _io.Read(tag);

        /// <summary>Writes with the tag's own data type. PLCSIM has no output screen, so bypassScreen changes nothing.</summary>
        public void Write(string tag, JToken value, bool bypassScreen = false)
            => _io.Write(tag, value is JValue v ? v.Value : value?.ToString());

        public void BeginTest(double? cycleTimeMs)
        {
            _cycleMs = cycleTimeMs ?? DefaultCycleMs;
            _sinceUtc = DateTime.UtcNow;
            var state = PlcsimApi.Get(_inst, "OperatingState").ToString();
            if (state != "Run" && state != "Freeze") throw NotRunning(state, null);
            _foundMode = PlcsimApi.Get(_inst, "OperatingMode");
            // The tag list may have changed with a download since the last test.
            PlcsimApi.Call(_inst, "UpdateTagList");
            _io.Types.Clear();
            if (Math.Round(_cycleMs * 1e6) > uint.MaxValue) throw new ArgumentException("cycle time " + _cycleMs + " ms is above the limit of PLCSIM Advanced, 4294.967 ms (" + uint.MaxValue + " ns).");
            PlcsimApi.Set(_inst, "OverwrittenMinimalCycleTime_ns", (uint)Math.Min(uint.MaxValue, Math.Round(_cycleMs * 1e6)));
            PlcsimApi.Set(_inst, "OperatingMode", "SingleStep_CT");
        }

        public void EndTest()
        {
            PlcsimApi.Set(_inst, "OperatingMode", _foundMode ?? "Default");
        }

        /// <summary>Between two cycles the instance waits at its sync point in single-step mode,
        /// so a paused test keeps it frozen as it is.</summary>
        public void Freeze() { }

        public void Cycle()
        {
            try { PlcsimApi.Call(_inst, "RunToNextSyncPoint"); }
            catch (PlcsimException e)
            {
                var state = PlcsimApi.Get(_inst, "OperatingState").ToString();
                if (state == "Run" || state == "Freeze") throw;
                throw NotRunning(state, e);
            }
            VirtualMs += _cycleMs;
            Cycles++;
        }

        /// <summary>"not running" makes the runner end the test; the watch's last transition and the
        /// settings this target knows give the likely cause.</summary>
        private Exception NotRunning(string state, Exception inner)
        {
            var last = Watch.Since(_sinceUtc).LastOrDefault();
            var notes = PlcsimStateWatch.Analyze(last, new PlcsimSettings { Mode = _foundMode?.ToString(), MinCycleMs = _cycleMs });
            return new InvalidOperationException("PLCSIM instance '" + Name + "' is not running (" + state + "" +
                (last != null ? "; " + last : "") + "). " + string.Join(" ", notes), inner);
        }

        /// <summary>Tag access with each tag's data type read once per test; batches go tag by tag,
        /// since the API's batch read takes its array by reference.</summary>
        private sealed class Io : IPlcIo, IPlcBatchIo
        {
            private readonly object _inst;
            public readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Io(object inst) { _inst = inst; }

            public object Read(string tag)
            {
                var v = PlcsimApi.Call(_inst, "Read", tag);
                var type = PlcsimApi.Field(v, "Type").ToString();
                Types[tag] = type;
                return PlcsimApi.Field(v, type);
            }

            public void Write(string tag, object value)
            {
                if (!Types.ContainsKey(tag)) Read(tag);
                PlcsimApi.Call(_inst, "Write" + Types[tag], tag, value);
            }

            public object[] ReadMany(IList<string> tags) => tags.Select(Read).ToArray();

            public void WriteMany(IList<string> tags, IList<object> values)
            {
                for (int i = 0; i < tags.Count; i++) Write(tags[i], values[i]);
            }
        }
    }
}
