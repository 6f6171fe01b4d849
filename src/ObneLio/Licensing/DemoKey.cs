/*
 * Embeds one base64 key blob and exposes it decoded as a sequence of byte arrays.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ObneLio.Licensing
{
  // ===== Demo Key ==========================================================
  // Public demo-entitlement key.
  // ===========================================================================
  internal static class DemoKey
  {
    public const string PublicKeyBlob = "RUNTMSAAAADY/ESvaGRWp9Cc6T5Ou9ZDKUT7wxrzf934f+Q0YO2PkXupLqjC/TtKV1jU0VUOz6SeG6e7z6nBb7TCpAItIliN";
    /// <summary>
    /// A blank blob gives an empty sequence instead of a decode failure.
    /// </summary>
    public static IEnumerable<byte[]> Trusted { get { return string.IsNullOrWhiteSpace(PublicKeyBlob) ? new byte[0][] : new[] { Convert.FromBase64String(PublicKeyBlob) }; } }
  }
}
