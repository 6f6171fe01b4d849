/*
 * Defines the data model of a static checker for IEC 61131-3 blocks: blocks with their members,
 * networks and references, project-wide symbol tables, rules, and the findings they produce. A
 * rule is paired with its JSON parameters in a CcActive. A CcContext hands that pairing, the
 * project and the current block or block list to the rule's BlockRun or ProjectRun delegate. Rules
 * read their settings through the context's typed helpers and append findings to the shared Out
 * list through Report and its block- and reference-level shorthands. ToJson turns each finding
 * into an anonymous object for JSON output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    // =====================================================================
    // CODE CHECKER - static IEC 61131-3 program analysis.
    // =====================================================================
    // Ascending order matters: findings are sorted by descending severity, Error first.
    internal enum CcSeverity { Info, Warning, Error }

    internal enum CcRefKind { Local, Global, GlobalCall, TimerCall, Absolute, Number, Goto }

    internal sealed class CcFinding
    {
        public string Rule;                   // "3-2-12" (manual section) or "opt.*"
        public CcSeverity Severity;
        public string Object, ObjectType, Folder;
        public int? Line;
        public int? Network;
        public string Member;
        public string Message, Suggestion;

        public string Location
        {
            get
            {
                var s = new List<string>();
                if (Network.HasValue) s.Add("network " + Network);
                if (Line.HasValue) s.Add("line " + Line);
                if (!string.IsNullOrEmpty(Member)) s.Add("member " + Member);
                return s.Count == 0 ? null : string.Join(", ", s);
            }
        }

        public object ToJson() => new
        {
            rule = Rule,
            severity = Severity.ToString().ToLowerInvariant(),
            @object = Object,
            objectType = ObjectType,
            folder = Folder,
            location = Location,
            network = Network,
            line = Line,
            member = Member,
            message = Message,
            suggestion = Suggestion
        };
    }

    internal sealed class CcMember
    {
        public string Name;        // "#Motor.Speed", "#Motor.Limits.Max", "Motor.Tags[1]"
        public string Section, DataType, Comment;
        public int? Line;          // declaration line
    }

    /// <summary>
    /// One occurrence of a name or literal in block code, tagged with where it appears. InIndex,
    /// CaseLabel and Based let rules tell an array subscript, a CASE label or a based literal apart
    /// from an ordinary use.
    /// </summary>
    internal sealed class CcRef
    {
        public CcRefKind Kind;
        public string Name;        // tag / member / subcall name
        public string Text;        // display form: "#Buf", "#Buf[#i]", "Motor.Cfg.Ratio"
        public int? Line, Network;
        public double Value;       // literal value when Kind==Literal
        public bool InIndex;       // reference occurs inside a [] index expression
        public bool CaseLabel;     // literal occurs in a CASE label
        public bool Based;         // 2#/16#/8# literal
    }

    internal sealed class CcNetwork
    {
        public int Index;
        public string Language;
        public bool HasTitle, HasComment, Empty;
    }

    // A block as the checker sees it.
    internal sealed class CcBlock
    {
        public string Name;                   // object name, without quotes
        public string Kind;                   // OB | FB | FC | DB | UDT
        public string Language;
        public string Folder;
        public string InstanceOf;
        public string Note;                   // set when this block could not be reviewed
        public bool KnowHow;
        public bool Consistent = true;
        public bool HasTitle, HasComment, HasAuthor;
        public int Number;
        public bool? Optimized;               // DB: Optimized-block-access
        public bool CodeAnalyzed;
        /// <summary>
        /// True for a block whose code was analysed but has no network list, so analysed blocks
        /// split into network-based ones and SCL ones. A block whose code was not analysed is
        /// neither.
        /// </summary>
        public bool IsScl => CodeAnalyzed && Networks == null;
        public bool IsCodeBlock => Kind == "OB" || Kind == "FB" || Kind == "FC";
        public List<CcMember> Members = new List<CcMember>();
        public List<CcNetwork> Networks;      // null = no network structure
        public List<CcRef> Refs = new List<CcRef>();
        public List<int> CaseWithoutElse = new List<int>();
        public int CodeLines, MaxDepth, MaxDepthLine;
        public string CodeHash;
        public int CodeSize;
    }

    internal sealed class CcType
    {
        public string Name, Folder;
        public bool KnowHow, Consistent = true;
    }

    internal sealed class CcProject
    {
        public string Plc;
        public string DefaultTagTable;
        /// <summary>
        /// All name lookups here ignore case, so "Motor" and "MOTOR" resolve to the same block
        /// kind, instance, tag, address or constant.
        /// </summary>
        public readonly Dictionary<string, string> BlockKinds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> InstanceOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> TagAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Constants = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> TagTables = new List<string>();
        public bool WholePlc = true;          // every block/tag/type was seen
        public readonly List<CcType> Types = new List<CcType>();
        public List<string> UnusedBlocks, UnusedTags, UnusedTypes;   // 6-1-6
    }

    internal sealed class CcRule
    {
        public string Id;
        public string Description;
        public CcSeverity Severity;
        public bool NeedsCode;                // Networks required
        public bool NeedsXref;                // Refs required
        public bool ProjectAlways;            // also run over the whole PLC
        public bool EnabledByDefault = true;
        public JObject Params;                // {"nnn": {"severity": "medium", "max": 12}}
        public Action<CcContext> BlockRun;
        public Action<CcContext> ProjectRun;
        /// <summary>
        /// The text before the first dot of Id, so "opt.unused" gives "opt". An Id with no dot,
        /// such as "3-2-12", is its own category.
        /// </summary>
        public string Category => Id.Split('.')[0];
    }

    /// <summary>
    /// A rule as configured for one run. P holds its parameters, and SeverityFromConfig records
    /// that Severity came from configuration, which Report uses to let it override per-finding
    /// severities.
    /// </summary>
    internal sealed class CcActive
    {
        public CcRule Rule;
        public JObject P;
        public CcSeverity Severity;           // effective, from params
        public bool SeverityFromConfig;
        public System.Text.RegularExpressions.Regex ExcludeObjects;
    }

    internal sealed class CcContext
    {
        public CcActive Active;
        public CcProject Project;
        public CcBlock Block;
        public List<CcBlock> Blocks;          // the iteration (block, or all blocks)
        public List<CcFinding> Out;

        // ------ params helpers ------
        JToken T(string k) { var v = Active.P[k]; return v == null || v.Type == JTokenType.Null ? null : v; }
        /// <summary>
        /// T treats a missing key and an explicit JSON null alike, so each helper falls back to its
        /// default, null or an empty collection in both cases.
        /// </summary>
        public string S(string k) { return (string)T(k); }
        /// <summary>
        /// The casts convert the JSON token and throw when it cannot be converted, for example a
        /// value such as "abc" where an int is expected.
        /// </summary>
        public int I(string k, int d) { var v = T(k); return v == null ? d : (int)v; }
        public bool B(string k, bool d) { var v = T(k); return v == null ? d : (bool)v; }
        /// <summary>
        /// L and Nums return an empty collection when the key is absent, null or not a JSON array,
        /// so a scalar value is ignored rather than rejected.
        /// </summary>
        public List<string> L(string k) { return (T(k) as JArray)?.Select(x => (string)x).ToList() ?? new List<string>(); }
        public HashSet<double> Nums(string k) { return new HashSet<double>((T(k) as JArray)?.Select(x => (double)x) ?? Enumerable.Empty<double>()); }
        public bool Has(string listKey, string value) { return L(listKey).Contains(value, StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Every block passes when the kinds list is empty or absent. Otherwise Block.Kind must
        /// appear in it, compared without case, so kinds ["fb","fc"] admits an FB but not a DB.
        /// </summary>
        public bool KindOk => L("kinds").Count == 0 || Has("kinds", Block.Kind);

        public void Report(string obj, string objType, string folder, string message, string suggestion,
                           int? line = null, int? network = null, string member = null, CcSeverity? severity = null)
        {
            // A per-call severity wins only when configuration did not set one. With
            // SeverityFromConfig true, every finding of the rule carries Active.Severity;
            // otherwise a passed severity such as Error replaces the rule's default.
            Out.Add(new CcFinding
            {
                Rule = Active.Rule.Id,
                Severity = severity.HasValue && !Active.SeverityFromConfig ? severity.Value : Active.Severity,
                Object = obj, ObjectType = objType, Folder = folder,
                Line = line, Network = network, Member = member,
                Message = message, Suggestion = suggestion,
            });
        }

        public void ReportBlock(string message, string suggestion, int? line = null, int? network = null,
                                string ident = null, CcSeverity? severity = null)
        {
            // Object, type and folder come from the current Block, so Block must be set before
            // this is called; ident becomes the finding's Member.
            Report(Block.Name, Block.Kind, Block.Folder, message, suggestion, line, network, ident, severity);
        }

        public void ReportRef(CcRef r, string message, string suggestion, CcSeverity? severity = null)
        {
            // Line and network are taken from the reference, and Member is left null.
            ReportBlock(message, suggestion, r.Line, r.Network, null, severity);
        }
    }
}
