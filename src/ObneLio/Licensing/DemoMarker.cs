using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Licensing
{
    // demo-enforcement.spec.md — marker reading/signature verification + the project-fact check.
    // Internal only (spec §2, §9).

    /// <summary>
    /// A verified demo marker (obnelio-demo/1, spec §4.2): identity, guardrail limits, and the
    /// known-block / known-type name sets. <see cref="Limits"/> and the two lists are never null
    /// after verification (missing JSON members mean empty).
    /// </summary>
    internal sealed class DemoMarkerData
    {
        /// <summary>
        /// Field names must match the signed payload JSON; renaming a JsonProperty makes existing
        /// signed markers read as missing those members.
        /// </summary>
        [JsonProperty("demoId")]  public string DemoId;
        [JsonProperty("title")]   public string Title;
        [JsonProperty("issued")]  public string Issued;
        /// <summary>
        /// The initializers cover members absent from the JSON; Verify resets them again in case
        /// the JSON holds an explicit null.
        /// </summary>
        [JsonProperty("limits")]  public DemoLimits Limits = new DemoLimits();
        [JsonProperty("blocks")]  public List<string> Blocks = new List<string>();
        [JsonProperty("types")]   public List<string> Types = new List<string>();
    }

    /// <summary>Demo marker format + verification (spec §4.2, §5.2). The envelope is
    /// {"format","payload" (Base64 = the UTF-8 JSON bytes that were signed), "signature" (Base64)};
    /// both signature schemes of LicenseFile are accepted, over the same payload bytes.</summary>
    internal static class DemoMarker
    {
        public const string Format = "obnelio-demo/1";
        public const string FileName = "obnelio-demo.json";

        public sealed class Check
        {
            /// <summary>True only when the marker exists, is signed by one of the candidate keys,
            /// parses, and carries a demo id — spec §5.2.</summary>
            public bool Valid;

            /// <summary>The human-readable reason when not valid (shown in status sections).</summary>
            public string Reason;

            public DemoMarkerData Data;
        }

        /// <summary>
        /// Verifies marker file text against the candidate public keys (the license publics, already
        /// resolved — file → baked, spec §5.1). Never throws: "this build cannot verify" is a result,
        /// not an exception.
        /// </summary>
        public static Check Verify(string text, IEnumerable<byte[]> keys)
        {
            // Null keys are dropped first, so a list holding only nulls counts as "no demo key"
            // rather than as a failed signature.
            var good = (keys ?? Enumerable.Empty<byte[]>()).Where(k => k != null).ToList();
            if (good.Count == 0)
                return Fail("this ObneLio build has no demo key (no project is a demo project)");
            if (string.IsNullOrWhiteSpace(text))
                return Fail("no demo marker");

            JObject o;
            try { o = JObject.Parse(text); } catch (Exception) { return Fail("the demo marker is damaged (not JSON)"); }
            // A missing format member casts to null and fails here too, and its message then shows
            // empty quotes.
            if ((string)o["format"] != Format)
                return Fail("not a demo marker (format '" + (string)o["format"] + "')");

            byte[] payload, signature;
            try {
                // A missing payload or signature decodes to an empty array, so it fails the
                // signature check instead of throwing.
                payload = Convert.FromBase64String((string)o["payload"] ?? "");
                signature = Convert.FromBase64String((string)o["signature"] ?? "");
            } catch (FormatException) { return Fail("the demo marker is damaged (base64)"); }

            // The signature is checked over the exact decoded bytes before any deserialising, so
            // unsigned content is never parsed as marker data.
            if (good.Any(k => LicenseFile.VerifySignature(payload, signature, k)) == false)
                return Fail("the demo marker's signature is invalid (modified, or not made by ObneLio)");

            DemoMarkerData d;
            try { d = JsonConvert.DeserializeObject<DemoMarkerData>(Encoding.UTF8.GetString(payload)); }
            catch (Exception) { return Fail("the demo marker's content is unreadable"); }
            if (d == null || string.IsNullOrWhiteSpace(d.DemoId))
                return Fail("the demo marker has no demo id");
            // Explicit JSON nulls would overwrite the field initializers, so the non-null
            // guarantee of DemoMarkerData is restored here.
            d.Limits = d.Limits ?? new DemoLimits();
            d.Blocks = d.Blocks ?? new List<string>();
            d.Types = d.Types ?? new List<string>();
            return new Check { Valid = true, Data = d };
        }

        private static Check Fail(string reason) { return new Check { Reason = reason }; }
    }
}
