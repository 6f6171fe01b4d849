using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    // Evaluates a tool call against the policy (deny-first). Stateless; the host supplies folder lookups.
    internal static class PolicyEngine
    {
        /// <summary>
        /// When null, every require_approval call is refused with NeedsApproval set, because the
        /// null-conditional call yields no approval.
        /// </summary>
        public static IApprovalGate ApprovalGate { get; set; }

        private const string Footer = " Only the user can change the policy (ObneLio.Control > Политики (Policies) tab, or by editing the policy file); there is no MCP tool for it. Do not try to work around the policy - tell the user what was refused and why.";

        // Tools that are always allowed for read calls, whatever the rules say.
        public static readonly string[] AlwaysAllowed = { "tia_policy", "tia_audit", "tia_status" };

        /// <summary>
        /// Order matters: path guards run before the always-allowed check, so even the discovery
        /// tools cannot name a protected file. Denies run before approval, so an approval can never
        /// lift a deny.
        /// </summary>
        public static PolicyDecision Evaluate(EffectivePolicy eff, PolicyCallContext c,
                                              IEnumerable<string> guardedPaths = null)
        {
            // A missing policy acts as a default PolicyDoc, so the path guards still run and all
            // later rules see its defaults.
            PolicyDoc p = eff?.Policy ?? new PolicyDoc();
            string tool = c.Tool ?? "";
            string reason = " Policy: " + (eff?.Describe() ?? "none") + ".";

            // 1. Protected internal files and canonicalized sandbox/configured read-only roots.
            string blocked = GuardedPathArgument(c.Args, guardedPaths, RelativeBases(c));
            if (blocked != null)
                return Refuse("protected_path",
                    "Refused by ObneLio: argument '" + blocked + "' points at a ObneLio policy file, audit file or change set snapshot. These files cannot be written through MCP." + Footer);

            // 1b. file_roots - file-touching arguments must resolve inside the allowed
            //     folders (project folder + ObneLio's work folder + configured roots).
            if (p.FileRoots != null)
            {
                string outside = OutsideFileRoots(c.Args,
                    p.FileRoots.Concat(RelativeBases(c)));
                if (outside != null)
                    return Refuse("file_roots",
                        "Refused by ObneLio policy (file_roots): argument '" + outside + "' points outside the allowed folders (" +
                            string.Join(", ", p.FileRoots) + ", the project folder and ObneLio's work folder)." + reason + Footer);
            }

            // The off-switch and the read-only discovery tools are never blocked by rules.
            bool isAlwaysAllowed = AlwaysAllowed.Contains(tool, StringComparer.OrdinalIgnoreCase);
            // A non-read call to one of these tools still goes through every rule below.
            if (isAlwaysAllowed && c.Kind == ToolKind.Read)
                return PolicyDecision.Allow;

            // 2. denied_tools - an explicit deny beats everything else.
            string hit = p.DeniedTools.FirstOrDefault(d => Glob.IsMatch(d, tool));
            if (hit != null)
                return Refuse("denied_tools",
                    "Refused by ObneLio policy (denied_tools: '" + hit + "'): tool '" + tool + "' is not allowed." + reason + Footer);

            // 3. allowed_groups.
            if (p.AllowedGroups != null && c.Group != null &&
                !p.AllowedGroups.Contains(c.Group, StringComparer.OrdinalIgnoreCase))
                return Refuse("allowed_groups",
                    "Refused by ObneLio policy (allowed_groups): tool '" + tool + "' belongs to group '" + c.Group + "'; allowed groups: " +
                        (p.AllowedGroups.Count == 0 ? "(none)" : string.Join(", ", p.AllowedGroups)) + "." + reason + Footer);

            // 4. read_only - block every write/download/delete/safety/hardware/license call.
            if (p.ReadOnly && c.Kind != ToolKind.Read)
                return Refuse("read_only",
                    "Refused by ObneLio policy (read_only): '" + tool + "' is a " + c.Kind + " call and only read calls are allowed." + reason + Footer);

            // 5. deny_real_plc_download - block real-PLC downloads specifically.
            if (p.DenyRealPlcDownload && string.Equals(tool, "tia_download", StringComparison.OrdinalIgnoreCase)
                && IsRealPlcDownload(c.Args))
                return Refuse("deny_real_plc_download",
                    "Refused by ObneLio policy (deny_real_plc_download): downloads are only allowed to S7-PLCSIM / PLCSIM Advanced, not to a real PLC (pc_interface is not PLCSIM or confirm_real_plc is set)." + reason + Footer);

            // 5b. protected_objects - objects off-limits to writes/deletes (by category
            //     prefix "block:MAIN", folder "folder:Safety/*", ... the object's folder
            //     path is resolved against the open project).
            if (c.Kind != ToolKind.Read && p.ProtectedObjects.Count > 0)
            {
                // Each target is checked on its own, and the first protected match refuses the
                // whole call.
                foreach (ObjectTarget t in ObjectTargets.FromArgs(tool, c.Args))
                {
                    string folder = SafeFolder(c, t);
                    string prot = p.ProtectedObjects.FirstOrDefault(pat => ObjectTargets.Matches(pat, t, folder));
                    if (prot != null)
                        return Refuse("protected_objects",
                            "Refused by ObneLio policy (protected_objects: '" + prot + "'): '" + tool + "' would change " + t.Category + " '" + t.Name + "'" +
                                (folder != null ? " (folder " + folder + ")" : "") + ", which is protected." + reason + Footer);
                }
            }

            // 6. require_approval - calls of the listed kinds need a human approval via the approval gate.
            if (p.RequireApproval.Contains(c.Kind, StringComparer.OrdinalIgnoreCase))
            {
                string approval = null;
                // A gate that throws counts as no approval, so a failing gate refuses the call.
                try { approval = ApprovalGate?.TryApprove(c); } catch { approval = null; }
                // An approval allows the call at once and skips nothing later, because this is the
                // last rule.
                if (approval != null)
                    return new PolicyDecision { Allowed = true, Approval = approval, Rule = "require_approval" };
                PolicyDecision d = Refuse("require_approval",
                    "Refused by ObneLio policy (require_approval: " + c.Kind + "): '" + tool + "' is a " + c.Kind + " call and needs a human approval in ObneLio's desktop approval window, which is not available here, so the call is refused." + reason + Footer);
                d.NeedsApproval = true;
                return d;
            }

            // Reached when no rule refused; require_approval only applies to kinds it lists.
            return PolicyDecision.Allow;
        }

        // Folders a relative object path could resolve against: the MCP process working
        // folder, the open project's folder, and whatever the caller knows about.
        private static List<string> RelativeBases(PolicyCallContext c)
        {
            // The working folder comes first, and a null from a failed lookup is dropped by the
            // filter below.
            var bases = new List<string> { SafeCurrentDirectory() };
            // A ProjectPath that GetDirectoryName rejects is skipped, not fatal.
            try { if (!string.IsNullOrWhiteSpace(c.ProjectPath)) bases.Add(System.IO.Path.GetDirectoryName(c.ProjectPath)); } catch { }
            if (c.RelativeBases != null) bases.AddRange(c.RelativeBases);
            return bases.Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // The folder an object lives in, for folder-glob protection: explicit on the target
        // (folder targets), else resolved from the project via the host callback.
        private static string SafeFolder(PolicyCallContext c, ObjectTarget t)
        {
            if (t.Folder != null) return t.Folder;
            // A folder target already carries its own path, so no host lookup is needed for it.
            if (c.FolderOf == null || t.Category == "folder") return null;
            // A host lookup that throws leaves the folder unknown, so only name patterns can
            // match.
            try { return c.FolderOf(t.Category, t.Name); } catch { return null; }
        }

        private static PolicyDecision Refuse(string rule, string message)
        {
            return new PolicyDecision { Allowed = false, Rule = rule, Message = message };
        }

        // A download is treated as real-PLC when ANY of its target hints names a real PLC:
        // an explicit confirm_real_plc, or a pc_interface that is not PLCSIM.
        public static bool IsRealPlcDownload(JObject a)
        {
            // Only a JSON boolean true counts here; the string "true" does not.
            if (a != null && a["confirm_real_plc"]?.Type == JTokenType.Boolean
                && (bool)a["confirm_real_plc"]) return true;
            string pc = (string)a?["pc_interface"];
            // For example, "PLCSIM Advanced" counts as simulated, while "Intel Ethernet" counts as
            // real. A missing or blank interface is not treated as real.
            return !string.IsNullOrWhiteSpace(pc) && pc.IndexOf("plcsim", StringComparison.OrdinalIgnoreCase) < 0;
        }

        // Detects an attempt to write/overwrite the policy/audit files or the change-set
        // snapshot storage. Only string leaves whose key looks like a filesystem path (or a
        // bare file name under such a key) are checked - the check must not insist on an
        // absolute path, because a relative "..\\obnelio-policy.json" still escapes the
        // work folder.
        private static readonly Regex PathKey = new Regex(@"(path|file|dir|directory|folder|output|destination|archive)s?$",
            RegexOptions.IgnoreCase);

        // Returns the offending key name if any string leaf points at a guarded file, else null.
        public static string GuardedPathArgument(JObject args, IEnumerable<string> guardedPaths,
            IEnumerable<string> relativeBases = null)
        {
            if (args == null) return null;
            // Guards that cannot be canonicalized are dropped, so only the file-name belt below
            // protects against them.
            var guards = (guardedPaths ?? Enumerable.Empty<string>())
                .Where(g => !string.IsNullOrWhiteSpace(g))
                .Select(g => PathCanon.Canonical(g))                 // canonical form
                .Where(g => g != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // A base that itself lies inside a guard is dropped. Otherwise every relative value
            // joined to it would resolve inside the guard and refuse the call.
            var bases = (relativeBases ?? new[] { SafeCurrentDirectory() })
                .Where(b => !string.IsNullOrWhiteSpace(b))
                .Where(b => { string cb = PathCanon.Canonical(b); return cb != null && !guards.Any(g => Inside(cb, g)); })
                .ToList();

            foreach (var leaf in StringLeaves(args))
            {
                string key = leaf.Key, value = leaf.Value;
                // Empty, very long or multi-line strings are treated as content, not paths, and
                // are never checked.
                if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.IndexOf('\n') >= 0) continue;
                string v;
                try
                {
                    v = value.IndexOf('%') >= 0 ? Environment.ExpandEnvironmentVariables(value) : value;
                }
                catch { v = value; }
                // A quoted path such as "\"C:\\x\\obnelio-policy.json\"" loses its quotes before
                // it is tested.
                v = v.Trim().Trim('"');

                bool keyLooksLikePath = key != null && PathKey.IsMatch(key);
                bool shapeLooksLikePath = v.IndexOf('\\') >= 0 || v.IndexOf('/') >= 0 ||
                                          (v.Length >= 2 && v[1] == ':');
                // A plain string under a non-path key, such as a comment, is never treated as a
                // path.
                if (!keyLooksLikePath && !shapeLooksLikePath) continue;

                // Belt and braces for every guard is the well-known file NAME: a hop,
                // an alternate data stream, a UNC host or any other re-spelling of
                // the path still names the very same file.
                string fileName;
                // Trailing dots, spaces and separators are stripped first, so
                // "obnelio-policy.json." still yields the guarded name.
                try { fileName = System.IO.Path.GetFileName(v.TrimEnd('\\', '/', ' ', '.')); }
                catch { fileName = null; }
                // Under a path-like key, a bare file name with no folder is enough to refuse.
                if (keyLooksLikePath &&
                    (string.Equals(fileName, "obnelio-policy.json", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(fileName, "tiamcp-policy.json", StringComparison.OrdinalIgnoreCase)))
                    return key ?? "(value)";
                // The prefix match also catches "obnelio-policy.json:stream" and
                // "obnelio-policy.json.bak".
                if (shapeLooksLikePath && fileName != null &&
                    (fileName.StartsWith("obnelio-policy.json", StringComparison.OrdinalIgnoreCase) ||
                     fileName.StartsWith("tiamcp-policy.json", StringComparison.OrdinalIgnoreCase)))
                    return key ?? "(value)";

                if (guards.Count == 0) continue;
                foreach (string cand in Candidates(v, bases))
                    foreach (string g in guards)
                    {
                        // The first hit returns at once, and a null key (an array at the top
                        // level) is reported as "(value)".
                        if (Inside(cand, g)) return key ?? "(value)";
                        // A name that extends the guarded one with a further suffix.
                        if (cand.StartsWith(g + ".", StringComparison.OrdinalIgnoreCase))
                            return key ?? "(value)";
                    }
            }
            return null;
        }

        // Scans every string argument that looks like a filesystem path; returns the key
        // of the first one resolving outside roots + bases, else null.
        public static string OutsideFileRoots(JObject args, IEnumerable<string> roots)
        {
            // The roots are canonicalized once, and any root that cannot be canonicalized is
            // dropped.
            if (args == null) return null;
            var allow = roots
                .Where(r => !string.IsNullOrWhiteSpace(r))
                .Select(r => PathCanon.Canonical(r))
                .Where(r => r != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string cwd = SafeCurrentDirectory();
            foreach (var leaf in StringLeaves(args))
            {
                string value = leaf.Value;
                if (string.IsNullOrWhiteSpace(value) || value.Length > 2048 || value.IndexOf('\n') >= 0) continue;
                string v;
                try { v = (value.IndexOf('%') >= 0 ? Environment.ExpandEnvironmentVariables(value) : value).Trim().Trim('"'); }
                catch { v = value.Trim(); }
                string full;
                // Rooted values are always checked, and relative ones only when they contain a
                // ".." hop.
                if (PathCanon.IsRootedLike(v))
                    full = PathCanon.Canonical(v);
                else if (v.Replace('/', '\\').Split('\\').Contains("..") && cwd != null)
                    // relative hops resolve against the working folder - the same rule
                    // the protected-files belt uses
                    full = PathCanon.Canonical(System.IO.Path.Combine(cwd, v));
                else
                    continue;   // flat name: resolves against the working folder itself
                // A rooted value that fails to canonicalize (null) is reported as outside.
                if (full != null && allow.Any(r => Inside(full, r))) continue;
                return leaf.Key ?? "(value)";
            }
            return null;
        }

        // Containment on canonical paths: exact match or strictly underneath the folder.
        private static bool Inside(string full, string g)
        {
            // The trailing separator stops "C:\\Proj" from matching "C:\\Project2".
            return string.Equals(full, g, StringComparison.OrdinalIgnoreCase) ||
                   full.StartsWith(g.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        // Canonical candidates for a path-shaped value: rooted-like values verbatim,
        // everything else combined with the known bases.
        private static IEnumerable<string> Candidates(string v, List<string> bases)
        {
            if (PathCanon.IsRootedLike(v))
            {
                string c = PathCanon.Canonical(v);
                if (c != null) yield return c;
                yield break;
            }
            foreach (string b in bases)
            {
                string cand = null;
                // A combination that throws, such as one with illegal path characters, simply
                // yields no candidate.
                try { cand = PathCanon.Canonical(System.IO.Path.Combine(b, v)); } catch { }
                if (cand != null) yield return cand;
            }
        }

        private static string SafeCurrentDirectory()
        {
            try { return Environment.CurrentDirectory; } catch { return null; }
        }

        // Every (JSON path-ish key, string value) leaf in the argument object.
        private static IEnumerable<KeyValuePair<string, string>> StringLeaves(JToken t, string key = null)
        {
            // Recurses into objects, where each property passes its own name down as the key.
            if (t is JObject o)
            {
                foreach (JProperty p in o.Properties())
                    foreach (var kv in StringLeaves(p.Value, p.Name))
                        yield return kv;
                yield break;
            }
            if (t is JArray arr)
            {
                // Array items inherit the key of the array that holds them.
                foreach (JToken item in arr)
                    foreach (var kv in StringLeaves(item, key))
                        yield return kv;
                yield break;
            }
            if (t is JValue v && v.Type == JTokenType.String)
                yield return new KeyValuePair<string, string>(key, (string)v);
        }
    }
}
