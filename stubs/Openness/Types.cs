// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW.Types
{
    public sealed class PlcTypeSystemGroup
    {
        internal PlcTypeSystemGroup(PlcSoftware software) { Types = new PlcTypeComposition(software); }
        public PlcTypeComposition Types { get; }
    }

    public sealed class PlcTypeComposition : IEnumerable<PlcType>
    {
        internal readonly List<PlcType> Items = new List<PlcType>();
        internal readonly PlcSoftware Software;
        internal PlcTypeComposition(PlcSoftware software) { Software = software; }
        public int Count => Items.Count;
        public IEnumerator<PlcType> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public PlcType Find(string name) => Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A PLC data type, kept as its SCL source (TYPE ... END_TYPE).</summary>
    public sealed class PlcType : IGenerateSource
    {
        private PlcTypeComposition _owner;
        internal readonly string SourceText;
        internal PlcType(PlcTypeComposition owner, string name, string source) { _owner = owner; Name = name; SourceText = source; }

        public string Name { get; }
        public bool IsConsistent { get; internal set; }
        /// <summary>The stand-in has no know-how protection.</summary>
        public bool IsKnowHowProtected => false;

        public void Delete() { _owner?.Items.Remove(this); _owner = null; }

        /// <summary>CrossReferenceService gives the type's cross references.</summary>
        public T GetService<T>() where T : class, IEngineeringService
        {
            return _owner == null ? null : new CrossReferenceService(_owner.Software, Name) as T;
        }
    }
}
