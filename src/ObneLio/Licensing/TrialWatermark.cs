using System;

namespace ObneLio.Licensing
{
    // demo-enforcement.spec.md — watermark text + application. Internal only: it modifies downloaded
    // projects and rendered HTML, never TIA user programs (spec §2, §7).

    /// <summary>
    /// TRIAL watermark (spec §2, §3 sentence 6, §7, §9.1): banner strings plus the appliers the
    /// export/doc tools use when the trial is active. Active is a volatile bool per process.
    /// House rule: source-altering appliers must never throw (they return the text unchanged).
    /// </summary>
    internal static class TrialWatermark
    {
        /// <summary>Process-wide switch — true only while the trial must run.</summary>
        public static volatile bool Active = false;

        // -------- single source of truth for the three shapes (spec §7) --------

        public const string Text = "TRIAL - made with the ObneLio demo trial, not licensed for production use";
        /// <summary>
        /// Ends in a blank line so the banner is a separate blockquote and does not merge into the
        /// first paragraph.
        /// </summary>
        public const string MarkdownBannerText = "> **TRIAL** - made with the ObneLio demo trial, not licensed for production use.\n\n";
        public const string HtmlBannerText =
            "<div class=\"obnelio-trial\" style=\"background:#b00020;color:#fff;font:bold 14px sans-serif;padding:6px 12px;text-align:center\">TRIAL - made with the ObneLio demo trial, not licensed for production use</div>" +
            "<div aria-hidden=\"true\" style=\"position:fixed;top:40%;left:0;right:0;text-align:center;font:bold 120px sans-serif;color:rgba(176,0,32,0.10);transform:rotate(-30deg);pointer-events:none;z-index:9999\">TRIAL</div>";

        /// <summary>Banner prefixed to trial Markdown output; empty when the trial is not active.</summary>
        public static string MarkdownBanner { get { return Active ? MarkdownBannerText : ""; } }

        /// <summary>Banner block inserted into trial HTML output; empty when not active.</summary>
        public static string HtmlBanner { get { return Active ? HtmlBannerText : ""; } }

        /// <summary>
        /// Inserts <see cref="HtmlBanner"/> right after the opening of HTML's body element, or at
        /// the very start when the body element is absent; unchanged when not active or the text is
        /// empty (spec §2, §7 — rendered-doc tools only, never the project).
        /// </summary>
        public static string ApplyHtml(string html)
        {
            // An empty document is returned as is, so a banner is never the whole output.
            if (!Active || string.IsNullOrEmpty(html)) return html;
            // Matches "<body" case-insensitively; the first hit wins, even inside a comment or
            // script.
            int body = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            if (body < 0) return HtmlBanner + html;                      // no body element — prepend
            int close = html.IndexOf('>', body);
            // The banner goes after the '>' of the body tag; an unclosed tag falls back to
            // prepending.
            return close < 0 ? HtmlBanner + html : html.Insert(close + 1, HtmlBanner);
        }

        /// <summary>
        /// Prefixes <see cref="MarkdownBanner"/> when active; unchanged otherwise (spec §2, §7).
        /// </summary>
        public static string ApplyMarkdown(string md)
        {
            // Null stays null; an empty string still gets the banner, unlike ApplyHtml.
            if (!Active || md == null) return md;
            return MarkdownBanner + md;
        }

        /// <summary>
        /// Inserts the single-line TRIAL marker into exported PLC source by file extension (spec §2,
        /// §7): XML/AML after the declaration (IndexOf "?>") or at the top of the document when no
        /// declaration, '//'-style for SCL/DB/UDT; unchanged for other extensions and when the trial
        /// is not active.
        /// </summary>
        public static string ApplySource(string text, string extension)
        {
            if (!Active || text == null) return text;
            string ext = (extension ?? "").TrimStart('.').ToLowerInvariant();
            if (ext == "xml" || ext == "aml")
            {
                string marker = "<!-- " + Text + " -->";
                // Only a declaration at offset 0 counts; a BOM or leading whitespace sends the
                // marker to the top, above the declaration.
                if (text.StartsWith("<?xml", StringComparison.Ordinal))
                {
                    int close = text.IndexOf("?>", StringComparison.Ordinal);
                    // The marker goes after "?>" because nothing may precede the XML declaration;
                    // close > 0 rules out the not-found result of -1.
                    if (close > 0) return text.Substring(0, close + 2) + "\r\n" + marker + text.Substring(close + 2);
                }
                return marker + "\r\n" + text;
            }
            // SCL, DB and UDT sources take '//' line comments; every other extension is returned
            // unchanged.
            if (ext == "scl" || ext == "db" || ext == "udt")
                return "// " + Text + "\r\n" + text;
            return text;
        }
    }
}
