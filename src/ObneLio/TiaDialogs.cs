using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ObneLio
{
    // The TIA Portal API does not see user32 dialog windows: Openness calls
    // (including DeleteObject) and SCL compiles block on them indefinitely.
    // OpenDialog.Count stays 0 for the entire modal loop, so enumerate
    // top-level windows of the Portal process(es) directly.
    // WHAT/WHY/RELIANCE
    // - WHAT: detect visible owned modal dialogs of the TIA Portal host process.
    // - WHY: a tool call blocked by a hidden Portal dialog looks like a Portal
    //   hang; the watchdog still must interrupt the pipe wait.
    // - RELIANCE: current TIA Portal host process name and user32 window APIs;
    //   a renamed host or blocked enumeration falls back to no diagnostic.
    internal static class TiaDialogs
    {
        // Known, officially undocumented host executable. Openness invokes are
        // synchronously marshalled onto this process via dispatcher messages,
        // so an owned modal dialog freezes the interface-thread call.
        public const string PortalProcessName = "Siemens.Automation.Portal";

        /// <summary>
        /// GetWindow command that returns the owner window; a non-zero owner is what marks a window
        /// as Owned below.
        /// </summary>
        private const uint GW_OWNER = 4;

        /// <summary>
        /// Snapshot of one top-level window; Owned means it had an owner window when enumerated.
        /// </summary>
        internal sealed class Window
        {
            public int Pid;
            public string Title;
            public string Class;
            public bool Owned;
        }

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc cb, System.IntPtr lParam);
        /// <summary>
        /// Returning false from this callback would stop EnumWindows early, so every path in the
        /// lambda returns true.
        /// </summary>
        private delegate bool EnumWindowsProc(System.IntPtr hWnd, System.IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(System.IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(System.IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")]
        private static extern System.IntPtr GetWindow(System.IntPtr hWnd, uint cmd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(System.IntPtr hWnd, System.Text.StringBuilder s, int max);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(System.IntPtr hWnd, System.Text.StringBuilder s, int max);

        // Every visible top-level window owned by one of the given processes.
        // Order is unspecified; callers must not rely on it.
        // FailsWhen: user32 enumeration fails -> empty list.
        internal static List<Window> TopLevelWindows(ICollection<int> pids)
        {
            var result = new List<Window>();
            // Null or empty pid set yields an empty list without calling into user32.
            if (pids == null || pids.Count == 0) return result;
            try
            {
                // Enumeration is synchronous: the callback runs before EnumWindows returns, so
                // result is complete when returned.
                EnumWindows((h, lp) =>
                {
                    // A failure on one window skips only that window; enumeration continues with
                    // the next.
                    try
                    {
                        // Hidden windows cannot block the user, so they are never reported.
                        if (!IsWindowVisible(h)) return true;
                        uint pid;
                        GetWindowThreadProcessId(h, out pid);
                        // Window handles of other processes are dropped before any text or class
                        // lookup.
                        if (!pids.Contains((int)pid)) return true;
                        // Titles longer than the buffer are truncated by GetWindowText rather than
                        // failing.
                        var t = new System.Text.StringBuilder(512);
                        GetWindowText(h, t, t.Capacity);
                        var c = new System.Text.StringBuilder(256);
                        GetClassName(h, c, c.Capacity);
                        result.Add(new Window
                        {
                            Pid = (int)pid,
                            Title = t.ToString(),
                            Class = c.ToString(),
                            Owned = GetWindow(h, GW_OWNER) != System.IntPtr.Zero,
                        });
                    }
                    catch { }
                    return true;
                }, System.IntPtr.Zero);
            }
            catch { }
            // Any failure of the enumeration itself leaves whatever was collected so far, possibly
            // an empty list.
            return result;
        }

        // Recognizably-modal windows: #32770 OS dialogs (message boxes, open/
        // save pickers) and titled windows that are owned by another
        // window (TIA Portal popups are owned by the MainWindow). Untitled
        // windows are skipped.
        // Input order is preserved; this defines the "first" popup reported.
        internal static List<Window> Dialogs(IEnumerable<Window> windows)
        {
            // A window with a blank or whitespace title is never treated as a dialog, even if
            // owned or of class #32770.
            return windows.Where(w =>
                !string.IsNullOrWhiteSpace(w.Title) &&
                (w.Class == "#32770" || w.Owned)).ToList();
        }

        public static string Describe()
        {
            try
            {
            // Each Process object is disposed right after its Id is read, so no handles stay open.
            return Format(Dialogs(TopLevelWindows(
                Process.GetProcessesByName(PortalProcessName)
                    .Select(p => { using (p) { return p.Id; } }).ToList())));
            }
            catch { return ""; }
        }

        internal static string Format(List<Window> dialogs)
        {
            // Empty string, not null, so callers can append the result unchecked.
            if (dialogs == null || dialogs.Count == 0) return "";
            // At most five titles are listed; with 7 dialogs the text reads "7 dialogs: ..."
            // followed by five entries and ", ...".
            var titles = dialogs.Take(5).Select(d => "'" + Trim(d.Title) + "' (TIA PID " + d.Pid + ")")
                                .ToList();
            return "TIA Portal shows " + (dialogs.Count == 1 ? "a dialog: " : dialogs.Count + " dialogs: ") +
                   string.Join(", ", titles) + (dialogs.Count > 5 ? ", ..." : "") +
                   ". Answer or close it in TIA Portal.";
        }

        private static string Trim(string s)
        {
            // Newlines are flattened so a multi-line dialog title stays on one line of the
            // message.
            s = (s ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
            // The cut is 80 characters plus "...", so an 81-character title becomes 83 characters.
            return s.Length > 80 ? s.Substring(0, 80) + "..." : s;
        }
    }
}
