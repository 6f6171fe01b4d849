/*
 * Shows a top-most approval window for one pending tool call, and accepts an approval only when
 * low-level mouse or keyboard hooks have recorded a recent, non-injected input on the Approve
 * button. When the request asks for it, the code also requires the Windows password of the account
 * the process runs as. ApprovalWindowPrompt owns a dedicated STA thread with its own message loop,
 * creates one ApprovalForm per request id there, and marshals every Show and Dismiss onto that
 * thread. The form installs its hooks on Load, and the hook callbacks stamp tick counts that
 * OnApprove compares with NativeInput.Now within a 1500 ms window. A decision goes to the caller's
 * callback, which returns null to accept it or an error text that keeps the window open.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using ObneLio.Governance.ChangeSets;
using Timer = System.Windows.Forms.Timer;

namespace ObneLio
{
    /// <summary>
    /// Approval window: an AI client asked ObneLio to run a call the policy marks, and now waits
    /// (up to the request deadline). Approval is accepted only from a physical mouse click / key press on
    /// this window (verified with low-level input hooks), and - when the request requires it - only with
    /// the user's Windows credentials verified against the local account.
    /// </summary>
    internal sealed class ApprovalForm : Form
    {
        readonly ApprovalRequest _req;
        /// <summary>
        /// Receives each decision. A null return means it was accepted and the window closes; any
        /// other string is shown in the status label and the window stays open for another try.
        /// </summary>
        readonly Func<ApprovalDecision, string> _decide;
        readonly Button _approve;
        readonly Button _reject;
        readonly Label _status;
        readonly Timer _timer;
        /// <summary>
        /// Set at construction, so the arm delay counts from when the form object is built, not
        /// from when it first appears.
        /// </summary>
        readonly DateTime _shownAt = DateTime.UtcNow;
        const int ArmDelayMs = 1500;      // ignore input that arrives only a moment after the window opens
        /// <summary>
        /// Maximum age in NativeInput.Now milliseconds of the recorded physical event when
        /// OnApprove runs. For example, an event stamped 10 000 with an approve at 10 040 is 40 ms
        /// old and passes, while one stamped 8 000 is 2 040 ms old and fails.
        /// </summary>
        const int PhysicalWindowMs = 1500;

        IntPtr _mouseHook, _keyHook;
        /// <summary>
        /// The delegates are kept in fields so the garbage collector cannot reclaim them while the
        /// native hooks still hold pointers to them.
        /// </summary>
        NativeInput.HookProc _mouseProc, _keyProc;
        long _lastPhysicalMouseDown;      // tick of a physical left-button event seen while open
        /// <summary>
        /// Screen coordinates from the hook, compared later with the button's screen rectangle.
        /// </summary>
        Point _lastPhysicalMousePoint;
        long _lastPhysicalKey;            // tick of a physical keyboard event seen while open
        int _lastPhysicalVk;
        /// <summary>
        /// Set only after the callback accepted a decision; from then on it blocks any further
        /// approve or reject on this window.
        /// </summary>
        bool _decided;
        public bool DismissedByServer;

        public ApprovalForm(ApprovalRequest req, Func<ApprovalDecision, string> decide)
        {
            _req = req;
            _decide = decide;
            Text = "ObneLio - approval required: " + req.Tool;
            TopMost = true;
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 720);
            MinimumSize = new Size(640, 480);
            ShowInTaskbar = true;
            Font = new Font("Segoe UI", 9.5f);

            // Six rows: the intro and header size to their text, the arguments and preview boxes
            // split the leftover height 30 to 70, and the link and button rows size to their
            // content.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 6 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(new Label
            {
                Text = "An AI client asks ObneLio to run a call that your policy marks as '" + req.Kind +
                       "' (require_approval). Nothing has been executed yet. If you approve, ObneLio runs exactly this call once.",
                AutoSize = true, MaximumSize = new Size(850, 0), Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            });

            // A missing client shows "?", a missing project shows "(none)", and the expiry is
            // shown in local time.
            var head = new Label
            {
                Text = "Tool: " + req.Tool + "    Kind: " + req.Kind + "\r\nClient: " + (req.Client ?? "?") +
                       "\r\nProject: " + (req.Project ?? "(none)") + "\r\nChange set: " + req.Id +
                       "    Expires: " + req.ExpiresUtc.ToLocalTime().ToString("HH:mm:ss") +
                       (req.NeedsCredentials ? "\r\nApproval of this kind needs your Windows password." : ""),
                AutoSize = true, Margin = new Padding(0, 0, 0, 6)
            };
            root.Controls.Add(head);

            root.Controls.Add(Box("Arguments (secrets hidden)", req.ArgsText));
            root.Controls.Add(Box("Preview: current state of the targets / intended change", req.PreviewText ?? "(no preview)"));

            // The link is enabled only if the report file exists at the moment the window is
            // built.
            var link = new LinkLabel
            {
                Text = "Open the HTML diff report", AutoSize = true, Margin = new Padding(0, 6, 0, 6),
                Enabled = req.ReportPath != null && File.Exists(req.ReportPath)
            };
            link.LinkClicked += (s, e) =>
            {
                // Opens the report through the shell so the default handler for its file type is
                // used; a failure is shown in the status label instead of escaping the event
                // handler.
                try { Process.Start(new ProcessStartInfo(req.ReportPath) { UseShellExecute = true }); }
                catch (Exception ex) { _status.Text = ex.Message; }
            };
            root.Controls.Add(link);

            var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            _reject = new Button { Text = "Reject", AutoSize = true, Padding = new Padding(10, 4, 10, 4) };
            // Approve starts disabled and is enabled by the timer once the arm delay has passed.
            _approve = new Button { Text = "Approve and run", AutoSize = true, Padding = new Padding(10, 4, 10, 4), Enabled = false };
            _status = new Label { AutoSize = true, ForeColor = Color.DarkRed, Margin = new Padding(0, 10, 12, 0), MaximumSize = new Size(560, 0) };
            actions.Controls.Add(_reject);
            actions.Controls.Add(_approve);
            actions.Controls.Add(_status);
            root.Controls.Add(actions);

            Controls.Add(root);
            // With no accept button, Enter does not trigger Approve as a default action;
            // CancelButton makes Escape press Reject.
            AcceptButton = null;
            CancelButton = _reject;

            _approve.Click += (s, e) => OnApprove();
            // Rejecting needs no hook evidence or credentials, but it still goes through Finish so
            // the callback decides whether it is accepted.
            _reject.Click += (s, e) => Finish(new ApprovalDecision { Approved = false, PhysicalInput = true, User = WindowsUser(), How = "rejected in the approval window" });

            // count-down / expiry
            _timer = new Timer { Interval = 500 };
            _timer.Tick += (s, e) =>
            {
                // Ticks come every 500 ms, so Approve is enabled on the first tick at or after
                // 1500 ms since construction.
                if (!_approve.Enabled && (DateTime.UtcNow - _shownAt).TotalMilliseconds >= ArmDelayMs)
                    _approve.Enabled = true;
                // This step runs after the arm check in the same tick, so once the deadline has
                // passed the button ends every tick disabled.
                if (DateTime.UtcNow > _req.ExpiresUtc)
                {
                    _status.Text = "Expired.";
                    _approve.Enabled = false;
                }
            };
            _timer.Start();

            // Hooks are installed on Load so they belong to the UI thread, whose message loop
            // delivers the hook callbacks.
            Load += (s, e) => InstallHooks();
            // Focus starts on Reject, so a stray Enter or Space reaches Reject rather than
            // Approve.
            Shown += (s, e) => _reject.Focus();
            // Hooks are removed and the timer stopped once the window is gone, whether it closed
            // after a decision or through Dismiss.
            FormClosed += (s, e) => { RemoveHooks(); _timer.Stop(); };
            FormClosing += (s, e) => { };
        }

        /// <summary>
        /// Builds a titled, read-only, monospace text box, and null text shows empty. Line endings
        /// are normalised so lone LF becomes a line break without doubling CRLF: "a\r\nb\nc"
        /// becomes "a\nb\nc" and then "a\r\nb\r\nc".
        /// </summary>
        static System.Windows.Forms.Control Box(string title, string text)
        {
            return new GroupBox
            {
                Text = title, Dock = DockStyle.Fill, Padding = new Padding(6),
                Controls = { new TextBox
                {
                    Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                    Dock = DockStyle.Fill, Font = new Font("Consolas", 9f),
                    Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
                } }
            };
        }

        /// <summary>
        /// Returns the full account name of the process identity, falling back to the plain user
        /// name if the Windows identity cannot be read.
        /// </summary>
        static string WindowsUser()
        {
            try { return WindowsIdentity.GetCurrent().Name; } catch { return Environment.UserName; }
        }

        /// <summary>
        /// Runs from the Approve click event and checks, after the fact, that a physical event on
        /// the button caused it.
        /// </summary>
        void OnApprove()
        {
            if (_decided) return;
            long now;
            // Without the kernel tick count (Mono) no input can be proven physical: fail closed.
            try { now = NativeInput.Now(); }
            catch (Exception ex) { _status.Text = "Input check unavailable (" + ex.Message + "): approval is not possible."; return; }
            // Screen coordinates, matching the point the mouse hook records.
            var rect = _approve.RectangleToScreen(_approve.ClientRectangle);
            // A click counts only if the latest physical left-button event is at most
            // PhysicalWindowMs old and lies inside the button. A zero stamp means none was seen or
            // the latest one was injected; if the hooks failed to install the stamps stay zero, so
            // approval is refused.
            bool clicked = _lastPhysicalMouseDown > 0 && now - _lastPhysicalMouseDown <= PhysicalWindowMs &&
                           rect.Contains(_lastPhysicalMousePoint);
            // 13 and 32 are the Enter and Space virtual-key codes; the key path also requires that
            // Approve itself holds the focus.
            bool keyed = _lastPhysicalKey > 0 && now - _lastPhysicalKey <= PhysicalWindowMs &&
                         (_lastPhysicalVk == 13 || _lastPhysicalVk == 32) && _approve.Focused;
            if (!clicked && !keyed)
            {
                _status.Text = "Not accepted: click 'Approve and run' with the mouse (or press Space on it). Programmatic or injected input is ignored.";
                return;
            }
            var d = new ApprovalDecision { Approved = true, PhysicalInput = true, User = WindowsUser(), How = clicked ? "physical mouse click" : "physical key press" };

            // The credential prompt runs only after the physical-input check passed. Cancelling or
            // failing it leaves the window open with the reason shown.
            if (_req.NeedsCredentials)
            {
                string user, why;
                // Blocks here on a dialog owned by this window and, on success, returns the
                // verified account name, which replaces the process user in the decision.
                if (!CredentialCheck.Verify(Handle, "ObneLio approval: " + _req.Tool + " (" + _req.Kind + ")", out user, out why))
                {
                    _status.Text = "Not approved: " + why;
                    return;
                }
                d.CredentialsVerified = true;
                d.User = user;
                d.How += " + Windows credentials";
            }
            Finish(d);
        }

        /// <summary>
        /// Shared end point for approve and reject. Exceptions from the callback are turned into
        /// status text, so a failing callback never closes the window.
        /// </summary>
        void Finish(ApprovalDecision d)
        {
            if (_decided) return;
            string err;
            try { err = _decide(d); }
            catch (Exception ex) { err = ex.Message; }
            if (err != null)
            {
                _status.Text = err;
                return;
            }
            // Set before Close so any later event on this window is turned away by the guards in
            // OnApprove and here.
            _decided = true;
            Close();
        }

        // ---- physical-input proof ------------------------------------------
        void InstallHooks()
        {
            // A failure only sets the status text. The tick fields then stay zero, so OnApprove
            // refuses every approval.
            try
            {
                // Module handle of the running executable, passed as hMod for the low-level hooks.
                var mod = NativeInput.GetModuleHandle(null);
                _mouseProc = MouseProc;
                _keyProc = KeyProc;
                // Thread id 0 makes these global low-level hooks that see input for the whole
                // desktop, not just this window.
                _mouseHook = NativeInput.SetWindowsHookEx(NativeInput.WH_MOUSE_LL, _mouseProc, mod, 0);
                _keyHook = NativeInput.SetWindowsHookEx(NativeInput.WH_KEYBOARD_LL, _keyProc, mod, 0);
                // A zero handle means that hook could not be set; the last Win32 error gives the
                // reason.
                if (_mouseHook == IntPtr.Zero || _keyHook == IntPtr.Zero)
                    _status.Text = "Input check unavailable (" + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message + "): approval is not possible.";
            }
            catch (Exception ex)
            {
                _status.Text = "Input check unavailable: " + ex.Message;
            }
        }

        /// <summary>
        /// Each handle is unhooked at most once and then reset, so a second call does nothing.
        /// </summary>
        void RemoveHooks()
        {
            if (_mouseHook != IntPtr.Zero)
            {
                NativeInput.UnhookWindowsHookEx(_mouseHook);
                _mouseHook = IntPtr.Zero;
            }
            if (_keyHook != IntPtr.Zero)
            {
                NativeInput.UnhookWindowsHookEx(_keyHook);
                _keyHook = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Called on the UI thread for each mouse event on the desktop before it reaches its target
        /// window, so the stamp is in place when the button's Click handler calls OnApprove.
        /// </summary>
        IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code must be passed on without processing.
            if (code >= 0)
            {
                int msg = wParam.ToInt32();
                // Both down and up are stamped; the button's Click fires on the up, so the up
                // stamp is the one OnApprove usually sees.
                if (msg == NativeInput.WM_LBUTTONDOWN || msg == NativeInput.WM_LBUTTONUP)
                {
                    var ms = (NativeInput.MSLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeInput.MSLLHOOKSTRUCT));
                    // These flags mark events injected by software, including from lower-integrity
                    // processes.
                    bool injected = (ms.flags & (NativeInput.LLMHF_INJECTED | NativeInput.LLMHF_LOWER_IL_INJECTED)) != 0;
                    if (!injected)
                    {
                        _lastPhysicalMouseDown = NativeInput.Now();
                        _lastPhysicalMousePoint = new Point(ms.pt.x, ms.pt.y);
                    }
                    else
                        _lastPhysicalMouseDown = 0; // injected input invalidates a pending physical click
                }
            }
            // Every event is passed on, so the hook only observes and never blocks input.
            return NativeInput.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        /// <summary>
        /// Keyboard counterpart of MouseProc. Each non-injected key event records its virtual-key
        /// code and tick, and an injected key clears the stamp.
        /// </summary>
        IntPtr KeyProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code >= 0)
            {
                var k = (NativeInput.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(NativeInput.KBDLLHOOKSTRUCT));
                bool injected = (k.flags & (NativeInput.LLKHF_INJECTED | NativeInput.LLKHF_LOWER_IL_INJECTED)) != 0;
                if (!injected)
                {
                    _lastPhysicalKey = NativeInput.Now();
                    _lastPhysicalVk = (int)k.vkCode;
                }
                else _lastPhysicalKey = 0;
            }
            return NativeInput.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }
    }

    /// <summary>Shows the approval windows on one STA UI thread of their own, one window per request id.</summary>
    internal sealed class ApprovalWindowPrompt : IApprovalPrompt
    {
        /// <summary>
        /// Keyed by request id, ignoring case. Only the UI thread reads or changes it, through
        /// OnUi.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, ApprovalForm> _forms =
            new System.Collections.Generic.Dictionary<string, ApprovalForm>(StringComparer.OrdinalIgnoreCase);   // UI thread only
        readonly object _start = new object();
        System.Windows.Forms.Control _ui;
        /// <summary>
        /// Set once if the UI thread cannot start and never reset, so later calls keep reporting
        /// the same reason.
        /// </summary>
        string _uiError;

        /// <summary>
        /// Checks that a desktop exists, then starts the UI thread on the first success. On Unix it
        /// only checks that DISPLAY is set; elsewhere it checks that the process is interactive.
        /// </summary>
        public bool IsAvailable(out string why)
        {
            why = Environment.OSVersion.Platform == PlatformID.Unix
                ? (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ? "there is no desktop (DISPLAY is not set)" : null)
                : (Environment.UserInteractive ? null : "the server does not run on an interactive desktop");
            // The lock makes concurrent first callers start at most one UI thread. Later callers
            // see _ui or _uiError set and skip StartUi.
            if (why == null) { lock (_start) if (_ui == null && _uiError == null) StartUi(); why = _uiError; }
            return why == null;
        }

        /// <summary>
        /// Creates the thread that owns every approval window and blocks until that thread reports
        /// success or failure.
        /// </summary>
        void StartUi()
        {
            var ready = new System.Threading.ManualResetEvent(false);
            var t = new System.Threading.Thread(() =>
            {
                // Forcing the handle makes the hidden control a usable BeginInvoke target bound to
                // this thread.
                try { var c = new System.Windows.Forms.Control(); c.CreateControl(); _ = c.Handle; _ui = c; }
                catch (Exception e) { _uiError = "the approval window cannot start: " + e.Message; }
                ready.Set();
                // The message loop runs with no main form and keeps dispatching for all approval
                // windows. IsBackground lets the process exit while it is still running.
                if (_ui != null) Application.Run();
            }) { Name = "Approval window", IsBackground = true };
            // WinForms windows and the credential dialog need a single-threaded apartment.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // Waiting here guarantees that _ui or _uiError is set when IsAvailable reads it.
            ready.WaitOne();
        }

        /// <summary>
        /// Queues the action on the UI thread and returns at once. An unavailable UI throws to the
        /// caller, while an exception inside the action is only logged.
        /// </summary>
        void OnUi(Action a)
        {
            string why;
            if (!IsAvailable(out why)) throw new InvalidOperationException(why);
            _ui.BeginInvoke((MethodInvoker)(() => { try { a(); } catch (Exception e) { Log.Write("Approval window: " + e.Message); } }));
        }

        /// <summary>
        /// Returns before the window exists; the decision arrives later through decide on the UI
        /// thread.
        /// </summary>
        public void Show(ApprovalRequest req, Func<ApprovalDecision, string> decide)
        {
            OnUi(() =>
            {
                var f = new ApprovalForm(req, decide);
                // Removes the entry only if it still maps to this form, so a newer window shown
                // under the same id is not dropped when the older one closes.
                f.FormClosed += (s, e) => { ApprovalForm cur; if (_forms.TryGetValue(req.Id, out cur) && cur == f) _forms.Remove(req.Id); };
                // A second request with the same id replaces the map entry but leaves the earlier
                // window open.
                _forms[req.Id] = f;
                f.Show();
                f.Activate();
            });
        }

        /// <summary>
        /// Closes the window for the id without a decision; an unknown or already closed id is
        /// ignored.
        /// </summary>
        public void Dismiss(string id)
        {
            OnUi(() =>
            {
                ApprovalForm f;
                if (!_forms.TryGetValue(id, out f)) return;
                _forms.Remove(id);
                // The entry is removed before Close, so the FormClosed handler from Show finds
                // nothing to remove.
                f.DismissedByServer = true;
                f.Close();
            });
        }
    }

    /// <summary>Low-level keyboard/mouse hook declarations.</summary>
    internal static class NativeInput
    {
        /// <summary>
        /// Hook type ids, mouse messages and injection flags, as passed to and reported by the
        /// Win32 hook API.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13;
        public const int WH_MOUSE_LL = 14;
        public const int WM_LBUTTONDOWN = 0x0201;
        public const int WM_LBUTTONUP = 0x0202;
        public const uint LLMHF_INJECTED = 1;
        public const uint LLMHF_LOWER_IL_INJECTED = 2;
        public const uint LLKHF_INJECTED = 0x10;
        public const uint LLKHF_LOWER_IL_INJECTED = 2;

        /// <summary>
        /// Signature that native code calls for each hook event; lParam points at the matching
        /// struct below.
        /// </summary>
        public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int x; public int y; }

        /// <summary>
        /// Sequential layout mirrors the Win32 struct so Marshal.PtrToStructure can read it from
        /// lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct MSLLHOOKSTRUCT
        {
            public POINT pt;
            public uint mouseData;
            public uint flags;
            public uint time;
            public IntPtr extra;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct KBDLLHOOKSTRUCT
        {
            public uint vkCode;
            public uint scanCode;
            public uint flags;
            public uint time;
            public IntPtr extra;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetWindowsHookEx(int idHook, HookProc fn, IntPtr hMod, uint threadId);
        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")]
        public static extern IntPtr CallNextHookEx(IntPtr hhk, int code, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr GetModuleHandle(string name);
        [DllImport("kernel32.dll")]
        static extern ulong GetTickCount64();
        /// <summary>
        /// Milliseconds since system start. The unsigned value is reinterpreted as long, and the
        /// hook stamps and OnApprove read this same clock.
        /// </summary>
        public static long Now()
        {
            return unchecked((long)GetTickCount64());
        }
    }

    /// <summary>
    /// Windows credential prompt + LogonUser check: Windows accepted the password,
    /// and the credential was for the same account ObneLio runs as.
    /// </summary>
    internal static class CredentialCheck
    {
        const int CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200;
        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CREDUI_INFO
        {
            public int cbSize;
            public IntPtr hwndParent;
            public string pszMessageText;
            public string pszCaptionText;
            public IntPtr hbmBanner;
        }

        [DllImport("credui.dll", CharSet = CharSet.Unicode)]
        static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO info, int authError, ref uint authPackage,
            IntPtr inBuf, uint inSize, out IntPtr outBuf, out uint outSize, ref bool save, int flags);
        [DllImport("credui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr buf, uint size,
            System.Text.StringBuilder user, ref int userLen, System.Text.StringBuilder domain, ref int domainLen,
            System.Text.StringBuilder password, ref int passwordLen);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool LogonUser(string user, string domain, string password, int logonType, int provider, out IntPtr token);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("ole32.dll")]
        static extern void CoTaskMemFree(IntPtr p);

        /// <summary>
        /// Shows the Windows credential dialog owned by owner, unpacks the entered name and
        /// password, and logs on with them. It succeeds only if the resulting account SID equals
        /// the process's; on false, why holds the reason and user stays null.
        /// </summary>
        public static bool Verify(IntPtr owner, string caption, out string user, out string why)
        {
            user = null;
            why = null;
            var info = new CREDUI_INFO
            {
                cbSize = Marshal.SizeOf(typeof(CREDUI_INFO)), hwndParent = owner,
                pszCaptionText = "ObneLio approval", pszMessageText = caption + "\nConfirm with your Windows password."
            };
            uint pkg = 0;
            bool save = false;
            IntPtr outBuf;
            uint outSize;
            // The enumerate-current-user flag offers the signed-in account in the dialog. No input
            // buffer is passed, and saving is off.
            var code = CredUIPromptForWindowsCredentials(ref info, 0, ref pkg, IntPtr.Zero, 0, out outBuf, out outSize, ref save, CREDUIWIN_ENUMERATE_CURRENT_USER);
            // A result of 1223 gets its own cancel message; any other non-zero result is reported
            // with its number.
            if (code == 1223)
            {
                why = "credential prompt cancelled";
                return false;
            }
            if (code != 0)
            {
                why = "credential prompt failed (" + code + ")";
                return false;
            }
            try
            {
                // Each field buffer holds up to 256 characters; the lengths are passed in and
                // updated by the call.
                const int max = 256;
                var u = new System.Text.StringBuilder(max);
                var d = new System.Text.StringBuilder(max);
                var p = new System.Text.StringBuilder(max);
                int ul = max, dl = max, pl = max;
                if (!CredUnPackAuthenticationBuffer(0, outBuf, outSize, u, ref ul, d, ref dl, p, ref pl))
                {
                    why = "could not read the credentials";
                    return false;
                }
                string account = u.ToString(), domain = d.ToString();
                if (domain.Length == 0 && account.Contains("\\"))
                {
                    domain = account.Substring(0, account.IndexOf('\\'));
                    account = account.Substring(account.IndexOf('\\') + 1);
                }
                IntPtr token;
                // "." selects the local account database when no domain is known; an interactive
                // logon makes Windows check the password.
                if (!LogonUser(account, domain.Length == 0 ? "." : domain, p.ToString(), LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    why = "Windows did not accept the credentials (" + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message + ")";
                    return false;
                }
                try
                {
                    using (var gotIdentity = new WindowsIdentity(token))
                    using (var expected = WindowsIdentity.GetCurrent())
                    {
                        // Compares SIDs, so the same account written differently still matches,
                        // while a different valid account is refused.
                        if (gotIdentity.User != expected.User)
                        {
                            why = "the credentials belong to " + gotIdentity.Name + ", not to " + expected.Name + " (the account ObneLio runs as)";
                            return false;
                        }
                        user = gotIdentity.Name;
                        return true;
                    }
                }
                finally { CloseHandle(token); }
            }
            finally
            {
                // Frees the dialog's buffer on every path after the prompt succeeded, including
                // the early returns.
                if (outBuf != IntPtr.Zero) CoTaskMemFree(outBuf);
            }
        }
    }
}
