using System;
using Newtonsoft.Json;
using System.IO;
using System.Text;
using ObneLio.Legacy;

namespace ObneLio.Control
{
    /// <summary>Settings of the control program (ObneLio.Control.exe), stored in the roaming data folder as control.json.</summary>
    internal sealed class ControlSettings
    {
        [JsonProperty("serverExe")] public string ServerExe { get; set; }
        [JsonProperty("port")]      public int    Port      { get; set; } = 8765;
        [JsonProperty("httpProfile")]   public string HttpProfile   { get; set; } = "plc";   // shared profile for the HTTP server
        [JsonProperty("claudeProfile")] public string ClaudeProfile { get; set; } = "plc";   // profile proposed for Claude config entries

        private static string FilePath { get { return System.IO.Path.Combine(AppPaths.RoamingDataDir, "control.json"); } }

        public static ControlSettings Load() {
            ControlSettings s = null;
            // Unreadable or invalid JSON silently falls back to defaults instead of stopping the
            // program.
            try { if (System.IO.File.Exists(FilePath)) s = JsonConvert.DeserializeObject<ControlSettings>(System.IO.File.ReadAllText(FilePath, Encoding.UTF8)); } catch { }
            s = s ?? new ControlSettings();
            // A saved pre-rename path (old-named TIAMCP.exe) is healed too, not just an empty one (LegacyNames.md §5).
            if (string.IsNullOrWhiteSpace(s.ServerExe) || !File.Exists(s.ServerExe) || LegacyNames.IsOldServerExe(s.ServerExe)) s.ServerExe = DefaultServerExe();
            // Ports outside the form's range 1024 to 65535 reset to the default 8765.
            if (s.Port < 1024 || s.Port > 65535) s.Port = 8765;
            return s;
        }

        public void Save() {
            try {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
                // Save failures are swallowed; the settings then stay only in memory for this
                // session.
                System.IO.File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
            } catch { }
        }

        public static string DefaultServerExe() {
            string here = AppDomain.CurrentDomain.BaseDirectory;
            // Candidates in order: beside this exe, its parent folder, then a fixed build path;
            // the first that exists wins.
            foreach (string c in new[] { System.IO.Path.Combine(here, "ObneLio.exe"), System.IO.Path.GetFullPath(System.IO.Path.Combine(here, "..", "ObneLio.exe")), @"C:\ObneLio\bin\Release\ObneLio.exe" })
                if (System.IO.File.Exists(c)) return c;
            return @"C:\ObneLio\bin\Release\ObneLio.exe";
        }
    }
}
