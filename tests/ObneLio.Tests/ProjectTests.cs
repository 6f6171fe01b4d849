/*
 * Tests the tool layer against the stub binaries and sample project under stubs/Openness. Open
 * copies the sample into the TestEnv root, points TIA_PUBLICAPI_DIR at the stub, installs the
 * resolver if it is not yet installed, and opens the copy. Each tool call then goes through
 * CallGoverned with a test audit record. The tests cover listing, export, import tracked in change
 * sets, rollback, compile messages, save, archive, project facts, and one run of the server
 * process over stdio. The last tests use FakeAccess, an in-memory project, to check
 * ChangeSetManager's rollback refusals and how Begin joins or closes an open set against a
 * supplied clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Governance.ChangeSets;
using Xunit;

namespace ObneLio.Tests
{
    public class ProjectTests
    {
        /// <summary>
        /// Found once per process, when the class is first used.
        /// </summary>
        internal static readonly string Stub = FindStub();

        /// <summary>
        /// Walks up to the folder that holds ObneLio.slnx. At the filesystem root d.Parent is null,
        /// so a missing solution file ends in an exception, not a loop.
        /// </summary>
        private static string FindStub()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "ObneLio.slnx"))) d = d.Parent;
            return Path.Combine(d.FullName, "stubs", "Openness");
        }

        /// <summary>The tool layer with Openness at the stand-in; the sample project is copied under the test's home and opened.</summary>
        internal static TiaTools Open(TestEnv env, out string project)
        {
            env.Set("TIA_PUBLICAPI_DIR", Path.Combine(Stub, "bin"));
            // The resolver is installed only while ApiDir is null, so later tests reuse it; the
            // environment variable is still set in each test.
            if (OpennessResolver.ApiDir == null) OpennessResolver.Install();
            string sample = Path.Combine(Stub, "sample");
            // Copies every sample file under Sample/, keeping its relative path; the +1 drops the
            // separator after the sample folder name.
            foreach (var f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
                env.Write(Path.Combine("Sample", f.Substring(sample.Length + 1)), File.ReadAllText(f));
            project = Path.Combine(env.Root, "Sample", "Sample.ap21");
            var tools = new TiaTools();
            Ok(tools, "tia_open_project", new { path = project });
            return tools;
        }

        private static ToolOutcome Call(TiaTools tools, string tool, object args)
        {
            // The audit record names the tool, a test client and the stdio transport.
            return tools.CallGoverned(tool, JObject.FromObject(args), new AuditRecord { Tool = tool, Client = "test", Transport = "stdio" });
        }

        /// <summary>
        /// Fails the test with the tool's own text when the call is an error; otherwise returns
        /// that text.
        /// </summary>
        internal static string Ok(TiaTools tools, string tool, object args)
        {
            var o = Call(tools, tool, args);
            Assert.False(o.IsError, o.Text);
            return o.Text;
        }

        private static string[] BlockNames(TiaTools tools)
        {
            return JObject.Parse(Ok(tools, "tia_list_blocks", new { }))["blocks"].Select(b => (string)b["name"]).ToArray();
        }

        /// <summary>
        /// Motor at VERSION 0.2 plus a new function Limit. Importing it changes one block and adds
        /// another, which is the pair every rollback test below expects to undo.
        /// </summary>
        private const string MotorV2 = "FUNCTION_BLOCK \"Motor\"\nVERSION : 0.2\n   VAR_INPUT\n      Start : Bool;\n   END_VAR\nBEGIN\n\t;\nEND_FUNCTION_BLOCK\n\n" +
                                       "FUNCTION \"Limit\" : Real\nBEGIN\n\t#Limit := \"MaxSpeed\";\nEND_FUNCTION\n";

        [Fact]
        public void Connect_ReportsThatNoPortalRuns()
        {
            using (var env = new TestEnv())
            {
                // The stub reports no running instance, so the running list is empty and the
                // message explains why.
                var r = JObject.Parse(Ok(Open(env, out _), "tia_connect", new { }));
                Assert.Empty(r["running"]);
                Assert.StartsWith("No TIA Portal is running", (string)r["message"]);
            }
        }

        [Fact]
        public void OpenProject_InfoAndList_ShowWhatTheSampleHolds()
        {
            using (var env = new TestEnv())
            {
                // Expects two devices, four tags in the first tag table of the first PLC, and five
                // blocks in this order. Scale sits in the folder Utilities, and the instance DB
                // names Motor as its type.
                var tools = Open(env, out string project);
                var info = JObject.Parse(Ok(tools, "tia_project_info", new { }));
                Assert.Equal(project, (string)info["path"]);
                Assert.Equal(new[] { "PLC_1", "IO device_1" }, info["devices"].Select(d => (string)d["name"]));
                Assert.Equal(4, (int)info["plcs"][0]["tagTables"][0]["tags"]);

                var blocks = JObject.Parse(Ok(tools, "tia_list_blocks", new { plc = "PLC_1" }))["blocks"];
                Assert.Equal(new[] { "Main OB1 SCL", "Motor FB1 SCL", "Motor_DB InstanceDB1 DB", "Conveyor FC1 LAD", "Scale FC2 SCL" },
                    blocks.Select(b => b["name"] + " " + b["type"] + b["number"] + " " + b["language"]));
                Assert.Equal("Utilities", (string)blocks[4]["folder"]);
                Assert.Equal("Motor", (string)blocks[2]["instanceOf"]);
            }
        }

        [Fact]
        public void ExportBlock_GivesSclSourceOrSimaticMl()
        {
            using (var env = new TestEnv())
            {
                var tools = Open(env, out _);
                // An SCL block exports as source text and a LAD block as XML. The lookup
                // "conveyor" finds Conveyor, so block names are matched without regard to case.
                Assert.StartsWith("FUNCTION_BLOCK \"Motor\"\n", Ok(tools, "tia_export_block", new { block = "Motor" }));
                var fc = XDocument.Parse(Ok(tools, "tia_export_block", new { block = "conveyor" })).Root.Element("SW.Blocks.FC");
                Assert.Equal("Conveyor", (string)fc.Element("AttributeList").Element("Name"));
                Assert.Equal("LAD", (string)fc.Element("AttributeList").Element("ProgrammingLanguage"));
            }
        }

        [Fact]
        public void ImportSource_IsTrackedInAChangeSet_AndRollbackRestoresTheBlock()
        {
            using (var env = new TestEnv())
            {
                // Checks three things. The import returns per-object actions and a change set in
                // which Motor is changed and Limit is added. The set is the first one listed. Its
                // show text holds the diff of Motor's version line.
                var tools = Open(env, out _);
                string before = Ok(tools, "tia_export_block", new { block = "Motor" });
                var imported = JObject.Parse(Ok(tools, "tia_import_source", new { path = env.Write("Motor.scl", MotorV2) }));
                Assert.Equal(new[] { "created" }, imported["imported"].Where(o => (string)o["name"] == "Limit").Select(o => (string)o["action"]));
                var set = imported["changeSet"];
                Assert.Equal(new[] { "Motor changed", "Limit added" }, set["objects"].Select(o => o["name"] + " " + o["status"]));
                string id = (string)set["id"];

                Assert.Equal(id, (string)JObject.Parse(Ok(tools, "tia_changes", new { action = "list" }))["sets"][0]["id"]);
                string show = Ok(tools, "tia_changes", new { action = "show", id });
                Assert.Contains("-VERSION : 0.1\n+VERSION : 0.2\n", show);
                RollsBackMotorAndLimit(tools, id, before);
            }
        }

        /// <summary>Rolls the set back: Limit is deleted and Motor is as it was before.</summary>
        static void RollsBackMotorAndLimit(TiaTools tools, string id, string before)
        {
            // Expects Limit to be deleted before Motor is re-imported. The Motor export afterwards
            // must match the text taken before the import exactly.
            var rollback = JObject.Parse(Ok(tools, "tia_changes", new { action = "rollback", id }));
            Assert.True((bool)rollback["ok"]);
            Assert.Equal(new[] { "block Limit deleted", "block Motor re-imported" }, rollback["objects"].Select(o => o["object"] + " " + o["action"]));
            Assert.Equal(before, Ok(tools, "tia_export_block", new { block = "Motor" }));
            Assert.DoesNotContain("Limit", BlockNames(tools));
        }

        [Fact]
        public void Rollback_TakesAnObjectAsOne_WhetherItsPlcIsNamedOrLeftOut()
        {
            using (var env = new TestEnv())
            {
                // The second import, which names PLC_1 and sets version 0.3, returns the set the
                // first import opened. Motor with and without a PLC name counts as one object
                // there, so rolling back that one set restores Motor to its state before both
                // imports.
                var tools = Open(env, out _);
                string before = Ok(tools, "tia_export_block", new { block = "Motor" });
                Ok(tools, "tia_import_source", new { source = MotorV2 });
                string id = (string)JObject.Parse(Ok(tools, "tia_import_source", new { source = MotorV2.Replace("0.2", "0.3"), plc = "PLC_1" }))["changeSet"]["id"];
                RollsBackMotorAndLimit(tools, id, before);
            }
        }

        [Fact]
        public void Compile_ReportsUnbalancedKeywordsAndUnknownNames()
        {
            using (var env = new TestEnv())
            {
                // The sample compiles with state Success. The imported block has an IF without
                // END_IF and an undefined tag. The first message for the block is skipped, so only
                // the two detail lines are compared.
                var tools = Open(env, out _);
                Assert.Equal("Success", (string)JObject.Parse(Ok(tools, "tia_compile", new { }))["state"]);
                Ok(tools, "tia_import_source", new { source = "FUNCTION \"Broken\" : Void\nBEGIN\n\tIF \"Start\" THEN\n\t\t\"Nowhere\" := TRUE;\nEND_FUNCTION\n" });
                var r = JObject.Parse(Ok(tools, "tia_compile", new { block = "Broken" }));
                Assert.Equal("Error", (string)r["state"]);
                Assert.Equal(new[] { "line 3: IF is not closed (END_IF missing)", "line 4: \"Nowhere\" is not defined (no block, PLC data type, tag or constant of that name)" },
                    r["messages"].Where(m => (string)m["path"] == "Broken").Skip(1).Select(m => (string)m["text"]));
            }
        }

        [Fact]
        public void SaveProject_KeepsTheChange_ReopeningUnsavedDropsIt()
        {
            using (var env = new TestEnv())
            {
                // Reopening the project without saving drops the imported Limit. After a save,
                // reopening keeps both Limit and version 0.2.
                var tools = Open(env, out string project);
                Ok(tools, "tia_import_source", new { source = MotorV2 });
                Ok(tools, "tia_open_project", new { path = project });
                Assert.DoesNotContain("Limit", BlockNames(tools));
                Ok(tools, "tia_import_source", new { source = MotorV2 });
                Ok(tools, "tia_save_project", new { });
                Ok(tools, "tia_open_project", new { path = project });
                Assert.Contains("Limit", BlockNames(tools));
                Assert.Contains("VERSION : 0.2", Ok(tools, "tia_export_block", new { block = "Motor" }));
            }
        }

        [Fact]
        public void UnknownBlockOrMissingProjectFile_GiveTheToolsError()
        {
            using (var env = new TestEnv())
            {
                // The error texts are compared exactly: the block name and PLC for an unknown
                // block, and the full path for a missing project file.
                var tools = Open(env, out _);
                var o = Call(tools, "tia_export_block", new { block = "Nope" });
                Assert.True(o.IsError);
                Assert.Equal("Block 'Nope' not found in PLC_1.", o.Text);
                o = Call(tools, "tia_open_project", new { path = Path.Combine(env.Root, "none", "X.ap21") });
                Assert.True(o.IsError);
                Assert.Equal("Project file not found: " + Path.Combine(env.Root, "none", "X.ap21"), o.Text);
            }
        }

        [Fact]
        public void ChangesProtect_ArchivesTheProjectIntoTheSet()
        {
            using (var env = new TestEnv())
            {
                // Protect writes a zip of the project into a new change set, with the folder
                // layout kept. The set's changeset.json records the archive path and the status
                // closed.
                var tools = Open(env, out _);
                var r = JObject.Parse(Ok(tools, "tia_changes", new { action = "protect" }));
                string archive = (string)r["archive"];
                using (var zip = ZipFile.OpenRead(archive))
                    Assert.Contains("PLC_1/Program blocks/Utilities/Scale.scl", zip.Entries.Select(e => e.FullName.Replace('\\', '/')));
                var saved = JObject.Parse(File.ReadAllText(Path.Combine(env.DataDir, "changesets", (string)r["id"], "changeset.json")));
                Assert.Equal(archive, (string)saved["archive"]);
                Assert.Equal("closed", (string)saved["status"]);
            }
        }

        [Fact]
        public void ProjectFacts_ComeFromTheOpenProject()
        {
            using (var env = new TestEnv())
            {
                // Expects 1 PLC, 2 devices, 5 blocks, the single type MotorData, 4 tags and no
                // marker. A marker file written next to the project is read again on the next call
                // and returned as raw text.
                var tools = Open(env, out _);
                var f = tools.OpenProjectFacts();
                Assert.Equal(new object[] { 1, 2, 5, "MotorData", 4, null }, new object[] { f.Plcs, f.Devices, f.BlockNames.Count, f.TypeNames.Single(), f.Tags, f.MarkerText });
                env.Write("Sample/obnelio-demo.json", "{\"format\":\"obnelio-demo/1\"}");
                Assert.Equal("{\"format\":\"obnelio-demo/1\"}", tools.OpenProjectFacts().MarkerText);
            }
        }

        [Fact]
        public void ImportSource_WithoutAnOpenProject_IsNotTakenForACreation()
        {
            using (var env = new TestEnv())
            {
                Open(env, out _);
                var tools = new TiaTools();
                var o = Call(tools, "tia_import_source", new { source = MotorV2 });
                Assert.True(o.IsError);
                Assert.StartsWith("No project is open.", o.Text);
                // The set id is the word that follows "change set " in the error text.
                string id = o.Text.Split(new[] { "change set " }, StringSplitOptions.None)[1].Split(' ')[0];
                string show = Ok(tools, "tia_changes", new { action = "show", id });
                Assert.Contains("note: Could not snapshot block:Motor before call 1: No project is open.", show);
                Assert.DoesNotContain("== block", show);
            }
        }

        [Fact]
        public void Server_WithoutOpenness_AnswersStatusAndTheResolverMessage()
        {
            using (var env = new TestEnv())
            {
                // Starts the server with no Openness directory and sends two JSON-RPC tool calls
                // on stdin. Closing stdin ends the session, and the replies come back one per
                // line. Status succeeds, opening a project returns the resolver's message, and the
                // process exits with 0 within 30 s.
                var p = TestEnv.Server("", redirectInput: true);
                p.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"tia_status\",\"arguments\":{}}}");
                p.StandardInput.WriteLine("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"tia_open_project\",\"arguments\":{\"path\":\"x.ap21\"}}}");
                p.StandardInput.Close();
                var replies = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
                Assert.False((bool)replies[0]["result"]["isError"]);
                Assert.True((bool)replies[1]["result"]["isError"]);
                Assert.Equal("TIA Portal V21 Openness (PublicAPI) not found. Set TIA_PUBLICAPI_DIR.", (string)replies[1]["result"]["content"][0]["text"]);
            }
        }

        // ---- the rules rollback rests on, with a plain project access

        private sealed class FakeAccess : IProjectAccess
        {
            /// <summary>
            /// Keys have the form "category:name", for example "block:Main". Read reports a present
            /// key as a restorable FB with XML diff text, and a missing key as not existing.
            /// </summary>
            public readonly Dictionary<string, string> Store = new Dictionary<string, string>();
            public SnapshotState Read(SnapshotTarget t)
            {
                return Store.TryGetValue(t.Category + ":" + t.Name, out string v)
                    ? new SnapshotState { Exists = true, DiffText = v, DiffExt = ".xml", SubType = "FB", Restorable = true }
                    : new SnapshotState { Exists = false };
            }
            public void Remove(ChangeObject o) { Store.Remove(o.Category + ":" + o.Name); }
            /// <summary>
            /// Stores restoreXml when it is given, and the diff text otherwise.
            /// </summary>
            public void Restore(ChangeObject o, string restoreXml, string diffText) { Store[o.Category + ":" + o.Name] = restoreXml ?? diffText; }
        }

        /// <summary>
        /// Runs one tracked write call on Main in PLC_1. The state stored before Begin is the set's
        /// before snapshot, and newState is what the call leaves behind; PLC_1 also names the
        /// snapshot file PLC_1__Main.xml.
        /// </summary>
        private static CallTracking Move(ChangeSetManager csm, FakeAccess access, string newState)
        {
            var t = csm.Begin("s", "c", "stdio", "P.ap17", "tia_move_block", "write", new JObject { ["block"] = "Main", ["plc"] = "PLC_1" }, new AuditRecord());
            access.Store["block:Main"] = newState;
            csm.End(t, true, "done");
            return t;
        }

        [Fact]
        public void Rollback_RefusesLaterChangesWithoutForce_AndTamperedSnapshotsEvenWithForce()
        {
            using (var env = new TestEnv())
            {
                var access = new FakeAccess();
                access.Store["block:Main"] = "<Doc><Name>Main</Name><V>1</V></Doc>";
                var csm = new ChangeSetManager(Path.Combine(env.Root, "cs"), access);
                var t = Move(csm, access, "<Doc><Name>Main</Name><V>2</V></Doc>");
                access.Store["block:Main"] = "<Doc><Name>Main</Name><V>3</V></Doc>";

                var e = Assert.Throws<InvalidOperationException>(() => csm.Rollback(t.Set.Id, "p.AP17", false));
                Assert.StartsWith("Rollback of " + t.Set.Id + " refused - objects were changed after this change set", e.Message);
                File.AppendAllText(Path.Combine(t.Set.Dir, "before", "block", "PLC_1__Main.xml"), " ");
                e = Assert.Throws<InvalidOperationException>(() => csm.Rollback(t.Set.Id, "P.ap17", true));
                Assert.StartsWith("Rollback refused: snapshot files of " + t.Set.Id, e.Message);
            }
        }

        [Fact]
        public void Begin_JoinsTheOpenSet_UntilItIsIdle()
        {
            using (var env = new TestEnv())
            {
                var access = new FakeAccess();
                var clock = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
                // The lambda reads the local clock, so advancing that variable moves the manager's
                // time.
                var csm = new ChangeSetManager(Path.Combine(env.Root, "cs"), access, () => clock);
                var first = Move(csm, access, "<Doc><V>1</V></Doc>");
                var second = Move(csm, access, "<Doc><V>2</V></Doc>");
                Assert.Same(first.Set, second.Set);
                // The second call joins the first set as call number 2.
                Assert.Equal(2, second.Call.Index);
                // Sixteen minutes is past the 15-minute idle limit, so the next Begin opens a new
                // set and closes the first with the inactivity reason.
                clock = clock.AddMinutes(16);
                Assert.NotSame(first.Set, Move(csm, access, "<Doc><V>3</V></Doc>").Set);
                Assert.Equal("inactivity (15 min)", first.Set.CloseReason);
                // A read call gets no tracking, so Begin returns null.
                Assert.Null(csm.Begin("s", "c", "stdio", "P.ap17", "tia_list_blocks", "read", new JObject(), null));
            }
        }
    }
}
