/*
 * Tests licence handling from start to finish. A freshly generated P-256 key signs licence,
 * demo-marker and update-manifest envelopes, and its public-key blob is passed to
 * LicenseManager.Evaluate, DemoGate.Evaluate and UpdateChecker instead of the built-in keys, so
 * each signature check can be made to pass and to fail. The tool-level tests call
 * TiaTools.CallGoverned inside a TestEnv, which supplies the files and environment variables. A
 * loopback RefusingServer answers every POST with 403 and records its path, so online actions can
 * be checked for their exact error text and for leaving no licence or activation file behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Licensing;
using ObneLio.Updates;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace ObneLio.Tests
{
    public class LicensingTests
    {
        /// <summary>
        /// A fixed UTC instant passed to Evaluate, so expiry decisions do not follow the wall
        /// clock. The licence payloads below are issued before it, and the refresh test's licence
        /// expires after it.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2025, 1, 10, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>A P-256 key pair made for the test: Blob is its public key in the form the licence code reads.</summary>
        private sealed class TestKey
        {
            /// <summary>
            /// The private key is used only by Sign. Only Blob leaves the instance.
            /// </summary>
            private readonly ECPrivateKeyParameters _private;
            /// <summary>
            /// The blob is 72 bytes: two 4-byte header fields in BitConverter byte order, then the
            /// 32-byte X coordinate and the 32-byte Y coordinate (4 + 4 + 32 + 32).
            /// </summary>
            public readonly byte[] Blob = new byte[72];

            public TestKey()
            {
                var g = new ECKeyPairGenerator();
                // Uses the named curve secp256r1 with a fresh random source, so every TestKey is a
                // new key, and a signature it makes verifies only where its Blob is supplied.
                g.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
                var pair = g.GenerateKeyPair();
                _private = (ECPrivateKeyParameters)pair.Private;
                // AffineXCoord and AffineYCoord need a normalized point, so the point is converted
                // to affine form before the coordinates are read.
                var q = ((ECPublicKeyParameters)pair.Public).Q.Normalize();
                BitConverter.GetBytes(0x31534345u).CopyTo(Blob, 0);
                // The second header field holds 32, the byte length of each coordinate copied
                // below at offsets 8 and 40.
                BitConverter.GetBytes(32).CopyTo(Blob, 4);
                // A P-256 field element encodes to a fixed 32 big-endian bytes, keeping any
                // leading zero, so Y always starts at offset 40 and the blob is filled exactly.
                q.AffineXCoord.GetEncoded().CopyTo(Blob, 8);
                q.AffineYCoord.GetEncoded().CopyTo(Blob, 40);
            }

            /// <summary>
            /// Signs the SHA-256 hash of data, because ECDsaSigner signs a given digest and does
            /// not hash for itself. Returns r followed by s, each left-padded to 32 bytes, for 64
            /// bytes in all. An r with only 31 significant bytes still takes a full half, with a
            /// zero in front, so the verifier can split the array at byte 32.
            /// </summary>
            public byte[] Sign(byte[] data)
            {
                var signer = new ECDsaSigner();
                signer.Init(true, _private);
                var rs = signer.GenerateSignature(System.Security.Cryptography.SHA256.Create().ComputeHash(data));
                return rs.SelectMany(n => Org.BouncyCastle.Utilities.BigIntegers.AsUnsignedByteArray(32, n)).ToArray();
            }

            /// <summary>A signed envelope {format, payload, signature}; tamper changes one payload byte after signing.</summary>
            public string Envelope(string format, string payloadJson, bool tamper = false)
            {
                byte[] payload = Encoding.UTF8.GetBytes(payloadJson);
                // The signature covers the untouched bytes, so the later bit flip is what makes
                // verification fail.
                byte[] sig = Sign(payload);
                // Flips the lowest bit of the second-to-last byte. In this file's payloads that
                // byte is a closing quote or bracket, so the text no longer parses as JSON. The
                // tests still expect the signature message as the reason.
                if (tamper) payload[payload.Length - 2] ^= 1;
                // Payload and signature travel as base64, so the signed bytes come back byte for
                // byte after the JSON round trip.
                return new JObject { ["format"] = format, ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(sig) }.ToString();
            }
        }

        /// <summary>
        /// Sends tia_license through the governed path with an empty audit record. The reply is
        /// parsed only when it starts like a JSON object. Refusals and error replies are plain
        /// text, so the caller gets null and reads o.Text instead.
        /// </summary>
        private static JObject Call(TiaTools tools, JObject args, out ToolOutcome o)
        {
            o = tools.CallGoverned("tia_license", args, new AuditRecord());
            return o.Text.StartsWith("{") ? JObject.Parse(o.Text) : null;
        }

        /// <summary>
        /// Evaluates one file three times. A good envelope under the test key gives Pro. The same
        /// envelope with one flipped payload bit drops to Free with exactly one message. The good
        /// envelope checked without the key argument also fails, because only the test key signed
        /// it.
        /// </summary>
        [Fact]
        public void Signature_VerifiesUnderMono_AndATamperedLicenceIsFree()
        {
            var key = new TestKey();
            string payload = "{\"licenseId\":\"L1\",\"customer\":\"c\",\"machineId\":\"m\",\"tier\":\"Pro\",\"issued\":\"2025-01-01\"}";
            // A unique temporary folder for each run, removed recursively in the finally block
            // even when an assertion fails.
            string dir = Path.Combine(Path.GetTempPath(), "obnelio-lic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "license.lic");
                File.WriteAllText(file, key.Envelope("obnelio-license/1", payload));
                // The machine id argument equals the payload's machineId, so the tier depends on
                // the signature alone.
                Assert.Equal(LicenseTier.Pro, LicenseManager.Evaluate(Now, false, null, "m", file, key.Blob).Tier);

                File.WriteAllText(file, key.Envelope("obnelio-license/1", payload, tamper: true));
                LicenseState s = LicenseManager.Evaluate(Now, false, null, "m", file, key.Blob);
                Assert.Equal(LicenseTier.Free, s.Tier);
                Assert.Contains("invalid signature", s.Messages.Single());
                // the vendor keys do not take the test key's signature
                File.WriteAllText(file, key.Envelope("obnelio-license/1", payload));
                Assert.Contains("invalid signature", LicenseManager.Evaluate(Now, false, null, "m", file).Messages.Single());
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// With no licence file present, status reports Free, the machine id and only the core
        /// module. A file whose format is an object rather than a string is then explained inside
        /// the licence text, while the call itself still succeeds.
        /// </summary>
        [Fact]
        public void Status_OnFree_ShowsTheMachineId_AndWhyALicenceFileIsNotTaken()
        {
            using (new TestEnv())
            {
                JObject s = Call(new TiaTools(), new JObject { ["action"] = "status" }, out var o);
                Assert.False(o.IsError);
                Assert.Equal("Free (no license file)", (string)s["license"]);
                Assert.Equal(MachineId.Get(), (string)s["machineId"]);
                Assert.Equal(new[] { "core" }, s["modules"].Select(m => (string)m));

                Directory.CreateDirectory(LicensePaths.LicenseDir);
                // The format field is an empty JSON object, which the expected text below prints
                // back as '{}'.
                File.WriteAllText(LicensePaths.LicenseFilePath, "{\"format\":{},\"payload\":\"e30=\",\"signature\":\"\"}");
                s = Call(new TiaTools(), new JObject { ["action"] = "status" }, out o);
                Assert.False(o.IsError, o.Text);
                Assert.EndsWith(": unknown license format '{}')", (string)s["license"]);
            }
        }

        /// <summary>
        /// With the default policy in place, import is refused before it runs, and the reason names
        /// require_approval. With an empty policy, the call runs, the signature does not verify,
        /// the exact message is returned, and no licence file is installed.
        /// </summary>
        [Fact]
        public void Import_OfABadFile_IsRefusedWithItsReason_AndNeedsApprovalByDefault()
        {
            using (var env = new TestEnv())
            {
                string bad = env.Write("bad.lic", "{\"format\":\"obnelio-license/1\",\"payload\":\"e30=\",\"signature\":\"" + Convert.ToBase64String(new byte[64]) + "\"}");
                var args = new JObject { ["action"] = "import", ["path"] = bad };
                // Sets up the default policy for this test home; the first refusal depends on it.
                // The callback discards whatever it is given.
                PolicyStore.EnsureDefaultAtStartup(_ => { });
                Call(new TiaTools(), args, out var o);
                Assert.True(o.Refused && o.IsError);
                Assert.Contains("require_approval", o.Text);

                // Overwriting the policy under the test home with an empty object removes the
                // approval step, so the second call reaches the signature check.
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{}");
                Call(new TiaTools(), args, out o);
                Assert.True(o.IsError);
                Assert.Equal("License not imported: invalid signature (the license file was modified or was not issued by the vendor)", o.Text);
                Assert.False(File.Exists(LicensePaths.LicenseFilePath));
            }
        }

        /// <summary>
        /// Sends every online action to a server that refuses with 403. Each action must report the
        /// same one-line error and leave the activation record and licence file as they were.
        /// </summary>
        [Fact]
        public void OnlineActions_ReachTheServer_AndReportItsRefusal_InstallingNothing()
        {
            using (var env = new TestEnv())
            using (var server = new RefusingServer())
            {
                env.Write(".local/share/ObneLio/obnelio-policy.json", "{}");
                // Points the licence client at the loopback server for this test only.
                env.Set("OBNELIO_LICENSE_SERVER", server.Url);
                var tools = new TiaTools();
                const string refusal = "activation server: unknown key (HTTP 403)";
                // Activate, trial request (email only) and trial start (email plus code) are three
                // separate POSTs; they become the first three recorded paths below.
                foreach (var args in new[] {
                    new JObject { ["action"] = "activate", ["key"] = "tmcp-abcd-efgh-ijkl-mnop" },
                    new JObject { ["action"] = "trial", ["email"] = "a@b.example" },
                    new JObject { ["action"] = "trial", ["email"] = "a@b.example", ["code"] = "123456" } })
                {
                    Call(tools, args, out var o);
                    Assert.True(o.IsError);
                    Assert.Equal(refusal, o.Text);
                }
                // A refused activation writes no activation record, so the following refresh has
                // nothing to send and stays offline.
                Assert.False(File.Exists(ActivationInfo.FilePath));
                Call(tools, new JObject { ["action"] = "refresh" }, out var r);
                Assert.StartsWith("This machine was not activated online", r.Text);

                // A saved record makes refresh and deactivate go online. Its key is stored in
                // upper case.
                new ActivationInfo { Key = "TMCP-ABCD-EFGH-IJKL-MNOP", Server = server.Url, LicenseId = "L1" }.Save();
                Call(tools, new JObject { ["action"] = "refresh" }, out r);
                Assert.Equal(refusal, r.Text);
                // A status call with no action shows the last online error under
                // activation.lastError, so the refusal is still visible after the failing call.
                Assert.Equal(refusal, (string)Call(tools, new JObject(), out _)["activation"]["lastError"]);
                Call(tools, new JObject { ["action"] = "deactivate" }, out r);
                Assert.Equal(refusal, r.Text);
                // A refused deactivate keeps the activation record.
                Assert.True(File.Exists(ActivationInfo.FilePath));
                Assert.False(File.Exists(LicensePaths.LicenseFilePath));
                // The server saw exactly these POSTs, in this order. The refresh made before
                // activation never reached it.
                Assert.Equal(new[] { "/activate", "/trial/request", "/trial/start", "/refresh", "/deactivate" }, server.Paths);
            }
        }

        /// <summary>
        /// A lower-case tier "pro" still evaluates to Pro. NoNewer compares the state with its own
        /// licence data, whose tier text stays lower case, and must find nothing newer.
        /// </summary>
        [Fact]
        public void Refresh_TakesATierOfOtherCaseAsTheSameLicence()
        {
            var key = new TestKey();
            string payload = "{\"licenseId\":\"L1\",\"machineId\":\"m\",\"tier\":\"pro\",\"issued\":\"2025-01-01\",\"expires\":\"2025-06-01\"}";
            // The temporary file is needed only for Evaluate and is deleted straight after; the
            // returned state is asserted afterwards.
            string file = Path.GetTempFileName();
            File.WriteAllText(file, key.Envelope("obnelio-license/1", payload));
            LicenseState cur = LicenseManager.Evaluate(Now, false, null, "m", file, key.Blob);
            File.Delete(file);
            Assert.Equal(LicenseTier.Pro, cur.Tier);
            Assert.True(OnlineLicensing.NoNewer(cur, cur.License));
        }

        /// <summary>
        /// Checks states injected through LicenseAt. A Pro state whose ValidUntilUtc has passed is
        /// shown as Free with only core. A trial valid for hours turns the watermark on and gets a
        /// trial-gate refusal. Once the trial's end passes, status reports the ended trial and the
        /// watermark is off.
        /// </summary>
        [Fact]
        public void LicenceStateOfATest_ExpiryAndTrialReachStatusAndWatermark()
        {
            using (new TestEnv())
            {
                var tools = new TiaTools();
                var pro = new LicenseState { Tier = LicenseTier.Pro, Source = "license", MachineId = "m", ValidUntilUtc = DateTime.UtcNow.AddMinutes(-1),
                    License = new LicenseData { LicenseId = "L1", Expires = "2025-01-01" }, Modules = { "core", "program", "hmi" } };
                // The replacement lookup returns the same object on every call, so changing that
                // object between calls changes what the tools see.
                tools.LicenseAt = now => pro;
                JObject s = Call(tools, new JObject(), out _);
                Assert.Equal("Free", (string)s["tier"]);
                Assert.Equal(new[] { "core" }, s["modules"].Select(m => (string)m));

                var trial = new LicenseState { Tier = LicenseTier.Trial, Source = "trial", MachineId = "m", ValidUntilUtc = DateTime.UtcNow.AddHours(5), Modules = { "core", "hmi", "online" } };
                tools.LicenseAt = now => trial;
                // TrialWatermark.Active is static, so it is switched off even when an assertion
                // fails, and it cannot carry into other tests.
                try
                {
                    Assert.False(tools.CallGoverned("tia_status", new JObject(), new AuditRecord()).IsError);
                    Assert.True(TrialWatermark.Active);
                    ToolOutcome blocked = tools.CallGoverned("tia_plcsim_instances", new JObject(), new AuditRecord());
                    Assert.True(blocked.Refused && blocked.Text.StartsWith(TrialGate.Headline), blocked.Text);
                    // Moving the trial end into the past on the shared object is enough; nothing
                    // is rebuilt.
                    trial.ValidUntilUtc = DateTime.UtcNow.AddMinutes(-1);
                    Assert.StartsWith("Free (the demo trial ended on", (string)Call(tools, new JObject(), out _)["license"]);
                    Assert.False(TrialWatermark.Active);
                }
                finally { TrialWatermark.Active = false; }
            }
        }

        /// <summary>
        /// Decide returns null when the demo marker verifies under the test key. Otherwise it
        /// returns the headline, the purchase link followed by a full stop, and a "Why not here"
        /// line that differs for a tampered marker and for no marker.
        /// </summary>
        [Fact]
        public void TrialGate_OnADemoProject_TakesOnlyAValidMarker()
        {
            var key = new TestKey();
            string marker = "{\"demoId\":\"BPS-1\",\"blocks\":[\"Main\"]}";
            // Builds project facts around a given marker text. The path stem and block list equal
            // the marker's demoId and blocks, so only the marker's signature, or its absence,
            // changes between calls.
            Func<string, DemoStatus> demo = text => DemoGate.Evaluate(new ProjectFacts { ProjectPath = "/p/BPS-1.ap21", MarkerText = text,
                BlockNames = new List<string> { "Main" } }, new[] { key.Blob });

            Assert.Null(TrialGate.Decide("tia_import_source", "program", "write", () => demo(key.Envelope("obnelio-demo/1", marker)), null));
            // The last argument is the purchase link; it appears in the headline line of the
            // refusal.
            string block = TrialGate.Decide("tia_import_source", "program", "write", () => demo(key.Envelope("obnelio-demo/1", marker, tamper: true)), "http://127.0.0.1:1/buy");
            Assert.StartsWith(TrialGate.Headline + ": http://127.0.0.1:1/buy.", block);
            Assert.EndsWith("Why not here: the demo marker's signature is invalid (modified, or not made by ObneLio).", block);
            Assert.EndsWith("Why not here: the open project is not a ObneLio demo project (no demo marker).",
                TrialGate.Decide("tia_hmi_screens", "hmi", "read", () => demo(null), null));
        }

        [Fact]
        public void UpdateCheck_AgainstALocalManifest_EndsInTheSignatureMessage()
        {
            using (var env = new TestEnv())
            using (var server = new RefusingServer())
            {
                string manifest = File.ReadAllText(Path.Combine(Root(), "stubs", "UpdateServer", "site", "versions.json"));
                var key = new TestKey();
                server.Files["/versions.json"] = manifest;
                server.Files["/versions.json.sig"] = File.ReadAllText(Path.Combine(Root(), "stubs", "UpdateServer", "site", "versions.json.sig"));
                env.Set("OBNELIO_UPDATE_URL", server.Url + "/versions.json");
                // Removes any inherited value of OBNELIO_UPDATE_CHECK for the duration of the
                // test.
                env.Set("OBNELIO_UPDATE_CHECK", null);
                var checker = new UpdateChecker("1.1.0", stateDir: Path.Combine(env.Root, "u"));

                Assert.Null(checker.CheckNow(out string error));
                Assert.Equal("signature of the update manifest does not verify (ignored)", error);

                // The .sig file is base64 of the 64-byte r-then-s signature over the manifest's
                // UTF-8 bytes.
                server.Files["/versions.json.sig"] = Convert.ToBase64String(key.Sign(Encoding.UTF8.GetBytes(manifest)));
                UpdateInfo info = new UpdateChecker("1.1.0", stateDir: Path.Combine(env.Root, "u"), keys: new[] { key.Blob }).CheckNow(out error);
                Assert.Null(error);
                Assert.True(info.Available);
            }
        }

        /// <summary>
        /// Walks up from the test binary folder to the folder that holds ObneLio.slnx. At the
        /// filesystem root GetDirectoryName returns null and Path.Combine throws, so a missing
        /// solution file ends in an exception rather than an endless loop.
        /// </summary>
        private static string Root()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "ObneLio.slnx"))) d = Path.GetDirectoryName(d);
            return d;
        }

        /// <summary>A loopback server that answers GETs from Files and refuses every POST like the licence-server stand-in.</summary>
        private sealed class RefusingServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public readonly string Url;
            public readonly List<string> Paths = new List<string>();
            public readonly Dictionary<string, string> Files = new Dictionary<string, string>();

            public RefusingServer()
            {
                // Picks a port from 19000 to 19999. If the port is taken, Start throws and the
                // test fails; nothing retries.
                int port = 19000 + new Random().Next(1000);
                Url = "http://127.0.0.1:" + port;
                _listener.Prefixes.Add(Url + "/");
                _listener.Start();
                // A background thread, so a listener that is still serving never keeps the test
                // process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            /// <summary>
            /// Serves requests one at a time until the listener stops. GetContext throws once
            /// Dispose closes the listener, and that ends the thread.
            /// </summary>
            private void Serve()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = _listener.GetContext(); } catch { return; }
                    string path = c.Request.Url.AbsolutePath, text;
                    if (c.Request.HttpMethod == "POST")
                    {
                        // Only POSTs are recorded, so Paths lists the online calls in the order
                        // they arrived.
                        lock (Paths) Paths.Add(path);
                        c.Response.StatusCode = 403;
                        // The tests expect the client to turn this body and the 403 status into
                        // "activation server: unknown key (HTTP 403)".
                        text = "{\"ok\":false,\"error\":\"bad_key\",\"message\":\"unknown key\"}";
                    }
                    else if (!Files.TryGetValue(path, out text)) { c.Response.StatusCode = 404; text = ""; }
                    byte[] b = Encoding.UTF8.GetBytes(text);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    // Close ends the response, so the client's read completes before the next
                    // request is accepted.
                    c.Response.Close();
                }
            }

            public void Dispose() { _listener.Close(); }
        }
    }
}
