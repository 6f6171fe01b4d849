using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ObneLio.Control;
using Xunit;

namespace ObneLio.Tests
{
    public class ControlTests
    {
        [Fact]
        public void ServerControl_StartsWatchesAndKillsTheHttpServer()
        {
            using (var env = new TestEnv())
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                int port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                string exe = new Uri(typeof(TiaTools).Assembly.CodeBase).LocalPath;
                Assert.Equal("Stopped", ServerControl.GetStatus(port).Text);
                using (ServerControl.Start(exe, port, "review")) { }
                try
                {
                    for (int i = 0; i < 100 && !ServerControl.GetStatus(port).Text.Contains(", listening on "); i++) Thread.Sleep(200);
                    var status = ServerControl.GetStatus(port);
                    Assert.True(status.Running && status.Listening, status.Text);
                    Assert.EndsWith("listening on http://127.0.0.1:" + port + "/mcp", status.Text);
                    Assert.Equal("review", HttpServerState.Read(port).Profile);
                    Assert.Contains("MCP server listening on http://127.0.0.1:" + port + "/mcp", ServerControl.TailLog(200));

                    // Mono keeps named events inside the process: the stop request cannot reach the server.
                    Assert.False(ServerControl.RequestStop(port, TimeSpan.FromSeconds(5)));
                }
                finally { ServerControl.Kill(port); }
                Assert.False(ServerControl.GetStatus(port).Running);
                Assert.Null(HttpServerState.Read(port));
            }
        }

        [Fact]
        public void ClaudeConfigs_WriteProfile_SetsEveryTiaEntryAndKeepsABackup()
        {
            using (var env = new TestEnv())
            {
                string original = "{numStartups:3, mcpServers:{'tia-v21':{command:'x',env:{TIAMCP_PROFILE:'hw'}}, other:{command:'y'}}," +
                                  " projects:{'/p1':{mcpServers:{'tia-v21':{command:'x'}}}, '/p2':{mcpServers:{}}}}";
                string path = env.Write(".claude.json", original);

                string backup = ClaudeConfigs.WriteProfile(path, "plc");

                Assert.Equal(original, File.ReadAllText(backup));
                var root = JObject.Parse(File.ReadAllText(path));
                Assert.Equal(new JObject { ["OBNELIO_PROFILE"] = "plc" }, root["mcpServers"]["tia-v21"]["env"]);
                Assert.Equal("plc", (string)root["projects"]["/p1"]["mcpServers"]["tia-v21"]["env"]["OBNELIO_PROFILE"]);
                Assert.Null(root["mcpServers"]["other"]["env"]);
                Assert.Equal(3, (int)root["numStartups"]);

                ClaudeConfigs.WriteProfile(path, "");
                Assert.Null(JObject.Parse(File.ReadAllText(path))["mcpServers"]["tia-v21"]["env"]["OBNELIO_PROFILE"]);
            }
        }

        [Fact]
        public void ControlSettings_PortBelowTheFormsRange_ResetsToDefault()
        {
            using (var env = new TestEnv())
            {
                env.Write(".config/ObneLio/control.json", "{port:80}");
                Assert.Equal(8765, ControlSettings.Load().Port);
                env.Write(".config/ObneLio/control.json", "{port:28765}");
                Assert.Equal(28765, ControlSettings.Load().Port);
            }
        }

        [Fact]
        public void MainForm_PoliciesTab_DefaultSavedUnchangedReloadsAsDefault()
        {
            using (var env = new TestEnv())
            {
                ObneLio.Governance.PolicyStore.SaveWithBackup(ObneLio.Governance.PolicyStore.DefaultMachinePath, ObneLio.Governance.PolicyDoc.Default());
                using (var form = new MainForm())
                {
                    form.Show();
                    Application.DoEvents();
                    var controls = All(form).ToList();
                    var tabs = controls.OfType<TabControl>().Single();
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Политики");
                    Application.DoEvents();
                    controls.OfType<Button>().Single(b => b.Text == "Save (with backup)").PerformClick();
                    controls.OfType<Button>().Single(b => b.Text == "Reload").PerformClick();
                    Assert.Single(controls.OfType<Label>(), l => l.Text.EndsWith(" - default policy"));
                    form.Close();
                }
            }
        }

        static System.Collections.Generic.IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) =>
            c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => new[] { x }.Concat(All(x)));

        [Fact]
        public void MainForm_OpensWithEightTabs()
        {
            using (var env = new TestEnv())
            using (var form = new MainForm())
            {
                form.Show();
                Application.DoEvents();
                var tabs = form.Controls.OfType<TabControl>().Single().TabPages.Cast<TabPage>().Select(p => p.Text);
                Assert.Equal(new[] { "Claude profile", "HTTP server", "API keys", "License", "Аудит", "Политики", "Изменения", "Updates" }, tabs);
                form.Close();
            }
        }
    }
}
