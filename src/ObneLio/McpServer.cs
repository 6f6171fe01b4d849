using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObneLio.Governance;
using ObneLio.Updates;

namespace ObneLio
{
    /// <summary>
    /// Model Context Protocol server over stdio (JSON-RPC 2.0, newline-delimited).
    /// stdout carries protocol messages only; everything else goes to stderr / the log.
    /// Protocol requests (initialize, tools/list, ping) are answered without touching
    /// TIA Portal and without the Openness thread, so the server always completes the
    /// client's handshake. tools/call is forwarded to the single Openness thread and
    /// its response is sent from there when the Openness call has returned.
    /// </summary>
    internal sealed class McpServer
    {
        /// <summary>How long a tool call may run before the server treats TIA Portal as stuck. 0 = no limit.</summary>
        private const int DefaultCallTimeoutSeconds = 300;

        /// <summary>
        /// Each tool call runs only through this object, and only on the Openness thread via the
        /// worker below.
        /// </summary>
        private readonly TiaTools _tools;
        private readonly OpennessWorker _worker;
        private readonly int _timeoutSeconds;
        private readonly object _sendGate = new object();
        /// <summary>
        /// Calls queue here and run strictly one after another on the dispatcher thread, in arrival
        /// order; protocol requests never wait behind them.
        /// </summary>
        private readonly BlockingCollection<PendingCall> _calls = new BlockingCollection<PendingCall>();
        private TextWriter _out;
        private Thread _dispatcher;
        /// <summary>
        /// Volatile because initialize is seen on the reading thread while the dispatcher reads
        /// this per call; the object is replaced, never changed in place.
        /// </summary>
        private volatile CallerInfo _stdioCaller = new CallerInfo { Transport = "stdio" };

        /// <summary>
        /// Outbound notifications for clients connected over the Streamable HTTP
        /// transport (one JSON object per notification). Null in stdio mode: a
        /// stdio client gets one server process per client, so the process-wide
        /// <see cref="TiaTools.ToolsChanged"/> is already that client's channel.
        /// </summary>
        internal Action<JObject> NotificationSink { get; set; }

        // Only the dispatcher thread touches these after construction.
        private volatile System.Threading.Tasks.Task<ToolOutcome> _stuck;
        /// <summary>
        /// Written and cleared only on the dispatcher thread, so they need no lock; only _stuck is
        /// also read by Shutdown.
        /// </summary>
        private string _stuckName;
        private DateTime _stuckSince;

        /// <summary>
        /// First entry is the newest and the one offered when the client asks for a version not in
        /// this list.
        /// </summary>
        private static readonly string[] SupportedVersions = { "2025-06-18", "2025-03-26", "2024-11-05" };

        public McpServer(TiaTools tools, OpennessWorker worker)
        {
            _tools = tools;
            _worker = worker;
            // "The tool catalog for this instance changed": stdio carries one
            // client per process, HTTP fans out to its notification sink.
            _tools.ToolsChanged += () =>
            {
                var n = new JObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/tools/list_changed" };
                var sink = NotificationSink;
                // Without a sink the notification goes to stdout through Send, so it is serialized
                // with responses.
                if (sink != null) sink(n); else Send(n);
            };
            _timeoutSeconds = ReadTimeout();
        }

        private static int ReadTimeout()
        {
            var env = Environment.GetEnvironmentVariable("OBNELIO_CALL_TIMEOUT_S");
            int v;
            // Any integer parses, including 0 (no limit) and negative values, which also disable
            // the watchdog because only values above 0 arm it; unparseable text falls back to 300.
            if (!string.IsNullOrWhiteSpace(env) && int.TryParse(env.Trim(), out v)) return v;
            return DefaultCallTimeoutSeconds;
        }

        /// <summary>stdio entry point: read JSON-RPC messages from stdin until EOF, then stop.</summary>
        public void Run()
        {
            var stdin = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // AutoFlush so each message reaches the client at once; "\n" because the protocol is
            // newline-delimited and the default would add a carriage return.
            _out = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false))
                { AutoFlush = true, NewLine = "\n" };
            // Anything any dependency prints to stdout would corrupt the protocol.
            Console.SetOut(Console.Error);

            // The dispatcher must run before the first line is read, or tools/call requests would
            // just queue until shutdown.
            StartDispatcher();
            Log.Write("MCP server listening on stdin (tool call timeout: " +
                      (_timeoutSeconds > 0 ? _timeoutSeconds + " s" : "none") + ")");

            string line;
            while ((line = stdin.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                JObject msg;
                try { msg = JObject.Parse(line); }
                catch (Exception ex) { Send(Error(null, -32700, "Parse error: " + ex.Message)); continue; }
                Accept(msg, Send);
            }
            Log.Write("stdin closed, shutting down");
            // EOF is the only normal way out: queued calls still run and get answered before the
            // process ends.
            Shutdown();
        }

        /// <summary>Per-tool-call time limit in seconds; 0 = none.</summary>
        internal int TimeoutSeconds { get { return _timeoutSeconds; } }

        /// <summary>Starts the tools/call dispatcher thread (stdio host or test harness).</summary>
        internal void StartDispatcher()
        {
            _dispatcher = new Thread(DispatchCalls) { Name = "tools/call dispatcher", IsBackground = true };
            _dispatcher.Start();
        }

        /// <summary>Handles one JSON-RPC message (stdio or HTTP). Returns false for notifications (no response).</summary>
        internal bool Accept(JObject msg, Action<JObject> reply, CallerInfo caller = null)
        {
            var id = msg["id"];
            string method = (string)msg["method"];
            // A message without a method is a response from the client and never gets a reply.
            if (method == null) return false;                 // a response, not a request: ignore

            // stdio sends no per-message identity, so remember the client's
            // name from initialize for the audit trail of this process.
            if (caller == null && method == "initialize")
                _stdioCaller = new CallerInfo { Transport = "stdio", Client = ClientName(msg["params"] as JObject) };

            if (id == null || id.Type == JTokenType.Null) return false;   // notification: no response

            if (method == "tools/call")
            {
                try
                {
                    // Returns true at once; the reply is sent later from the dispatcher thread, so
                    // callers must not expect it synchronously.
                    _calls.Add(new PendingCall { Msg = msg, Reply = reply, Caller = caller ?? _stdioCaller });
                }
                catch (InvalidOperationException)
                {
                    reply(Error(id, -32603, "Server is shutting down."));
                }
                return true;
            }

            JObject response;
            try
            {
                response = Handle(id, method, msg["params"] as JObject);
            }
            catch (Exception ex)
            {
                Log.Write("Error handling " + method + ": " + ex);
                response = Error(id, -32603, ex.Message);
            }
            reply(response);
            return true;
        }

        /// <summary>Drains requests still queued, then stops the Openness thread.</summary>
        internal void Shutdown()
        {
            var dispatcher = _dispatcher;
            // Completing first lets the dispatcher finish every call already queued and then leave
            // its loop, so the Join below returns.
            _calls.CompleteAdding();
            if (dispatcher != null) dispatcher.Join();

            // Openness cleanup must run on the Openness thread. If that thread is
            // stuck inside a call the client already got an error for, wait only a
            // bounded time.
            var stuck = _stuck;
            var cleanup = _worker.Post(() => { _tools.Shutdown(); return true; });
            // If the Openness thread is stuck, cleanup sits behind the stuck call, so only 10 s
            // are spent; otherwise at least 30 s or the call timeout, whichever is larger.
            TimeSpan wait = (stuck != null && !stuck.IsCompleted)
                ? TimeSpan.FromSeconds(10)
                : TimeSpan.FromSeconds(Math.Max(30, _timeoutSeconds));
            if (!cleanup.Wait(wait))
                Log.Write("TiaTools.Shutdown did not run within " + (int)wait.TotalSeconds +
                          " s (Openness thread blocked); exiting without it.");
            // Called even when cleanup timed out; the worker thread is a background thread, so a
            // blocked call does not keep the process alive.
            _worker.Complete();
        }

        // ------------------------------------------------------------------
        // tools/call dispatcher
        // ------------------------------------------------------------------

        private void DispatchCalls()
        {
            foreach (var pending in _calls.GetConsumingEnumerable())
            {
                var msg = pending.Msg;
                var id = msg["id"];
                JObject response;
                // Audit record for this call (null when it could not be created).
                // Declared outside the try so an unexpected exception can still be
                // audited below.
                AuditRecord rec = null;
                try
                {
                    response = HandleCall(id, msg["params"] as JObject, pending.Caller, out rec);
                }
                catch (Exception ex)
                {
                    Log.Write("Error handling tools/call: " + ex);
                    response = Error(id, -32603, ex.Message);
                    // Only filled when HandleCall did not already set a result, so a finished
                    // outcome is never overwritten.
                    if (rec != null && rec.Result == null)
                    {
                        rec.Result = "error";
                        rec.Message = ArgRedactor.ShortMessage("Internal error: " + ex.Message, true);
                    }
                }
                // A failed reply (for example a closed HTTP connection) must not stop the loop, or
                // every later call would hang.
                try { pending.Reply(response); }
                catch (Exception ex) { Log.Write("Could not deliver tools/call response: " + ex.Message); }
                // Audited after replying so a slow audit write never delays the client.
                if (rec != null) _tools.Audit?.TryAppend(rec);
            }
        }

        /// <summary>
        /// Client identity from the MCP initialize request's clientInfo
        /// ({name, version}): "cursor/1.0.0". Truncated: it lands in the audit
        /// log and must not grow unbounded.
        /// </summary>
        internal static string ClientName(JObject initializeParams)
        {
            var ci = initializeParams?["clientInfo"] as JObject;
            string name = ((string)ci?["name"] ?? "").Trim();
            string version = ((string)ci?["version"] ?? "").Trim();
            // Example: name "cursor", version "1.0.0" gives "cursor/1.0.0"; no name gives
            // "unknown" even if a version is present.
            string s = name.Length == 0 ? "unknown" : name + (version.Length > 0 ? "/" + version : "");
            return s.Length > 100 ? s.Substring(0, 100) : s;
        }

        /// <summary>Base audit record for a tools/call (Kind/Args best-effort, never throws).</summary>
        private static AuditRecord NewRecord(string name, JObject args, CallerInfo caller)
        {
            var rec = new AuditRecord
            {
                Ts = DateTime.UtcNow,
                Tool = name ?? "(none)",
                Client = caller != null ? caller.Client : null,
                Transport = caller != null ? caller.Transport : null
            };
            try
            {
                rec.Kind = ToolClassifier.Classify(name, args);
                rec.Args = ArgRedactor.Summarize(args);
            }
            catch (Exception ex)
            {
                // Unclassifiable calls are recorded as writes so a failure leans towards the
                // stricter kind; any Kind already set is kept.
                rec.Kind = rec.Kind ?? "write";
                Log.Write("Audit: could not summarise arguments of " + name + ": " + ex.Message);
            }
            return rec;
        }

        /// <summary>Copies the outcome fields the audit redaction rules allow: message only on errors.</summary>
        private static void Finish(AuditRecord rec, ToolOutcome o, DateTime startedUtc)
        {
            rec.DurationMs = (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds;
            rec.Result = o.Refused ? "refused" : (o.IsError ? "error" : "ok");
            rec.Message = ArgRedactor.ShortMessage(o.Text, o.IsError);
        }

        private JObject HandleCall(JToken id, JObject p, CallerInfo caller, out AuditRecord rec)
        {
            string name = (string)p?["name"];
            var args = p?["arguments"] as JObject ?? new JObject();
            rec = NewRecord(name, args, caller);
            // Duration is measured from the record timestamp, so a refused or timed-out call still
            // reports a duration.
            var startedUtc = rec.Ts;
            var stuck = _stuck;
            if (stuck != null)
            {
                // While the earlier call is still inside TIA Portal, a new one would only queue
                // behind it on the Openness thread, so it is refused without running.
                if (!stuck.IsCompleted)
                {
                    // Uses local time like _stuckSince, which is also shown to the user as
                    // HH:mm:ss.
                    int stuckFor = (int)(DateTime.Now - _stuckSince).TotalSeconds;
                    Log.Write("Refusing " + name + ": still waiting for " + _stuckName);
                    var b = new ToolOutcome { IsError = true, Refused = true, Text =
                        "ObneLio is busy: the earlier call '" + _stuckName + "' (started " +
                        _stuckSince.ToString("HH:mm:ss") + ", " + stuckFor + " s ago) has not come back from TIA Portal yet. " +
                        "TIA Portal is probably showing a dialog or is blocked: check TIA Portal and answer/close the dialog. " +
                        "'" + name + "' was NOT executed; call it again once the earlier call has finished." + Prefixed(TiaDialogs.Describe()) };
                    Finish(rec, b, startedUtc);
                    rec.Policy = "busy";
                    return ToolResult(id, b);
                }
                Log.Write("Busy state cleared: '" + _stuckName + "' has finished");
                // The busy state is cleared lazily by the next call, not when the stuck task
                // finishes.
                _stuck = null;
                _stuckName = null;
            }

            var started = DateTime.Now;
            // Captured copy because rec is an out parameter and cannot be used inside the lambda.
            var running = rec;
            Task<ToolOutcome> task = _worker.Post(() => _tools.CallGoverned(name, args, running));
            // With a timeout of 0 or less this blocks until the call returns, so the busy state
            // below is never entered.
            if (_timeoutSeconds > 0 ? task.Wait(TimeSpan.FromSeconds(_timeoutSeconds)) : WaitForever(task))
            {
                var outcome = Outcome(task);
                Finish(rec, outcome, startedUtc);
                return ToolResult(id, outcome, UpdateNotifier.TakeSessionNotice());
            }

            _stuckName = name;
            _stuckSince = started;
            // Set last, after name and start time, since Shutdown reads _stuck from another
            // thread.
            _stuck = task;
            string dialog = TiaDialogs.Describe();
            Log.Write("Watchdog: " + name + " did not return within " + _timeoutSeconds + " s; server is busy until it finishes" + Prefixed(dialog));

            // Two different records for the same call: the client gets this
            // record as a timeout, the log gets its own record when (if) the
            // call really finishes. Never the same object for both.
            var late = rec;
            // The client keeps the clone marked timeout while the original waits for the real
            // outcome, so one object never holds two results.
            rec = late.Clone();
            rec.Result = "timeout";
            rec.DurationMs = (long)(DateTime.UtcNow - startedUtc).TotalMilliseconds;
            rec.Message = "no answer from TIA Portal within " + _timeoutSeconds + " s";

            // Runs on the thread pool, not the dispatcher, so the late record and log line appear
            // whenever TIA Portal returns.
            task.ContinueWith(t =>
            {
                var o = Outcome(t);
                Finish(late, o, startedUtc);
                late.Late = true;
                _tools.Audit?.TryAppend(late);
                string text = o.Text ?? "";
                // Late output goes only to the log, capped at 2000 characters plus "...".
                if (text.Length > 2000) text = text.Substring(0, 2000) + "...";
                Log.Write("Late result of " + name + " after " +
                          (int)(DateTime.Now - started).TotalSeconds + " s (" + (o.IsError ? "error" : "ok") +
                          ", not sent to the client): " + text);
            }, TaskScheduler.Default);

            return ToolResult(id, new ToolOutcome { IsError = true, Text =
                "TIA Portal did not answer within " + _timeoutSeconds + " s — it may be showing a dialog; check TIA Portal; " +
                "the call is still running. '" + name + "' may still complete inside TIA Portal (its late result is only written to the log). " +
                "Until it finishes, further tool calls are refused. Timeout setting: environment variable OBNELIO_CALL_TIMEOUT_S." + Prefixed(dialog) });
        }

        private static string Prefixed(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : " " + s;
        }

        /// <summary>Unlimited wait (OBNELIO_CALL_TIMEOUT_S=0). Never returns false.</summary>
        private static bool WaitForever(Task t)
        {
            t.Wait();
            return true;
        }

        private static ToolOutcome Outcome(Task<ToolOutcome> t)
        {
            if (t.Status == TaskStatus.RanToCompletion)
            {
                // A null result from the tool is reported as an error with empty text.
                return t.Result ?? new ToolOutcome { Text = "", IsError = true };
            }
            var ex = t.Exception?.GetBaseException();
            // Faulted tasks report the innermost exception message; canceled ones, which carry no
            // exception, report their status name.
            return new ToolOutcome { Text = "Internal error: " + (ex?.Message ?? t.Status.ToString()), IsError = true };
        }

        internal static JObject ToolResult(JToken id, ToolOutcome outcome, string notice = null)
        {
            var content = new JArray { new JObject { ["type"] = "text", ["text"] = outcome.Text } };
            if (!string.IsNullOrEmpty(notice))
                content.Add(new JObject { ["type"] = "text", ["text"] = "[ObneLio] " + notice });
            return Result(id, new JObject { ["content"] = content, ["isError"] = outcome.IsError });
        }

        /// <summary>
        /// One sentence for the initialize instructions when the background
        /// update check found a newer version. Best-effort: no info, no line.
        /// </summary>
        private static string UpdateLine()
        {
            try
            {
                var info = UpdateNotifier.Info;
                var notice = info == null ? null : info.Notice();
                return notice == null ? "" : " Note for the user: " + notice + ".";
            }
            catch { return ""; }
        }

        // ------------------------------------------------------------------
        // Protocol methods (fast path, answered directly on the receiving thread)
        // ------------------------------------------------------------------

        private JObject Handle(JToken id, string method, JObject p)
        {
            switch (method)
            {
                case "initialize":
                {
                    string requested = (string)p?["protocolVersion"];
                    // A missing or unknown requested version is answered with the newest supported
                    // one, leaving the client to decide whether to continue.
                    string agreed = SupportedVersions.Contains(requested) ? requested : SupportedVersions[0];
                    return Result(id, new JObject
                    {
                        ["protocolVersion"] = agreed,
                        ["capabilities"] = new JObject { ["tools"] = new JObject { ["listChanged"] = true } },
                        ["serverInfo"] = new JObject { ["name"] = TiaBuild.ServerName, ["title"] = "ObneLio (" + TiaBuild.ProductName + ")", ["version"] = AppInfo.Version },
                        ["instructions"] = "Siemens " + TiaBuild.ProductName + " via Openness. Typical flow: tia_status -> tia_connect (attach to a running TIA Portal) or tia_open_project -> tia_project_info -> tia_list_blocks -> tia_export_block / tia_import_source -> tia_compile -> tia_save_project. Changes are not saved until tia_save_project is called. If a call times out, TIA Portal is probably showing a dialog: ask the user to check TIA Portal before calling again." + UpdateLine()
                    });
                }
                case "ping":
                    return Result(id, new JObject());
                case "tools/list":
                    return Result(id, new JObject { ["tools"] = _tools.ListDefinitions() });
                default:
                    // -32601 is the JSON-RPC code for an unknown method.
                    return Error(id, -32601, "Method not found: " + method);
            }
        }

        // ------------------------------------------------------------------
        // Wire helpers (called from both threads; writes are serialized)
        // ------------------------------------------------------------------

        private void Send(JObject message)
        {
            string text = message.ToString(Formatting.None);
            // Both the reading and dispatcher threads send; the lock keeps two messages from
            // interleaving on one line.
            lock (_sendGate)
            {
                try { _out.WriteLine(text); }
                catch (Exception ex) { Log.Write("Could not write to stdout: " + ex.Message); }
            }
        }

        private static JObject Result(JToken id, JObject result)
        {
            return new JObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = result };
        }

        private static JObject Error(JToken id, int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            };
        }
        /// <summary>
        /// Stored only inside the queue and copied out whole, so being a struct costs nothing.
        /// </summary>
        private struct PendingCall
        {
            public JObject Msg;
            public Action<JObject> Reply;
            public CallerInfo Caller;
        }
    }
}
