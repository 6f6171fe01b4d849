/*
 * Manages a separate server process identified by its port. GetStatus, RequestStop and Kill all
 * start from the state record that HttpServerState.Read(port) returns, and they check its PID with
 * Alive. Listens probes the port over loopback, whoever owns it. Start launches the executable
 * with the port on the command line and the profile in an environment variable. RequestStop asks
 * the server to exit through a named event, and Kill ends the process outright and deletes the
 * state record. LogFile and TailLog read the newest log without blocking the process that writes
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ObneLio
{
    /// <summary>Starts, watches and stops the HTTP server process for the control program.</summary>
    internal static class ServerControl
    {
        public sealed class Status { public string Text; public bool Running; public bool Listening; }

        /// <summary>The newest server log file (the file of today when there is none yet).</summary>
        public static string LogFile
        {
            get
            {
                string dir = Log.DefaultDir;
                // Files are ordered by last write time, not by the date in their names, so the
                // most recently written log wins.
                string newest = Directory.Exists(dir) ? new DirectoryInfo(dir).GetFiles("obnelio-*.log")
                    .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault() : null;
                // With no folder or no matching file, the name is built from today's local date,
                // so the result may not exist yet; TailLog checks for that.
                return newest ?? Path.Combine(dir, "obnelio-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            }
        }

        public static Status GetStatus(int port)
        {
            HttpServerState state = HttpServerState.Read(port);
            bool running = state != null && Alive(state.Pid);
            bool listening = Listens(port);
            // There are four cases. Alive and listening, or alive and not yet listening, report
            // the PID. Not alive while the port still answers means another program holds it.
            // Neither gives "Stopped".
            string text = running
                ? (listening ? "Running (PID " + state.Pid + "), listening on " + state.Url : "Running (PID " + state.Pid + "), not listening yet")
                : (listening ? "Port " + port + " is in use by another program" : "Stopped");
            return new Status { Text = text, Running = running, Listening = listening };
        }

        /// <summary>The last lines of the server log.</summary>
        public static string TailLog(int lines)
        {
            try
            {
                string file = LogFile;
                if (!File.Exists(file)) return "";
                // The share flags let the open succeed while the server still has the file open
                // for writing or deletes it.
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                {
                    // Trailing newlines are trimmed so the last element is not empty. For example,
                    // "a\nb\nc\n" with lines=2 splits to [a,b,c], skips max(0,3-2)=1 and returns
                    // "b\r\nc". A lines value above the count skips nothing.
                    string[] all = sr.ReadToEnd().Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
                    return string.Join("\r\n", all.Skip(Math.Max(0, all.Length - lines)));
                }
            }
            catch (Exception e) { return "(cannot read the log: " + e.Message + ")"; }
        }

        /// <summary>Runs "exe --http --port N" with OBNELIO_PROFILE set, without a window.</summary>
        public static Process Start(string exe, int port, string profile)
        {
            if (!File.Exists(exe)) throw new FileNotFoundException("Server program not found: " + exe);
            var psi = new ProcessStartInfo(exe, "--http --port " + port)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe),
            };
            // An inherited OBNELIO_PROFILE is always overridden, and a null profile is passed as
            // an empty string.
            psi.EnvironmentVariables["OBNELIO_PROFILE"] = profile ?? "";
            return Process.Start(psi);
        }

        /// <summary>Sets the server's stop event and waits for it to exit; false when it could not be asked or did not stop.</summary>
        public static bool RequestStop(int port, TimeSpan timeout)
        {
            HttpServerState state = HttpServerState.Read(port);
            // If there is no record or no live process, there is nothing to stop, and that counts
            // as stopped.
            if (state == null || !Alive(state.Pid)) return true;
            try
            {
                // The event name is derived from the port, so this works only if the server
                // created that event.
                using (var stop = EventWaitHandle.OpenExisting(HttpServerState.StopEventName(port))) stop.Set();
            }
            catch (Exception e) when (e is WaitHandleCannotBeOpenedException || e is UnauthorizedAccessException || e is NotSupportedException)
            {
                // The process was not asked to stop, so the caller learns that waiting is
                // pointless.
                return false;
            }
            // If the process exits between the Alive check and here, GetProcessById throws
            // ArgumentException, which counts as stopped.
            try { using (var p = Process.GetProcessById(state.Pid)) return p.WaitForExit((int)timeout.TotalMilliseconds); }
            catch (ArgumentException) { return true; }
        }

        public static void Kill(int port)
        {
            HttpServerState state = HttpServerState.Read(port);
            if (state != null && Alive(state.Pid))
                using (var p = Process.GetProcessById(state.Pid)) { p.Kill(); p.WaitForExit(5000); }
            // The record is deleted even when no live process was found, which clears a stale
            // record.
            HttpServerState.Delete(port);
        }

        private static bool Alive(int pid)
        {
            // Any failure, such as an unknown PID or denied access, counts as not alive.
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch { return false; }
        }

        private static bool Listens(int port)
        {
            try
            {
                // The connect is capped at 500 ms. A refused connection surfaces as an exception
                // from Wait and yields false.
                using (var c = new TcpClient())
                    return c.ConnectAsync("127.0.0.1", port).Wait(500) && c.Connected;
            }
            catch { return false; }
        }
    }
}
