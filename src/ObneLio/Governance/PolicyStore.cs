using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Legacy;

namespace ObneLio.Governance
{
    /// <summary>Answer of the approval gate: the id of the change set that approved the call, or null.</summary>
    internal interface IApprovalGate
    {
        string TryApprove(PolicyCallContext call);
    }

    /// <summary>One tool call as the policy engine sees it.</summary>
    internal sealed class PolicyCallContext
    {
        public string Tool, Kind, Group, ProjectPath;
        public JObject Args;
        public IEnumerable<string> RelativeBases;
        /// <summary>(category, name) to the object's folder in the open project.</summary>
        public Func<string, string, string> FolderOf;
    }

    internal sealed class PolicyDecision
    {
        public bool Allowed, NeedsApproval;
        public string Rule, Message, Approval;
        public static PolicyDecision Allow => new PolicyDecision { Allowed = true };
    }

    /// <summary>The content of a policy file (obnelio-policy.json); the JSON keys are the rule names.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    internal sealed class PolicyDoc
    {
        public static IEnumerable<string> KnownGroups => Control.MainForm.Groups.Select(g => g.Name);

        [JsonProperty("comment")] public string Comment;
        [JsonProperty("read_only")] public bool ReadOnly;
        [JsonProperty("deny_real_plc_download")] public bool DenyRealPlcDownload;
        /// <summary>Null = every group.</summary>
        [JsonProperty("allowed_groups")] public List<string> AllowedGroups;
        [JsonProperty("denied_tools")] public List<string> DeniedTools = new List<string>();
        [JsonProperty("protected_objects")] public List<string> ProtectedObjects = new List<string>();
        [JsonProperty("require_approval")] public List<string> RequireApproval = new List<string>();
        /// <summary>Kinds whose approval also needs the user's Windows credentials.</summary>
        [JsonProperty("approval_credentials")] public List<string> ApprovalCredentials;
        /// <summary>Null = no folder restriction.</summary>
        [JsonProperty("file_roots")] public List<string> FileRoots;

        private static readonly JsonSerializer Writer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        /// <summary>Reads a policy file. Doubtful content is reported in issues; content that cannot be used throws.</summary>
        public static PolicyDoc Parse(string json, List<string> issues)
        {
            JObject o = JObject.Parse(json);
            var known = typeof(PolicyDoc).GetFields().Select(f => f.GetCustomAttributes(typeof(JsonPropertyAttribute), false)
                .Cast<JsonPropertyAttribute>().Select(a => a.PropertyName).FirstOrDefault()).Where(n => n != null).ToList();
            foreach (JProperty p in o.Properties())
                if (!known.Contains(p.Name)) issues?.Add("unknown key '" + p.Name + "' ignored");
            PolicyDoc doc = o.ToObject<PolicyDoc>();
            doc.DeniedTools = doc.DeniedTools ?? new List<string>();
            doc.ProtectedObjects = doc.ProtectedObjects ?? new List<string>();
            doc.RequireApproval = doc.RequireApproval ?? new List<string>();
            foreach (string g in doc.AllowedGroups ?? new List<string>())
                if (!KnownGroups.Contains(g, StringComparer.OrdinalIgnoreCase)) issues?.Add("unknown group '" + g + "'");
            foreach (string k in doc.RequireApproval.Concat(doc.ApprovalCredentials ?? new List<string>()))
                if (!ToolKind.IsKnown(k)) issues?.Add("unknown kind '" + k + "'");
            return doc;
        }

        /// <summary>Approval for delete, download, safety and license calls; downloads only to PLCSIM.</summary>
        public static PolicyDoc Default()
        {
            return new PolicyDoc
            {
                DenyRealPlcDownload = true,
                RequireApproval = new List<string> { ToolKind.Delete, ToolKind.Download, ToolKind.Safety, ToolKind.License },
            };
        }

        /// <summary>Trimmed lists without blanks and duplicates.</summary>
        public PolicyDoc Normalized()
        {
            List<string> Clean(List<string> l) => l?.Select(s => (s ?? "").Trim()).Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var d = (PolicyDoc)MemberwiseClone();
            d.AllowedGroups = Clean(AllowedGroups);
            d.DeniedTools = Clean(DeniedTools) ?? new List<string>();
            d.ProtectedObjects = Clean(ProtectedObjects) ?? new List<string>();
            d.RequireApproval = Clean(RequireApproval) ?? new List<string>();
            d.ApprovalCredentials = Clean(ApprovalCredentials);
            d.FileRoots = Clean(FileRoots);
            return d;
        }

        public JObject ToJObject() { return JObject.FromObject(this, Writer); }

        public bool IsDefault
        {
            get
            {
                // The rules, not the order of a list; no credential kinds is the same as none listed.
                JObject Rules(PolicyDoc d)
                {
                    JObject o = d.Normalized().ToJObject();
                    o.Remove("comment");
                    if (o["approval_credentials"]?.HasValues == false) o.Remove("approval_credentials");
                    foreach (JProperty p in o.Properties().Where(p => p.Value is JArray).ToList())
                        p.Value = new JArray(p.Value.Select(v => (string)v).OrderBy(v => v, StringComparer.OrdinalIgnoreCase));
                    return o;
                }
                return JToken.DeepEquals(Rules(this), Rules(Default()));
            }
        }

        /// <summary>No rule restricts anything.</summary>
        public bool IsEmpty => !ReadOnly && !DenyRealPlcDownload && AllowedGroups == null && FileRoots == null
            && DeniedTools.Count == 0 && ProtectedObjects.Count == 0 && RequireApproval.Count == 0;

        /// <summary>This policy with a project policy on top, which can only make it stricter.</summary>
        internal PolicyDoc Tightened(PolicyDoc p)
        {
            List<string> Union(List<string> a, List<string> b) => a == null && b == null ? null
                : (a ?? new List<string>()).Concat(b ?? new List<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<string> Intersect(List<string> a, List<string> b) => a == null ? b : b == null ? a
                : a.Where(x => b.Contains(x, StringComparer.OrdinalIgnoreCase)).ToList();
            return new PolicyDoc
            {
                Comment = Comment,
                ReadOnly = ReadOnly || p.ReadOnly,
                DenyRealPlcDownload = DenyRealPlcDownload || p.DenyRealPlcDownload,
                AllowedGroups = Intersect(AllowedGroups, p.AllowedGroups),
                DeniedTools = Union(DeniedTools, p.DeniedTools),
                ProtectedObjects = Union(ProtectedObjects, p.ProtectedObjects),
                RequireApproval = Union(RequireApproval, p.RequireApproval),
                ApprovalCredentials = Union(ApprovalCredentials, p.ApprovalCredentials),
                FileRoots = Intersect(FileRoots, p.FileRoots),
            };
        }
    }

    /// <summary>A policy file that took part in an effective policy.</summary>
    internal sealed class PolicySource
    {
        public string Scope, Path, Error;
        public bool Exists;
        public List<string> Warnings = new List<string>();

        public object ToJson()
        {
            return new { scope = Scope, path = Path, exists = Exists, error = Error, warnings = Warnings.Count > 0 ? Warnings : null };
        }
    }

    internal sealed class EffectivePolicy
    {
        public PolicyDoc Policy;
        public List<PolicySource> Sources = new List<PolicySource>();

        public string Describe()
        {
            var found = Sources.Where(s => s.Exists).Select(s => s.Path + (s.Error != null ? " (unreadable, treated as read_only)" : "")).ToList();
            return found.Count == 0 ? "no policy file" : string.Join(" + ", found);
        }
    }

    /// <summary>
    /// The machine policy file plus an optional project policy next to the project. Files are
    /// read on every call, so a change applies to the next tool call.
    /// </summary>
    internal sealed class PolicyStore
    {
        public const string FileName = "obnelio-policy.json";
        private readonly string _machinePath;

        public PolicyStore(string machinePath) { _machinePath = machinePath; }

        public static string DefaultMachinePath => System.IO.Path.Combine(AppPaths.LocalDataDir, FileName);

        public EffectivePolicy Effective(string projectPath)
        {
            var eff = new EffectivePolicy();
            PolicyDoc doc = Read("machine", _machinePath, eff) ?? new PolicyDoc();
            string dir = string.IsNullOrWhiteSpace(projectPath) ? null : System.IO.Path.GetDirectoryName(projectPath);
            if (dir != null)
            {
                string file = System.IO.Path.Combine(dir, FileName);
                if (!File.Exists(file) && File.Exists(LegacyNames.OldProjectPolicyPath(dir))) file = LegacyNames.OldProjectPolicyPath(dir);
                PolicyDoc project = Read("project", file, eff);
                if (project != null) doc = doc.Tightened(project);
            }
            eff.Policy = doc;
            return eff;
        }

        // An unreadable file counts as read_only.
        private static PolicyDoc Read(string scope, string path, EffectivePolicy eff)
        {
            var src = new PolicySource { Scope = scope, Path = path, Exists = File.Exists(path) };
            eff.Sources.Add(src);
            if (!src.Exists) return null;
            try { return PolicyDoc.Parse(File.ReadAllText(path), src.Warnings); }
            catch (Exception e) { src.Error = e.Message; return new PolicyDoc { ReadOnly = true }; }
        }

        /// <summary>Writes the policy; returns the backup of the previous file, or null when there was none.</summary>
        public static string SaveWithBackup(string path, PolicyDoc doc)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            string backup = null;
            if (File.Exists(path))
            {
                backup = path + ".bak-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                File.Copy(path, backup, true);
            }
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, doc.ToJObject().ToString(Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
            return backup;
        }

        /// <summary>Writes the default policy when the machine has none yet. Never throws.</summary>
        public static void EnsureDefaultAtStartup(Action<string> log)
        {
            try
            {
                string path = DefaultMachinePath;
                if (File.Exists(path)) return;
                SaveWithBackup(path, PolicyDoc.Default());
                log("No policy file found: the default policy was written to " + path);
            }
            catch (Exception e) { log("Could not write the default policy: " + e.Message); }
        }
    }
}
