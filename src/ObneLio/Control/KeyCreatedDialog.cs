/*
 * A modal dialog that shows a freshly created API key next to a ready-made Claude Code command and
 * an mcpServers JSON entry, both built from the key and the server URL. Three copy buttons each
 * put one of these strings on the clipboard. The layout is a single-column table, so each added
 * control fills the next row in the order it is added.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObneLio.Control
{
    /// <summary>Shown right after creating an API key: the raw key exists only in this dialog
    /// (ObneLio stores a salted hash), so it offers copy buttons and ready-to-paste client configs.</summary>
    internal sealed class KeyCreatedDialog : Form
    {
        public KeyCreatedDialog(string name, string key, string url) {
            Text = "API key created: " + name;
            StartPosition = FormStartPosition.CenterParent; Size = new Size(760, 480); MinimumSize = new Size(600, 400); ShowInTaskbar = false;
            Font = SystemFonts.MessageBoxFont;

            // The key and URL go into the command verbatim, so the copied command matches the key
            // box exactly.
            string claudeCmd = "claude mcp add --transport http tia-v21-http " + url + " --header \"Authorization: Bearer " + key + "\"";
            // Only a property fragment, not a whole JSON document, meant to be pasted inside an
            // existing mcpServers object; CRLF breaks keep it on separate lines in the TextBox.
            string json = "\"tia-v21-http\": {\r\n  \"type\": \"http\",\r\n  \"url\": \"" + url + "\",\r\n  \"headers\": { \"Authorization\": \"Bearer " + key + "\" }\r\n}";

            // There are eight row styles for the eight controls added below; adding or reordering
            // a control needs a matching RowStyle at the same position.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12), ColumnCount = 1, RowCount = 8 };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // warning
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // key box
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // copy buttons
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // claude label
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // claude command box
            // Only this percent row grows, so resizing the dialog gives all extra height to the
            // JSON box.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // json box (grows)
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // note
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // close
            layout.Controls.Add(new Label { Text = "Copy the key now: it is shown only this once. ObneLio stores only a salted hash of it.", AutoSize = true, ForeColor = Color.DarkRed, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(0, 0, 0, 8) });

            var keyBox = new TextBox { Text = key, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10f) };
            layout.Controls.Add(keyBox);

            var copyRow = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 10) };
            // Each lambda returns the string captured here, so the clipboard gets exactly what the
            // matching box shows.
            copyRow.Controls.Add(CopyButton("Copy key", () => key));
            copyRow.Controls.Add(CopyButton("Copy Claude Code command", () => claudeCmd));
            copyRow.Controls.Add(CopyButton("Copy JSON config entry", () => json));
            layout.Controls.Add(copyRow);

            layout.Controls.Add(new Label { Text = "Claude Code (command line):", AutoSize = true });
            var claudeBox = new TextBox { Text = claudeCmd, ReadOnly = true, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f) };
            layout.Controls.Add(claudeBox);

            // The leading comment line is for display only; the copy button copies the bare json
            // without it.
            var jsonBox = new TextBox { Text = "// mcpServers entry for ~/.claude.json, a project's .mcp.json or any MCP client with HTTP support:\r\n" + json, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f), Margin = new Padding(3, 10, 3, 3) };
            layout.Controls.Add(jsonBox);
            layout.Controls.Add(new Label { Text = "The HTTP server must be running (tab 'HTTP server'). Treat the key like a password; revoke it in the 'API keys' tab if it leaks.", AutoSize = true, MaximumSize = new Size(700, 0), Margin = new Padding(0, 8, 0, 8) });

            var close = new Button { Text = "Close", DialogResult = DialogResult.OK, AutoSize = true, Anchor = AnchorStyles.Right };
            layout.Controls.Add(close);
            // Both Enter and Esc close the dialog through this button with DialogResult.OK.
            AcceptButton = close; CancelButton = close;
            Controls.Add(layout);
            // Selecting and focusing the key once the dialog is visible lets Ctrl+C copy it at
            // once.
            Shown += (s, e) => { keyBox.SelectAll(); keyBox.Focus(); };
        }

        private static Button CopyButton(string text, Func<string> value) {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => {
                // The check mark is appended to the original caption, not the current one, so
                // repeated clicks never stack marks; on a clipboard failure the caption stays
                // unchanged.
                try { Clipboard.SetText(value()); b.Text = text + "  ✓"; }
                catch (Exception ex) { MessageBox.Show("Clipboard error: " + ex.Message, "ObneLio Control", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            return b;
        }
    }
}
