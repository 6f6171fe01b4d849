/*
 * Gates a single tool call behind a user decision made in an approval window, then runs it and
 * records the outcome in a change set. Request creates a pending set, saves it and shows the
 * prompt, whose callback goes to Decide. Decide checks the decision; on approval, StartExecution
 * runs Execute through Post, and Finish writes Applied or Failed. All live requests sit in one
 * dictionary guarded by _gate, while saves and window calls happen outside the lock. While Execute
 * runs, a thread-static marker lets TryApprove recognise the matching nested call by tool name and
 * argument hash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObneLio.Governance.ChangeSets
{
    /// <summary>
    /// Data handed to the approval window, built by Request and Reshow; ArgsText is the indented
    /// summary from SafeSummary, not the raw arguments.
    /// </summary>
    internal sealed class ApprovalRequest
    {
        public string Id;
        public string Tool;
        public string Kind;
        public string Client;
        public string Project;
        public string ArgsText;
        public string PreviewText;
        public string ReportPath;
        public bool NeedsCredentials;
        public DateTime ExpiresUtc;
    }

    /// <summary>The window that asks the user to approve or reject a request.</summary>
    internal interface IApprovalPrompt
    {
        bool IsAvailable(out string why);
        /// <summary>decide returns an error text, or null when the decision was accepted.</summary>
        void Show(ApprovalRequest request, Func<ApprovalDecision, string> decide);
        void Dismiss(string id);
    }

    /// <summary>
    /// Decide checks PhysicalInput only for approvals, and checks CredentialsVerified only when the
    /// request needs credentials; User and How are copied into the set as given.
    /// </summary>
    internal sealed class ApprovalDecision
    {
        public bool Approved;
        public bool PhysicalInput;
        public bool CredentialsVerified;
        public string User;
        public string How;
    }

    /// <summary>Approval gate for one actuation call. A request runs only after the user approves it with
    /// physical input on the approval window; injected/programmatic input is rejected. The decision is
    /// recorded, and execution runs through <see cref="Post"/>.</summary>
    internal sealed class ApprovalManager : IApprovalGate
    {
        private readonly ChangeSetManager _sets;
        /// <summary>
        /// Guards _entries and the status changes made on their sets; file saves, prompt calls and
        /// OnDecision run outside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Live requests keyed by set id, ignoring case; an entry leaves on rejection, expiry or
        /// Finish, so an approved request stays until its execution ends.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per thread, so only code running on the thread that executes the approved call sees it;
        /// it is cleared in a finally after Execute returns.
        /// </summary>
        [ThreadStatic] private static Entry _executing;

        public IApprovalPrompt Prompt { get; set; }
        /// <summary>Runs the already-decided action and returns its outcome.</summary>
        public Func<string, JObject, string, string, ToolOutcome> Execute { get; set; }
        /// <summary>Schedules the execution of an approved call; by default it runs synchronously.</summary>
        public Func<Func<ToolOutcome>, Task<ToolOutcome>> Post { get; set; } = f => Task.FromResult(f());
        /// <summary>
        /// Expiry is fixed at request time: with the default, a request made at 10:00 expires at
        /// 10:30, and changing Ttl later does not move it.
        /// </summary>
        public TimeSpan Ttl { get; set; } = TimeSpan.FromMinutes(30);
        public Action<ChangeSet, ApprovalDecision> OnDecision { get; set; }

        public ApprovalManager(ChangeSetManager sets, IApprovalPrompt prompt)
        {
            _sets = sets; Prompt = prompt;
        }

        /// <summary>
        /// The hash input is the tool name, a newline and compact JSON; null args count as an empty
        /// object, so tool "x" with null args hashes "x\n{}". Property order is part of that text,
        /// so the same values in another order give a different hash.
        /// </summary>
        internal static string ArgsHash(string tool, JObject args)
        {
            return ChangeSetManager.Sha256Text(tool + "\n" + (args ?? new JObject()).ToString(Newtonsoft.Json.Formatting.None));
        }

        public ChangeSet Request(string session, string client, string transport, string project,
            string tool, string kind, JObject args, bool needsCredentials, Func<ChangeSet, string> prepare, out bool existing)
        {
            // Stale requests are expired first, so an expired duplicate cannot be returned below.
            ExpireOld();
            var hash = ArgsHash(tool, args);
            lock (_gate)
            {
                // An identical request that is still pending is answered with the same record.
                var dup = _entries.Values.FirstOrDefault(e => e.Session == session && e.ArgsHash == hash
                    && e.Set.Status == ChangeSetStatus.PendingApproval);
                // No new set or window is created in this case; existing lets the caller tell the
                // two outcomes apart.
                if (dup != null) { existing = true; return dup.Set; }
            }
            existing = false;
            string why = null;
            // Nothing has been created or saved yet at this point, so refusing leaves no request
            // behind.
            if (Prompt == null || !Prompt.IsAvailable(out why))
                throw new InvalidOperationException("no approval window can be shown: " + (Prompt == null ? "the approval window is switched off (OBNELIO_APPROVAL_UI=0)" : why));

            var cs = _sets.NewSet(session, client, transport, project, ChangeSetStatus.PendingApproval);
            var now = _sets.Now;
            // The set stores only the summarised args; the full args are kept in memory in the
            // Entry for execution.
            cs.Approval = new ApprovalInfo { Tool = tool, Kind = kind, Args = SafeSummary(args), ArgsHash = hash,
                Requested = now, Expires = now + Ttl, NeedsCredentials = needsCredentials };
            // This is the only call an approval set records; Decide, Finish and ExpireLocked
            // update its Result through Calls[0].
            cs.Calls.Add(new ChangeCall { Index = 1, Ts = now, Tool = tool, Kind = kind, Args = cs.Approval.Args,
                Result = "pending", Approval = cs.Id });

            string preview = null;
            // A failing preview is noted in the set but does not stop the request; the window then
            // gets a null preview.
            try { preview = prepare?.Invoke(cs); } catch (Exception e) { _sets.AddNote(cs, "Preview failed: " + e.Message); }
            // Saved before the entry is registered and the window shown, so any decision finds a
            // saved set.
            _sets.Save(cs);

            var entry = new Entry { Set = cs, Session = session, Tool = tool, Kind = kind,
                Args = (JObject)((args ?? new JObject()).DeepClone()), ArgsHash = hash, Client = client };
            lock (_gate) _entries[cs.Id] = entry;

            // The callback goes straight to Decide, and its return value is the error text the
            // window receives.
            Prompt.Show(new ApprovalRequest
            {
                Id = cs.Id, Tool = tool, Kind = kind, Client = client, Project = project,
                ArgsText = (cs.Approval.Args ?? new JObject()).ToString(Newtonsoft.Json.Formatting.Indented),
                PreviewText = preview,
                ReportPath = System.IO.Path.Combine(cs.Dir, "report.html"),
                NeedsCredentials = needsCredentials,
                ExpiresUtc = cs.Approval.Expires
            }, d => Decide(cs.Id, d));
            return cs;
        }

        private static JObject SafeSummary(JObject a)
        {
            // Any failure while summarising yields an empty object, so the summary never makes a
            // request fail.
            try { return ArgRedactor.Summarize(a); } catch { return new JObject(); }
        }

        /// <summary>Applies the user's choice. Returns an error string, or null when accepted.</summary>
        public string Decide(string id, ApprovalDecision d)
        {
            if (d == null) return "no decision";
            Entry e;
            lock (_gate)
            {
                if (!_entries.TryGetValue(id, out e)) return "unknown request";
                if (e.Set.Status != ChangeSetStatus.PendingApproval) return "the request is no longer pending (" + e.Set.Status + ")";
                // Expiry is also checked here in case ExpireOld has not run since the deadline;
                // the entry is dropped and the set saved as Expired.
                if (_sets.Now > e.Set.Approval.Expires) { ExpireLocked(e); _sets.Save(e.Set); return "the request has expired"; }
                if (d.Approved)
                {
                    // Input and credentials are checked only for approvals; a rejection is
                    // accepted however it was made.
                    if (!d.PhysicalInput) return "approval needs a real mouse click or key press on this window (programmatic / injected input is ignored)";
                    if (e.Set.Approval.NeedsCredentials && !d.CredentialsVerified) return "approval of this kind needs your Windows credentials";
                }
                e.Set.Status = d.Approved ? ChangeSetStatus.Approved : ChangeSetStatus.Rejected;
                e.Set.Approval.Decision = d.Approved ? ChangeSetStatus.Approved : ChangeSetStatus.Rejected;
                e.Set.Approval.Decided = _sets.Now;
                e.Set.Approval.DecidedBy = d.User;
                e.Set.Approval.How = d.How;
                e.Set.Updated = _sets.Now;
                // Rejected entries are dropped now; approved ones stay registered until Finish.
                if (!d.Approved) { e.Set.Calls[0].Result = "rejected"; _entries.Remove(id); }
            }
            _sets.Save(e.Set);
            // Errors from the observer are swallowed so they cannot undo a decision that was
            // already saved.
            try { OnDecision?.Invoke(e.Set, d); } catch { }
            if (d.Approved) StartExecution(e);
            return null;
        }

        private void StartExecution(Entry e)
        {
            var task = Post(() =>
            {
                // Set on the executing thread so TryApprove and ChangeSetManager tie nested calls
                // to this set.
                _executing = e;                               // let the server record this call into the set
                ChangeSetManager.ForcedSetId = e.Set.Id;
                // The executor gets a fresh clone on each run, so it cannot alter the stored Args.
                try { return Execute != null ? Execute(e.Tool, (JObject)e.Args.DeepClone(), e.Set.Id, e.Client) : new ToolOutcome { IsError = true, Text = "no executor configured" }; }
                catch (Exception ex) { return new ToolOutcome { IsError = true, Text = "Internal error: " + ex.Message }; }
                finally { _executing = null; ChangeSetManager.ForcedSetId = null; }
            });
            Action<Task<ToolOutcome>> fin = t =>
            {
                // A faulted or cancelled task becomes an error outcome carrying the innermost
                // exception message, or "failed" when there is none.
                var o = t.Status == TaskStatus.RanToCompletion ? t.Result
                    : new ToolOutcome { IsError = true, Text = t.Exception?.GetBaseException().Message ?? "failed" };
                Finish(e, o);
            };
            // Runs inline when the task is already complete, as with the default Post; otherwise
            // it continues on the thread pool.
            if (task.IsCompleted) fin(task);
            else task.ContinueWith(fin, TaskScheduler.Default);
        }

        /// <summary>
        /// Writes the end state, Applied or Failed, with a short message from ArgRedactor, and
        /// removes the entry so the id no longer resolves.
        /// </summary>
        private void Finish(Entry e, ToolOutcome o)
        {
            lock (_gate)
            {
                e.Set.Status = o.IsError ? ChangeSetStatus.Failed : ChangeSetStatus.Applied;
                e.Set.Approval.Executed = _sets.Now;
                e.Set.Approval.Result = o.IsError ? "error" : "ok";
                e.Set.Approval.Message = ArgRedactor.ShortMessage(o.Text, o.IsError);
                e.Set.Calls[0].Result = o.IsError ? "approved, failed" : "approved, executed";
                e.Set.Updated = _sets.Now;
                _entries.Remove(e.Set.Id);
            }
            _sets.Save(e.Set);
        }

        /// <summary>The server asks, while a freshly approved call executes, whether THIS call is it.</summary>
        public string TryApprove(PolicyCallContext call)
        {
            // This is null on any thread other than the one inside Execute, and null outside that
            // run.
            var e = _executing;
            if (e == null || call == null) return null;
            if (!string.Equals(e.Tool, call.Tool, StringComparison.Ordinal)) return null;
            // Matches only when the nested call's args serialise to the same compact JSON as the
            // approved ones.
            if (ArgsHash(call.Tool, call.Args) != e.ArgsHash) return null;
            return e.Set.Id;
        }

        /// <summary>Closes pending requests that have run out of time and dismisses their windows.</summary>
        public void ExpireOld()
        {
            // The list is collected under the lock; saving and dismissing windows happen after
            // release, keeping file and window calls out of the lock.
            List<Entry> expired;
            lock (_gate)
            {
                expired = _entries.Values.Where(e => e.Set.Status == ChangeSetStatus.PendingApproval && _sets.Now > e.Set.Approval.Expires).ToList();
                foreach (var e in expired) ExpireLocked(e);
            }
            foreach (var e in expired)
            {
                _sets.Save(e.Set);
                try { Prompt?.Dismiss(e.Set.Id); } catch { }
            }
        }

        /// <summary>
        /// The caller must hold _gate; this does not save, so callers save afterwards.
        /// </summary>
        private void ExpireLocked(Entry e)
        {
            e.Set.Status = ChangeSetStatus.Expired;
            e.Set.Approval.Decision = ChangeSetStatus.Expired;
            e.Set.Calls[0].Result = ChangeSetStatus.Expired;
            e.Set.Updated = _sets.Now;
            _entries.Remove(e.Set.Id);
        }

        public List<ChangeSet> Pending()
        {
            ExpireOld();
            // Expired requests are cleared first; approved requests still awaiting Finish are left
            // out.
            lock (_gate) return _entries.Values.Where(e => e.Set.Status == ChangeSetStatus.PendingApproval).Select(e => e.Set).ToList();
        }

        public bool Reshow(string id)
        {
            Entry e;
            // Returns false for unknown ids and for requests no longer pending, including approved
            // ones still running.
            lock (_gate) { if (!_entries.TryGetValue(id, out e) || e.Set.Status != ChangeSetStatus.PendingApproval) return false; }
            // The old window is closed first so only one shows per id; the preview is rebuilt from
            // the set rather than taken from the original prepare output.
            Prompt?.Dismiss(id);
            Prompt?.Show(new ApprovalRequest
            {
                Id = e.Set.Id, Tool = e.Tool, Kind = e.Kind, Client = e.Client, Project = e.Set.Project,
                ArgsText = (e.Set.Approval.Args ?? new JObject()).ToString(Newtonsoft.Json.Formatting.Indented),
                PreviewText = ReportBuilder.CompactText(e.Set, 6000, 60),
                ReportPath = System.IO.Path.Combine(e.Set.Dir, "report.html"),
                NeedsCredentials = e.Set.Approval.NeedsCredentials, ExpiresUtc = e.Set.Approval.Expires
            }, d => Decide(e.Set.Id, d));
            return true;
        }

        /// <summary>
        /// In-memory state of one request; Args holds the full arguments, unlike the summary saved
        /// in the set.
        /// </summary>
        private sealed class Entry
        {
            public ChangeSet Set;
            public string Session;
            public string Tool, Kind;
            public JObject Args;
            public string ArgsHash;
            public string Client;
        }
    }
}
