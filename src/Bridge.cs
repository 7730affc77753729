/*
 * Runs one localhost HTTP listener that links Roblox Studio's plugin to MCP clients, carrying each
 * chat's tool calls to Studio and the answers back. A plugin pairs through /plugin/hello, then
 * long-polls /plugin/poll for orders and posts answers to /plugin/result. An MCP client posts
 * JSON-RPC to /mcp/<run id>, and tools/call goes through CallTool. CallTool answers local tools
 * itself; for the others it asks the user about risky writes and then calls SendToPlugin, which
 * queues an order and blocks on a Waiter until Result wakes it or the wait runs out. Pairing
 * state, the active plugin and the queue are shared by request threads under the gate lock, while
 * waiters and registered runs sit in concurrent dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RoCaptain {
    // The localhost web server. Two kinds of traffic go through it:
    //   Roblox Studio's plugin   /plugin/*     hello, poll, result, bye   (guarded by a token the plugin was given)
    //   MCP clients              /mcp/<run>    JSON-RPC 2.0, one per chat  (guarded by the Authorization header)
    // The listener lives for the whole app, not for a single chat.
    internal static class Bridge {
        /// <summary>
        /// Start tries the ports 47821, 47822 and 47823 in that order and keeps the first one that
        /// opens.
        /// </summary>
        public const int FirstPort = 47821;
        public const int PortCount = 3;
        /// <summary>
        /// CallTool cuts the text from notes and from the plugin to this many characters and
        /// appends a note saying it was cut off.
        /// </summary>
        const int MaxResult = 24000;

        /// <summary>
        /// Stays at its default of 0 until Start succeeds, and McpUrl builds every MCP address from
        /// it.
        /// </summary>
        public static int Port;
        /// <summary>
        /// Start writes the message of each failed attempt here, so after Start returns false it
        /// holds the reason for the last attempt.
        /// </summary>
        public static string StartError;
        public static bool AutoApply;              // confirm changes automatically for this chat

        /// <summary>
        /// Appended to the descriptions of the tree and get tools, so the model learns the path
        /// syntax, including Part[2] for the second of several children that share a name.
        /// </summary>
        const string PathHelp =
            "Paths look like Workspace/Folder/Part and always start with a container such as "
            + "Workspace, ReplicatedStorage, ServerScriptService, ServerStorage, StarterGui, "
            + "StarterPlayer or Lighting. If several children share a name, use Part[2] for "
            + "the second one.";

        // Browsers can reach 127.0.0.1, so a web page could attack this with JavaScript. A request
        // that carries neither of these secrets is refused: a web page can't read them.
        public static readonly string McpToken = NewToken();     // MCP clients: the Authorization header
        /// <summary>
        /// Both tokens are made once, when the class is first used, and last for the whole app
        /// session. After a restart the plugin needs a new "ok" from hello to learn PluginToken,
        /// and MCP clients need the new Authorization value.
        /// </summary>
        public static readonly string PluginToken = NewToken();  // the plugin: ?token= on every request

        /// <summary>
        /// Takes 24 random bytes from the cryptographic generator. BitConverter writes them as
        /// "AB-CD-...", so removing the dashes and lowering the case gives 48 lowercase hex
        /// characters.
        /// </summary>
        static string NewToken() {
            byte[] b = new byte[24];   // 192 bits
            using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Assigned only after a Start attempt succeeds. Accept and Stop both use it.
        /// </summary>
        static HttpListener listener;

        // ---------- the plugin's connection ----------

        static readonly object gate = new object();
        /// <summary>
        /// Hello answers "ok" only to ids in this set. LoadPaired fills it from a saved list,
        /// Decide adds to it, and ForgetAll empties it.
        /// </summary>
        static readonly HashSet<string> paired = new HashSet<string>();   // plugins the user has allowed
        /// <summary>
        /// A "no" from Decide is answered only once: the next hello from that client removes it
        /// here and gets "denied". A later hello then comes from an unknown client and asks the
        /// user again.
        /// </summary>
        static readonly HashSet<string> denied = new HashSet<string>();
        /// <summary>
        /// Set by Hello for a paired client. FromActivePlugin compares each request's client value
        /// with it, so when a second paired plugin says hello it takes over, and the first one gets
        /// 409.
        /// </summary>
        static string activeClient;                // the plugin sending orders: one per app session
        /// <summary>
        /// askingClient is the client whose Allow question is open. Only one can be open at a time:
        /// other unknown clients get "pending" without a new PairRequested until Decide clears it.
        /// </summary>
        static string placeName, placeId, askingClient;
        /// <summary>
        /// Refreshed by hello and by every request that passes FromActivePlugin. PluginConnected
        /// counts more than 45 seconds of silence as a lost connection.
        /// </summary>
        static DateTime lastSeen = DateTime.MinValue;
        /// <summary>
        /// The value Tick last reported, so Changed fires only when the connection state actually
        /// changes.
        /// </summary>
        static bool wasConnected;
        /// <summary>
        /// Not readonly, because Hello swaps in a fresh collection. Every reader copies the
        /// reference under gate and then works on that copy outside the lock.
        /// </summary>
        static BlockingCollection<Dictionary<string, object>> queue = new BlockingCollection<Dictionary<string, object>>();
        /// <summary>
        /// Maps an order id to the Waiter of a caller that is still waiting. Poll uses an id's
        /// presence here to decide whether a queued order is still wanted, and Result uses it to
        /// find the caller to wake.
        /// </summary>
        static readonly ConcurrentDictionary<string, Waiter> waiting = new ConcurrentDictionary<string, Waiter>();
        /// <summary>
        /// Run ids come from the /mcp/&lt;run&gt; URL. HandleMcp answers 404 for any id that
        /// Register has not added.
        /// </summary>
        static readonly ConcurrentDictionary<string, RunBase> runs = new ConcurrentDictionary<string, RunBase>();

        /// <summary>
        /// Changed fires when the plugin connects, disconnects or says hello again. Handlers run on
        /// whichever thread raised it, often a thread-pool thread handling a request.
        /// </summary>
        public static event Action Changed;
        /// <summary>
        /// PairedChanged fires when the set of allowed plugins changes, which is the moment to save
        /// Paired.
        /// </summary>
        public static event Action PairedChanged;
        /// <summary>
        /// PairRequested carries the client id and place name for the Allow question. The answer
        /// comes back through Decide.
        /// </summary>
        public static event Action<string, string> PairRequested;

        // Fires an event, ignoring errors from its handlers.
        static void Fire(Action a) { if (a != null) { try { a(); } catch {} } }

        public static bool PluginConnected {
            // Needs both an active client and a request within the last 45 seconds. For example,
            // if the last poll ended 50 seconds ago, this is false even though activeClient is
            // still set.
            get { lock (gate) return activeClient != null && (DateTime.UtcNow - lastSeen).TotalSeconds < 45; }
        }
        public static string PlaceName { get { lock (gate) return placeName; } }
        public static string PlaceId   { get { lock (gate) return placeId; } }

        // The plugins the user has allowed. Save these, or they have to click Allow
        // again in every app session.
        public static List<string> Paired {
            // Returns a copy, so callers can go through it while request threads change the set
            // under the lock.
            get { lock (gate) return new List<string>(paired); }
        }
        public static void LoadPaired(IEnumerable<string> ids) {
            // A null list is ignored, ids that fail ValidClient are skipped, and duplicates merge
            // in the set.
            lock (gate) { if (ids != null) foreach (string id in ids) if (ValidClient(id)) paired.Add(id); }
        }

        // Forget every plugin the user has allowed.
        public static void ForgetAll() {
            // Once activeClient is null, the current plugin's polls and results get 409, and its
            // next hello is treated as coming from an unknown client.
            lock (gate) { paired.Clear(); activeClient = null; }
            Fire(PairedChanged); Fire(Changed);
        }

        // Called regularly: fires Changed when the connection comes or goes.
        public static void Tick() {
            // Hello and Bye set wasConnected and fire Changed themselves, so this mostly catches
            // the connection lapsing after 45 silent seconds.
            bool now = PluginConnected;
            if (now != wasConnected) { wasConnected = now; Fire(Changed); }
        }
        /// <summary>
        /// Records the user's answer to PairRequested. Allowing does not make the client active;
        /// its next hello gets "ok" and the token.
        /// </summary>
        public static void Decide(string client, bool allow) {
            lock (gate) {
                // The question slot is cleared only when the answer is about the client that holds
                // it, so an answer about some other client leaves the open question in place.
                if (askingClient == client) askingClient = null;
                if (allow) paired.Add(client); else denied.Add(client);
            }
            if (allow) Fire(PairedChanged);
        }

        /// <summary>
        /// Keyed by run.Id, so registering a second run with the same id replaces the first.
        /// </summary>
        public static void Register(RunBase run) { runs[run.Id] = run; }
        /// <summary>
        /// Once a run is removed, MCP requests for its id get 404.
        /// </summary>
        public static void Unregister(RunBase run) { RunBase r; runs.TryRemove(run.Id, out r); }

        /// <summary>
        /// Uses the "localhost" host, which every successful Start attempt registers as a prefix.
        /// </summary>
        public static string McpUrl(RunBase run) { return "http://localhost:" + Port + "/mcp/" + run.Id; }

        /// <summary>
        /// Makes up to six attempts, two per port. For example, if 47821 is taken, both of its
        /// attempts fail and the next one is 47822 with both prefixes. Returns false when all six
        /// fail.
        /// </summary>
        public static bool Start() {
            for (int i = 0; i < PortCount; i++) {
                int port = FirstPort + i;
                // First try "localhost:PORT" together with "127.0.0.1:PORT", then "localhost:PORT" alone.
                foreach (bool both in new[] { true, false }) {
                    try {
                        var l = new HttpListener();
                        l.Prefixes.Add("http://localhost:" + port + "/");
                        if (both) l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                        // Throws when the port or prefix can't be taken. The catch records the
                        // message and moves on to the next attempt.
                        l.Start();
                        listener = l; Port = port;
                        // Starts the accept loop before returning. Accept re-arms itself for each
                        // request.
                        l.BeginGetContext(Accept, null);
                        return true;
                    } catch (Exception e) { StartError = e.Message; }
                }
            }
            return false;
        }

        /// <summary>
        /// Closing the listener makes a pending EndGetContext throw; Accept catches that and
        /// returns, which ends the loop.
        /// </summary>
        public static void Stop() { try { if (listener != null) listener.Close(); } catch {} }

        static void Accept(IAsyncResult ar) {
            HttpListenerContext ctx;
            // A failed EndGetContext, as after Stop, ends the loop without re-arming.
            try { ctx = listener.EndGetContext(ar); } catch { return; }
            // The next accept is armed before this request is handled, so a 20-second long poll
            // never holds up other requests.
            try { listener.BeginGetContext(Accept, null); } catch {}   // keep accepting at once
            // Each request runs on a pool thread. An exception gets a 500, and if the response was
            // already closed, that second failure is swallowed.
            ThreadPool.QueueUserWorkItem(_ => { try { Handle(ctx); } catch { try { Empty(ctx, 500); } catch {} } });
        }

        // Gate every request: only from this machine and with no browser Origin
        // header (those come from web pages).
        static void Handle(HttpListenerContext ctx) {
            HttpListenerRequest req = ctx.Request;
            // The check comes before routing, so it covers both the plugin paths and the MCP
            // paths. A legitimate client must not send Origin.
            if (!req.IsLocal || req.Headers["Origin"] != null) { Empty(ctx, 403); return; }
            string path = req.Url.AbsolutePath;
            // Whatever follows "/mcp/" is the run id, so "/mcp/abc" gives "abc". The token check
            // happens inside HandleMcp.
            if (path.StartsWith("/mcp/")) { HandleMcp(ctx, path.Substring(5)); return; }
            switch (path) {
                case "/plugin/hello":  Hello(ctx);  return;
                case "/plugin/poll":   Poll(ctx);   return;
                case "/plugin/result": Result(ctx); return;
                case "/plugin/bye":    Bye(ctx);    return;
            }
            // Any other path, including "/", gets 404.
            Empty(ctx, 404);
        }

        // ---------- helpers ----------

        static string Body(HttpListenerContext ctx) {
            // Reads the whole body as UTF-8. Disposing the reader also closes the request stream.
            using (var r = new System.IO.StreamReader(ctx.Request.InputStream, Encoding.UTF8)) return r.ReadToEnd();
        }
        static void Json(HttpListenerContext ctx, int status, object value) {
            // UTF8Encoding(false) writes no byte-order mark, so the body starts directly with the
            // JSON. The length is set before writing, and Close sends the response.
            byte[] data = new UTF8Encoding(false).GetBytes(Store.Json.Serialize(value));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
        }
        /// <summary>
        /// Used for replies that carry only a status code.
        /// </summary>
        static void Empty(HttpListenerContext ctx, int status) {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentLength64 = 0;
            ctx.Response.Close();
        }
        /// <summary>
        /// Accepts 16 to 64 characters, each a letter or a digit by char.IsLetterOrDigit, so
        /// "abcd1234abcd1234" passes while anything containing "-" fails. A null id fails.
        /// </summary>
        static bool ValidClient(string id) {
            return id != null && id.Length >= 16 && id.Length <= 64
                && System.Linq.Enumerable.All(id, c => char.IsLetterOrDigit(c));
        }

        // ---------- the plugin's endpoints ----------

        // POST /plugin/hello
        // Body:  {"client":"16 hex chars, made once, shown to the user", "place":"Blox Fruits", "placeId":"123"}
        // Reply: {"status":"ok","token":"..."}  or  {"status":"pending"}  or  {"status":"denied"}
        static void Hello(HttpListenerContext ctx) {
            // Any method other than POST gets 405 before the body is read.
            if (ctx.Request.HttpMethod != "POST") { Empty(ctx, 405); return; }
            object m = J.Parse(Body(ctx));
            string client = J.Str(m, "client");
            string name = J.Str(m, "place") ?? "your place";
            string pid = J.Str(m, "placeId");
            // An invalid place id is dropped, not rejected: "123" is kept, while "12a" or 21
            // digits become null.
            if (pid != null && !Regex.IsMatch(pid, "^[0-9]{1,20}$")) pid = null;
            // A missing or malformed client gets 400, and pairing state is left as it was.
            if (!ValidClient(client)) { Empty(ctx, 400); return; }
            // Applied after the "your place" default, so the name in events is never longer than
            // 80 characters.
            if (name.Length > 80) name = name.Substring(0, 80);
            string reply; bool ask;
            lock (gate) {
                if (paired.Contains(client)) {    // a fresh hello starts a new queue; orders left in the old one are dropped
                    // Place name, id and lastSeen are taken from this hello, and the sender
                    // becomes the plugin that receives orders.
                    reply = "ok"; activeClient = client; placeName = name; placeId = pid; lastSeen = DateTime.UtcNow;
                    var old = queue; queue = new System.Collections.Concurrent.BlockingCollection<Dictionary<string, object>>();
                    // Completing the old queue wakes a Poll blocked on it once it is empty, and
                    // makes any later Add to it throw, which SendToPlugin reports as a reconnect.
                    old.CompleteAdding();
                    ask = false;
                } else if (denied.Remove(client)) { reply = "denied"; ask = false; }
                else {
                    // Only the first unknown client asks while no question is open. Repeated
                    // hellos from the same client find askingClient already set and get "pending"
                    // without asking again.
                    reply = "pending"; ask = askingClient == null;
                    if (ask) askingClient = client;
                }
            }
            var body = new Dictionary<string, object> { { "status", reply } };
            // The token is handed out only together with "ok", so only a paired plugin can learn
            // it.
            if (reply == "ok") body["token"] = PluginToken;
            Json(ctx, 200, body);
            // Sets wasConnected itself so that Tick doesn't fire Changed a second time. This runs
            // after the reply, so handlers don't delay the plugin.
            if (reply == "ok") { wasConnected = true; Fire(Changed); }
            // Called directly rather than through Fire, so an exception from a handler reaches
            // Accept's catch, where the attempt to send a 500 on the already-closed response is
            // swallowed.
            if (ask) { var h = PairRequested; if (h != null) h(client, name); }
        }

        // The plugin must both hold the token and be the one this app paired
        // with this session. Refusal codes: 401 for no token, 409 for someone else.
        static bool FromActivePlugin(HttpListenerContext ctx, out int failStatus) {
            // The token is checked first (401), then the client under the lock (409). Only a
            // request from the active client refreshes lastSeen.
            if (ctx.Request.QueryString["token"] != PluginToken) { failStatus = 401; return false; }
            lock (gate) { if (ctx.Request.QueryString["client"] != activeClient) { failStatus = 409; return false; } lastSeen = DateTime.UtcNow; }
            failStatus = 0; return true;
        }

        // GET /plugin/poll?token=&client=   (a long poll: waits up to 20s for an order)
        static void Poll(HttpListenerContext ctx) {
            int fail; if (!FromActivePlugin(ctx, out fail)) { Empty(ctx, fail); return; }
            System.Collections.Concurrent.BlockingCollection<Dictionary<string, object>> q;
            // The queue is copied once. If a hello swaps it during the wait, this poll keeps
            // waiting on the old, completed one.
            lock (gate) { q = queue; }        // this plugin session's queue
            Dictionary<string, object> order = null; bool got = false;
            // An order whose wait has timed out was already reported as failed, so it is dropped
            // here rather than carried out late, where a retry would do it twice.
            try { while ((got = q.TryTake(out order, 20000)) && !waiting.ContainsKey((string)order["id"])) {} } catch {}
            // Refreshed again after the wait, which can be close to 20 s, but only if this plugin
            // is still the active one.
            lock (gate) { if (ctx.Request.QueryString["client"] == activeClient) lastSeen = DateTime.UtcNow; }
            // 204 means the wait timed out or the queue was completed without an order.
            if (got && order != null) Json(ctx, 200, order); else Empty(ctx, 204);
        }

        // POST /plugin/result   {"id":..., "ok":true|false, "result":"..." or "error":"..."}
        static void Result(HttpListenerContext ctx) {
            int fail; if (!FromActivePlugin(ctx, out fail)) { Empty(ctx, fail); return; }
            object m = J.Parse(Body(ctx));
            string id = J.Str(m, "id");
            Waiter w;
            // An unknown or missing id still gets 204, and nothing is woken.
            if (id != null && waiting.TryGetValue(id, out w)) {
                w.Ok = J.Flag(m, "ok");
                // On success a missing result becomes "". On failure a missing error becomes a
                // generic message.
                w.Result = w.Ok ? (J.Str(m, "result") ?? "") : (J.Str(m, "error") ?? "It didn't work.");
                // Ok and Result are written before Set, so SendToPlugin reads both once WaitOne
                // returns.
                w.Done.Set();
            }
            Empty(ctx, 204);
        }

        // POST /plugin/bye   (sent by the plugin when it unloads)
        static void Bye(HttpListenerContext ctx) {
            int fail; if (!FromActivePlugin(ctx, out fail)) { Empty(ctx, fail); return; }
            // PluginConnected turns false at once. The queue is left as it is until the next hello
            // replaces it.
            lock (gate) activeClient = null;
            Empty(ctx, 204);
            // Updated here so the next Tick doesn't fire Changed again.
            wasConnected = false; Fire(Changed);
        }

        // Queue an order for the plugin and wait for its answer.
        static bool SendToPlugin(string op, Dictionary<string, object> args, int waitMs, out string result) {
            // The waiter is registered before the order is queued, so a Poll that takes the order
            // at once finds it in waiting and doesn't drop it.
            var w = new Waiter();
            // The "N" format gives 32 hex digits without dashes, used as the order id that Result
            // matches.
            string id = Guid.NewGuid().ToString("N");
            waiting[id] = w;
            System.Collections.Concurrent.BlockingCollection<Dictionary<string, object>> q;
            lock (gate) q = queue;
            // A null args becomes an empty object, so the plugin always receives an "args" field.
            try { q.Add(new Dictionary<string, object> { { "id", id }, { "op", op }, { "args", args ?? new Dictionary<string, object>() } }); }
            catch { result = "Roblox Studio reconnected just then. Try again."; return false; }   // order dropped while being added
            // waitMs comes from CallTool: 40 s for most tools, 120 s for uploads, and a computed
            // time for playtests.
            bool answered = w.Done.WaitOne(waitMs);
            // The waiter is removed whether or not an answer came. A result that arrives later
            // finds no waiter and is dropped by Result; an order still queued is dropped by Poll.
            Waiter ignore; waiting.TryRemove(id, out ignore);
            if (!answered) {
                // A playtest gets its own timeout message, because Studio may still be in play
                // mode.
                result = op == "playtest"
                    ? "The playtest didn't report back in time. It may still be running: ask the user to press Stop in Roblox Studio, and to say what they saw."
                    : "Roblox Studio didn't answer in time. It may be busy, or the plugin was disconnected.";
                return false;
            }
            result = w.Result;
            // The Waiter's values come from Result; Ok decides whether CallTool reports an error.
            return w.Ok;
        }

        // ---------- the tools ----------

        static Dictionary<string, object> P(string type, string description) {
            // One property entry for a tool's input schema.
            return new Dictionary<string, object> { { "type", type }, { "description", description } };
        }
        /// <summary>
        /// Takes the property names and their schemas as alternating pairs. For example,
        /// Schema(new[]{"path"}, "path", P(...)) gives properties {path: ...} and required
        /// ["path"]. The i + 1 bound ignores a trailing name that has no schema.
        /// </summary>
        static Dictionary<string, object> Schema(string[] required, params object[] nameThenProp) {
            var props = new Dictionary<string, object>();
            for (int i = 0; i + 1 < nameThenProp.Length; i += 2) props[(string)nameThenProp[i]] = nameThenProp[i + 1];
            return new Dictionary<string, object> { { "type", "object" }, { "properties", props }, { "required", required } };
        }

        /// <summary>
        /// Tools marked Local run on this PC inside CallTool. Those marked Writes go through the
        /// user's confirmation, and the rest are sent to the plugin. Describe and Preview also
        /// handle names that are not in this list, such as create, set and playtest; those reach
        /// CallTool only through the pack that ActiveTools adds.
        /// </summary>
        public static readonly List<ToolSpec> Tools = new List<ToolSpec> {
            new ToolSpec { Name = "tree", Description =
                "Show what is in the user's open Roblox place as an indented outline (name and kind of each object). Use this first to find your way around. " + PathHelp,
                Schema = Schema(new string[0],
                    "path", P("string", "Where to start. Leave out (or use \"game\") for all containers."),
                    "depth", P("integer", "How many levels to show, 1 to 5. Default 2.")) },
            new ToolSpec { Name = "get", Description =
                "Show one object's details: its kind, main properties, attributes and children. " + PathHelp,
                Schema = Schema(new[] { "path" },
                    "path", P("string", "The object's path.")) },
            new ToolSpec { Name = "read_script", Description =
                "Read the full code of a Script, LocalScript or ModuleScript. Always read a script before changing it.",
                Schema = Schema(new[] { "path" },
                    "path", P("string", "The script's path.")) },
            new ToolSpec { Name = "search", Description =
                "Find objects by part of their name and/or their kind (for example class \"BasePart\" or \"LuaSourceContainer\"). Returns up to 60 paths.",
                Schema = Schema(new string[0],
                    "query", P("string", "Part of the name to look for (any capitalisation)."),
                    "class", P("string", "Only objects of this kind, e.g. Part, Script, GuiObject."),
                    "path", P("string", "Only look inside this path.")) },
            new ToolSpec { Name = "selection", Description =
                "List what the user currently has selected in Roblox Studio. Use it when they say \"this\", \"the selected part\" and so on.",
                Schema = Schema(new string[0]) },
            // --- runs on this PC ---
            new ToolSpec { Name = "image", Local = true, Description =
                "Look closely at a picture the user attached (or one RoCaptain made) to copy it accurately. " +
                "Never guess sizes, positions or colours from the whole picture by eye: measure. " +
                "action \"info\": its size. " +
                "\"boxes\": every panel, button and shape with exact position and size as fractions (ready for UDim2.fromScale) and colour. " +
                "\"zoom\": a close-up of a region with a labelled measuring grid. " +
                "\"colors\": exact colours at points, or the main colours of a region. " +
                "\"cutout\": save part of the picture as a PNG with the background removed (and parts erased, e.g. old text), to upload as an image for the game.",
                Schema = Schema(new[] { "action" },
                    "action", P("string", "info, boxes, zoom, colors or cutout."),
                    "picture", P("integer", "Which attached picture, 1 = first. Default 1."),
                    "file", P("string", "Instead of picture: a file RoCaptain made earlier (in Pictures\\RoCaptain)."),
                    "region", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "number" } } },
                        { "description", "[x, y, w, h] as fractions of the whole picture (top-left corner and size). Leave out for all of it." } },
                    "points", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "number" } } } } },
                        { "description", "For colors: [[x, y], ...] fractions of the picture." } },
                    "erase", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "array" }, { "items", new Dictionary<string, object> { { "type", "number" } } } } },
                        { "description", "For cutout: regions [x, y, w, h] (fractions of the whole picture) to make see-through." } },
                    "remove_background", P("boolean", "For cutout: clear the background around the shape. Default true."),
                    "tolerance", P("integer", "How different a colour may be and still count as the same, 4 to 80. Default 16 for boxes, 8 for cutout (raise it for busy backgrounds, lower it if the cut-out loses parts)."),
                    "name", P("string", "For cutout: file name.")) },
            new ToolSpec { Name = "find_sounds", Description =
                "Search Roblox's own sound library (free for any game) for real sounds, e.g. \"coin pickup\", \"soft ui click\", \"whoosh\". Returns rbxassetid ids with title, length and tags. Use these instead of guessing ids. To judge a sound, play it in a playtest with the listen step.",
                Schema = Schema(new[] { "query" },
                    "query", P("string", "What it should sound like."),
                    "kind", P("string", "\"effect\" (default) or \"music\"."),
                    "max_seconds", P("number", "Only sounds at most this long."),
                    "min_seconds", P("number", "Only sounds at least this long."),
                    "count", P("integer", "How many, 1 to 25. Default 12.")) },
            new ToolSpec { Name = "upload_image", Writes = true, Description =
                "Upload a picture RoCaptain saved (a cut-out, mockup, thumbnail or icon in Pictures\\RoCaptain) to the user's own Roblox account, to get an rbxassetid for ImageLabel.Image. The user is asked first. Pictures over the size limit are scaled down.",
                Schema = Schema(new[] { "file" },
                    "file", P("string", "The saved PNG's full path, as the image or make_image tool gave it."),
                    "name", P("string", "Name for the asset on Roblox."),
                    "max_size", P("integer", "Longest side in pixels, 64 to 1024. Default 512.")) },
            new ToolSpec { Name = "notes", Local = true, Description =
                "This game's notes (Markdown, like an Obsidian vault): your memory of the game between chats. action \"read\" a note, \"write\" (replace) or \"append\" to one, \"search\" all notes, or \"list\" them. Link notes with [[Note name]].",
                Schema = Schema(new[] { "action" },
                    "action", P("string", "list, read, write, append or search."),
                    "name", P("string", "The note, e.g. \"Game Overview\" or \"Systems/Shop\". Not for list or search."),
                    "text", P("string", "For write: the whole note. For append: the lines to add at the end."),
                    "query", P("string", "For search: words to look for.")) },
        };

        // When the plan allows building, the pack's tools are added and replace built-in ones of the same name.
        public static List<ToolSpec> ActiveTools() {
            // Returns a copy, so callers can't change Tools itself.
            if (!Licence.CanBuild) return new List<ToolSpec>(Tools);
            // PackTools and the list are both built again on each call, and tools/list uses this
            // order.
            List<ToolSpec> pack = Licence.PackTools, list = new List<ToolSpec>();
            foreach (ToolSpec own in Tools)
                if (pack.TrueForAll(t => t.Name != own.Name)) list.Add(own);
            list.AddRange(pack);
            return list;
        }

        // ---------- describing what a run does (the narration and the chat history) ----------

        public static string Describe(string tool, Dictionary<string, object> args) {
            // A short phrase for the narration and the history. A tool with no case here is shown
            // by its bare name.
            switch (tool) {
                // When an argument is missing, A returns null and the concatenation leaves it
                // blank, so "get" with no path reads "Checked ".
                case "tree":      return "Looked at " + (A(args, "path") ?? "the whole place");
                case "get":       return "Checked " + A(args, "path");
                case "read_script": return "Read " + A(args, "path");
                // The query is quoted when it is given. Otherwise the class is used, and with
                // neither the phrase is "Searched for  objects".
                case "search":    return "Searched for " + (A(args, "query") != null ? "\"" + A(args, "query") + "\"" : A(args, "class") + " objects");
                case "selection": return "Checked what you have selected";
                case "create": {
                    // Counts nested objects at every depth: a Frame holding two TextLabels counts
                    // as 3.
                    int n = CountInside(J.Get(args, "children"));
                    return "Create " + A(args, "class") + (A(args, "name") != null ? " \"" + A(args, "name") + "\"" : "")
                        + " in " + A(args, "parent") + (n > 0 ? " (with " + n + (n == 1 ? " object inside)" : " objects inside)") : "");
                }
                case "clone":     return "Copy " + A(args, "path") + (A(args, "parent") != null ? " into " + A(args, "parent") : "")
                                    + (A(args, "name") != null ? " as \"" + A(args, "name") + "\"" : "");
                case "set": {
                    var bits = new List<string>();
                    string ks = Keys(args, "properties"), ats = Keys(args, "attributes");
                    if (ks != null) bits.Add(ks);
                    if (ats != null) bits.Add("attributes " + ats);
                    if (A(args, "parent") != null) bits.Add("move to " + A(args, "parent"));
                    object[] paths = J.Get(args, "paths") as object[];
                    // A non-empty paths array wins over path and is shown as a count.
                    string what = paths != null && paths.Length > 0 ? paths.Length + " objects" : A(args, "path");
                    return "Change " + what + (bits.Count > 0 ? " (" + string.Join("; ", bits) + ")" : "");
                }
                case "write_script": {
                    string src = A(args, "source") ?? "";
                    // A write with no path creates a new script, with type and name both
                    // defaulting to "Script". With a path it rewrites that script.
                    return string.IsNullOrEmpty(A(args, "path"))
                        ? "Create " + (A(args, "type") ?? "Script") + " \"" + (A(args, "name") ?? "Script")
                          + "\" in " + A(args, "parent") + " (" + Lines(src) + " lines)"
                        : "Rewrite script " + A(args, "path") + " (" + Lines(src) + " lines)";
                }
                case "edit_script": {
                    var edits = J.Get(args, "edits") as object[];
                    int n = edits == null ? 0 : edits.Length;
                    return "Edit script " + A(args, "path") + " (" + n + (n == 1 ? " change)" : " changes)");
                }
                case "delete":    return "Delete " + A(args, "path");
                case "map":       return "Looked over the whole project";
                case "grep":      return "Searched the scripts for \"" + A(args, "query") + "\"";
                // The kind is compared ignoring case, so "Icon" gives a game icon, while any other
                // kind, or none, gives a thumbnail.
                case "make_image": return "Made a " + ((A(args, "kind") ?? "thumbnail").ToLowerInvariant() == "icon" ? "game icon" : "thumbnail");
                case "make_video": return "Made a video";
                case "find_sounds": return "Searched Roblox's sounds for \"" + A(args, "query") + "\"";
                // Only the file name is shown, not the full path.
                case "upload_image": return "Upload " + System.IO.Path.GetFileName(A(args, "file") ?? "a picture") + " to your Roblox account";
                case "skill":     return "Opened the " + A(args, "name") + " guide";
                case "image": {
                    string a = (A(args, "action") ?? "").ToLowerInvariant();
                    return a == "boxes" ? "Measured the boxes in the picture"
                        : a == "zoom" ? "Zoomed into the picture"
                        : a == "colors" ? "Read exact colours from the picture"
                        : a == "cutout" ? "Cut out part of the picture" : "Looked at the picture";
                }
                case "notes": {
                    string a = (A(args, "action") ?? "").ToLowerInvariant();
                    return a == "write" || a == "append" ? "Updated the note \"" + A(args, "name") + "\""
                        : a == "read" ? "Read the note \"" + A(args, "name") + "\""
                        : a == "search" ? "Searched the game notes for \"" + A(args, "query") + "\"" : "Looked through the game notes";
                }
                case "playtest": {
                    object[] steps = J.Get(args, "steps") as object[];
                    return "Playtested the game" + (steps != null && steps.Length > 0
                        ? " (" + steps.Length + (steps.Length == 1 ? " step)" : " steps)") : "");
                }
                default: return tool;
            }
        }

        // What a risky change will do, shown in the confirmation box. The source or
        // the change it is about to make, not just a one-line description.
        static string Preview(string tool, Dictionary<string, object> args) {
            // Shows the first 14 lines with carriage returns removed. A 20-line source shows 14
            // lines plus "... (6 more lines)".
            if (tool == "write_script") {
                string[] lines = (A(args, "source") ?? "").Replace("\r", "").Split('\n');
                return string.Join("\n", System.Linq.Enumerable.Take(lines, 14))
                    + (lines.Length > 14 ? "\n... (" + (lines.Length - 14) + " more lines)" : "");
            }
            if (tool == "delete") return "Everything inside it is deleted too. You can undo with Ctrl+Z in Roblox Studio.";
            // Each find line is prefixed "- " and each replace line "+ ", across all edits, with
            // at most 16 lines in total.
            if (tool == "edit_script") {
                var lines = new List<string>();
                foreach (object e in J.Get(args, "edits") as object[] ?? new object[0]) {
                    foreach (string l in (J.Str(e, "find") ?? "").Replace("\r", "").Split('\n')) if (lines.Count < 16) lines.Add("- " + l);
                    foreach (string l in (J.Str(e, "replace") ?? "").Replace("\r", "").Split('\n')) if (lines.Count < 16) lines.Add("+ " + l);
                }
                // The "..." is added whenever the 16-line cap is reached.
                if (lines.Count >= 16) lines.Add("...");
                return string.Join("\n", lines);
            }
            // create / set: the properties and attributes that are about to change
            var bits = new List<string>();
            // For create, an indented outline of the children comes first, at most 14 lines.
            Outline(J.Get(args, "children"), 0, bits);
            // For set, target paths are added only while fewer than 8 entries exist.
            if (tool == "set") foreach (object o in J.Get(args, "paths") as object[] ?? new object[0]) if (bits.Count < 8) bits.Add(Convert.ToString(o));
            foreach (string which in new[] { "properties", "attributes" }) {
                var d = J.Get(args, which) as Dictionary<string, object>;
                if (d == null) continue;
                foreach (KeyValuePair<string, object> kv in d) {
                    // Each value is shown as JSON and cut to 80 characters.
                    string v = Store.Json.Serialize(kv.Value);
                    bits.Add(kv.Key + " = " + (v.Length > 80 ? v.Substring(0, 80) + "..." : v));
                }
            }
            // Only the first 12 entries are kept, so a full 14-line outline loses its last two
            // lines.
            return string.Join("\n", System.Linq.Enumerable.Take(bits, 12));
        }

        static int CountInside(object children) {
            object[] list = children as object[]; if (list == null) return 0;
            // Each child counts itself plus everything nested inside it.
            int n = 0; foreach (object c in list) n += 1 + CountInside(J.Get(c, "children"));
            return n;
        }
        static void Outline(object children, int depth, List<string> lines) {
            object[] list = children as object[]; if (list == null) return;
            foreach (object c in list) {
                // Checked before each child, including in nested calls, so the whole outline stops
                // at 14 lines.
                if (lines.Count >= 14) return;
                // Indents two spaces per level. The name is quoted after the class when it is
                // present.
                lines.Add(new string(' ', depth * 2) + J.Str(c, "class") + (J.Str(c, "name") != null ? " \"" + J.Str(c, "name") + "\"" : ""));
                Outline(J.Get(c, "children"), depth + 1, lines);
            }
        }
        static string A(Dictionary<string, object> args, string key) { return args == null ? null : J.Str(args, key); }
        /// <summary>
        /// Counts the pieces between newlines: "a\nb" gives 2, and so does "a\n". Null or empty
        /// gives 0.
        /// </summary>
        static int Lines(string s) { return string.IsNullOrEmpty(s) ? 0 : s.Split('\n').Length; }
        static string Keys(Dictionary<string, object> args, string key) {
            Dictionary<string, object> d = J.Get(args, key) as Dictionary<string, object>;
            // Gives null when the entry is missing or empty, so Describe leaves that part out.
            return d == null || d.Count == 0 ? null : string.Join(", ", d.Keys);
        }

        // ---------- running a tool ----------

        // The picture a tool just made, as base64 JPEG, sent back along with the tool's result.
        [ThreadStatic]
        static string lastImage;

        // Runs a tool and returns its text. isError is set when the call failed.
        public static string CallTool(RunBase run, string tool, Dictionary<string, object> args, out bool isError) {
            // Starts out as true, so every early return below reports an error unless the line
            // before it sets false.
            isError = true;
            // Looked up in ActiveTools, so a pack tool can be called only while the licence allows
            // building.
            ToolSpec spec = System.Linq.Enumerable.FirstOrDefault(ActiveTools(), t => t.Name == tool);
            if (spec == null) return "There is no tool called " + tool + ".";
            // A null args becomes an empty dictionary, so the helpers below can read from it.
            if (args == null) args = new Dictionary<string, object>();

            // Local tools need neither the plugin nor the user's approval.
            if (spec.Local) {
                if (tool == "image") {
                    // Work out what is in the attached pictures so they can be copied accurately.
                    try {
                        string text = ImageTools.Run(args, run.Pictures);
                        // The step is narrated only when the tool succeeds.
                        run.Step(Describe(tool, args)); isError = false; return text;
                    } catch (Exception e) { return "Couldn't do that: " + e.Message; }
                }
                if (tool == "notes") {
                    // The notes are those of the game Studio has open: there is no
                    // other game to ask about.
                    string game = Notes.Current;
                    // Without a current game, every note action fails, including list.
                    if (game == null) return "Roblox Studio isn't connected, so there is no game to keep notes for. Ask the user to connect it.";
                    // The action defaults to list and is compared ignoring case. The name may be
                    // null.
                    string action = (A(args, "action") ?? "list").ToLowerInvariant(), note = A(args, "name");
                    try {
                        string text;
                        if (action == "list") text = "Notes in this game:\n" + Notes.Index(game);
                        else if (action == "search") text = Notes.Search(game, A(args, "query"));
                        else if (action == "read") {
                            text = Notes.Read(game, note);
                            // A null from Read means the note doesn't exist, so the reply lists
                            // the notes that do.
                            if (text == null) return "There is no note called \"" + note + "\". Notes in this game:\n" + Notes.Index(game);
                        } else if (action == "write" || action == "append") {
                            // Both write and append need non-empty text.
                            if (string.IsNullOrEmpty(A(args, "text"))) return "Give the text to " + action + ".";
                            Notes.Write(game, note, A(args, "text"), action == "append");
                            text = "Saved \"" + note + "\".";
                        } else return "Unknown action \"" + action + "\". Use list, read, write, append or search.";
                        run.Step(Describe(tool, args));
                        isError = false;
                        return text.Length > MaxResult ? text.Substring(0, MaxResult) + "\n... (cut off)" : text;
                    } catch (Exception e) { return "Couldn't do that: " + e.Message; }
                }
                if (tool == "make_video") {
                    try {
                        // Progress is narrated through run.Step while the video is made. The
                        // contact sheet lands in lastImage for Rpc to attach.
                        string path = Trailer.Make(args, run.Pictures, s => run.Step(s), out lastImage);
                        run.Step("Made " + Path.GetFileName(path));
                        isError = false;
                        return "Saved " + path + ". Six frames from it are attached as a contact sheet: check the titles are readable and the order makes sense. It has no sound; the user can add music in any video editor or when uploading.";
                    } catch (Exception e) { return "Couldn't make the video: " + e.Message; }
                }
                if (tool == "make_image") {
                    // Pictures are made by Art and saved as a PNG.
                    try {
                        // Art.Make writes the preview into lastImage, and the saved path is then
                        // passed to run.Show.
                        string path = Art.Make(args, run.Pictures, out lastImage);
                        run.Step("Made " + Path.GetFileName(path));
                        run.Show(path);
                        isError = false;
                        return "Saved " + path + ". A small preview is attached: look at it and check the text is readable and nothing important is covered. The user sees the full-size picture in the chat.";
                    } catch (Exception e) { return "Couldn't make the picture: " + e.Message; }
                }
                // Of the remaining Local tools, only "skill" returns text. Any other name that
                // reaches this point gets the update message.
                string guide = tool == "skill" ? Licence.Skill(A(args, "name")) : null;
                if (guide == null) return tool == "skill"
                    ? "There is no skill guide called \"" + A(args, "name") + "\". The guides available are: " + Licence.SkillNames + "."
                    : "This version of RoCaptain can't do \"" + tool + "\" yet. Tell the user to update the app.";
                run.Step(Describe(tool, args));
                isError = false; return guide;
            }

            // Everything else happens inside Roblox Studio, through the plugin.
            if (!PluginConnected)
                return "Roblox Studio isn't connected right now. Ask the user to open their place in Roblox Studio and press Connect in the RoCaptain plugin, then try again.";

            string what = Describe(tool, args);

            // Risky writes are confirmed by the user, normally. AutoApply lets a whole
            // chat write without the question. Deleting always asks.
            if (spec.Writes && (tool == "delete" || !AutoApply)) {
                var approval = new Approval { Title = what, Detail = Preview(tool, args), IsDelete = tool == "delete" };
                run.Ask(approval);
                // 900000 ms is 15 minutes.
                if (!approval.Wait(900000)) {     // the question expired or was dismissed
                    run.Step("Not done: " + what);
                    return "The user did not allow this change. Do not try it again; ask them what they would like instead.";
                }
            }
            if (tool == "upload_image") {
                // Runs only after approval, and replaces the arguments entirely: the plugin
                // receives size, pixels and name instead of a file path.
                try { args = UploadArgs(args); }
                catch (Exception e) { run.Step("Didn't work: " + what); return "Couldn't read the picture: " + e.Message; }
            }
            // For a playtest, seconds is clamped to 10–180 (60 when missing or not positive) and a
            // 60 s margin is added. So 30 gives 90 s, no value gives 120 s, and 500 gives 240 s.
            int wait = tool == "upload_image" ? 120000                 // uploading takes a while
                     : tool != "playtest" ? 40000
                     : (int)(Math.Max(10, Math.Min(180, J.Num(args, "seconds") > 0 ? J.Num(args, "seconds") : 60)) + 60) * 1000;
            string result;
            bool ok = SendToPlugin(tool, args, wait, out result);
            // For writes and playtests, the narration is the first line of the plugin's answer;
            // otherwise it is the Describe phrase.
            if (ok) run.Step(spec.Writes || tool == "playtest" ? FirstLine(result) : what); else run.Step("Didn't work: " + what);
            isError = !ok;
            // An empty answer becomes "Done." or "It didn't work."; a long one is cut to MaxResult
            // with a hint on how to ask for less.
            return string.IsNullOrEmpty(result) ? (ok ? "Done." : "It didn't work.") :
                   (result.Length > MaxResult ? result.Substring(0, MaxResult) + "\n... (cut off here to save tokens: ask for a smaller part, e.g. read_script with from and to, or a deeper path)" : result);
        }

        // Turns the arguments of upload_image into what the plugin expects: the picture's
        // size and its pixels as top-down RGBA, base64. A picture over max_size is
        // scaled down first.
        static Dictionary<string, object> UploadArgs(Dictionary<string, object> args) {
            // GetFullPath resolves "..", so a path that climbs out of the folder fails the prefix
            // check. An empty path throws here and is reported as "Couldn't read the picture".
            string file = Path.GetFullPath(A(args, "file") ?? "");
            if (!file.StartsWith(Path.GetFullPath(Art.Folder), StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                throw new Exception("only pictures RoCaptain saved in Pictures\\RoCaptain can be uploaded, and " + file + " isn't one.");
            // max_size is clamped to 64–1024, with 512 used when it is missing or not positive.
            int max = (int)Math.Max(64, Math.Min(1024, J.Num(args, "max_size") > 0 ? J.Num(args, "max_size") : 512));
            using (FileStream fs = File.OpenRead(file))
            using (System.Drawing.Image src = System.Drawing.Image.FromStream(fs)) {
                // The scale never goes above 1, so small pictures keep their size. A 2000×1000
                // picture with max 512 gets scale 0.256 and becomes 512×256.
                double scale = Math.Min(1.0, (double)max / Math.Max(src.Width, src.Height));
                // Each side is at least 1 pixel, even for very thin pictures.
                int w = Math.Max(1, (int)Math.Round(src.Width * scale)), h = Math.Max(1, (int)Math.Round(src.Height * scale));
                // The picture is redrawn into 32-bit ARGB, so the pixel layout is known whatever
                // the source format.
                using (var bmp = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(src, 0, 0, w, h);
                    }
                    var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    byte[] px = new byte[w * h * 4];
                    // Copied row by row because Stride can be larger than w × 4 bytes, and this
                    // drops any padding at the end of a row.
                    for (int y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, px, y * w * 4, w * 4);
                    bmp.UnlockBits(data);
                    // Format32bppArgb stores each pixel in memory as B, G, R, A, so swapping the
                    // first and third bytes is enough.
                    for (int i = 0; i < px.Length; i += 4) { byte t = px[i]; px[i] = px[i + 2]; px[i + 2] = t; }   // BGRA -> RGBA
                    return new Dictionary<string, object> {
                        { "width", w }, { "height", h },
                        { "pixels", Convert.ToBase64String(px) },
                        { "name", A(args, "name") ?? Path.GetFileNameWithoutExtension(file) },
                    };
                }
            }
        }

        // The picture the tool just made and the chat should show, as base64 JPEG.
        public static void ReturnImage(string jpegBase64) { lastImage = jpegBase64; }
        /// <summary>
        /// Reads the value and clears it, so the same image is never returned twice.
        /// </summary>
        public static string TakeImage() { string s = lastImage; lastImage = null; return s; }

        /// <summary>
        /// Takes the text up to the first newline, at most 140 characters plus "..."; null gives
        /// "".
        /// </summary>
        static string FirstLine(string s) { int i = (s ?? "").IndexOf('\n'); string line = (i < 0 ? s : s.Substring(0, i)) ?? ""; return line.Length > 140 ? line.Substring(0, 140) + "..." : line; }

        // ---------- serving MCP ----------

        static void HandleMcp(HttpListenerContext ctx, string runId) {
            // Must equal "Bearer " plus the token exactly. Checking it before the run lookup means
            // a caller without the token gets 401 and can't probe which run ids exist.
            if (ctx.Request.Headers["Authorization"] != "Bearer " + McpToken) { Empty(ctx, 401); return; }
            RunBase run;
            if (!runs.TryGetValue(runId, out run)) { Empty(ctx, 404); return; }
            if (ctx.Request.HttpMethod != "POST") { Empty(ctx, 405); return; }
            // The body is trimmed before parsing.
            string body = Body(ctx).Trim();

            object parsed = J.Parse(body);
            object[] batch = parsed as object[];
            if (batch != null) {
                var replies = new List<Dictionary<string, object>>();
                // Messages are handled in order. Notifications give no reply, and elements that
                // are not objects get a -32700 error with a null id.
                foreach (object msg in batch) { var r = Rpc(run, msg as Dictionary<string, object>); if (r != null) replies.Add(r); }
                // A batch made only of notifications gets 202 with no body.
                if (replies.Count == 0) { Empty(ctx, 202); return; }
                Json(ctx, 200, replies);
                return;
            }
            // Anything that is neither a JSON object nor an array ends up here as a -32700 error.
            var reply = Rpc(run, parsed as Dictionary<string, object>);
            if (reply == null) Empty(ctx, 202); else Json(ctx, 200, reply);
        }

        // One JSON-RPC message about one chat. Returns null for notifications.
        static Dictionary<string, object> Rpc(RunBase run, Dictionary<string, object> msg) {
            if (msg == null) return RpcError(null, -32700, "Couldn't read that message.");
            object id = J.Get(msg, "id");
            string method = J.Str(msg, "method");
            // A message without an id is a notification and never gets a reply, even when its
            // method is unknown.
            if (id == null) return null;
            var p = J.Get(msg, "params") as Dictionary<string, object>;
            switch (method) {
                case "initialize":
                    return RpcResult(id, new Dictionary<string, object> {
                        { "protocolVersion", J.Str(p, "protocolVersion") ?? "2025-06-18" },
                        { "capabilities", new Dictionary<string, object> { { "tools", new Dictionary<string, object> { { "listChanged", false } } } } },
                        { "serverInfo", new Dictionary<string, object> { { "name", "rocaptain-roblox" }, { "version", "2" } } },
                    });
                case "ping":
                    return RpcResult(id, new Dictionary<string, object>());
                case "tools/list":
                    return RpcResult(id, new Dictionary<string, object> { { "tools",
                        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(ActiveTools(), t => (object)new Dictionary<string, object> {
                            { "name", t.Name }, { "description", t.Description }, { "inputSchema", t.Schema } })) } });
                case "tools/call": {
                    // Cleared first, so that an image left on this pool thread by an earlier call
                    // is not attached.
                    lastImage = null;
                    bool isError;
                    string text = CallTool(run, J.Str(p, "name"), J.Get(p, "arguments") as Dictionary<string, object>, out isError);
                    var content = new List<object> { new Dictionary<string, object> { { "type", "text" }, { "text", text } } };
                    // A made picture follows the text as a second content item.
                    if (lastImage != null) content.Add(new Dictionary<string, object> { { "type", "image" }, { "data", lastImage }, { "mimeType", "image/jpeg" } });
                    lastImage = null;
                    return RpcResult(id, new Dictionary<string, object> { { "content", content }, { "isError", isError } });
                }
            }
            // An unknown method that has an id gets the JSON-RPC "method not found" code.
            return RpcError(id, -32601, "Unknown request: " + method);
        }

        static Dictionary<string, object> RpcResult(object id, object result) {
            // The reply echoes the request's id unchanged, whatever its JSON type.
            return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { "result", result } };
        }
        static Dictionary<string, object> RpcError(object id, int code, string message) {
            // Error replies have the same shape, with an error object in place of result.
            return new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id },
                { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
        }

        // ---------- one order for the plugin, and its answer ----------

        class Waiter { public bool Ok; public string Result; public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false); }
    }
}
