// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW.ExternalSources;

namespace Siemens.Engineering.SW.Blocks
{
    /// <summary>
    /// This enum has seven values, while the Openness enum also has other languages, such as the
    /// fail-safe ones. A SimaticML file naming one of those fails Enum.TryParse in FromXml and
    /// leaves Undef here.
    /// </summary>
    public enum ProgrammingLanguage { Undef, STL, LAD, FBD, SCL, DB, GRAPH }

    public enum MemoryLayout { Standard, Optimized }

    /// <summary>A folder of blocks: the system group "Program blocks" or a user group below it.</summary>
    public abstract class PlcBlockGroup
    {
        internal readonly PlcSoftware Software;
        internal PlcBlockGroup(PlcSoftware software, string name)
        {
            Software = software;
            Name = name;
            Blocks = new PlcBlockComposition(this);
            Groups = new PlcBlockUserGroupComposition();
        }

        public string Name { get; }
        public PlcBlockComposition Blocks { get; }
        public PlcBlockUserGroupComposition Groups { get; }

        internal IEnumerable<PlcBlock> AllBlocks()
        {
            return Blocks.Items.Concat(Groups.Items.SelectMany(g => g.AllBlocks()));
        }
    }

    public sealed class PlcBlockSystemGroup : PlcBlockGroup
    {
        internal PlcBlockSystemGroup(PlcSoftware software) : base(software, "Program blocks") { }
    }

    public sealed class PlcBlockUserGroup : PlcBlockGroup
    {
        internal PlcBlockUserGroup(PlcSoftware software, string name) : base(software, name) { }
    }

    public sealed class PlcBlockUserGroupComposition : IEnumerable<PlcBlockUserGroup>
    {
        internal readonly List<PlcBlockUserGroup> Items = new List<PlcBlockUserGroup>();
        public int Count => Items.Count;
        public IEnumerator<PlcBlockUserGroup> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        public PlcBlockUserGroup Find(string name) => Items.FirstOrDefault(g => string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class PlcBlockComposition : IEnumerable<PlcBlock>
    {
        private readonly PlcBlockGroup _group;
        internal readonly List<PlcBlock> Items = new List<PlcBlock>();
        internal PlcBlockComposition(PlcBlockGroup group) { _group = group; }
        public int Count => Items.Count;
        public IEnumerator<PlcBlock> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        /// <summary>Imports a SimaticML block export into this group.</summary>
        public IList<PlcBlock> Import(FileInfo path, ImportOptions options)
        {
            XDocument doc;
            try { doc = XDocument.Load(path.FullName); }
            catch (XmlException e) { throw new EngineeringTargetInvocationException("The file " + path.Name + " is not well-formed XML: " + e.Message); }
            catch (IOException e) { throw new EngineeringTargetInvocationException("The file " + path.FullName + " cannot be read: " + e.Message); }
            var block = PlcBlock.FromXml(doc, path.Name);
            var old = _group.Software.FindBlock(block.Name);
            if (old != null && (options & ImportOptions.Override) == 0)
                throw new EngineeringTargetInvocationException("A block named '" + block.Name + "' exists already.");
            Add(block, old);
            return new List<PlcBlock> { block };
        }

        /// <summary>Adds a new block here; it takes the place and number of a block of that name it replaces.</summary>
        internal void Add(PlcBlock block, PlcBlock replaces)
        {
            var software = _group.Software;
            replaces?.Delete();
            if (replaces != null && replaces.NumberRange == block.NumberRange) block.Number = replaces.Number;
            else if (block.Number <= 0 || software.AllBlocks().Any(b => b.NumberRange == block.NumberRange && b.Number == block.Number))
                block.Number = software.FreeNumber(block.NumberRange);
            block.Group = _group;
            block.IsConsistent = false;
            Items.Add(block);
        }
    }

    /// <summary>
    /// A program block. The stand-in keeps SCL blocks and data blocks as SCL source and LAD/FBD
    /// blocks as SimaticML, as they are exported.
    /// </summary>
    public abstract class PlcBlock : IGenerateSource
    {
        internal PlcBlock() { }
        internal PlcBlockGroup Group;
        internal string SourceText;
        internal XDocument Xml;

        public string Name { get; internal set; }
        public int Number { get; internal set; }
        public ProgrammingLanguage ProgrammingLanguage { get; internal set; }
        public MemoryLayout MemoryLayout { get; internal set; }
        public string HeaderAuthor { get; internal set; }
        public MultilingualText Title { get; internal set; } = new MultilingualText(null);
        public MultilingualText Comment { get; internal set; } = new MultilingualText(null);
        public bool IsConsistent { get; internal set; }
        /// <summary>The stand-in has no know-how protection.</summary>
        public bool IsKnowHowProtected => false;

        internal string NumberRange => this is DataBlock ? "DB" : GetType().Name;

        /// <summary>Exports a LAD/FBD block as SimaticML. SCL source blocks are exported with GenerateSource.</summary>
        public void Export(FileInfo path, ExportOptions options)
        {
            // The options argument is ignored. In Openness, ExportOptions such as WithDefaults and
            // WithReadOnly decide which attributes the exported SimaticML contains.
            if (Xml == null)
                throw new EngineeringTargetInvocationException("Block '" + Name + "' is kept as SCL source by this stand-in; export it with PlcExternalSourceSystemGroup.GenerateSource.");
            if (path.Exists) throw new EngineeringTargetInvocationException("The file " + path.FullName + " exists already.");
            File.WriteAllText(path.FullName, XmlText());
        }

        internal string XmlText()
        {
            var copy = new XDocument(Xml.Declaration, Xml.Root);
            var number = Attributes(copy)?.Elements().FirstOrDefault(e => e.Name.LocalName == "Number");
            if (number != null) number.Value = Number.ToString();
            return copy.Declaration + "\n" + copy.Root;
        }

        public void Delete()
        {
            Group?.Blocks.Items.Remove(this);
            Group = null;
        }

        /// <summary>ICompilable compiles this block; CrossReferenceService gives its cross references.</summary>
        public T GetService<T>() where T : class, IEngineeringService
        {
            return Group == null ? null : new Compilable(Group.Software, new object[] { this }) as T ?? new CrossReferenceService(Group.Software, Name) as T;
        }

        internal static PlcBlock Create(string kind)
        {
            switch (kind)
            {
                case "OB": return new OB();
                case "FB": return new FB();
                case "FC": return new FC();
                case "GlobalDB": return new GlobalDB();
                case "InstanceDB": return new InstanceDB();
                case "ArrayDB": return new ArrayDB();
                default: return null;
            }
        }

        internal static PlcBlock FromSource(SclUnit u)
        {
            var b = Create(u.Kind);
            b.Name = u.Name;
            b.SourceText = u.Text;
            b.ProgrammingLanguage = b is DataBlock ? ProgrammingLanguage.DB : ProgrammingLanguage.SCL;
            b.MemoryLayout = u.Optimized ? MemoryLayout.Optimized : MemoryLayout.Standard;
            b.HeaderAuthor = u.Author;
            b.Title = new MultilingualText(u.Title);
            b.Comment = new MultilingualText(u.Comment);
            if (b is InstanceDB i) i.InstanceOfName = u.InstanceOf;
            return b;
        }

        internal static PlcBlock FromXml(XDocument doc, string file)
        {
            var top = doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks.") && e.Name.LocalName != "SW.Blocks.CompileUnit");
            var b = top == null ? null : Create(top.Name.LocalName.Substring("SW.Blocks.".Length));
            string name = Attr(doc, "Name");
            if (b == null || string.IsNullOrWhiteSpace(name))
                throw new EngineeringTargetInvocationException("The file " + file + " holds no SimaticML block (Document/SW.Blocks.* with a Name).");
            b.Name = ProjectFiles.CheckName(name.Trim());
            b.Xml = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement(doc.Root));
            int.TryParse(Attr(doc, "Number"), out int number);
            b.Number = number;
            Enum.TryParse(Attr(doc, "ProgrammingLanguage") ?? "", out ProgrammingLanguage lang);
            b.ProgrammingLanguage = lang;
            b.MemoryLayout = Attr(doc, "MemoryLayout") == "Standard" ? MemoryLayout.Standard : MemoryLayout.Optimized;
            b.HeaderAuthor = Attr(doc, "HeaderAuthor");
            b.Title = new MultilingualText(Text(top, "Title"));
            b.Comment = new MultilingualText(Text(top, "Comment"));
            if (b is InstanceDB i) i.InstanceOfName = Attr(doc, "InstanceOfName");
            return b;
        }

        private static XElement Attributes(XDocument doc)
        {
            return doc.Root?.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("SW.Blocks."))?.Elements().FirstOrDefault(e => e.Name.LocalName == "AttributeList");
        }

        /// <summary>The first text of the block's multilingual text of that composition (Title, Comment).</summary>
        private static string Text(XElement block, string composition)
        {
            return block.Elements().Where(e => e.Name.LocalName == "ObjectList").Elements()
                .Where(e => e.Name.LocalName == "MultilingualText" && (string)e.Attribute("CompositionName") == composition)
                .Descendants().Where(e => e.Name.LocalName == "Text").Select(e => e.Value).FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        }

        private static string Attr(XDocument doc, string name)
        {
            return Attributes(doc)?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value;
        }
    }

    public sealed class OB : PlcBlock { internal OB() { } }
    public sealed class FB : PlcBlock { internal FB() { } }
    public sealed class FC : PlcBlock { internal FC() { } }

    public abstract class DataBlock : PlcBlock { internal DataBlock() { } }
    public sealed class GlobalDB : DataBlock { internal GlobalDB() { } }
    public sealed class ArrayDB : DataBlock { internal ArrayDB() { } }
    public sealed class InstanceDB : DataBlock
    {
        internal InstanceDB() { }
        /// <summary>The function block this data block is an instance of.</summary>
        public string InstanceOfName { get; internal set; }
    }
}
