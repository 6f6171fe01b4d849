using System;
using Newtonsoft.Json.Linq;
using ObneLio;

namespace ObneLio
{
    /// <summary>
    /// Refused is separate from IsError so a refused call can be told apart from a failed one.
    /// </summary>
    internal sealed class ToolOutcome { public string Text; public bool IsError; public bool Refused; }

    internal sealed class ToolDef
    {
        public string Name, Description;
        public string Group = "core";
        public JObject Schema;              // JSON Schema for the arguments
        /// <summary>
        /// Receives the argument object described by Schema; its return value becomes the tool
        /// result.
        /// </summary>
        public Func<JObject, object> Handler;
    }

    // Caller identity the agent reports.
    internal sealed class CallerInfo { public string Client, Transport; }
}
