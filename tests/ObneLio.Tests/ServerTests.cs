/*
 * Exercises the server as a child process started through TestEnv.Server. One test drives the
 * stdio JSON-RPC loop line by line. Another checks the version output. Another starts the HTTP
 * listener and probes it with Bearer keys through the Post and WaitFor helpers. The last two check
 * migration of a legacy data folder and inspect a support bundle zip. The tests that open a
 * TestEnv read back its DataDir and Root after the process has exited.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Legacy;
using Xunit;

namespace ObneLio.Tests
{
    public class ServerTests
    {
        [Fact]
        public void Stdio_AnswersProtocolAndToolCalls_AndAuditsEachCall()
        {
            using (var env = new TestEnv())
            {
                // The empty argument string selects stdio mode, and input is redirected so the
                // request lines below can be fed in one per line.
                var p = TestEnv.Server("", redirectInput: true);
                foreach (string line in new[]
                {
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"1999-01-01\",\"clientInfo\":{\"name\":\"t\",\"version\":\"1\"}}}",
                    "not json",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"tia_status\",\"arguments\":{}}}",
                    "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"tia_profile\",\"arguments\":{\"action\":\"set\",\"profile\":\"review\"}}}",
                    "{\"jsonrpc\":\"2.0\",\"id\":5,\"method\":\"tools/call\",\"params\":{\"name\":\"tia_nope\",\"arguments\":{}}}",
                })
                    p.StandardInput.WriteLine(line);
                // Closing stdin ends the input stream, which lets the server finish and lets
                // ReadToEnd below return instead of blocking.
                p.StandardInput.Close();
                // Each output line holds one reply. The "not json" line and the profile change
                // each add an extra reply, so seven replies come back for six inputs and the
                // indexes below do not follow the request ids.
                var replies = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
                Assert.True(p.WaitForExit(30000));
                // The server's captured stderr is passed as the failure message, so a nonzero exit
                // shows what went wrong.
                Assert.True(p.ExitCode == 0, TestEnv.ErrorLog.ToString());

                // The server answers with its own protocol version rather than echoing the older
                // one the client asked for.
                Assert.Equal("2025-06-18", (string)replies[0]["result"]["protocolVersion"]);
                // -32700 is the JSON-RPC parse error code, returned for the "not json" line.
                Assert.Equal(-32700, (int)replies[1]["error"]["code"]);
                Assert.Contains("tia_status", replies[2]["result"]["tools"].Select(t => (string)t["name"]));
                Assert.Contains("Free (no license file)", (string)replies[3]["result"]["content"][0]["text"]);
                // Setting a profile emits a tools/list_changed notification at index 4, ahead of
                // the call's result at index 5.
                Assert.Equal("notifications/tools/list_changed", (string)replies[4]["method"]);
                Assert.Contains("\"security\"", (string)replies[5]["result"]["content"][0]["text"]);
                // An unknown tool comes back as a normal result flagged isError, not as a JSON-RPC
                // error object.
                Assert.Equal("Unknown tool: tia_nope", (string)replies[6]["result"]["content"][0]["text"]);
                Assert.True((bool)replies[6]["result"]["isError"]);

                var audit = new AuditLog(Path.Combine(env.DataDir, "audit"));
                // Only tool calls are audited, not initialize or tools/list. Query returns them
                // newest first, so the order is the reverse of the calls.
                Assert.Equal(new[] { "tia_nope", "tia_profile", "tia_status" }, audit.Query().Select(r => r.Tool));
                Assert.True(audit.Verify().Ok);
                // The server creates the policy file in the data directory during the run.
                Assert.True(File.Exists(Path.Combine(env.DataDir, "obnelio-policy.json")));
            }
        }

        [Fact]
        public void Version_PrintsOnlyTheVersion()
        {
            // No TestEnv is needed here because only stdout is checked.
            var p = TestEnv.Server("--version");
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // The output must be exactly one line ending in "\n", with nothing else printed.
            Assert.Equal("ObneLio " + AppInfo.Version + "\n", output);
            Assert.Matches(@"^\d+\.\d+\.\d+$", AppInfo.ShortVersion);
        }

        [Fact]
        public void Http_NeedsAnActiveKey()
        {
            using (var env = new TestEnv())
            {
                // Create returns the plaintext key and outputs its stored entry. The key file must
                // never contain the plaintext.
                string key = ApiKeyStore.Create("ci", out ApiKeyEntry entry);
                Assert.StartsWith("tmcp_", key);
                Assert.DoesNotContain(key, File.ReadAllText(ApiKeyStore.DefaultFilePath));
                // A random port in 18000–18999 lowers the chance of colliding with another
                // listener.
                int port = 18000 + new Random().Next(1000);
                var p = TestEnv.Server("--http --port " + port);
                try
                {
                    string url = "http://127.0.0.1:" + port + "/mcp";
                    string init = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}";
                    // This request is retried until the listener is up. Once it is, an initialize
                    // without a key is refused with 401.
                    Assert.True(WaitFor(() => Post(url, init, null, out _) == 401));
                    Assert.Equal(200, Post(url, init, key, out var headers));
                    // A successful initialize assigns a session id in the response headers.
                    Assert.False(string.IsNullOrEmpty(headers["Mcp-Session-Id"]));
                    Assert.Equal(401, Post(url, init, "tmcp_wrongwrongwrong", out _));
                    // The running server publishes its URL in a per-port state record.
                    Assert.Equal(url, HttpServerState.Read(port).Url);
                    // A second server on the same port cannot bind, so it exits with code 2 and
                    // names both addresses it tried.
                    var second = TestEnv.Server("--http --port " + port);
                    Assert.True(second.WaitForExit(30000));
                    second.WaitForExit();
                    Assert.Equal(2, second.ExitCode);
                    Assert.Contains("cannot listen on 127.0.0.1, localhost:" + port, TestEnv.ErrorLog.ToString());

                    // The running server picks up the revocation without a restart, and WaitFor
                    // polls until the key is refused.
                    ApiKeyStore.Revoke(entry.Id);
                    Assert.True(WaitFor(() => Post(url, init, key, out _) == 401));
                    // The only key was revoked, so purging revoked entries leaves the store empty.
                    ApiKeyStore.PurgeRevoked();
                    Assert.Empty(ApiKeyStore.Load());
                }
                finally { p.Kill(); p.WaitForExit(); }
            }
        }

        /// <summary>
        /// Polls the condition up to 100 times at 200 ms intervals, about 20 seconds in all. A
        /// WebException, such as a refused connection while the server starts, counts as not yet;
        /// other exceptions propagate.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100; i++)
            {
                try { if (condition()) return true; } catch (WebException) { }
                System.Threading.Thread.Sleep(200);
            }
            return false;
        }

        /// <summary>
        /// Sends a JSON POST and returns the HTTP status. HttpWebRequest throws WebException for
        /// non-success statuses, so the filter recovers the status and headers from the attached
        /// response. Failures with no response propagate to the caller.
        /// </summary>
        private static int Post(string url, string body, string key, out WebHeaderCollection headers)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/json";
            // A null key sends no Authorization header at all.
            if (key != null) req.Headers["Authorization"] = "Bearer " + key;
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse()) { headers = res.Headers; return (int)res.StatusCode; }
            }
            catch (WebException e) when (e.Response is HttpWebResponse r)
            {
                headers = r.Headers;
                return (int)r.StatusCode;
            }
        }

        [Fact]
        public void LegacyDataFolder_AFailedMigrationIsRetriedOnTheNextStart_AndLogsMayDiffer()
        {
            using (var env = new TestEnv())
            {
                // Each start runs the stdio server with empty input, so it starts up, attempts
                // migration and exits.
                void Start() { var p = TestEnv.Server("", redirectInput: true); p.StandardInput.Close(); Assert.True(p.WaitForExit(30000)); }
                // Write returns the file's path, and its directory is the legacy data folder.
                string old = Path.GetDirectoryName(env.Write(".local/share/TiaMcp/keep.txt", "old data"));
                // A dangling symlink inside the legacy folder makes the first migration fail.
                System.Diagnostics.Process.Start("ln", "-s nowhere \"" + Path.Combine(old, "broken") + "\"").WaitForExit();
                Start();
                // The server still starts after the failed migration and creates its policy file
                // in the new data directory.
                Assert.True(File.Exists(Path.Combine(env.DataDir, "obnelio-policy.json")));
                // Removing the broken link lets the second start retry the migration and carry
                // keep.txt over.
                File.Delete(Path.Combine(old, "broken"));
                Start();
                Assert.Equal("old data", File.ReadAllText(Path.Combine(env.DataDir, "keep.txt")));

                // These two trees differ only in a log file's content.
                env.Write("a/logs/obnelio.log", "1");
                env.Write("b/logs/obnelio.log", "12");
                // VerifyTree returns null when it finds no mismatch, so differing log files are
                // accepted.
                Assert.Null(LegacyNames.VerifyTree(Path.Combine(env.Root, "a"), Path.Combine(env.Root, "b")));
            }
        }

        [Fact]
        public void SupportBundle_CollectsSettingsAuditAndLogs_WithSecretsRedacted()
        {
            using (var env = new TestEnv())
            {
                // Environment values appear in info.json, and the API key variable must come out
                // masked as "***".
                env.Set("OBNELIO_CALL_TIMEOUT_S", "42");
                env.Set("OBNELIO_API_KEY", "tmcp_abcdefghijklmnop");
                // Points the resolver at the test project's stub bin folder so the openness
                // description is filled in.
                env.Set("TIA_PUBLICAPI_DIR", Path.Combine(ProjectTests.Stub, "bin"));
                // Install runs only if no earlier step in this process has already resolved the
                // API directory.
                if (OpennessResolver.ApiDir == null) OpennessResolver.Install();
                // The record carries a project path, an args object and an email address, all of
                // which the bundle must strip or mask.
                new AuditLog(Path.Combine(env.DataDir, "audit")).Append(new AuditRecord { Tool = "tia_status", Kind = "read",
                    Project = "/home/anna/Plant.ap21", Args = new JObject { ["path"] = "/x" }, Message = "mail ops@example.com" });
                Log.Init(Path.Combine(env.DataDir, "logs"));
                // The log line contains a full path under Root, which the bundle must replace with
                // <path>.
                Log.Write("opened " + Path.Combine(env.Root, "Plant.ap21"));

                // Create writes a zip under the data directory's support folder and reports its
                // path and the number of redactions.
                var r = SupportBundle.Default().Create();

                Assert.StartsWith(Path.Combine(env.DataDir, "support", "obnelio-support-"), r.Path);
                using (var zip = ZipFile.OpenRead(r.Path))
                {
                    string Text(string name) => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                    var info = JObject.Parse(Text("info.json"));
                    Assert.Equal("42", (string)info["environment"]["OBNELIO_CALL_TIMEOUT_S"]);
                    Assert.Equal("***", (string)info["environment"]["OBNELIO_API_KEY"]);
                    Assert.Equal("Free", (string)info["license"]["tier"]);
                    Assert.Equal("TIA Portal V21, Siemens.Engineering 21.0.0.0", (string)info["openness"]);
                    string audit = Text("audit-last-200.jsonl");
                    Assert.Contains("\"tool\":\"tia_status\"", audit);
                    // The project path is removed from audit entries, and the args object is
                    // dropped entirely.
                    Assert.DoesNotContain("Plant", audit);
                    Assert.DoesNotContain("\"args\"", audit);
                    Assert.Contains("<email>", audit);
                    // Single requires exactly one entry under logs/.
                    string log = Text(zip.Entries.Single(e => e.FullName.StartsWith("logs/")).FullName);
                    Assert.Contains("opened <path>", log);
                    Assert.DoesNotContain(env.Root, log);
                }
                // The test expects at least three redactions, matching the key, the email and the
                // log path checked above.
                Assert.True(r.Redactions >= 3);
            }
        }
    }
}
