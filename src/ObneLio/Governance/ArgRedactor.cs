using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    /// <summary>
    /// Keeps secrets (tokens, passwords, auth material) out of the audit log.
    /// MCP clients are free to put anything into params.arguments, so ObneLio's own tokens
    /// (tmcp_...) or tokens from other systems must not end up in the audit files.
    /// Two mechanisms: against the KEY NAME (secret/token/password/...) and against the VALUE
    /// (known token prefixes, Bearer, PEM blocks). String values are cut off at a maximum length.
    /// </summary>
    internal static class ArgRedactor
    {
        public const string Redacted = "***";
        private const int MaxString = 160;     // longer strings are cut off
        private const int MaxArrayItems = 5;
        private const int MaxDepth = 4;
        private const int MaxTotal = 3000;     // whole object trimmed to this length

        public static bool IsSecretName(string name)
        {
            return !string.IsNullOrEmpty(name) && SecretName.IsMatch(name);
        }

        public static string RedactText(string s)
        {
            return s == null ? null : SecretValue.Replace(s, Redacted);
        }

        /// <summary>Returns a trimmed, redacted copy of a tool's argument object (cloned).</summary>
        public static JObject Summarize(JObject args)
        {
            if (args == null) return null;
            // The top-level call starts at depth 0, and a JObject in gives a JObject out, so the
            // cast holds.
            var result = (JObject)Summarize(args, 0);
            // Length is measured on compact JSON, the same form in which the record is later
            // serialised.
            if (result.ToString(Newtonsoft.Json.Formatting.None).Length <= MaxTotal) return result;
            // too large as a whole - keep the smallest values first, the big blobs get dropped
            var ordered = result.Properties().OrderBy(p => p.Value.ToString(Newtonsoft.Json.Formatting.None).Length).ToList();
            var trimmed = new JObject();
            foreach (JProperty p in ordered)
            {
                if (trimmed.ToString(Newtonsoft.Json.Formatting.None).Length + p.Value.ToString(Newtonsoft.Json.Formatting.None).Length > MaxTotal)
                    trimmed[p.Name] = "(omitted)";
                else
                    trimmed[p.Name] = p.Value;
            }
            return trimmed;
        }

        private static JToken Summarize(JToken t, int depth)
        {
            switch (t)
            {
                case JObject o:
                    // Structure deeper than MaxDepth is replaced by a count, so deeply nested
                    // secrets are never copied.
                    if (depth >= MaxDepth) return "{" + o.Count + " fields}";
                    var no = new JObject();
                    foreach (JProperty p in o.Properties())
                    {
                        // Null and boolean values under a secret-like name are kept, since they
                        // carry no secret and show, for example, whether a password was set.
                        if (IsSecretName(p.Name) && p.Value.Type != JTokenType.Null && p.Value.Type != JTokenType.Boolean)
                            no[p.Name] = Redacted;      // don't even look at the value of a secret-named key
                        else
                            no[p.Name] = Summarize(p.Value, depth + 1);
                    }
                    return no;

                case JArray a:
                    if (depth >= MaxDepth) return "[" + a.Count + " items]";
                    // Only the first 5 items are kept. An array of 8 gets a sixth entry "(+3
                    // more)".
                    var na = new JArray(a.Take(MaxArrayItems).Select(x => Summarize(x, depth + 1)));
                    if (a.Count > MaxArrayItems) na.Add("(+" + (a.Count - MaxArrayItems) + " more)");
                    return na;

                case JValue v:
                    if (v.Type == JTokenType.String)
                    {
                        string s = RedactText((string)v) ?? "";
                        // Redaction runs before the cut, so a token that straddles the limit is
                        // never left half visible. The count shown is the original length.
                        if (s.Length > MaxString) s = s.Substring(0, MaxString) + "...(" + ((string)v).Length + " chars)";
                        return s;
                    }
                    return t.DeepClone();
            }
            return t.DeepClone();
        }

        /// <summary>Short, single-line, redacted message for the log / status bar.</summary>
        public static string ShortMessage(string text, bool isError)
        {
            if (string.IsNullOrEmpty(text)) return null;
            string t = RedactText(text).Trim();
            int cap = isError ? 300 : 120;
            if (!isError)
            {
                // Normal results keep only their first line; what follows is usually a JSON blob.
                int nl = t.IndexOf('\n');
                // Trailing ',', '{' and '[' are removed so that a line like "Result: {" reads as
                // "Result:".
                if (nl >= 0) t = t.Substring(0, nl).TrimEnd('\r', ' ', ',', '{', '[');
            }
            t = t.Replace("\r", " ").Replace("\n", " ");
            // A text that is empty after trimming gives null, the same as an empty input.
            return t.Length <= cap ? (t.Length == 0 ? null : t) : t.Substring(0, cap) + "...";
        }

        // key names that indicate a secret (word-based, tested lowercased)
        private static readonly Regex SecretName = new Regex(
            @"(passw|passphrase|^pass$|pwd|secret|^tokens?$|[_-]token$|access[_-]?token|refresh[_-]?token|" +
            @"credential|private[_-]?key|api[_-]?key|access[_-]?key|^auth$|authorization|auth[_-]?token|cookie|session[_-]?id|^key$|[_-]key$|^pin$)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        // secret values that appear in plain text (ObneLio's own tokens, Bearer headers, private keys, API keys)
        private static readonly Regex SecretValue = new Regex(
            @"(\btmcp_[A-Za-z0-9_\-]{8,}|\bTMCP-[A-Z0-9\-]{8,}|-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?(?:-----END [A-Z ]*PRIVATE KEY-----|$)|\bBearer\s+[A-Za-z0-9\-_\.=]{8,}|\bsk-[A-Za-z0-9\-_]{16,})",
            RegexOptions.CultureInvariant);
    }
}
