// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.CrossReference;

namespace Siemens.Engineering.SW.Tags
{
    public sealed class PlcTagTableSystemGroup
    {
        internal PlcTagTableSystemGroup(PlcSoftware software) { TagTables = new PlcTagTableComposition(software); }
        public PlcTagTableComposition TagTables { get; }
    }

    public sealed class PlcTagTableComposition : IEnumerable<PlcTagTable>
    {
        internal readonly List<PlcTagTable> Items = new List<PlcTagTable>();
        internal readonly PlcSoftware Software;
        internal PlcTagTableComposition(PlcSoftware software) { Software = software; }
        public int Count => Items.Count;
        public IEnumerator<PlcTagTable> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public PlcTagTable Find(string name) => Items.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Imports a SimaticML tag table export.</summary>
        public IList<PlcTagTable> Import(FileInfo path, ImportOptions options)
        {
            PlcTagTable table;
            try { table = PlcTagTable.FromXml(this, XDocument.Load(path.FullName)); }
            catch (XmlException e) { throw new EngineeringTargetInvocationException("The file " + path.Name + " is not well-formed XML: " + e.Message); }
            catch (IOException e) { throw new EngineeringTargetInvocationException("The file " + path.FullName + " cannot be read: " + e.Message); }
            var old = Find(table.Name);
            if (old != null && (options & ImportOptions.Override) == 0)
                throw new EngineeringTargetInvocationException("A tag table named '" + table.Name + "' exists already.");
            int at = old == null ? Items.Count : Items.IndexOf(old);
            Items.Remove(old);
            Items.Insert(at, table);
            return new List<PlcTagTable> { table };
        }
    }

    public sealed class PlcTagTable
    {
        private PlcTagTableComposition _owner;
        internal PlcTagTable(PlcTagTableComposition owner, string name)
        {
            _owner = owner; Name = name;
            Tags = new PlcTagComposition(); UserConstants = new PlcUserConstantComposition();
        }

        public string Name { get; }
        internal PlcSoftware Software => _owner?.Software;
        /// <summary>TIA Portal's own table, which cannot be deleted.</summary>
        public bool IsDefault => Name == "Default tag table";
        public PlcTagComposition Tags { get; }
        public PlcUserConstantComposition UserConstants { get; }

        /// <summary>
        /// The options argument is ignored here, while Openness adds default and read-only
        /// attribute values as ExportOptions asks and writes far more attributes per tag than the
        /// three this stub writes.
        /// </summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            if (path.Exists) throw new EngineeringTargetInvocationException("The file " + path.FullName + " exists already.");
            File.WriteAllText(path.FullName, XmlText());
        }

        public void Delete()
        {
            // IsDefault is decided here by the English table name alone, while Openness reports
            // the project's own default tag table whatever its name is.
            if (IsDefault) throw new EngineeringTargetInvocationException("The default tag table cannot be deleted.");
            _owner?.Items.Remove(this);
            _owner = null;
        }

        internal string XmlText()
        {
            int id = 0;
            XElement Row(string kind, string composition, params (string Key, string Value)[] attrs) =>
                new XElement("SW.Tags." + kind, new XAttribute("ID", (++id).ToString("X")), new XAttribute("CompositionName", composition),
                    new XElement("AttributeList", attrs.Where(a => a.Value != null).Select(a => new XElement(a.Key, a.Value))));
            var table = new XElement("SW.Tags.PlcTagTable", new XAttribute("ID", "0"),
                new XElement("AttributeList", new XElement("Name", Name)),
                new XElement("ObjectList",
                    Tags.Items.Select(t => Row("PlcTag", "Tags", ("DataTypeName", t.DataTypeName), ("LogicalAddress", t.LogicalAddress), ("Name", t.Name))),
                    UserConstants.Items.Select(c => Row("PlcUserConstant", "UserConstants", ("DataTypeName", c.DataTypeName), ("Name", c.Name), ("Value", c.Value)))));
            var doc = new XElement("Document", new XElement("Engineering", new XAttribute("version", "V21")), table);
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + doc;
        }

        internal static PlcTagTable FromXml(PlcTagTableComposition owner, XDocument doc)
        {
            var top = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "SW.Tags.PlcTagTable");
            string name = Value(top, "Name");
            if (string.IsNullOrWhiteSpace(name))
                throw new EngineeringTargetInvocationException("The document holds no tag table (Document/SW.Tags.PlcTagTable with a Name).");
            var t = new PlcTagTable(owner, ProjectFiles.CheckName(name.Trim()));
            foreach (var e in top.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcTag"))
                t.Tags.Items.Add(new PlcTag { Table = t, Name = Value(e, "Name"), DataTypeName = Value(e, "DataTypeName"), LogicalAddress = Value(e, "LogicalAddress") });
            foreach (var e in top.Descendants().Where(e => e.Name.LocalName == "SW.Tags.PlcUserConstant"))
                t.UserConstants.Items.Add(new PlcUserConstant { Name = Value(e, "Name"), DataTypeName = Value(e, "DataTypeName"), Value = Value(e, "Value") });
            return t;
        }

        private static string Value(XElement obj, string attribute)
        {
            return obj?.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList")?.Elements().FirstOrDefault(e => e.Name.LocalName == attribute)?.Value;
        }
    }

    /// <summary>
    /// This stub has no Create method, so tags come only from Import, unlike Openness, where a
    /// caller adds tags with PlcTagComposition.Create.
    /// </summary>
    public sealed class PlcTagComposition : IEnumerable<PlcTag>
    {
        internal readonly List<PlcTag> Items = new List<PlcTag>();
        public int Count => Items.Count;
        public IEnumerator<PlcTag> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class PlcTag
    {
        internal PlcTag() { }
        /// <summary>
        /// DataTypeName is an internal field here, while Openness exposes DataTypeName,
        /// LogicalAddress and Name as properties that callers can both read and set.
        /// </summary>
        internal string DataTypeName;
        internal PlcTagTable Table;
        public string Name { get; internal set; }
        public string LogicalAddress { get; internal set; }

        /// <summary>CrossReferenceService gives the tag's cross references.</summary>
        public T GetService<T>() where T : class, IEngineeringService
        {
            return Table.Software == null ? null : new CrossReferenceService(Table.Software, Name) as T;
        }
    }

    public sealed class PlcUserConstantComposition : IEnumerable<PlcUserConstant>
    {
        internal readonly List<PlcUserConstant> Items = new List<PlcUserConstant>();
        public int Count => Items.Count;
        public IEnumerator<PlcUserConstant> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public sealed class PlcUserConstant
    {
        internal PlcUserConstant() { }
        /// <summary>
        /// Value is internal here, unlike Openness, where a user constant's value is a public
        /// property.
        /// </summary>
        internal string DataTypeName, Value;
        public string Name { get; internal set; }
    }
}
