// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace Siemens.Engineering.CrossReference
{
    public enum CrossReferenceFilter { AllObjects }

    public enum ReferenceType { UsedBy }

    /// <summary>
    /// The cross references of a block, PLC data type or tag. The stand-in knows only where the
    /// object is used: by each block or PLC data type whose source calls, instantiates, declares
    /// or accesses it by name.
    /// </summary>
    public sealed class CrossReferenceService : IEngineeringService
    {
        private readonly PlcSoftware _software;
        private readonly string _name;
        internal CrossReferenceService(PlcSoftware software, string name) { _software = software; _name = name; }

        /// <summary>The object as the one source; each block or PLC data type using it is a reference with a UsedBy location.</summary>
        public CrossReferenceResult GetCrossReferences(CrossReferenceFilter filter)
        {
            var users = _software.AllBlocks().Select(b => b.SourceText != null ? Scl.Names(b.SourceText) : Names(b.Xml).Concat(new[] { (b as InstanceDB)?.InstanceOfName }))
                .Concat(_software.TypeGroup.Types.Select(t => Scl.Names(t.SourceText)));
            var source = new SourceObject { Name = _name };
            foreach (var names in users.Where(n => n.Contains(_name, StringComparer.OrdinalIgnoreCase)))
            {
                var reference = new ReferenceObject();
                reference.Locations.Items.Add(new Location { ReferenceType = ReferenceType.UsedBy });
                source.References.Items.Add(reference);
            }
            var result = new CrossReferenceResult();
            result.Sources.Items.Add(source);
            return result;
        }

        /// <summary>What a SimaticML block names: called blocks, global operands and instances, the data types of its members.</summary>
        private static IEnumerable<string> Names(XDocument doc)
        {
            foreach (var e in doc.Descendants())
            {
                string kind = e.Name.LocalName;
                if (kind == "CallInfo") yield return (string)e.Attribute("Name");
                else if ((kind == "Access" || kind == "Instance") && (string)e.Attribute("Scope") == "GlobalVariable")
                    yield return (string)e.Descendants().FirstOrDefault(c => c.Name.LocalName == "Component")?.Attribute("Name");
                else if (kind == "Member")
                    foreach (Match m in Regex.Matches((string)e.Attribute("Datatype") ?? "", "\"([^\"]+)\"")) yield return m.Groups[1].Value;
            }
        }
    }

    public sealed class CrossReferenceResult
    {
        internal CrossReferenceResult() { Sources = new SourceObjectComposition(); }
        public SourceObjectComposition Sources { get; }
    }

    public sealed class SourceObjectComposition : IEnumerable<SourceObject>
    {
        internal readonly List<SourceObject> Items = new List<SourceObject>();
        public IEnumerator<SourceObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>An object whose cross references were asked for.</summary>
    public sealed class SourceObject
    {
        internal SourceObject() { References = new ReferenceObjectComposition(); }
        public string Name { get; internal set; }
        public ReferenceObjectComposition References { get; }
    }

    public sealed class ReferenceObjectComposition : IEnumerable<ReferenceObject>
    {
        internal readonly List<ReferenceObject> Items = new List<ReferenceObject>();
        public IEnumerator<ReferenceObject> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>An object that uses the source (the stand-in names it not), with the places of that use.</summary>
    public sealed class ReferenceObject
    {
        internal ReferenceObject() { Locations = new LocationComposition(); }
        public LocationComposition Locations { get; }
    }

    public sealed class LocationComposition : IEnumerable<Location>
    {
        internal readonly List<Location> Items = new List<Location>();
        public IEnumerator<Location> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class Location
    {
        internal Location() { }
        public ReferenceType ReferenceType { get; internal set; }
    }
}
