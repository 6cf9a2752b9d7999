/*
 * Checks that the Anthropic and OpenAI providers turn one canonical history into each vendor's
 * request body, build headers and endpoints from an API key, token and proxy URL, and parse vendor
 * replies back into a common result. The shared History holds a user turn with an image, a PDF and
 * text, an assistant turn with text and a tool call, the tool's result, and a plain user turn.
 * Replies are reduced to a stop reason, text blocks, tool calls carrying an input object, and an
 * error message, whether the body is a normal reply, a vendor error or not JSON at all.
 */
using DorteRa.Revit.Providers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorteRa.Tests
{
    // ── Providers: the canonical history into each vendor's body, and its replies back ──
    public class ProviderTests
    {
        /// <summary>
        /// Canonical shape: user content is either a block list or a plain string, assistant turns
        /// keep text_blocks and tool_calls apart, and tool_results entries refer back to the call
        /// by tool_call_id.
        /// </summary>
        private static JArray History() => JArray.Parse(@"[
            {""role"":""user"",""content"":[
                {""type"":""image"",""source"":{""type"":""base64"",""media_type"":""image/png"",""data"":""AAA=""}},
                {""type"":""document"",""source"":{""type"":""base64"",""media_type"":""application/pdf"",""data"":""BBB=""}},
                {""type"":""text"",""text"":""draw this""}]},
            {""role"":""assistant"",""text_blocks"":[""On it.""],""tool_calls"":[{""id"":""c1"",""name"":""create_wall"",""input"":{""start_x"":0}}]},
            {""role"":""tool_results"",""results"":[{""tool_call_id"":""c1"",""content"":""{\""success\"":true}""}]},
            {""role"":""user"",""content"":""thanks""}]");

        /// <summary>
        /// One tool in canonical form (name, description, input_schema), which each provider must
        /// recast in its own layout.
        /// </summary>
        private static JArray Tools() => JArray.Parse(@"[{""name"":""create_wall"",""description"":""d"",""input_schema"":{""type"":""object""}}]");

        [Fact]
        public void Anthropic_RoundTrip()
        {
            var p = new AnthropicProvider();
            // Arguments are history, system prompt, tools, model and the output token limit.
            var body = p.RenderRequest(History(), "sys", Tools(), "claude-sonnet-4-6", 4096);
            // Anthropic takes the system prompt as a top-level field, so it does not show up among
            // the messages.
            Assert.Equal("sys", body.Value<string>("system"));
            Assert.Equal(4096, body.Value<int>("max_tokens"));
            Assert.Equal("create_wall", body["tools"][0].Value<string>("name"));
            var msgs = (JArray)body["messages"];
            // Four canonical entries give four messages: tool_results becomes a user message, and
            // the final user turn stays separate from it.
            Assert.Equal(new[] { "user", "assistant", "user", "user" }, msgs.Select(m => m.Value<string>("role")));
            Assert.Equal("document", msgs[0]["content"][1].Value<string>("type"));
            // The assistant's text block comes first, so the tool call sits at index 1 as a
            // tool_use block with its input left as an object.
            Assert.Equal("tool_use", msgs[1]["content"][1].Value<string>("type"));
            Assert.Equal(0, msgs[1]["content"][1]["input"].Value<int>("start_x"));
            // The tool result points back to the call through tool_use_id, carrying the canonical
            // tool_call_id "c1".
            Assert.Equal("c1", msgs[2]["content"][0].Value<string>("tool_use_id"));
            // With an API key the key goes in x-api-key; with an empty key the token is sent as a
            // Bearer header.
            Assert.Equal("x-key", p.BuildHeaders("x-key", "tok", "http://proxy")["x-api-key"]);
            Assert.Equal("Bearer tok", p.BuildHeaders("", "tok", "http://proxy")["Authorization"]);
            // An empty key sends requests to the proxy URL, while a key sends them to the vendor's
            // own endpoint.
            Assert.Equal("http://proxy", p.Endpoint("", "http://proxy"));
            Assert.Contains("anthropic.com", p.Endpoint("x-key", "http://proxy"));

            var r = p.ParseResponse(@"{""type"":""message"",""content"":[{""type"":""text"",""text"":""hi""},
                {""type"":""tool_use"",""id"":""t9"",""name"":""create_level"",""input"":{""name"":""L""}}],""stop_reason"":""tool_use""}");
            // A stop_reason of tool_use maps to StopReason.ToolUse, and the text beside the call
            // is kept as a text block.
            Assert.Equal(StopReason.ToolUse, r.StopReason);
            Assert.Equal("hi", Assert.Single(r.TextBlocks));
            Assert.Equal("L", r.ToolCalls[0]["input"].Value<string>("name"));
            Assert.Equal(StopReason.EndTurn, p.ParseResponse(@"{""content"":[{""type"":""text"",""text"":""ok""}],""stop_reason"":""end_turn""}").StopReason);
        }

        [Fact]
        public void OpenAI_RoundTrip()
        {
            var p = new OpenAIProvider();
            var body = p.RenderRequest(History(), "sys", Tools(), "gpt-5-mini", 4096);
            // OpenAI names the output limit max_completion_tokens instead of max_tokens.
            Assert.Equal(4096, body.Value<int>("max_completion_tokens"));
            // The canonical input_schema moves under function.parameters.
            Assert.Equal("object", body["tools"][0]["function"]["parameters"].Value<string>("type"));
            var msgs = (JArray)body["messages"];
            // Five messages: the system prompt becomes the first message, and the tool result
            // becomes a message with role "tool".
            Assert.Equal(new[] { "system", "user", "assistant", "tool", "user" }, msgs.Select(m => m.Value<string>("role")));
            // Attachments become data URLs of the form data:<media_type>;base64,<data>, images
            // under image_url and documents under file.
            Assert.Equal("data:image/png;base64,AAA=", msgs[1]["content"][0]["image_url"].Value<string>("url"));
            Assert.Equal("data:application/pdf;base64,BBB=", msgs[1]["content"][1]["file"].Value<string>("file_data"));
            // Tool call arguments are sent as a JSON string instead of an object.
            Assert.Equal("{\"start_x\":0}", msgs[2]["tool_calls"][0]["function"].Value<string>("arguments"));
            Assert.Equal("c1", msgs[3].Value<string>("tool_call_id"));
            // OpenAI uses a Bearer header either way: the key when one is given, otherwise the
            // token.
            Assert.Equal("Bearer k", p.BuildHeaders("k", "tok", "")["Authorization"]);
            Assert.Equal("Bearer tok", p.BuildHeaders("", "tok", "")["Authorization"]);

            var r = p.ParseResponse(@"{""choices"":[{""message"":{""content"":null,""tool_calls"":[
                {""id"":""t1"",""type"":""function"",""function"":{""name"":""create_level"",""arguments"":""{\""name\"":\""L\""}""}}]},""finish_reason"":""tool_calls""}]}");
            Assert.Equal(StopReason.ToolUse, r.StopReason);
            // A null content with tool calls yields no text blocks rather than one empty block.
            Assert.Empty(r.TextBlocks);
            // The arguments string is parsed back into an input object, so both providers give
            // callers the same shape.
            Assert.Equal("L", r.ToolCalls[0]["input"].Value<string>("name"));
        }

        [Fact]
        public void ErrorBodies_BecomeErrors()
        {
            // An Anthropic error body becomes StopReason.Error, with the message taken from
            // error.message.
            var a = new AnthropicProvider().ParseResponse(@"{""type"":""error"",""error"":{""type"":""overloaded_error"",""message"":""Overloaded""}}");
            Assert.Equal(StopReason.Error, a.StopReason);
            Assert.Equal("Overloaded", a.ErrorMessage);
            var o = new OpenAIProvider().ParseResponse(@"{""error"":{""message"":""Bad key"",""type"":""invalid_request_error""}}");
            Assert.Equal("Bad key", o.ErrorMessage);
            // A body that is not JSON, and an empty body, also come back as Error results and do
            // not throw.
            Assert.Equal(StopReason.Error, new OpenAIProvider().ParseResponse("<html>").StopReason);
            Assert.Equal(StopReason.Error, new AnthropicProvider().ParseResponse("").StopReason);
        }
    }
}
