/*
 * Registers the server's tools by name and group and runs every call through one governed
 * sequence: licence check and trial gate, policy evaluation (which may turn into an approval
 * request), change tracking around the handler, and a change-set note on the result. The
 * constructor wires the audit log, the change-set manager, and the approval manager, whose Execute
 * re-enters CallGoverned through CallAudited with transport "approval". It then fills _defs
 * through the per-area Add methods and reads the active groups from OBNELIO_PROFILE.
 * ListDefinitions filters _defs by _groups and by availability for the running TIA version.
 * Profile can replace _groups and raises ToolsChanged. AttachWorker supplies the delegate the
 * approval manager posts work through and starts the change pipe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Control;
using ObneLio.Governance;
using ObneLio.Governance.ChangeSets;
using ObneLio.Licensing;
using ObneLio.Updates;

namespace ObneLio
{
    /// <summary>
    /// The MCP tools: a registry of <see cref="ToolDef"/> and the governed path every call takes,
    /// in this order: licence module (and the trial gate), policy (with approval), change
    /// tracking, the handler, and the change-set note on the result. Created and called on the
    /// Openness worker thread. Each area registers its tools in its own part of this class.
    /// </summary>
    internal sealed partial class TiaTools
    {
        /// <summary>
        /// Tool names match case-sensitively; a second Add with the same name throws, so each name
        /// may be registered by only one area.
        /// </summary>
        private readonly Dictionary<string, ToolDef> _defs = new Dictionary<string, ToolDef>(StringComparer.Ordinal);
        private readonly ChangeSetManager _changes;
        private readonly ApprovalManager _approvals;
        /// <summary>
        /// Not readonly because Profile replaces the whole set; ListDefinitions, Status and Profile
        /// read it.
        /// </summary>
        private HashSet<string> _groups;

        /// <summary>The licence state a call is checked against; evaluated per call so an imported licence applies at once.</summary>
        internal Func<DateTime, LicenseState> LicenseAt = now => LicenseManager.Evaluate(now, true);

        /// <summary>Raised when the tool list changes (tia_profile).</summary>
        public event Action ToolsChanged;

        public AuditLog Audit { get; }

        /// <summary>Path of the open project, or null.</summary>
        internal string ProjectPath { get; private set; }

        public TiaTools()
        {
            // The error sinks are set before the change-set manager is built and recovers stale
            // sets, so problems reported during recovery already reach the log.
            Audit = new AuditLog(AuditLog.DefaultDir);
            AuditLog.ErrorSink = Log.Write;
            ChangeSetManager.ErrorSink = Log.Write;
            _changes = new ChangeSetManager(ChangeSetManager.DefaultDir, new ProjectAccess(this));
            // A failed recovery is logged rather than thrown, so the server still starts with its
            // tools registered.
            try { _changes.RecoverStale(); } catch (Exception e) { Log.Write("Change sets: recovery failed: " + e.Message); }
            // OBNELIO_APPROVAL_UI=0 gives the approval manager no prompt; any other value, or
            // none, opens the approval window.
            _approvals = new ApprovalManager(_changes, Environment.GetEnvironmentVariable("OBNELIO_APPROVAL_UI") == "0" ? null : new ApprovalWindowPrompt());
            // Approved calls come back through ExecuteApproved, so they pass licence and policy
            // checks again instead of bypassing them.
            _approvals.Execute = ExecuteApproved;
            PolicyEngine.ApprovalGate = _approvals;
            _groups = MainForm.ExpandProfile(Environment.GetEnvironmentVariable("OBNELIO_PROFILE"));
            AddCoreTools();
            AddLicenseTools();
            AddGovernanceTools();
            AddProjectTools();
            AddSuiteTools();
            AddCodeCheckTools();
            AddRequirementTools();
            // Runs last and only queues work, so the constructor never waits on the network.
            StartLicenseRefresh();
        }

        /// <summary>Approved calls (and rollbacks asked for over the change pipe) run on the Openness thread through this; starts the change pipe.</summary>
        public void AttachWorker(Func<Func<ToolOutcome>, Task<ToolOutcome>> post) { _approvals.Post = post; StartChangePipe(); }

        public void Shutdown()
        {
            if (_openness != null) CloseOpenness();
            // Pending approvals are expired on shutdown.
            _approvals.ExpireOld();
        }

        // ------------------------------------------------------------------ registry

        private void Add(string name, string group, string description, string properties, Func<JObject, object> handler)
        {
            // properties is JSON text for the schema's properties; null gives an empty object.
            // Json.NET also accepts the unquoted names and single quotes used by the tool
            // definitions. Malformed text throws JsonReaderException while the constructor is
            // registering tools.
            _defs.Add(name, new ToolDef
            {
                Name = name, Group = group, Description = description, Handler = handler,
                Schema = new JObject { ["type"] = "object", ["properties"] = JObject.Parse(properties ?? "{}") },
            });
        }

        /// <summary>The tools of the active groups, as tools/list returns them.</summary>
        public JArray ListDefinitions()
        {
            // A tool is listed only if its group is active and it is not NotAvailable for
            // TiaBuild.Major. Its description may be adjusted for that version.
            return new JArray(_defs.Values
                .Where(d => _groups.Contains(d.Group) && ToolAvailability.For(d.Name, TiaBuild.Major) != ToolSupport.NotAvailable)
                .Select(d => new JObject
                {
                    ["name"] = d.Name,
                    ["description"] = ToolAvailability.Describe(d.Name, d.Description, TiaBuild.Major),
                    ["inputSchema"] = d.Schema,
                }));
        }

        /// <summary>The whole catalogue with groups and licence modules (--describe-tools).</summary>
        public JToken DescribeTools()
        {
            // Unlike ListDefinitions, this ignores the active groups and version availability and
            // lists every registered tool with the licence module it needs.
            return new JObject
            {
                ["server"] = TiaBuild.ServerName,
                ["version"] = AppInfo.Version,
                ["tools"] = new JArray(_defs.Values.Select(d => new JObject
                {
                    ["name"] = d.Name, ["group"] = d.Group, ["module"] = LicenseTiers.RequiredModule(d.Name, d.Group),
                    ["description"] = d.Description, ["inputSchema"] = d.Schema,
                })),
                ["matrix"] = ToolAvailability.RenderMatrix(_defs.Values.Select(d => new KeyValuePair<string, string>(d.Name, d.Group))),
            };
        }

        // ------------------------------------------------------------------ governed call

        public ToolOutcome CallGoverned(string name, JObject args, AuditRecord rec)
        {
            // A missing args object becomes empty, so the handlers, the classifier and the policy
            // always get a JObject.
            args = args ?? new JObject();
            ReadSourceFile(name, args);
            ToolDef def;
            // An unknown or null name returns an error before any licence or policy check;
            // rec.Group stays unset.
            if (name == null || !_defs.TryGetValue(name, out def))
                return new ToolOutcome { IsError = true, Text = ToolAvailability.UnknownToolMessage(name, TiaBuild.Major) };
            rec.Group = def.Group;
            // A kind already set on the record (CallAudited sets one) takes precedence over
            // classifying the arguments.
            string kind = rec.Kind ?? ToolClassifier.Classify(name, args);

            DateTime now = DateTime.UtcNow;
            LicenseState license = LicenseAt(now);
            string module = LicenseTiers.RequiredModule(name, def.Group);
            // The watermark flag is updated before the licence decision, so it follows the licence
            // state even when the call is refused.
            TrialWatermark.Active = license.IsTrialAt(now);
            // A licence refusal sets both IsError and Refused. Its text names the module, its
            // tier, what this machine is licensed for and the machine ID.
            if (!license.Allows(module, now))
                return new ToolOutcome { IsError = true, Refused = true, Text =
                    "Refused by the licence: tool '" + name + "' needs the module '" + module + "' (" + LicenseTiers.TierFor(module) +
                    " licence). This machine has: " + license.Describe(now) + ". Machine ID " + license.MachineId + "." };
            if (license.IsTrialAt(now))
            {
                // The demo facts are passed as a delegate, so the project is only inspected if
                // TrialGate.Decide asks for them. The buy link is null while the online
                // configuration is a placeholder.
                string block = TrialGate.Decide(name, module, kind, () => DemoGate.Evaluate(OpenProjectFacts(), DemoKey.Trusted),
                    OnlineConfig.IsPlaceholder ? null : OnlineConfig.BuyUrl(license.MachineId));
                // A trial block is Refused without IsError.
                if (block != null) return new ToolOutcome { Refused = true, Text = block };
            }

            var call = new PolicyCallContext { Tool = name, Kind = kind, Group = def.Group, Args = args, ProjectPath = ProjectPath };
            // The policy store is read again on every call, so edits to the machine or project
            // policy apply to the next call.
            EffectivePolicy eff = new PolicyStore(PolicyStore.DefaultMachinePath).Effective(ProjectPath);
            PolicyDecision d = PolicyEngine.Evaluate(eff, call,
                new[] { PolicyStore.DefaultMachinePath, AuditLog.DefaultDir, ChangeSetManager.DefaultDir });
            // The matched rule and approval are written to the record before the allow check, so
            // refused calls are audited with the rule that refused them.
            rec.Policy = d.Rule;
            rec.Approval = d.Approval;
            if (!d.Allowed)
                return d.NeedsApproval ? RequestApproval(name, kind, args, rec, d, eff.Policy) : new ToolOutcome { IsError = true, Refused = true, Text = d.Message };

            // Project and affected objects are recorded only for calls that pass the policy;
            // Objects stays unset when nothing is described.
            rec.Project = ProjectPath;
            List<string> objects = ObjectTargets.Describe(name, args);
            if (objects != null && objects.Count > 0) rec.Objects = objects;
            // Tracking runs only when enabled, keyed by a session made from client and transport.
            CallTracking t = ChangeSetManager.TrackingEnabled
                ? _changes.Begin(ChangeSetManager.SessionKey(rec.Client, rec.Transport), rec.Client, rec.Transport, ProjectPath, name, kind, args, rec)
                : null;
            var outcome = new ToolOutcome();
            // The record of the call in flight is kept in _call before the handler runs.
            _call = rec;
            try { outcome.Text = Render(def.Handler(args)); }
            catch (Exception e)
            {
                outcome.IsError = true;
                // For a TargetInvocationException with an inner exception, the inner message is
                // reported, so the caller sees the handler's own error rather than the reflection
                // wrapper.
                outcome.Text = (e is System.Reflection.TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message;
            }
            if (t != null)
            {
                // Tracking is always ended, even when the handler threw, because the exception is
                // caught above; the success flag is the inverse of IsError.
                _changes.End(t, !outcome.IsError, outcome.Text);
                // The note appended to the text describes this call's entry (t.Call.Index) in its
                // change set.
                outcome.Text = ChangeSet.WithChangeSet(outcome.Text, t.Set.ResultInfo(t.Call.Index));
            }
            return outcome;
        }

        /// <summary>
        /// Example: null gives "", "ok" stays "ok", and an anonymous object { a = 1 } is serialized
        /// by Json.NET as indented JSON over three lines.
        /// </summary>
        private static string Render(object result)
        {
            if (result == null) return "";
            if (result is string s) return s;
            if (result is JToken j) return j.ToString(Formatting.Indented);
            return JsonConvert.SerializeObject(result, Formatting.Indented);
        }

        /// <summary>The call waits for a human decision in the approval window; it runs once approved.</summary>
        private ToolOutcome RequestApproval(string name, string kind, JObject args, AuditRecord rec, PolicyDecision d, PolicyDoc policy)
        {
            ChangeSet cs;
            bool existing;
            try
            {
                // credentials is true when the policy's ApprovalCredentials lists this kind,
                // compared case-insensitively; a missing list means false.
                bool credentials = (policy.ApprovalCredentials ?? new List<string>()).Contains(kind, StringComparer.OrdinalIgnoreCase);
                // The callback builds the preview shown for approval: it snapshots each target's
                // current state into the pending set, writes the HTML report, and returns a
                // compact text with the limits given.
                cs = _approvals.Request(ChangeSetManager.SessionKey(rec.Client, rec.Transport), rec.Client, rec.Transport, ProjectPath,
                    name, kind, args, credentials, set =>
                    {
                        // The preview: the current state of the call's targets, snapshotted into the pending set.
                        foreach (SnapshotTarget t in ChangeTargets.For(name, args, kind).Targets) _changes.SnapshotBefore(set, t, 1);
                        ReportBuilder.WriteHtml(set);
                        return ReportBuilder.CompactText(set, 6000, 60);
                    }, out existing);
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException from Request is turned into a refusal; any other
                // exception propagates to the caller.
                return new ToolOutcome { IsError = true, Refused = true, Text = d.Message + " (" + e.Message + ")" };
            }
            // The approval field now holds the change set's id, replacing the value from the
            // policy decision.
            rec.Approval = cs.Id;
            // A pending approval is Refused but not IsError. existing means an identical call was
            // already pending and its set was reused. The expiry is shown in local time.
            return new ToolOutcome { Refused = true, Text =
                (existing ? "The same call is already waiting for approval" : "Approval requested") + ": change set " + cs.Id +
                ". '" + name + "' (" + kind + ") runs when the user approves it in ObneLio's approval window on this desktop (until " +
                cs.Approval.Expires.ToLocalTime().ToString("HH:mm") + "). Ask the user to decide; see the outcome with tia_changes action=status id=" + cs.Id + "." };
        }

        /// <summary>Runs an approved call through the governed path again; it is audited on its own.</summary>
        private ToolOutcome ExecuteApproved(string tool, JObject args, string setId, string client)
        {
            // The transport "approval" gives the executed call its own audit line, separate from
            // the refused request that asked for it.
            return CallAudited(tool, args, client, "approval");
        }

        /// <summary>A governed call that does not come through the MCP server, audited here.</summary>
        private ToolOutcome CallAudited(string tool, JObject args, string client, string transport)
        {
            // Kind is filled here, so CallGoverned does not classify the arguments again. Args are
            // stored only as a redacted summary.
            var rec = new AuditRecord { Ts = DateTime.UtcNow, Tool = tool, Client = client, Transport = transport,
                Kind = ToolClassifier.Classify(tool, args), Args = ArgRedactor.Summarize(args) };
            ToolOutcome o = CallGoverned(tool, args, rec);
            // The duration spans the whole governed call, including any trial or policy work.
            rec.DurationMs = (long)(DateTime.UtcNow - rec.Ts).TotalMilliseconds;
            // Refused wins over error, so a licence refusal, which sets both flags, is audited as
            // "refused".
            rec.Result = o.Refused ? "refused" : (o.IsError ? "error" : "ok");
            rec.Message = ArgRedactor.ShortMessage(o.Text, o.IsError);
            Audit.TryAppend(rec);
            return o;
        }

        /// <summary>What the demo check knows about the open project.</summary>
        internal ProjectFacts OpenProjectFacts()
        {
            var f = new ProjectFacts { ProjectPath = ProjectPath };
            // The Openness session is only used when a project is open; otherwise the facts carry
            // just a null path.
            if (ProjectPath != null) Openness(s => { s.Facts(f); return f; });
            return f;
        }

        private void StartLicenseRefresh()
        {
            // OBNELIO_LICENSE_AUTOREFRESH=off, in any letter case, disables the background
            // refresh.
            if (string.Equals(Environment.GetEnvironmentVariable("OBNELIO_LICENSE_AUTOREFRESH"), "off", StringComparison.OrdinalIgnoreCase)) return;
            // Everything runs inside a try on a pool thread, because an unhandled exception on a
            // ThreadPool thread would end the process.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string why;
                    // No refresh is due: nothing is contacted and nothing is logged.
                    if (!OnlineLicensing.RefreshDue(DateTime.UtcNow, out why)) return;
                    Log.Write("Licence refresh: " + why);
                    var r = OnlineLicensing.Refresh(DateTime.UtcNow, true);
                    Log.Write("Licence refresh: " + (r.Installed ? "a newer licence was installed" : r.Note ?? "no newer licence"));
                }
                catch (Exception e) { Log.Write("Licence refresh failed: " + e.Message); }
            });
        }

        private static string Str(JObject a, string key)
        {
            JToken t = a?[key];
            // A missing key or JSON null gives null; other values are converted to text and
            // trimmed, so " set " reads as "set" and the number 5 reads as "5".
            return t == null || t.Type == JTokenType.Null ? null : ((string)t)?.Trim();
        }

        // ------------------------------------------------------------------ core tools

        private void AddCoreTools()
        {
            // The status handler ignores its arguments.
            Add("tia_status", "core", "Server, TIA Portal and licence status: Openness API folder, running TIA Portal processes, licence, active tool groups, updates.",
                null, a => Status());
            Add("tia_profile", "core", "Show or set the active tool groups for this session (action=show|set; profile = a preset such as plc, hmi_work, hw, review, core, all, or comma-separated groups). Setting it changes the tool list.",
                "{action:{type:'string',enum:['show','set']},profile:{type:'string'}}", Profile);
        }

        private object Status()
        {
            DateTime now = DateTime.UtcNow;
            LicenseState l = LicenseAt(now);
            string dialog = TiaDialogs.Describe();
            // Json.NET keeps null members, so absent other versions or dialog text show as null in
            // the result.
            return new
            {
                server = TiaBuild.ServerName,
                product = TiaBuild.ProductName,
                version = AppInfo.Version,
                openness = OpennessResolver.ApiDir ?? "not found: set TIA_PUBLICAPI_DIR to the Openness PublicAPI folder",
                runningPortals = TiaBuild.RunningPortals().Select(p => new { pid = p.Id, version = p.Major.HasValue ? "V" + p.Major : p.FileVersion }),
                otherVersions = string.IsNullOrEmpty(TiaBuild.OtherVersionsHint()) ? null : TiaBuild.OtherVersionsHint(),
                project = ProjectPath,
                license = l.Describe(now),
                machineId = l.MachineId,
                modules = l.ModulesAt(now).OrderBy(m => m),
                groups = _groups.OrderBy(g => g),
                updates = UpdateNotifier.StatusObject(),
                dialog = string.IsNullOrEmpty(dialog) ? null : dialog,
            };
        }

        private object Profile(JObject a)
        {
            // Without an action the tool only shows the groups; any value other than show or set
            // throws, and CallGoverned reports that as an error.
            string action = Str(a, "action") ?? "show";
            if (action == "set")
            {
                string profile = Str(a, "profile");
                if (profile == null) throw new ArgumentException("profile is required for action=set.");
                var groups = MainForm.ExpandProfile(profile);
                // The event is raised only when the set of groups really differs, so setting the
                // current profile again does not make clients reload the tool list.
                bool changed = !groups.SetEquals(_groups);
                _groups = groups;
                if (changed) ToolsChanged?.Invoke();
            }
            else if (action != "show") throw new ArgumentException("action must be show or set.");
            // tools is built from ListDefinitions after any change, so it already reflects the new
            // groups and the version filter.
            return new
            {
                groups = _groups.OrderBy(g => g),
                tools = ListDefinitions().Select(t => (string)t["name"]),
                presets = MainForm.Presets.ToDictionary(p => p.Key, p => p.Value),
                available = MainForm.Groups.Select(g => new { name = g.Name, description = g.Description }),
            };
        }
    }
}
