/*
 * Serves an MCP server over HTTP on a single endpoint. Run starts the listener, writes a state
 * file, and blocks on a named stop event. A background accept thread hands each request to the
 * thread pool, where Serve checks the origin, the path and the Bearer key before dispatching by
 * method. POST messages go to McpServer.Accept and wait for their callbacks; GET keeps an SSE
 * response open so Broadcast and the 20-second keep-alive timer can write to it. Sessions, client
 * names and open streams are held in concurrent dictionaries shared by these threads, and the key
 * list is reloaded only when the key file's write time changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObneLio
{
    /// <summary>
    /// MCP over Streamable HTTP.
    /// POST /mcp                     JSON-RPC over a POST body; answer = 200 with one (or a batch of)
    ///                               JSON object(s), or 202 when the body held no request.
    /// GET  /mcp                     SSE stream the server uses to push notifications.
    ///                               Header "Mcp-Session-Id" once initialize has issued one.
    /// DELETE /mcp                   Ends the session.
    ///
    /// Authentication: every request needs "Authorization: Bearer <API key>". Keys are read from the
    /// key file (ApiKeyStore) and are created in the Control app.
    ///
    /// Binding: a loopback bind address needs no permissions and no firewall rule. Any other address
    /// additionally needs a URL ACL (netsh http add urlacl url=http://&lt;ip&gt;:&lt;port&gt;/ user=&lt;account&gt;)
    /// and a firewall rule, and the log says so when it fails to start.
    ///
    /// Lifecycle: the process keeps serving until its stop event is signalled (or Ctrl+C is pressed);
    /// it does not shut down because an MCP client dropped the connection.
    /// </summary>
    internal sealed class HttpTransport
    {
        private const string Endpoint = "/mcp";
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes, checked against the Content-Length the client
        /// declares.
        /// </summary>
        private const long MaxBody = 16 * 1024 * 1024;
        private readonly McpServer _server;
        private readonly string _bind;
        private readonly int _port;
        private readonly string _keyFile;
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Session id mapped to the time initialize created it; an id is valid only while it is
        /// present here.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _sessions = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Session id mapped to the client name taken from its initialize params, used to attribute
        /// calls.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _sessionClients = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// One entry per open GET stream, keyed by a fresh Guid rather than by session, so every
        /// notification reaches every stream.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, SseClient> _streams = new ConcurrentDictionary<Guid, SseClient>();
        /// <summary>
        /// Guards _keys and _keyStamp. _keys is only ever replaced, never changed in place, so a
        /// reader may keep using a reference it took under the lock.
        /// </summary>
        private readonly object _keyGate = new object();
        private List<ApiKeyEntry> _keys = new List<ApiKeyEntry>();
        private DateTime _keyStamp = DateTime.MinValue;
        /// <summary>
        /// Volatile because it is set by the thread in Run and read by the accept thread.
        /// </summary>
        private volatile bool _stopping;

        public HttpTransport(McpServer server, string bind, int port, string keyFile = null)
        {
            _server = server;
            // A null or blank bind falls back to IPv4 loopback, and surrounding spaces are trimmed
            // before IsLoopback compares it.
            _bind = string.IsNullOrWhiteSpace(bind) ? "127.0.0.1" : bind.Trim();
            _port = port;
            _keyFile = keyFile ?? ApiKeyStore.DefaultFilePath;
            // Every notification the server raises is pushed to all open SSE streams.
            _server.NotificationSink = Broadcast;
        }

        public string Url { get; private set; }

        public static bool IsLoopback(string bind)
        {
            return bind == "127.0.0.1" || bind.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                || bind == "::1" || bind == "[::1]";
        }

        public int Run()
        {
            // Exit code 2 means the listener could not start; a normal stop returns 0.
            if (!Start()) return 2;
            _server.StartDispatcher();
            var state = new HttpServerState
            {
                Pid = Process.GetCurrentProcess().Id,
                Port = _port,
                Bind = _bind,
                Url = Url,
                Profile = Environment.GetEnvironmentVariable("OBNELIO_PROFILE") ?? "",
                Exe = Assembly.GetExecutingAssembly().Location,
                Started = DateTime.Now
            };
            try { state.Write(); } catch (Exception e) { Log.Write("Could not write state file: " + e.Message); }
            // The event name is derived from the port, so another process can stop this server
            // knowing only the port.
            using (var stop = new EventWaitHandle(false, EventResetMode.ManualReset,
                HttpServerState.StopEventName(_port)))
            {
                // Cancelling the Ctrl+C termination turns the key press into an ordinary stop
                // signal, so the cleanup below still runs.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                // Background thread, so it cannot keep the process alive once Run returns.
                var acceptor = new Thread(AcceptLoop) { Name = "http accept", IsBackground = true };
                acceptor.Start();
                var keepAlive = new Timer(_ => KeepAlive(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(20));
                stop.WaitOne();
                Log.Write("HTTP transport: stop requested");
                // Set before the listener is stopped, so the GetContext failure caused by the stop
                // is not logged as an error.
                _stopping = true;
                keepAlive.Dispose();
            }
            // Open streams are closed first; after the listener stops, their responses cannot be
            // written to.
            foreach (var c in _streams.Values) CloseQuietly(c.Response);
            _streams.Clear();
            try { _listener.Stop(); _listener.Close(); } catch { }
            HttpServerState.Delete(_port);
            _server.Shutdown();
            Log.Write("HTTP transport stopped");
            return 0;
        }

        private bool Start()
        {
            var loopback = IsLoopback(_bind);
            var hosts = loopback ? new[] { "127.0.0.1", "localhost" } : new[] { _bind };
            foreach (var h in hosts) _listener.Prefixes.Add("http://" + h + ":" + _port + "/");
            try
            {
                _listener.Start();
            }
            catch (Exception e) when (e is HttpListenerException || e is System.Net.Sockets.SocketException)
            {
                Log.Write("HTTP transport: cannot listen on " + string.Join(", ", hosts) + ":" + _port +
                    ": " + e.Message +
                    (loopback ? "" : " (a non-local bind address needs a URL ACL: " +
                        "netsh http add urlacl url=http://" + _bind + ":" + _port + "/ user=%USERNAME%)"));
                return false;
            }
            Url = "http://" + (loopback ? "127.0.0.1" : _bind) + ":" + _port + Endpoint;
            if (!loopback)
                Log.Write("WARNING: HTTP transport is reachable from the network (" + _bind +
                    "). Every request still needs an API key.");
            // Loads the keys once at start so the count in the next log line is accurate; later
            // reloads happen per request in Authenticate.
            ReloadKeysIfChanged();
            Log.Write("MCP server listening on " + Url + " (Streamable HTTP, Bearer API key required; " +
                ActiveKeyCount() + " active key(s) in " + _keyFile + "; tool call timeout: " +
                (_server.TimeoutSeconds > 0 ? _server.TimeoutSeconds + " s" : "none") + ")");
            if (ActiveKeyCount() == 0)
                Log.Write("No active API key yet: create one with ObneLio.Control, every request is " +
                    "refused until then.");
            return true;
        }

        private void AcceptLoop()
        {
            while (!_stopping)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch (Exception e)
                {
                    if (!_stopping) Log.Write("HTTP accept failed: " + e.Message);
                    // Once the listener has stopped, GetContext fails every time, so the loop
                    // exits instead of spinning on continue.
                    if (!_listener.IsListening) break;
                    continue;
                }
                // Each request runs on the pool, so a long tool call or an open SSE stream does
                // not block accepting the next one.
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            var keepOpen = false;
            try
            {
                // The origin check comes before authentication, so a browser page from a
                // non-loopback origin is refused even when it has a valid key.
                if (!OriginAllowed(req.Headers["Origin"]))
                {
                    Log.Write("HTTP: refused request with Origin " + req.Headers["Origin"] +
                        " from " + req.RemoteEndPoint);
                    WriteJson(res, 403, ErrorBody(-32000, "Forbidden origin."));
                    return;
                }
                // The path match ignores case and trailing slashes: "/MCP/" is accepted, "/mcp/x"
                // gets a 404.
                if (!string.Equals(req.Url.AbsolutePath.TrimEnd('/'), Endpoint, StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(res, 404, ErrorBody(-32000, "Not found. The MCP endpoint is " + Endpoint + "."));
                    return;
                }
                // Every request below is authenticated: this is what keeps foreign processes out.
                var key = Authenticate(req);
                if (key == null)
                {
                    res.AddHeader("WWW-Authenticate", "Bearer realm=\"ObneLio\"");
                    Log.Write("HTTP: 401 for " + req.HttpMethod + " from " + req.RemoteEndPoint +
                        (req.Headers["Authorization"] == null
                            ? " (no Authorization header)"
                            : " (invalid or revoked key)"));
                    WriteJson(res, 401, ErrorBody(-32001,
                        "Unauthorized: send 'Authorization: Bearer <API key>'. Keys are created in ObneLio.Control."));
                    return;
                }
                switch (req.HttpMethod)
                {
                    case "POST":
                        HandlePost(req, res, key);
                        break;
                    case "GET":
                        // Only an SSE stream that opened successfully leaves keepOpen true; every
                        // other path closes the response in finally.
                        keepOpen = HandleGet(req, res);
                        break;
                    case "DELETE":
                        var id = req.Headers["Mcp-Session-Id"];
                        DateTime started;
                        // A DELETE with a missing or unknown id still answers 200 with an empty
                        // body.
                        if (id != null && _sessions.TryRemove(id, out started))
                            Log.Write("HTTP: session " + id + " ended by client");
                        if (id != null) { string gone; _sessionClients.TryRemove(id, out gone); }
                        res.StatusCode = (int)HttpStatusCode.OK;
                        res.ContentLength64 = 0;
                        break;
                    default:
                        res.AddHeader("Allow", "GET, POST, DELETE");
                        WriteJson(res, 405, ErrorBody(-32000, "Method not allowed."));
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Write("HTTP: error serving " + req.HttpMethod + " " + req.Url.AbsolutePath + ": " + e.Message);
                // If part of the response was already sent, this write fails too and is ignored.
                try { WriteJson(res, 500, ErrorBody(-32603, "Internal error.")); } catch { }
            }
            finally
            {
                if (!keepOpen) CloseQuietly(res);
            }
        }

        private void HandlePost(HttpListenerRequest req, HttpListenerResponse res, ApiKeyEntry key)
        {
            // A larger body is refused before anything is read.
            if (req.ContentLength64 > MaxBody)
            {
                WriteJson(res, 413, ErrorBody(-32600, "Request too large."));
                return;
            }
            string raw;
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
                raw = sr.ReadToEnd();
            JToken body;
            try { body = JToken.Parse(raw); }
            catch (Exception e)
            {
                WriteJson(res, 400, ErrorBody(-32700, "Parse error: " + e.Message));
                return;
            }
            var batch = body as JArray;
            // A batch keeps only its object elements, and a bare object becomes a list of one;
            // anything else ends up empty and gets the 400 below.
            var messages = batch != null
                ? batch.OfType<JObject>().ToList()
                : (body as JObject != null ? new List<JObject> { (JObject)body } : new List<JObject>());
            if (messages.Count == 0)
            {
                WriteJson(res, 400, ErrorBody(-32600, "Invalid request."));
                return;
            }
            // Any initialize in the body creates a new session, even when the request already
            // carries a session id.
            var opensSession = messages.Any(m => (string)m["method"] == "initialize");
            var sessionId = req.Headers["Mcp-Session-Id"];
            if (opensSession)
            {
                // Format "N" gives 32 hex digits without dashes.
                sessionId = Guid.NewGuid().ToString("N");
                _sessions[sessionId] = DateTime.Now;
                res.AddHeader("Mcp-Session-Id", sessionId);
                Log.Write("HTTP: new session " + sessionId + " (key '" + key.Name + "', " + req.RemoteEndPoint + ")");
            }
            else if (sessionId != null && !_sessions.ContainsKey(sessionId))
            {
                WriteJson(res, 404, ErrorBody(-32001, "Unknown or expired session; initialize again."));
                return;
            }
            if (opensSession && sessionId != null)
            {
                var initMsg = messages.First(m => (string)m["method"] == "initialize");
                _sessionClients[sessionId] = McpServer.ClientName(initMsg["params"] as JObject);
            }
            string client = null;
            // client stays null when the request has no session or no name was stored for it.
            if (sessionId != null) _sessionClients.TryGetValue(sessionId, out client);
            // Every call is attributed to the authenticated API key (who) and the MCP client (which).
            var caller = new CallerInfo { Transport = "http", Client = "key:" + key.Name + (client != null ? " " + client : "") };
            // Answer once every request in the body has its response.
            var waiters = new List<Task<JObject>>();
            foreach (var msg in messages)
            {
                // Continuations of tcs.Task do not run inline on the thread that invokes the
                // callback.
                var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Only messages for which Accept returns true get a waiter, so the response may
                // hold fewer entries than the body had messages.
                if (_server.Accept(msg, r => tcs.TrySetResult(r), caller))
                    waiters.Add(tcs.Task);
            }
            if (waiters.Count == 0)
            {
                res.StatusCode = (int)HttpStatusCode.Accepted; // notifications/responses only
                res.ContentLength64 = 0;
                return;
            }
            Task.WaitAll(waiters.ToArray());
            // A batch always gets an array, even with a single result, in message order; a single
            // object gets the first result on its own.
            JToken answer = batch != null
                ? (JToken)new JArray(waiters.Select(t => t.Result))
                : waiters[0].Result;
            WriteJson(res, 200, answer);
        }

        private bool HandleGet(HttpListenerRequest req, HttpListenerResponse res)
        {
            var accept = req.Headers["Accept"] ?? "";
            // A substring test, so "text/event-stream, application/json" also passes.
            if (accept.IndexOf("text/event-stream", StringComparison.OrdinalIgnoreCase) < 0)
            {
                res.AddHeader("Allow", "GET, POST, DELETE");
                WriteJson(res, 405, ErrorBody(-32000, "GET needs Accept: text/event-stream."));
                return false;
            }
            res.StatusCode = (int)HttpStatusCode.OK;
            res.ContentType = "text/event-stream";
            // Chunked transfer because the length of the stream is unknown in advance.
            res.SendChunked = true;
            res.AddHeader("Cache-Control", "no-cache");
            var client = new SseClient { Response = res };
            var id = Guid.NewGuid();
            // Registered before the first write, so a failing write can remove it again through
            // WriteSse.
            _streams[id] = client;
            // The opening comment line flushes the headers; if that fails, WriteSse has already
            // removed and closed the stream.
            if (!WriteSse(id, client, ": connected\n\n")) return false;
            return true; // stream stays open until the client (or the server) closes it
        }

        private void Broadcast(JObject message)
        {
            // Formatting.None keeps the JSON on one line; a line break would end the SSE data
            // field early.
            var text = "event: message\ndata: " + message.ToString(Newtonsoft.Json.Formatting.None) + "\n\n";
            // Iterates over a snapshot, because WriteSse may remove dead streams while the loop is
            // running.
            foreach (var kv in _streams.ToArray())
                WriteSse(kv.Key, kv.Value, text);
        }

        private void KeepAlive()
        {
            // Comment lines keep proxies and the client from giving up on an idle stream.
            foreach (var kv in _streams.ToArray())
                WriteSse(kv.Key, kv.Value, ": ping\n\n");
        }

        private bool WriteSse(Guid id, SseClient c, string text)
        {
            try
            {
                var data = Encoding.UTF8.GetBytes(text);
                // The per-stream lock keeps a broadcast and a ping from interleaving their bytes
                // in one frame.
                lock (c.Gate)
                {
                    c.Response.OutputStream.Write(data, 0, data.Length);
                    c.Response.OutputStream.Flush();
                }
                return true;
            }
            catch
            {
                SseClient dead;
                // TryRemove lets only one of several failing writers close the response.
                if (_streams.TryRemove(id, out dead)) CloseQuietly(c.Response);
                return false;
            }
        }

        // --- API keys ---------------------------------------------------------------

        // The key behind "Authorization: Bearer", if it is one of ours and not revoked.
        private ApiKeyEntry Authenticate(HttpListenerRequest req)
        {
            var header = req.Headers["Authorization"];
            // "Bearer " is matched without regard to case; its 7 characters are cut off before the
            // key is verified.
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            ReloadKeysIfChanged();
            List<ApiKeyEntry> keys;
            // The list is taken under the lock and verified outside it; a concurrent reload swaps
            // in a new list and leaves this one unchanged.
            lock (_keyGate) keys = _keys;
            return ApiKeyStore.Verify(header.Substring(7).Trim(), keys);
        }

        // Rereads the key file only when it was changed (cheap stat call, no per-request file read).
        private void ReloadKeysIfChanged()
        {
            try
            {
                // A missing file maps to DateTime.MinValue, which also equals the initial
                // _keyStamp; a file that is missing from the start therefore loads nothing and
                // logs nothing.
                var stamp = File.Exists(_keyFile) ? File.GetLastWriteTimeUtc(_keyFile) : DateTime.MinValue;
                lock (_keyGate)
                {
                    if (stamp == _keyStamp) return;
                    // A deleted key file replaces the keys with an empty list, so every request is
                    // refused from then on.
                    _keys = stamp == DateTime.MinValue ? new List<ApiKeyEntry>() : ApiKeyStore.Load(_keyFile);
                    // Set only after a successful Load; if Load throws, the old keys and stamp
                    // stay and the next request tries again.
                    _keyStamp = stamp;
                }
                Log.Write("HTTP: API keys loaded (" + ActiveKeyCount() + " active)");
            }
            catch (Exception e) { Log.Write("HTTP: could not read API keys (" + _keyFile + "): " + e.Message); }
        }

        private int ActiveKeyCount()
        {
            // Revoked entries stay in the list but are not counted.
            lock (_keyGate) return _keys.Count(k => !k.Revoked);
        }

        // Browsers must be loopback (or absent) to reach the server: DNS rebinding guard.
        private static bool OriginAllowed(string origin)
        {
            // Non-browser clients usually send no Origin header and are let through.
            if (string.IsNullOrEmpty(origin)) return true;
            Uri uri;
            // A value that is not an absolute URI, such as the literal "null", is refused.
            if (!Uri.TryCreate(origin, UriKind.Absolute, out uri)) return false;
            return uri.IsLoopback;
        }

        private static JObject ErrorBody(int code, string message)
        {
            return new JObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = null,
                ["error"] = new JObject { ["code"] = code, ["message"] = message }
            };
        }

        private static void WriteJson(HttpListenerResponse res, int status, JToken body)
        {
            // UTF-8 without a byte order mark, so the body starts directly with the JSON.
            var data = new UTF8Encoding(false).GetBytes(body.ToString(Newtonsoft.Json.Formatting.None));
            res.StatusCode = status;
            res.ContentType = "application/json; charset=utf-8";
            // The length must be set before the first write, because that write sends the headers.
            res.ContentLength64 = data.Length;
            res.OutputStream.Write(data, 0, data.Length);
        }

        private static void CloseQuietly(HttpListenerResponse res)
        {
            // Used on responses that may already be closed or aborted, where Close would throw.
            try { res.Close(); } catch { }
        }

        private sealed class SseClient
        {
            public HttpListenerResponse Response;
            /// <summary>
            /// Serializes all writes to this one response.
            /// </summary>
            public readonly object Gate = new object();
        }
    }
}
