using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering;
using Siemens.Engineering.CrossReference;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;

namespace ObneLio
{
    /// <summary>The code check's collector: what CodeCheckEngine needs of a PLC, read through Openness.</summary>
    internal sealed partial class OpennessSession
    {
        /// <summary>
        /// The PLC's blocks, tags, user constants and PLC data types as the code check sees them;
        /// fills blocks with the blocks checked (all, or the named ones). Block code is read only
        /// when withCode: SCL blocks and data blocks through their generated source, LAD/FBD blocks
        /// through their SimaticML export. With withXref and the whole PLC, the Unused* lists hold the
        /// blocks (but OBs), PLC data types and tags nothing uses, one cross-reference query per object.
        /// </summary>
        public CcProject CodeCheckInput(string plc, List<string> names, bool withCode, bool withXref, List<CcBlock> blocks)
        {
            var p = Plc(plc);
            var all = Blocks(p).ToList();
            foreach (string n in names)
                if (!all.Any(x => string.Equals(x.Block.Name, n, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException("Block '" + n + "' not found in " + p.Name + ".");
            var project = new CcProject { Plc = p.Name, WholePlc = names.Count == 0 };
            foreach (var x in all)
            {
                project.BlockKinds[x.Block.Name] = x.Block.GetType().Name;
                if (x.Block is InstanceDB idb) project.InstanceOf[x.Block.Name] = idb.InstanceOfName;
            }
            foreach (var t in p.TagTableGroup.TagTables)
            {
                project.TagTables.Add(t.Name);
                if (t.IsDefault) project.DefaultTagTable = t.Name;
                foreach (var tag in t.Tags) { project.Tags[tag.Name] = t.Name; project.TagAddresses[tag.Name] = tag.LogicalAddress; }
                foreach (var c in t.UserConstants) project.Constants.Add(c.Name);
            }
            foreach (var t in p.TypeGroup.Types)
                project.Types.Add(new CcType { Name = t.Name, KnowHow = t.IsKnowHowProtected, Consistent = t.IsConsistent });
            foreach (var x in all.Where(x => names.Count == 0 || names.Contains(x.Block.Name, StringComparer.OrdinalIgnoreCase)))
                blocks.Add(CheckBlock(p, x.Block, x.Folder, withCode));
            if (withXref && project.WholePlc)
            {
                project.UnusedBlocks = all.Where(x => !(x.Block is OB) && !Used(x.Block.GetService<CrossReferenceService>(), x.Block.Name)).Select(x => x.Block.Name).ToList();
                project.UnusedTypes = p.TypeGroup.Types.Where(t => !Used(t.GetService<CrossReferenceService>(), t.Name)).Select(t => t.Name).ToList();
                project.UnusedTags = p.TagTableGroup.TagTables.SelectMany(t => t.Tags).Where(t => !Used(t.GetService<CrossReferenceService>(), t.Name)).Select(t => t.Name).ToList();
            }
            return project;
        }

        /// <summary>Whether the object's own entry in its cross references has a "used by" location.</summary>
        private static bool Used(CrossReferenceService xref, string name)
        {
            return xref.GetCrossReferences(CrossReferenceFilter.AllObjects).Sources.Where(s => s.Name == name)
                .Any(s => s.References.Any(r => r.Locations.Any(l => l.ReferenceType == ReferenceType.UsedBy)));
        }

        private static CcBlock CheckBlock(PlcSoftware p, PlcBlock blk, string folder, bool withCode)
        {
            var b = new CcBlock
            {
                Name = blk.Name, Number = blk.Number, Kind = blk.GetType().Name, Language = blk.ProgrammingLanguage.ToString(), Folder = folder,
                KnowHow = blk.IsKnowHowProtected, Consistent = blk.IsConsistent, HasAuthor = !string.IsNullOrEmpty(blk.HeaderAuthor),
                HasTitle = HasText(blk.Title), HasComment = HasText(blk.Comment),
                Optimized = blk.MemoryLayout == MemoryLayout.Optimized, InstanceOf = (blk as InstanceDB)?.InstanceOfName,
            };
            if (!withCode || b.KnowHow) return b;
            try
            {
                if (blk.ProgrammingLanguage == ProgrammingLanguage.SCL || blk.ProgrammingLanguage == ProgrammingLanguage.DB)
                {
                    if (SclAnalyzer.SplitSources(Generate(p, blk, ".scl") ?? "").TryGetValue(blk.Name, out string source)) SclAnalyzer.Analyze(source, b);
                    else b.Note = "export failed: the generated source holds no block " + blk.Name;
                }
                else if (blk.ProgrammingLanguage == ProgrammingLanguage.LAD || blk.ProgrammingLanguage == ProgrammingLanguage.FBD)
                    XmlBlockAnalyzer.Analyze(XDocument.Parse(Temp(".xml", f => blk.Export(f, ExportOptions.WithDefaults))), b);
            }
            catch (Exception e) { b.Note = "export failed: " + e.Message; }
            return b;
        }

        private static bool HasText(MultilingualText t)
        {
            return t != null && t.Items.Any(i => !string.IsNullOrWhiteSpace(i.Text));
        }
    }
}
