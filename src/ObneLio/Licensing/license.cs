/*
 * Decides whether a signed license file unlocks tool modules on this machine. LicenseFile.Verify
 * parses the JSON envelope and accepts the current or legacy format label. It then tries trusted
 * public keys, which EcBlob turns into P-256 parameters, against a raw r||s signature. Only after
 * a key matches does it deserialize the payload into LicenseData and check the tier, the machine
 * id and the time window. Trials are judged by their issuedAt/expiresAt instants; other licenses
 * are judged by their dates, with a lease limit when the online key signed them. LicenseTiers maps
 * tools to modules and modules to the lowest tier that lists them.
 */
namespace ObneLio.Licensing
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Member names are matched case-insensitively by TryParseTier and by LicenseData.IsTrial, so
    /// their spelling is part of the accepted tier text.
    /// </summary>
    internal enum LicenseTier { Free, Standard, Pro, Trial }

    /// <summary>Tier definitions and the module map.</summary>
    internal static class LicenseTiers
    {
        /// <summary>Tool module names used for licensing.</summary>
        public static readonly IReadOnlyDictionary<LicenseTier, string[]> TierModules = new Dictionary<LicenseTier, string[]>
        {
            [LicenseTier.Free] = new[] { "core" },
            [LicenseTier.Standard] = new[] { "core", "program", "analysis", "project", "library", "alarms", "generator" },
            [LicenseTier.Pro] = new[] { "core", "program", "analysis", "project", "library", "alarms", "generator",
                                        "hmi", "online", "hardware", "technology", "safety", "security", "opcua",
                                        "recipes" },
            [LicenseTier.Trial] = new[] { "core", "program", "analysis", "project", "library", "alarms", "generator",
                                          "hmi", "online", "hardware", "technology", "safety", "security", "opcua",
                                          "recipes" },
        };

        /// <summary>Single tools whose module differs from their group's.</summary>
        public static readonly IReadOnlyDictionary<string, string> ToolModuleOverrides =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["tia_plc_recipes"] = "recipes",
            };

        /// <summary>Tools without a license check.</summary>
        public static readonly string[] Unrestricted = new[] { "debug" };

        /// <summary>
        /// The Pro list has the same entries as the Trial list and includes every module any tier
        /// names.
        /// </summary>
        public static IEnumerable<string> AllModules => TierModules[LicenseTier.Pro];

        /// <summary>The licence module a tool belongs to: its override, else its
        /// group, else core.</summary>
        public static string RequiredModule(string toolName, string group)
        {
            string module;
            // The null-to-empty replacement is needed because Dictionary.TryGetValue throws on a
            // null key; the override lookup ignores case, so TIA_PLC_RECIPES also maps to recipes.
            if (ToolModuleOverrides.TryGetValue(toolName ?? "", out module)) return module;
            // A null group falls back to core, the one module that every tier's list contains.
            return group ?? "core";
        }

        /// <summary>The tier whose module list contains this module.</summary>
        public static LicenseTier TierFor(string module)
        {
            // Tiers are tried from the smallest list up and Trial is left out, so the first match
            // names the lowest tier. For example, "alarms" is not in Free but is in Standard,
            // giving Standard. The match ignores case.
            foreach (LicenseTier tier in new[] { LicenseTier.Free, LicenseTier.Standard, LicenseTier.Pro })
                if (TierModules[tier].Contains(module, StringComparer.OrdinalIgnoreCase)) return tier;
            // A module found in no list, such as a misspelled name, is reported as Pro.
            return LicenseTier.Pro;
        }

        /// <summary>Strict case-insensitive tier parse.</summary>
        public static bool TryParseTier(string s, out LicenseTier tier)
        {
            // Null or blank input becomes an empty string, which TryParse rejects. "7" parses, but
            // IsDefined then rejects it. A number within range, such as "1", parses as Standard.
            return Enum.TryParse((s ?? "").Trim(), true, out tier) && Enum.IsDefined(typeof(LicenseTier), tier);
        }
    }

    /// <summary>
    /// The vendor's ECDSA P-256 public key (CNG ECCPUBLICBLOB, Base64).
    /// </summary>
    internal static class VendorKey
    {
        /// <summary>
        /// Trusted decodes this Base64 text, and EcBlob.ToParameters requires the bytes to form a
        /// 72-byte public P-256 blob.
        /// </summary>
        public const string PublicKeyBlob =
            "RUNTMSAAAADZjxdlc6nZdUDVgZFM9JEZMl10kI4EGoAfXHi1a9yMa2952PUWPwBtXZAAzpkEhOgWe9hyhTAEPicl6YrxtV2O";

        /// <summary>Online signing authority (the lease key).</summary>
        public const string OnlinePublicKeyBlob =
            "RUNTMSAAAAAu0Z4rnjmsYK6cmOvaUsBK8vlEww8hyyTEEzNJoC1X/tt3azzKKi22NOjBR6Wj71dTPIqIGJdPQbAiUb5iA5RV";

        /// <summary>Every authority a licence may be signed by.</summary>
        public static IReadOnlyList<KeyValuePair<string, byte[]>> Trusted
        {
            get
            {
                // A new list is built on every read, so both strings are decoded again each time.
                var keys = new List<KeyValuePair<string, byte[]>>();
                // The vendor key is listed before the online key, which is the order Verify tries
                // them in when it is given TrustedBlobs.
                foreach (var item in new[] {
                    new KeyValuePair<string, string>("vendor", PublicKeyBlob),
                    new KeyValuePair<string, string>("online", OnlinePublicKeyBlob) })
                {
                    // A blank entry is skipped, so an emptied constant removes that authority
                    // instead of making the Base64 decode throw.
                    if (string.IsNullOrWhiteSpace(item.Value)) continue;
                    keys.Add(new KeyValuePair<string, byte[]>(item.Key, Convert.FromBase64String(item.Value)));
                }
                return keys;
            }
        }

        /// <summary>
        /// Drops the names and materialises a list for the Verify overload that takes several keys.
        /// </summary>
        public static IEnumerable<byte[]> TrustedBlobs { get { return Trusted.Select(function => function.Value).ToList(); } }

        public static string NameOf(byte[] publicBlob)
        {
            if (publicBlob == null) return null;
            string b64 = Convert.ToBase64String(publicBlob);
            // Keys are compared by their Base64 text, so only a byte-for-byte identical blob gets
            // a name. The blob Verify stores in Check.SignerKey maps back to "vendor" or "online",
            // which is what IsLeaseKey tests. An unknown blob gives null.
            return Trusted.Where(k => Convert.ToBase64String(k.Value) == b64).Select(k => k.Key).FirstOrDefault();
        }
    }

    /// <summary>
    /// Reads .NET CNG ECCPUBLICBLOB / ECCPRIVATEBLOB (magic + byte length + X || Y [|| D]).
    /// </summary>
    internal static class EcBlob
    {
        /// <summary>
        /// Expected in the first four bytes of a public blob; PublicOf writes it back the same way.
        /// </summary>
        private const uint PublicP256 = 0x31534345;
        private const uint PrivateP256 = 0x32534345;

        /// <summary>
        /// Blob layout is a 4-byte magic, a 4-byte coordinate length, then X and Y, plus D for a
        /// private key. With a size of 32, a public blob is 8 + 64 = 72 bytes and a private blob is
        /// 8 + 96 = 104 bytes.
        /// </summary>
        public static ECParameters ToParameters(byte[] blob)
        {
            // The length guard comes first so that the two header reads cannot run past the array.
            if (blob == null || blob.Length < 8) throw new CryptographicException("key blob too short");
            uint magic = BitConverter.ToUInt32(blob, 0);
            int size = BitConverter.ToInt32(blob, 4);
            if (size != 32) throw new CryptographicException("only P-256 keys are supported");
            bool isPrivate = magic == PrivateP256;
            if (!isPrivate && magic != PublicP256) throw new CryptographicException("not an ECDSA P-256 key blob");
            // Any wrong size, magic or length throws CryptographicException, which VerifySignature
            // turns into false.
            if (blob.Length != 8 + size * (isPrivate ? 3 : 2)) throw new CryptographicException("key blob has the wrong length");
            var p = new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = Slice(blob, 8, size), Y = Slice(blob, 8 + size, size) },
            };
            // D is taken only from private blobs; VerifySignature clears it again before building
            // the key.
            if (isPrivate) p.D = Slice(blob, 8 + 2 * size, size);
            return p;
        }

        /// <summary>
        /// Accepts either kind of blob and always emits a public one with the same X and Y,
        /// dropping D and replacing a private magic.
        /// </summary>
        public static byte[] PublicOf(byte[] blob)
        {
            var p = ToParameters(blob);
            var public72 = new byte[72];
            // The offsets are: magic at 0, length at 4, X at 8, and Y at 40 (8 + 32).
            BitConverter.GetBytes(PublicP256).CopyTo(public72, 0);
            BitConverter.GetBytes(32).CopyTo(public72, 4);
            p.Q.X.CopyTo(public72, 8);
            p.Q.Y.CopyTo(public72, 40);
            return public72;
        }

        public static bool IsPrivate(byte[] blob)
        {
            // Looks only at the magic, without checking length or size; the length check keeps
            // ToUInt32 within the array.
            return blob != null && blob.Length >= 4 && BitConverter.ToUInt32(blob, 0) == PrivateP256;
        }

        private static byte[] Slice(byte[] b, int offset, int count)
        {
            var r = new byte[count];
            Buffer.BlockCopy(b, offset, r, 0, count);
            return r;
        }
    }

    /// <summary>
    /// License payload.
    /// </summary>
    internal sealed class LicenseData
    {
        /// <summary>Reads an issue or expiry instant back from a license file:
        /// UTC, "yyyy-MM-dd'T'HH:mm:ss'Z'". Null when absent or malformed.</summary>
        public static DateTime? ParseInstant(string s)
        {
            DateTime parsed;
            // AssumeUniversal together with AdjustToUniversal yields a UTC DateTime. Text with an
            // offset or fractional seconds does not match the exact format, so it gives null.
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsed) ? parsed : (DateTime?)null;
        }

        public static string FormatInstant(DateTime utc)
        {
            // ToUniversalTime treats an Unspecified value as local before formatting, and
            // sub-second parts are dropped, so the output parses back through ParseInstant to the
            // whole second.
            return utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// These JSON names are read from the signed payload, so changing one leaves that field
        /// empty for every existing license.
        /// </summary>
        [JsonProperty("licenseId")] public string LicenseId;
        [JsonProperty("customer")] public string Customer;
        [JsonProperty("machineId")] public string MachineId;
        /// <summary>
        /// Kept as text, so an unknown tier still deserializes; Verify then rejects it with the
        /// text in the reason.
        /// </summary>
        [JsonProperty("tier")] public string Tier;

        /// <summary>Whether this is a demo trial.</summary>
        [JsonIgnore]
        public bool IsTrial
        {
            get { return string.Equals(Tier, LicenseTier.Trial.ToString(), StringComparison.OrdinalIgnoreCase); }
        }
        [JsonProperty("issued")] public string Issued;
        [JsonProperty("expires")] public string Expires;
        /// <summary>
        /// Starts as an empty list, so a payload without a modules key leaves an empty list.
        /// </summary>
        [JsonProperty("modules")] public List<string> Modules = new List<string>();
        /// <summary>
        /// Null limits are left out when serializing.
        /// </summary>
        [JsonProperty("limits", NullValueHandling = NullValueHandling.Ignore)] public JObject Limits;

        /// <summary>UTC instant ("yyyy-MM-dd'T'HH:mm:ss'Z'") the license was signed;
        /// null for licenses without one.</summary>
        [JsonProperty("issuedAt", NullValueHandling = NullValueHandling.Ignore)] public string IssuedAt;

        /// <summary>UTC expiry instant when the issuer set one; overrides Expires.</summary>
        [JsonProperty("expiresAt", NullValueHandling = NullValueHandling.Ignore)] public string ExpiresAt;

        /// <summary>Parses "yyyy-MM-dd"; null when absent or malformed.</summary>
        public static DateTime? ParseDate(string s)
        {
            DateTime parsed;
            // A parsed day is midnight UTC at its start.
            return DateTime.TryParseExact(s ?? "", "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out parsed) ? parsed : (DateTime?)null;
        }

        /// <summary>End of the validity period: the expiry instant when one is set,
        /// else the end of the named day (the day counts in full).
        /// Null when neither field parses.</summary>
        public DateTime? ValidUntilUtc
        {
            get
            {
                // ExpiresAt wins even when Expires is also set. Otherwise an Expires of day D
                // gives midnight at the start of D+1, so D is usable through 23:59:59 UTC.
                DateTime? instant = ParseInstant(ExpiresAt);
                if (instant == null)
                {
                    DateTime? day = ParseDate(Expires);
                    return day == null ? null : (DateTime?)day.Value.AddDays(1);
                }
                return instant;
            }
        }
    }

    /// <summary>
    /// License file reader.
    /// </summary>
    internal static class LicenseFile
    {
        /// <summary>
        /// Files labelled with the legacy prefix also pass, through FormatMatches.
        /// </summary>
        public const string Format = "obnelio-license/1";
        /// <summary>
        /// Longest lease, in days after the issue date, that an online-signed license may run.
        /// </summary>
        public const int MaxOnlineValidityDays = 400;
        /// <summary>
        /// Upper bound, in hours, on the span between a trial's issuedAt and expiresAt instants.
        /// </summary>
        public const int MaxTrialHours = 168;

        /// <summary>
        /// Fail results carry only Reason. Reject results also keep Data and SignerKey, so the
        /// parsed payload is available even when Valid is false.
        /// </summary>
        public sealed class Check
        {
            public bool Valid;
            public string Reason;
            public LicenseData Data;

            /// <summary>Blob of the trusted key whose signature matched; null when the
            /// file failed before the signature check passed.</summary>
            public byte[] SignerKey;
        }

        /// <summary>Recognises the online (lease) signing key.</summary>
        internal static Func<byte[], bool> IsLeaseKey = blob => VendorKey.NameOf(blob) == "online";

        /// <summary>Clock skew tolerated before a trial's start instant.</summary>
        public static readonly TimeSpan TrialClockSkew = TimeSpan.FromHours(12);

        /// <summary>
        /// Trust order: format -> signature -> tier -> machine binding -> time window.
        /// Valid is true only when every check passes.
        /// </summary>
        public static Check Verify(string fileText, byte[] publicKeyBlob, string machineId, DateTime nowUtc)
        {
            // A null key is skipped by the null test in the other overload, so the result is an
            // invalid-signature failure.
            return Verify(fileText, new[] { publicKeyBlob }, machineId, nowUtc);
        }

        public static Check Verify(string fileText, IEnumerable<byte[]> publicKeyBlobs, string machineId, DateTime nowUtc)
        {
            JObject root;
            // Empty text, invalid JSON and a top-level array all make JObject.Parse throw, and all
            // are reported as not a license file.
            try { root = JObject.Parse(fileText ?? ""); }
            catch (Exception e) { return Fail("not a license file (" + e.Message + ")"); }

            // A missing format field gives null, which FormatMatches rejects.
            if (!Legacy.LegacyNames.FormatMatches(root["format"]?.ToString(), Format))
                return Fail("unknown license format '" + root["format"]?.ToString() + "'");

            byte[] payload, signature;
            try
            {
                // Missing fields become empty arrays rather than null.
                payload = Convert.FromBase64String(root["payload"]?.ToString() ?? "");
                signature = Convert.FromBase64String(root["signature"]?.ToString() ?? "");
            }
            catch (FormatException) { return Fail("license file is damaged (base64)"); }

            // Keys are tried in order and the first that verifies is taken as the signer. The
            // signature is checked before the payload is read, so unsigned JSON never reaches the
            // deserializer.
            byte[] signer = (publicKeyBlobs ?? Enumerable.Empty<byte[]>()).FirstOrDefault(
                k => k != null && VerifySignature(payload, signature, k));
            if (signer == null) return Fail("invalid signature (the license file was modified or was not issued by the vendor)");

            LicenseData data;
            try { data = JsonConvert.DeserializeObject<LicenseData>(Encoding.UTF8.GetString(payload)); }
            catch (Exception e) { return Fail("license payload unreadable: " + e.Message); }
            // A payload consisting of JSON null deserializes to null.
            if (data == null) return Fail("license payload empty");

            // From here on, failures go through Reject, which keeps the payload and the signer.
            var check = new Check { Data = data, SignerKey = signer };
            LicenseTier tier;
            if (!LicenseTiers.TryParseTier(data.Tier, out tier)) return Reject(check, "unknown tier '" + data.Tier + "'");
            // Normalize strips hyphens and spaces, and the comparison ignores case, so "ab-cd 12"
            // matches "ABCD12".
            if (!string.Equals(Normalize(data.MachineId), Normalize(machineId), StringComparison.OrdinalIgnoreCase))
                return Reject(check, "license is for machine " + data.MachineId + ", this machine is " + machineId);

            // Trials ignore the Issued/Expires dates and the lease rules entirely.
            if (data.IsTrial)
            {
                DateTime? issuedAt = LicenseData.ParseInstant(data.IssuedAt);
                DateTime? expiresAt = LicenseData.ParseInstant(data.ExpiresAt);
                if (issuedAt == null || expiresAt == null)
                    return Reject(check, "trial license without issuedAt/expiresAt");
                // The window must be positive and at most 168 hours; a span of exactly 168 hours
                // passes.
                if (expiresAt <= issuedAt || expiresAt - issuedAt > TimeSpan.FromHours(MaxTrialHours))
                    return Reject(check, "trial license valid for more than " + MaxTrialHours + " hours");
                // Only a clock set back beyond the skew before the trial start is rejected.
                if (nowUtc < issuedAt.Value - TrialClockSkew)
                    return Reject(check, "the system clock (" + LicenseData.FormatInstant(nowUtc)
                        + ") is before the trial start " + data.IssuedAt + "; set the clock correctly");
                // The end instant itself already counts as expired.
                if (nowUtc >= expiresAt.Value)
                    return Reject(check, "the demo trial ended on " + expiresAt.Value.ToString("yyyy-MM-dd HH:mm") + " UTC");
                check.Valid = true;
                return check;
            }

            DateTime? issued = LicenseData.ParseDate(data.Issued);
            // A missing or malformed Issued skips this check. With Issued of day D, only a clock
            // before midnight at the start of D-1 fails, so the whole previous day is tolerated.
            if (issued != null && nowUtc < issued.Value.AddDays(-1))
                return Reject(check, "the system clock (" + nowUtc.ToString("yyyy-MM-dd") + ") is before the license issue date " + data.Issued);
            DateTime? validUntil = data.ValidUntilUtc;
            // Fires only when ExpiresAt fails to parse as well. With neither field set, the
            // license has no expiry at all.
            if (data.Expires != null && validUntil == null) return Reject(check, "bad expiry date '" + data.Expires + "'");
            if (validUntil != null && nowUtc >= validUntil.Value) return Reject(check, "license expired on " + data.Expires);
            // A lease needs an expiry and a parsable Issued. Because a date-based validUntil
            // already includes one extra day, the bound is the issue day plus 401 days. For
            // example, Issued D with Expires D+400 gives validUntil D+401, which just passes.
            if (IsLeaseKey(signer))
            {
                if (validUntil == null) return Reject(check, "online license without an expiry date (online licenses are leases; refresh it)");
                if (issued == null || validUntil.Value > issued.Value.AddDays(1 + MaxOnlineValidityDays))
                    return Reject(check, "online license valid for more than " + MaxOnlineValidityDays + " days after its issue date");
            }
            check.Valid = true;
            return check;
        }

        /// <summary>ECDSA-SHA256 verification, raw r||s 64-byte format.</summary>
        public static bool VerifySignature(byte[] payload, byte[] signature, byte[] publicKeyBlob)
        {
            // p is declared outside the try so the Mono fallback can still read Q. If ToParameters
            // itself threw, one of the earlier catches has already returned.
            ECParameters p = default(ECParameters);
            try
            {
                p = EcBlob.ToParameters(publicKeyBlob);
                // Clearing D makes a private blob usable as a verify-only public key.
                p.D = null;
                using (var ecdsa = ECDsa.Create(p))
                    return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException) { return false; }
            catch (ArgumentException) { return false; }
            // Mono has no ECDsa for explicit parameters; the same check runs through BouncyCastle there.
            catch (NotImplementedException) { return VerifyWithBouncyCastle(payload, signature, p.Q); }
        }

        /// <summary>ECDSA P-256 over SHA-256 of the payload with the point Q, signature r||s of 64 bytes.</summary>
        private static bool VerifyWithBouncyCastle(byte[] payload, byte[] signature, ECPoint q)
        {
            // The raw form is two 32-byte integers, r followed by s; any other length cannot be
            // one.
            if (signature == null || signature.Length != 64) return false;
            try
            {
                var curve = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName("P-256");
                // X and Y are read as unsigned big-endian integers to build the curve point.
                var key = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(
                    curve.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, q.X), new Org.BouncyCastle.Math.BigInteger(1, q.Y)),
                    new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(curve));
                var signer = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
                signer.Init(false, key);
                byte[] hash;
                // ECDsaSigner works on a digest, so the SHA-256 hash is computed here, matching
                // the SHA256 used by VerifyData.
                using (var sha = SHA256.Create()) hash = sha.ComputeHash(payload);
                // r is taken from bytes 0–31 and s from bytes 32–63, each as an unsigned integer.
                return signer.VerifySignature(hash, new Org.BouncyCastle.Math.BigInteger(1, signature, 0, 32),
                    new Org.BouncyCastle.Math.BigInteger(1, signature, 32, 32));
            }
            catch (ArgumentException) { return false; }
        }

        private static string Normalize(string id) { return (id ?? "").Replace("-", "").Replace(" ", "").Trim(); }

        /// <summary>
        /// Used before any payload exists, so Data and SignerKey stay null.
        /// </summary>
        private static Check Fail(string reason) { return new Check { Reason = reason }; }

        private static Check Reject(Check c, string reason)
        {
            // Valid is set to false explicitly, whatever state the passed Check is in.
            c.Valid = false;
            c.Reason = reason;
            return c;
        }
    }
}
