// Stand-in for the remote servers the DorteRa add-in talks to, for local runs and tests only.
// One HttpListener on 127.0.0.1 serves:
//   POST /v1/chat                       chat proxy; answers in Anthropic Messages or OpenAI Chat
//                                       Completions format (Anthropic when the body has "system").
//                                       The "model" is a plain rule: tool results -> text report;
//                                       lines starting with a tool name (+ optional JSON) -> tool
//                                       calls; otherwise an echo of the user text.
//   POST /v1/auth/session, GET /auth/login, GET /v1/auth/poll, GET /v1/auth/validate,
//   POST /v1/auth/revoke                browser sign-in (opening the login page signs in at once)
//   POST /render/start, GET /render/status, GET /render/image
//                                       "renderer" that hands back the uploaded image unchanged
//   GET /storage/v1/object/public/<bucket>/<path>
//                                       files from the storage folder (sample data in storage/)
// With a dev key (--dev-key), that key is accepted as a signed-in token for dev@local.
// Nothing here is the real service; all state is in memory and lost when the process ends.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorteRa.Stubs.Services
{
    public class ServiceStandIn : IDisposable
    {
        private class Session { public string Token; public string Email; }
        private class RenderJob { public byte[] Image; public int Polls; }

        private readonly int _port;
        private readonly string _failModel;
        private readonly string _storageDir;
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        private readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>(); // token -> email
        private readonly ConcurrentDictionary<string, RenderJob> _jobs = new ConcurrentDictionary<string, RenderJob>();
        private HttpListener _listener;
        private Thread _loop;
        private int _chatRequests;
        private volatile JObject _lastChat;
        private volatile JObject _lastRenderForm;

        public ServiceStandIn(int port, string failModel = null, string storageDir = null, string devKey = null)
        {
            _port = port;
            if (!string.IsNullOrEmpty(devKey)) _tokens[devKey] = "dev@local";
            _failModel = failModel;
            _storageDir = Path.GetFullPath(storageDir ?? Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "storage"));
        }

        public string BaseUrl => "http://127.0.0.1:" + _port;
        public int ChatRequests => Volatile.Read(ref _chatRequests);
        public JObject LastChatRequest => _lastChat;
        public JObject LastRenderForm => _lastRenderForm;

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _loop = new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try { ctx = _listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true, Name = "ServiceStandIn" };
            _loop.Start();
        }

        public void Stop()
        {
            var l = _listener;
            _listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
        }

        public void Dispose() => Stop();

        // ── dispatch ────────────────────────────────────────────────

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string method = req.HttpMethod;
            try
            {
                if (method == "POST" && path == "/v1/chat") Chat(ctx);
                else if (method == "POST" && path == "/v1/auth/session") NewSession(ctx);
                else if (method == "GET" && path == "/auth/login") Login(ctx);
                else if (method == "GET" && path == "/v1/auth/poll") Poll(ctx);
                else if (path == "/v1/auth/validate") Validate(ctx);
                else if (method == "POST" && path == "/v1/auth/revoke") Revoke(ctx);
                else if (method == "POST" && path == "/render/start") RenderStart(ctx);
                else if (method == "GET" && path == "/render/status") RenderStatus(ctx);
                else if (method == "GET" && path == "/render/image") RenderImage(ctx);
                else if (method == "GET" && path.StartsWith("/storage/v1/object/public/")) Storage(ctx, path);
                else Json(ctx, 404, Err("not_found_error", "No route for " + method + " " + path));
            }
            catch (Exception ex)
            {
                try { Json(ctx, 500, Err("api_error", ex.Message)); } catch { }
            }
        }

        // ── helpers ─────────────────────────────────────────────────

        private static string NewId(int bytes = 18)
        {
            var b = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static JObject Err(string type, string message) =>
            new JObject { ["error"] = new JObject { ["type"] = type, ["message"] = message } };

        private static void Send(HttpListenerContext ctx, int status, byte[] body, string contentType)
        {
            var resp = ctx.Response;
            resp.StatusCode = status;
            resp.ContentType = contentType;
            resp.ContentLength64 = body.Length;
            resp.OutputStream.Write(body, 0, body.Length);
            resp.OutputStream.Close();
        }

        private static void Json(HttpListenerContext ctx, int status, JToken body) =>
            Send(ctx, status, Encoding.UTF8.GetBytes(body.ToString(Formatting.None)), "application/json; charset=utf-8");

        private static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Bearer(HttpListenerRequest req)
        {
            var h = req.Headers["Authorization"] ?? "";
            return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h.Substring(7).Trim() : "";
        }

        private bool TokenValid(HttpListenerRequest req)
        {
            var t = Bearer(req);
            return t.Length > 0 && _tokens.ContainsKey(t);
        }

        // ── sign-in ─────────────────────────────────────────────────

        private void NewSession(HttpListenerContext ctx)
        {
            var id = NewId();
            _sessions[id] = new Session();
            Json(ctx, 200, new JObject
            {
                ["session_id"] = id,
                ["auth_url"] = BaseUrl + "/auth/login?session=" + id,
            });
        }

        private void Login(HttpListenerContext ctx)
        {
            var id = ctx.Request.QueryString["session"] ?? "";
            if (!_sessions.TryGetValue(id, out var s))
            {
                Send(ctx, 404, Encoding.UTF8.GetBytes("<html><body><p>Unknown sign-in session.</p></body></html>"), "text/html; charset=utf-8");
                return;
            }
            lock (s)
            {
                if (s.Token == null)
                {
                    var email = ctx.Request.QueryString["email"];
                    s.Email = string.IsNullOrEmpty(email) ? "user@example.com" : email;
                    s.Token = NewId(32);
                    _tokens[s.Token] = s.Email;
                }
            }
            var html = "<html><head><title>Signed in</title></head><body><p>Signed in as "
                       + WebUtility.HtmlEncode(s.Email) + ", you can close this window.</p></body></html>";
            Send(ctx, 200, Encoding.UTF8.GetBytes(html), "text/html; charset=utf-8");
        }

        private void Poll(HttpListenerContext ctx)
        {
            var id = ctx.Request.QueryString["session"] ?? "";
            if (!_sessions.TryGetValue(id, out var s))
            {
                Json(ctx, 404, Err("not_found_error", "Unknown session"));
                return;
            }
            lock (s)
            {
                if (s.Token == null) Json(ctx, 200, new JObject { ["status"] = "pending" });
                else Json(ctx, 200, new JObject { ["status"] = "authenticated", ["access_token"] = s.Token, ["email"] = s.Email });
            }
        }

        private void Validate(HttpListenerContext ctx)
        {
            var t = Bearer(ctx.Request);
            if (t.Length > 0 && _tokens.TryGetValue(t, out var email))
                Json(ctx, 200, new JObject { ["valid"] = true, ["email"] = email });
            else
                Json(ctx, 401, Err("authentication_error", "Invalid or revoked token"));
        }

        private void Revoke(HttpListenerContext ctx)
        {
            bool revoked = _tokens.TryRemove(Bearer(ctx.Request), out _);
            Json(ctx, 200, new JObject { ["revoked"] = revoked });
        }

        // ── render ──────────────────────────────────────────────────

        private void RenderStart(HttpListenerContext ctx)
        {
            var body = ReadBody(ctx.Request);
            var image = MultipartFile(ctx.Request.ContentType ?? "", body, "image");
            if (image == null)
            {
                Json(ctx, 400, Err("invalid_request_error", "Expected multipart/form-data with an \"image\" file field"));
                return;
            }
            // The style fields are recorded only: this renderer hands back the capture as it is.
            var form = new JObject();
            foreach (var name in new[] { "preset", "prompt", "strength", "format" })
            {
                var value = MultipartFile(ctx.Request.ContentType ?? "", body, name, false);
                if (value != null) form[name] = Encoding.UTF8.GetString(value);
            }
            _lastRenderForm = form;
            var id = NewId(12);
            _jobs[id] = new RenderJob { Image = image };
            Json(ctx, 200, new JObject { ["job_id"] = id });
        }

        private void RenderStatus(HttpListenerContext ctx)
        {
            var id = ctx.Request.QueryString["job"] ?? "";
            if (!_jobs.TryGetValue(id, out var job))
            {
                Json(ctx, 404, Err("not_found_error", "Unknown job"));
                return;
            }
            if (Interlocked.Increment(ref job.Polls) == 1)
                Json(ctx, 200, new JObject { ["status"] = "processing" });
            else
                Json(ctx, 200, new JObject
                {
                    ["status"] = "complete",
                    ["image_url"] = BaseUrl + "/render/image?job=" + Uri.EscapeDataString(id),
                });
        }

        private void RenderImage(HttpListenerContext ctx)
        {
            var id = ctx.Request.QueryString["job"] ?? "";
            if (_jobs.TryGetValue(id, out var job)) Send(ctx, 200, job.Image, "image/png");
            else Json(ctx, 404, Err("not_found_error", "Unknown job"));
        }

        // Finds the part named `field` (else, with orFirstFile, the first part with a filename) in a
        // multipart body. Latin-1 maps bytes 1:1 to chars, so the string search keeps binary data intact.
        private static byte[] MultipartFile(string contentType, byte[] body, string field, bool orFirstFile = true)
        {
            var m = Regex.Match(contentType, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (!contentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) || !m.Success)
                return null;
            var latin1 = Encoding.GetEncoding(28591);
            var text = latin1.GetString(body);
            var delim = "--" + m.Groups[1].Value;
            string fallback = null;
            foreach (var part in text.Split(new[] { delim }, StringSplitOptions.None))
            {
                int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headEnd < 0) continue;
                var head = part.Substring(0, headEnd);
                var data = part.Substring(headEnd + 4);
                if (data.EndsWith("\r\n")) data = data.Substring(0, data.Length - 2);
                if (Regex.IsMatch(head, "name=\"?" + Regex.Escape(field) + "\"?(;|\\s|$)", RegexOptions.IgnoreCase))
                    return latin1.GetBytes(data);
                if (fallback == null && head.IndexOf("filename", StringComparison.OrdinalIgnoreCase) >= 0)
                    fallback = data;
            }
            return fallback == null || !orFirstFile ? null : latin1.GetBytes(fallback);
        }

        // ── storage ─────────────────────────────────────────────────

        private void Storage(HttpListenerContext ctx, string path)
        {
            var rel = Uri.UnescapeDataString(path.Substring("/storage/v1/object/public/".Length));
            var root = _storageDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!full.StartsWith(root, StringComparison.Ordinal))
            {
                Json(ctx, 400, Err("invalid_request_error", "Path escapes the storage folder"));
                return;
            }
            if (!File.Exists(full))
            {
                Json(ctx, 404, Err("not_found_error", "Object not found: " + rel));
                return;
            }
            var type = full.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
            Send(ctx, 200, File.ReadAllBytes(full), type);
        }

        // ── chat ────────────────────────────────────────────────────

        private void Chat(HttpListenerContext ctx)
        {
            Interlocked.Increment(ref _chatRequests);
            JObject body;
            try { body = JObject.Parse(Encoding.UTF8.GetString(ReadBody(ctx.Request))); }
            catch (Exception ex)
            {
                _lastChat = null;
                Json(ctx, 400, Err("invalid_request_error", "Body is not a JSON object: " + ex.Message));
                return;
            }
            _lastChat = body;
            bool anthropic = body["system"] != null;

            if (!TokenValid(ctx.Request))
            {
                Json(ctx, 401, VendorError(anthropic, "authentication_error", "authentication_error",
                    "Missing, unknown or revoked access token"));
                return;
            }
            string model = body.Value<string>("model") ?? "";
            if (_failModel != null && model == _failModel)
            {
                Json(ctx, 500, VendorError(anthropic, "api_error", "server_error",
                    "The stand-in was told to fail for model " + model));
                return;
            }
            var messages = body["messages"] as JArray ?? new JArray();
            Json(ctx, 200, anthropic ? AnthropicReply(body, messages, model) : OpenAIReply(body, messages, model));
        }

        private static JObject VendorError(bool anthropic, string anthropicType, string openaiType, string message) =>
            anthropic
                ? new JObject { ["type"] = "error", ["error"] = new JObject { ["type"] = anthropicType, ["message"] = message } }
                : new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = openaiType, ["param"] = null, ["code"] = null } };

        private JObject AnthropicReply(JObject body, JArray messages, string model)
        {
            var last = messages.LastOrDefault() as JObject;
            var content = new JArray();
            bool toolUse = false;

            var results = (last?["content"] as JArray)?.OfType<JObject>()
                .Where(b => b.Value<string>("type") == "tool_result").ToList();
            if (last != null && last.Value<string>("role") == "user" && results != null && results.Count > 0)
            {
                var lines = results.Select(r =>
                {
                    var id = r.Value<string>("tool_use_id") ?? "";
                    var name = messages.OfType<JObject>().Where(m => m.Value<string>("role") == "assistant")
                        .SelectMany(m => (m["content"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        .Where(b => b.Value<string>("type") == "tool_use" && b.Value<string>("id") == id)
                        .Select(b => b.Value<string>("name")).LastOrDefault() ?? id;
                    return name + (r.Value<bool?>("is_error") == true ? " (error)" : "") + ": " + ContentText(r["content"]);
                });
                content.Add(TextBlock(string.Join("\n", lines)));
            }
            else
            {
                var user = messages.OfType<JObject>().LastOrDefault(m => m.Value<string>("role") == "user");
                var c = user?["content"];
                string text = ContentText(c);
                var blocks = (c as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                int images = blocks.Count(b => b.Value<string>("type") == "image");
                int docs = blocks.Count(b => b.Value<string>("type") == "document");

                var tools = (body["tools"] as JArray)?.OfType<JObject>().Select(t => t.Value<string>("name")) ?? Enumerable.Empty<string>();
                foreach (var call in ToolCallLines(text, tools))
                    content.Add(new JObject
                    {
                        ["type"] = "tool_use", ["id"] = "toolu_" + NewId(12), ["name"] = call.Key, ["input"] = call.Value,
                    });
                toolUse = content.Count > 0;
                if (!toolUse) content.Add(TextBlock(Echo(text, images, docs)));
            }

            return new JObject
            {
                ["id"] = "msg_" + NewId(12),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = model,
                ["content"] = content,
                ["stop_reason"] = toolUse ? "tool_use" : "end_turn",
                ["stop_sequence"] = null,
                ["usage"] = new JObject
                {
                    ["input_tokens"] = EstimateTokens(body.ToString(Formatting.None)),
                    ["output_tokens"] = EstimateTokens(content.ToString(Formatting.None)),
                },
            };
        }

        private JObject OpenAIReply(JObject body, JArray messages, string model)
        {
            var msgs = messages.OfType<JObject>().ToList();
            var message = new JObject { ["role"] = "assistant", ["content"] = null };
            bool toolUse = false;

            if (msgs.Count > 0 && msgs[msgs.Count - 1].Value<string>("role") == "tool")
            {
                // All tool messages after the last assistant turn.
                int start = msgs.Count;
                while (start > 0 && msgs[start - 1].Value<string>("role") == "tool") start--;
                var lines = msgs.Skip(start).Select(r =>
                {
                    var id = r.Value<string>("tool_call_id") ?? "";
                    var name = msgs.Where(m => m.Value<string>("role") == "assistant")
                        .SelectMany(m => (m["tool_calls"] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                        .Where(tc => tc.Value<string>("id") == id)
                        .Select(tc => tc["function"]?.Value<string>("name")).LastOrDefault() ?? r.Value<string>("name") ?? id;
                    return name + ": " + ContentText(r["content"]);
                });
                message["content"] = string.Join("\n", lines);
            }
            else
            {
                var user = msgs.LastOrDefault(m => m.Value<string>("role") == "user");
                var c = user?["content"];
                string text = ContentText(c);
                var parts = (c as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
                int images = parts.Count(p => p.Value<string>("type") == "image_url");
                int docs = parts.Count(p => p.Value<string>("type") == "file");

                var tools = (body["tools"] as JArray)?.OfType<JObject>().Select(t => t["function"]?.Value<string>("name")) ?? Enumerable.Empty<string>();
                var calls = new JArray();
                foreach (var call in ToolCallLines(text, tools))
                    calls.Add(new JObject
                    {
                        ["id"] = "call_" + NewId(12),
                        ["type"] = "function",
                        ["function"] = new JObject { ["name"] = call.Key, ["arguments"] = call.Value.ToString(Formatting.None) },
                    });
                toolUse = calls.Count > 0;
                if (toolUse) message["tool_calls"] = calls;
                else message["content"] = Echo(text, images, docs);
            }

            int prompt = EstimateTokens(body.ToString(Formatting.None));
            int completion = EstimateTokens(message.ToString(Formatting.None));
            return new JObject
            {
                ["id"] = "chatcmpl-" + NewId(12),
                ["object"] = "chat.completion",
                ["created"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds,
                ["model"] = model,
                ["choices"] = new JArray(new JObject
                {
                    ["index"] = 0,
                    ["message"] = message,
                    ["finish_reason"] = toolUse ? "tool_calls" : "stop",
                }),
                ["usage"] = new JObject { ["prompt_tokens"] = prompt, ["completion_tokens"] = completion, ["total_tokens"] = prompt + completion },
            };
        }

        private static JObject TextBlock(string text) => new JObject { ["type"] = "text", ["text"] = text };

        /// <summary>
        /// Usage counts here are a length guess, a quarter of the compact JSON text's characters
        /// and at least 1, not the tokenizer counts that the real Anthropic and OpenAI APIs report;
        /// e.g. a 10-character string gives 10 / 4 = 2, and a 3-character one gives 1.
        /// </summary>
        private static int EstimateTokens(string s) => Math.Max(1, s.Length / 4);

        // Text of a message content: a plain string, or the "text" parts of a block/part array.
        private static string ContentText(JToken content)
        {
            if (content == null || content.Type == JTokenType.Null) return "";
            if (content.Type == JTokenType.String) return (string)content;
            if (content is JArray arr)
                return string.Join("\n", arr.OfType<JObject>()
                    .Where(b => b.Value<string>("type") == "text")
                    .Select(b => b.Value<string>("text") ?? ""));
            return content.ToString(Formatting.None);
        }

        private static string Echo(string text, int images, int docs) =>
            "You said: \"" + text + "\" (" + images + (images == 1 ? " image, " : " images, ")
            + docs + (docs == 1 ? " document)" : " documents)");

        // Each line "tool_name" or "tool_name {json object}" names a call; the longest matching
        // tool name wins. A line whose remainder is not a JSON object is not a call.
        private static List<KeyValuePair<string, JObject>> ToolCallLines(string text, IEnumerable<string> toolNames)
        {
            var names = toolNames.Where(n => !string.IsNullOrEmpty(n)).OrderByDescending(n => n.Length).ToList();
            var calls = new List<KeyValuePair<string, JObject>>();
            foreach (var raw in (text ?? "").Split('\n'))
            {
                var line = raw.Trim();
                foreach (var name in names)
                {
                    if (!line.StartsWith(name, StringComparison.Ordinal)) continue;
                    var rest = line.Substring(name.Length).Trim();
                    if (rest.Length == 0) { calls.Add(new KeyValuePair<string, JObject>(name, new JObject())); break; }
                    if (!rest.StartsWith("{")) continue;
                    try { calls.Add(new KeyValuePair<string, JObject>(name, JObject.Parse(rest))); }
                    catch (JsonException) { }
                    break;
                }
            }
            return calls;
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8787;
            string failModel = null, storage = null, devKey = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--fail-model") failModel = args[++i];
                else if (args[i] == "--storage") storage = args[++i];
                else if (args[i] == "--dev-key") devKey = args[++i];
            }
            var server = new ServiceStandIn(port, failModel, storage, devKey);
            server.Start();
            Console.WriteLine(server.BaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
