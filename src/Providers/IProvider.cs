/*
 * Specifies what a model provider supplies: a request body built from canonical history, system
 * prompt and tools, response parsing, headers and an endpoint. StopReason gives why a turn ended.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace DorteRa.Revit.Providers
{
    public enum StopReason { EndTurn, ToolUse, Error }

    public interface IProvider
    {
        string ProviderName { get; }
        JObject RenderRequest(JArray canonicalHistory, string systemPrompt,
                              JArray tools, string model, int maxTokens);
        ProviderResponse ParseResponse(string rawBody);
        Dictionary<string, string> BuildHeaders(string apiKey, string accessToken, string proxyUrl);
        string Endpoint(string apiKey, string proxyUrl);
    }
}
