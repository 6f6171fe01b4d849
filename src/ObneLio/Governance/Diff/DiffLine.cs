using System.Collections.Generic;

namespace ObneLio.Governance.Diff {
    /// <summary>A single line of a diff: unchanged, added, or removed.</summary>
    internal sealed class DiffLine {
        /// <summary>
        /// Op is ' ' for a line in both texts, '+' for one only in the new text and '-' for one
        /// only in the old.
        /// </summary>
        public char Op;        // ' ', '+', or '-'
        public int OldNo;      // line number in the old text
        public int NewNo;      // line number in the new text
        public string Text;
        public override string ToString() => Op + Text;
    }

    /// <summary>A group of changes with their surrounding context lines.</summary>
    internal sealed class DiffHunk {
        public int OldStart, OldCount, NewStart, NewCount;
        public List<DiffLine> Lines = new List<DiffLine>();
        /// <summary>
        /// With OldStart 10, OldCount 3, NewStart 10, NewCount 4 the header reads "@@ -10,3 +10,4
        /// @@".
        /// </summary>
        public string Header => "@@ -" + OldStart + "," + OldCount + " +" + NewStart + "," + NewCount + " @@";
    }
}
