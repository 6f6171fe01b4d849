// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System.Collections.Generic;
using System.Linq;
using Siemens.Engineering.Compiler;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.ExternalSources;
using Siemens.Engineering.SW.Tags;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.SW
{
    public abstract class Software
    {
        internal Software() { }
        public string Name { get; internal set; }
    }

    /// <summary>The program of one PLC: blocks, PLC data types, tag tables and external sources.</summary>
    public sealed class PlcSoftware : Software
    {
        internal PlcSoftware(string name)
        {
            Name = name;
            BlockGroup = new PlcBlockSystemGroup(this);
            TypeGroup = new PlcTypeSystemGroup(this);
            TagTableGroup = new PlcTagTableSystemGroup(this);
            ExternalSourceGroup = new PlcExternalSourceSystemGroup(this);
        }

        public PlcBlockSystemGroup BlockGroup { get; }
        public PlcTypeSystemGroup TypeGroup { get; }
        public PlcTagTableSystemGroup TagTableGroup { get; }
        public PlcExternalSourceSystemGroup ExternalSourceGroup { get; }

        /// <summary>ICompilable compiles the whole program.</summary>
        public T GetService<T>() where T : class, IEngineeringService
        {
            return new Compilable(this, AllBlocks().Cast<object>().Concat(TypeGroup.Types)) as T;
        }

        internal IEnumerable<PlcBlock> AllBlocks() { return BlockGroup.AllBlocks(); }

        internal PlcBlock FindBlock(string name)
        {
            return AllBlocks().FirstOrDefault(b => string.Equals(b.Name, name, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Lowest free number among the blocks that share the number range of this kind (OB, FB, FC, DB).</summary>
        internal int FreeNumber(string range)
        {
            var used = new HashSet<int>(AllBlocks().Where(b => b.NumberRange == range).Select(b => b.Number));
            int n = 1;
            while (used.Contains(n)) n++;
            return n;
        }
    }
}
