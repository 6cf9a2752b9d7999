using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace DorteRa.Revit.Providers
{
    /// <summary>
    /// One model reply in the shared form: its text, the tool calls it asks for ({id, name,
    /// input}), and why it stopped; ErrorMessage is set when StopReason is Error.
    /// </summary>
    public class ProviderResponse
    {
        public StopReason StopReason { get; set; } = StopReason.EndTurn;
        public List<string> TextBlocks { get; set; } = new List<string>();
        public List<JObject> ToolCalls { get; set; } = new List<JObject>();
        public string ErrorMessage { get; set; } = "";

        public static ProviderResponse Error(string message) =>
            new ProviderResponse { StopReason = StopReason.Error, ErrorMessage = message };
    }
}
