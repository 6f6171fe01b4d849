// Stand-in for the PLCSIM Advanced runtime API, used to run ObneLio on machines without PLCSIM Advanced.
using System;

namespace Siemens.Simatic.Simulation.Runtime
{
    public enum ERuntimeErrorCode { OK, Failed, InvalidArgument, DoesNotExist, AlreadyExists, InstanceNotRunning, InvalidOperatingState }

    public enum EOperatingState { InvalidOperatingState, Off, Booting, Stop, Startup, Run, Freeze, ShuttingDown, Hold }

    /// <summary>Default runs freely; the single-step modes stop at every sync point (end of cycle).</summary>
    public enum EOperatingMode { Default, SingleStep_C, SingleStep_CP, SingleStep_CT, SingleStep_CPT }

    public enum EPrimitiveDataType { Unspecific, Bool, Int16, Int32, Float, Double }

    /// <summary>A tag value: Type names the property that holds it.</summary>
    public struct SDataValue
    {
        public EPrimitiveDataType Type { get; set; }
        public bool Bool { get; set; }
        public short Int16 { get; set; }
        public int Int32 { get; set; }
        public float Float { get; set; }
        public double Double { get; set; }
    }

    public struct STagInfo { public string Name; public EPrimitiveDataType PrimitiveDataType; }

    public struct SInstanceInfo { public int ID; public string Name; }

    public enum ENetworkMode { Softbus, TCPIP }

    /// <summary>IP address, subnet mask and default gateway of a PLC interface.</summary>
    public struct SIPSuite4
    {
        public SIPSuite4(string in_IPAddress, string in_SubnetMask, string in_DefaultGateway)
        { IPAddress = in_IPAddress; SubnetMask = in_SubnetMask; DefaultGateway = in_DefaultGateway; }
        public string IPAddress, SubnetMask, DefaultGateway;
    }

    public delegate void Delegate_II_EREC_DT_EOS_EOS(IInstance in_Sender, ERuntimeErrorCode in_ErrorCode, DateTime in_DateTime,
        EOperatingState in_PrevState, EOperatingState in_OperatingState);

    public class SimulationRuntimeException : Exception
    {
        public SimulationRuntimeException(ERuntimeErrorCode code, string message) : base(message) { RuntimeErrorCode = code; }
        public ERuntimeErrorCode RuntimeErrorCode { get; }
    }
}
