/*
 * Defines the JSON-serialized records for a change set: status strings, the tool calls it made,
 * the objects it claims to have changed, its approval request and its rollback result. Newtonsoft
 * attributes map each property to a short snake_case key, and properties marked
 * NullValueHandling.Ignore are left out of the output when null. ChangeObject derives a lowercase
 * identity key and a display title from its category, name and PLC, and turns itself into a
 * SnapshotTarget so the object can be read again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>Lifecycle of a candidate configuration.</summary>
    internal static class ChangeSetStatus
    {
        /// <summary>
        /// Status values are plain strings rather than an enum, so they are stored in JSON exactly
        /// as written here and compared by ordinal string equality.
        /// </summary>
        public const string Open = "open";
        /// <summary>Work finished; waiting for review/approval.</summary>
        public const string Closed = "closed";
        /// <summary>
        /// Set while an approval request is outstanding; see ApprovalInfo for the request itself.
        /// </summary>
        public const string PendingApproval = "pending_approval";
        public const string Approved = "approved";
        public const string Applied = "applied";
        public const string Failed = "failed";
        public const string Rejected = "rejected";
        public const string Expired = "expired";
        /// <summary>
        /// RolledBack is separate from Applied and is not among the values IsFinalApproval accepts.
        /// </summary>
        public const string RolledBack = "rolled_back";

        /// <summary>
        /// True only for Applied, Failed, Rejected and Expired; Open, Closed, PendingApproval,
        /// Approved, RolledBack, null and any other string return false.
        /// </summary>
        public static bool IsFinalApproval(string s)
        { return s == Applied || s == Failed || s == Rejected || s == Expired; }
    }

    /// <summary>
    /// One tool call as the model made it: what was asked and what the tool
    /// answered. Joined to the audit log by sequence number.
    /// </summary>
    internal sealed class ChangeCall
    {
        [JsonProperty("n")] public int Index { get; set; }
        [JsonProperty("ts")] public DateTime Ts { get; set; }
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)] public JObject Args { get; set; }
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)] public string Result { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message { get; set; }
        /// <summary>
        /// Nullable so a call with no audit entry omits the key instead of writing 0.
        /// </summary>
        [JsonProperty("audit_seq", NullValueHandling = NullValueHandling.Ignore)] public long? AuditSeq { get; set; }
        [JsonProperty("approval", NullValueHandling = NullValueHandling.Ignore)] public string Approval { get; set; }
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note { get; set; }
        /// <summary>Unfiltered audit record (never persisted).</summary>
        [JsonIgnore] public AuditRecord Record { get; set; }
    }

    /// <summary>One project object a ChangeSet claims to have changed.</summary>
    internal sealed class ChangeObject
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("plc", NullValueHandling = NullValueHandling.Ignore)] public string Plc { get; set; }
        [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)] public string Folder { get; set; }
        [JsonProperty("subtype", NullValueHandling = NullValueHandling.Ignore)] public string SubType { get; set; }
        [JsonProperty("existed_before")] public bool ExistedBefore { get; set; }
        /// <summary>
        /// Tri-state: null means not yet determined and is omitted from JSON, unlike ExistedBefore,
        /// which is always written.
        /// </summary>
        [JsonProperty("exists_after", NullValueHandling = NullValueHandling.Ignore)] public bool? ExistsAfter { get; set; }
        [JsonProperty("before", NullValueHandling = NullValueHandling.Ignore)] public string Before { get; set; }
        [JsonProperty("before_restore", NullValueHandling = NullValueHandling.Ignore)] public string BeforeRestore { get; set; }
        [JsonProperty("after", NullValueHandling = NullValueHandling.Ignore)] public string After { get; set; }
        [JsonProperty("preview", NullValueHandling = NullValueHandling.Ignore)] public string Preview { get; set; }
        [JsonProperty("restorable")] public bool Restorable { get; set; }
        /// <summary>
        /// Starts as "unknown" so a freshly built object always serializes a status.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; } = "unknown";
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note { get; set; }
        [JsonProperty("default_table", NullValueHandling = NullValueHandling.Ignore)] public bool? DefaultTable { get; set; }
        [JsonProperty("read_tool", NullValueHandling = NullValueHandling.Ignore)] public string ReadTool { get; set; }
        [JsonProperty("read_args", NullValueHandling = NullValueHandling.Ignore)] public JObject ReadArgs { get; set; }
        /// <summary>
        /// Hashes and Calls start as empty collections, so code that builds a ChangeObject can add
        /// to them without a null check.
        /// </summary>
        [JsonProperty("sha256")] public Dictionary<string, string> Hashes { get; set; } = new Dictionary<string, string>();
        [JsonProperty("calls")] public List<int> Calls { get; set; } = new List<int>();

        /// <summary>
        /// Null Plc or Name concatenate as empty text, e.g. Category "tag_table", Plc null, Name
        /// "Motors" gives "tag_table::motors"; lowercasing makes keys differing only by case
        /// collide.
        /// </summary>
        [JsonIgnore]
        public string Key { get { return (Category + ":" + Plc + ":" + Name).ToLowerInvariant(); } }

        [JsonIgnore]
        public string Title
        {
            get
            {
                // Category must be non-null here because Replace is called on it. Example:
                // "tag_table", "Motors", "PLC_1" gives "tag table Motors (PLC_1)", while Category
                // "json" drops the prefix and gives "Motors (PLC_1)".
                return (Category == "json" ? "" : (Category.Replace('_', ' ') + " "))
                    + Name + (string.IsNullOrEmpty(Plc) ? "" : " (" + Plc + ")");
            }
        }

        public SnapshotTarget ToTarget()
        {
            // ReadArgs is assigned by reference, so the target and this object share one JObject.
            return new SnapshotTarget
            {
                Category = Category, Name = Name, Plc = Plc,
                ReadTool = ReadTool, ReadArgs = ReadArgs,
            };
        }
    }

    /// <summary>Approval request attached to a ChangeSet (mirrors the approval queue record).</summary>
    internal sealed class ApprovalInfo
    {
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("args")] public JObject Args { get; set; }
        [JsonProperty("args_sha256")] public string ArgsHash { get; set; }
        [JsonProperty("requested")] public DateTime Requested { get; set; }
        [JsonProperty("expires")] public DateTime Expires { get; set; }
        [JsonProperty("needs_credentials")] public bool NeedsCredentials { get; set; }
        [JsonProperty("decision", NullValueHandling = NullValueHandling.Ignore)] public string Decision { get; set; }
        [JsonProperty("decided", NullValueHandling = NullValueHandling.Ignore)] public DateTime? Decided { get; set; }
        [JsonProperty("decided_by", NullValueHandling = NullValueHandling.Ignore)] public string DecidedBy { get; set; }
        [JsonProperty("how", NullValueHandling = NullValueHandling.Ignore)] public string How { get; set; }
        [JsonProperty("executed", NullValueHandling = NullValueHandling.Ignore)] public DateTime? Executed { get; set; }
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)] public string Result { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message { get; set; }
    }

    /// <summary>Result of an explicit rollback to the before-state.</summary>
    internal sealed class RollbackInfo
    {
        /// <summary>
        /// Objects holds one free-form JSON entry per object handled by the rollback and starts
        /// empty.
        /// </summary>
        [JsonProperty("at")] public DateTime At { get; set; }
        [JsonProperty("ok")] public bool Ok { get; set; }
        [JsonProperty("objects")] public List<JObject> Objects { get; set; } = new List<JObject>();
    }
}
