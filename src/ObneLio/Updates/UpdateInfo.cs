/*
 * Holds the user-facing result of a check and renders it as a one-line notice.
 */
using System.Text;

namespace ObneLio.Updates
{
    internal sealed class UpdateInfo
    {
        public string Current, Latest, Released, NotesUrl, DownloadUrl, Message;
        public bool Available, BelowMinimum, Security;
        public System.DateTime? CheckedUtc;

        public string Notice()
        {
            if (!Available) return null;
            var s = new StringBuilder();
            // BelowMinimum takes precedence over Security, so an unsupported version gets the
            // stronger wording even for a security release.
            if (BelowMinimum || Security)
                s.Append(BelowMinimum
                    ? "IMPORTANT: ObneLio " + Current + " is no longer supported; please update to " + Latest
                    : "Security update: ObneLio " + Latest + " is available (you have " + Current + "); please update soon");
            else
                s.Append("ObneLio " + Latest + " is available (you have " + Current + ")");
            s.Append(". Download: ").Append(DownloadUrl ?? UpdateEndpoint.DefaultDownloadPage);
            if (!string.IsNullOrEmpty(Message)) s.Append(" - ").Append(Message);
            return s.ToString();
        }

        public static UpdateInfo From(SemVer current, UpdateRelease rel, System.DateTime? checkedUtc)
        {
            var i = new UpdateInfo { Current = current == null ? null : current.ToString(), CheckedUtc = checkedUtc };
            // Without a release or a known current version, only Current and CheckedUtc are set,
            // so Available stays false.
            if (rel == null || current == null) return i;

            i.Latest      = rel.Version.ToString();
            i.Released    = rel.Released;
            i.NotesUrl    = rel.Notes;
            i.DownloadUrl = rel.DownloadPage ?? UpdateEndpoint.DefaultDownloadPage;
            i.Message     = rel.Message;
            // Security and BelowMinimum are set only when an update is available. For example,
            // current 1.2.0 and release 1.3.0 with minimum 1.2.5 gives Available and BelowMinimum
            // true.
            i.Available   = rel.Version.CompareTo(current) > 0;
            i.Security    = i.Available && rel.Security;
            i.BelowMinimum= i.Available && rel.MinimumSupported != null && current.CompareTo(rel.MinimumSupported) < 0;
            return i;
        }
    }
}
