using System;
using System.Collections.Generic;

namespace ObneLio.Governance.Diff
{
    // SCL (Structured Control Language -- TIA source for PLC block code) data model:
    // a parsed unit is HEADER (kind, name, attributes, declared members) + BODY lines.
    internal sealed class SclMember
    {
        public string Section, Path, Type, StartValue, Comment;
        public string Attributes;

        /// <summary>One-line human description:  Count : Int := 5 (Static)</summary>
        public string Describe()
        {
            // Produces e.g. "Count : Int := 5 (Static)"; the section is omitted when null or
            // "STRUCT".
            return Path + " : " + Type + (StartValue != null ? " := " + StartValue : "")
                 + (Section != null && Section != "STRUCT" ? " (" + Section + ")" : "");
        }
    }

    internal sealed class SclUnit
    {
        public string Kind;                                // FUNCTION_BLOCK / FUNCTION / ORGANIZATION_BLOCK / DATA_BLOCK
        public string Name;
        /// <summary>
        /// Set for FUNCTION units only.
        /// </summary>
        public string ReturnType;                          // FUNCTION only
        public string Version;
        public string Title;
        public string BlockAttributes;
        /// <summary>
        /// Holds the line number where the BODY part starts.
        /// </summary>
        public int BodyStartLine;
        public List<SclMember> Members = new List<SclMember>();
        /// <summary>
        /// Keys are compared ignoring case.
        /// </summary>
        public Dictionary<string, string> DbValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> Body = new List<string>();
    }
}
