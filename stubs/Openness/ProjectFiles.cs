// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering
{
    /// <summary>
    /// The stand-in's project form on disk: <c>Name.ap21</c>, an XML file listing the devices (a
    /// PLC device names its software folder, with block numbers and inconsistent objects), and
    /// per PLC a folder with <c>Program blocks/</c> (*.scl, *.xml; subfolders are groups),
    /// <c>PLC data types/*.scl</c>, <c>PLC tags/*.xml</c> and <c>External source files/</c>.
    /// </summary>
    internal static class ProjectFiles
    {
        private const string Blocks = "Program blocks", Types = "PLC data types", Tags = "PLC tags", Sources = "External source files";

        /// <summary>
        /// Reads back only the XML project file and folders that Write produces, with one text file
        /// per block, PLC data type, tag table and external source. TIA Portal keeps a project's
        /// blocks in its own project database, not as one text file per block, so a project created
        /// in TIA Portal cannot be opened here.
        /// </summary>
        public static Project Load(FileInfo path)
        {
            XDocument doc;
            try { doc = XDocument.Load(path.FullName); }
            catch (XmlException e) { throw new EngineeringTargetInvocationException(path.Name + " is not a project file of this stand-in: " + e.Message); }
            if (doc.Root?.Name != "Project") throw new EngineeringTargetInvocationException(path.Name + " is not a project file of this stand-in (no <Project> root).");
            var p = new Project(path);
            foreach (var d in doc.Root.Elements("Device"))
            {
                var device = new Device { Name = (string)d.Attribute("Name"), TypeIdentifier = (string)d.Attribute("TypeIdentifier") };
                var item = new DeviceItem();
                device.DeviceItems.Items.Add(item);
                string software = (string)d.Attribute("Software");
                if (software != null) item.Container = new SoftwareContainer(LoadSoftware(Path.Combine(path.DirectoryName, software), software, d));
                p.Devices.Items.Add(device);
            }
            return p;
        }

        private static PlcSoftware LoadSoftware(string dir, string name, XElement entries)
        {
            var plc = new PlcSoftware(name);
            LoadGroup(plc.BlockGroup, Path.Combine(dir, Blocks));
            var numbers = entries.Elements("Block").ToDictionary(e => (string)e.Attribute("Name"), e => e, StringComparer.OrdinalIgnoreCase);
            var blocks = plc.AllBlocks().ToList();
            foreach (var b in blocks)
            {
                b.Number = numbers.TryGetValue(b.Name, out var e) ? (int?)e.Attribute("Number") ?? 0 : 0;
                b.IsConsistent = e?.Attribute("Consistent")?.Value != "false";
            }
            foreach (var b in blocks.Where(b => b.Number <= 0)) b.Number = plc.FreeNumber(b.NumberRange);
            var inconsistent = new HashSet<string>(entries.Elements("Type").Select(e => (string)e.Attribute("Name")), StringComparer.OrdinalIgnoreCase);
            foreach (var f in Files(Path.Combine(dir, Types), "*.scl"))
                foreach (var u in Scl.Units(File.ReadAllText(f), Path.GetFileName(f)).Where(u => u.Kind == "Type"))
                    plc.TypeGroup.Types.Items.Add(new PlcType(plc.TypeGroup.Types, u.Name, u.Text) { IsConsistent = !inconsistent.Contains(u.Name) });
            foreach (var f in Files(Path.Combine(dir, Tags), "*.xml"))
                plc.TagTableGroup.TagTables.Items.Add(PlcTagTable.FromXml(plc.TagTableGroup.TagTables, ReadXml(f)));
            var sources = plc.ExternalSourceGroup.ExternalSources;
            foreach (var f in Files(Path.Combine(dir, Sources), "*"))
                sources.Items.Add(new PlcExternalSource(plc, sources, Path.GetFileName(f), File.ReadAllText(f)));
            return plc;
        }

        private static void LoadGroup(PlcBlockGroup group, string dir)
        {
            foreach (var f in Files(dir, "*.scl"))
                foreach (var u in Scl.Units(File.ReadAllText(f), Path.GetFileName(f)).Where(u => u.Kind != "Type"))
                    group.Blocks.Items.Add(Owned(PlcBlock.FromSource(u), group));
            foreach (var f in Files(dir, "*.xml"))
                group.Blocks.Items.Add(Owned(PlcBlock.FromXml(ReadXml(f), Path.GetFileName(f)), group));
            if (!Directory.Exists(dir)) return;
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.Ordinal))
            {
                var g = new PlcBlockUserGroup(group.Software, Path.GetFileName(sub));
                group.Groups.Items.Add(g);
                LoadGroup(g, sub);
            }
        }

        private static PlcBlock Owned(PlcBlock b, PlcBlockGroup g) { b.Group = g; return b; }

        private static IEnumerable<string> Files(string dir, string pattern)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
        }

        private static XDocument ReadXml(string file)
        {
            try { return XDocument.Load(file); }
            catch (XmlException e) { throw new EngineeringTargetInvocationException("The project cannot be opened: " + file + " is not well-formed XML: " + e.Message); }
        }

        /// <summary>Writes the project into a folder; <paramref name="replace"/> first removes what the folder holds of it.</summary>
        public static void Write(Project p, string dir, bool replace)
        {
            Directory.CreateDirectory(dir);
            var root = new XElement("Project");
            foreach (var device in p.Devices)
            {
                var d = new XElement("Device", new XAttribute("Name", device.Name ?? ""));
                if (device.TypeIdentifier != null) d.Add(new XAttribute("TypeIdentifier", device.TypeIdentifier));
                root.Add(d);
                var plc = device.DeviceItems.Select(i => i.Container?.Software).OfType<PlcSoftware>().FirstOrDefault();
                if (plc == null) continue;
                d.Add(new XAttribute("Software", plc.Name));
                foreach (var b in plc.AllBlocks().OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase))
                    d.Add(new XElement("Block", new XAttribute("Name", b.Name), new XAttribute("Number", b.Number), b.IsConsistent ? null : new XAttribute("Consistent", "false")));
                foreach (var t in plc.TypeGroup.Types.Where(t => !t.IsConsistent))
                    d.Add(new XElement("Type", new XAttribute("Name", t.Name)));
                string folder = Path.Combine(dir, plc.Name);
                if (replace)
                    foreach (var sub in new[] { Blocks, Types, Tags, Sources })
                        if (Directory.Exists(Path.Combine(folder, sub))) Directory.Delete(Path.Combine(folder, sub), true);
                WriteGroup(plc.BlockGroup, Path.Combine(folder, Blocks));
                foreach (var t in plc.TypeGroup.Types) Put(Path.Combine(folder, Types), t.Name + ".scl", t.SourceText);
                foreach (var t in plc.TagTableGroup.TagTables) Put(Path.Combine(folder, Tags), t.Name + ".xml", t.XmlText());
                foreach (var s in plc.ExternalSourceGroup.ExternalSources) Put(Path.Combine(folder, Sources), s.Name, s.Text);
            }
            var doc = new XDocument(new XComment(" Project file of the TIA Portal Openness stand-in (stubs/Openness), so ObneLio runs where TIA Portal is not installed. "), root);
            File.WriteAllText(Path.Combine(dir, p.Path.Name), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + doc + "\n");
        }

        private static void WriteGroup(PlcBlockGroup g, string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (var b in g.Blocks) Put(dir, b.Name + (b.Xml == null ? ".scl" : ".xml"), b.Xml == null ? b.SourceText : b.XmlText());
            foreach (var sub in g.Groups) WriteGroup(sub, Path.Combine(dir, sub.Name));
        }

        /// <summary>Objects are saved as files of their name, so a name must be one a file can have.</summary>
        public static string CheckName(string name)
        {
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new EngineeringTargetInvocationException("'" + name + "' is not a valid name: it holds characters a file name cannot hold.");
            return name;
        }

        private static void Put(string dir, string file, string text)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), text);
        }
    }
}
