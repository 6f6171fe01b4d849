/*
 * Gives each test a fresh temporary root and points HOME, the XDG folders and the ObneLio
 * variables at it or clears them. Data, config and licence lookups therefore stay inside that
 * folder. Each variable's first value is recorded when it is first set, and Dispose restores it
 * and deletes the folder. Environment variables are process-wide, so parallel test runs are
 * switched off for the whole assembly. Server starts the built executable under Mono with this
 * environment and gathers its error lines in one shared log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObneLio.Tests
{
    /// <summary>A temporary home for one test: every data folder of ObneLio lies under it.</summary>
    internal sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// Holds each variable's value from before its first Set only, so setting the same name
        /// twice still restores the pre-test value. A null entry stands for a variable that was
        /// unset.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        public readonly string Root;

        public TestEnv()
        {
            // Eight hex digits of a new GUID keep each test's root apart.
            Root = Path.Combine(Path.GetTempPath(), "obnelio-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Root);
            Set("HOME", Root);
            Set("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
            Set("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
            Set("OBNELIO_UPDATE_CHECK", "off");
            Set("OBNELIO_LICENSE_AUTOREFRESH", "off");
            Set("OBNELIO_APPROVAL_UI", "0");
            // Setting these to null removes them from the process, so values from the outer
            // environment cannot reach a test.
            foreach (string v in new[] { "OBNELIO_AUDIT_DIR", "OBNELIO_CHANGESETS_DIR", "OBNELIO_LICENSE_DIR", "OBNELIO_PROFILE",
                "OBNELIO_LICENSE_SERVER", "OBNELIO_UPDATE_URL", "TIA_PUBLICAPI_DIR", "OBNELIO_PLCSIM_API" })
                Set(v, null);
        }

        public string DataDir => Path.Combine(Root, ".local", "share", "ObneLio");

        public void Set(string name, string value)
        {
            if (!_saved.ContainsKey(name)) _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public string Write(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            // Creates the parent folders first, so relative may contain subfolders such as
            // plain/fill.json.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static readonly System.Text.StringBuilder ErrorLog = new System.Text.StringBuilder();

        /// <summary>Starts ObneLio.exe under Mono with this environment.</summary>
        public static Process Server(string arguments, bool redirectInput = false)
        {
            // Finds the executable from the location of the assembly that holds TiaTools.
            string exe = new Uri(typeof(TiaTools).Assembly.CodeBase).LocalPath;
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false, RedirectStandardInput = redirectInput,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            var p = Process.Start(psi);
            // Error lines arrive on another thread, and the lock guards the shared builder.
            // Standard output is redirected but left for the caller to read.
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (ErrorLog) ErrorLog.AppendLine(e.Data); };
            p.BeginErrorReadLine();
            return p;
        }

        public void Dispose()
        {
            foreach (var kv in _saved) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            // A failed delete is ignored so it cannot make the test fail.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
