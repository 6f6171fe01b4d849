using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance
{
    /// <summary>
    /// One line of the audit log. The member order fixes the bytes of every line and so the hash
    /// chain: "seq" comes first, "prev" last.
    /// </summary>
    internal sealed class AuditRecord
    {
        [JsonProperty("seq")]         public long Seq;
        [JsonProperty("ts")]          public DateTime Ts;
        [JsonProperty("client")]      public string Client;
        [JsonProperty("transport")]   public string Transport;
        [JsonProperty("tool")]        public string Tool;
        [JsonProperty("kind")]        public string Kind;
        [JsonProperty("group")]       public string Group;
        [JsonProperty("result")]      public string Result;
        [JsonProperty("message")]     public string Message;
        [JsonProperty("duration_ms")] public long DurationMs;
        [JsonProperty("project")]     public string Project;
        [JsonProperty("objects")]     public List<string> Objects;
        [JsonProperty("policy")]      public string Policy;
        [JsonProperty("approval")]    public string Approval;    // id of the change set that approved the call
        [JsonProperty("change_set")]  public string ChangeSet;
        [JsonProperty("late")]        public bool? Late;
        [JsonProperty("args")]        public JObject Args;
        [JsonProperty("prev")]        public string Prev;

        public AuditRecord Clone() { return (AuditRecord)MemberwiseClone(); }
    }

    /// <summary>Query filter of the audit log; a null field does not restrict.</summary>
    internal sealed class AuditFilter
    {
        public DateTime? FromUtc, ToUtc;   // both inclusive
        public string Tool;                // glob
        public string Kind, Result;        // equality, ignoring case
        public string Text;                // substring of the raw line, ignoring case

        public bool Matches(AuditRecord rec, string line)
        {
            DateTime ts = rec.Ts.ToUniversalTime();
            if (FromUtc.HasValue && ts < FromUtc.Value) return false;
            if (ToUtc.HasValue && ts > ToUtc.Value) return false;
            if (Tool != null && !Glob.IsMatch(Tool, rec.Tool ?? "")) return false;
            if (Kind != null && !string.Equals(Kind, rec.Kind, StringComparison.OrdinalIgnoreCase)) return false;
            if (Result != null && !string.Equals(Result, rec.Result, StringComparison.OrdinalIgnoreCase)) return false;
            return Text == null || (line ?? "").IndexOf(Text, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    internal sealed class AuditVerifyResult
    {
        public bool Ok, HeadChecked;
        public int Files;
        public long Records;
        public long FirstSeq, LastSeq;
        public string LastHash;
        public List<string> Problems = new List<string>();
    }
}
