using System.IO;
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
    }
}
