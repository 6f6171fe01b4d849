/*
 * Registers the read-only tools tia_audit and tia_policy. It also serves a named pipe for the
 * control panel on a background thread, handling one JSON request per connection. AuditTool
 * branches on action, and only query and export use the filter. A pipe rollback goes through
 * _approvals.Post and CallAudited, so it is audited and subject to policy and approval like a tool
 * call.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Governance.ChangeSets;

namespace ObneLio
{
    /// <summary>Governance tools (tia_audit, tia_policy) and the change pipe the control panel's Changes tab speaks.</summary>
    internal sealed partial class TiaTools
    {
        internal ApprovalManager Approvals => _approvals;

        private void AddGovernanceTools()
        {
            Add("tia_audit", "core", "The audit log of every tool call. action=query (default): the newest records first, filtered by from/to (ISO date/time, UTC), tool (glob, e.g. tia_*), kind, result, text (substring of the record) and limit (rows, default 50). action=verify: checks the hash chain. action=export: writes the records matching the filter to path as csv or json.",
                "{action:{type:'string',enum:['query','verify','export']},from:{type:'string'},to:{type:'string'},tool:{type:'string'},kind:{type:'string'},result:{type:'string'},text:{type:'string'},limit:{type:'integer'},path:{type:'string'},format:{type:'string',enum:['csv','json']}}",
                AuditTool);
            // When no project is given, ProjectPath is used. If that is null as well, PolicyView
            // adds a note that only the machine policy applies.
            Add("tia_policy", "core", "The effective ObneLio policy (read only): the machine policy plus the obnelio-policy.json next to the open project (or the project given), which can only make it stricter. Only the user can change the policy.",
                "{project:{type:'string',description:'project file (.ap21); default: the open project'}}",
                a => PolicyView(Str(a, "project") ?? ProjectPath));
        }

        private object AuditTool(JObject a)
        {
            string action = Str(a, "action") ?? "query";
            // The filter is built before the action is checked. Export and query use it, and
            // verify ignores it.
            var filter = new AuditFilter
            {
                FromUtc = Utc(a, "from"), ToUtc = Utc(a, "to"),
                Tool = Str(a, "tool"), Kind = Str(a, "kind"), Result = Str(a, "result"), Text = Str(a, "text"),
            };
            if (action == "verify")
            {
                AuditVerifyResult r = Audit.Verify();
                return new { ok = r.Ok, records = r.Records, files = r.Files, firstSeq = r.FirstSeq, lastSeq = r.LastSeq,
                    headChecked = r.HeadChecked, dir = Audit.Dir, problems = r.Problems };
            }
            if (action == "export")
            {
                string path = Str(a, "path");
                if (path == null) throw new ArgumentException("path is required for action=export.");
                int n = Audit.Export(path, Str(a, "format"), filter);
                return new { exported = n, path = Path.GetFullPath(path) };
            }
            if (action != "query") throw new ArgumentException("action must be query, verify or export.");
            // A non-integer limit makes the cast throw. Fetching limit+1 rows shows whether more
            // exist: with limit 50 and 51 rows, shown is 50 and more is true.
            int limit = (int?)a["limit"] ?? 50;
            var rows = Audit.Query(filter).Take(limit + 1).ToList();
            return new JObject
            {
                ["shown"] = Math.Min(rows.Count, limit),
                ["more"] = rows.Count > limit,
                ["records"] = new JArray(rows.Take(limit).Select(r => JObject.Parse(JsonConvert.SerializeObject(r, AuditLog.JsonSettings)))),
            };
        }

        private static DateTime? Utc(JObject a, string key)
        {
            // Json.NET has already read an ISO date string as a Date token: an unspecified kind counts as UTC.
            if (a[key]?.Type == JTokenType.Date) { DateTime d = (DateTime)a[key]; return d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d.ToUniversalTime(); }
            string s = Str(a, key);
            if (s == null) return null;
            // A string with an offset is shifted to UTC, and one without an offset is taken as
            // UTC. Unparseable text throws FormatException.
            return DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        /// <summary>The effective policy as the control panel's "Show effective policy" shows it.</summary>
        private static JObject PolicyView(string project)
        {
            EffectivePolicy eff = new PolicyStore(PolicyStore.DefaultMachinePath).Effective(project);
            var json = new JObject
            {
                ["effective"] = eff.Policy.ToJObject(),
                ["restricted"] = !eff.Policy.IsEmpty,
                ["sources"] = JArray.FromObject(eff.Sources.Select(s => s.ToJson()),
                    JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })),
            };
            if (project == null)
                json["note"] = "No project open or given: machine policy only. Pass project (the .ap21 file) to include its obnelio-policy.json.";
            return json;
        }

        // ------------------------------------------------------------------ change pipe

        private void StartChangePipe()
        {
            // As a background thread, the pipe does not keep the process alive.
            new Thread(ServeChangePipe) { Name = "Change pipe", IsBackground = true }.Start();
        }

        /// <summary>Serves "ObneLio.Changes.&lt;pid&gt;": one JSON line in, one JSON line out, one client at a time.</summary>
        private void ServeChangePipe()
        {
            // The name includes the PID, so each running instance has its own pipe, and a client
            // must know the PID.
            string name = "ObneLio.Changes." + Process.GetCurrentProcess().Id;
            while (true)
            {
                NamedPipeServerStream pipe;
                // A maximum of one instance allows one client at a time. If creating the pipe
                // fails, the thread logs the error and ends, and the pipe is not offered again.
                try { pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1); }
                catch (Exception e) { Log.Write("Change pipe " + name + " is not available: " + e.Message); return; }
                using (pipe)
                {
                    try
                    {
                        // This blocks until a client connects. After one line in and one line out,
                        // the pipe is disposed and the loop creates a fresh one.
                        pipe.WaitForConnection();
                        // leaveOpen is true so the reader and writer do not dispose the pipe; the
                        // using block owns it.
                        var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true);
                        var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                        writer.WriteLine(ChangeCommand(reader.ReadLine()).ToString(Formatting.None));
                    }
                    catch (Exception e) when (!(e is ThreadAbortException)) { Log.Write("Change pipe: " + e.Message); }
                }
            }
        }

        /// <summary>{"cmd":"remind","id"} shows the approval window again; {"cmd":"rollback","id","force"} rolls a change set back like tia_changes, on the Openness thread.</summary>
        internal JObject ChangeCommand(string line)
        {
            try
            {
                // A null line, meaning the client closed without sending, is parsed as empty text.
                // That throws and is answered with ok false.
                JObject req = JObject.Parse(line ?? "");
                string cmd = (string)req["cmd"], id = (string)req["id"];
                if (cmd == "remind")
                    return _approvals.Reshow(id)
                        ? Answer(true, "The approval window for " + id + " is shown again.")
                        : Answer(false, "Change set " + id + " is not waiting for approval in this ObneLio (PID " + Process.GetCurrentProcess().Id + ").");
                if (cmd == "rollback")
                {
                    // The same governed call as tia_changes action=rollback, so the policy and its approval apply.
                    var args = new JObject { ["action"] = "rollback", ["id"] = id, ["force"] = (bool?)req["force"] == true };
                    // Result blocks this pipe thread until the posted call completes. A failure
                    // arrives as an AggregateException, which the catch unwraps.
                    ToolOutcome o = _approvals.Post(() => CallAudited("tia_changes", args, "ObneLio.Control", "pipe")).Result;
                    bool ok = !o.IsError && !o.Refused;
                    // If the text is JSON with ok:false, the answer is false. Text that is not
                    // JSON leaves ok as it is.
                    try { ok = ok && (bool?)JObject.Parse(o.Text)["ok"] != false; } catch (JsonException) { }
                    return Answer(ok, o.Text);
                }
                return Answer(false, "unknown command '" + cmd + "'");
            }
            catch (Exception e) { return Answer(false, (e is AggregateException ? e.GetBaseException() : e).Message); }
        }

        private static JObject Answer(bool ok, string text) { return new JObject { ["ok"] = ok, ["text"] = text }; }
    }
}
