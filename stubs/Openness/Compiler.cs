// Stand-in for the TIA Portal Openness API (Siemens.Engineering), so ObneLio runs where TIA Portal is not installed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Siemens.Engineering.SW;
using Siemens.Engineering.SW.Blocks;
using Siemens.Engineering.SW.Types;

namespace Siemens.Engineering.Compiler
{
    public enum CompilerResultState { Success, Information, Warning, Error }

    public interface ICompilable : IEngineeringService
    {
        CompilerResult Compile();
    }

    public sealed class CompilerResult
    {
        internal CompilerResult() { Messages = new CompilerResultMessageComposition(); }
        public CompilerResultState State { get; internal set; }
        public int ErrorCount { get; internal set; }
        public int WarningCount { get; internal set; }
        public CompilerResultMessageComposition Messages { get; }
    }

    public sealed class CompilerResultMessageComposition : IEnumerable<CompilerResultMessage>
    {
        internal readonly List<CompilerResultMessage> Items = new List<CompilerResultMessage>();
        public int Count => Items.Count;
        public IEnumerator<CompilerResultMessage> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    /// <summary>One line of the compiler result; an object's line holds its findings as Messages.</summary>
    public sealed class CompilerResultMessage
    {
        internal CompilerResultMessage() { Messages = new CompilerResultMessageComposition(); }
        public string Path { get; internal set; }
        public string Description { get; internal set; }
        public CompilerResultState State { get; internal set; }
        public CompilerResultMessageComposition Messages { get; }
    }

    /// <summary>
    /// A plain compiler: it checks SCL sources (balanced keywords, BEGIN, known names), SimaticML
    /// blocks (called blocks and global operands exist) and instance DBs (their FB exists). A
    /// compiled object without errors becomes consistent.
    /// </summary>
    internal sealed class Compilable : ICompilable
    {
        private readonly PlcSoftware _software;
        private readonly List<object> _objects;
        internal Compilable(PlcSoftware software, IEnumerable<object> objects) { _software = software; _objects = objects.ToList(); }

        public CompilerResult Compile()
        {
            var names = new HashSet<string>(_software.AllBlocks().Select(b => b.Name)
                .Concat(_software.TypeGroup.Types.Select(t => t.Name))
                .Concat(_software.TagTableGroup.TagTables.SelectMany(t => t.Tags.Select(g => g.Name).Concat(t.UserConstants.Select(c => c.Name)))),
                StringComparer.OrdinalIgnoreCase);
            var result = new CompilerResult();
            foreach (var o in _objects)
            {
                var errors = new List<string>();
                var warnings = new List<string>();
                string name = o is PlcBlock b ? b.Name : ((PlcType)o).Name;
                if (o is InstanceDB i && !(_software.FindBlock(i.InstanceOfName ?? "") is FB))
                    errors.Add("The function block \"" + i.InstanceOfName + "\" of this instance data block does not exist.");
                string source = o is PlcBlock sb ? sb.SourceText : ((PlcType)o).SourceText;
                if (source != null) Scl.Check(Scl.Units(source, name)[0], names.Contains, errors, warnings);
                else CheckXml(((PlcBlock)o).Xml, names, errors, warnings);
                if (o is PlcBlock cb) cb.IsConsistent = errors.Count == 0; else ((PlcType)o).IsConsistent = errors.Count == 0;
                if (errors.Count + warnings.Count == 0) continue;
                var m = new CompilerResultMessage
                {
                    Path = name,
                    State = errors.Count > 0 ? CompilerResultState.Error : CompilerResultState.Warning,
                    Description = (errors.Count > 0 ? "Compiled with errors" : "Compiled with warnings"),
                };
                m.Messages.Items.AddRange(errors.Select(e => new CompilerResultMessage { Path = name, Description = e, State = CompilerResultState.Error }));
                m.Messages.Items.AddRange(warnings.Select(w => new CompilerResultMessage { Path = name, Description = w, State = CompilerResultState.Warning }));
                result.Messages.Items.Add(m);
                result.ErrorCount += errors.Count;
                result.WarningCount += warnings.Count;
            }
            result.State = result.ErrorCount > 0 ? CompilerResultState.Error : result.WarningCount > 0 ? CompilerResultState.Warning : CompilerResultState.Success;
            result.Messages.Items.Add(new CompilerResultMessage
            {
                Path = _software.Name, State = result.State,
                Description = "Compiling finished (errors: " + result.ErrorCount + "; warnings: " + result.WarningCount + ")",
            });
            return result;
        }

        private void CheckXml(XDocument doc, HashSet<string> names, List<string> errors, List<string> warnings)
        {
            var units = doc.Descendants().Where(e => e.Name.LocalName == "SW.Blocks.CompileUnit").ToList();
            bool code = doc.Root?.Elements().Any(e => e.Name.LocalName is "SW.Blocks.OB" || e.Name.LocalName is "SW.Blocks.FB" || e.Name.LocalName is "SW.Blocks.FC") == true;
            if (code && units.Count == 0) warnings.Add("The block has no instructions.");
            for (int n = 0; n < units.Count; n++)
            {
                foreach (var call in units[n].Descendants().Where(e => e.Name.LocalName == "CallInfo"))
                    if (_software.FindBlock((string)call.Attribute("Name") ?? "") == null)
                        errors.Add("Network " + (n + 1) + ": the called block \"" + (string)call.Attribute("Name") + "\" does not exist.");
                foreach (var access in units[n].Descendants().Where(e => e.Name.LocalName == "Access" && (string)e.Attribute("Scope") == "GlobalVariable"))
                {
                    string operand = (string)access.Descendants().FirstOrDefault(e => e.Name.LocalName == "Component")?.Attribute("Name");
                    if (operand != null && !names.Contains(operand))
                        errors.Add("Network " + (n + 1) + ": \"" + operand + "\" is not defined (no tag or data block of that name).");
                }
            }
        }
    }
}
