using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Control
{
    /// <summary>
    /// Claude config files that may contain the `tia-v21` MCP server entry. Only the entry itself gets
    /// the setting; all other content of these files is left untouched (added properties survive).
    /// </summary>
    internal sealed class ClaudeConfigFile
    {
        public string Path;
        public string Kind;            // "Claude Code (user)" / "Claude desktop" …
        /// <summary>
        /// Null and "" mean different things: no tia-v21 entry versus an entry without a profile.
        /// </summary>
        public string CurrentProfile;  // "" = not set, null = no entry
        /// <summary>
        /// One file can hold several entries (global plus per-project), and the profile of the
        /// first is the one shown.
        /// </summary>
        public System.Collections.Generic.List<string> EntryLocations = new System.Collections.Generic.List<string>();
        public string Error;           // parse problem

        public bool HasEntry { get { return EntryLocations.Count > 0; } }
        public string Describe() {
            if (Error != null) return "unreadable: " + Error;
            if (!HasEntry) return "no tia-v21 entry";
            return "OBNELIO_PROFILE = " + (string.IsNullOrEmpty(CurrentProfile) ? "(not set: all tools)" : CurrentProfile)
                 + (EntryLocations.Count > 1 ? "  [" + EntryLocations.Count + " entries]" : "");
        }
    }

    internal static class ClaudeConfigs
    {
        public const string ServerName = "tia-v21";
        private const int BackupsKept = 5;

        public static System.Collections.Generic.List<ClaudeConfigFile> Discover() {
            var list = new System.Collections.Generic.List<ClaudeConfigFile>();
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            Add(list, System.IO.Path.Combine(profile, ".claude.json"), "Claude Code (user)");
            // Claude desktop (Store version): %LOCALAPPDATA%\Claude-Data\<feature>\claude_desktop_config.json
            try {
                string claudeData = System.IO.Path.Combine(localApp, "Claude-Data");
                // Each subfolder may hold its own desktop config; failures scanning this folder
                // are ignored so the other locations are still found.
                if (System.IO.Directory.Exists(claudeData))
                    foreach (string d in System.IO.Directory.GetDirectories(claudeData))
                        Add(list, System.IO.Path.Combine(d, "claude_desktop_config.json"), "Claude desktop");
            } catch { }
            Add(list, System.IO.Path.Combine(appData, "Claude", "claude_desktop_config.json"), "Claude desktop");
            return list;
        }

        private static void Add(System.Collections.Generic.List<ClaudeConfigFile> list, string path, string kind) {
            // Missing files are skipped and paths are deduplicated case-insensitively, since
            // Windows paths ignore case.
            if (!System.IO.File.Exists(path) || list.Any(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase))) return;
            var f = new ClaudeConfigFile { Path = path, Kind = kind };
            try {
                var root = JObject.Parse(System.IO.File.ReadAllText(path, Encoding.UTF8));
                foreach (var e in Entries(root)) {
                    f.EntryLocations.Add(e.Item1);
                    if (f.CurrentProfile == null)
                        f.CurrentProfile = (string)e.Item2?["env"]?["OBNELIO_PROFILE"] ?? (string)e.Item2?["env"]?["TIAMCP_PROFILE"] ?? "";
                }
            } catch (Exception ex) { f.Error = ex.Message; }
            list.Add(f);
        }

        /// <summary>All `tia-v21` entries in a config document: global `mcpServers` and per-project
        /// `projects.{path}.mcpServers`.</summary>
        private static IEnumerable<Tuple<string, JObject>> Entries(JObject root) {
            // Non-object values under the server name are ignored by the "as JObject" casts
            // instead of throwing.
            var global = root["mcpServers"]?[ServerName] as JObject;
            if (global != null) yield return Tuple.Create("mcpServers", global);
            var projects = root["projects"] as JObject;
            if (projects != null) foreach (var p in projects.Properties()) {
                var e = p.Value?["mcpServers"]?[ServerName] as JObject;
                if (e != null) yield return Tuple.Create("projects[" + p.Name + "].mcpServers", e);
            }
        }

        /// <summary>Sets or clears OBNELIO_PROFILE on all tia-v21 entries in one file:
        /// backup (timestamped) via .NET copy first, then rewrite (atomically via replace).
        /// Other content of the file is preserved entirely ("changes at the right place").</summary>
        public static string WriteProfile(string path, string profile) {
            string text = System.IO.File.ReadAllText(path, Encoding.UTF8);
            var root = JObject.Parse(text);
            var entries = Entries(root).Select(x => x.Item2).ToList();
            // Throws instead of adding an entry: only existing entries are changed.
            if (entries.Count == 0) throw new InvalidOperationException("No '" + ServerName + "' entry in " + path + ".");

            foreach (var e in entries) {
                var env = e["env"] as JObject;
                // The legacy name is removed on every write, even when clearing, so only
                // OBNELIO_PROFILE remains.
                env?.Remove("TIAMCP_PROFILE"); // legacy env name always migrated away on write
                if (string.IsNullOrWhiteSpace(profile)) env?.Remove("OBNELIO_PROFILE");
                else {
                    // An env object is created only when setting a value; clearing never adds an
                    // empty env.
                    if (env == null) e["env"] = env = new JObject();
                    env["OBNELIO_PROFILE"] = profile.Trim();
                }
            }
            // The timestamp has one-second resolution, so two writes within a second overwrite the
            // same backup.
            string backup = path + ".bak-obnelio-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            // The backup holds the original text as read, written before the file is replaced, so
            // a failed rewrite leaves both copies.
            System.IO.File.WriteAllText(backup, text, new UTF8Encoding(false)); // .NET copy, never shell
            PruneBackups(path);
            string tmp = path + ".obnelio-tmp";
            // Write to a temporary file in the same folder then replace, so readers never see a
            // half-written config.
            System.IO.File.WriteAllText(tmp, root.ToString(Formatting.Indented), new UTF8Encoding(false));
            // File.Replace requires the target to exist; here it was just read, so it does.
            System.IO.File.Replace(tmp, path, null);
            return backup;
        }

        private static void PruneBackups(string path) {
            try {
                string dir = System.IO.Path.GetDirectoryName(path);
                string prefix = System.IO.Path.GetFileName(path) + ".bak-obnelio-";
                // yyyyMMdd-HHmmss sorts ordinally in time order, so newest come first and
                // everything past the newest five is deleted.
                var all = System.IO.Directory.GetFiles(dir, prefix + "*").OrderByDescending(x => x, StringComparer.Ordinal).ToList();
                foreach (var f in all.Skip(BackupsKept)) System.IO.File.Delete(f);
            } catch { }
        }
    }
}
