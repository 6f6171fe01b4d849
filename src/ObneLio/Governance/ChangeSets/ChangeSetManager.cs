/*
 * Records the project changes made by tool calls into change sets and rolls them back. Each set
 * lives in its own folder, holding a changeset.json and before/after snapshot files. Begin must
 * run before the call and its returned CallTracking goes to End after it. Begin picks the
 * session's open set (or a forced set for an approved call), snapshots the named objects and, when
 * possible, the project's object list. End takes after-snapshots and records objects created or
 * deleted without being named. The in-memory sets and the session-to-open-set map are shared state
 * guarded by one lock. Rollback checks status, project, file hashes, later overlapping sets and
 * outside edits before it deletes created objects and re-imports earlier states, re-reading each
 * object to verify it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance.Diff;

namespace ObneLio.Governance.ChangeSets
{
    // The change store: one folder per change set.
    internal sealed class ChangeSetManager
    {
        /// <summary>
        /// Failures in snapshots, saves, inventories and rollback steps are reported here as text
        /// instead of being thrown into the tool call; the default handler discards them.
        /// </summary>
        public static Action<string> ErrorSink = _ => { };

        /// <summary>
        /// Absolute root folder; every change set is a subfolder named by its id.
        /// </summary>
        public string Dir { get; }
        public IProjectAccess Access { get; set; }
        /// <summary>
        /// An open set whose Updated time is older than this is closed by CloseIdleLocked. With the
        /// default of 15 minutes, a set last updated 16 minutes ago is closed and the next call
        /// starts a new set.
        /// </summary>
        public TimeSpan Idle { get; set; } = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Limits both the named targets snapshotted per call and the unnamed created/deleted
        /// objects recorded per call; anything over the limit is only mentioned in a note.
        /// </summary>
        public int MaxTargetsPerCall { get; set; } = 25;
        /// <summary>
        /// Every timestamp comes from this clock through Now, so a test can supply fixed times.
        /// </summary>
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// Thread-static, so only the thread running an approved call sees it; Begin uses this set
        /// when it is in memory and otherwise falls back to the session's open set.
        /// </summary>
        [ThreadStatic] internal static string ForcedSetId;      // a prompt execution belongs to its pending set

        /// <summary>
        /// Guards _sets, _openBySession and the writing of changeset.json.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Sets created by this instance, keyed by id without regard to case; Get and List prefer
        /// these over the copies on disk.
        /// </summary>
        private readonly Dictionary<string, ChangeSet> _sets = new Dictionary<string, ChangeSet>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a session key to the id of its single open set; CloseLocked removes every entry
        /// pointing at a set it closes.
        /// </summary>
        private readonly Dictionary<string, string> _openBySession = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Stored in each set so RecoverStale can tell which process wrote it.
        /// </summary>
        private readonly int _pid = Process.GetCurrentProcess().Id;
        public DateTime Now => _clock();

        public static string DefaultDir
        {
            get
            {
                // A non-blank environment value overrides the default folder after trimming; a
                // whitespace-only value is ignored.
                var env = Environment.GetEnvironmentVariable("OBNELIO_CHANGESETS_DIR");
                if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
                return Path.Combine(AppPaths.LocalDataDir, "changesets");
            }
        }
        /// <summary>
        /// Only the exact value "0" (after trimming) turns tracking off; when the variable is
        /// unset, null differs from "0" and tracking stays on.
        /// </summary>
        public static bool TrackingEnabled =>
            Environment.GetEnvironmentVariable("OBNELIO_CHANGESETS")?.Trim() != "0";

        public static string SessionKey(string client, string transport)
        {
            // Missing parts get defaults, e.g. client "cli" with a null transport gives
            // "stdio|cli".
            return (transport ?? "stdio") + "|" + (client ?? "unknown");
        }

        public ChangeSetManager(string dir, IProjectAccess access, Func<DateTime> clock = null)
        {
            // Made absolute so set folders and the Directory.Exists check in NewSetLocked do not
            // depend on the current directory.
            Dir = Path.GetFullPath(dir);
            Access = access;
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        // ---- call integration ----------------------------------------------
        // Pre-call hook: snapshot the affected objects (before) and register the call.
        public CallTracking Begin(string session, string client, string transport, string project,
                                  string tool, string kind, JObject args, AuditRecord rec)
        {
            // A null return means the call is not tracked; End accepts null and does nothing.
            var plan = ChangeTargets.For(tool, args, kind);
            if (!plan.Tracked) return null;                     // read tools / unknown
            ChangeSet cs;
            lock (_gate)
            {
                // Idle sets are closed before one is chosen, so a call after the timeout lands in
                // a fresh set instead of the expired one.
                CloseIdleLocked();
                // An approved call re-executes under its pending set's identity.
                cs = ForcedSetId != null && _sets.TryGetValue(ForcedSetId, out var forced)
                    ? forced : OpenForLocked(session, client, transport, project);
            }
            // Index is the call's 1-based position in the set's Calls list; objects record these
            // indexes to show which calls touched them.
            var call = new ChangeCall
            {
                Index = cs.Calls.Count + 1, Ts = Now, Tool = tool, Kind = kind,
                Args = SafeSummary(args), Record = rec, Approval = rec?.Approval
            };
            cs.Calls.Add(call);
            var t = new CallTracking { Set = cs, Call = call };
            if (!string.IsNullOrEmpty(plan.Note)) AddNote(cs, plan.Note);
            var targets = plan.Targets;
            // For example, 30 targets with the default limit of 25 adds a note, and only the first
            // 25 are snapshotted.
            if (targets.Count > MaxTargetsPerCall)
            {
                AddNote(cs, $"Call {call.Index} ({tool}) targets {targets.Count} objects; only the first {MaxTargetsPerCall} were " +
                            $"snapshotted. The others cannot be rolled back by ObneLio - use tia_changes protect (project archive).");
                targets = targets.Take(MaxTargetsPerCall).ToList();
            }
            // A target whose before-snapshot fails is left out of both lists, so Objects[i] and
            // Targets[i] stay paired for End.
            foreach (var target in targets)
            {
                var obj = SnapshotBefore(cs, target, call.Index);
                if (obj == null) continue;
                t.Objects.Add(obj);
                t.Targets.Add(target);
            }
            // Calls may create or delete objects their arguments do not name: diff the
            // project's object list around the call.
            if (Access is IProjectInventory inv && (plan.Targets.Count == 0 || !plan.Targets.All(x => x.Category == "json")))
            {
                // The PLC comes from the first target that names one, or else from the call's
                // "plc" argument; it may stay null.
                var plc = plan.Targets.Select(x => x.Plc).FirstOrDefault(p => !string.IsNullOrEmpty(p)) ?? ArgPlc(args);
                // InventoryPlc is set only after the list succeeds; on failure InventoryBefore
                // stays null and End skips the side-effect check.
                try { t.InventoryBefore = InventoryMap(inv.Inventory(plc)); t.InventoryPlc = plc; }
                catch (Exception ex) { ErrorSink($"Change set {cs.Id}: object list before {tool} failed: {ex.Message}"); }
            }
            // The call is saved before the tool runs, so the set on disk already lists it if the
            // call never returns.
            Save(cs);
            if (rec != null) rec.ChangeSet = cs.Id;
            return t;
        }

        /// <summary>
        /// Only a non-blank string token counts; a number, an object or whitespace yields null.
        /// </summary>
        private static string ArgPlc(JObject a)
        {
            var tok = a?["plc"];
            return tok != null && tok.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string)tok) ? ((string)tok).Trim() : null;
        }

        private static Dictionary<string, SnapshotTarget> InventoryMap(IEnumerable<SnapshotTarget> items)
        {
            var map = new Dictionary<string, SnapshotTarget>(StringComparer.Ordinal);
            // Later items with an equal Key replace earlier ones; a null sequence gives an empty
            // map.
            foreach (var g in items ?? Enumerable.Empty<SnapshotTarget>()) map[g.Key] = g;
            return map;
        }

        // Post-call hook: snapshot the after-state (or record the rejection).
        public void End(CallTracking t, bool ok, string message)
        {
            // Null comes from Begin for untracked calls.
            if (t == null) return;
            t.Call.Result = ok ? "ok" : "error";
            // The message is shortened by ArgRedactor, which is told whether the call failed.
            t.Call.Message = message == null ? null : ArgRedactor.ShortMessage(message, !ok);
            // Targets[i] is the request that produced Objects[i] in Begin.
            for (int i = 0; i < t.Objects.Count; i++)
                SnapshotAfter(t.Set, t.Objects[i], t.Targets[i]);
            // Runs only when Begin managed to take the object list before the call.
            if (t.InventoryBefore != null) AddSideEffects(t);
            t.Set.Updated = Now;
            Save(t.Set);
        }

        private void AddSideEffects(CallTracking t)
        {
            var cs = t.Set;
            Dictionary<string, SnapshotTarget> after;
            // If the after-list fails, a note says that unnamed creations and deletions are
            // missing, and nothing else is recorded.
            try { after = InventoryMap(((IProjectInventory)Access).Inventory(t.InventoryPlc)); }
            catch (Exception ex) { AddNote(cs, $"Call {t.Call.Index} ({t.Call.Tool}): the object list after the call failed ({ex.Message}); objects it created or deleted as a side effect are not in this change set."); return; }
            // Both requested target keys and the keys of the recorded objects count as known,
            // since a recorded object may carry a resolved name that differs from the requested
            // one.
            var known = new HashSet<string>(t.Targets.Select(x => x.Key).Concat(t.Objects.Select(o => o.Key)), StringComparer.Ordinal);
            // Keys only in the after-list were created and keys only in the before-list were
            // deleted. Created entries come first, so the limit below keeps them ahead of
            // deletions.
            var toSnap = after.Keys.Except(t.InventoryBefore.Keys).Where(k => !known.Contains(k)).Select(k => (Target: after[k], Created: true))       // created
                                             .Concat(t.InventoryBefore.Keys.Except(after.Keys).Where(k => !known.Contains(k)).Select(k => (Target: t.InventoryBefore[k], Created: false)))  // deleted
                                             .ToList();
            if (toSnap.Count > MaxTargetsPerCall)
                AddNote(cs, $"Call {t.Call.Index} ({t.Call.Tool}) created/deleted {toSnap.Count} objects not named in its arguments; only the first {MaxTargetsPerCall} are in this change set. The others cannot be rolled back by ObneLio - use tia_changes protect (project archive).");
            foreach (var side in toSnap.Take(MaxTargetsPerCall))
            {
                var ti = side.Target; var created = side.Created;
                // The object may already be in the set from an earlier call; it then gains this
                // call's index and a fresh after-snapshot instead of a second entry.
                var existing = FindObject(cs, ti);
                if (existing != null)
                {   // the call both changed named targets and created/deleted siblings: one object
                    if (!existing.Calls.Contains(t.Call.Index)) existing.Calls.Add(t.Call.Index);
                    SnapshotAfter(cs, existing, ti);
                    continue;
                }
                var co = new ChangeObject
                {
                    Category = ti.Category, Name = ti.Name, Plc = ti.Plc,
                    Calls = { t.Call.Index }
                };
                // A created object is restorable because rollback only has to delete it.
                if (created)
                {
                    co.ExistedBefore = false;
                    co.Restorable = true;
                    co.Note = $"created as a side effect of {t.Call.Tool} (not named in its arguments)";
                    cs.Objects.Add(co);
                    SnapshotAfter(cs, co, ti);
                }
                else
                {
                    // A deleted object has no before-snapshot, so it is marked removed and not
                    // restorable, and no after-snapshot is taken.
                    co.ExistedBefore = true;
                    co.ExistsAfter = false;
                    co.Status = "removed";
                    co.Restorable = false;
                    co.Note = $"deleted as a side effect of {t.Call.Tool} (not named in its arguments): there is no snapshot from before the call, so it cannot be restored by ObneLio - use a project archive (tia_changes protect)";
                    cs.Objects.Add(co);
                }
            }
        }

        // A session keeps exactly one open set: a call after the inactivity timeout rolls the open
        // set over to a new one (CloseIdleLocked at the top of Begin). A different active session
        // never closes this session's set - two multi-step sessions against one TIA Portal would
        // otherwise mash each other's calls into a single change set.
        private ChangeSet OpenForLocked(string session, string client, string transport, string project)
        {
            // The session's set is reused only while it is still open and its project matches,
            // comparing without case and treating null as empty; switching projects closes it.
            if (_openBySession.TryGetValue(session, out var openId) && _sets.TryGetValue(openId, out var open)
                && open.Status == "open")
            {
                if (string.Equals(open.Project ?? "", project ?? "", StringComparison.OrdinalIgnoreCase)) return open;
                CloseLocked(open, "another project was opened");
            }
            // The new set becomes the session's open set.
            var cs = NewSetLocked(session, client, transport, project, "open");
            _openBySession[session] = cs.Id;
            return cs;
        }

        /// <summary>
        /// Unlike OpenForLocked, this does not register the set as a session's open set, so it also
        /// serves for sets created in other statuses.
        /// </summary>
        public ChangeSet NewSet(string session, string client, string transport, string project, string status)
        {
            lock (_gate) return NewSetLocked(session, client, transport, project, status);
        }

        private ChangeSet NewSetLocked(string session, string client, string transport, string project, string status)
        {
            var now = Now;
            string id;
            do
            {
                // The id is "cs-", the local time to the second and four hex characters of a new
                // GUID; it is regenerated if that id is already in memory or has a folder on disk.
                id = "cs-" + now.ToLocalTime().ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4);
            } while (_sets.ContainsKey(id) || Directory.Exists(Path.Combine(Dir, id)));
            var cs = new ChangeSet { Id = id, Status = status, Session = session, Client = client,
                                     Transport = transport, Project = project,
                                     Created = now, Updated = now, Pid = _pid, Dir = Path.Combine(Dir, id) };
            // The folder is created at once, so a later id check sees it on disk.
            Directory.CreateDirectory(cs.Dir);
            _sets[id] = cs;
            return cs;
        }

        private void CloseIdleLocked()
        {
            var now = Now;
            // The matching sets are copied to a list first because CloseLocked changes the session
            // map while the loop runs. The reason shows whole minutes, e.g. "inactivity (15 min)".
            foreach (var cs in _sets.Values.Where(s => s.Status == "open" && now - s.Updated > Idle).ToList())
                CloseLocked(cs, "inactivity (" + (int)Idle.TotalMinutes + " min)");
        }

        private void CloseLocked(ChangeSet cs, string reason)
        {
            // Closing is idempotent: a set that is not open is left as it is.
            if (cs.Status != "open") return;
            cs.Status = "closed";
            cs.Closed = Now;
            cs.CloseReason = reason;
            // Every session entry pointing to this set is removed, so the session's next call
            // opens a new set.
            foreach (var key in _openBySession.Where(kv => kv.Value == cs.Id).Select(kv => kv.Key).ToList())
                _openBySession.Remove(key);
            SaveLocked(cs);
        }

        public ChangeSet Close(string session, string id = null)
        {
            lock (_gate)
            {
                ChangeSet cs = null;
                // An explicit id takes precedence over the session's open set; null is returned
                // when no set is found or it is not open.
                if (id != null) _sets.TryGetValue(id, out cs);
                else if (_openBySession.TryGetValue(session, out var open)) _sets.TryGetValue(open, out cs);
                if (cs == null || cs.Status != "open") return null;
                CloseLocked(cs, "closed by tia_changes close");
                return cs;
            }
        }

        public ChangeSet OpenSetOf(string session)
        {
            lock (_gate)
            {
                // Idle sets are closed first, so a set past its timeout is not reported as open.
                CloseIdleLocked();
                return _openBySession.TryGetValue(session, out var id) && _sets.TryGetValue(id, out var cs)
                    && cs.Status == "open" ? cs : null;
            }
        }

        // ---- directory & file writing --------------------------------------
        private static string Safe(string s)
        {
            // Null or empty gives "_". Invalid file-name characters and spaces become '_', and the
            // result is cut to 80 characters, e.g. "Main OB" becomes "Main_OB".
            if (string.IsNullOrEmpty(s)) return "_";
            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder();
            foreach (var c in s) sb.Append(invalid.Contains(c) || c == ' ' ? '_' : c);
            var v = sb.ToString();
            return v.Length > 80 ? v.Substring(0, 80) : v;
        }

        private static string RelPath(string phase, ChangeObject o, string ext)
        {
            // For example, phase "before", category "block", PLC "PLC_1", name "Main" and ".xml"
            // give before/block/PLC_1__Main.xml under the set folder.
            var prefix = string.IsNullOrEmpty(o.Plc) ? "" : o.Plc + "__";
            return Path.Combine(phase, o.Category, Safe(prefix + o.Name) + ext);
        }

        internal ChangeObject FindObject(ChangeSet cs, SnapshotTarget t)
        {
            // An empty tag_table name stands for the default table. It matches whichever tracked
            // object was flagged DefaultTable, whatever name it resolved to. A PLC left out names
            // the project's only PLC, so it matches the same object named with its PLC.
            return cs.Objects.FirstOrDefault(o => o.Key == t.Key || o.Category == t.Category && string.IsNullOrEmpty(o.Plc) != string.IsNullOrEmpty(t.Plc)
                                                  && string.Equals(o.Name, t.Name, StringComparison.OrdinalIgnoreCase))
                ?? (t.Category == "tag_table" && t.Name.Length == 0   // caller-agnostic default table
                    ? cs.Objects.FirstOrDefault(o => o.Category == "tag_table" && o.DefaultTable == true) : null);
        }

        // ---- snapshots ------------------------------------------------------
        public ChangeObject SnapshotBefore(ChangeSet cs, SnapshotTarget target, int callIndex)
        {
            // Only the first call that touches an object takes its before-snapshot. Later calls in
            // the set just add their index, so rollback returns to the state before the set began.
            var existing = FindObject(cs, target);
            if (existing != null)
            {
                if (!existing.Calls.Contains(callIndex)) existing.Calls.Add(callIndex);
                return existing;
            }
            SnapshotState s;
            // If the read fails, the note and the null return leave the object out of the tracked
            // objects, so rollback cannot restore it.
            try { s = Access.Read(target); }
            catch (Exception ex)
            {
                AddNote(cs, $"Could not snapshot {target} before call {callIndex}: {ex.Message} - it cannot be rolled back by ObneLio.");
                ErrorSink($"Change set {cs.Id}: snapshot of {target} failed: {ex}");
                return null;
            }
            // Name uses the name the reader resolved, which lets an empty default tag table name
            // become a real name while DefaultTable keeps it findable.
            var o = new ChangeObject
            {
                Category = target.Category,
                Name = s.ResolvedName ?? target.Name,
                Plc = target.Plc,
                Folder = s.Folder,
                SubType = s.SubType,
                ExistedBefore = s.Exists,
                ReadTool = target.ReadTool,
                ReadArgs = target.ReadArgs,
                DefaultTable = target.Category == "tag_table" && target.Name.Length == 0 ? true : (bool?)null,
            };
            o.Calls.Add(callIndex);
            // Files are written only for objects that existed. A separate restore XML is kept when
            // the reader supplies one; otherwise an XML diff file also serves as the restore file.
            if (s.Exists)
            {
                o.Before = WriteFile(cs, o, RelPath("before", o, s.DiffExt ?? ".txt"), s.DiffText);
                if (s.RestoreXml != null) o.BeforeRestore = WriteFile(cs, o, RelPath("before", o, ".restore.xml"), s.RestoreXml);
                else if ((s.DiffExt ?? "") == ".xml") o.BeforeRestore = o.Before;
            }
            // json objects are never restorable. An existing object needs the reader to report it
            // restorable and a written snapshot file. A new object is restorable because rollback
            // deletes it.
            o.Restorable = target.Category != "json"
                && (s.Exists ? (s.Restorable && o.BeforeRestore != null || s.Restorable && o.Before != null) : true);
            if (!string.IsNullOrEmpty(s.Note)) o.Note = string.IsNullOrEmpty(o.Note) ? s.Note : o.Note + "; " + s.Note;
            // The default note for json objects applies only when the reader gave no note.
            if (target.Category == "json") o.Note = string.IsNullOrEmpty(o.Note) ? "diff only (not restored by rollback)" : o.Note;
            cs.Objects.Add(o);
            return o;
        }

        public void SnapshotAfter(ChangeSet cs, ChangeObject o, SnapshotTarget target)
        {
            SnapshotState s;
            // The object is read through its recorded target, which carries the resolved name,
            // rather than the original request.
            try { s = Access.Read(o.ToTarget()); }
            catch (Exception ex)
            {
                // "unknown" makes Conflicts skip the object; the earlier notes are kept and this
                // failure is appended.
                o.Status = "unknown";
                o.Note = (string.IsNullOrEmpty(o.Note) ? "" : o.Note + "; ") + "after-snapshot failed: " + ex.Message;
                return;
            }
            o.ExistsAfter = s.Exists;
            // The previous after-file and its hash are dropped, so after several calls only the
            // latest after-state remains and TamperedFiles does not look for a deleted file.
            if (o.After != null) { DeleteFile(cs, o.After); o.Hashes.Remove(o.After); o.After = null; }
            if (s.Exists) o.After = WriteFile(cs, o, RelPath("after", o, s.DiffExt ?? ".txt"), s.DiffText);
            // Folder and subtype are filled in only when the before-snapshot did not supply them,
            // e.g. for an object that did not exist yet.
            if (s.Folder != null && o.Folder == null) o.Folder = s.Folder;
            if (s.SubType != null && o.SubType == null) o.SubType = s.SubType;
            // A new non-json object that now exists but cannot be exported gets the reader's note,
            // or a default one.
            if (o.Category != "json" && !s.Restorable && s.Exists && !o.ExistedBefore)
                o.Note = (string.IsNullOrEmpty(o.Note) ? "" : o.Note + "; ") + (s.Note ?? "after state cannot be exported");
            // The status compares the stored before-file with the current diff text, so an object
            // changed and then changed back within the set ends as "unchanged".
            o.Status = StatusOf(o.ExistedBefore ? ReadRel(cs, o.Before) : null, s.Exists ? s.DiffText : null);
        }

        internal static string StatusOf(string before, string after)
        {
            // Both null means the object did not exist before and does not exist now, e.g. it was
            // created and deleted within one set.
            if (before == null && after == null) return "unchanged";
            if (before == null) return "added";
            if (after == null) return "removed";
            return SameContent(before, after) ? "unchanged" : "changed";
        }

        // Equality for object states: whitespace-insensitive, and formatting-insensitive for XML
        // (attribute order / indentation must not count as a change).
        internal static bool SameContent(string a, string b)
        {
            // XML that parses is normalized first. Then each line loses trailing whitespace and
            // the whole text loses trailing blank space, so "a  \nb\n\n" equals "a\nb", while
            // leading indentation still counts for non-XML text.
            string N(string s)
            {
                if (DiffEngine.DetectFormat(s) == "xml")
                {
                    var x = XmlDiff.TryParse(s);
                    if (x != null) s = XmlDiff.Normalized(x);
                }
                return string.Join("\n", TextDiff.SplitLines(s).Select(l => l.TrimEnd())).TrimEnd();
            }
            // Null equals only null.
            if (a == null || b == null) return a == b;
            return N(a) == N(b);
        }

        private string WriteFile(ChangeSet cs, ChangeObject o, string rel, string text)
        {
            // The hash is stored under the relative path, the same key TamperedFiles later uses to
            // re-check the file; the text is written as UTF-8 without a BOM, and null is written
            // as an empty file.
            var full = Path.Combine(cs.Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text ?? "", new UTF8Encoding(false));
            o.Hashes[rel] = Sha256File(full);
            return rel;
        }

        private static void DeleteFile(ChangeSet cs, string rel)
        {
            // Delete errors are ignored; the caller has already dropped the file's hash.
            try { File.Delete(Path.Combine(cs.Dir, rel)); } catch { }
        }

        internal static string ReadRel(ChangeSet cs, string rel)
        {
            // Returns null for a missing path or file, which StatusOf treats as "did not exist".
            if (rel == null) return null;
            var full = Path.Combine(cs.Dir, rel);
            return File.Exists(full) ? File.ReadAllText(full) : null;
        }

        internal static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        internal static string Sha256Text(string s)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""))).Replace("-", "").ToLowerInvariant();
        }

        private static JObject SafeSummary(JObject args)
        {
            // If summarizing throws, the call is recorded with null arguments instead of failing
            // the tool call.
            try { return ArgRedactor.Summarize(args); } catch { return null; }
        }

        public void AddNote(ChangeSet cs, string note)
        {
            // The exact same note text is stored only once per set.
            if (!string.IsNullOrEmpty(note) && !cs.Notes.Contains(note)) cs.Notes.Add(note);
        }

        // ---- persistence ----------------------------------------------------
        public void Save(ChangeSet cs) { lock (_gate) SaveLocked(cs); }

        private void SaveLocked(ChangeSet cs)
        {
            try
            {
                // A call's audit sequence number is copied once its audit record has a positive
                // one; Get re-saves sets where this is still pending.
                foreach (var c in cs.Calls)
                    if (c.AuditSeq == null && c.Record != null && c.Record.Seq > 0) c.AuditSeq = c.Record.Seq;
                Directory.CreateDirectory(cs.Dir);
                var path = Path.Combine(cs.Dir, "changeset.json");
                var tmp = path + ".tmp";
                // The JSON is written to a .tmp file first and then swapped in with Replace or
                // Move, so a reader sees either the old or the new changeset.json.
                File.WriteAllText(tmp, JsonConvert.SerializeObject(cs, ChangeSet.Json), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch (Exception ex) { ErrorSink($"Change set {cs.Id} could not be saved: {ex.Message}"); }
        }

        public static ChangeSet Load(string dir)
        {
            var path = Path.Combine(dir, "changeset.json");
            if (!File.Exists(path)) return null;
            // Invalid JSON throws here; the callers in this class catch it. Dir is reset to the
            // folder the set was loaded from.
            var cs = JsonConvert.DeserializeObject<ChangeSet>(File.ReadAllText(path), ChangeSet.Json);
            if (cs != null) cs.Dir = dir;
            return cs;
        }

        public ChangeSet Get(string id)
        {
            // Ids with invalid file-name characters or ".." are rejected, so the lookup cannot
            // leave the root folder.
            if (string.IsNullOrWhiteSpace(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
                return null;
            lock (_gate)
            {
                foreach (var s in _sets.Values)
                    if (s.Calls.Any(c => c.AuditSeq == null && c.Record != null && c.Record.Seq > 0)) SaveLocked(s);
                if (_sets.TryGetValue(id, out var mem)) return mem;
            }
            // Sets not held in memory, e.g. from earlier runs, are loaded from disk; any load
            // failure gives null.
            try { return Load(Path.Combine(Dir, id)); } catch { return null; }
        }

        public List<ChangeSet> List()
        {
            var byId = new Dictionary<string, ChangeSet>(StringComparer.OrdinalIgnoreCase);
            if (Directory.Exists(Dir))
                foreach (var d in Directory.GetDirectories(Dir, "cs-*"))
                {
                    // Unreadable folders are skipped instead of failing the whole list.
                    try { var cs = Load(d); if (cs != null) byId[cs.Id] = cs; } catch { }
                }
            lock (_gate)
            {
                // Idle sets are closed first, so the list shows their closed status.
                CloseIdleLocked();
                foreach (var s in _sets.Values) byId[s.Id] = s;            // memory is newer
            }
            // Newest first by creation time.
            return byId.Values.OrderByDescending(c => c.Created).ToList();
        }

        // A server that died with an open change set (killed mid-session) leaves its set "open"
        // forever. Mark them closed (or expire an undecided approval) on startup.
        public int RecoverStale()
        {
            // Returns how many sets were changed. Open sets become closed; pending or approved
            // sets become expired, keeping any decision already made. Other statuses are left
            // alone.
            int n = 0;
            if (!Directory.Exists(Dir)) return n;
            foreach (var d in Directory.GetDirectories(Dir, "cs-*"))
            {
                ChangeSet cs;
                try { cs = Load(d); } catch { continue; }
                // Sets written by this process, or by a live ObneLio process, are left alone.
                if (cs == null || cs.Pid == _pid || ProcessAlive(cs.Pid)) continue;
                if (cs.Status == "open")
                {
                    cs.Status = "closed"; cs.Closed = Now; cs.CloseReason = "ObneLio server stopped";
                }
                else if (cs.Status == "pending_approval" || cs.Status == "approved")
                {
                    cs.Status = "expired";
                    if (cs.Approval != null)
                    {
                        cs.Approval.Decision = cs.Approval.Decision ?? "expired";
                        cs.Approval.Message = "ObneLio server stopped before the call was decided / executed.";
                    }
                }
                else continue;
                SaveLocked(cs);
                n++;
            }
            return n;
        }

        private static bool ProcessAlive(int pid)
        {
            // A pid of zero or below, or one that cannot be looked up, counts as dead.
            if (pid <= 0) return false;
            try
            {
                var p = Process.GetProcessById(pid);
                // A running process only counts if its name looks like ObneLio, so a reused pid
                // of an unrelated program does not keep a set open.
                return !p.HasExited && (p.ProcessName.IndexOf("ObneLio", StringComparison.OrdinalIgnoreCase) >= 0
                    || ObneLio.Legacy.LegacyNames.IsOldProcessName(p.ProcessName));
            }
            catch { return false; }
        }

        // ---- overlaps & conflicts -------------------------------------------
        public List<ChangeSet> LaterOverlapping(ChangeSet cs)
        {
            // Only objects this set actually changed count. A later set of the same project
            // overlaps when it changed one of these keys and its calls ran, so sets that were
            // rolled back, rejected, expired or pending are excluded.
            var keys = new HashSet<string>(cs.Objects.Where(o => o.Status != "unchanged").Select(o => o.Key));
            return List().Where(s => s.Id != cs.Id && s.Created > cs.Created
                                     && string.Equals(s.Project ?? "", cs.Project ?? "", StringComparison.OrdinalIgnoreCase)
                                     && s.Status != "rolled_back" && s.Status != "rejected" && s.Status != "expired"
                                     && s.Status != "pending_approval"
                                     && s.Objects.Any(o => o.Status != "unchanged" && keys.Contains(o.Key))).ToList();
        }

        public static List<string> TamperedFiles(ChangeSet cs)
        {
            var bad = new List<string>();
            // Every recorded hash is checked again; a missing file counts as tampered, as does a
            // file whose SHA-256 differs.
            foreach (var o in cs.Objects)
                foreach (var kv in o.Hashes)
                {
                    var full = Path.Combine(cs.Dir, kv.Key);
                    if (!File.Exists(full) || !string.Equals(Sha256File(full), kv.Value, StringComparison.OrdinalIgnoreCase))
                        bad.Add(kv.Key);
                }
            return bad;
        }

        // ---- rollback ---------------------------------------------------------
        // Removal order: data blocks first, then other blocks, then watch tables, then tag tables,
        // then everything else.
        private static int RemoveOrder(ChangeObject o)
        {
            // Gives block DBs 0, other blocks 1, watch tables 2, tag tables 3 and everything else
            // 4; OrderBy sorts removals by these values.
            switch (o.Category)
            {
                case "block": return IsDb(o) ? 0 : 1;
                case "watch_table": return 2;
                case "tag_table": return 3;
                default: return 4;
            }
        }
        // Creation/import order: types and tag tables first (they are dependencies), then code
        // blocks, then data blocks, then everything else.
        private static int RestoreOrder(ChangeObject o)
        {
            // Gives types 0, tag tables 1, code blocks 2, DBs 3 and everything else 4.
            switch (o.Category)
            {
                case "type": return 0;
                case "tag_table": return 1;
                case "block": return IsDb(o) ? 3 : 2;
                default: return 4;
            }
        }

        internal static bool IsDb(ChangeObject o)
        {
            // Any subtype containing "DB" in any case counts; a null subtype does not.
            return (o.SubType ?? "").IndexOf("DB", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public RollbackResult Rollback(string id, string currentProject, bool force)
        {
            // Every check up to the overlap and conflict checks throws before anything in the
            // project or the set is changed.
            var cs = Get(id) ?? throw new ArgumentException($"Change set '{id}' not found.");
            if (cs.Status == "rolled_back")
                throw new InvalidOperationException($"Change set {id} was already rolled back at " +
                    $"{cs.Rollback?.At.ToLocalTime()}.");
            if (cs.Status == "pending_approval" || cs.Status == "approved"
                || cs.Status == "rejected" || cs.Status == "expired")
                throw new InvalidOperationException($"Change set {id} is '{cs.Status}': its call was not executed, " +
                    $"there is nothing to roll back.");
            if (!string.Equals(cs.Project ?? "", currentProject ?? "", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"Change set {id} belongs to project '{cs.Project}', but the open " +
                    $"project is '{currentProject ?? "(none)"}'. Open that project first.");
            var tampered = TamperedFiles(cs);
            if (tampered.Count > 0)
                throw new InvalidOperationException($"Rollback refused: snapshot files of {id} were modified after they " +
                    $"were written (SHA-256 mismatch): {string.Join(", ", tampered.Take(10))}. Restore the project from an archive instead.");
            // force overrides both later overlapping sets and outside changes, but never tampered
            // files, a wrong project or an unexecuted set.
            var overlapping = LaterOverlapping(cs);
            if (overlapping.Count > 0 && !force)
                throw new InvalidOperationException($"Later change sets changed the same objects: " +
                    $"{string.Join(", ", overlapping.Select(l => l.Id))}. Roll those back first (newest first), or pass " +
                    $"force=true to restore the state before {id} anyway (their changes to these objects are lost).");
            var conflicts = Conflicts(cs);
            if (conflicts.Count > 0 && !force)
                throw new InvalidOperationException($"Rollback of {id} refused - objects were changed after this change set " +
                    $"(in TIA Portal or by calls outside it), and rolling back would lose those changes:\n- "
                    + string.Join("\n- ", conflicts) + $"\nCheck them in TIA Portal; pass force=true to restore the state before {id} anyway.");
            // Closing first removes the set from its session, so that session's later calls open a
            // new set instead of joining one that is being rolled back.
            lock (_gate) CloseLocked(cs, "rolled back");
            var r = new RollbackResult { Id = cs.Id, Ok = true, ConflictsOverridden = conflicts.Count > 0 ? conflicts : null };
            // json objects are left out of the restore work; if they changed they are only listed
            // as skipped.
            var all = cs.Objects.Where(o => o.Category != "json").ToList();
            foreach (var o in cs.Objects.Where(o => o.Category == "json" && o.Status != "unchanged"))
                r.Skipped.Add($"{o.Title}: {(o.Note ?? "not restorable")}");
            // Objects that could not be snapshotted cannot be restored; say so explicitly.
            foreach (var o in all.Where(o => !o.Restorable && o.Status != "unchanged"))
                r.Skipped.Add($"{o.Title}: not restorable ({o.Note ?? "no snapshot"})");
            // Objects that did not exist before are deleted, and objects that existed are
            // re-imported; deletions run first, each group in its own order.
            var removals = all.Where(o => o.Restorable && !o.ExistedBefore).OrderBy(RemoveOrder).ToList();
            var restores = all.Where(o => o.Restorable && o.ExistedBefore).OrderBy(RestoreOrder).ToList();
            foreach (var o in removals) r.Objects.Add(RollbackOne(cs, o, ref r.Ok));
            foreach (var o in restores) r.Objects.Add(RollbackOne(cs, o, ref r.Ok));
            // Any skipped object marks the whole rollback as not OK, even when every step
            // succeeded.
            if (r.Skipped.Count > 0) r.Ok = false;
            cs.Status = "rolled_back";
            cs.Rollback = new RollbackInfo { At = Now, Ok = r.Ok, Objects = r.Objects };
            // Skipped entries must survive in the tamper-evident rollback record.
            foreach (var s in r.Skipped) cs.Rollback.Objects.Add(new JObject { ["object"] = s, ["action"] = "skipped" });
            cs.Updated = Now;
            Save(cs);
            return r;
        }

        internal List<string> Conflicts(ChangeSet cs)
        {
            var conflicts = new List<string>();
            // Compares the recorded after-state of each restorable non-json object with its
            // current state; objects whose after-snapshot failed are skipped.
            foreach (var o in cs.Objects.Where(o => o.Category != "json" && o.Restorable))
            {
                if (o.Status == "unknown") continue;
                SnapshotState cur;
                try { cur = Access.Read(o.ToTarget()); }
                catch (Exception ex) { conflicts.Add($"{o.Title}: its current state cannot be read ({ex.Message})"); continue; }
                // Whether the object existed after the set uses ExistsAfter, or the presence of an
                // after-file when ExistsAfter is null.
                if (!(o.ExistsAfter ?? o.After != null))
                {
                    if (cur.Exists) conflicts.Add($"{o.Title}: exists again (this change set {(o.ExistedBefore ? "deleted" : "did not leave")} it)");
                    continue;
                }
                if (!cur.Exists) { conflicts.Add($"{o.Title}: no longer exists (deleted after this change set)"); continue; }
                var recorded = ReadRel(cs, o.After);
                // When the after-file is missing, no difference can be shown; otherwise the first
                // five summary lines of the diff describe the conflict.
                if (recorded != null && !SameContent(recorded, cur.DiffText))
                {
                    var diff = DiffEngine.Compare(o.Title, recorded, cur.DiffText);
                    conflicts.Add($"{o.Title}: changed after this change set ({string.Join("; ", diff.Summary.Take(5))})");
                }
            }
            return conflicts;
        }

        private JObject RollbackOne(ChangeSet cs, ChangeObject o, ref bool ok)
        {
            // Each step records the object, the action taken and the result, verified by reading
            // the object again; any failure sets ok to false.
            var step = new JObject { ["object"] = o.Title };
            try
            {
                var cur = Access.Read(o.ToTarget());
                if (!o.ExistedBefore)
                {   // created by a call: rollback = delete
                    // An object that is already gone needs no action and does not count as a
                    // failure.
                    if (!cur.Exists) { step["action"] = "none"; step["result"] = "already absent"; return step; }
                    Access.Remove(o);
                    var after = Access.Read(o.ToTarget());
                    step["action"] = "deleted";
                    step["result"] = after.Exists ? "STILL EXISTS" : "absent as before";
                    if (after.Exists) ok = false;
                    return step;
                }
                var recorded = ReadRel(cs, o.Before);
                // An object that already matches its before-snapshot is not re-imported.
                if (cur.Exists && SameContent(cur.DiffText, recorded))
                { step["action"] = "none"; step["result"] = "already identical to the snapshot"; return step; }
                // A separate restore file is read when one was stored; otherwise an XML
                // before-file doubles as the import source; if neither applies, restoreFile is
                // null and only the diff text is passed.
                var restoreFile = o.BeforeRestore != null && o.BeforeRestore != o.Before
                    ? ReadRel(cs, o.BeforeRestore)
                    : (o.Before != null && o.Before.EndsWith(".xml") ? recorded : null);
                Access.Restore(o, restoreFile, recorded);
                var after2 = Access.Read(o.ToTarget());
                step["action"] = cur.Exists ? "re-imported" : "re-created";
                var same = after2.Exists && SameContent(after2.DiffText, recorded);
                // Up to ten difference lines are recorded when the re-imported object exists but
                // does not match the snapshot.
                step["result"] = same ? "identical to the snapshot" : (after2.Exists ? "DIFFERS from the snapshot" : "MISSING after import");
                if (!same)
                {
                    ok = false;
                    if (after2.Exists)
                    {
                        var diff = DiffEngine.Compare(o.Title, recorded, after2.DiffText);
                        step["differences"] = new JArray(diff.Summary.Take(10));
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception fails only this object; the remaining removals and restores still
                // run.
                ok = false;
                step["action"] = "failed";
                step["result"] = ex.Message;
                ErrorSink($"Rollback of {o.Title} in {cs.Id} failed: {ex}");
            }
            return step;
        }
    }
}
