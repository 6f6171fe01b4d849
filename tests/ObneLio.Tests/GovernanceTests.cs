using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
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
    }
}
