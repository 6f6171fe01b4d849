using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ObneLio
{
    internal enum ToolSupport { Full, Partial, NotAvailable }

    /// <summary>
    /// The feature and partial-support table of this build. TIA Portal V21 offers every feature the
    /// tools use, so nothing is registered.
    /// </summary>
    internal static class ToolAvailabilityTable
    {
        public static void Fill() { }
    }

    /// <summary>Raised when an Openness feature is not available in this TIA Portal version.</summary>
    internal sealed class TiaFeatureNotAvailableException : NotSupportedException
    {
        public TiaFeatureNotAvailableException(string message) : base(message) { }

        public static TiaFeatureNotAvailableException For(string feature)
        {
            ToolAvailability.Feature f;
            // An unregistered feature still yields a message, using this build's own major as the
            // minimum.
            ToolAvailability.Features.TryGetValue(feature, out f);
            int min = f != null ? f.MinVersion : TiaBuild.Major;
            return new TiaFeatureNotAvailableException(feature + " is not available in TIA Portal " + TiaBuild.Name + " Openness" +
                (f != null && f.Reason != null ? " (" + f.Reason + ")" : "") +
                "; it needs TIA Portal V" + min + " or newer and the ObneLio server for that version (tia-v" + min + ").");
        }
    }

    /// <summary>
    /// Per-version availability of the MCP tools: a named Feature gives a tool
    /// a minimum TIA Portal version, and a tool may be marked as partially
    /// supported on specific versions (with a note). Also renders the
    /// compatibility matrix.
    /// </summary>
    internal static class ToolAvailability
    {
        /// <summary>Named Openness features with their minimum TIA Portal version.</summary>
        internal static readonly Dictionary<string, Feature> Features = new Dictionary<string, Feature>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Per-tool rule overrides.</summary>
        internal static readonly Dictionary<string, Rule> Rules = new Dictionary<string, Rule>(StringComparer.Ordinal);

        /// <summary>
        /// Every table is filled in the static constructor before first use, so any member access
        /// triggers the fill.
        /// </summary>
        static ToolAvailability() { ToolAvailabilityTable.Fill(); }

        internal sealed class Feature
        {
            public string Name;
            public int MinVersion;
            public string Reason;           // why it isn't available
            public string Source;
        }

        internal sealed class Rule
        {
            public string Feature;
            public Dictionary<int, string> Partial = new Dictionary<int, string>(); // major → note
        }

        internal static void AddFeature(string name, int minVersion, string reason, string source, params string[] tools)
        {
            Features[name] = new Feature { Name = name, MinVersion = minVersion, Reason = reason, Source = source };
            // A tool has at most one feature; a later AddFeature naming the same tool overwrites
            // the earlier one.
            foreach (var t in tools) RuleOf(t).Feature = name;
        }

        internal static void AddPartial(string tool, string note, params int[] versions)
        {
            // Notes are keyed by major, so a later AddPartial for the same version replaces the
            // note.
            foreach (var v in versions) RuleOf(tool).Partial[v] = note;
        }

        static Rule RuleOf(string tool)
        {
            Rule r;
            if (!Rules.TryGetValue(tool, out r)) Rules[tool] = r = new Rule();
            return r;
        }

        /// <summary>Minimum supported TIA major version of a tool (default oldest).</summary>
        public static int MinVersion(string tool)
        {
            // Tools without a rule or feature count as available from the oldest supported
            // version; an unregistered feature name would throw KeyNotFoundException.
            Rule r; return Rules.TryGetValue(tool, out r) && r.Feature != null ? Features[r.Feature].MinVersion : TiaBuild.OldestSupported;
        }

        public static ToolSupport For(string tool, int major)
        {
            // NotAvailable takes precedence over a partial note for the same version.
            if (major < MinVersion(tool)) return ToolSupport.NotAvailable;
            Rule r; return Rules.TryGetValue(tool, out r) && r.Partial.ContainsKey(major) ? ToolSupport.Partial : ToolSupport.Full;
        }

        /// <summary>Tool-specific note for a partially supported tool, or null.</summary>
        public static string PartialNote(string tool, int major)
        {
            Rule r; string n; return Rules.TryGetValue(tool, out r) && r.Partial.TryGetValue(major, out n) ? n : null;
        }

        public static string ReasonNotAvailable(string tool)
        {
            Rule r; return Rules.TryGetValue(tool, out r) && r.Feature != null ? Features[r.Feature].Reason : null;
        }

        /// <summary>Appends partial-support info to a tool's catalog description; leaves full support untouched.</summary>
        public static string Describe(string tool, string description, int major)
        {
            var note = PartialNote(tool, major);
            return note == null ? description : description + " [TIA Portal V" + major + ": partial - " + note + "]";
        }

        /// <summary>Error message for a tool that is visible but not supported on the running TIA version.</summary>
        public static string UnknownToolMessage(string tool, int major)
        {
            // Only tools with a rule that are really below their minimum get the detailed text;
            // everything else, including null, is reported as unknown.
            if (tool == null || major >= MinVersion(tool) || !Rules.ContainsKey(tool)) return "Unknown tool: " + tool;
            int min = MinVersion(tool);
            return tool + " is not available in ObneLio for TIA Portal V" + major + ": " + ReasonNotAvailable(tool) +
                   ". It needs TIA Portal V" + min + " or newer (ObneLio server \"tia-v" + min + "\" or later with a project of that version).";
        }

        // ---------------------------------------------------------------------
        // Matrix rendering (markdown table of tool support per TIA Portal
        // version, from a tool → group map).
        // ---------------------------------------------------------------------

        internal static string RenderMatrix(IEnumerable<KeyValuePair<string, string>> toolsWithGroup)
        {
            // E.g. oldest 17 and newest 21 give five columns, V17 to V21.
            var majors = Enumerable.Range(TiaBuild.OldestSupported, TiaBuild.NewestSupported - TiaBuild.OldestSupported + 1).ToList();
            var sb = new StringBuilder();
            sb.Append("| Tool | Group | ").Append(string.Join(" | ", majors.Select(v => "V" + v))).Append(" | Notes |\n");
            sb.Append("|---|---|").Append(string.Join("|", majors.Select(v => ":-:"))).Append("|---|\n");
            // Rows are sorted by group, then tool name, ordinally, so the output is stable across
            // runs.
            foreach (var kv in toolsWithGroup.OrderBy(k => k.Value, StringComparer.Ordinal).ThenBy(k => k.Key, StringComparer.Ordinal))
            {
                var tool = kv.Key;
                var cells = majors.Select(v =>
                    For(tool, v) == ToolSupport.Full ? "full" :
                    For(tool, v) == ToolSupport.Partial ? "partial" : "—");
                var notes = new List<string>();
                Rule r;
                if (Rules.TryGetValue(tool, out r))
                {
                    if (r.Feature != null) notes.Add("from V" + Features[r.Feature].MinVersion + " (" + r.Feature + "): " + Features[r.Feature].Reason);
                    // Versions sharing the same note are merged, e.g. "V17/V18: note".
                    foreach (var g in r.Partial.GroupBy(p => p.Value)) notes.Add(string.Join("/", g.Select(p => "V" + p.Key)) + ": " + g.Key);
                }
                sb.Append("| ").Append(tool).Append(" | ").Append(kv.Value).Append(" | ")
                    .Append(string.Join(" | ", cells)).Append(" | ")
                    .Append(string.Join("; ", notes).Replace("|", "\\|")).Append(" |\n");
            }
            return sb.ToString();
        }
    }
}
