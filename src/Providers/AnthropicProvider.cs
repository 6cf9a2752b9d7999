using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Providers
{
    /// <summary>
    /// Anthropic Messages API. The canonical history already uses Anthropic-style content blocks
    /// for user attachments, so only assistant turns and tool results need reshaping.
    /// </summary>
    public class AnthropicProvider : IProvider
    {
        private const string ApiUrl = "https://api.anthropic.com/v1/messages";
        /// <summary>
        /// Sent only with an API key. See BuildHeaders.
        /// </summary>
        private const string ApiVersion = "2023-06-01";

        public string ProviderName => "anthropic";

        public JObject RenderRequest(JArray canonicalHistory, string systemPrompt,
                                     JArray tools, string model, int maxTokens)
        {
            var messages = new JArray();
            foreach (var entry in canonicalHistory)
            {
                switch (entry.Value<string>("role"))
                {
                    case "user":
                        // User content goes through as it is, either a string or a block array.
                        // Missing content becomes "".
                        messages.Add(new JObject { ["role"] = "user", ["content"] = entry["content"]?.DeepClone() ?? "" });
                        break;
                    case "assistant":
                        var blocks = new JArray();
                        // Empty text blocks are left out.
                        foreach (var t in entry["text_blocks"] ?? new JArray())
                            if (!string.IsNullOrEmpty(t.Value<string>()))
                                blocks.Add(new JObject { ["type"] = "text", ["text"] = t.Value<string>() });
                        foreach (var tc in entry["tool_calls"] ?? new JArray())
                            blocks.Add(new JObject
                            {
                                ["type"] = "tool_use",
                                ["id"] = tc["id"],
                                ["name"] = tc["name"],
                                ["input"] = tc["input"] ?? new JObject(),
                            });
                        // The API rejects an assistant turn with no content.
                        if (blocks.Count > 0) messages.Add(new JObject { ["role"] = "assistant", ["content"] = blocks });
                        break;
                    // Tool results go back to the API as a user turn of tool_result blocks, keyed
                    // by tool_use_id.
                    case "tool_results":
                        var results = new JArray();
                        foreach (var r in entry["results"] ?? new JArray())
                            results.Add(new JObject
                            {
                                ["type"] = "tool_result",
                                ["tool_use_id"] = r["tool_call_id"],
                                ["content"] = r.Value<string>("content") ?? "",
                            });
                        messages.Add(new JObject { ["role"] = "user", ["content"] = results });
                        break;
                }
            }

            // tools go through unchanged, so the shared tool list must already be in this API's
            // name/description/input_schema shape.
            return new JObject
            {
                ["model"] = model,
                ["max_tokens"] = maxTokens,
                ["system"] = systemPrompt,
                ["tools"] = tools,
                ["messages"] = messages,
            };
        }

        public ProviderResponse ParseResponse(string rawBody)
        {
            try
            {
                var json = JObject.Parse(rawBody);
                // Both an error-typed body and a body with an error field count as failures.
                // Without a message, the raw body is shown.
                if (json.Value<string>("type") == "error" || json["error"] != null)
                    return ProviderResponse.Error(json["error"]?.Value<string>("message") ?? rawBody);

                var resp = new ProviderResponse();
                foreach (var block in json["content"] as JArray ?? new JArray())
                {
                    var type = block.Value<string>("type");
                    if (type == "text")
                        resp.TextBlocks.Add(block.Value<string>("text") ?? "");
                    else if (type == "tool_use")
                        resp.ToolCalls.Add(new JObject
                        {
                            ["id"] = block["id"],
                            ["name"] = block["name"],
                            ["input"] = block["input"] as JObject ?? new JObject(),
                        });
                }
                // ToolUse needs both the API's stop_reason and at least one parsed call. Other
                // reasons, such as max_tokens, count as EndTurn.
                resp.StopReason = json.Value<string>("stop_reason") == "tool_use" && resp.ToolCalls.Count > 0
                    ? StopReason.ToolUse
                    : StopReason.EndTurn;
                return resp;
            }
            catch (Exception ex)
            {
                // Never throws. A body that cannot be parsed comes back as an error response.
                return ProviderResponse.Error("Invalid response: " + ex.Message);
            }
        }

        public Dictionary<string, string> BuildHeaders(string apiKey, string accessToken, string proxyUrl)
        {
            var headers = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
            // A key means a direct call. Otherwise the access token goes to proxyUrl (see
            // Endpoint), and with no token the header is "Bearer " alone.
            if (!string.IsNullOrEmpty(apiKey))
            {
                headers["x-api-key"] = apiKey;
                headers["anthropic-version"] = ApiVersion;
            }
            else
            {
                headers["Authorization"] = "Bearer " + accessToken;
            }
            return headers;
        }

        /// <summary>
        /// Chooses by the same test as BuildHeaders, so the headers match the host.
        /// </summary>
        public string Endpoint(string apiKey, string proxyUrl) =>
            string.IsNullOrEmpty(apiKey) ? proxyUrl : ApiUrl;
    }
}
