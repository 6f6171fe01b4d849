using System;
using System.Linq;

namespace ObneLio.Licensing
{
    // demo-enforcement.spec.md §3/§5.2/§5.4 — the single gate on MCP tool calls. Internal only.

    /// <summary>
    /// The decision logic behind the MCP boundary: the trial floor (Free modules always allowed;
    /// read-only analysis on the server's own project), always-allowed calls, and the demo-project
    /// check for everything else (spec §5.4). The project status comes in as a callback so the call
    /// path never touches TIA when the trial must block anyway (spec §7). Never throws.
    /// </summary>
    internal static class TrialGate
    {
        /// <summary>The inline block text (spec §5.4) — headline first so truncating consumers keep it.</summary>
        public const string Headline = "Trial = demo projects only. Buy a license to use ObneLio on your project";

        /// <summary>Modules whose READ operations the trial reads freely on the server's OWN open
        /// project — the analysis agent of the onboarding flow (spec §3 sentence 4, §5.4).</summary>
        public static readonly string[] OwnProjectReadModules = new[] {
            "program", "analysis", "project", "library",
            "alarms", "technology", "safety", "security", "opcua", "recipes"
        };

        /// <summary>Calls that must never be blocked — project start/end stay uniform (spec D6, D12).</summary>
        public static readonly string[] AlwaysAllowed = new[] { "tia_create_project", "tia_close_project" };

        /// <summary>
        /// The gate's verdict on one call. Null = allowed (append nothing, no UI). A string = the
        /// INLINE block text the caller returns as a normal successful tool result (IsError false,
        /// Pro-style inline reason, spec §5.4).
        /// </summary>
        /// <param name="tool">The tool name (e.g. "tia_export_project_source"); empty/unknown is fine.</param>
        /// <param name="module">The tool's module; unknown = not in any floor.</param>
        /// <param name="kind">"read" or "write" — only reads of the own project are free (spec §5.4).</param>
        /// <param name="demo">Callback returning the open project's license status; invoked only past
        /// the floor (spec §5.2).</param>
        /// <param name="buyUrl">URL for the headline; empty/null leaves the bare headline.</param>
        public static string Decide(string tool, string module, string kind, Func<DemoStatus> demo, string buyUrl)
        {
            // Trial floor (spec §3, §5.4): the builder path, always uncut, on any project.
            if (LicenseTiers.TierModules[LicenseTier.Free].Contains(module ?? "", StringComparer.OrdinalIgnoreCase)) return null;
            // PRO "utility" modules stay uncut in the trial (spec §2c).
            if (LicenseTiers.Unrestricted.Contains(module ?? "", StringComparer.OrdinalIgnoreCase)) return null;
            // Project start/end stay uncut (spec D6, D12).
            if (AlwaysAllowed.Contains(tool ?? "", StringComparer.OrdinalIgnoreCase)) return null;
            // Analysis of the server's own project — read only (spec §3 sentence 4, §5.4).
            if (string.Equals(kind, "read", StringComparison.OrdinalIgnoreCase) &&
                OwnProjectReadModules.Contains(module ?? "", StringComparer.OrdinalIgnoreCase)) return null;

            DemoStatus status;
            // A throwing status callback becomes a refusal with its message, keeping the promise
            // that Decide never throws.
            try { status = demo != null ? demo() : null; } catch (Exception ex) { status = DemoStatus.No("the project could not be checked (" + ex.Message + ")"); }
            // A null status (no callback, or a callback returning null) blocks the call and is
            // reported as no project open.
            if (status != null && status.IsDemo) return null;   // uncut on a demo project (spec §3 sentence 5)

            // The headline stays first so that consumers which truncate the tool result still show
            // it.
            return Headline
                + (string.IsNullOrEmpty(buyUrl) ? "" : ": " + buyUrl)
                + ". Tool '" + tool + "' (module " + module + ", " + kind + ") runs in the demo trial only on a ObneLio demo project"
                + " (e.g. BPS-1 from demo\\run-demo.ps1); on your own projects the trial gives the Free tools plus read-only analysis."
                + " Why not here: " + (status == null ? "no project is open" : status.Reason) + ".";
        }
    }
}
