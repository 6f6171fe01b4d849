/*
 * Builds a tabbed desktop control panel with eight tabs: tool profile, HTTP server, API keys,
 * license, audit, policies, change sets and updates. The profile tab writes OBNELIO_PROFILE into
 * discovered client config files. The server tab starts and stops a local HTTP server process and
 * tails its log. The other tabs browse the license state, audit log, machine policy and recorded
 * change sets, and check for updates. The constructor calls each Build...Tab method, which stores
 * its controls in fields; the Load handler then fills every tab and starts the 2-second server
 * poll and the update checks. Network and process work runs on Task.Run and returns to the UI
 * thread through BeginInvoke or a synchronization-context continuation, and rollback and approval
 * reminders are sent over a named pipe to a running server process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

using ObneLio.Licensing;

namespace ObneLio.Control
{
    /// <summary>ObneLio Control: tool profile, Claude config files, HTTP server start/stop.</summary>
    sealed class MainForm : Form
    {
        // ---------- License tab ----------

        TabPage BuildLicenseTab()
        {
            // Builds the license page. Only its controls are created here; their content comes
            // from RefreshLicense, which the form's Load handler calls. Row 3, the two lists, is
            // the only row sized by percent, so it takes all height left after the auto-sized
            // rows.
            var page = new TabPage("License");
            var top = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 6 };
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            // The summary line is written by RefreshLicense. A MaximumSize width of 900 with
            // height 0 makes the auto-sized label wrap at 900 pixels instead of widening the page.
            _licSummary = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8),
            };
            top.Controls.Add(_licSummary);

            var mid = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            mid.Controls.Add(new Label { Text = "Machine ID:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            // Holds state.MachineId after each RefreshLicense. BuyLicense reads this text to build
            // the shop URL, so the URL carries an empty ID until a refresh has filled it.
            _machineBox = new TextBox { ReadOnly = true, Width = 220, Font = new Font(FontFamily.GenericMonospace, 10f) };
            mid.Controls.Add(_machineBox);
            var copyId = new Button { Text = "Copy", AutoSize = true };
            copyId.Click += (s, e) =>
            {
                // Clipboard access can fail while another process holds the clipboard open. The
                // error is shown in a message box instead of escaping the click handler.
                try { Clipboard.SetText(_machineBox.Text); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            mid.Controls.Add(copyId);
            mid.Controls.Add(new Label
            {
                Text = "Buy online (Buy license), or send this ID to the vendor to get a license file.",
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(8, 7, 0, 0),
            });
            top.Controls.Add(mid);

            // Details take 55 percent of the width and the module list 45 percent. Both lists are
            // filled by RefreshLicense.
            var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0, 8, 0, 0) };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            _licDetails = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            _licDetails.Columns.Add("Item", 140);
            _licDetails.Columns.Add("Value", 360);
            split.Controls.Add(_licDetails, 0, 0);

            _licModules = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            _licModules.Columns.Add("Module", 110);
            _licModules.Columns.Add("Tier", 80);
            _licModules.Columns.Add("Status", 140);
            split.Controls.Add(_licModules, 1, 0);
            top.Controls.Add(split);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            var import = new Button { Text = "Import license file...", AutoSize = true };
            import.Click += (s, e) => ImportLicense();
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (s, e) => RefreshLicense();
            var buy = new Button { Text = "Buy license...", AutoSize = true };
            buy.Click += (s, e) => BuyLicense();
            var activate = new Button { Text = "Activate key...", AutoSize = true };
            activate.Click += (s, e) => ActivateKey();
            _unlinkButton = new Button { Text = "Unlink this PC", AutoSize = true };
            _unlinkButton.Click += (s, e) => UnlinkThisPc();
            buttons.Controls.Add(buy);
            buttons.Controls.Add(activate);
            buttons.Controls.Add(_unlinkButton);
            var trial = new Button { Text = "Start demo trial...", AutoSize = true };
            trial.Click += (s, e) => StartTrial();
            buttons.Controls.Add(trial);
            buttons.Controls.Add(import);
            buttons.Controls.Add(refresh);
            var bundle = new Button { Text = "Support bundle...", AutoSize = true };
            bundle.Click += (s, e) => CreateSupportBundle();
            buttons.Controls.Add(bundle);
            _onlineBusy = new Label { AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(6, 8, 0, 0) };
            buttons.Controls.Add(_onlineBusy);
            // The buttons that RunOnline and the trial code request disable while a network call
            // is in flight, so a second online request cannot start on top of the first. Refresh
            // and Support bundle are not in this array and stay usable during a request.
            _onlineButtons = new[] { buy, activate, _unlinkButton, import, trial };
            top.Controls.Add(buttons);

            // The folder path is read once, when the tab is built; later changes to
            // LicensePaths.LicenseDir do not update this label.
            top.Controls.Add(new Label
            {
                Text = "License folder: " + LicensePaths.LicenseDir
                    + ". A running ObneLio server picks up an imported license on its next tool call (the client gets tools/list_changed);"
                    + " otherwise reconnect tia-v21 in Claude.",
                AutoSize = true,
                MaximumSize = new Size(900, 0),
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 6, 0, 0),
            });

            page.Controls.Add(top);
            return page;
        }

        /// <summary>
        /// Builds the support bundle by running the installed ObneLio.exe --support-bundle,
        /// then shows the file in Explorer or an error. Never loads the license file or any
        /// secret into this process.
        /// </summary>
        void CreateSupportBundle()
        {
            // Nothing runs until the user has confirmed. The text tells the user what goes into
            // the zip, so it must be kept in step with what ObneLio.exe --support-bundle actually
            // collects.
            var choice = MessageBox.Show(this,
                "Create a support bundle (one zip file in %LOCALAPPDATA%\\ObneLio\\support)?\n\n"
                + "It contains: ObneLio/Windows/.NET/Openness versions, license id, tier and expiry (not the license file or the key), "
                + "OBNELIO_* settings with secrets masked, the machine policy, the number of API keys, the last 200 audit records "
                + "(without arguments, objects or project) and the logs of the last 3 days.\n\n"
                + "Paths, project names, user and machine name and e-mail addresses are replaced by placeholders. Block and tag names inside log messages are not. "
                + "Nothing is uploaded: review the zip and send it to support yourself.",
                "ObneLio support bundle", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            // Cancel, or closing the box, leaves without starting any process.
            if (choice != DialogResult.OK)
            {
                return;
            }
            try
            {
                // Uses the same ServerExe setting as the HTTP server tab's path box. A blank or
                // whitespace setting falls back to ControlSettings.DefaultServerExe().
                string exe = string.IsNullOrWhiteSpace(_settings.ServerExe) ? ControlSettings.DefaultServerExe() : _settings.ServerExe;
                // UseShellExecute must be false for the standard streams to be redirected.
                // CreateNoWindow keeps the console window of the child process hidden.
                var psi = new ProcessStartInfo(exe, "--support-bundle")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                using (var process = Process.Start(psi))
                {
                    // The standard-error read starts before the wait, so the child's error text is
                    // being collected while it runs. err.Result is read only after a non-zero
                    // exit, when it becomes part of the error message.
                    var err = process.StandardError.ReadToEndAsync();
                    // Waits at most 120000 ms, which is 2 minutes. The TimeoutException that
                    // follows ends in the outer catch and shows as "Support bundle failed: ...".
                    if (!process.WaitForExit(120000))
                    {
                        throw new TimeoutException("ObneLio.exe --support-bundle did not finish within 2 minutes.");
                    }
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("ObneLio.exe --support-bundle failed (exit " + process.ExitCode + "): " + err.Result);
                    }
                }
                // The bundle is found by searching the support folder for the newest
                // obnelio-support-*.zip by last write time, not from the child's output. If the
                // folder does not exist, GetFiles throws and the outer catch reports it.
                string dir = Path.Combine(AppPaths.LocalDataDir, "support");
                var latest = new DirectoryInfo(dir).GetFiles("obnelio-support-*.zip")
                    .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
                if (latest == null)
                {
                    // A zero exit code with no matching zip in the folder is still treated as a
                    // failure.
                    throw new InvalidOperationException("no bundle was written to " + dir);
                }
                // select the file in Explorer
                try { Process.Start("explorer.exe", "/select,\"" + latest.FullName + "\""); }
                catch (Exception ex) { MessageBox.Show(this, "Support bundle written to " + latest.FullName + "\n\n" + ex.Message, "ObneLio support bundle"); }
            }
            catch (Exception ex)
            {
                // Every failure path above ends here: process start, timeout, non-zero exit code
                // and missing zip.
                MessageBox.Show(this, "Support bundle failed: " + ex.Message, "ObneLio support bundle", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// License tab controls. BuildLicenseTab creates them and RefreshLicense, RunOnline and the
        /// trial flow read and write them, so BuildLicenseTab must run before any of those.
        /// </summary>
        Label _licSummary;
        TextBox _machineBox;
        ListView _licDetails;
        ListView _licModules;
        Button _unlinkButton;
        Button[] _onlineButtons;
        Label _onlineBusy;

        /// <summary>
        /// Re-evaluates the license and rebuilds the summary, the detail rows, the machine ID, the
        /// Unlink button state and the module list. Calls to it follow Load, imports, online
        /// actions and the Refresh button.
        /// </summary>
        void RefreshLicense()
        {
            LicenseState state;
            try
            {
                // If evaluation throws, only the summary text changes. The machine ID, the detail
                // rows and the module rows keep their previous content.
                state = LicenseManager.Evaluate(DateTime.UtcNow, false);
            }
            catch (Exception ex)
            {
                _licSummary.Text = "License check failed: " + ex.Message;
                return;
            }
            // One timestamp is used for every TierAt and Allows call below, so the tier, the
            // source and each module status all describe the same instant.
            var now = DateTime.UtcNow;
            _licSummary.Text = state.Describe(now);
            // Red when the effective tier at now is Free, green for any other tier. The plain-free
            // case below then overrides both the text and the color.
            _licSummary.ForeColor = state.TierAt(now) == global::ObneLio.Licensing.LicenseTier.Free ? Color.DarkRed : Color.DarkGreen;
            // Matches the plain free state: source "free", no license object, and every message
            // equal to "no license file". All returns true for an empty list, so a state with no
            // messages also gets the trial hint.
            if (state.Source == "free" && state.License == null
                && state.Messages.All(m => m == "no license file")) // plain free, no trial, no file
            {
                _licSummary.Text = "Free. To see what Pro does: Start demo trial (72 hours on the ObneLio demo projects, once per PC and e-mail).";
                _licSummary.ForeColor = Color.DarkGoldenrod;
            }

            // Local helper that adds an Item/Value row only when the value is non-empty. Optional
            // fields such as Customer, or a trial date that did not parse, therefore leave no row
            // instead of an empty one.
            void Row(string item, string value)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    _licDetails.Items.Add(new ListViewItem(new[] { item, value }));
                }
            }
            _machineBox.Text = state.MachineId;
            _licDetails.Items.Clear();
            Row("Tier", state.TierAt(now).ToString());
            // When the tier in effect at now differs from the license's own Tier, the source shows
            // "free" instead of the license's source. This covers a license whose tier no longer
            // applies at this instant.
            Row("Source", state.TierAt(now) == state.Tier ? state.Source : "free");
            if (state.License != null)
            {
                Row("License ID", state.License.LicenseId);
                Row("Customer", state.License.Customer);
                Row("Issued", state.License.Issued);
                // A null Expires is shown as "perpetual".
                Row("Expires", state.License.Expires ?? "perpetual");
                if (state.License.Modules != null && state.License.Modules.Count > 0)
                {
                    Row("Extra modules", string.Join(", ", state.License.Modules));
                }
            }
            if (state.License != null && state.License.IsTrial)
            {
                // ParseInstant can return null, and the ?. chain then passes null to Row, which
                // skips the row.
                Row("Trial started", LicenseData.ParseInstant(state.License.IssuedAt)?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                Row("Trial ends", LicenseData.ParseInstant(state.License.ExpiresAt)?.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                Row("Trial rule", "full Pro on ObneLio demo projects; Free + read-only analysis on your own projects");
            }
            foreach (var m in state.Messages)
            {
                Row("Note", m);
            }
            Row("License file", state.LicenseFile);
            // Online activation data is loaded on its own, apart from the evaluated state. A null
            // result means no activation is recorded on this machine.
            var act = ActivationInfo.Load();
            if (act != null)
            {
                // Only the masked form of the stored activation key reaches the UI.
                Row("Activation key", ActivationInfo.Mask(act.Key));
                Row("Activation server", act.Server);
                if (act.LastRefreshOkUtc != null)
                {
                    Row("Last online check", act.LastRefreshOkUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm"));
                }
                if (!string.IsNullOrEmpty(act.LastError))
                {
                    Row("Last online error", act.LastError);
                }
            }
            // Unlink is enabled only while an activation record exists, because there is nothing
            // to unlink otherwise.
            if (_unlinkButton != null)
            {
                _unlinkButton.Enabled = act != null;
            }

            _licModules.Items.Clear();
            // One row per module in LicenseTiers.AllModules. Each row shows the tier the module
            // needs and whether the state allows the module at now; locked rows are greyed.
            foreach (var module in LicenseTiers.AllModules)
            {
                bool ok = state.Allows(module, now);
                _licModules.Items.Add(new ListViewItem(new[]
                {
                    module,
                    LicenseTiers.TierFor(module).ToString(),
                    ok ? "licensed" : "locked",
                })
                { ForeColor = ok ? SystemColors.WindowText : SystemColors.GrayText });
            }
        }

        void BuyLicense()
        {
            // With a placeholder server configuration, no browser is opened. The user gets the
            // manual route instead: send the machine ID, or set OBNELIO_LICENSE_SERVER.
            if (OnlineConfig.IsPlaceholder)
            {
                MessageBox.Show(this, "The online shop is not configured in this build (activation server " + OnlineConfig.ServerUrl
                    + ").\nSend the machine ID to the vendor to get a license file, or set OBNELIO_LICENSE_SERVER.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // UseShellExecute true hands the URL to the shell, which opens the default
                // browser. The machine ID in the URL comes from the text box filled by
                // RefreshLicense.
                Process.Start(new ProcessStartInfo(OnlineConfig.BuyUrl(_machineBox.Text)) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If no browser opens, the same URL is put in the message so the user can copy it
                // by hand.
                MessageBox.Show(this, "Could not open the browser: " + ex.Message + "\n" + OnlineConfig.BuyUrl(_machineBox.Text), Text);
            }
        }

        void ActivateKey()
        {
            // PromptKey returns null both for Cancel and for a blank entry, and both end the
            // action here.
            string key = PromptKey();
            if (key == null)
            {
                return;
            }
            // Runs the activation off the UI thread. For example, ActivationsUsed 1 and
            // ActivationsMax 3 add "The key is in use on 1 of 3 computers."; a maximum of 0 or
            // less leaves that sentence out.
            RunOnline(
                busyText: "Activating...",
                work: () => OnlineLicensing.Activate(key, DateTime.UtcNow),
                success: r => "License " + r.License.LicenseId + " (" + r.License.Tier + ", "
                    + (r.License.Expires != null ? "valid until " + r.License.Expires : "perpetual") + ") installed."
                    + (r.ActivationsMax > 0 ? "\nThe key is in use on " + r.ActivationsUsed + " of " + r.ActivationsMax + " computers." : "")
                    + "\n\nA running ObneLio server picks it up on its next tool call.");
        }

        void UnlinkThisPc()
        {
            // The user must confirm before the key is released for use on another computer.
            if (MessageBox.Show(this, "Unlink this computer from its activation key?\n\n"
                + "The online license is removed here and the key can be activated on another computer. "
                + "Moves are limited per year.",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            // Deactivate yields the message text itself, so the success formatter is the identity
            // function and T is string here.
            RunOnline(
                busyText: "Unlinking...",
                work: () => OnlineLicensing.Deactivate(DateTime.UtcNow),
                success: r => r);
        }

        /// <summary>Runs network work off the UI thread, shows result/error when done.</summary>
        void RunOnline<T>(string busyText, Func<T> work, Func<T, string> success)
        {
            // Each call disables the online buttons and sets the busy text and wait cursor before
            // the work starts. The completion callback undoes all three in both the success and
            // the failure case.
            foreach (var b in _onlineButtons)
            {
                b.Enabled = false;
            }
            _onlineBusy.Text = busyText;
            UseWaitCursor = true;
            // ContinueWith without a scheduler runs on a thread-pool thread. BeginInvoke posts the
            // callback to the form's UI thread, because the controls it touches may only be
            // changed there.
            Task.Run(work).ContinueWith(t => BeginInvoke(new Action(() =>
            {
                UseWaitCursor = false;
                _onlineBusy.Text = "";
                foreach (var b in _onlineButtons)
                {
                    b.Enabled = true;
                }
                // The license view is refreshed before the result box opens, after a failure too,
                // so the tab behind the message already shows the new state.
                RefreshLicense();
                if (t.IsFaulted)
                {
                    // A faulted Task.Run holds an AggregateException. GetBaseException unwraps it
                    // so the user sees the message of the original error.
                    var ex = t.Exception.GetBaseException();
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // Only a completed task reaches here, so reading t.Result does not throw; the
                    // formatter turns the result into the message text.
                    MessageBox.Show(this, success(t.Result), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            })));
        }

        /// <summary>Trial flow: e-mail -> 6-digit code -> 72 h Pro trial. Also accepts a TRIAL-... code.</summary>
        void StartTrial()
        {
            // The trial needs the license server, so a placeholder configuration stops here before
            // any prompt.
            if (OnlineConfig.IsPlaceholder)
            {
                MessageBox.Show(this, "The license server is not configured in this build (" + OnlineConfig.ServerUrl
                    + "); the demo trial needs it.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // upper is false so an e-mail address keeps its case. The same box also accepts a
            // ready-made TRIAL- code.
            string email = Prompt("Start the ObneLio demo trial", "72 hours of ObneLio Pro on the ObneLio demo projects "
                + "(BPS-1 pump station: project, PLCSIM tests with a plant model, FAT report). On your own projects the trial "
                + "gives the Free tools plus read-only analysis. Once per computer and per e-mail address.\n\n"
                + "Your e-mail address (we send a 6-digit code there), or the TRIAL-... code from your vendor.example account:",
                note: "Sent to " + OnlineConfig.ServerUrl + ": the address, this machine ID and the ObneLio version. The server keeps only hashes of them.",
                okText: "Next", upper: false);
            if (email == null)
            {
                return;
            }
            // Input that starts with "TRIAL-", in any case, is taken as a code and skips the
            // e-mail step. It is passed as TrialStart's second argument, with null in place of the
            // address.
            if (email.StartsWith("TRIAL-", StringComparison.OrdinalIgnoreCase))
            {
                RunOnline("Starting the trial...",
                    () => OnlineLicensing.TrialStart(null, email, DateTime.UtcNow),
                    TrialStarted);
                return;
            }
            // step 1: send the code, then ask for it
            foreach (var b in _onlineButtons)
            {
                // The buttons are disabled by hand instead of through RunOnline, because a second
                // prompt for the code has to appear between the two network calls. No wait cursor
                // is set for this step.
                b.Enabled = false;
            }
            _onlineBusy.Text = "Sending the code...";
            // The text returned by TrialRequestCode becomes the lead text of the code prompt. The
            // callback is posted back to the UI thread through BeginInvoke, like RunOnline's.
            Task.Run(() => OnlineLicensing.TrialRequestCode(email)).ContinueWith(t => BeginInvoke(new Action(() =>
            {
                _onlineBusy.Text = "";
                foreach (var b in _onlineButtons)
                {
                    b.Enabled = true;
                }
                if (t.IsFaulted)
                {
                    // A failed code request shows the unwrapped error and leaves without asking
                    // for a code.
                    MessageBox.Show(this, t.Exception.GetBaseException().Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // This second prompt opens inside the UI-thread callback. A null result, from
                // Cancel or blank input, abandons the trial without any further network call.
                string code = Prompt("Start the ObneLio demo trial", t.Result
                    + "\n\nCode from the e-mail:", null, "Start trial", upper: false);
                if (code == null)
                {
                    return;
                }
                // The second step goes through RunOnline, which disables the buttons again and
                // refreshes the license tab when it is done.
                RunOnline("Starting the trial...",
                    () => OnlineLicensing.TrialStart(email, code, DateTime.UtcNow),
                    TrialStarted);
            })));
        }

        /// <summary>
        /// Builds the success text for both trial paths. A null ValidUntilUtc makes the ?. chain
        /// yield null, which the concatenation turns into an empty date instead of throwing.
        /// </summary>
        static string TrialStarted(OnlineResult r) =>
            "Demo trial started: full Pro on the ObneLio demo projects until "
            + r.License.ValidUntilUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ".\n\n"
            + "Try it: run demo\\run-demo.ps1 from the demo package (vendor.example/downloads), or ask Claude to create the project "
            + "with tia_create_project demo_marker=<demo folder>\\obnelio-demo.json. Reports and exports carry a TRIAL mark.\n\n"
            + "A running ObneLio server picks the trial up on its next tool call.";

        /// <summary>Small text prompt (activation key or trial code).</summary>
        string Prompt(string title, string text, string note, string okText, bool upper)
        {
            // Modal one-line text dialog used by the trial flow. It returns the trimmed text only
            // when OK was pressed and the text is not blank; every other outcome returns null,
            // which callers treat as cancel.
            using (var dlg = new Form
            {
                Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
            })
            {
                var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
                flow.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(420, 0) });
                // When upper is true, CharacterCasing.Upper converts letters as they are typed.
                // The trial flow passes false.
                var box = new TextBox { Width = 400, Font = new Font(FontFamily.GenericMonospace, 11f), CharacterCasing = upper ? CharacterCasing.Upper : CharacterCasing.Normal };
                flow.Controls.Add(box);
                // The optional grey note under the box appears only when a note is given; the code
                // prompt passes null.
                if (note != null)
                {
                    flow.Controls.Add(new Label { Text = note, AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = SystemColors.GrayText });
                }
                // In a right-to-left flow the first control added sits at the right edge. Adding
                // Cancel before OK therefore puts OK to the left of Cancel.
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
                var ok = new Button { Text = okText, DialogResult = DialogResult.OK, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                flow.Controls.Add(buttons);
                dlg.Controls.Add(flow);
                // AcceptButton makes Enter press OK and CancelButton makes Escape press Cancel.
                // Both buttons also close the dialog through their DialogResult.
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                // Blank input returns null even after OK, so an empty submit behaves like Cancel.
                return dlg.ShowDialog(this) == DialogResult.OK && box.Text.Trim().Length > 0 ? box.Text.Trim() : null;
            }
        }

        string PromptKey()
        {
            // Same dialog layout as Prompt, fixed to the activation key. The upper-case casing
            // uppercases a key typed in lower case before it is returned.
            using (var dlg = new Form
            {
                Text = "Activate ObneLio", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
            })
            {
                var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
                flow.Controls.Add(new Label { Text = "Activation key from your purchase (TMCP-XXXX-XXXX-XXXX-XXXX):", AutoSize = true });
                var keyBox = new TextBox { Width = 340, Font = new Font(FontFamily.GenericMonospace, 11f), CharacterCasing = CharacterCasing.Upper };
                flow.Controls.Add(keyBox);
                flow.Controls.Add(new Label
                {
                    Text = "Sent to " + OnlineConfig.ServerUrl + ": the key, this machine ID and the ObneLio version. Nothing else.",
                    AutoSize = true, MaximumSize = new Size(360, 0), ForeColor = SystemColors.GrayText,
                });
                var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
                var ok = new Button { Text = "Activate", DialogResult = DialogResult.OK, AutoSize = true };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);
                flow.Controls.Add(buttons);
                dlg.Controls.Add(flow);
                dlg.AcceptButton = ok;
                dlg.CancelButton = cancel;
                return dlg.ShowDialog(this) == DialogResult.OK && keyBox.Text.Trim().Length > 0 ? keyBox.Text.Trim() : null;
            }
        }

        void ImportLicense()
        {
            // Lets the user pick a license file, installs it through LicenseManager.Import and
            // refreshes the tab. Cancel in the file dialog changes nothing.
            using (var dlg = new OpenFileDialog
            {
                Title = "Import ObneLio license",
                Filter = "ObneLio license (*.lic)|*.lic|All files (*.*)|*.*",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // Any exception from Import is shown as an error, and the tab keeps its
                    // previous content.
                    var data = LicenseManager.Import(dlg.FileName, DateTime.UtcNow);
                    // The refresh runs before the confirmation box, so the tab already shows the
                    // imported license.
                    RefreshLicense();
                    MessageBox.Show(this, "License " + data.LicenseId + " (" + data.Tier + ", " + data.Customer + ") installed.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        // ---------- Policies tab ----------

        static string PolicyPath => ObneLio.Governance.PolicyStore.DefaultMachinePath;

        TabPage BuildPoliciesTab()
        {
            var page = new TabPage("Политики");
            // Two columns, the editor and the effective-policy preview. Only the middle row is
            // sized by percent; the intro above and the buttons below are auto-sized.
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 2, RowCount = 3 };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var intro = new Label
            {
                Text = "What the AI may do through ObneLio. Changed only here or by editing " + PolicyPath
                     + " - there is no MCP tool to change or relax a policy. A running server picks up changes immediately."
                     + " A project can add obnelio-policy.json next to its .ap21 file; it can only make the policy stricter.",
                AutoSize = true, MaximumSize = new Size(920, 0), Margin = new Padding(0, 0, 0, 8),
            };
            // The intro spans both columns.
            host.Controls.Add(intro, 0, 0);
            host.SetColumnSpan(intro, 2);

            // left column: flags, groups, approval kinds, denied, protected
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6, Margin = new Padding(0, 0, 8, 0) };
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Rows 2 and 4 hold the two list boxes and the two text boxes; they split the
            // remaining height 45 to 55.
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var flags = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            _poReadOnly = new CheckBox { Text = "Read only (only read tools: list, export, compile, compare, check...)", AutoSize = true };
            _poDenyReal = new CheckBox { Text = "Download only to PLCSIM, never to a real PLC", AutoSize = true };
            flags.Controls.Add(_poReadOnly);
            flags.Controls.Add(_poDenyReal);
            left.Controls.Add(flags, 0, 0);
            left.SetColumnSpan(flags, 2);

            _poRestrictGroups = new CheckBox { Text = "Only these tool groups:", AutoSize = true, Margin = new Padding(3, 8, 3, 0) };
            left.Controls.Add(_poRestrictGroups, 0, 1);
            left.Controls.Add(new Label { Text = "Kinds that need approval:", AutoSize = true, Margin = new Padding(3, 10, 3, 0) }, 1, 1);
            // The group list stays disabled until "Only these tool groups" is checked; the handler
            // two lines below keeps the two in step.
            _poGroups = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, Enabled = false };
            // Items are the KnownGroups strings themselves. LoadPolicy and PolicyFromForm compare
            // and collect by these strings, so the item text must stay exactly the group name.
            _poGroups.Items.AddRange(ObneLio.Governance.PolicyDoc.KnownGroups.Cast<object>().ToArray());
            _poRestrictGroups.CheckedChanged += (s, e) => _poGroups.Enabled = _poRestrictGroups.Checked;
            left.Controls.Add(_poGroups, 0, 2);
            _poApproval = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
            // The "read" kind is left out, so no approval can be set for plain read calls.
            _poApproval.Items.AddRange(ObneLio.Governance.ToolKind.All.Where(k => k != "read").Cast<object>().ToArray());
            left.Controls.Add(_poApproval, 1, 2);

            left.Controls.Add(new Label { Text = "Denied tools (one per line, * allowed):", AutoSize = true, Margin = new Padding(3, 8, 3, 0) }, 0, 3);
            left.Controls.Add(new Label { Text = "Protected objects (one per line):", AutoSize = true, Margin = new Padding(3, 8, 3, 0) }, 1, 3);
            _poDenied = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
            _poProtected = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
            left.Controls.Add(_poDenied, 0, 4);
            left.Controls.Add(_poProtected, 1, 4);
            var tips = new ToolTip();
            // Tooltip with protected-object pattern examples. Each line pairs a pattern with what
            // it matches.
            tips.SetToolTip(_poProtected, "Examples:\r\nSafety*            any object or folder named Safety...\r\nblock:F_*          blocks starting with F_\r\nfolder:Safety/*    everything in the block folder Safety\r\ntag_table:IO_*     tag tables\r\nscreen:Main        an HMI screen");
            tips.SetToolTip(_poApproval, "Calls of these kinds wait until a human approves them in ObneLio's desktop approval window. Where no window can be shown (no desktop session) they are refused.");

            left.Controls.Add(new Label
            {
                Text = "Patterns: Safety*  block:F_*  folder:Safety/*  tag_table:IO_*  screen:Main. Approval kinds open ObneLio's approval window on this desktop (refused where none can be shown).",
                AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(3, 4, 3, 0),
            }, 0, 5);
            // Fetches the note label just placed at column 0, row 5 so that it spans both columns.
            left.SetColumnSpan(left.GetControlFromPosition(0, 5), 2);
            host.Controls.Add(left, 0, 1);

            // right column: effective policy evaluator
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.Controls.Add(new Label
            {
                Text = "Effective policy for project (optional .ap21):", AutoSize = true, Margin = new Padding(3, 0, 3, 2),
            }, 0, 0);
            var pick = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 3 };
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pick.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _poProject = new TextBox { Dock = DockStyle.Fill };
            // Enter in the project box shows the effective policy. SuppressKeyPress stops the key
            // from reaching the single-line box, which would otherwise beep.
            _poProject.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; ShowEffectivePolicy(); } };
            var browse = new Button { Text = "Browse...", AutoSize = true };
            browse.Click += (s, e) =>
            {
                // Picking a project file fills the box and updates the preview at once.
                using (var dlg = new OpenFileDialog { Filter = "TIA Portal project|*.ap*|All files|*.*", Title = "TIA Portal project" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _poProject.Text = dlg.FileName;
                        ShowEffectivePolicy();
                    }
                }
            };
            var show = new Button { Text = "Show", AutoSize = true };
            show.Click += (s, e) => ShowEffectivePolicy();
            pick.Controls.Add(_poProject, 0, 0);
            pick.Controls.Add(browse, 1, 0);
            pick.Controls.Add(show, 2, 0);
            right.Controls.Add(pick, 0, 1);
            _poEffective = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = SystemColors.Window,
            };
            right.Controls.Add(_poEffective, 0, 2);
            host.Controls.Add(right, 1, 1);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            var save = new Button { Text = "Save (with backup)", AutoSize = true };
            save.Click += (s, e) => SavePolicy();
            var reload = new Button { Text = "Reload", AutoSize = true };
            reload.Click += (s, e) => LoadPolicy();
            var reset = new Button { Text = "Reset to default", AutoSize = true };
            reset.Click += (s, e) => ResetPolicyToDefault();
            var explorer = new Button { Text = "Open folder", AutoSize = true };
            explorer.Click += (s, e) =>
            {
                try
                {
                    // The folder is created first so Explorer always has something to open.
                    string dir = Path.GetDirectoryName(PolicyPath);
                    Directory.CreateDirectory(dir);
                    // Selects the policy file in Explorer if it exists, otherwise opens its
                    // folder.
                    Process.Start("explorer.exe", File.Exists(PolicyPath) ? "/select,\"" + PolicyPath + "\"" : "\"" + dir + "\"");
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            _poStatus = new Label { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
            buttons.Controls.AddRange(new System.Windows.Forms.Control[] { save, reload, reset, explorer, _poStatus });
            host.Controls.Add(buttons, 0, 2);
            host.SetColumnSpan(buttons, 2);

            page.Controls.Add(host);
            // LoadPolicy fills every control above and ends in ShowEffectivePolicy, so it can only
            // run after _poStatus, _poProject and _poEffective exist, which is why it comes last.
            LoadPolicy();
            return page;
        }

        /// <summary>
        /// Reads the machine policy file into the form and sets the status line. With no file, the
        /// form shows a new, empty PolicyDoc; with a file that fails to parse, it shows a read-only
        /// PolicyDoc.
        /// </summary>
        void LoadPolicy()
        {
            // The flag is cleared first, so a successful reload undoes an earlier failed one.
            _poLoadedInvalid = false;
            var doc = new ObneLio.Governance.PolicyDoc();
            var issues = new List<string>();
            try
            {
                if (File.Exists(PolicyPath))
                {
                    // Parse collects non-fatal problems in issues and throws on fatal ones, and
                    // the throw lands in the catch below.
                    doc = ObneLio.Governance.PolicyDoc.Parse(File.ReadAllText(PolicyPath), issues);
                }
                _poStatus.Text = File.Exists(PolicyPath)
                    ? "Loaded " + PolicyPath + (issues.Count > 0 ? " (warnings: " + string.Join("; ", issues) + ")" : "")
                    : "No policy file yet: ObneLio creates the default policy (approval for delete, download, safety and license calls; downloads only to PLCSIM) at its next start. Save to create " + PolicyPath + " now.";
                // The default/customised suffix is added only for a file that exists and parsed
                // without warnings.
                if (File.Exists(PolicyPath) && issues.Count == 0)
                {
                    _poStatus.Text += doc.IsDefault ? " - default policy" : " - customised (differs from the default)";
                }
                // Warnings turn the status orange; a clean load uses the normal text color.
                _poStatus.ForeColor = issues.Count > 0 ? Color.DarkOrange : SystemColors.ControlText;
            }
            catch (Exception ex)
            {
                // A file that cannot be read or parsed sets the flag that SavePolicy checks before
                // overwriting. The form then shows a read-only document, matching how the status
                // text says the server treats the file.
                _poLoadedInvalid = true;
                _poStatus.Text = "The policy file is INVALID (the server treats it as read_only): " + ex.Message;
                _poStatus.ForeColor = Color.Firebrick;
                doc = new ObneLio.Governance.PolicyDoc { ReadOnly = true };
            }

            // Comment, approval credentials and file roots have no controls on this tab. They are
            // kept in fields so PolicyFromForm writes them back unchanged.
            _poComment = doc.Comment;
            // A null list from the file is replaced by an empty one.
            _poApprovalCredentials = doc.ApprovalCredentials ?? new List<string>();
            _poFileRoots = doc.FileRoots;
            _poReadOnly.Checked = doc.ReadOnly;
            _poDenyReal.Checked = doc.DenyRealPlcDownload;
            // A null AllowedGroups means no group restriction, shown as an unchecked restriction
            // box.
            _poRestrictGroups.Checked = doc.AllowedGroups != null;
            for (int i = 0; i < _poGroups.Items.Count; i++)
            {
                // Without a restriction, only "core" is pre-checked, so ticking the restriction
                // box starts from core alone. With a restriction, each item is checked if the list
                // contains it, ignoring case.
                _poGroups.SetItemChecked(i, doc.AllowedGroups == null
                    ? (string)_poGroups.Items[i] == "core"
                    : doc.AllowedGroups.Contains((string)_poGroups.Items[i], StringComparer.OrdinalIgnoreCase));
            }
            for (int i = 0; i < _poApproval.Items.Count; i++)
            {
                // Approval kinds are matched ignoring case against the document's RequireApproval
                // list.
                _poApproval.SetItemChecked(i, doc.RequireApproval.Contains((string)_poApproval.Items[i], StringComparer.OrdinalIgnoreCase));
            }
            // Multiline text boxes break lines on CRLF, so the lists are joined with "\r\n".
            _poDenied.Text = string.Join("\r\n", doc.DeniedTools);
            _poProtected.Text = string.Join("\r\n", doc.ProtectedObjects);
            ShowEffectivePolicy();
        }

        /// <summary>
        /// Collects the controls and the carried-over fields into a PolicyDoc and returns
        /// doc.Normalized(). This is what SavePolicy writes.
        /// </summary>
        ObneLio.Governance.PolicyDoc PolicyFromForm()
        {
            // Local helper: trims every line and drops blank ones, so stray empty lines in the
            // text boxes do not become entries.
            List<string> Lines(TextBox tb) => tb.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // With the restriction box unchecked, AllowedGroups is null, meaning all groups;
            // checked items are used only while the box is ticked.
            var doc = new ObneLio.Governance.PolicyDoc
            {
                ReadOnly = _poReadOnly.Checked,
                DenyRealPlcDownload = _poDenyReal.Checked,
                AllowedGroups = _poRestrictGroups.Checked ? _poGroups.CheckedItems.Cast<string>().ToList() : null,
                DeniedTools = Lines(_poDenied),
                ProtectedObjects = Lines(_poProtected),
                RequireApproval = _poApproval.CheckedItems.Cast<string>().ToList(),
                ApprovalCredentials = _poApprovalCredentials,
                FileRoots = _poFileRoots,
                Comment = _poComment,
            };
            return doc.Normalized();
        }

        void ResetPolicyToDefault()
        {
            if (MessageBox.Show(this,
                "Replace the machine policy with ObneLio's default?\n\napproval for delete, download, safety and license calls; downloads only to PLCSIM; reads and normal project changes run without prompts.\n\nThe current file is kept as a backup.",
                "Policies", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            try
            {
                // SaveWithBackup writes the default document and returns the backup path, or null
                // when no backup was made.
                string backup = ObneLio.Governance.PolicyStore.SaveWithBackup(
                    PolicyPath, ObneLio.Governance.PolicyDoc.Default());
                // LoadPolicy overwrites the status line, so the success text has to be set after
                // it, not before.
                LoadPolicy();
                _poStatus.Text = "Default policy written to " + PolicyPath
                    + (backup != null ? " (backup: " + Path.GetFileName(backup) + ")" : "") + ". Running servers apply it immediately.";
                _poStatus.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not write the default policy: " + ex.Message, Text);
            }
        }

        void SavePolicy()
        {
            var doc = PolicyFromForm();
            // The check is case-sensitive against "core", which matches because the items come
            // straight from KnownGroups. Answering anything but Yes cancels the save.
            if (doc.AllowedGroups != null && !doc.AllowedGroups.Contains("core")
                && MessageBox.Show(this, "Group 'core' is not allowed: connect / open project / list blocks will be refused too. Save anyway?",
                    "Policies", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // If the file on disk failed to parse, the user must confirm that the form content
            // replaces it.
            if (_poLoadedInvalid && MessageBox.Show(this, "The current policy file could not be read. Replace it with the settings shown here? (a backup is kept)",
                "Policies", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // The form is reloaded from the written file, so the controls show the normalized
                // document as stored.
                string backup = ObneLio.Governance.PolicyStore.SaveWithBackup(PolicyPath, doc);
                LoadPolicy();
                _poStatus.Text = "Saved " + PolicyPath + (backup != null ? " (backup: " + Path.GetFileName(backup) + ")" : "")
                    + ". Running servers apply it immediately.";
                _poStatus.ForeColor = Color.DarkGreen;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not save the policy: " + ex.Message, Text);
            }
        }

        /// <summary>
        /// Shows the merged policy as indented JSON. The merge comes from PolicyStore reading the
        /// machine file and, for a given project, its project policy file, so unsaved edits in the
        /// form are not part of it.
        /// </summary>
        void ShowEffectivePolicy()
        {
            try
            {
                // Blank input means no project. Otherwise spaces and surrounding double quotes are
                // stripped, which allows a path pasted with quotes.
                string project = string.IsNullOrWhiteSpace(_poProject.Text) ? null : _poProject.Text.Trim().Trim('"');
                // A new store is built from the file on every call, so the preview follows the
                // file on disk.
                var store = new ObneLio.Governance.PolicyStore(PolicyPath);
                var eff = store.Effective(project);
                var json = new Newtonsoft.Json.Linq.JObject
                {
                    ["effective"] = eff.Policy.ToJObject(),
                    ["restricted"] = !eff.Policy.IsEmpty,
                    ["sources"] = Newtonsoft.Json.Linq.JArray.FromObject(
                        eff.Sources.Select(s => s.ToJson()),
                        Newtonsoft.Json.JsonSerializer.Create(new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore })),
                };
                if (project == null)
                {
                    json["note"] = "No project given: machine policy only. Pick a .ap21 file to include its obnelio-policy.json.";
                }
                // The JSON may use LF or CRLF line ends. The first Replace turns CRLF into CR CR
                // LF, the second collapses that back, so every line ends in exactly one CRLF for
                // the multiline text box.
                _poEffective.Text = json.ToString(Formatting.Indented).Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
            }
            catch (Exception ex)
            {
                _poEffective.Text = "Cannot evaluate: " + ex.Message;
            }
        }

        // policies
        TextBox _poDenied, _poProtected, _poProject, _poEffective;
        CheckBox _poReadOnly, _poDenyReal, _poRestrictGroups;
        CheckedListBox _poGroups, _poApproval;
        Label _poStatus;
        /// <summary>
        /// These fields carry the document parts that have no control from LoadPolicy to
        /// PolicyFromForm.
        /// </summary>
        string _poComment;
        List<string> _poApprovalCredentials = new List<string>();
        List<string> _poFileRoots;
        /// <summary>
        /// True after a failed LoadPolicy. SavePolicy then asks before replacing the unreadable
        /// file.
        /// </summary>
        bool _poLoadedInvalid;

        // ---------- Changes tab (change sets + rollback) ----------

        static string ChangesDir => ObneLio.Governance.ChangeSets.ChangeSetManager.DefaultDir;

        TabPage BuildChangesTab()
        {
            var page = new TabPage("Изменения");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 4 };
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            host.Controls.Add(new Label
            {
                Text = "Change sets: before every write call ObneLio exports the objects it changes, after it the new state. "
                     + "Here you see the diff and can roll a change set back. Calls that need your approval (policy require_approval) wait in a ObneLio window on this desktop - they can only be approved there, never from this panel or by the AI. "
                     + "Folder: " + ChangesDir,
                AutoSize = true, MaximumSize = new Size(920, 0), Margin = new Padding(0, 0, 0, 6),
            });

            var filter = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            _chFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            // Index 0, "(all)", means no filter; the other entries are matched exactly against
            // ChangeSet.Status.
            _chFilter.Items.AddRange(new object[] { "(all)", "pending_approval", "open", "closed", "applied", "failed", "rejected", "expired", "rolled_back" });
            _chFilter.SelectedIndex = 0;
            _chFilter.SelectedIndexChanged += (s, e) => RefreshChanges();
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (s, e) => RefreshChanges();
            filter.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                new Label { Text = "Status", AutoSize = true, Margin = new Padding(0, 7, 2, 0) },
                _chFilter, refresh,
            });
            host.Controls.Add(filter);

            // Horizontal split: the change-set list on top, initially 230 pixels high, and the
            // diff text below.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 230,
                Margin = new Padding(0, 6, 0, 0),
            };
            // Each row's Tag holds its ChangeSet. SelectedChange reads it back, so the actions use
            // the object as loaded at the last refresh.
            _chList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            };
            _chList.Columns.Add("Created", 130);
            _chList.Columns.Add("Change set", 200);
            _chList.Columns.Add("Status", 110);
            _chList.Columns.Add("Calls", 45, HorizontalAlignment.Right);
            _chList.Columns.Add("Objects", 260);
            _chList.Columns.Add("Project", 200);
            _chList.SelectedIndexChanged += (s, e) => ShowChangeDetails();
            // A double-click on a row opens the HTML diff, like the Open HTML diff button.
            _chList.DoubleClick += (s, e) => OpenChangeReport();
            split.Panel1.Controls.Add(_chList);
            _chDetails = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = SystemColors.Window,
            };
            split.Panel2.Controls.Add(_chDetails);
            host.Controls.Add(split);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            // The three action buttons start disabled; ShowChangeDetails enables them according to
            // the selected set's status.
            _chOpen = new Button { Text = "Open HTML diff", AutoSize = true, Enabled = false };
            _chOpen.Click += (s, e) => OpenChangeReport();
            _chRollback = new Button { Text = "Roll back...", AutoSize = true, Enabled = false };
            _chRollback.Click += (s, e) => RollbackChange();
            _chRemind = new Button { Text = "Show approval window", AutoSize = true, Enabled = false };
            _chRemind.Click += (s, e) => RemindApproval();
            var folder = new Button { Text = "Open folder", AutoSize = true };
            folder.Click += (s, e) =>
            {
                try
                {
                    Directory.CreateDirectory(ChangesDir);
                    Process.Start("explorer.exe", "\"" + ChangesDir + "\"");
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            _chStatus = new Label { AutoSize = true, Margin = new Padding(12, 8, 0, 0), MaximumSize = new Size(560, 0) };
            buttons.Controls.AddRange(new System.Windows.Forms.Control[] { _chOpen, _chRollback, _chRemind, folder, _chStatus });
            host.Controls.Add(buttons);

            page.Controls.Add(host);
            // The list is loaded each time the tab is entered, not at startup.
            page.Enter += (s, e) => RefreshChanges();
            return page;
        }

        /// <summary>
        /// A new manager is created on every access, so every List or LaterOverlapping call reads
        /// the folder fresh.
        /// </summary>
        static ObneLio.Governance.ChangeSets.ChangeSetManager ChangeStore =>
            new ObneLio.Governance.ChangeSets.ChangeSetManager(ChangesDir, null);

        /// <summary>
        /// Reloads the change-set list under the current status filter, keeps the previous
        /// selection where that set is still listed, and updates the status line.
        /// </summary>
        void RefreshChanges()
        {
            // Guard for calls made before BuildChangesTab has created the list.
            if (_chList == null) { return; }
            // Remembers the selected set's Id so the same set can be selected again after the list
            // is rebuilt.
            string keepId = SelectedChange()?.Id;
            _chList.BeginUpdate();
            try
            {
                _chList.Items.Clear();
                string filter = _chFilter.SelectedIndex > 0 ? (string)_chFilter.SelectedItem : null;
                var sets = ChangeStore.List();
                // Pending approvals are counted over all sets before the filter is applied, so the
                // status line reports them even when the filter hides them.
                int pending = 0;
                foreach (var cs in sets)
                {
                    if (cs.Status == "pending_approval")
                    {
                        pending++;
                    }
                    if (filter != null && cs.Status != filter)
                    {
                        continue;
                    }
                    // A pending set with approval data shows the tool and kind it waits for. Any
                    // other set lists its changed objects, skipping those marked "unchanged".
                    string summary = cs.Approval != null && cs.Status == "pending_approval"
                        ? "waiting: " + cs.Approval.Tool + " (" + cs.Approval.Kind + ")"
                        : string.Join(", ", cs.Objects.Where(o => o.Status != "unchanged")
                            .Select(o => o.Name + " [" + o.Status + "]"));
                    var item = new ListViewItem(new[]
                    {
                        cs.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                        cs.Id, cs.Status, cs.Calls.Count.ToString(), summary,
                        string.IsNullOrEmpty(cs.Project) ? "" : Path.GetFileName(cs.Project),
                    }) { Tag = cs };
                    // Pending rows are orange, failed and rejected rows red, rolled-back and
                    // expired rows grey; any other status keeps the default color.
                    if (cs.Status == "pending_approval")
                    {
                        item.ForeColor = Color.DarkOrange;
                    }
                    else if (cs.Status == "failed" || cs.Status == "rejected")
                    {
                        item.ForeColor = Color.Firebrick;
                    }
                    else if (cs.Status == "rolled_back" || cs.Status == "expired")
                    {
                        item.ForeColor = Color.Gray;
                    }
                    _chList.Items.Add(item);
                    if (cs.Id == keepId)
                    {
                        item.Selected = true;
                    }
                }
                // The count is over all sets, not only the rows the filter shows.
                _chStatus.Text = sets.Count == 0
                    ? "No change sets yet."
                    : sets.Count + " change set(s)" + (pending > 0 ? ", " + pending + " waiting for approval" : "") + ".";
            }
            catch (Exception ex)
            {
                _chStatus.Text = "Cannot read the change sets: " + ex.Message;
            }
            finally
            {
                // EndUpdate runs in finally so the list repaints even when reading the sets fails.
                _chList.EndUpdate();
            }
            // Runs after the rebuild so the buttons and the diff match the selection that survived
            // it.
            ShowChangeDetails();
        }

        /// <summary>
        /// Returns null when nothing is selected or the list has not been built.
        /// </summary>
        ObneLio.Governance.ChangeSets.ChangeSet SelectedChange() =>
            _chList?.SelectedItems.Count > 0 ? (ObneLio.Governance.ChangeSets.ChangeSet)_chList.SelectedItems[0].Tag : null;

        void ShowChangeDetails()
        {
            var cs = SelectedChange();
            _chOpen.Enabled = cs != null;
            // Rollback is allowed only for open, closed, applied and failed sets;
            // pending_approval, rejected, expired and rolled_back sets cannot be rolled back from
            // here.
            _chRollback.Enabled = cs != null && (cs.Status == "open" || cs.Status == "closed" || cs.Status == "applied" || cs.Status == "failed");
            // The approval reminder is enabled only for sets waiting for approval.
            _chRemind.Enabled = cs != null && cs.Status == "pending_approval";
            if (cs == null) { _chDetails.Clear(); return; }
            try
            {
                // The report text is converted CRLF to LF and then LF to CRLF, so mixed line ends
                // become uniform CRLF for the text box.
                _chDetails.Text = ObneLio.Governance.ChangeSets.ReportBuilder
                    .CompactText(cs, 60000, 200)
                    .Replace("\r\n", "\n").Replace("\n", "\r\n");
            }
            catch (Exception ex)
            {
                _chDetails.Text = "Cannot build the diff: " + ex.Message;
            }
        }

        void OpenChangeReport()
        {
            var cs = SelectedChange();
            if (cs == null) { return; }
            try
            {
                // WriteHtml returns the report's file path, and the shell opens it with the
                // default program for that file type.
                var path = ObneLio.Governance.ChangeSets.ReportBuilder.WriteHtml(cs);
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        /// <summary>
        /// Live-instance operations go through the named pipe of the ObneLio server that holds
        /// the change set: the Control app cannot talk to that instance's TIA Portal COM object.
        /// </summary>
        static Newtonsoft.Json.Linq.JObject SendToServer(int preferredPid, Newtonsoft.Json.Linq.JObject request, out int usedPid)
        {
            // The server that recorded the change set is tried first. After it, every process
            // named ObneLio or TiaMcp is tried, each PID once.
            var candidates = new List<int>();
            // The server that recorded the change set is tried first, and only when the set
            // carries a positive PID.
            if (preferredPid > 0)
            {
                candidates.Add(preferredPid);
            }
            // Each PID is added once, whether it came from the preferred PID or from either
            // process name.
            foreach (var p in Process.GetProcessesByName("ObneLio").Concat(Process.GetProcessesByName("TiaMcp")))
            {
                if (!candidates.Contains(p.Id))
                {
                    candidates.Add(p.Id);
                }
            }
            Exception lastError = null;
            foreach (var pid in candidates)
            {
                try
                {
                    // Each server listens on a pipe named after its own process id, so the name is
                    // built per candidate.
                    using (var client = new System.IO.Pipes.NamedPipeClientStream(
                        ".", "ObneLio.Changes." + pid, System.IO.Pipes.PipeDirection.InOut))
                    {
                        // Waits at most 1500 ms for each candidate. With several processes that do
                        // not answer, the total wait grows by up to that much per candidate.
                        client.Connect(1500);
                        // UTF-8 without a byte-order mark, and leaveOpen true so the pipe is
                        // disposed only once, by its using block. The exchange is one JSON request
                        // line and one reply line.
                        var writer = new StreamWriter(client, new UTF8Encoding(false), 4096, true) { AutoFlush = true };
                        var reader = new StreamReader(client, new UTF8Encoding(false), false, 4096, true);
                        writer.WriteLine(request.ToString(Formatting.None));
                        var line = reader.ReadLine();
                        usedPid = pid;
                        // The first server that answers ends the search, even when its reply
                        // reports ok false. A closed pipe without a reply line becomes
                        // {"ok":false,"text":"no answer"}.
                        return Newtonsoft.Json.Linq.JObject.Parse(line ?? "{\"ok\":false,\"text\":\"no answer\"}");
                    }
                }
                catch (Exception ex)
                {
                    // A candidate that fails is skipped. Only the last error is kept, for the
                    // final message.
                    lastError = ex; // this instance changed something else or is not running
                }
            }
            usedPid = 0;
            // Reached only when no candidate connected and replied; the message names the last
            // error, if any.
            throw new InvalidOperationException("No running ObneLio server answered" + (lastError != null ? " (" + lastError.Message + ")" : "") +
                ". Start Claude with ObneLio (or the HTTP server) and open the project, then try again.");
        }

        /// <summary>
        /// Confirms a rollback with the user, warns about later change sets that touched the same
        /// objects, and sends the rollback to a running server over the named pipe.
        /// </summary>
        void RollbackChange()
        {
            var cs = SelectedChange();
            if (cs == null) { return; }
            // Only objects the set actually changed are listed; those marked "unchanged" are left
            // out.
            var lines = cs.Objects.Where(o => o.Status != "unchanged").ToList();
            var msg = new StringBuilder();
            msg.AppendLine("Roll back change set " + cs.Id + "?");
            msg.AppendLine();
            msg.AppendLine("Project: " + cs.Project);
            // At most 25 objects are listed. For example, 30 changed objects show 25 lines and
            // then "... 5 more".
            foreach (var o in lines.Take(25))
            {
                // The action per object: "NOT restorable" when it cannot be restored, "delete"
                // when it did not exist before the set, otherwise a restore of its previous state.
                msg.AppendLine("  " + o.Title + " [" + o.Status + "] -> " + (!o.Restorable ? "NOT restorable" : !o.ExistedBefore ? "delete" : "restore the previous state"));
            }
            if (lines.Count > 25)
            {
                msg.AppendLine("  ... " + (lines.Count - 25) + " more");
            }
            if (!cs.FullyRestorable)
            {
                msg.AppendLine().AppendLine("Some changes of this set cannot be restored by ObneLio (see notes) - use a project archive for those.");
            }
            msg.AppendLine().AppendLine("The project must be open in TIA Portal through a running ObneLio. The result is not saved until tia_save_project / Save in TIA Portal. "
                + "If your policy requires approval for write calls, an approval window opens first.");
            // Button2, Cancel, is the default, so pressing Enter does not start a rollback.
            if (MessageBox.Show(this, msg.ToString(), "Roll back", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.OK)
            {
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // warn early about later change sets that touched the same objects
                var conflicts = ChangeStore.LaterOverlapping(cs);
                bool force = false;
                // Declining the conflict prompt returns before any request is sent. The return
                // exits the method, so RefreshChanges at the end is not reached.
                if (conflicts.Count > 0)
                {
                    if (MessageBox.Show(this, "Later change sets changed the same objects:\n" + string.Join("\n", conflicts.Select(l => l.Id))
                        + "\n\nRoll back anyway (their changes to these objects are lost)?",
                        "Roll back", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    {
                        return;
                    }
                    force = true;
                }
                // force is true only after the user accepted losing the later changes to the same
                // objects.
                var onlineReq = new Newtonsoft.Json.Linq.JObject { ["cmd"] = "rollback", ["id"] = cs.Id, ["force"] = force };
                // The PID recorded with the change set is preferred, because that server instance
                // holds the project.
                var answer = SendToServer(cs.Pid, onlineReq, out var usedPid);
                Cursor = Cursors.Default;
                // The server's "text" is shown as is. A missing or false "ok" gives a warning
                // icon, because the nullable cast equals true only for an explicit true.
                MessageBox.Show(this, (string)answer["text"], "Roll back (ObneLio PID " + usedPid + ")",
                    MessageBoxButtons.OK, (bool?)answer["ok"] == true ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, ex.Message, "Roll back", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
            // Reloaded after a sent request or a failure, since the server may have changed the
            // set's status.
            RefreshChanges();
        }

        void RemindApproval()
        {
            var cs = SelectedChange();
            if (cs == null) { return; }
            try
            {
                // Asks the server that holds the pending set to show its approval window again.
                // The reply text, or the error, goes to the status line instead of a message box.
                var onlineReq = new Newtonsoft.Json.Linq.JObject { ["cmd"] = "remind", ["id"] = cs.Id };
                var answer = SendToServer(cs.Pid, onlineReq, out _);
                _chStatus.Text = (string)answer["text"];
            }
            catch (Exception ex) { _chStatus.Text = ex.Message; }
        }

        Button _chOpen, _chRollback, _chRemind;

        // ---------- Audit tab (filter, search, verify, export) ----------

        const int AuditMaxRows = 5000;

        TabPage BuildAuditTab()
        {
            var page = new TabPage("Аудит");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 4 };
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            host.Controls.Add(new Label
            {
                Text = "Every tool call of ObneLio (stdio and HTTP) with client, kind, arguments (secrets are never written), result and duration. "
                     + "Records are chained by SHA-256 hashes: 'Verify chain' detects changed, inserted or removed records. Folder: " + ObneLio.Governance.AuditLog.DefaultDir,
                AutoSize = true, MaximumSize = new Size(920, 0), Margin = new Padding(0, 0, 0, 6),
            });

            // filters
            var filters = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true };
            // Both date bounds start unchecked, which means no date limit. Their values, 7 days
            // back and tomorrow, apply only after the user ticks the box.
            _auFrom = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowCheckBox = true, Checked = false, Width = 150, Value = DateTime.Today.AddDays(-7) };
            _auTo = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowCheckBox = true, Checked = false, Width = 150, Value = DateTime.Today.AddDays(1) };
            _auTool = new TextBox { Width = 150 };
            _auKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            _auKind.Items.Add("(all)");
            // Kinds follow "(all)", so index 0 means no kind filter in CurrentAuditFilter.
            _auKind.Items.AddRange(ObneLio.Governance.ToolKind.All);
            _auKind.SelectedIndex = 0;
            _auResult = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 };
            _auResult.Items.AddRange(new object[] { "(all)", "ok", "error", "refused", "timeout" });
            _auResult.SelectedIndex = 0;
            _auText = new TextBox { Width = 150 };
            var searchBtn = new Button { Text = "Refresh", AutoSize = true };
            searchBtn.Click += (s, e) => RefreshAudit();
            // Enter in the Tool or Text box runs the query; SuppressKeyPress stops the key from
            // reaching the box.
            foreach (var box in new[] { _auTool, _auText })
            {
                box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; RefreshAudit(); } };
            }
            // The two combo boxes query on every change. The date pickers do not, so date changes
            // take effect on Refresh or Enter.
            _auKind.SelectedIndexChanged += (s, e) => RefreshAudit();
            _auResult.SelectedIndexChanged += (s, e) => RefreshAudit();
            filters.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                new Label { Text = "From", AutoSize = true, Margin = new Padding(0, 7, 2, 0) }, _auFrom,
                new Label { Text = "To", AutoSize = true, Margin = new Padding(6, 7, 2, 0) }, _auTo,
                new Label { Text = "Tool", AutoSize = true, Margin = new Padding(6, 7, 2, 0) }, _auTool,
                new Label { Text = "Kind", AutoSize = true, Margin = new Padding(6, 7, 2, 0) }, _auKind,
                new Label { Text = "Result", AutoSize = true, Margin = new Padding(6, 7, 2, 0) }, _auResult,
                new Label { Text = "Text", AutoSize = true, Margin = new Padding(6, 7, 2, 0) }, _auText,
                searchBtn,
            });
            host.Controls.Add(filters);

            // results
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260, Margin = new Padding(0, 6, 0, 0) };
            // Each row's Tag holds its AuditRecord, which ShowAuditDetails serializes.
            _auList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            _auList.Columns.Add("Time", 135);
            _auList.Columns.Add("Tool", 170);
            _auList.Columns.Add("Kind", 70);
            _auList.Columns.Add("Result", 65);
            _auList.Columns.Add("ms", 55, HorizontalAlignment.Right);
            _auList.Columns.Add("Client", 130);
            _auList.Columns.Add("Objects / message", 320);
            _auList.SelectedIndexChanged += (s, e) => ShowAuditDetails();
            split.Panel1.Controls.Add(_auList);
            _auDetails = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = SystemColors.Window,
            };
            split.Panel2.Controls.Add(_auDetails);
            host.Controls.Add(split);

            // footer: verify, export
            var footer = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            var verify = new Button { Text = "Verify chain", AutoSize = true };
            verify.Click += (s, e) => VerifyAudit();
            var export = new Button { Text = "Export...", AutoSize = true };
            export.Click += (s, e) => ExportAudit();
            var folder = new Button { Text = "Open folder", AutoSize = true };
            folder.Click += (s, e) =>
            {
                try
                {
                    Directory.CreateDirectory(ObneLio.Governance.AuditLog.DefaultDir);
                    Process.Start("explorer.exe", "\"" + ObneLio.Governance.AuditLog.DefaultDir + "\"");
                }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            _auStatus = new Label { AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
            footer.Controls.AddRange(new System.Windows.Forms.Control[] { verify, export, folder, _auStatus });
            host.Controls.Add(footer);

            page.Controls.Add(host);
            // The audit list is loaded on each visit of the tab, not at startup.
            page.Enter += (s, e) => RefreshAudit();
            return page;
        }

        /// <summary>
        /// A new AuditLog object is created on every access, so each query reads the folder fresh.
        /// </summary>
        static ObneLio.Governance.AuditLog AuditStore =>
            new ObneLio.Governance.AuditLog(ObneLio.Governance.AuditLog.DefaultDir);

        /// <summary>
        /// Builds the filter from the controls. Local pickers are converted to UTC; a tool text
        /// without "*" is wrapped as a contains pattern, so "export" becomes "*export*", while text
        /// with "*" is used as typed after trimming.
        /// </summary>
        ObneLio.Governance.AuditFilter CurrentAuditFilter() => new ObneLio.Governance.AuditFilter
        {
            FromUtc = _auFrom.Checked ? (DateTime?)_auFrom.Value.ToUniversalTime() : null,
            ToUtc = _auTo.Checked ? (DateTime?)_auTo.Value.ToUniversalTime() : null,
            Tool = string.IsNullOrWhiteSpace(_auTool.Text) ? null :
                (_auTool.Text.Contains("*") ? _auTool.Text.Trim() : "*" + _auTool.Text.Trim() + "*"),
            Kind = _auKind.SelectedIndex > 0 ? (string)_auKind.SelectedItem : null,
            Result = _auResult.SelectedIndex > 0 ? (string)_auResult.SelectedItem : null,
            Text = string.IsNullOrWhiteSpace(_auText.Text) ? null : _auText.Text.Trim(),
        };

        void RefreshAudit()
        {
            // Guard for calls made before BuildAuditTab has created the list.
            if (_auList == null) { return; }
            Cursor = Cursors.WaitCursor;
            _auList.BeginUpdate();
            try
            {
                _auList.Items.Clear();
                int total = 0;
                // Every matching record is counted, but only the first AuditMaxRows yielded by
                // Query become rows. The status line reports the full count.
                foreach (var r in AuditStore.Query(CurrentAuditFilter()))
                {
                    total++;
                    if (total <= AuditMaxRows)
                    {
                        // One summary text per row. For example Policy "deny", Objects A and B and
                        // Message "x" give "[deny] A, B - x"; the " - " appears only when both
                        // objects and a message exist.
                        string summary = (r.Policy != null ? "[" + r.Policy + "] " : "")
                                       + (r.Objects != null && r.Objects.Count > 0 ? string.Join(", ", r.Objects) + (r.Message != null ? " - " : "") : "")
                                       + r.Message;
                        var item = new ListViewItem(new[]
                        {
                            r.Ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                            r.Tool, r.Kind, r.Result + (r.Late == true ? " (late)" : ""), r.DurationMs.ToString(),
                            (r.Transport == "http" ? "http " : "") + r.Client, summary,
                        })
                        { Tag = r };
                        // Refused calls are orange, errors and timeouts red, other non-read calls
                        // blue; successful reads keep the default color.
                        if (r.Result == "refused")
                        {
                            item.ForeColor = Color.DarkOrange;
                        }
                        else if (r.Result == "error" || r.Result == "timeout")
                        {
                            item.ForeColor = Color.Firebrick;
                        }
                        else if (r.Kind != "read")
                        {
                            item.ForeColor = Color.MediumBlue;
                        }
                        _auList.Items.Add(item);
                    }
                }
                _auStatus.Text = total == 0 ? "No records." :
                    (total > AuditMaxRows ? total + " records, showing the newest " + AuditMaxRows + " (narrow the filter)." : total + " record(s).");
            }
            catch (Exception ex)
            {
                _auStatus.Text = "Cannot read the audit log: " + ex.Message;
            }
            finally
            {
                _auList.EndUpdate();
                Cursor = Cursors.Default;
            }
            // The rebuilt list has no selection, so the detail text is cleared.
            _auDetails.Clear();
        }

        void ShowAuditDetails()
        {
            if (_auList.SelectedItems.Count == 0) { _auDetails.Clear(); return; }
            var r = (ObneLio.Governance.AuditRecord)_auList.SelectedItems[0].Tag;
            // The record is serialized with the audit log's own JsonSettings and parsed back, so
            // the details show the fields as the log writes them, indented.
            var obj = Newtonsoft.Json.Linq.JObject.Parse(Newtonsoft.Json.JsonConvert.SerializeObject(r, ObneLio.Governance.AuditLog.JsonSettings));
            // The local time is prepended because the record's timestamp is stored in UTC; the LF
            // line ends are converted to CRLF for the text box.
            _auDetails.Text = ("local time: " + r.Ts.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff") + "\n" + obj.ToString(Formatting.Indented))
                .Replace("\n", "\r\n");
        }

        void VerifyAudit()
        {
            try
            {
                Cursor = Cursors.WaitCursor;
                // Runs the chain check on the UI thread under a wait cursor. The cursor is reset
                // on success and in the catch.
                var result = AuditStore.Verify(50);
                Cursor = Cursors.Default;
                // With zero records the sequence range shows "-". The head-file sentence is added
                // only when Verify reports that it checked the head.
                string msg = result.Ok
                    ? "Hash chain intact.\n\n" + result.Records + " record(s) in " + result.Files + " file(s), seq "
                      + (result.Records > 0 ? result.FirstSeq + "-" + result.LastSeq : "-")
                      + (result.HeadChecked ? ".\nThe end of the log matches audit.head." : ".")
                    : "The audit log was changed after it was written (or a file is damaged):\n\n" + string.Join("\n", result.Problems.Take(20));
                MessageBox.Show(this, msg, "Audit chain", MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                _auStatus.Text = result.Ok ? "Chain verified: OK (" + result.Records + " records)." : "Chain verification FAILED (" + result.Problems.Count + " problem(s)).";
            }
            catch (Exception ex)
            {
                Cursor = Cursors.Default;
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        void ExportAudit()
        {
            using (var dlg = new SaveFileDialog
            {
                Filter = "CSV (semicolon, Excel)|*.csv|JSON|*.json",
                FileName = "obnelio-audit-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".csv",
                Title = "Export audit records (current filter)",
            })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    // FilterIndex is 1-based: 2 selects JSON and anything else CSV. The filter is
                    // read from the controls again, so the export matches what the list query
                    // would use.
                    int count = AuditStore.Export(dlg.FileName, dlg.FilterIndex == 2 ? "json" : "csv", CurrentAuditFilter());
                    _auStatus.Text = count + " record(s) exported to " + dlg.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, Text);
                }
            }
        }

        // audit tab fields
        DateTimePicker _auFrom, _auTo;
        TextBox _auTool, _auText;
        ComboBox _auKind, _auResult;
        ListView _auList;
        TextBox _auDetails;
        Label _auStatus;

        // changes tab fields
        ListView _chList;
        TextBox _chDetails;
        Label _chStatus;
        ComboBox _chFilter;

        // ---------- fields ----------

        const string Custom = "(custom)";
        /// <summary>
        /// Loaded once when the form is created. It is saved on close, before a server start and
        /// after profile writes; the HTTP tab controls change it as the user edits.
        /// </summary>
        readonly ControlSettings _settings = ControlSettings.Load();
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so RefreshServer can touch controls directly
        /// every 2000 ms.
        /// </summary>
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        readonly NotifyIcon _tray = new NotifyIcon();
        /// <summary>
        /// Set while StopServer waits; RefreshServer then shows "Working..." and disables the
        /// server controls.
        /// </summary>
        bool _busy;

        // profile tab
        ComboBox _presetBox;
        CheckedListBox _groupList;
        Label _profileValue;
        ListView _configList;
        /// <summary>
        /// True while code sets the preset box or group checks, so their event handlers do not feed
        /// the change back.
        /// </summary>
        bool _syncing;

        // http server tab
        TextBox _exeBox;
        NumericUpDown _portBox;
        ComboBox _httpProfileBox;
        Button _startButton, _stopButton, _copyUrlButton;
        Label _statusLabel, _urlLabel;
        TextBox _logBox;
        CheckBox _followLog;

        // keys tab
        TextBox _keyNameBox;
        ListView _keyList;

        // tray
        ToolStripMenuItem _trayStart, _trayStop;

        // -------- update check (never downloads or runs an installer) --------

        readonly ObneLio.Updates.UpdateChecker _updates = new ObneLio.Updates.UpdateChecker(
            AppInfo.ShortVersion, null, null, null, UpdateLog, null, null);
        /// <summary>
        /// 6 * 60 * 60 * 1000 is 21,600,000 ms, six hours. Each tick calls CheckUpdates(false),
        /// which does nothing unless the checker reports a check is due.
        /// </summary>
        readonly System.Windows.Forms.Timer _updateTimer = new System.Windows.Forms.Timer { Interval = 6 * 60 * 60 * 1000 };
        Label _updStatus, _updDetail;
        LinkLabel _updLink;
        CheckBox _updAuto;
        Button _updNow;
        string _updUrl;
        /// <summary>
        /// True while ShowUpdateState sets the auto-check box, so its CheckedChanged handler does
        /// not call SetEnabled.
        /// </summary>
        bool _syncingUpd;

        TabPage BuildUpdatesTab()
        {
            var page = new TabPage("Updates");
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12), AutoScroll = true };
            flow.Controls.Add(new Label
            {
                Text = "ObneLio " + AppInfo.Version, AutoSize = true,
                Font = new Font(Font.FontFamily, Font.Size + 1.5f, FontStyle.Bold),
            });
            _updStatus = new Label { AutoSize = true, MaximumSize = new Size(880, 0), Margin = new Padding(0, 10, 0, 0) };
            flow.Controls.Add(_updStatus);
            // Hidden until ShowUpdateState finds an update; clicks go through OpenUrl with the
            // stored download URL.
            _updLink = new LinkLabel { AutoSize = true, Visible = false, Margin = new Padding(0, 6, 0, 0), Font = new Font(Font, FontStyle.Bold) };
            _updLink.LinkClicked += (s, e) => OpenUrl(_updUrl);
            flow.Controls.Add(_updLink);
            _updDetail = new Label { AutoSize = true, MaximumSize = new Size(880, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(0, 6, 0, 0) };
            flow.Controls.Add(_updDetail);

            var actions = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            _updNow = new Button { Text = "Check now", AutoSize = true };
            _updNow.Click += (s, e) => CheckUpdates(true);
            actions.Controls.Add(_updNow);
            _updAuto = new CheckBox { Text = "Check for new versions automatically (once a day)", AutoSize = true, Margin = new Padding(12, 6, 0, 0) };
            // User changes go to the checker, and an exception from SetEnabled is shown. The
            // displayed state is refreshed either way.
            _updAuto.CheckedChanged += (s, e) =>
            {
                if (_syncingUpd) { return; }
                try { _updates.SetEnabled(_updAuto.Checked); } catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
                ShowUpdateState(null);
            };
            actions.Controls.Add(_updAuto);
            flow.Controls.Add(actions);
            // The User-Agent sample is built from the parsed short version, or from null when it
            // does not parse.
            flow.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(880, 0), ForeColor = SystemColors.GrayText, Margin = new Padding(0, 16, 0, 0),
                Text = "What is sent: one HTTPS request for " + ObneLio.Updates.UpdateEndpoint.ManifestUrl + " with the program version in the User-Agent (\"" + ObneLio.Updates.UpdateChecker.UserAgent(ObneLio.Updates.SemVer.TryParse(AppInfo.ShortVersion, out var iv) ? iv : null) + "\"). "
                    + "No machine ID, no license data. The answer is accepted only with a valid signature. "
                    + "Offline or blocked networks are fine: the check then stays silent. "
                    + "Updates are never downloaded or installed automatically: you download the installer yourself and run it. "
                    + "Administrators can turn the check off for all users with the environment variable OBNELIO_UPDATE_CHECK=off. "
                    + "After an update TIA Portal asks again once whether ObneLio may access it (Openness): confirm it."
            });
            page.Controls.Add(flow);
            return page;
        }

        /// <summary>
        /// Called once from the Load handler. It subscribes the tick handler, so a second call
        /// would run each timed check twice.
        /// </summary>
        void StartUpdateChecks()
        {
            ShowUpdateState(null);
            _updateTimer.Tick += (s, e) => CheckUpdates(false);
            _updateTimer.Start();
            CheckUpdates(false);
        }

        void CheckUpdates(bool force)
        {
            // Timed and startup checks return at once unless the checker says one is due; the
            // Check now button always goes ahead.
            if (!force && !_updates.IsDue())
            {
                return;
            }
            if (force)
            {
                _updNow.Enabled = false;
                _updStatus.Text = "Checking...";
            }
            // The network call runs on the thread pool. Only a forced check asks for an error
            // message; the timed path uses CheckIfDue.
            Task.Run(() =>
            {
                string error = null;
                var info = force ? _updates.CheckNow(out error) : _updates.CheckIfDue();
                return Tuple.Create(info, error);
            }).ContinueWith(t =>
            {
                // The form may have been closed while the check ran.
                if (IsDisposed) { return; }
                _updNow.Enabled = true;
                // A faulted task gives no info, and its base exception message becomes the error.
                var info = t.Status == TaskStatus.RanToCompletion ? t.Result.Item1 : null;
                var error = t.Status == TaskStatus.RanToCompletion ? t.Result.Item2 : t.Exception?.GetBaseException().Message;
                // Errors are shown only for a check the user started; a failed automatic check
                // stays silent here.
                ShowUpdateState(force ? error : null);
                // Falls back to the cached result when this check returned none, so the
                // notification decision can rest on earlier data.
                if (_updates.ShouldNotify(info ?? _updates.Cached()))
                {
                    var note = info ?? _updates.Cached();
                    // Removing the handler before adding it keeps one subscription no matter how
                    // many balloons have been shown.
                    _tray.BalloonTipClicked -= OnUpdateBalloonClicked;
                    _tray.BalloonTipClicked += OnUpdateBalloonClicked;
                    _tray.ShowBalloonTip(10000,
                        note.Security || note.BelowMinimum ? "ObneLio: important update" : "ObneLio update available",
                        note.Notice() + " Click to open the download page.",
                        note.Security || note.BelowMinimum ? ToolTipIcon.Warning : ToolTipIcon.Info);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        void OnUpdateBalloonClicked(object sender, EventArgs e)
        {
            // The handler unsubscribes itself, so a later balloon for something else does not open
            // the download page.
            _tray.BalloonTipClicked -= OnUpdateBalloonClicked;
            OpenUrl(_updates.Cached().DownloadUrl);
        }

        /// <summary>
        /// Shows the cached update state. checkError is the message of a forced check that just
        /// failed; otherwise the last stored error is shown.
        /// </summary>
        void ShowUpdateState(string checkError)
        {
            _syncingUpd = true;
            // An exception while reading UserEnabled is ignored and leaves the box as it was.
            try { _updAuto.Checked = _updates.UserEnabled; } catch { }
            _syncingUpd = false;

            string disabled = _updates.DisabledReason();
            // Check now stays disabled while the checker reports a reason for being disabled.
            _updNow.Enabled = disabled == null;
            var info = _updates.Cached();
            _updLink.Visible = false;
            // The order of cases matters: disabled, then update available, then up to date with a
            // known version, then no data.
            if (disabled != null)
            {
                _updStatus.Text = "Update check: " + disabled + ".";
            }
            else if (info.Available)
            {
                _updStatus.Text = info.Notice();
                _updStatus.ForeColor = info.Security || info.BelowMinimum ? Color.Firebrick : SystemColors.ControlText;
                _updUrl = info.DownloadUrl;
                _updLink.Text = "Update available - download ObneLio " + info.Latest;
                _updLink.Visible = true;
            }
            else if (info.Latest != null)
            {
                _updStatus.ForeColor = SystemColors.ControlText;
                _updStatus.Text = "ObneLio is up to date (newest version: " + info.Latest + ").";
            }
            else
            {
                _updStatus.Text = "No update information yet.";
            }
            var state = ObneLio.Updates.UpdateState.Load(ObneLio.Updates.UpdateState.DefaultDir);
            // A fresh check error takes the place of the stored last error; release notes are
            // listed when the cached info has a URL.
            _updDetail.Text = "Last successful check: " + (state.LastSuccessUtc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") ?? "never")
                + (checkError != null ? "\r\nLast check failed: " + checkError
                   : state.LastError != null ? "\r\nLast attempt failed: " + state.LastError : "")
                + (info.NotesUrl != null ? "\r\nRelease notes: " + info.NotesUrl : "");
        }

        void OpenUrl(string url)
        {
            // Only HTTPS URLs are opened. Anything else, null included, is ignored without a
            // message.
            if (!ObneLio.Updates.UpdateManifest.IsHttps(url))
            {
                return;
            }
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        /// <summary>
        /// Log sink handed to the update checker. Once the file exceeds 256 * 1024 = 262,144 bytes
        /// it is deleted and a new one starts; every failure is swallowed so logging cannot break a
        /// check.
        /// </summary>
        static void UpdateLog(string line)
        {
            try
            {
                string dir = Path.Combine(AppPaths.LocalDataDir, "logs");
                Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "control-updates.log");
                if (File.Exists(file) && new FileInfo(file).Length > 256 * 1024)
                {
                    File.Delete(file);
                }
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        public MainForm()
        {
            Text = "ObneLio Control";
            Size = new Size(980, 680);
            MinimumSize = new Size(820, 560);
            StartPosition = FormStartPosition.CenterScreen;
            Font = SystemFonts.MessageBoxFont;
            Icon = SystemIcons.Application;

            // The tab order here is the order shown; each Build method also stores its controls in
            // fields used later.
            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 5) };
            tabs.TabPages.Add(BuildProfileTab());
            tabs.TabPages.Add(BuildServerTab());
            tabs.TabPages.Add(BuildKeysTab());
            tabs.TabPages.Add(BuildLicenseTab());
            tabs.TabPages.Add(BuildAuditTab());
            tabs.TabPages.Add(BuildPoliciesTab());
            tabs.TabPages.Add(BuildChangesTab());
            tabs.TabPages.Add(BuildUpdatesTab());
            Controls.Add(tabs);

            // The tray is built before Load runs, because RefreshServer sets the tray text and
            // menu items.
            BuildTray();
            _timer.Tick += (s, e) => RefreshServer();
            // Runs after all tabs exist. ApplyPresetToChecks needs the profile tab's controls, and
            // RefreshServer needs the tray items.
            Load += (s, e) =>
            {
                ApplyPresetToChecks(_settings.ClaudeProfile);
                RefreshConfigs();
                RefreshKeys();
                RefreshLicense();
                RefreshServer();
                _timer.Start();
                StartUpdateChecks();
            };
            // Minimizing hides the window; the tray icon's menu or a double-click brings it back.
            Resize += (s, e) => { if (WindowState == FormWindowState.Minimized) { Hide(); } };
            // Closing saves settings and hides the tray icon but does not stop the HTTP server, as
            // the tray's Exit entry states.
            FormClosing += (s, e) =>
            {
                _settings.Save();
                _tray.Visible = false;
            };
        }

        // ---------- profile tab ----------

        TabPage BuildProfileTab()
        {
            var page = new TabPage("Claude profile");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 2, RowCount = 4 };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45f));
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var intro = new Label
            {
                Text = "Tool profile Claude uses when it starts tia-v21 over stdio (environment variable OBNELIO_PROFILE in Claude's config). "
                     + "Fewer groups = fewer tools in Claude's context. 'core' is always on; tia_profile can still change groups during a session.",
                AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(0, 0, 0, 8),
            };
            host.Controls.Add(intro, 0, 0);
            host.SetColumnSpan(intro, 2);

            // left: preset + group checkboxes -> the OBNELIO_PROFILE value
            var left = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var presetRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            presetRow.Controls.Add(new Label { Text = "Preset:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            _presetBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            // All presets are listed, followed by the "(custom)" entry.
            _presetBox.Items.AddRange(Presets.Keys.Cast<object>().ToArray());
            _presetBox.Items.Add(Custom);
            // Picking a preset checks its groups. Events raised while code is syncing, and picking
            // "(custom)", change nothing.
            _presetBox.SelectedIndexChanged += (s, e) =>
            {
                if (_syncing) { return; }
                string name = (string)_presetBox.SelectedItem;
                if (name != Custom) { ApplyPresetToChecks(name); }
            };
            presetRow.Controls.Add(_presetBox);
            left.Controls.Add(presetRow, 0, 0);

            _groupList = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, HorizontalScrollbar = true };
            // Items are added in Groups order, so item index i is Groups[i]. ApplyPresetToChecks
            // and CheckedGroups rely on that match.
            foreach (var g in Groups)
            {
                _groupList.Items.Add(g.Name + "  —  " + g.Description);
            }
            _groupList.ItemCheck += (s, e) =>
            {
                // Item 0 is "core" because Groups lists it first; any attempt to uncheck it is
                // turned back into checked.
                if (e.Index == 0 && e.NewValue != CheckState.Checked) { e.NewValue = CheckState.Checked; } // core stays on
                if (_syncing) { return; }
                // ItemCheck fires before the new check state is stored. BeginInvoke delays
                // SyncPresetFromChecks until the change has been applied, so it reads the new
                // state.
                BeginInvoke(new Action(SyncPresetFromChecks));
            };
            left.Controls.Add(_groupList, 0, 1);

            _profileValue = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 6, 0, 0) };
            left.Controls.Add(_profileValue, 0, 2);
            host.Controls.Add(left, 0, 1);

            // right: config file list
            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10, 0, 0, 0) };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.Controls.Add(new Label
            {
                Text = "Claude configs with a tia-v21 entry (checked = will be updated):", AutoSize = true,
                Margin = new Padding(0, 7, 0, 4),
            }, 0, 0);
            // Each row's Tag holds its ClaudeConfigFile; checked rows are the write targets.
            _configList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true, HideSelection = false,
            };
            _configList.Columns.Add("Client", 130);
            _configList.Columns.Add("Current", 210);
            _configList.Columns.Add("File", 420);
            right.Controls.Add(_configList, 0, 1);
            host.Controls.Add(right, 1, 1);

            // bottom row: actions
            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            var write = new Button { Text = "Write profile to checked configs", AutoSize = true };
            write.Click += (s, e) => WriteProfileToConfigs();
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (s, e) => RefreshConfigs();
            var open = new Button { Text = "Show file in Explorer", AutoSize = true };
            open.Click += (s, e) =>
            {
                if (_configList.SelectedItems.Count == 0) { return; }
                var file = (ClaudeConfigFile)_configList.SelectedItems[0].Tag;
                try { Process.Start("explorer.exe", "/select,\"" + file.Path + "\""); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
            };
            buttons.Controls.Add(write);
            buttons.Controls.Add(refresh);
            buttons.Controls.Add(open);
            host.Controls.Add(buttons, 0, 2);
            host.SetColumnSpan(buttons, 2);

            host.Controls.Add(new Label
            {
                Text = "A timestamped backup (*.bak-obnelio-*) is written next to each file before it is changed. "
                     + "Claude reads the setting when it starts the server: restart Claude (or reconnect the MCP server) afterwards.",
                AutoSize = true, MaximumSize = new Size(900, 0), ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, 6, 0, 0),
            }, 0, 3);
            // The note label added at column 0, row 3 is fetched back so it spans both columns.
            host.SetColumnSpan(host.GetControlFromPosition(0, 3), 2);

            page.Controls.Add(host);
            return page;
        }

        /// <summary>
        /// Sets the group checks and the preset box from a profile string, then updates the
        /// displayed value. _syncing stays true meanwhile, so the events this raises do nothing.
        /// </summary>
        void ApplyPresetToChecks(string profile)
        {
            _syncing = true;
            try
            {
                var groups = ExpandProfile(profile);
                for (int i = 0; i < Groups.Length; i++)
                {
                    // Core, at index 0, is always checked; each other group is checked when the
                    // expanded profile contains it.
                    _groupList.SetItemChecked(i, i == 0 || groups.Contains(Groups[i].Name));
                }
                // A known preset name is selected as is. Null, a group list or an unknown name
                // selects "(custom)"; for example "core,hmi" shows "(custom)" with core and hmi
                // checked.
                string preset = Presets.ContainsKey(profile ?? "") ? profile : Custom;
                // The comparison ignores case, so a stored "PLC" selects the "plc" entry.
                _presetBox.SelectedItem = _presetBox.Items.Cast<string>().First(x => string.Equals(x, preset, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _syncing = false;
            }
            UpdateProfileValue();
        }

        void SyncPresetFromChecks()
        {
            var checkedNames = new HashSet<string>(CheckedGroups(), StringComparer.OrdinalIgnoreCase);
            // Selects the first preset whose groups equal the checked set, or "(custom)". For
            // example core, hmi and analysis select "hmi_work", and core alone selects "core".
            string match = Presets.FirstOrDefault(p => checkedNames.SetEquals(p.Value)).Key ?? Custom;
            _syncing = true;
            try
            {
                _presetBox.SelectedItem = _presetBox.Items.Cast<string>().First(x => x == match);
            }
            finally
            {
                _syncing = false;
            }
            UpdateProfileValue();
        }

        /// <summary>
        /// Names of the checked groups, in Groups order.
        /// </summary>
        IEnumerable<string> CheckedGroups() =>
            Enumerable.Range(0, Groups.Length).Where(i => _groupList.GetItemChecked(i)).Select(i => Groups[i].Name);

        /// <summary>
        /// With a preset selected, its name is written as OBNELIO_PROFILE, not the groups. For
        /// example "plc" is stored, not "core,program,analysis,alarms,project".
        /// </summary>
        string CurrentProfileValue()
        {
            // With a preset selected, its name is returned; with "(custom)", the checked groups
            // joined with commas.
            string preset = (string)_presetBox.SelectedItem;
            if (preset != null && preset != Custom)
            {
                return preset;
            }
            return string.Join(",", CheckedGroups());
        }

        void UpdateProfileValue()
        {
            _profileValue.Text = "OBNELIO_PROFILE = " + CurrentProfileValue();
        }

        /// <summary>Runtime expansion: preset -> groups, '*' -> all, core -> always.</summary>
        internal static HashSet<string> ExpandProfile(string profile)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A blank or null profile is treated as "all".
            if (string.IsNullOrWhiteSpace(profile))
            {
                profile = "all";
            }
            // Commas, semicolons and spaces all separate entries, and empty pieces are dropped.
            foreach (var raw in profile.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var part = raw;
                if (part == "*")
                {
                    foreach (var x in Presets["all"])
                    {
                        result.Add(x);
                    }
                }
                else if (Groups.Any(g => g.Name.Equals(part, StringComparison.OrdinalIgnoreCase)))
                {
                    // The name is added as typed. The set ignores case, so "HMI" and "hmi" count
                    // once.
                    result.Add(part);
                }
                else if (Presets.TryGetValue(part, out var group))
                {
                    foreach (var x in group)
                    {
                        result.Add(x);
                    }
                }
            }
            // For example "plc;hmi" gives core, program, analysis, alarms, project and hmi.
            result.Add("core");
            return result;
        }

        void RefreshConfigs()
        {
            _configList.BeginUpdate();
            _configList.Items.Clear();
            // Only configs whose file has a tia-v21 entry start checked; the others are listed
            // greyed.
            foreach (var f in ClaudeConfigs.Discover())
            {
                var item = new ListViewItem(new[] { f.Kind, f.Describe(), f.Path }) { Tag = f, Checked = f.HasEntry };
                if (!f.HasEntry)
                {
                    item.ForeColor = SystemColors.GrayText;
                }
                _configList.Items.Add(item);
            }
            _configList.EndUpdate();
        }

        void WriteProfileToConfigs()
        {
            // Only checked configs that have a tia-v21 entry are written; checked rows without one
            // are skipped.
            var targets = _configList.CheckedItems.Cast<ListViewItem>()
                .Select(i => (ClaudeConfigFile)i.Tag)
                .Where(f => f.HasEntry)
                .ToList();
            if (targets.Count == 0)
            {
                MessageBox.Show(this, "No checked config with a tia-v21 entry.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string profile = CurrentProfileValue();
            string list = string.Join("\n", targets.Select(t => "• " + t.Path));
            var confirm = MessageBox.Show(this, "Set OBNELIO_PROFILE = " + profile + " in:\n\n" + list + "\n\nA backup of each file is made first.",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK)
            {
                return;
            }
            var results = new List<string>();
            foreach (var f in targets)
            {
                try
                {
                    // Each file is written on its own. A failure is recorded with its message and
                    // does not stop the remaining files.
                    var backup = ClaudeConfigs.WriteProfile(f.Path, profile);
                    results.Add("✓ " + f.Path + "\n    backup: " + Path.GetFileName(backup));
                }
                catch (Exception ex)
                {
                    results.Add("✗ " + f.Path + "\n    " + ex.Message);
                }
            }
            // The profile is remembered even if some writes failed, and is applied to the checks
            // again at the next start.
            _settings.ClaudeProfile = profile;
            _settings.Save();
            RefreshConfigs();
            MessageBox.Show(this, string.Join("\n", results) + "\n\nRestart Claude (or reconnect tia-v21) to use the new profile.",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------- http server tab ----------

        TabPage BuildServerTab()
        {
            var page = new TabPage("HTTP server");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 6 };
            // Five auto-sized rows, then the log box, which takes the rest of the height.
            for (int i = 0; i < 5; i++)
            {
                host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            host.Controls.Add(new Label
            {
                Text = "Optional network transport (MCP Streamable HTTP) for clients that cannot start ObneLio themselves. "
                     + "Listens on 127.0.0.1 only; every request needs an API key (tab 'API keys'). "
                     + "Claude's own stdio server (tia-v21) is not affected by Start/Stop here.",
                AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(0, 0, 0, 8),
            });

            var exeRow = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, ColumnCount = 3 };
            exeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            exeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            exeRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            exeRow.Controls.Add(new Label { Text = "ObneLio.exe:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) }, 0, 0);
            _exeBox = new TextBox { Dock = DockStyle.Fill, Text = _settings.ServerExe };
            // The setting follows each keystroke; it is saved to disk on close or when the server
            // starts.
            _exeBox.TextChanged += (s, e) => _settings.ServerExe = _exeBox.Text.Trim();
            exeRow.Controls.Add(_exeBox, 1, 0);
            var browse = new Button { Text = "Browse...", AutoSize = true };
            browse.Click += (s, e) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "ObneLio.exe|ObneLio.exe|Programs (*.exe)|*.exe", FileName = _exeBox.Text })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _exeBox.Text = dlg.FileName;
                    }
                }
            };
            exeRow.Controls.Add(browse, 2, 0);
            host.Controls.Add(exeRow);

            var portRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            portRow.Controls.Add(new Label { Text = "Port:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            // Only ports from 1024 to 65535 can be chosen.
            _portBox = new NumericUpDown { Minimum = 1024, Maximum = 65535, Value = _settings.Port, Width = 80 };
            // A new port refreshes the status at once, because GetStatus is queried per port.
            _portBox.ValueChanged += (s, e) => { _settings.Port = (int)_portBox.Value; RefreshServer(); };
            portRow.Controls.Add(_portBox);
            portRow.Controls.Add(new Label { Text = "Tool profile:", AutoSize = true, Margin = new Padding(16, 7, 4, 0) });
            // The combo box accepts free text, so a comma-separated group list can be typed as
            // well as a preset picked.
            _httpProfileBox = new ComboBox { Width = 220, Text = _settings.HttpProfile };
            _httpProfileBox.Items.AddRange(Presets.Keys.Cast<object>().ToArray());
            _httpProfileBox.TextChanged += (s, e) => _settings.HttpProfile = _httpProfileBox.Text.Trim();
            portRow.Controls.Add(_httpProfileBox);
            portRow.Controls.Add(new Label { Text = "(preset or comma-separated groups)", AutoSize = true, ForeColor = SystemColors.GrayText, Margin = new Padding(4, 7, 0, 0) });
            host.Controls.Add(portRow);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            _startButton = new Button { Text = "▶  Start", AutoSize = true };
            _startButton.Click += (s, e) => StartServer();
            _stopButton = new Button { Text = "■  Stop", AutoSize = true };
            _stopButton.Click += (s, e) => StopServer();
            _statusLabel = new Label { AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(12, 8, 0, 0) };
            buttons.Controls.Add(_startButton);
            buttons.Controls.Add(_stopButton);
            buttons.Controls.Add(_statusLabel);
            host.Controls.Add(buttons);

            var urlRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            _urlLabel = new Label { AutoSize = true, Margin = new Padding(0, 7, 8, 0) };
            _copyUrlButton = new Button { Text = "Copy URL", AutoSize = true };
            _copyUrlButton.Click += (s, e) => TryCopy(ServerUrl());
            _followLog = new CheckBox { Text = "Follow log", Checked = true, AutoSize = true, Margin = new Padding(16, 7, 0, 0) };
            var logFolder = new Button { Text = "Open log folder", AutoSize = true };
            logFolder.Click += (s, e) =>
            {
                string dir = Path.GetDirectoryName(ServerControl.LogFile);
                if (Directory.Exists(dir))
                {
                    try { Process.Start("explorer.exe", "\"" + dir + "\""); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
                }
            };
            urlRow.Controls.Add(_urlLabel);
            urlRow.Controls.Add(_copyUrlButton);
            urlRow.Controls.Add(_followLog);
            urlRow.Controls.Add(logFolder);
            host.Controls.Add(urlRow);

            _logBox = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Font = new Font(FontFamily.GenericMonospace, 8.5f), BackColor = SystemColors.Window,
            };
            // When the log becomes visible, the caret moves to the end so the newest lines show.
            _logBox.VisibleChanged += (s, e) =>
            {
                if (!_logBox.Visible) { return; }
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.ScrollToCaret();
            };
            host.Controls.Add(_logBox);

            page.Controls.Add(host);
            return page;
        }

        int Port => (int)_portBox.Value;

        string ServerUrl()
        {
            // Uses the URL a running server recorded for this port, otherwise the default endpoint
            // on 127.0.0.1.
            return HttpServerState.Read(Port)?.Url ?? ("http://127.0.0.1:" + Port + "/mcp");
        }

        /// <summary>
        /// Polled every 2 seconds by the timer and after each action. It updates the status, the
        /// button states, the URL, the tray and the log tail for the current port.
        /// </summary>
        void RefreshServer()
        {
            // Guard for calls made before BuildServerTab has created the port box.
            if (_portBox == null) { return; }
            var status = ServerControl.GetStatus(Port);
            _statusLabel.Text = _busy ? "Working..." : status.Text;
            // Running and listening is green; running without listening is orange; a stopped
            // server uses the normal text color.
            _statusLabel.ForeColor = status.Running
                ? (status.Listening ? Color.ForestGreen : Color.DarkOrange)
                : SystemColors.ControlText;
            // Start needs no running server and nothing listening on the port. Stop needs a
            // running server, and neither is enabled while _busy is set.
            _startButton.Enabled = !_busy && !status.Running && !status.Listening;
            _stopButton.Enabled = !_busy && status.Running;
            _portBox.Enabled = !status.Running && !_busy;
            _urlLabel.Text = "Endpoint: " + ServerUrl();
            _tray.Text = "ObneLio Control - HTTP " + (status.Running ? "running" : "stopped");
            _trayStart.Enabled = _startButton.Enabled;
            _trayStop.Enabled = _stopButton.Enabled;

            if (_followLog.Checked)
            {
                // The last 200 log lines are read. The text box is rewritten only when they
                // changed, so the scroll position is not reset every tick.
                string text = ServerControl.TailLog(200);
                if (text != _logBox.Text)
                {
                    _logBox.Text = text;
                    _logBox.SelectionStart = _logBox.TextLength;
                    _logBox.ScrollToCaret();
                }
            }
        }

        void StartServer()
        {
            try
            {
                var keys = ApiKeyStore.Load();
                // All returns true for an empty list, so having no keys at all also triggers the
                // warning.
                if (keys.All(k => k.Revoked) &&
                    MessageBox.Show(this, "There is no active API key yet, so every request to the server would be refused.\n\nStart anyway?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
                // Settings are saved before launch, so the saved file matches the settings the
                // server is started with.
                _settings.Save();
                // The object returned by Start is disposed right away; the server keeps running.
                // Stop and Kill address it by port.
                using (ServerControl.Start(_exeBox.Text.Trim(), Port, _httpProfileBox.Text.Trim()))
                {
                }
                _tray.ShowBalloonTip(2000, "ObneLio", "HTTP server starting on port " + Port, ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshServer();
        }

        async void StopServer()
        {
            // The port is read before the await, so a change to the port box during the wait does
            // not affect this stop.
            int port = Port;
            _busy = true;
            RefreshServer();
            try
            {
                // RequestStop can wait up to 20 seconds, so it runs off the UI thread while _busy
                // shows "Working...".
                bool stopped = await Task.Run(() => ServerControl.RequestStop(port, TimeSpan.FromSeconds(20)));
                if (!stopped &&
                    MessageBox.Show(this, "The HTTP server did not stop within 20 s (a TIA Portal call may still be running or TIA shows a dialog).\n\n" +
                        "Force-close the ObneLio HTTP server process? Unsaved TIA changes made through it may be lost.",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    // Runs only after the stop timed out and the user agreed; the default button
                    // is No.
                    ServerControl.Kill(port);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // _busy is cleared in finally, so the buttons come back even after an error.
                _busy = false;
                RefreshServer();
            }
        }

        // ---------- keys tab ----------

        TabPage BuildKeysTab()
        {
            var page = new TabPage("API keys");
            var host = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(10), ColumnCount = 1, RowCount = 5 };
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            host.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            host.Controls.Add(new Label
            {
                Text = "Keys for the HTTP server. A new key is shown once; only a salted SHA-256 hash is stored, in "
                     + ApiKeyStore.DefaultFilePath + ". Revoking takes effect immediately, also on a running server.",
                AutoSize = true, MaximumSize = new Size(900, 0), Margin = new Padding(0, 0, 0, 8),
            });

            var createRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
            createRow.Controls.Add(new Label { Text = "Name:", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
            _keyNameBox = new TextBox { Width = 260 };
            createRow.Controls.Add(_keyNameBox);
            var create = new Button { Text = "Create key...", AutoSize = true };
            create.Click += (s, e) => CreateKey();
            _keyNameBox.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; CreateKey(); } };
            createRow.Controls.Add(create);
            host.Controls.Add(createRow);

            _keyList = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false,
            };
            _keyList.Columns.Add("Name", 220);
            _keyList.Columns.Add("Key starts with", 140);
            _keyList.Columns.Add("Created", 150);
            _keyList.Columns.Add("Status", 200);
            _keyList.Columns.Add("Id", 120);
            host.Controls.Add(_keyList);

            var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 8, 0, 0) };
            var revoke = new Button { Text = "Revoke selected", AutoSize = true };
            revoke.Click += (s, e) => RevokeSelected();
            var purge = new Button { Text = "Remove revoked", AutoSize = true };
            // Deletes the revoked keys from the store and reloads the list.
            purge.Click += (s, e) => { ApiKeyStore.PurgeRevoked(); RefreshKeys(); };
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            refresh.Click += (s, e) => RefreshKeys();
            buttons.Controls.Add(revoke);
            buttons.Controls.Add(purge);
            buttons.Controls.Add(refresh);
            host.Controls.Add(buttons);

            page.Controls.Add(host);
            return page;
        }

        void RefreshKeys()
        {
            _keyList.BeginUpdate();
            _keyList.Items.Clear();
            try
            {
                // Active keys are listed first, each group newest first.
                foreach (var k in ApiKeyStore.Load().OrderBy(k => k.Revoked).ThenByDescending(k => k.Created))
                {
                    string status = k.Revoked ? "revoked " + k.RevokedAt?.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "active";
                    var item = new ListViewItem(new[]
                    {
                        k.Name, k.Prefix + "…", k.Created.ToLocalTime().ToString("yyyy-MM-dd HH:mm"), status, k.Id,
                    })
                    { Tag = k };
                    if (k.Revoked)
                    {
                        item.ForeColor = SystemColors.GrayText;
                    }
                    _keyList.Items.Add(item);
                }
            }
            catch (Exception ex)
            {
                // A read failure becomes a single row with the error message instead of a message
                // box.
                _keyList.Items.Add(new ListViewItem(new[] { "(cannot read keys: " + ex.Message + ")", "", "", "", "" }));
            }
            _keyList.EndUpdate();
        }

        void CreateKey()
        {
            string name = _keyNameBox.Text.Trim();
            // A key needs a name; an empty or whitespace name is refused before anything is
            // created.
            if (name.Length == 0)
            {
                MessageBox.Show(this, "Give the key a name (e.g. the client or machine that will use it).", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                _keyNameBox.Focus();
                return;
            }
            try
            {
                // Create returns the plain key once; it exists only in this local and the dialog
                // below, since the store keeps a hash.
                string plaintext = ApiKeyStore.Create(name, out var entry);
                _keyNameBox.Clear();
                RefreshKeys();
                // The dialog receives the endpoint URL together with the key.
                using (var dlg = new KeyCreatedDialog(name, plaintext, ServerUrl()))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        void RevokeSelected()
        {
            // Nothing happens without a selection, for the error row whose Tag is not an
            // ApiKeyEntry, or for an already revoked key.
            if (_keyList.SelectedItems.Count == 0 || !(_keyList.SelectedItems[0].Tag is ApiKeyEntry entry) || entry.Revoked)
            {
                return;
            }
            if (MessageBox.Show(this, "Revoke key '" + entry.Name + "' (" + entry.Prefix + "…)? Clients using it are refused immediately.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // The list is reloaded after the revoke.
            ApiKeyStore.Revoke(entry.Id);
            RefreshKeys();
        }

        // ---------- tray ----------

        void BuildTray()
        {
            // Tray menu: open the window, start and stop the HTTP server, and exit. RefreshServer
            // enables and disables the two server items.
            var menu = new ContextMenuStrip();
            menu.Items.Add("Open ObneLio Control", null, (s, e) => ShowFromTray());
            _trayStart = new ToolStripMenuItem("Start HTTP server", null, (s, e) => StartServer());
            _trayStop = new ToolStripMenuItem("Stop HTTP server", null, (s, e) => StopServer());
            menu.Items.Add(_trayStart);
            menu.Items.Add(_trayStop);
            menu.Items.Add(new ToolStripSeparator());
            // Close raises FormClosing, which saves settings and hides the icon; the HTTP server
            // process is not stopped.
            menu.Items.Add("Exit (server keeps running)", null, (s, e) => Close());
            _tray.Icon = SystemIcons.Application;
            _tray.Text = "ObneLio Control";
            _tray.ContextMenuStrip = menu;
            _tray.Visible = true;
            _tray.DoubleClick += (s, e) => ShowFromTray();
        }

        void ShowFromTray()
        {
            // The window may have been hidden by a minimize, so it is shown, restored to normal
            // size and activated.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        void TryCopy(string text)
        {
            try
            {
                // Clipboard access can fail while another process holds it; the failure becomes a
                // warning box.
                Clipboard.SetText(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Clipboard error: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer and tray icon are fields created with the form, so they are disposed
                // here with it.
                _timer.Dispose();
                _tray.Dispose();
            }
            base.Dispose(disposing);
        }

        // ---------- data ----------

        internal static readonly (string Name, string Description)[] Groups =
        {
            ("core", "always on: connect/open/save, blocks, compile, tags, tia_profile"),
            ("program", "program export/import, block details, LAD/FBD, watch tables, bulk tags, software units"),
            ("analysis", "cross references, code search, compare, code check, reports, docs, PLC<->HMI usage"),
            ("hardware", "hardware tree, IO addresses, network/topology, AML, GSD"),
            ("hmi", "WinCC Unified screens, tags, alarms, text lists, scripts, compile"),
            ("alarms", "PLC alarms, project languages/texts, ProDiag, system diagnostics"),
            ("project", "create/close/retrieve/archive project, rename, VCI"),
            ("library", "global/project libraries, types, master copies"),
            ("technology", "technology objects (PID, axes)"),
            ("safety", "safety summary (read-only)"),
            ("security", "UMAC, access protection, security audit"),
            ("opcua", "OPC UA server interfaces, nodesets, settings"),
            ("online", "online/download (PLCSIM by default), PLCSIM Advanced"),
            ("generator", "clone a unit with undo"),
        };

        /// <summary>
        /// Lookup ignores case. Groups is declared first, and static initializers run in textual
        /// order, so Groups is filled before "all" copies every group name from it.
        /// </summary>
        internal static readonly Dictionary<string, string[]> Presets =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
            {
                ["plc"] = new[] { "core", "program", "analysis", "alarms", "project" },
                ["hmi_work"] = new[] { "core", "hmi", "analysis" },
                ["hw"] = new[] { "core", "hardware", "safety", "online" },
                ["review"] = new[] { "core", "analysis", "security" },
                ["core"] = new[] { "core" },
                ["all"] = Groups.Select(g => g.Name).ToArray(),
            };
    }
}
