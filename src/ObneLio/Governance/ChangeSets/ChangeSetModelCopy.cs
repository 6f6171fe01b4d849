/*
 * Defines the JSON shapes stored for change sets: status strings, the call log, touched objects,
 * approval data and rollback results. Property names are fixed by JsonProperty attributes, and
 * most optional fields are left out of the JSON when null. Members marked JsonIgnore are computed
 * or runtime-only and are never written.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>Set statuses.</summary>
    internal static class ChangeSetStatus
    {
        /// <summary>
        /// Stored as these exact strings and compared with ==, so the text is case-sensitive, and
        /// sets saved with older text would no longer match.
        /// </summary>
        public const string Open = "open";
        public const string Closed = "closed";
        /// <summary>
        /// ApprovalManager moves a set from here to Approved, Rejected or Expired, and from
        /// Approved on to Applied or Failed.
        /// </summary>
        public const string PendingApproval = "pending_approval";
        public const string Approved = "approved";
        public const string Applied = "applied";
        public const string Failed = "failed";
        public const string Rejected = "rejected";
        public const string Expired = "expired";
        public const string RolledBack = "rolled_back";
        /// <summary>
        /// True only for the four end states of an approval; Approved is not final because
        /// execution is still to come, and Open, Closed and RolledBack also return false.
        /// </summary>
        public static bool IsFinalApproval(string s) => s == Applied || s == Failed || s == Rejected || s == Expired;
    }

    /// <summary>One entry in a set's call record. <see cref="Record"/> links the matching audit entry.</summary>
    internal sealed class ChangeCall
    {
        /// <summary>
        /// Serialized as "n"; the approval flow writes the single call of its set with Index 1.
        /// </summary>
        [JsonProperty("n")] public int Index { get; set; }
        [JsonProperty("ts")] public DateTime Ts { get; set; }
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        [JsonProperty("args", NullValueHandling = NullValueHandling.Ignore)] public JObject Args { get; set; }
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)] public string Result { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message { get; set; }
        /// <summary>
        /// Nullable so the key is left out until a value is set.
        /// </summary>
        [JsonProperty("audit_seq", NullValueHandling = NullValueHandling.Ignore)] public long? AuditSeq { get; set; }
        [JsonProperty("approval", NullValueHandling = NullValueHandling.Ignore)] public string Approval { get; set; }
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note { get; set; }
        /// <summary>
        /// Runtime link only; it is not written, so it is null after a set is read back from JSON.
        /// </summary>
        [JsonIgnore] public AuditRecord Record { get; set; }
    }

    /// <summary>An object the set has touched (or merely inspected).</summary>
    internal sealed class ChangeObject
    {
        [JsonProperty("category")] public string Category { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("plc", NullValueHandling = NullValueHandling.Ignore)] public string Plc { get; set; }
        [JsonProperty("folder", NullValueHandling = NullValueHandling.Ignore)] public string Folder { get; set; }
        [JsonProperty("subtype", NullValueHandling = NullValueHandling.Ignore)] public string SubType { get; set; }
        /// <summary>
        /// Always written, unlike ExistsAfter, which is left out while unknown.
        /// </summary>
        [JsonProperty("existed_before")] public bool ExistedBefore { get; set; }
        [JsonProperty("exists_after", NullValueHandling = NullValueHandling.Ignore)] public bool? ExistsAfter { get; set; }
        /// <summary>
        /// Defaults to "unknown", so a fresh object serialises a status even when none was set.
        /// </summary>
        [JsonProperty("status")] public string Status { get; set; } = "unknown";
        [JsonProperty("before", NullValueHandling = NullValueHandling.Ignore)] public string Before { get; set; }
        [JsonProperty("before_restore", NullValueHandling = NullValueHandling.Ignore)] public string BeforeRestore { get; set; }
        [JsonProperty("after", NullValueHandling = NullValueHandling.Ignore)] public string After { get; set; }
        [JsonProperty("preview", NullValueHandling = NullValueHandling.Ignore)] public string Preview { get; set; }
        /// <summary>
        /// Written under the key "sha256"; it starts empty rather than null, so entries can be
        /// added without a check.
        /// </summary>
        [JsonProperty("sha256")] public Dictionary<string, string> Hashes { get; set; } = new Dictionary<string, string>();
        [JsonProperty("restorable")] public bool Restorable { get; set; }
        [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note { get; set; }
        /// <summary>
        /// Starts empty and is always written.
        /// </summary>
        [JsonProperty("calls")] public List<int> Calls { get; set; } = new List<int>();
        [JsonProperty("default_table", NullValueHandling = NullValueHandling.Ignore)] public bool? DefaultTable { get; set; }
        [JsonProperty("read_tool", NullValueHandling = NullValueHandling.Ignore)] public string ReadTool { get; set; }
        [JsonProperty("read_args", NullValueHandling = NullValueHandling.Ignore)] public JObject ReadArgs { get; set; }

        /// <summary>
        /// Lower-cased "category:plc:name", with an empty middle part when Plc is null: Category
        /// "Tag", Plc null and Name "Speed" give "tag::speed". Because of the lower-casing, objects
        /// that differ only in case share a key.
        /// </summary>
        [JsonIgnore] public string Key => (Category + ":" + (Plc ?? "") + ":" + Name).ToLowerInvariant();
        /// <summary>
        /// The "json" category shows only the name; otherwise underscores become spaces and the PLC
        /// is appended, so "data_block", "DB1", "PLC_1" gives "data block DB1 (PLC_1)".
        /// </summary>
        [JsonIgnore] public string Title => (Category == "json" ? "" : Category.Replace('_', ' ') + " ") + Name + (string.IsNullOrEmpty(Plc) ? "" : " (" + Plc + ")");

        /// <summary>
        /// Copies only the identity and read instructions; Folder, SubType and state fields are not
        /// carried over.
        /// </summary>
        public SnapshotTarget ToTarget() => new SnapshotTarget { Category = Category, Name = Name, Plc = Plc, ReadTool = ReadTool, ReadArgs = ReadArgs };
    }

    /// <summary>The approval request and decision recorded in a set.</summary>
    internal sealed class ApprovalInfo
    {
        [JsonProperty("tool")] public string Tool { get; set; }
        [JsonProperty("kind")] public string Kind { get; set; }
        /// <summary>
        /// Holds the summary written by ApprovalManager, not the full arguments, while ArgsHash is
        /// computed over the full arguments.
        /// </summary>
        [JsonProperty("args")] public JObject Args { get; set; }
        [JsonProperty("args_sha256")] public string ArgsHash { get; set; }
        [JsonProperty("requested")] public DateTime Requested { get; set; }
        /// <summary>
        /// Set once at request time to Requested plus the manager's Ttl.
        /// </summary>
        [JsonProperty("expires")] public DateTime Expires { get; set; }
        [JsonProperty("needs_credentials")] public bool NeedsCredentials { get; set; }
        /// <summary>
        /// Holds Approved, Rejected or Expired, and is absent from the JSON until the request is
        /// decided or expires.
        /// </summary>
        [JsonProperty("decision", NullValueHandling = NullValueHandling.Ignore)] public string Decision { get; set; }
        [JsonProperty("decided", NullValueHandling = NullValueHandling.Ignore)] public DateTime? Decided { get; set; }
        [JsonProperty("decided_by", NullValueHandling = NullValueHandling.Ignore)] public string DecidedBy { get; set; }
        [JsonProperty("how", NullValueHandling = NullValueHandling.Ignore)] public string How { get; set; }
        /// <summary>
        /// Filled only after an approved call has run; Result is then "ok" or "error".
        /// </summary>
        [JsonProperty("executed", NullValueHandling = NullValueHandling.Ignore)] public DateTime? Executed { get; set; }
        [JsonProperty("result", NullValueHandling = NullValueHandling.Ignore)] public string Result { get; set; }
        [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)] public string Message { get; set; }
    }

    /// <summary>Result of a rollback attempt.</summary>
    internal sealed class RollbackInfo
    {
        [JsonProperty("at")] public DateTime At { get; set; }
        [JsonProperty("ok")] public bool Ok { get; set; }
        /// <summary>
        /// Starts empty, so a result with no objects serialises as an empty list.
        /// </summary>
        [JsonProperty("objects")] public List<JObject> Objects { get; set; } = new List<JObject>();
    }
}
