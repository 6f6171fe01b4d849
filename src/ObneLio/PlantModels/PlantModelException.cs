using System;

namespace ObneLio.PlantModels
{
    /// <summary>
    /// A model that cannot be loaded or is invalid.
    /// </summary>
    internal sealed class PlantModelException : Exception
    {
        /// <summary>
        /// The message is shown as-is, so each throw site puts the location (file, block index or
        /// section) in front of the text.
        /// </summary>
        public PlantModelException(string message) : base(message) { }
    }
}
