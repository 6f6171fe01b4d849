using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace ObneLio
{
    /// <summary>An API key of the HTTP server. Only a salted SHA-256 hash of the key is stored.</summary>
    internal sealed class ApiKeyEntry
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("prefix")] public string Prefix;
        [JsonProperty("created")] public DateTime Created;
        [JsonProperty("revoked")] public bool Revoked;
        [JsonProperty("revoked_at")] public DateTime? RevokedAt;
        [JsonProperty("salt")] public string Salt;
        [JsonProperty("sha256")] public string Hash;
    }

    /// <summary>
    /// The key file shared by the control program (which creates and revokes keys) and the HTTP
    /// server (which reloads it when it changes). Every change rewrites the whole file.
    /// </summary>
    internal static class ApiKeyStore
    {
        public const string TokenPrefix = "tmcp_";

        public static string DefaultFilePath => Path.Combine(AppPaths.LocalDataDir, "api-keys.json");

        /// <summary>The stored keys; a missing file means no keys.</summary>
        public static List<ApiKeyEntry> Load(string path = null)
        {
            path = path ?? DefaultFilePath;
            if (!File.Exists(path)) return new List<ApiKeyEntry>();
            return JsonConvert.DeserializeObject<List<ApiKeyEntry>>(File.ReadAllText(path)) ?? new List<ApiKeyEntry>();
        }

        /// <summary>The entry of a presented key; null when it matches none or the key is revoked.</summary>
        public static ApiKeyEntry Verify(string presentedToken, List<ApiKeyEntry> keys)
        {
            if (string.IsNullOrEmpty(presentedToken) || keys == null) return null;
            foreach (ApiKeyEntry k in keys)
            {
                if (k.Salt == null || k.Hash == null) continue;
                if (FixedTimeEquals(HashOf(k.Salt, presentedToken), k.Hash)) return k.Revoked ? null : k;
            }
            return null;
        }

        /// <summary>Creates a key and returns its plaintext, which is shown once and never stored.</summary>
        public static string Create(string name, out ApiKeyEntry entry)
        {
            string token = TokenPrefix + Base64Url(RandomBytes(32));
            string salt = Base64Url(RandomBytes(16));
            entry = new ApiKeyEntry
            {
                Id = BitConverter.ToString(RandomBytes(4)).Replace("-", "").ToLowerInvariant(),
                Name = name, Prefix = token.Substring(0, 12), Created = DateTime.UtcNow,
                Salt = salt, Hash = HashOf(salt, token),
            };
            var keys = Load();
            keys.Add(entry);
            Save(keys);
            return token;
        }

        public static void Revoke(string id)
        {
            var keys = Load();
            foreach (ApiKeyEntry k in keys.Where(k => k.Id == id && !k.Revoked)) { k.Revoked = true; k.RevokedAt = DateTime.UtcNow; }
            Save(keys);
        }

        public static void PurgeRevoked()
        {
            Save(Load().Where(k => !k.Revoked).ToList());
        }

        private static void Save(List<ApiKeyEntry> keys)
        {
            string path = DefaultFilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(keys, Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static string HashOf(string salt, string token)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + ":" + token))).Replace("-", "").ToLowerInvariant();
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++) diff |= a[i] ^ b[i];
            return diff == 0;
        }

        private static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        private static string Base64Url(byte[] b)
        {
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
