using System;

namespace ObneLio.Traceability
{
    /// <summary>
    /// A PLC tag/symbol discovered in the PLC symbol table, with its name,
    /// data type, memory area, address and PLC comment.
    /// </summary>
    internal sealed class TagInfo
    {
        /// <summary>
        /// Plain public fields with no defaults, so any value left unset stays null, and readers
        /// must allow for that.
        /// </summary>
        public string Name;
        public string DataType;   // bare DataTypeName, e.g. "String", "Word", "Struct", "Real"
        public string Area;
        public string Address;
        public string Comment;
    }
}
