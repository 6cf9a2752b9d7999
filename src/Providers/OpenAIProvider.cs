using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Providers
{
    /// <summary>
    /// OpenAI Chat Completions. Anthropic-style image and document blocks in user turns become
    /// image_url and file parts carrying data URLs; tool results become role "tool" messages.
    /// </summary>
    public class OpenAIProvider : IProvider
    {
        private const string ApiUrl = "https://api.openai.com/v1/chat/completions";

        public string ProviderName => "openai";

        public JObject RenderRequest(JArray canonicalHistory, string systemPrompt,
                                     JArray tools, string model, int maxTokens)
        {
            // The system prompt travels as the first message here, not as a separate field.
            var messages = new JArray { new JObject { ["role"] = "system", ["content"] = systemPrompt } };
            foreach (var entry in canonicalHistory)
            {
                switch (entry.Value<string>("role"))
                {
                    case "user":
                        messages.Add(new JObject { ["role"] = "user", ["content"] = RenderUserContent(entry["content"]) });
                        break;
                    case "assistant":
                        var msg = new JObject { ["role"] = "assistant" };
                        // Text blocks are joined with newlines, so ["a", "b"] becomes "a\nb".
                        var text = string.Join("\n", entry["text_blocks"]?.Values<string>() ?? new string[0]);
                        // null rather than "" when there is no text, as in a turn with only tool
                        // calls.
                        msg["content"] = string.IsNullOrEmpty(text) ? null : text;
                        var calls = new JArray();
                        foreach (var tc in entry["tool_calls"] ?? new JArray())
                            calls.Add(new JObject
                            {
                                ["id"] = tc["id"],
                                ["type"] = "function",
                                ["function"] = new JObject
                                {
                                    ["name"] = tc["name"],
                                    ["arguments"] = (tc["input"] ?? new JObject()).ToString(Formatting.None),
                                },
                            });
                        if (calls.Count > 0) msg["tool_calls"] = calls;
                        messages.Add(msg);
                        break;
                    case "tool_results":
                        // Each result becomes its own tool message, in order, matched to its call
                        // by tool_call_id.
                        foreach (var r in entry["results"] ?? new JArray())
                            messages.Add(new JObject
                            {
                                ["role"] = "tool",
                                ["tool_call_id"] = r["tool_call_id"],
                                ["content"] = r.Value<string>("content") ?? "",
                            });
                        break;
                }
            }

            var functions = new JArray();
            // The shared tool list is in Anthropic shape, and input_schema becomes parameters.
            foreach (var t in tools)
                functions.Add(new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject
                    {
                        ["name"] = t["name"],
                        ["description"] = t["description"],
                        ["parameters"] = t["input_schema"],
                    },
                });

            return new JObject
            {
                ["model"] = model,
                ["max_completion_tokens"] = maxTokens,
                ["messages"] = messages,
                ["tools"] = functions,
            };
        }

        private static JToken RenderUserContent(JToken content)
        {
            // Plain string content passes unchanged, and null becomes "".
            if (!(content is JArray blocks)) return content?.DeepClone() ?? "";
            var parts = new JArray();
            foreach (var b in blocks)
            {
                var source = b["source"];
                // Built for every block but used only by image and document blocks. A block with
                // no source gives "data:;base64,".
                var dataUrl = "data:" + source?.Value<string>("media_type") + ";base64," + source?.Value<string>("data");
                // Blocks of any other type are dropped.
                switch (b.Value<string>("type"))
                {
                    case "text":
                        parts.Add(new JObject { ["type"] = "text", ["text"] = b["text"] });
                        break;
                    case "image":
                        parts.Add(new JObject { ["type"] = "image_url", ["image_url"] = new JObject { ["url"] = dataUrl } });
                        break;
                    case "document":
                        parts.Add(new JObject
                        {
                            ["type"] = "file",
                            ["file"] = new JObject { ["filename"] = "document.pdf", ["file_data"] = dataUrl },
                        });
                        break;
                }
            }
            return parts;
        }

        public ProviderResponse ParseResponse(string rawBody)
        {
            try
            {
                var json = JObject.Parse(rawBody);
                // error may be an object with a message or a bare value.
                if (json["error"] != null)
                    return ProviderResponse.Error(json["error"].Type == JTokenType.Object
                        ? json["error"].Value<string>("message") ?? rawBody
                        : json["error"].ToString());

                // Only the first choice is read.
                var choice = json["choices"]?[0];
                var message = choice?["message"];
                if (message == null) return ProviderResponse.Error("Response has no message");

                var resp = new ProviderResponse();
                var content = message.Value<string>("content");
                if (!string.IsNullOrEmpty(content)) resp.TextBlocks.Add(content);
                foreach (var tc in message["tool_calls"] as JArray ?? new JArray())
                {
                    var args = tc["function"]?.Value<string>("arguments");
                    resp.ToolCalls.Add(new JObject
                    {
                        ["id"] = tc["id"],
                        ["name"] = tc["function"]?["name"],
                        ["input"] = string.IsNullOrEmpty(args) ? new JObject() : JObject.Parse(args),
                    });
                }
                // Decided by whether tool calls came back, not by finish_reason.
                resp.StopReason = resp.ToolCalls.Count > 0 ? StopReason.ToolUse : StopReason.EndTurn;
                return resp;
            }
            catch (Exception ex)
            {
                return ProviderResponse.Error("Invalid response: " + ex.Message);
            }
        }

        public Dictionary<string, string> BuildHeaders(string apiKey, string accessToken, string proxyUrl) =>
            new Dictionary<string, string>
            {
                ["Content-Type"] = "application/json",
                ["Authorization"] = "Bearer " + (string.IsNullOrEmpty(apiKey) ? accessToken : apiKey),
            };

        public string Endpoint(string apiKey, string proxyUrl) =>
            string.IsNullOrEmpty(apiKey) ? proxyUrl : ApiUrl;
    }
}
