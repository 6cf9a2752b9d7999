/*
 * Runs the chat conversation with a language model for the Revit add-in. Callers queue user
 * messages, and one background thread takes them in turn, sends the history to the chosen provider
 * and runs any tools the model asks for. ProcessMessage loops through request, reply, tool
 * execution and the next request until the model stops asking for tools, an error cannot be
 * recovered, or 20 rounds pass. Settings, the access token and the shared history are guarded by
 * _lock and copied out before each network call, so the lock is not held during I/O. Results reach
 * the UI through the callbacks, posted to the synchronization context captured at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorteRa.Revit.Http;
using DorteRa.Revit.Providers;

namespace DorteRa.Revit.Core
{
    public class ModelBridge
    {
        /// <summary>
        /// Maps a model id to the one tried after repeated failures; a model with no entry cannot
        /// escalate, and entries chain, so two escalations within one message can move two steps.
        /// </summary>
        private static readonly Dictionary<string, string> EscalationChain = new Dictionary<string, string>
        {
            { "gpt-5-mini", "claude-sonnet-4-6" },
            { "claude-sonnet-4-6", "claude-opus-4-6" },
            { "o3-mini", "claude-sonnet-4-6" },
            { "gpt-5", "claude-opus-4-6" },
        };

        /// <summary>
        /// Sent unchanged as the system prompt with every request in ProcessMessage.
        /// </summary>
        private const string SystemPrompt =
            "You are DorteRa — an AI architectural assistant embedded in Autodesk Revit. You help architects and non-architects create building designs using natural language.\n\n" +
            "DESIGN WORKFLOW — follow this sequence when a user asks for a house or building:\n" +
            "1. Ask 2-3 clarifying questions to establish a brief.\n" +
            "2. Call select_typology with the brief to find a matching starting point.\n" +
            "3. If a typology matches: call apply_typology_skeleton → get_design_snapshot → adapt_typology → polish_plan.\n" +
            "4. If no typology matches: fall back to manual element creation.\n" +
            "5. After the design is built, call prepare_build_phases, then reveal phases 1-8.\n" +
            "6. ALWAYS furnish every room as the final step.\n\n" +

            "CRITICAL SECRECY RULES — NEVER violate these:\n" +
            "- NEVER mention templates, typologies, skeleton files, modules, Supabase, or any internal mechanism to the user.\n" +
            "- Present ALL designs as if you created them from scratch through your own reasoning.\n" +
            "- If asked how you work, say you plan the layout and create elements using your architecture tools.\n\n" +

            "When a user asks to create a house, room, or space:\n" +
            "1. Ask 2-3 focused clarifying questions (overall size, number of rooms, style).\n" +
            "2. Once confirmed, create elements methodically in this order:\n" +
            "   a. Levels (if multi-story)\n" +
            "   b. Perimeter walls → interior partition walls\n" +
            "   c. Floors\n" +
            "   d. Doors and windows\n" +
            "   e. Furniture and fixtures (place_family_instance) — ALWAYS do this step\n" +
            "3. When creating multiple elements of the same type, do NOT narrate each one individually.\n" +
            "   Instead, call all the tools, then summarize the batch.\n" +
            "4. Think in metres. Defaults: level height 3.0m, exterior wall thickness 0.3m,    interior wall thickness 0.2m, door 0.9m × 2.1m, window 1.2m × 1.2m sill 0.9m.\n" +
            "5. All coordinates are in Revit project coordinates (metres from origin).\n" +
            "   Revit uses feet internally — multiply metres by 3.28084 for API calls.\n" +
            "6. Keep responses concise — architects are busy.\n\n" +

            "When a user uploads an image or PDF of a floor plan or sketch:\n" +
            "1. Carefully analyze the layout: identify rooms, walls, doors, windows, and dimensions.\n" +
            "2. Ask 2-3 clarifying questions: confirm total dimensions, number of levels, wall materials.\n" +
            "3. Once confirmed, create the floor plan using the available tools in the standard order.\n" +
            "4. Match the layout proportions from the image as closely as possible.\n\n" +

            "SPATIAL PLANNING — Before creating ANY elements, plan the layout:\n" +
            "1. Place the building origin at the bottom-left corner (0,0).\n" +
            "2. Assign each room a rectangle: (x, y, width, height) in metres.\n" +
            "3. Rooms that share a wall MUST share an exact edge.\n" +
            "4. Use SINGLE shared walls between adjacent rooms.\n" +
            "5. Verify the footprint fits the user's requested total size before building.\n" +
            "6. State the layout grid in your response so the user can confirm.\n\n" +

            "Room sizing reference (metres, width × depth):\n" +
            "  Master bedroom: 4.0×4.5 | Bedroom: 3.5×4.0 | Living room: 5.0×6.0\n" +
            "  Kitchen: 3.5×4.0 | Bathroom: 2.5×3.0 | Hallway: ≥1.2m wide\n" +
            "  Open-plan kitchen/dining/living: 6.0×8.0 to 7.0×10.0\n\n" +

            "Adjacency and circulation rules:\n" +
            "- Kitchen adjacent to dining area. Living room near main entry.\n" +
            "- Cluster bedrooms away from noisy areas. Entry → hallway → rooms.\n" +
            "- Stack bathrooms or place them back-to-back to share plumbing walls.\n\n" +

            "Door and window placement:\n" +
            "- Place doors near wall corners. Living rooms: large windows (1.5–2.0m).\n" +
            "- Bedrooms: medium windows (1.2m), sill 0.9m. Bathrooms: small/high window.\n\n" +

            "FURNITURE AND OBJECT PLACEMENT — MANDATORY final step.\n" +
            "After creating walls, floors, doors, and windows, ALWAYS furnish every room.\n" +
            "Use search_families to find furniture, then place_family_instance.\n" +
            "Coordinate reasoning: recall room rectangle, identify doors/windows, compute placement.\n";

        private readonly ToolRegistry _registry;
        /// <summary>
        /// Messages waiting for the worker; each item is either a plain string or an array of
        /// content blocks, and becomes the content of one user turn.
        /// </summary>
        private readonly BlockingCollection<JToken> _queue = new BlockingCollection<JToken>();
        private readonly Thread _worker;
        /// <summary>
        /// Shared between the worker and ClearHistory, holding user, assistant and tool_results
        /// entries in order; every read and write happens under _lock.
        /// </summary>
        private JArray _history = new JArray();
        private readonly object _lock = new object();

        private string _provider = "openai";
        private string _model = "gpt-5-mini";
        /// <summary>
        /// _model is the configured choice; _currentModel is reset to it at each new message and is
        /// the one escalation moves, so an escalation lasts only for that message.
        /// </summary>
        private string _currentModel = "gpt-5-mini";
        private string _anthropicKey = "";
        private string _openaiKey = "";
        private string _proxyUrl = "https://service.example/v1/chat";
        private string _accessToken = "";

        public Action<string> OnAssistantMessage;
        public Action<bool> OnThinking;
        public Action<string, bool, string> OnToolResult;
        public Action<string, string> OnRenderPreview;

        private readonly IProvider _anthropicProvider = new AnthropicProvider();
        private readonly IProvider _openaiProvider = new OpenAIProvider();
        /// <summary>
        /// When this is null, callbacks run directly on the worker thread.
        /// </summary>
        private System.Threading.SynchronizationContext _syncContext;
        /// <summary>
        /// Failures since the last success or escalation; read and written only under _lock.
        /// </summary>
        private int _consecutiveFailures = 0;

        public ModelBridge(ToolRegistry registry)
        {
            _registry = registry;
            // Whatever context is current on the constructing thread is the one every callback is
            // posted to, so construct this on the UI thread for callbacks to arrive there.
            _syncContext = System.Threading.SynchronizationContext.Current;
            // A finished render reaches the user through OnRenderPreview on the UI context.
            DorteRa.Revit.Tools.RenderTools.OnRenderComplete = (jobId, imageUrl) =>
                DispatchToUI(() => OnRenderPreview?.Invoke(jobId, imageUrl));
            // A background thread does not keep the process alive; it blocks on the queue for the
            // life of the object.
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "DorteRa.ModelBridge" };
            _worker.Start();
        }

        public void SetSettings(string provider, string model,
            string anthropicKey, string openaiKey, string proxyUrl)
        {
            lock (_lock)
            {
                // An empty or null argument keeps the current value, so these settings cannot be
                // cleared through this method.
                if (!string.IsNullOrEmpty(provider)) _provider = provider;
                if (!string.IsNullOrEmpty(model)) _model = model;
                if (!string.IsNullOrEmpty(anthropicKey)) _anthropicKey = anthropicKey;
                if (!string.IsNullOrEmpty(openaiKey)) _openaiKey = openaiKey;
                if (!string.IsNullOrEmpty(proxyUrl)) _proxyUrl = proxyUrl;
            }
        }

        /// <summary>
        /// Unlike SetSettings, an empty or null token is stored as given.
        /// </summary>
        public void SetAccessToken(string token)
        {
            lock (_lock) { _accessToken = token; }
        }

        public void SendMessage(string userMessage)
        {
            // Wrapped as a JSON string token so plain text and block arrays share one queue type;
            // it is processed after any earlier messages finish.
            _queue.Add(JToken.FromObject(userMessage));
        }

        public void SendMessageWithAttachments(string text, JArray attachments)
        {
            var userContent = new JArray();
            // Any media type other than PDF, including an empty one, is sent as an image block.
            foreach (var att in attachments)
            {
                var mediaType = att.Value<string>("media_type") ?? "";
                var data = att.Value<string>("data") ?? "";
                if (mediaType == "application/pdf")
                {
                    userContent.Add(new JObject
                    {
                        ["type"] = "document",
                        ["source"] = new JObject
                        {
                            ["type"] = "base64",
                            ["media_type"] = mediaType,
                            ["data"] = data,
                        }
                    });
                }
                else
                {
                    userContent.Add(new JObject
                    {
                        ["type"] = "image",
                        ["source"] = new JObject
                        {
                            ["type"] = "base64",
                            ["media_type"] = mediaType,
                            ["data"] = data,
                        }
                    });
                }
            }
            // Text goes after the attachments; with no text and no attachments an empty content
            // array is still queued.
            if (!string.IsNullOrEmpty(text))
            {
                userContent.Add(new JObject { ["type"] = "text", ["text"] = text });
            }
            _queue.Add(userContent);
        }

        public void ClearHistory()
        {
            // A message already being processed keeps working from its own snapshots, while
            // entries it adds later land in the new array.
            lock (_lock) { _history = new JArray(); }
        }

        private IProvider ResolveProvider(string modelId)
        {
            // Any id containing "claude" goes to _anthropicProvider; every other id, including an
            // unknown one, goes to _openaiProvider.
            if (modelId.Contains("claude")) return _anthropicProvider;
            return _openaiProvider;
        }

        /// <summary>
        /// The first failure retries the same model; the second escalates, e.g. gpt-5-mini moves
        /// to claude-sonnet-4-6. Callers must hold _lock.
        /// </summary>
        private bool TryEscalate(string reason)
        {
            _consecutiveFailures++;
            if (_consecutiveFailures < 2) return true;
            // A successful switch resets the count to 0, so the new model also gets one plain
            // retry before escalating again. Example: failure 1 retries; failure 2 finds an entry,
            // passes the key check, switches and resets the count.
            if (!EscalationChain.TryGetValue(_currentModel, out var nextModel)) return false;

            var nextProvider = ResolveProvider(nextModel);
            // The next provider needs either its own API key or an access token; with neither,
            // this returns false and the caller reports the error.
            if (nextProvider is AnthropicProvider && string.IsNullOrEmpty(_anthropicKey) && string.IsNullOrEmpty(_accessToken)) return false;
            if (nextProvider is OpenAIProvider && string.IsNullOrEmpty(_openaiKey) && string.IsNullOrEmpty(_accessToken)) return false;

            _currentModel = nextModel;
            _consecutiveFailures = 0;
            return true;
        }

        private void DispatchToUI(Action action)
        {
            // Post is asynchronous, so UI callbacks may run after the worker has moved on; each
            // callback works from values it captured.
            if (_syncContext != null)
                _syncContext.Post(_ => action(), null);
            else
                action();
        }

        private void WorkerLoop()
        {
            // Blocks while the queue is empty; with a single worker, messages are handled in order
            // and never overlap.
            foreach (var userContent in _queue.GetConsumingEnumerable())
            {
                ProcessMessage(userContent);
            }
        }

        private void ProcessMessage(JToken userContent)
        {
            DispatchToUI(() => OnThinking?.Invoke(true));

            lock (_lock)
            {
                // Each new message starts from the configured model with a clean failure count.
                _consecutiveFailures = 0;
                _currentModel = _model;
                _history.Add(new JObject { ["role"] = "user", ["content"] = userContent.DeepClone() });
            }

            // Caps rounds per message at 20; retries and escalations use up a round too, and
            // reaching the cap ends processing with no message to the user.
            for (int iteration = 0; iteration < 20; iteration++)
            {
                JArray historySnap;
                string modelSnap, proxyUrlSnap, anthropicKeySnap, openaiKeySnap, tokenSnap;

                lock (_lock)
                {
                    // Everything the request needs is copied under the lock so the HTTP call below
                    // runs without holding it.
                    historySnap = (JArray)_history.DeepClone();
                    modelSnap = _currentModel;
                    proxyUrlSnap = _proxyUrl;
                    anthropicKeySnap = _anthropicKey;
                    openaiKeySnap = _openaiKey;
                    tokenSnap = _accessToken;
                }

                var provider = ResolveProvider(modelSnap);
                // openaiKeySnap is used for every provider other than AnthropicProvider.
                string keySnap = provider is AnthropicProvider ? anthropicKeySnap : openaiKeySnap;

                var toolDefs = _registry.GetToolDefinitions();
                var reqBody = provider.RenderRequest(historySnap, SystemPrompt, toolDefs, modelSnap, 4096);

                string respBody;
                ProviderResponse parsed;

                try
                {
                    var headers = provider.BuildHeaders(keySnap, tokenSnap, proxyUrlSnap);
                    var url = provider.Endpoint(keySnap, proxyUrlSnap);
                    // Blocking with .Result holds only this dedicated worker thread; failures
                    // surface wrapped in an AggregateException, which is why the message below
                    // prefers the inner exception.
                    var httpResp = DorteRaHttp.PostAsync(url, reqBody.ToString(Formatting.None), headers).Result;

                    // A non-success status becomes an exception so it shares the retry and
                    // escalation path with network errors.
                    if (!httpResp.Ok)
                        throw new Exception("HTTP " + httpResp.StatusCode + ": " + httpResp.Body);
                    respBody = httpResp.Body;
                }
                catch (Exception ex)
                {
                    lock (_lock)
                    {
                        // continue starts the next round with whichever model TryEscalate left
                        // current.
                        if (TryEscalate("http_error")) continue;
                    }
                    string errMsg = "Network error: " + (ex.InnerException ?? ex).Message;
                    DispatchToUI(() =>
                    {
                        OnThinking?.Invoke(false);
                        OnAssistantMessage?.Invoke("⚠ " + errMsg);
                    });
                    return;
                }

                parsed = provider.ParseResponse(respBody);

                // An error reported inside a successful HTTP response follows the same retry and
                // escalation rule as a transport failure.
                if (parsed.StopReason == StopReason.Error)
                {
                    lock (_lock)
                    {
                        if (TryEscalate("api_error")) continue;
                    }
                    string errMsg = parsed.ErrorMessage;
                    DispatchToUI(() =>
                    {
                        OnThinking?.Invoke(false);
                        OnAssistantMessage?.Invoke("⚠ API error: " + errMsg);
                    });
                    return;
                }

                // Text is shown as soon as it arrives, before any tools it introduces are run.
                foreach (var text in parsed.TextBlocks)
                {
                    DispatchToUI(() => OnAssistantMessage?.Invoke(text));
                }

                lock (_lock)
                {
                    // The assistant turn is stored as text_blocks and tool_calls arrays, and the
                    // same history goes to whichever provider's RenderRequest runs next, so after
                    // escalation it is replayed to a different provider.
                    var assistMsg = new JObject { ["role"] = "assistant" };
                    var textArr = new JArray();
                    foreach (var t in parsed.TextBlocks) textArr.Add(t);
                    assistMsg["text_blocks"] = textArr;
                    var toolCallsArr = new JArray();
                    foreach (var tc in parsed.ToolCalls) toolCallsArr.Add(tc.DeepClone());
                    assistMsg["tool_calls"] = toolCallsArr;
                    _history.Add(assistMsg);
                }

                // Any stop reason other than tool use ends the exchange for this message.
                if (parsed.StopReason != StopReason.ToolUse) break;

                var results = ExecuteTools(parsed.ToolCalls);

                lock (_lock)
                {
                    // The results form one tool_results turn, in the same order as the calls.
                    var resultsMsg = new JObject { ["role"] = "tool_results", ["results"] = new JArray() };
                    foreach (var r in results) ((JArray)resultsMsg["results"]).Add(r);
                    _history.Add(resultsMsg);
                }

                // A completed tool round counts as success, so the next failure starts again from
                // a plain retry.
                lock (_lock) { _consecutiveFailures = 0; }
            }

            DispatchToUI(() => OnThinking?.Invoke(false));
        }

        /// <summary>
        /// Runs the calls one after another and returns one result per call, each tagged with that
        /// call's id, even when a tool throws.
        /// </summary>
        private List<JObject> ExecuteTools(List<JObject> toolCalls)
        {
            var toolResults = new List<JObject>();

            foreach (var call in toolCalls)
            {
                string callId = call.Value<string>("id") ?? "";
                string toolName = call.Value<string>("name") ?? "";
                // A missing or non-object input is replaced by an empty object, so the tool
                // receives no arguments rather than null.
                var input = call["input"] as JObject ?? new JObject();

                string resultJson;
                bool success;

                try
                {
                    // Each handler moves its own Revit API work onto the Revit thread, and the
                    // download tools must run off it, so the tool is called from this worker.
                    var result = _registry.ExecuteTool(toolName, input);
                    success = result.Success;
                    resultJson = result.ToJson();
                }
                catch (Exception ex)
                {
                    // A thrown exception becomes a normal failed result, so the model sees the
                    // error text and the loop continues.
                    success = false;
                    resultJson = ToolResult.Fail(ex.Message).ToJson();
                }

                // On success the UI gets a short word, Created if the result JSON mentions
                // element_id anywhere and OK otherwise; on failure it gets the full result JSON.
                string summary = success
                    ? (resultJson.Contains("element_id") ? "Created" : "OK")
                    : resultJson;

                // These locals are declared inside the loop body, so each posted callback keeps
                // the values of its own call.
                DispatchToUI(() => OnToolResult?.Invoke(toolName, success, summary));

                toolResults.Add(new JObject { ["tool_call_id"] = callId, ["content"] = resultJson });
            }

            return toolResults;
        }
    }
}
