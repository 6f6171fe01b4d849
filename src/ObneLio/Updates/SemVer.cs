/*
 * Parses and orders version strings of the form major.minor[.patch[.0]] with an optional
 * prerelease tag, using semantic-versioning precedence; the update code uses it to compare the
 * running version with manifest releases and to round-trip stored versions through ToString.
 */
using System;
using System.Globalization;
using System.Linq;

namespace ObneLio.Updates
{
    internal sealed class SemVer : IComparable<SemVer>
    {
        public int Major, Minor, Patch;
        public string Pre = "";

        /// <summary>
        /// Accepts an optional leading 'v', drops any '+build' suffix and splits off the prerelease
        /// at the first '-', so "v1.4-rc.1+abc" yields 1.4.0-rc.1. Two to four numeric parts are
        /// allowed, a fourth only if it is 0, and NumberStyles.None rejects signs, spaces and
        /// values beyond int range.
        /// </summary>
        public static bool TryParse(string s, out SemVer v)
        {
            v = null;
            if (string.IsNullOrWhiteSpace(s)) return false;
            s = s.Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);

            int plus = s.IndexOf('+');
            if (plus >= 0) s = s.Substring(0, plus);

            var pre = "";
            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                pre = s.Substring(dash + 1);
                s = s.Substring(0, dash);
                if (pre.Length == 0) return false;
            }

            var parts = s.Split('.');
            if (parts.Length < 2 || parts.Length > 4) return false;

            var nums = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n)) return false;
                if (i < 3) nums[i] = n;
                else if (n != 0) return false;
            }

            // Each dot-separated prerelease identifier must be non-empty and contain only ASCII
            // letters, digits or '-', so "rc..1" and "rc_1" both fail.
            if (pre.Length > 0 && pre.Split('.').Any(p => p.Length == 0 || p.Any(c => (!char.IsLetterOrDigit(c) || c >= 128) && c != '-')))
                return false;

            v = new SemVer { Major = nums[0], Minor = nums[1], Patch = nums[2], Pre = pre };
            return true;
        }

        public static SemVer Parse(string s)
        {
            SemVer v;
            if (!TryParse(s, out v)) throw new FormatException("not a version: '" + s + "'");
            return v;
        }

        public int CompareTo(SemVer o)
        {
            if (o == null) return 1;
            int c = Major.CompareTo(o.Major);
            if (c != 0) return c;
            c = Minor.CompareTo(o.Minor);
            if (c != 0) return c;
            c = Patch.CompareTo(o.Patch);
            if (c != 0) return c;
            // A release ranks above any prerelease with the same numbers, so 2.0.0 is greater than
            // 2.0.0-rc.1.
            if (Pre.Length == 0) return o.Pre.Length == 0 ? 0 : 1;
            if (o.Pre.Length == 0) return -1;
            var a = Pre.Split('.');
            var b = o.Pre.Split('.');
            // Identifiers are compared pairwise: numbers numerically, numbers below text, and text
            // ordinally. If all shared identifiers tie, the longer list wins, so alpha < alpha.1 <
            // beta.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                int x, y;
                bool nx = int.TryParse(a[i], NumberStyles.None, CultureInfo.InvariantCulture, out x);
                bool ny = int.TryParse(b[i], NumberStyles.None, CultureInfo.InvariantCulture, out y);
                if (nx && ny) c = x.CompareTo(y);
                else if (nx) c = -1;
                else if (ny) c = 1;
                else c = string.CompareOrdinal(a[i], b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        public override string ToString() { return Major + "." + Minor + "." + Patch + (Pre.Length > 0 ? "-" + Pre : ""); }
    }
}
