using System;
using System.Collections.Generic;
using System.Linq;

namespace ObneLio.Licensing
{
    // demo-enforcement.spec.md — facts about the open project vs. the marker. This type just
    // carries what was discovered in the project (§5.2).

    /// <summary>
    /// What is needed to know whether the open project is a demo project (spec §5.2): its path,
    /// the raw text of its marker file (null = the file is absent/unreadable), and what is in it.
    /// </summary>
    internal sealed class ProjectFacts
    {
        public string ProjectPath;      // the open project's .ap20 path
        /// <summary>
        /// Null means no file; an empty or whitespace string is a present but empty marker, and the
        /// gate reports the two differently.
        /// </summary>
        public string MarkerText;       // raw obnelio-demo.json text; null when the file is missing
        public int Plcs;                // controllers inside SIMATIC stations, all sub-projects
        public int Devices;             // total devices (PLCs included)
        public List<string> BlockNames = new List<string>();   // program blocks (name only)
        public List<string> TypeNames = new List<string>();    // PLC data types (name only)
        public int Tags;                // PLC tag rows (tag tables + inline tag sections)
        public int HmiScreens;          // HMI GraphicsViews
    }

    /// <summary>The check's result.</summary>
    internal sealed class DemoStatus
    {
        public bool IsDemo;
        public string DemoId;
        /// <summary>Why not a demo project; null when it is one.</summary>
        public string Reason;

        public static DemoStatus No(string reason) { return new DemoStatus { Reason = reason }; }
    }

    /// <summary>
    /// demo-enforcement.spec.md §5.2 — valid marker + inventory within the guardrail class's
    /// effective limits + every block and type known to the marker. Pure decision over
    /// <see cref="ProjectFacts"/>.
    /// </summary>
    internal static class DemoGate
    {
        /// <summary>True only when every invariant of spec §5.2 holds. <paramref name="keys"/> are the
        /// candidate license public keys (file → baked, already resolved).</summary>
        public static DemoStatus Evaluate(ProjectFacts f, IEnumerable<byte[]> keys)
        {
            // Without an open project the marker is never read, so an empty path short-circuits
            // before any signature work.
            if (f == null || string.IsNullOrEmpty(f.ProjectPath))
                return DemoStatus.No("no project is open");

            var check = DemoMarker.Verify(f.MarkerText, keys);
            if (!check.Valid)
                return DemoStatus.No(f.MarkerText == null
                    ? "the open project is not a ObneLio demo project (no demo marker)"
                    : check.Reason);

            var lim = DemoLimits.Effective(check.Data.Limits);   // missing limits = oldest shape's caps (§4.2)
            var over = new List<string>();
            // All limits are checked before deciding, so the reason lists every exceeded category
            // at once, e.g. "PLCs 2 (limit 1), PLC tags 75 (limit 60)".
            Over(f.Plcs, lim.Plcs, "PLCs");
            Over(f.Devices, lim.Devices, "devices");
            Over(f.BlockNames.Count, lim.Blocks, "program blocks");
            Over(f.TypeNames.Count, lim.Types, "PLC data types");
            Over(f.Tags, lim.Tags, "PLC tags");
            Over(f.HmiScreens, lim.HmiScreens, "HMI screens");

            // Names match case-insensitively, so a block renamed only in case still counts as part
            // of the demo.
            var knownBlocks = new HashSet<string>(check.Data.Blocks, StringComparer.OrdinalIgnoreCase);
            var knownTypes = new HashSet<string>(check.Data.Types, StringComparer.OrdinalIgnoreCase);
            // Foreign counts are names absent from the marker; duplicate project names are each
            // counted. Example: 45 blocks with 40 known gives 5 foreign, within the cap of 8.
            Over(f.BlockNames.Count(n => !knownBlocks.Contains(n ?? "")), lim.ForeignBlocks, "blocks that are not part of the demo");
            Over(f.TypeNames.Count(n => !knownTypes.Contains(n ?? "")), lim.ForeignTypes, "data types that are not part of the demo");

            if (over.Count > 0)
                return new DemoStatus { DemoId = check.Data.DemoId, Reason = "the project is larger than the demo " + check.Data.DemoId + ": " + string.Join(", ", over) };
            return new DemoStatus { IsDemo = true, DemoId = check.Data.DemoId };

            // Local function appending to the enclosing list; a null max is never exceeded, though
            // Effective always fills every limit.
            void Over(int have, int? max, string what) {
                if (max != null && have > max.Value) over.Add(what + " " + have + " (limit " + max + ")");
            }
        }
    }
}
