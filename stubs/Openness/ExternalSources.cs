// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW.ExternalSources
{
    /// <summary>An object whose source can be generated: a block or a PLC data type.</summary>
    public interface IGenerateSource { }

    [Flags]
    public enum GenerateOptions { None = 0, WithDependencies = 1 }

    public sealed class PlcExternalSourceSystemGroup
    {
        internal PlcExternalSourceSystemGroup(PlcSoftware software) { ExternalSources = new PlcExternalSourceComposition(software); }

        public PlcExternalSourceComposition ExternalSources { get; }

        /// <summary>Writes the SCL source of the given blocks and data types into one file.</summary>
        public void GenerateSource(IEnumerable<IGenerateSource> elements, FileInfo sourceFile, GenerateOptions options)
        {
            var sb = new StringBuilder();
            foreach (var e in elements)
            {
                string text = e is PlcBlock b ? b.SourceText : ((PlcType)e).SourceText;
                if (text == null)
                    throw new EngineeringTargetInvocationException("No source can be generated for block '" + ((PlcBlock)e).Name + "' (" + ((PlcBlock)e).ProgrammingLanguage + "); export it as SimaticML.");
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(text);
            }
            if (sourceFile.Exists) throw new EngineeringTargetInvocationException("The file " + sourceFile.FullName + " exists already.");
            File.WriteAllText(sourceFile.FullName, sb.ToString());
        }
    }

    public sealed class PlcExternalSourceComposition : IEnumerable<PlcExternalSource>
    {
        private readonly PlcSoftware _software;
        internal readonly List<PlcExternalSource> Items = new List<PlcExternalSource>();
        internal PlcExternalSourceComposition(PlcSoftware software) { _software = software; }
        public int Count => Items.Count;
        public IEnumerator<PlcExternalSource> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        internal PlcExternalSource Find(string name) => Items.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Adds the file's text to the project under this name.</summary>
        public PlcExternalSource CreateFromFile(string name, string path)
        {
            if (Find(name) != null) throw new EngineeringTargetInvocationException("An external source named '" + name + "' exists already.");
            if (!File.Exists(path)) throw new EngineeringTargetInvocationException("The file " + path + " does not exist.");
            var s = new PlcExternalSource(_software, this, name, File.ReadAllText(path));
            Items.Add(s);
            return s;
        }
    }

    public sealed class PlcExternalSource
    {
        private readonly PlcSoftware _software;
        private PlcExternalSourceComposition _owner;
        internal readonly string Text;
        internal PlcExternalSource(PlcSoftware software, PlcExternalSourceComposition owner, string name, string text)
        {
            _software = software; _owner = owner; Name = name; Text = text;
        }

        public string Name { get; }

        /// <summary>
        /// Creates the blocks and PLC data types the source holds; one of the same name is
        /// replaced. A source with a structural error creates nothing.
        /// </summary>
        public void GenerateBlocksFromSource()
        {
            var units = Scl.Units(Text, Name);
            foreach (var u in units)
            {
                if (u.Kind == "Type")
                {
                    var types = _software.TypeGroup.Types;
                    types.Find(u.Name)?.Delete();
                    types.Items.Add(new PlcType(types, u.Name, u.Text));
                    continue;
                }
                var block = PlcBlock.FromSource(u);
                var old = _software.FindBlock(u.Name);
                (old?.Group ?? _software.BlockGroup).Blocks.Add(block, old);
            }
        }

        public void Delete() { _owner?.Items.Remove(this); _owner = null; }
    }
}
