/*
 * Models one recorded write operation as a JSON document and renders it for tool callers. The
 * shared serializer settings define how dates and layout are written. ResultInfo builds a summary
 * block for one call or for the whole set. WithChangeSet splices that block into a tool's text
 * result, either as a "changeSet" member of a JSON object or as a trailing comment line. Brief
 * gives a compact listing entry, and FullyRestorable combines per-object restorability with the
 * set's notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>
    /// One write operation, as persisted in changes/&lt;id&gt;.json.
    /// </summary>
    internal sealed class ChangeSet
    {
        /// <summary>
        /// Dates are converted to UTC and written with milliseconds and a literal Z suffix, so a
        /// local time is shifted before formatting; output is indented.
        /// </summary>
        public static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffZ",
            Formatting = Formatting.Indented
        };

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("session")]
        public string Session { get; set; }

        /// <summary>
        /// Members marked NullValueHandling.Ignore are left out of the JSON when null instead of
        /// being written as null.
        /// </summary>
        [JsonProperty("client", NullValueHandling = NullValueHandling.Ignore)]
        public string Client { get; set; }

        [JsonProperty("transport", NullValueHandling = NullValueHandling.Ignore)]
        public string Transport { get; set; }

        [JsonProperty("project", NullValueHandling = NullValueHandling.Ignore)]
        public string Project { get; set; }

        [JsonProperty("pid")]
        public int Pid { get; set; }

        [JsonProperty("created")]
        public DateTime Created { get; set; }

        [JsonProperty("updated")]
        public DateTime Updated { get; set; }

        [JsonProperty("closed", NullValueHandling = NullValueHandling.Ignore)]
        public DateTime? Closed { get; set; }

        [JsonProperty("close_reason", NullValueHandling = NullValueHandling.Ignore)]
        public string CloseReason { get; set; }

        /// <summary>
        /// Initialised to empty lists so a newly constructed set can be queried by FullyRestorable,
        /// ResultInfo and Brief without null checks.
        /// </summary>
        [JsonProperty("calls")]
        public List<ChangeCall> Calls { get; set; } = new List<ChangeCall>();

        [JsonProperty("objects")]
        public List<ChangeObject> Objects { get; set; } = new List<ChangeObject>();

        [JsonProperty("notes")]
        public List<string> Notes { get; set; } = new List<string>();

        [JsonProperty("approval", NullValueHandling = NullValueHandling.Ignore)]
        public ApprovalInfo Approval { get; set; }

        [JsonProperty("rollback", NullValueHandling = NullValueHandling.Ignore)]
        public RollbackInfo Rollback { get; set; }

        [JsonProperty("archive", NullValueHandling = NullValueHandling.Ignore)]
        public string Archive { get; set; }

        /// <summary>Directory the set was loaded from (not serialised).</summary>
        [JsonIgnore]
        public string Dir { get; set; }

        [JsonIgnore]
        public bool FullyRestorable
        {
            get
            {
                // True only when every object is restorable or unchanged and no note contains
                // "cannot be rolled back", the wording ChangeTargets.Unknown writes into plan
                // notes; with no objects and no notes the result is true.
                return Objects.All(o => o.Restorable || o.Status == "unchanged") &&
                       !Notes.Any(n => n.Contains("cannot be rolled back"));
            }
        }

        /// <summary>`change` block for tool results; call = index, or null for the whole set.</summary>
        public JObject ResultInfo(int? call)
        {
            // With no call index every object is kept; with index 2 only objects whose Calls list
            // contains 2 are kept.
            var calls = Objects.Where(o => !call.HasValue || o.Calls.Contains(call.Value)).ToList();
            // Approval decision falls back to "pending" while the set's status is
            // pending_approval, and otherwise stays null until a decision is recorded.
            var info = new JObject
            {
                ["id"] = Id,
                ["status"] = Status,
                ["objects"] = new JArray(calls.Select(o =>
                {
                    var j = new JObject
                    {
                        ["category"] = o.Category,
                        ["name"] = o.Name,
                        ["status"] = o.Status,
                        ["restorable"] = o.Restorable
                    };
                    // plc and note are added only when non-empty, so objects without them produce
                    // a shorter entry.
                    if (!string.IsNullOrEmpty(o.Plc)) j["plc"] = o.Plc;
                    if (!string.IsNullOrEmpty(o.Note)) j["note"] = o.Note;
                    return j;
                })),
                ["approval"] = Approval == null ? (JObject)null : new JObject
                {
                    ["tool"] = Approval.Tool,
                    ["decision"] = Approval.Decision ?? (Status == "pending_approval" ? "pending" : null),
                    ["expires"] = Approval.Expires,
                    ["decided_by"] = Approval.DecidedBy,
                    ["result"] = Approval.Result
                },
                ["show"] = "tia_changes action=show id=" + Id
            };
            // The call index appears only in per-call blocks, never in the whole-set block.
            if (call.HasValue) info["call"] = call.Value;
            // The rollback hint is omitted for sets that never ran: pending_approval, rejected or
            // expired.
            if (Status != "pending_approval" && Status != "rejected" && Status != "expired")
                info["rollback"] = "tia_changes action=rollback id=" + Id;
            return info;
        }

        /// <summary>Embed the change set inside a JSON tool result, or append a marker for air-gapped and text results.</summary>
        public static string WithChangeSet(string text, JObject info)
        {
            string id = (string)info["id"];
            text = text ?? "";
            // Trailing whitespace is trimmed so a result such as "{...}\n" still counts as ending
            // with a closing brace.
            string trimmed = text.TrimEnd();
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            {
                // Text that is not valid JSON throws a JsonException here and falls through to the
                // comment marker below.
                try
                {
                    using (var reader = new JsonTextReader(new System.IO.StringReader(trimmed))
                        { DateParseHandling = DateParseHandling.None })
                    {
                        // The parsed document is only inspected and never reserialised; the
                        // original text is what gets spliced, so its formatting and values stay as
                        // written.
                        var doc = JObject.Load(reader);
                        // Patching happens only when there is no existing changeSet member and
                        // nothing follows the first object; "{}{}" or a result that already
                        // carries a changeSet gets the marker line instead.
                        if (doc["changeSet"] == null && !reader.Read())
                        {
                            string open = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
                            string member = "\"changeSet\": " + info.ToString(Formatting.None);
                            // An empty object becomes "{ "changeSet": {...} }"; "{"a":1}" becomes
                            // "{"a":1," followed by a new line holding the changeSet member and a
                            // closing brace.
                            return doc.Count == 0 ? "{ " + member + " }" : open + ",\n  " + member + "\n}";
                        }
                    }
                }
                catch (JsonException) { /* not JSON we can patch - fall through */ }
            }
            // The untrimmed text is kept and the marker goes on its own line unless the text is
            // empty or already ends with a newline.
            return text + (text.Length == 0 || text.EndsWith("\n") ? "" : "\n") +
                   "// ObneLio change set " + id + " [" + info["status"] + "] (tia_changes action=show / rollback id=" + id + ")";
        }

        /// <summary>
        /// Listing entry: distinct tool names joined by commas, and at most 20 changed objects
        /// shown as "Title [status]", with unchanged ones left out.
        /// </summary>
        public JObject Brief()
        {
            var j = new JObject
            {
                ["id"] = Id,
                ["status"] = Status,
                ["project"] = Project,
                ["client"] = Client,
                ["created"] = Created,
                ["updated"] = Updated,
                ["calls"] = Calls.Count,
                ["tools"] = string.Join(", ", Calls.Select(c => c.Tool).Distinct()),
                ["objects"] = new JArray(Objects.Where(o => o.Status != "unchanged")
                    .Select(o => o.Title + " [" + o.Status + "]").Take(20)),
                ["restorable"] = FullyRestorable,
                ["approval"] = Approval == null ? (JObject)null : new JObject
                    { ["tool"] = Approval.Tool, ["kind"] = Approval.Kind,
                      ["decision"] = Approval.Decision, ["expires"] = Approval.Expires }
            };
            return j;
        }
    }
}
