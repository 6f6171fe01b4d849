/*
 * Supplies the public keys that manifest signatures are checked against.
 */
using System;
using System.Linq;

namespace ObneLio.Updates
{

    internal static class UpdateKeys
    {
        public static readonly string[] PublicKeyBlobs = new[]
        {
            "RUNTMSAAAABJyrBWmbCQTNzDw7XrPhtjDeQMR2xolEAsAuQy/sKbZBi4Jc/q0ZZDjlOG3PoJcFM0qu3fNptGIU96l1+HpV7n",
        };

        public static System.Collections.Generic.IReadOnlyList<byte[]> Keys
        {
            get
            {
                // The list is rebuilt on each access. Blank entries are skipped, and an empty list
                // disables update checks.
                return PublicKeyBlobs
                    .Where(k => !string.IsNullOrWhiteSpace(k))
                    .Select(Convert.FromBase64String)
                    .ToList();
            }
        }
    }
}
