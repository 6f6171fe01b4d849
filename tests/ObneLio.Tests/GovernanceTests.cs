using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Governance.ChangeSets;
using Xunit;

namespace ObneLio.Tests
{
    public class GovernanceTests
    {
        [Fact]
        public void CallGoverned_RefusesWhatTheMachinePolicyDenies()
        {
            using (var env = new TestEnv())
            {
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{\"denied_tools\":[\"tia_prof*\"]}");
                var tools = new TiaTools();
                var rec = new AuditRecord { Tool = "tia_profile", Kind = "read" };

                ToolOutcome o = tools.CallGoverned("tia_profile", new JObject(), rec);

                Assert.True(o.Refused && o.IsError);
                Assert.StartsWith("Refused by ObneLio policy (denied_tools: 'tia_prof*')", o.Text);
                Assert.Equal("denied_tools", rec.Policy);
                Assert.Equal("core", rec.Group);
                Assert.False(tools.CallGoverned("tia_status", new JObject(), new AuditRecord { Kind = "read" }).IsError);
            }
        }
    

        [Fact]
        public void SlipMends_SclMembersNamedLikeHeaderKeys_AndPemKeyBody()
        {
            string Src(int n) => "FUNCTION_BLOCK \"M\"\nVERSION : 0.1\nVAR\n  Speed : Int;\n  VersionNo : Int := " + n + ";\n  TitleText : String;\nEND_VAR\nBEGIN\nEND_FUNCTION_BLOCK\n";
            var unit = ObneLio.Governance.Diff.SclDiff.Parse(Src(3));
            Assert.Equal(new[] { "Speed", "VersionNo", "TitleText" }, unit.Members.Select(m => m.Path));
            Assert.Equal("0.1", unit.Version);
            Assert.Equal(new[] { "member changed: VersionNo: start value 3 -> 4" }, ObneLio.Governance.Diff.SclDiff.Summarize(Src(3), Src(4)));

            string red = ArgRedactor.RedactText("key: -----BEGIN RSA PRIVATE KEY-----\nMIIBVgIBADANBg\n-----END RSA PRIVATE KEY----- done");
            Assert.Equal("key: *** done", red);
        }
    

        static JObject Call(TiaTools tools, string tool, string args)
        {
            ToolOutcome o = tools.CallGoverned(tool, JObject.Parse(args), new AuditRecord { Kind = "read" });
            Assert.False(o.IsError, o.Text);
            return JObject.Parse(o.Text);
        }

        [Fact]
        public void TiaAudit_QueriesNewestFirst_Filters_VerifiesTheChain_Exports()
        {
            using (var env = new TestEnv())
            {
                var tools = new TiaTools();
                foreach (string t in new[] { "tia_status", "tia_profile", "tia_delete", "tia_profile" })
                    tools.Audit.Append(new AuditRecord { Ts = DateTime.UtcNow, Tool = t, Kind = t == "tia_delete" ? "delete" : "read", Result = "ok" });

                var q = Call(tools, "tia_audit", "{tool:'tia_p*',limit:1}");
                Assert.Equal(new long[] { 4 }, q["records"].Select(r => (long)r["seq"]));
                Assert.True((bool)q["more"]);
                Assert.Equal(new long[] { 3 }, Call(tools, "tia_audit", "{kind:'delete'}")["records"].Select(r => (long)r["seq"]));
                Assert.Equal(0, (int)Call(tools, "tia_audit", "{from:'2999-01-01'}")["shown"]);
                string ts = ((DateTime)q["records"][0]["ts"]).ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                Assert.Contains(4L, Call(tools, "tia_audit", "{to:'" + ts + "'}")["records"].Select(r => (long)r["seq"]));
                Assert.True((bool)Call(tools, "tia_audit", "{action:'verify'}")["ok"]);

                string csv = Path.Combine(env.Root, "out", "audit.csv");
                Assert.Equal(4, (int)Call(tools, "tia_audit", "{action:'export',path:'" + csv.Replace("\\", "/") + "'}")["exported"]);
                Assert.Equal("seq;time_utc;client;transport;tool;kind;group;result;message;duration_ms;project;objects;policy;approval;args;prev",
                    File.ReadAllLines(csv)[0].TrimStart('\uFEFF'));

                string month = Directory.GetFiles(Path.Combine(env.DataDir, "audit"), "audit-*.jsonl").Single();
                ToolOutcome over = tools.CallGoverned("tia_audit", JObject.Parse("{action:'export',path:'" + month.Replace("\\", "/") + "'}"), new AuditRecord { Kind = "read" });
                Assert.True(over.Refused && over.Text.StartsWith("Refused by ObneLio: argument 'path' points at"), over.Text);
                var lines = File.ReadAllLines(month);
                lines[1] = lines[1].Replace("tia_profile", "tia_prXfile");
                File.WriteAllText(month, string.Join("\n", lines) + "\n");
                var v = Call(tools, "tia_audit", "{action:'verify'}");
                Assert.False((bool)v["ok"]);
                Assert.StartsWith(Path.GetFileName(month) + " line 3 (seq 3): prev hash does not match", (string)v["problems"][0]);
            }
        }

        [Fact]
        public void TiaPolicy_ProjectFileOnlyTightens_UnreadableFileCountsAsReadOnly()
        {
            using (var env = new TestEnv())
            {
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{\"allowed_groups\":[\"core\",\"program\"]}");
                string project = Path.Combine(env.Root, "p", "P.ap21").Replace("\\", "/");
                env.Write("p/obnelio-policy.json", "{\"read_only\":true,\"allowed_groups\":[\"core\",\"hmi\"]}");
                var tools = new TiaTools();

                var machine = Call(tools, "tia_policy", "{}");
                Assert.False((bool)machine["effective"]["read_only"]);
                Assert.NotNull(machine["note"]);
                var p = Call(tools, "tia_policy", "{project:'" + project + "'}");
                Assert.True((bool)p["effective"]["read_only"] && (bool)p["restricted"]);
                Assert.Equal(new[] { "core" }, p["effective"]["allowed_groups"].Select(g => (string)g));
                Assert.Equal(new[] { "machine", "project" }, p["sources"].Select(s => (string)s["scope"]));

                env.Write("p/obnelio-policy.json", "{broken");
                p = Call(tools, "tia_policy", "{project:'" + project + "'}");
                Assert.True((bool)p["effective"]["read_only"]);
                Assert.NotNull(p["sources"][1]["error"]);
            }
        }

        internal sealed class FakePrompt : IApprovalPrompt
        {
            public readonly List<string> Shown = new List<string>(), Dismissed = new List<string>();
            public Func<ApprovalDecision, string> Decide;
            public ApprovalRequest Last;
            public bool IsAvailable(out string why) { why = null; return true; }
            public void Show(ApprovalRequest r, Func<ApprovalDecision, string> decide) { Shown.Add(r.Id); Last = r; Decide = decide; }
            public void Dismiss(string id) { Dismissed.Add(id); }
        }

        [Fact]
        public void Approval_CallAnswersPending_RejectEndsIt_ApprovedCallRunsOnce()
        {
            using (var env = new TestEnv())
            {
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{\"require_approval\":[\"read\"]}");
                var tools = new TiaTools();
                var prompt = new FakePrompt();
                tools.Approvals.Prompt = prompt;
                Func<ChangeSet> set = () => new ChangeSetManager(ChangeSetManager.DefaultDir, null).Get(prompt.Shown.Last());

                var rec = new AuditRecord { Kind = "read", Client = "c" };
                ToolOutcome o = tools.CallGoverned("tia_profile", new JObject(), rec);
                Assert.True(o.Refused && !o.IsError);
                Assert.StartsWith("Approval requested: change set " + rec.Approval, o.Text);
                Assert.StartsWith("change set " + rec.Approval + " [pending_approval]", prompt.Last.PreviewText);
                Assert.True(File.Exists(prompt.Last.ReportPath));
                Assert.StartsWith("The same call is already waiting", tools.CallGoverned("tia_profile", new JObject(), new AuditRecord { Kind = "read", Client = "c" }).Text);
                Assert.Null(prompt.Decide(new ApprovalDecision { Approved = false, PhysicalInput = true }));
                Assert.Equal("rejected", set().Status);

                tools.CallGoverned("tia_profile", new JObject(), new AuditRecord { Kind = "read", Client = "c" });
                Assert.Equal(2, prompt.Shown.Count);
                Assert.StartsWith("approval needs a real mouse click", prompt.Decide(new ApprovalDecision { Approved = true }));
                Assert.Null(prompt.Decide(new ApprovalDecision { Approved = true, PhysicalInput = true }));
                Assert.Equal("applied", set().Status);
                AuditRecord ran = tools.Audit.Query().First();
                Assert.Equal(new[] { "approval", "ok", "require_approval", set().Id }, new[] { ran.Transport, ran.Result, ran.Policy, ran.Approval });
            }
        }

        [Fact]
        public void ChangePipe_AnswersRemindWithTheApprovalWindowShownAgain()
        {
            using (var env = new TestEnv())
            {
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{\"require_approval\":[\"read\"]}");
                var tools = new TiaTools();
                var prompt = new FakePrompt();
                tools.Approvals.Prompt = prompt;
                tools.AttachWorker(f => Task.Run(f));
                var rec = new AuditRecord { Kind = "read" };
                tools.CallGoverned("tia_profile", new JObject(), rec);

                using (var pipe = new NamedPipeClientStream(".", "ObneLio.Changes." + System.Diagnostics.Process.GetCurrentProcess().Id, PipeDirection.InOut))
                {
                    pipe.Connect(5000);
                    var w = new StreamWriter(pipe, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                    w.WriteLine("{\"cmd\":\"remind\",\"id\":\"" + rec.Approval + "\"}");
                    var answer = JObject.Parse(new StreamReader(pipe, new UTF8Encoding(false), false, 4096, true).ReadLine());
                    Assert.True((bool)answer["ok"], (string)answer["text"]);
                }
                Assert.Equal(new[] { rec.Approval, rec.Approval }, prompt.Shown);
                Assert.Equal(new[] { rec.Approval }, prompt.Dismissed);
                Assert.StartsWith("Change set " + rec.Approval + " is 'pending_approval'", (string)tools.ChangeCommand("{\"cmd\":\"rollback\",\"id\":\"" + rec.Approval + "\"}")["text"]);
            }
        }

        [Fact]
        public void PolicyEngine_DeniesBeforeItAsksForApproval()
        {
            PolicyEngine.ApprovalGate = null;
            var doc = new PolicyDoc { ReadOnly = true };
            Func<string, string, string, PolicyDecision> eval = (tool, kind, args) => PolicyEngine.Evaluate(new EffectivePolicy { Policy = doc },
                new PolicyCallContext { Tool = tool, Kind = kind, Args = JObject.Parse(args) });
            Assert.Equal("read_only", eval("tia_set_tags", "write", "{}").Rule);
            Assert.True(eval("tia_policy", "read", "{}").Allowed);
            doc = new PolicyDoc { DeniedTools = { "tia_delete*" }, RequireApproval = { "delete" } };
            Assert.Equal("denied_tools", eval("tia_delete_tags", "delete", "{}").Rule);
            doc.DeniedTools.Clear();
            var d = eval("tia_delete_tags", "delete", "{}");
            Assert.True(d.NeedsApproval && d.Rule == "require_approval");
            doc = new PolicyDoc { ProtectedObjects = { "block:F_*" }, DenyRealPlcDownload = true };
            Assert.Equal("protected_objects", eval("tia_move_block", "write", "{\"block\":\"F_Safe\"}").Rule);
            var blocks = new JArray(Enumerable.Range(0, 500).Select(i => "B" + i)) { "F_Safe" };
            Assert.Equal("protected_objects", eval("tia_delete_blocks", "delete", new JObject { ["blocks"] = blocks }.ToString()).Rule);
            Assert.Equal("deny_real_plc_download", eval("tia_download", "download", "{\"pc_interface\":\"Intel Ethernet\"}").Rule);
            Assert.Equal("protected_path", eval("tia_export_block", "read", "{\"path\":\"/x/obnelio-policy.json\"}").Rule);
        }

        sealed class FakeAccess : IProjectAccess
        {
            public readonly Dictionary<string, string> Store = new Dictionary<string, string>();
            public SnapshotState Read(SnapshotTarget t)
            {
                string text;
                bool exists = Store.TryGetValue(t.Category + ":" + t.Name, out text);
                return new SnapshotState { Exists = exists, DiffText = text, DiffExt = ".xml", Restorable = true };
            }
            public void Remove(ChangeObject o) { Store.Remove(o.Category + ":" + o.Name); }
            public void Restore(ChangeObject o, string restoreXml, string diffText) { Store[o.Category + ":" + o.Name] = restoreXml ?? diffText; }
        }

        [Fact]
        public void ChangeSets_JoinWithinIdle_CloseAfterIt_ApprovalExpires()
        {
            using (var env = new TestEnv())
            {
                var access = new FakeAccess();
                access.Store["block:Main"] = "<Doc><Name>Main</Name><V>1</V></Doc>";
                DateTime clock = new DateTime(2024, 4, 1, 8, 0, 0, DateTimeKind.Utc);
                var csm = new ChangeSetManager(Path.Combine(env.Root, "cs"), access, () => clock);
                var args = JObject.Parse("{\"block\":\"Main\",\"plc\":\"PLC_1\"}");
                Func<CallTracking> call = () => csm.Begin("s", "c", "stdio", "P.ap21", "tia_move_block", "write", args, new AuditRecord());

                CallTracking t1 = call(); csm.End(t1, true, "done");
                clock += TimeSpan.FromMinutes(14);
                CallTracking t2 = call(); csm.End(t2, true, "done");
                Assert.Equal(t1.Set.Id, t2.Set.Id);
                Assert.Equal(2, t2.Call.Index);
                clock += TimeSpan.FromMinutes(16);
                CallTracking t3 = call(); csm.End(t3, true, "done");
                Assert.NotEqual(t1.Set.Id, t3.Set.Id);
                Assert.Equal("inactivity (15 min)", csm.Get(t1.Set.Id).CloseReason);
                Assert.Null(csm.Begin("s", "c", "stdio", "P.ap21", "tia_list_blocks", "read", new JObject(), new AuditRecord()));

                var prompt = new FakePrompt();
                var am = new ApprovalManager(csm, prompt);
                bool existing;
                ChangeSet pending = am.Request("s", "c", "stdio", "P.ap21", "tia_delete", "delete", JObject.Parse("{\"kind\":\"block\",\"name\":\"Main\"}"), false, null, out existing);
                clock += TimeSpan.FromMinutes(31);
                Assert.Equal("the request has expired", prompt.Decide(new ApprovalDecision { Approved = true, PhysicalInput = true }));
                ChangeSet saved = new ChangeSetManager(Path.Combine(env.Root, "cs"), null).Get(pending.Id);
                Assert.Equal(new[] { "expired", "expired" }, new[] { saved.Status, saved.Calls[0].Result });
                var e = Assert.Throws<InvalidOperationException>(() => csm.Rollback(pending.Id, "P.ap21", false));
                Assert.Contains("is 'expired': its call was not executed", e.Message);
            }
        }
    }
}
