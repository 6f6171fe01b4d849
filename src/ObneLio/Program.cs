/*
 * Process entry point. It answers --version directly, then sends console output to stderr and
 * handles legacy environment, data folder and trial state. Messages from those steps are collected
 * first and written once the log is initialised. After that it installs the Openness resolver and
 * calls Run in a separate frame. Run handles a support bundle or a tool description, or parses the
 * arguments and starts the MCP server over stdio or HTTP.
 */
using System;
using System.IO;
using ObneLio.Governance;
using ObneLio.Updates;
using ObneLio.Legacy;

namespace ObneLio
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // This is checked before the output redirect, so the version goes to standard output.
            if (args.Length == 1 && (args[0] == "--version" || args[0] == "-v"))
            {
                Console.WriteLine("ObneLio " + AppInfo.Version);
                return 0;
            }
            // From here, Console.Write output goes to stderr.
            Console.SetOut(Console.Error);
            System.Collections.Generic.List<string> legacyMessages = LegacyNames.ImportEnvironment();
            LegacyNames.MigrationReport legacyFolderMigration = null;
            // A failed migration is recorded as a message and does not stop startup.
            try { legacyFolderMigration = LegacyNames.MigrateDataFolders(DateTime.Now); }
            catch (Exception e) { legacyMessages.Add("Data folder migration failed: " + e.Message); }
            // The old trial state (also what the migration brought over) goes; the registry only
            // when the licence folder is not overridden, as for the trial clock.
            foreach (string removed in Licensing.LegacyTrial.Cleanup(Licensing.LicensePaths.LicenseDir,
                string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("OBNELIO_LICENSE_DIR"))))
                legacyMessages.Add("Removed the demo trial state of an earlier version: " + removed);
            // The messages buffered above are written only after this call.
            Log.Init();
            Log.Write("ObneLio " + AppInfo.Version + " starting, PID " + System.Diagnostics.Process.GetCurrentProcess().Id);
            foreach (string message in legacyMessages) Log.Write(message);
            if (legacyFolderMigration != null)
                foreach (string message in legacyFolderMigration.Messages) Log.Write(message);
            try { OpennessResolver.Install(); Log.Write("Openness API dir: " + OpennessResolver.ApiDir); }
            catch (Exception e) { Log.Write("Openness resolver failed: " + e); }
            // Any exception escaping Run is logged as fatal and gives exit code 1.
            try { return Run(args); }
            catch (Exception e) { Log.Write("Fatal: " + e); return 1; }
        }

        // Separate frame so Openness assemblies are resolved after the resolver is installed.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int Run(string[] args)
        {
            // Recognised only as the first argument, and handled before the work folder switch and
            // argument parsing.
            if (args.Length > 0 && args[0] == "--support-bundle")
            {
                var r = SupportBundle.Default().Create();
                Log.Write("Support bundle created: " + r.Path + " (" + r.Bytes + " bytes, " + r.Redactions + " redactions). Review it before sending it to support.");
                return 0;
            }
            try
            {
                // If the folder cannot be created or entered, this is logged and the process keeps
                // its current directory.
                string w = AppPaths.WorkDir;
                Directory.CreateDirectory(w);
                Environment.CurrentDirectory = w;
            }
            catch (Exception e) { Log.Write("Could not switch to the work folder: " + e.Message); }
            bool http = false;
            int port = 8765;
            string bind = "127.0.0.1";
            bool describeTools = false;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a == "--http") { http = true; continue; }
                if (a == "--describe-tools") { describeTools = true; continue; }
                // The port is taken only when the next argument parses to 1 through 65535. With
                // "--port 70000", both "--port" and "70000" are logged as unknown.
                if (a == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) && p > 0 && p < 65536) { port = p; i++; continue; }
                // The next argument is taken verbatim as the bind address, with no validation.
                if (a == "--bind" && i + 1 < args.Length) { bind = args[++i]; continue; }
                Log.Write("Unknown argument ignored: " + a);
            }
            if (describeTools)
            {
                Environment.SetEnvironmentVariable("OBNELIO_LICENSE_AUTOREFRESH", "off");
                var dw = new OpennessWorker();
                string json = dw.Invoke<string>(() => new TiaTools().DescribeTools().ToString(Newtonsoft.Json.Formatting.Indented));
                // Writes straight to the real standard output, bypassing the earlier redirect, as
                // UTF-8 without a BOM.
                var o = new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false));
                o.Write(json); o.Flush();
                return 0;
            }
            // The policy must be active before any session or TIA attachment starts.
            PolicyStore.EnsureDefaultAtStartup(Log.Write);
            var worker = new OpennessWorker();
            // TiaTools is constructed on the worker, and AttachWorker then lets it post further
            // work to that same worker.
            var tools = worker.Invoke<TiaTools>(() => new TiaTools());
            tools.AttachWorker(f => worker.Post(f));
            var server = new McpServer(tools, worker);
            UpdateNotifier.Start();
            // In HTTP mode the transport's return value becomes the exit code; otherwise the
            // server runs and then 0 is returned.
            if (http) return new HttpTransport(server, bind, port, null).Run();
            server.Run();
            return 0;
        }
    }
}
