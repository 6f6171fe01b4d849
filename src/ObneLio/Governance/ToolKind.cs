/*
 * Names the seven kinds of tool call as lowercase strings and checks, ignoring case, whether a
 * given string is one of them.
 */
using System;
using System.Linq;

namespace ObneLio.Governance
{
    // The kind of a tool call.
    internal static class ToolKind
    {
        public const string Read = "read";
        public const string Write = "write";
        public const string Download = "download";
        public const string Delete = "delete";
        public const string Safety = "safety";
        public const string Hardware = "hardware";
        public const string License = "license";

        public static readonly string[] All = { Read, Write, Download, Delete, Safety, Hardware, License };

        public static bool IsKnown(string kind)
        {
            // A null kind is tested as an empty string, which matches no kind, so it returns
            // false.
            return All.Contains(kind ?? "", StringComparer.OrdinalIgnoreCase);
        }
    }
}
