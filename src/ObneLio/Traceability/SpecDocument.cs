using System.Collections.Generic;

namespace ObneLio.Traceability
{
    /// <summary>
    /// One block of a requirements document in reading order.
    ///
    /// <c>Kind</c> is what the spec <i>is</i>: heading / paragraph / item /
    /// row (table line) / figure (image caption). The extractor decides which
    /// blocks carry obligations; the block itself is descriptive only.
    /// </summary>
    sealed class SpecBlock
    {
        public string Kind;          // heading | subheading | para | item | row | figure
        public string Text;
        public int? Page;            // 1-based, when the format has pages (PDF)
        public int? Line;            // 1-based line (text files), or table-row / figure index
        public int Level;            // heading depth (1 = chapter)
        /// <summary>
        /// This is null for unnumbered headings. The extractor then treats what follows as front
        /// matter.
        /// </summary>
        public string Number;        // "3.12" when the heading carries a number
        public string Marker;        // list bullet / number as written
        /// <summary>
        /// Rows may carry null here. In that case the extractor falls back to Text as a single
        /// cell.
        /// </summary>
        public List<string> Cells;   // non-empty for table rows
        /// <summary>
        /// A header row with any digit in a cell is still treated as data by the extractor.
        /// </summary>
        public bool HeaderRow;       // first row of a table (column labels)
        public override string ToString() => Kind + (Number != null ? " " + Number : "") + ": " + Text;
    }

    sealed class SpecDocument
    {
        public string Path;
        public string Type;          // pdf | docx | md | html | txt
        public string Extractor;
        public int Pages;
        public List<SpecBlock> Blocks = new List<SpecBlock>();
        public List<string> Notes = new List<string>();
    }
}
