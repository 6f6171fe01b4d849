// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System.Collections;
using System.Collections.Generic;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;

namespace Siemens.Engineering.HW
{
    public sealed class DeviceComposition : IEnumerable<Device>
    {
        internal readonly List<Device> Items = new List<Device>();
        public int Count => Items.Count;
        public IEnumerator<Device> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>A station; a PLC station holds one CPU device item with its PLC software.</summary>
    public sealed class Device
    {
        internal Device() { DeviceItems = new DeviceItemComposition(); }
        public string Name { get; internal set; }
        public string TypeIdentifier { get; internal set; }
        public DeviceItemComposition DeviceItems { get; }
    }

    public sealed class DeviceItemComposition : IEnumerable<DeviceItem>
    {
        internal readonly List<DeviceItem> Items = new List<DeviceItem>();
        public int Count => Items.Count;
        public IEnumerator<DeviceItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class DeviceItem
    {
        internal DeviceItem() { DeviceItems = new DeviceItemComposition(); }
        internal SoftwareContainer Container;
        public DeviceItemComposition DeviceItems { get; }

        /// <summary>SoftwareContainer for the CPU item of a PLC, otherwise null.</summary>
        public T GetService<T>() where T : class, IEngineeringService { return Container as T; }
    }
}

namespace Siemens.Engineering.HW.Features
{
    public sealed class SoftwareContainer : IEngineeringService
    {
        internal SoftwareContainer(Software software) { Software = software; }
        public Software Software { get; }
    }
}
