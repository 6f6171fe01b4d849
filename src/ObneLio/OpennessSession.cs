/*
 * Holds one attached or self-started TIA Portal and its open project, and turns Openness calls
 * into plain objects and text for the tools and the change-set code. Connect or Open set the
 * shared _portal and _project. Every other call goes through Project(), which throws while no
 * project is open, and through Plc(), which picks a PLC by name or takes the only one. Blocks are
 * found by walking the block group tree, so each block carries its folder path. Exports, source
 * generation and imports run through Temp, which hands Openness a throwaway file and returns that
 * file's text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObneLio.Governance.ChangeSets;
using ObneLio.Licensing;
using Siemens.Engineering;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.HW;
using Siemens.Engineering.HW.Features;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;

namespace ObneLio
{
    /// <summary>
    /// The Openness session: the TIA Portal ObneLio attached to or started, and its open project.
    /// The only class that uses Siemens.Engineering types; TiaTools reaches it from the project
    /// tools and the change-set access only, so the server starts and answers tia_status
    /// without Openness. Called on the Openness worker thread.
    /// </summary>
    internal sealed partial class OpennessSession : IDisposable
    {
        /// <summary>
        /// Null until Connect attaches or Open starts a TIA Portal without user interface; Open
        /// reuses it when it is set.
        /// </summary>
        private TiaPortal _portal;
        /// <summary>
        /// The project all tools work on. Connect takes the portal's first open project, which is
        /// null when the portal has none.
        /// </summary>
        private Project _project;

        /// <summary>
        /// Null while no project is open.
        /// </summary>
        public string ProjectPath => _project?.Path.FullName;

        public void Dispose()
        {
            // The project is only dropped, not closed, before the portal is disposed. Connect
            // calls this to let go of the previous portal before attaching to another.
            _project = null;
            _portal?.Dispose();
            _portal = null;
        }

        // ------------------------------------------------------------------ tools

        /// <summary>Lists the running TIA Portal processes and attaches to one (the first, or pid).</summary>
        public object Connect(int? pid)
        {
            var processes = TiaPortal.GetProcesses();
            var running = processes.Select(p => new { id = p.Id, mode = p.Mode.ToString(), project = p.ProjectPath?.FullName }).ToList();
            // With no process, this returns the list and a hint instead of throwing.
            if (processes.Count == 0)
                return new { running, attached = (int?)null, message = "No TIA Portal is running: Openness lists no TIA Portal process to attach to. " +
                    "tia_open_project opens a project in a TIA Portal without user interface." };
            // Without a pid the first listed process is taken. A pid that matches none throws
            // before the current session is touched.
            var process = pid == null ? processes[0] : processes.FirstOrDefault(p => p.Id == pid);
            if (process == null) throw new ArgumentException("No TIA Portal process " + pid + " is running.");
            Dispose();
            _portal = process.Attach();
            // Attaching opens nothing; the portal's first already open project becomes current, or
            // none.
            _project = _portal.Projects.FirstOrDefault();
            return new { running, attached = (int?)process.Id, project = ProjectPath };
        }

        /// <summary>Opens a project, in a TIA Portal without user interface when none is attached.</summary>
        public void Open(string path)
        {
            // A relative path resolves against the process's current directory.
            string full = Path.GetFullPath(path);
            if (!File.Exists(full)) throw new FileNotFoundException("Project file not found: " + full);
            if (_portal == null) _portal = new TiaPortal(TiaPortalMode.WithoutUserInterface);
            // The field is cleared before opening, so an Open that throws leaves no closed project
            // in _project.
            _project?.Close();
            _project = null;
            _project = _portal.Projects.Open(new FileInfo(full));
        }

        public object Info()
        {
            var project = Project();
            // Devices and PLCs are projected lazily, so Openness is queried when the result is
            // enumerated, not here.
            return new
            {
                name = project.Name,
                path = ProjectPath,
                devices = project.Devices.Select(d => new { name = d.Name, type = d.TypeIdentifier }),
                plcs = Plcs().Select(p => new
                {
                    name = p.Name,
                    blocks = Blocks(p).Count(),
                    types = p.TypeGroup.Types.Select(t => t.Name),
                    tagTables = p.TagTableGroup.TagTables.Select(t => new { name = t.Name, tags = t.Tags.Count, constants = t.UserConstants.Count }),
                }),
            };
        }

        public object ListBlocks(string plc)
        {
            var p = Plc(plc);
            // The folder is the group path below the top block group (null at the top); instanceOf
            // is set only for instance data blocks.
            return new
            {
                plc = p.Name,
                blocks = Blocks(p).Select(x => new
                {
                    name = x.Block.Name, type = x.Block.GetType().Name, number = x.Block.Number,
                    language = x.Block.ProgrammingLanguage.ToString(), folder = x.Folder, consistent = x.Block.IsConsistent,
                    instanceOf = (x.Block as InstanceDB)?.InstanceOfName,
                }),
                types = p.TypeGroup.Types.Select(t => t.Name),
            };
        }

        /// <summary>SCL source of an SCL block or data block, SimaticML of any other block.</summary>
        public string ExportBlock(string block, string plc)
        {
            var p = Plc(plc);
            var b = FindBlock(p, block)?.Block ?? throw new ArgumentException("Block '" + block + "' not found in " + p.Name + ".");
            // The extension chosen by BlockText is not needed here.
            return BlockText(p, b, out _);
        }

        /// <summary>Creates or replaces the blocks and PLC data types an SCL source holds.</summary>
        public object ImportSource(string source, string plc)
        {
            var p = Plc(plc);
            // Whether each object existed is read before generating, since afterwards every named
            // object would exist. Entries of category "type" are looked up among PLC data types,
            // all others among blocks. For example, a source with an existing FB and a new data
            // type reports "replaced" and "created".
            var objects = ChangeTargets.SourceObjects(source).Select(o => new
            {
                category = o.Item1, name = o.Item2,
                existed = o.Item1 == "type" ? p.TypeGroup.Types.Find(o.Item2) != null : FindBlock(p, o.Item2) != null,
            }).ToList();
            GenerateFromSource(p, source);
            return new
            {
                plc = p.Name,
                imported = objects.Select(o => new { o.category, o.name, action = o.existed ? "replaced" : "created" }),
                next = "tia_compile checks the program; tia_save_project keeps the change.",
            };
        }

        public object Compile(string plc, string block)
        {
            var p = Plc(plc);
            // Without a block the whole PLC software is compiled, otherwise only the named block.
            ICompilable compiler = block == null ? p.GetService<ICompilable>()
                : (FindBlock(p, block)?.Block ?? throw new ArgumentException("Block '" + block + "' not found in " + p.Name + ".")).GetService<ICompilable>();
            CompilerResult r = compiler.Compile();
            var lines = new List<object>();
            // Compiler messages nest. Walk flattens them depth-first into one list, each parent
            // before its children.
            void Walk(IEnumerable<CompilerResultMessage> messages)
            {
                foreach (var m in messages)
                {
                    lines.Add(new { path = m.Path, state = m.State.ToString(), text = m.Description });
                    Walk(m.Messages);
                }
            }
            Walk(r.Messages);
            // In the result, block stays null when the whole PLC was compiled.
            return new { plc = p.Name, block, state = r.State.ToString(), errors = r.ErrorCount, warnings = r.WarningCount, messages = lines };
        }

        public string Save()
        {
            Project().Save();
            return "Saved " + ProjectPath + ".";
        }

        /// <summary>Archives the project as it is now into a folder; returns the archive's path.</summary>
        public string Archive(string dir, string name)
        {
            // The returned path is the folder combined with the name as passed.
            Project().Archive(new DirectoryInfo(dir), name, ProjectArchivingMode.Compressed);
            return Path.Combine(dir, name);
        }

        // ------------------------------------------------------------------ change sets

        /// <summary>A block, PLC data type or tag table as text; Exists is false only when the object is not there.</summary>
        public SnapshotState Read(SnapshotTarget t)
        {
            var p = Plc(t.Plc);
            switch (t.Category)
            {
                case "block":
                {
                    var x = FindBlock(p, t.Name);
                    if (x == null) return new SnapshotState { Exists = false };
                    // The lookup ignores case, so ResolvedName carries the stored spelling; asking
                    // for "fb_motor" gives "FB_Motor". The extension comes from BlockText: .db,
                    // .scl or .xml.
                    string text = BlockText(p, x.Value.Block, out string ext);
                    return new SnapshotState { Exists = true, DiffText = text, DiffExt = ext, ResolvedName = x.Value.Block.Name,
                        SubType = x.Value.Block.GetType().Name, Folder = x.Value.Folder, Restorable = true };
                }
                case "type":
                {
                    var type = p.TypeGroup.Types.Find(t.Name);
                    if (type == null) return new SnapshotState { Exists = false };
                    // PLC data types are always read as generated source with the .udt extension.
                    return new SnapshotState { Exists = true, DiffText = Generate(p, type, ".udt"), DiffExt = ".udt", ResolvedName = type.Name,
                        SubType = "PlcType", Restorable = true };
                }
                case "tag_table":
                {
                    // An empty name selects the default tag table.
                    var table = TagTable(p, t.Name);
                    if (table == null) return new SnapshotState { Exists = false };
                    // Tag tables are read as an XML export.
                    return new SnapshotState { Exists = true, DiffText = Temp(".xml", f => table.Export(f, ExportOptions.WithDefaults)), DiffExt = ".xml",
                        ResolvedName = table.Name, SubType = "PlcTagTable", Restorable = true };
                }
                default:
                    // Other categories throw rather than reporting Exists = false, which stays
                    // reserved for an object that is not there.
                    throw new NotSupportedException(t.Category + " objects are not read through Openness by ObneLio.");
            }
        }

        public void Remove(ChangeObject o)
        {
            var p = Plc(o.Plc);
            // A missing object is passed over silently through the null-conditional calls; only an
            // unknown category throws.
            if (o.Category == "block") FindBlock(p, o.Name)?.Block.Delete();
            else if (o.Category == "type") p.TypeGroup.Types.Find(o.Name)?.Delete();
            else if (o.Category == "tag_table") TagTable(p, o.Name)?.Delete();
            else throw new NotSupportedException(o.Category + " objects are not removed through Openness by ObneLio.");
        }

        /// <summary>Imports the restore XML (blocks, tag tables) or, without one, the SCL source text.</summary>
        public void Restore(ChangeObject o, string restoreXml, string diffText)
        {
            var p = Plc(o.Plc);
            // Without restore XML, the saved diff text is fed back as SCL source, which recreates
            // or overwrites the objects it holds.
            if (restoreXml == null) { GenerateFromSource(p, diffText); return; }
            // The XML is written to a temporary file and imported with Override. A tag table goes
            // into the top tag table group; a block goes into the group of its recorded folder, as
            // resolved by Group.
            if (o.Category == "tag_table") Temp(".xml", f => { File.WriteAllText(f.FullName, restoreXml); p.TagTableGroup.TagTables.Import(f, ImportOptions.Override); });
            else if (o.Category == "block") Temp(".xml", f => { File.WriteAllText(f.FullName, restoreXml); Group(p, o.Folder).Blocks.Import(f, ImportOptions.Override); });
            else throw new NotSupportedException(o.Category + " objects are not restored from XML by ObneLio.");
        }

        /// <summary>Every block, PLC data type and tag table of a PLC; targets carry the PLC name as asked.</summary>
        public IEnumerable<SnapshotTarget> Inventory(string plc)
        {
            var p = Plc(plc);
            // Targets keep plc exactly as asked, possibly null, so a later Read or Remove resolves
            // the PLC the same way.
            return Blocks(p).Select(x => Target("block", x.Block.Name, plc))
                .Concat(p.TypeGroup.Types.Select(t => Target("type", t.Name, plc)))
                .Concat(p.TagTableGroup.TagTables.Select(t => Target("tag_table", t.Name, plc)))
                .ToList();
        }

        /// <summary>What the demo check needs of the open project; the demo marker lies beside the project file.</summary>
        public void Facts(ProjectFacts f)
        {
            // With no project open, the facts are left untouched.
            if (_project == null) return;
            var plcs = Plcs().ToList();
            f.Plcs = plcs.Count;
            f.Devices = _project.Devices.Count;
            // Names are collected over all PLCs, so a name used in two PLCs appears twice.
            f.BlockNames = plcs.SelectMany(p => Blocks(p).Select(x => x.Block.Name)).ToList();
            f.TypeNames = plcs.SelectMany(p => p.TypeGroup.Types.Select(t => t.Name)).ToList();
            f.Tags = plcs.Sum(p => p.TagTableGroup.TagTables.Sum(t => t.Tags.Count));
            // The marker text is null when no marker file lies beside the project file.
            string marker = Path.Combine(_project.Path.DirectoryName, DemoMarker.FileName);
            f.MarkerText = File.Exists(marker) ? File.ReadAllText(marker) : null;
        }

        // ------------------------------------------------------------------ helpers

        private Project Project()
        {
            return _project ?? throw new InvalidOperationException("No project is open. Call tia_open_project (or tia_connect) first.");
        }

        private IEnumerable<PlcSoftware> Plcs()
        {
            // PLCs can sit deep below a device, so every device item is visited recursively
            // together with its nested items.
            IEnumerable<DeviceItem> Items(DeviceItemComposition c) => c.SelectMany(i => new[] { i }.Concat(Items(i.DeviceItems)));
            // Each item is asked for its software container; only PLC software is kept, and items
            // without software give null and drop out.
            return Project().Devices.SelectMany(d => Items(d.DeviceItems))
                .Select(i => i.GetService<SoftwareContainer>()?.Software).OfType<PlcSoftware>();
        }

        /// <summary>The named PLC, or the only one when no name is given.</summary>
        private PlcSoftware Plc(string name)
        {
            var plcs = Plcs().ToList();
            // Names match ignoring case. A name that matches none throws and lists the PLC names
            // found.
            if (!string.IsNullOrEmpty(name))
                return plcs.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException("PLC '" + name + "' not found. PLCs: " + string.Join(", ", plcs.Select(p => p.Name)) + ".");
            // Without a name, the PLC is picked only when it is the single one; zero or several
            // throw.
            if (plcs.Count == 1) return plcs[0];
            throw new ArgumentException(plcs.Count == 0 ? "The project has no PLC." : "The project has several PLCs (" + string.Join(", ", plcs.Select(p => p.Name)) + "); name one with plc.");
        }

        /// <summary>Every block of a PLC with its group path below "Program blocks" (null at the top).</summary>
        private static IEnumerable<(PlcBlock Block, string Folder)> Blocks(PlcSoftware p)
        {
            // Each subgroup adds its name to the path, so a block in subgroup Pumps below subgroup
            // Motors gets "Motors/Pumps".
            IEnumerable<(PlcBlock, string)> Walk(PlcBlockGroup g, string folder) =>
                g.Blocks.Select(b => (b, folder)).Concat(g.Groups.SelectMany(s => Walk(s, folder == null ? s.Name : folder + "/" + s.Name)));
            return Walk(p.BlockGroup, null);
        }

        private static (PlcBlock Block, string Folder)? FindBlock(PlcSoftware p, string name)
        {
            // The first match in walk order wins, top-group blocks before subgroup blocks.
            foreach (var x in Blocks(p))
                if (string.Equals(x.Block.Name, name, StringComparison.OrdinalIgnoreCase)) return x;
            return null;
        }

        private static PlcBlockGroup Group(PlcSoftware p, string folder)
        {
            PlcBlockGroup g = p.BlockGroup;
            // Each part is looked up below the group reached so far. A part that is not found
            // leaves g unchanged, so "Motors/Gone" lands in Motors, and a null folder gives the
            // top group.
            foreach (var part in (folder ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                g = g.Groups.Find(part) ?? g;
            return g;
        }

        /// <summary>An empty name means the default tag table.</summary>
        private static PlcTagTable TagTable(PlcSoftware p, string name)
        {
            // Any other name is looked up with Find.
            return string.IsNullOrEmpty(name) ? p.TagTableGroup.TagTables.FirstOrDefault(t => t.IsDefault) : p.TagTableGroup.TagTables.Find(name);
        }

        private static SnapshotTarget Target(string category, string name, string plc)
        {
            return new SnapshotTarget { Category = category, Name = name, Plc = plc };
        }

        private static string BlockText(PlcSoftware p, PlcBlock b, out string ext)
        {
            // ext is assigned inside the argument, .db for data blocks and .scl otherwise, so the
            // generated file gets that extension.
            if (b.ProgrammingLanguage == ProgrammingLanguage.SCL || b.ProgrammingLanguage == ProgrammingLanguage.DB)
                return Generate(p, b, ext = b is DataBlock ? ".db" : ".scl");
            ext = ".xml";
            // Blocks in any other language are exported as SimaticML.
            return Temp(".xml", f => b.Export(f, ExportOptions.WithDefaults));
        }

        private static string Generate(PlcSoftware p, IGenerateSource o, string ext)
        {
            // Only this one object's source is generated into the temporary file.
            return Temp(ext, f => p.ExternalSourceGroup.GenerateSource(new[] { o }, f, GenerateOptions.None));
        }

        private static void GenerateFromSource(PlcSoftware p, string source)
        {
            Temp(".scl", f =>
            {
                // A null source becomes an empty file.
                File.WriteAllText(f.FullName, source ?? "");
                // An eight-character random suffix keeps the temporary external source's name from
                // clashing with existing ones.
                var external = p.ExternalSourceGroup.ExternalSources.CreateFromFile("ObneLio_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".scl", f.FullName);
                // The finally block deletes the external source, so it does not stay in the
                // project even when generation throws.
                try { external.GenerateBlocksFromSource(); }
                finally { external.Delete(); }
            });
        }

        /// <summary>Runs an export or import through a temporary file and returns what the file holds afterwards.</summary>
        private static string Temp(string ext, Action<FileInfo> use)
        {
            // A new GUID per call gives each export or import its own file.
            string path = Path.Combine(Path.GetTempPath(), "obnelio-" + Guid.NewGuid().ToString("N") + ext);
            // The file is deleted even when use throws, and an IOException from deleting is
            // swallowed so it cannot replace the result or the original exception.
            try
            {
                use(new FileInfo(path));
                // Null when use left no file. For imports, the text returned is what use wrote,
                // and callers ignore it.
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            finally { try { File.Delete(path); } catch (IOException) { } }
        }
    }
}
