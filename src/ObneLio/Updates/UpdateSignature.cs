/*
 * Checks that a manifest's detached Base64 signature verifies under at least one of the given
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObneLio.Licensing;

namespace ObneLio.Updates
{
    internal static class UpdateSignature
    {
        public static bool Verify(byte[] manifest, string signatureText, IEnumerable<byte[]> keys)
        {
            if (manifest == null || string.IsNullOrWhiteSpace(signatureText)) return false;

            byte[] sig;
            try { sig = Convert.FromBase64String(signatureText.Trim()); }
            catch (FormatException) { return false; }
            // Only 64-byte signatures are tried. Null keys count as no keys and null entries are
            // skipped, so every failure path returns false.
            if (sig.Length != 64) return false;

            return (keys ?? Enumerable.Empty<byte[]>()).Any(k => k != null && LicenseFile.VerifySignature(manifest, sig, k));
        }
    }
}
