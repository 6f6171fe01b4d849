using ObneLio.PlantModels;

namespace ObneLio.Targets
{
    /// <summary>A suite target that offers its own tag access to the plant driver and the trace recorder.</summary>
    internal interface IPlcIoProvider { IPlcIo PlcIo { get; } }
}
