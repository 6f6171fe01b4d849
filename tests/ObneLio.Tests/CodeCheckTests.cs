using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Licensing;
using Xunit;

namespace ObneLio.Tests
{
    public class CodeCheckTests
    {
        static readonly List<string> None = new List<string>();
        static readonly List<CcActive> Defaults = CodeCheckEngine.Resolve(null, None, None);

        static CcBlock Scl(string name, string kind, string source)
        {
            var b = new CcBlock { Name = name, Kind = kind, HasTitle = true, HasComment = true };
            SclAnalyzer.Analyze(source, b);
            return b;
        }

        static List<CcFinding> Check(CcProject p, CcBlock b, List<CcActive> active = null)
        {
            return CodeCheckEngine.Run(active ?? Defaults, p, new List<CcBlock> { b }).Findings;
        }

        static string Row(CcFinding f)
        {
            return f.Rule + "|" + f.Severity + "|" + f.Object + "|" + f.Network + "|" + f.Line + "|" + f.Member + "|" + f.Message;
        }

        static string Json(CcFinding f) { return JsonConvert.SerializeObject(f.ToJson()); }

        const string FcScale =
            "FUNCTION \"FC_Scale\" : Void\n" +
            "VAR_INPUT\n" +
            "  inVal : Int; // input value\n" +
            "  unused : Bool; // never read\n" +
            "END_VAR\n" +
            "VAR_TEMP\n" +
            "  tmp : Int;\n" +
            "  spare : Int;\n" +
            "END_VAR\n" +
            "BEGIN\n" +
            "  CASE #inVal OF\n" +
            "    1: #tmp := 7;\n" +
            "  END_CASE;\n" +
            "  \"Tag1\" := %M0.0;\n" +
            "END_FUNCTION";

        [Fact]
        public void SclBlock_ReportsCodeRulesInSeverityOrder()
        {
            var p = new CcProject();
            p.Tags["Tag1"] = "Default tag table";
            var f = Check(p, Scl("FC_Scale", "FC", FcScale));
            Assert.Equal(new[]
            {
                "code.absolute_address|Warning|FC_Scale||14||Absolute address %M0.0.",
                "code.global_access|Warning|FC_Scale||14||Global tag access \"Tag1\" inside FC.",
                "code.unused_local|Warning|FC_Scale||8|spare|Temp 'spare' is declared but not used in the code.",
                "code.unused_parameter|Warning|FC_Scale||4|unused|Input 'unused' is never used in the code.",
                "scl.case_without_else|Warning|FC_Scale||11||CASE without ELSE.",
                "code.magic_number|Info|FC_Scale||12||Magic number 7.",
            }, f.Select(Row));
            Assert.Equal("line 4, member unused", f[3].Location);
        }

        [Fact]
        public void SclBlock_ReportsNestingDepthAndGoto()
        {
            const string src =
                "FUNCTION_BLOCK \"FB_Deep\"\nVAR_INPUT\n x : Int; // x\nEND_VAR\nBEGIN\n" +
                "IF #x > 0 THEN\n IF #x > 1 THEN\n  IF #x > 1 THEN\n   IF #x > 1 THEN\n    IF #x > 1 THEN\n     #x := 0;\n" +
                "    END_IF;\n   END_IF;\n  END_IF;\n END_IF;\nEND_IF;\nGOTO lbl;\nEND_FUNCTION_BLOCK";
            var f = Check(new CcProject(), Scl("FB_Deep", "FB", src));
            Assert.Equal(new[]
            {
                "code.goto|Warning|FB_Deep||17||Jump/label used (GOTO lbl).",
                "scl.nesting_depth|Warning|FB_Deep||10||Nesting depth 5 (limit 4).",
            }, f.Select(Row));
            Assert.Equal("{\"rule\":\"code.goto\",\"severity\":\"warning\",\"object\":\"FB_Deep\",\"objectType\":\"FB\",\"folder\":null,"
                + "\"location\":\"line 17\",\"network\":null,\"line\":17,\"member\":null,\"message\":\"Jump/label used (GOTO lbl).\","
                + "\"suggestion\":\"Use structured control flow (IF/CASE/loops) instead of jumps.\"}", Json(f[0]));
        }

        [Fact]
        public void SimaticMlBlock_ReadsNetworksAndReportsFindings()
        {
            const string xml =
                "<Document><SW.Blocks.FC ID='0'><AttributeList><Interface><Sections xmlns='http://www.siemens.com/automation/Openness/SW/Interface/v5'>"
                + "<Section Name='Input'><Member Name='a' Datatype='Bool'/></Section></Sections></Interface></AttributeList>"
                + "<ObjectList><SW.Blocks.CompileUnit ID='1'><AttributeList><NetworkSource>"
                + "<FlgNet xmlns='http://www.siemens.com/automation/Openness/SW/NetworkSource/FlgNet/v4'><Parts>"
                + "<Access Scope='GlobalVariable' UId='21'><Symbol><Component Name='Motor'/><Component Name='Run'/></Symbol></Access>"
                + "<Access Scope='LiteralConstant' UId='22'><Constant><ConstantType>Int</ConstantType><ConstantValue>42</ConstantValue></Constant></Access>"
                + "<Part Name='JMP' UId='23'/></Parts></FlgNet></NetworkSource><ProgrammingLanguage>LAD</ProgrammingLanguage></AttributeList>"
                + "</SW.Blocks.CompileUnit></ObjectList></SW.Blocks.FC></Document>";
            var b = new CcBlock { Name = "FC_X", Kind = "FC", HasTitle = true, HasComment = true };
            XmlBlockAnalyzer.Analyze(XDocument.Parse(xml), b);
            Assert.Equal("LAD", Assert.Single(b.Networks).Language);
            Assert.False(b.Networks[0].HasTitle);
            Assert.Equal(3, b.CodeSize);
            Assert.False(b.IsScl);
            Assert.Equal(new[] { "Global Motor \"Motor\".Run 1", "Number 42 42 1", "Goto JMP JMP 1" },
                b.Refs.Select(r => r.Kind + " " + r.Name + " " + r.Text + " " + r.Network));

            var p = new CcProject();
            p.Tags["Motor"] = "T";
            Assert.Equal(new[]
            {
                "code.global_access|Warning|FC_X|1|||Global tag access \"Motor\".Run inside FC.",
                "code.goto|Warning|FC_X|1|||Jump/label used (JMP).",
                "code.unused_parameter|Warning|FC_X|||a|Input 'a' is never used in the code.",
                "code.magic_number|Info|FC_X|1|||Magic number 42.",
                "doc.member_comment|Info|FC_X|||a|Input 'a' has no comment.",
                "doc.network|Info|FC_X|1|||Network 1 has no title.",
            }, Check(p, b).Select(Row));
        }

        [Fact]
        public void Resolve_SelectsGroupsAndRejectsUnknownNames()
        {
            Assert.Equal(new[] { "naming.block", "naming.udt", "naming.tag", "naming.member", "naming.characters" },
                CodeCheckEngine.Resolve(null, new List<string> { "naming" }, None).Select(a => a.Rule.Id));
            Assert.StartsWith("No rule matches 'nosuch'.",
                Assert.Throws<ArgumentException>(() => CodeCheckEngine.Resolve(null, new List<string> { "nosuch" }, None)).Message);
            Assert.StartsWith("config: unknown rule 'code.gotoo'.",
                Assert.Throws<ArgumentException>(() => CodeCheckEngine.Resolve(JObject.Parse("{\"rules\":{\"code.gotoo\":{}}}"), None, None)).Message);
            Assert.Equal("config: rule code.goto has no parameter 'maxx'. Parameters: enabled, severity, exclude_objects",
                Assert.Throws<ArgumentException>(() => CodeCheckEngine.Resolve(JObject.Parse("{\"rules\":{\"code.goto\":{\"maxx\":1}}}"), None, None)).Message);
        }

        [Fact]
        public void Run_AppliesConfiguredSeverityAndExcludeObjects()
        {
            const string src = "FUNCTION \"FC_M\" : Void\nVAR_TEMP\n t : Int;\nEND_VAR\nBEGIN\n#t := 5;\nEND_FUNCTION";
            var p = new CcProject();
            p.Types.Add(new CcType { Name = "UDT_A", KnowHow = true });
            var severe = CodeCheckEngine.Resolve(JObject.Parse("{\"rules\":{\"code.magic_number\":{\"severity\":\"error\"}}}"), None, None);
            var f = Check(p, Scl("FC_M", "FC", src), severe);
            Assert.Equal(new[]
            {
                "code.magic_number|Error|FC_M||6||Magic number 5.",
                "block.know_how_protected|Info|UDT_A||||Know-how protected: not checked.",
            }, f.Select(Row));
            Assert.Equal("{\"rule\":\"block.know_how_protected\",\"severity\":\"info\",\"object\":\"UDT_A\",\"objectType\":\"UDT\",\"folder\":null,"
                + "\"location\":null,\"network\":null,\"line\":null,\"member\":null,\"message\":\"Know-how protected: not checked.\",\"suggestion\":null}", Json(f[1]));

            var excluded = CodeCheckEngine.Resolve(JObject.Parse("{\"rules\":{\"code.magic_number\":{\"exclude_objects\":\"^FC_M$\"}}}"),
                new List<string> { "code.magic_number" }, None);
            var run = CodeCheckEngine.Run(excluded, p, new List<CcBlock> { Scl("FC_M", "FC", src) });
            Assert.Empty(run.Findings);
            Assert.Equal(new[] { "Rule code.magic_number: 1 finding(s) suppressed by exclude_objects." }, run.Notes);
        }

        [Fact]
        public void SclBlock_QuotedMemberAfterDotIsNotAGlobal()
        {
            const string src = "FUNCTION_BLOCK \"FB_A\"\nVAR\n m : \"UDT_M\";\nEND_VAR\nBEGIN\n#m.\"Speed\" := 1;\n\"DB_X\".\"Speed\" := 0;\nEND_FUNCTION_BLOCK";
            var p = new CcProject();
            p.Tags["Speed"] = "Default tag table";
            var b = Scl("FB_A", "FB", src);
            Assert.Equal(new[] { "DB_X \"DB_X\".\"Speed\"" }, b.Refs.Where(r => r.Kind == CcRefKind.Global).Select(r => r.Name + " " + r.Text));
            Assert.DoesNotContain(Check(p, b), x => x.Rule == "code.global_access");
        }

        [Fact]
        public void CodeDuplicate_IsMarkedAsNeedingCode()
        {
            Assert.True(CcRules.All.Single(r => r.Id == "code.duplicate").NeedsCode);
        }

        static ToolOutcome Call(TiaTools tools, string tool, object args)
        {
            return tools.CallGoverned(tool, JObject.FromObject(args), new AuditRecord { Tool = tool, Client = "test", Transport = "stdio" });
        }

        static void Standard(TiaTools tools)
        {
            tools.LicenseAt = now => new LicenseState { Tier = LicenseTier.Standard, Source = "license",
                Modules = new HashSet<string>(LicenseTiers.TierModules[LicenseTier.Standard], StringComparer.OrdinalIgnoreCase) };
        }

        const string FbCheck =
            "FUNCTION_BLOCK \"FB_Check\"\nTITLE = Check sample\n{ S7_Optimized_Access := 'TRUE' }\nVERSION : 0.1\n//Jump, unused local, CASE without ELSE\n" +
            "   VAR_INPUT\n      mode : Int; // mode\n   END_VAR\n   VAR_OUTPUT\n      state : Int; // state\n   END_VAR\n" +
            "   VAR_TEMP\n      spare : Int;\n   END_VAR\nBEGIN\n" +
            "\tCASE #mode OF\n\t    1: #state := 1;\n\tEND_CASE;\n\tGOTO done;\n\tdone: ;\nEND_FUNCTION_BLOCK\n";

        [Fact]
        public void CodeCheck_OnFree_IsRefusedNamingModuleAnalysis()
        {
            using (new TestEnv())
            {
                var o = Call(new TiaTools(), "tia_code_check", new { });
                Assert.True(o.Refused && o.IsError);
                Assert.StartsWith("Refused by the licence: tool 'tia_code_check' needs the module 'analysis' (Standard licence).", o.Text);
            }
        }

        static string[] Rows(JObject r, string block = null)
        {
            return r["findings"].Where(f => block == null || (string)f["object"] == block)
                .Select(f => f["rule"] + "|" + f["object"] + "|" + f["line"] + "|" + f["member"] + "|" + f["message"]).ToArray();
        }

        [Fact]
        public void CodeCheck_OnTheSampleProject_ReportsTheImportedBlocksFindings()
        {
            using (var env = new TestEnv())
            {
                var tools = ProjectTests.Open(env, out _);
                ProjectTests.Ok(tools, "tia_import_source", new { source = FbCheck });
                Standard(tools);
                var r = JObject.Parse(ProjectTests.Ok(tools, "tia_code_check", new { }));
                Assert.Equal("PLC_1", (string)r["plc"]);
                Assert.True((bool)r["wholePlc"]);
                Assert.Equal(6, (int)r["blocks"]);
                Assert.Equal(new[]
                {
                    "block.inconsistent|FB_Check|||Block is inconsistent (not compiled).",
                    "code.goto|FB_Check|19||Jump/label used (GOTO done).",
                    "code.unused_local|FB_Check|13|spare|Temp 'spare' is declared but not used in the code.",
                    "scl.case_without_else|FB_Check|16||CASE without ELSE.",
                }, Rows(r, "FB_Check"));
                Assert.Equal("error", (string)r["findings"][0]["severity"]);
                Assert.Contains("doc.block_title|Scale|||Block has no title.", Rows(r));
                Assert.DoesNotContain("doc.block_title|Main|||Block has no title.", Rows(r));
            }
        }

        [Fact]
        public void CodeCheck_NamedBlocks_AreCheckedAloneAndUnknownOnesRefused()
        {
            using (var env = new TestEnv())
            {
                var tools = ProjectTests.Open(env, out _);
                Standard(tools);
                var r = JObject.Parse(ProjectTests.Ok(tools, "tia_code_check", new { blocks = new[] { "conveyor" } }));
                Assert.False((bool)r["wholePlc"]);
                Assert.Equal(new[]
                {
                    "code.global_access|Conveyor|||Global tag access \"Start\" inside FC.",
                    "code.global_access|Conveyor|||Global tag access \"ConveyorOn\" inside FC.",
                    "doc.block_title|Conveyor|||Block has no title.",
                    "naming.block|Conveyor|||FC name 'Conveyor' does not match ^FC_.",
                    "doc.block_comment|Conveyor|||Block has no comment.",
                    "doc.network|Conveyor|||Network 1 has no title.",
                }, Rows(r));
                Assert.Equal("Block 'Nope' not found in PLC_1.", Call(tools, "tia_code_check", new { blocks = new[] { "Nope" } }).Text);
            }
        }

        [Fact]
        public void CodeCheck_TitleLine_IsNotReadAsCode()
        {
            using (var env = new TestEnv())
            {
                var tools = ProjectTests.Open(env, out _);
                ProjectTests.Ok(tools, "tia_import_source", new { source = FbCheck.Replace("Check sample", "Operator's panel: Begin Var test") });
                Standard(tools);
                var r = JObject.Parse(ProjectTests.Ok(tools, "tia_code_check", new { blocks = new[] { "FB_Check" } }));
                Assert.Equal(new[]
                {
                    "block.inconsistent|FB_Check|||Block is inconsistent (not compiled).",
                    "code.goto|FB_Check|19||Jump/label used (GOTO done).",
                    "code.unused_local|FB_Check|13|spare|Temp 'spare' is declared but not used in the code.",
                    "scl.case_without_else|FB_Check|16||CASE without ELSE.",
                }, Rows(r));
            }
        }

        [Fact]
        public void CodeCheck_UnusedObject_ReportsWhatNothingUses()
        {
            using (var env = new TestEnv())
            {
                env.Write("Sample/PLC_1/PLC tags/Extra.xml", "<Document><SW.Tags.PlcTagTable ID='0'><AttributeList><Name>Extra</Name></AttributeList><ObjectList>"
                    + "<SW.Tags.PlcTag ID='1'><AttributeList><Name>Used_Tag</Name></AttributeList></SW.Tags.PlcTag>"
                    + "<SW.Tags.PlcTag ID='2'><AttributeList><Name>Unused_Tag</Name></AttributeList></SW.Tags.PlcTag></ObjectList></SW.Tags.PlcTagTable></Document>");
                var tools = ProjectTests.Open(env, out _);
                ProjectTests.Ok(tools, "tia_import_source", new { source =
                    "TYPE \"UDT_Used\"\nSTRUCT\n x : Bool;\nEND_STRUCT;\nEND_TYPE\nTYPE \"UDT_Unused\"\nSTRUCT\n x : Bool;\nEND_STRUCT;\nEND_TYPE\n"
                    + "FUNCTION \"FC_Called\" : Void\nBEGIN\nEND_FUNCTION\nFUNCTION \"FC_Unused\" : Void\nBEGIN\nEND_FUNCTION\n"
                    + "ORGANIZATION_BLOCK \"Cycle\"\nVAR_TEMP\n u : \"UDT_Used\";\nEND_VAR\nBEGIN\n#u.x := \"Used_Tag\";\n\"FC_Called\"();\nEND_ORGANIZATION_BLOCK\n" });
                Standard(tools);
                var r = JObject.Parse(ProjectTests.Ok(tools, "tia_code_check", new { include = new[] { "project.unused_object" } }));
                Assert.Equal(new[]
                {
                    "project.unused_object|FC_Unused|||Block is not used (no call / instance / access).",
                    "project.unused_object|UDT_Unused|||PLC data type is not used.",
                    "project.unused_object|Unused_Tag|||Tag is not used.",
                }, Rows(r));
                Assert.Empty(r["notes"]);
            }
        }

        [Fact]
        public void CodeCheck_UnknownRuleInConfig_ReturnsTheEnginesError()
        {
            using (new TestEnv())
            {
                var tools = new TiaTools();
                Standard(tools);
                var o = Call(tools, "tia_code_check", new { config = new { rules = new { code_goto = new { } } } });
                Assert.True(o.IsError);
                Assert.StartsWith("config: unknown rule 'code_goto'. Rules: naming.block, naming.udt,", o.Text);
            }
        }

        [Fact]
        public void CodeCheckRules_ListsTheCatalogue()
        {
            using (new TestEnv())
            {
                var tools = new TiaTools();
                Standard(tools);
                var r = JObject.Parse(ProjectTests.Ok(tools, "tia_code_check_rules", new { }));
                Assert.Equal(26, r["rules"].Count());
                var unused = r["rules"].Single(x => (string)x["id"] == "project.unused_object");
                Assert.Equal("{\"id\":\"project.unused_object\",\"group\":\"project\",\"description\":\"" + CcRules.All[25].Description + "\",\"severity\":\"warning\","
                    + "\"enabledByDefault\":false,\"parameters\":{\"objects\":[\"blocks\",\"types\",\"tags\"]},\"perBlock\":false,\"wholePlc\":true,"
                    + "\"projectAlways\":false,\"needsCode\":false,\"needsXref\":true}", unused.ToString(Formatting.None));
            }
        }
    }
}
