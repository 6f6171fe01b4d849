// Stand-in for the PLCSIM Advanced runtime API, used to run ObneLio on machines without PLCSIM Advanced.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Siemens.Simatic.Simulation.Runtime
{
    public interface IInstance
    {
        int ID { get; }
        string Name { get; }
        EOperatingState OperatingState { get; }
        EOperatingMode OperatingMode { get; set; }
        uint OverwrittenMinimalCycleTime_ns { get; set; }
        DateTime SystemTime { get; set; }
        STagInfo[] TagInfos { get; }
        SIPSuite4[] ControllerIPSuite4 { get; }
        event Delegate_II_EREC_DT_EOS_EOS OnOperatingStateChanged;
        ERuntimeErrorCode PowerOn(uint in_TimeOut_ms);
        ERuntimeErrorCode PowerOff(uint in_TimeOut_ms);
        void Run(uint in_TimeOut_ms);
        void Stop(uint in_TimeOut_ms);
        void MemoryReset(uint in_TimeOut_ms);
        void UnregisterInstance();
        void SetIPSuite(uint in_InterfaceID, SIPSuite4 in_IPSuite, bool in_IsRemanent);
        void UpdateTagList();
        SDataValue Read(string in_Tag);
        void WriteBool(string in_Tag, bool in_Value);
        void WriteInt16(string in_Tag, short in_Value);
        void WriteInt32(string in_Tag, int in_Value);
        void WriteFloat(string in_Tag, float in_Value);
        void WriteDouble(string in_Tag, double in_Value);
        void RunToNextSyncPoint();
    }

    /// <summary>
    /// A simulated CPU without a program: a tag table (a tag is created by its first write), the
    /// operating state, and a PLC clock that advances by the minimal cycle time at every single step.
    /// </summary>
    internal sealed class SimulationInstance : IInstance
    {
        /// <summary>
        /// A tag exists here only once it has been written, whereas PLCSIM Advanced takes its tag
        /// list from the downloaded program and rejects writes to tags that are not in that list.
        /// </summary>
        private readonly Dictionary<string, SDataValue> _tags = new Dictionary<string, SDataValue>(StringComparer.OrdinalIgnoreCase);
        private EOperatingMode _mode;

        public SimulationInstance(int id, string name) { ID = id; Name = name; }

        public int ID { get; }
        public string Name { get; }
        public EOperatingState OperatingState { get; private set; } = EOperatingState.Off;
        public uint OverwrittenMinimalCycleTime_ns { get; set; } = 100000000;
        public DateTime SystemTime { get; set; } = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public event Delegate_II_EREC_DT_EOS_EOS OnOperatingStateChanged;

        /// <summary>A running CPU freezes at the next sync point when a single-step mode is set and runs on with Default.</summary>
        public EOperatingMode OperatingMode
        {
            get { return _mode; }
            set
            {
                _mode = value;
                if (value != EOperatingMode.Default && OperatingState == EOperatingState.Run) Enter(EOperatingState.Freeze);
                else if (value == EOperatingMode.Default && OperatingState == EOperatingState.Freeze) Enter(EOperatingState.Run);
            }
        }

        /// <summary>
        /// The in_TimeOut_ms argument is ignored by every call in this stub, and state changes take
        /// effect at once, whereas PLCSIM Advanced waits up to that time for the change.
        /// </summary>
        public ERuntimeErrorCode PowerOn(uint in_TimeOut_ms) { if (OperatingState == EOperatingState.Off) Enter(EOperatingState.Stop); return ERuntimeErrorCode.OK; }
        public ERuntimeErrorCode PowerOff(uint in_TimeOut_ms) { Enter(EOperatingState.Off); return ERuntimeErrorCode.OK; }
        public void Run(uint in_TimeOut_ms) { Powered(); Enter(_mode == EOperatingMode.Default ? EOperatingState.Run : EOperatingState.Freeze); }
        public void Stop(uint in_TimeOut_ms) { Powered(); Enter(EOperatingState.Stop); }

        /// <summary>Every tag back to its type's zero value; a running CPU goes to Stop.</summary>
        public void MemoryReset(uint in_TimeOut_ms)
        {
            Powered();
            lock (_tags) foreach (var k in _tags.Keys.ToList()) _tags[k] = new SDataValue { Type = _tags[k].Type };
            Enter(EOperatingState.Stop);
        }

        public void UnregisterInstance()
        {
            if (OperatingState != EOperatingState.Off)
                throw new SimulationRuntimeException(ERuntimeErrorCode.InvalidOperatingState, "Instance '" + Name + "' must be powered off to be unregistered.");
            SimulationRuntimeManager.Unregister(this);
        }

        private SIPSuite4 _ip;
        public SIPSuite4[] ControllerIPSuite4 => new[] { _ip };
        public void SetIPSuite(uint in_InterfaceID, SIPSuite4 in_IPSuite, bool in_IsRemanent)
        {
            Powered();
            if (in_InterfaceID != 0) throw new SimulationRuntimeException(ERuntimeErrorCode.InvalidArgument, "Interface " + in_InterfaceID + " does not exist.");
            _ip = in_IPSuite;
        }

        /// <summary>
        /// This only checks that the instance is powered, whereas PLCSIM Advanced rebuilds the tag
        /// list from the downloaded program, so here the list stays exactly as earlier writes left
        /// it.
        /// </summary>
        public void UpdateTagList() { Powered(); }

        public STagInfo[] TagInfos
        {
            get { lock (_tags) return _tags.Select(t => new STagInfo { Name = t.Key, PrimitiveDataType = t.Value.Type }).ToArray(); }
        }

        public SDataValue Read(string in_Tag)
        {
            Powered();
            lock (_tags)
                return _tags.TryGetValue(in_Tag ?? "", out var v) ? v
                    : throw new SimulationRuntimeException(ERuntimeErrorCode.DoesNotExist, "Tag '" + in_Tag + "' does not exist.");
        }

        public void WriteBool(string in_Tag, bool in_Value) => Put(in_Tag, new SDataValue { Type = EPrimitiveDataType.Bool, Bool = in_Value });
        public void WriteInt16(string in_Tag, short in_Value) => Put(in_Tag, new SDataValue { Type = EPrimitiveDataType.Int16, Int16 = in_Value });
        public void WriteInt32(string in_Tag, int in_Value) => Put(in_Tag, new SDataValue { Type = EPrimitiveDataType.Int32, Int32 = in_Value });
        public void WriteFloat(string in_Tag, float in_Value) => Put(in_Tag, new SDataValue { Type = EPrimitiveDataType.Float, Float = in_Value });
        public void WriteDouble(string in_Tag, double in_Value) => Put(in_Tag, new SDataValue { Type = EPrimitiveDataType.Double, Double = in_Value });

        /// <summary>One cycle in a single-step mode: Freeze, Run for one minimal cycle time, Freeze again.</summary>
        public void RunToNextSyncPoint()
        {
            Powered();
            if (_mode == EOperatingMode.Default || OperatingState != EOperatingState.Freeze)
                throw new SimulationRuntimeException(ERuntimeErrorCode.InvalidOperatingState,
                    "RunToNextSyncPoint needs a single-step mode and a frozen CPU (mode " + _mode + ", state " + OperatingState + ").");
            Enter(EOperatingState.Run);
            SystemTime = SystemTime.AddTicks(OverwrittenMinimalCycleTime_ns / 100);
            Enter(EOperatingState.Freeze);
        }

        private void Put(string tag, SDataValue v)
        {
            Powered();
            if (string.IsNullOrEmpty(tag)) throw new SimulationRuntimeException(ERuntimeErrorCode.InvalidArgument, "Tag name is empty.");
            lock (_tags) _tags[tag] = v;
        }

        private void Powered()
        {
            if (OperatingState == EOperatingState.Off)
                throw new SimulationRuntimeException(ERuntimeErrorCode.InstanceNotRunning, "Instance '" + Name + "' is powered off.");
        }

        private void Enter(EOperatingState state)
        {
            var prev = OperatingState;
            if (prev == state) return;
            OperatingState = state;
            OnOperatingStateChanged?.Invoke(this, ERuntimeErrorCode.OK, SystemTime, prev, state);
        }
    }
}
