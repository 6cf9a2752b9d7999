using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Autodesk.Revit.DB;
using DorteRa.Revit.Core;
using DorteRa.Revit.Http;
using DorteRa.Stubs.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorteRa.Tests
{
    // ── Chat turns through ModelBridge against the services stand-in ──
    public class ChatTests : IDisposable
    {
        /// <summary>
        /// A fresh session per test resets the settings home and gives a new sample project and
        /// tool registry.
        /// </summary>
        private readonly RevitSession _revit = new RevitSession();
        private ServiceStandIn _svc;
        private ModelBridge _bridge;
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Set by OnThinking(false), which marks the end of a turn; reset before each message so an
        /// earlier turn cannot satisfy the wait.
        /// </summary>
        private readonly ManualResetEventSlim _done = new ManualResetEventSlim();

        private void Start(string failModel = null)
        {
            _svc = new ServiceStandIn(ServiceStandIn.FreePort(), failModel);
            _svc.Start();
            // The bridge is built with no synchronization context current on the test thread,
            // unlike the WinForms thread in StartTests.
            SynchronizationContext.SetSynchronizationContext(null);
            // Callbacks may arrive from other threads, so each one appends under a lock; entries
            // keep arrival order for the First and Last checks below.
            _bridge = new ModelBridge(_revit.Registry)
            {
                OnThinking = t => { lock (_log) _log.Add("thinking:" + t); if (!t) _done.Set(); },
                OnAssistantMessage = m => { lock (_log) _log.Add("text:" + m); },
                OnToolResult = (n, ok, s) => { lock (_log) _log.Add("tool:" + n + ":" + ok); },
            };
        }

        /// <summary>Signs in at the stand-in as a browser would and returns the token it issued.</summary>
        internal static string SignIn(ServiceStandIn svc)
        {
            var json = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
            var session = JObject.Parse(DorteRaHttp.PostAsync(svc.BaseUrl + "/v1/auth/session", "{}", json).Result.Body);
            // Fetching auth_url plays the part of the user approving in the browser; the session
            // is not approved without it.
            Assert.True(DorteRaHttp.GetAsync(session.Value<string>("auth_url")).Result.Ok);
            // Polling the approved session returns the token under access_token.
            var poll = DorteRaHttp.GetAsync(svc.BaseUrl + "/v1/auth/poll?session=" + session["session_id"]).Result;
            return JObject.Parse(poll.Body).Value<string>("access_token");
        }

        private void Send(string model, string message, bool signedIn = true)
        {
            // Only the model and the chat URL are set; the other three arguments are empty
            // strings.
            _bridge.SetSettings("", model, "", "", _svc.BaseUrl + "/v1/chat");
            // Leaving signedIn false sends the turn with no token, which is how the 401 test gets
            // refused.
            if (signedIn) _bridge.SetAccessToken(SignIn(_svc));
            _done.Reset();
            _bridge.SendMessage(message);
            // The turn is bounded at 30 seconds so a stalled bridge fails the test instead of
            // hanging the run.
            Assert.True(_done.Wait(TimeSpan.FromSeconds(30)), "turn did not end");
        }

        /// <summary>
        /// `_svc` stays null if a test fails before Start runs.
        /// </summary>
        public void Dispose() => _svc?.Dispose();

        /// <summary>
        /// One model name in each vendor's naming style, so both request paths are exercised.
        /// </summary>
        [Theory]
        [InlineData("gpt-5-mini")]
        [InlineData("claude-sonnet-4-6")]
        public void ToolLines_CreateElements_AndReportBack(string model)
        {
            Start();
            Send(model, "create_level {\"name\":\"Roof Deck\",\"elevation\":9}\n" +
                        "create_wall {\"start_x\":0,\"start_y\":0,\"end_x\":5,\"end_y\":0}");

            // Thinking turns on before anything else and off after everything else, so it brackets
            // the whole turn.
            Assert.Equal("thinking:True", _log.First());
            Assert.Equal("thinking:False", _log.Last());
            Assert.Contains("tool:create_level:True", _log);
            Assert.Contains("tool:create_wall:True", _log);
            Assert.Contains(_log, l => l.StartsWith("text:") && l.Contains("Wall created"));
            Assert.Contains(new FilteredElementCollector(_revit.Doc).OfClass(typeof(Level)), l => l.Name == "Roof Deck");
            // Exactly one wall instance; WhereElementIsNotElementType keeps wall types out of the
            // count.
            Assert.Equal(1, new FilteredElementCollector(_revit.Doc).OfCategory(BuiltInCategory.OST_Walls).WhereElementIsNotElementType().GetElementCount());
            Assert.Equal(model, _svc.LastChatRequest.Value<string>("model"));
        }

        [Fact]
        public void Attachments_ReachTheModel()
        {
            Start();
            _bridge.SetSettings("", "gpt-5-mini", "", "", _svc.BaseUrl + "/v1/chat");
            _bridge.SetAccessToken(SignIn(_svc));
            _bridge.SendMessageWithAttachments("what is this", JArray.Parse(
                @"[{""media_type"":""image/png"",""data"":""iVBORw0KGgo=""},{""media_type"":""application/pdf"",""data"":""JVBERi0=""}]"));
            Assert.True(_done.Wait(TimeSpan.FromSeconds(30)));
            Assert.Contains(_log, l => l.Contains("1 image") && l.Contains("1 document"));
        }

        [Fact]
        public void FailingModel_IsRetriedOnce_ThenEscalated()
        {
            Start(failModel: "gpt-5-mini");
            Send("gpt-5-mini", "hello");
            // Three requests: the failing model, one retry of it, then one to the model it
            // escalates to.
            Assert.Equal(3, _svc.ChatRequests);
            Assert.Equal("claude-sonnet-4-6", _svc.LastChatRequest.Value<string>("model"));
            Assert.Contains(_log, l => l.StartsWith("text:You said"));
        }

        [Fact]
        public void WithoutKeyOrToken_401_IsShown_AndNotEscalated()
        {
            Start();
            Send("gpt-5-mini", "hello", signedIn: false);
            // Two requests: the refused one and a single retry, with no escalation to another
            // model.
            Assert.Equal(2, _svc.ChatRequests);
            // The error text follows "thinking off" in the same callback batch.
            SpinWait.SpinUntil(() => { lock (_log) return _log.Last().StartsWith("text:"); }, 5000);
            Assert.StartsWith("text:⚠ Network error: HTTP 401", _log.Last());
        }

        [Fact]
        public void ClearHistory_SendsOnlyTheNewMessage()
        {
            Start();
            Send("gpt-5-mini", "first");
            _bridge.ClearHistory();
            _done.Reset();
            _bridge.SendMessage("second");
            Assert.True(_done.Wait(TimeSpan.FromSeconds(30)));
            var messages = (JArray)_svc.LastChatRequest["messages"];
            // After ClearHistory the request holds two messages; the one at index 1 is "second",
            // so "first" and its reply are gone.
            Assert.Equal(2, messages.Count);
            Assert.Equal("second", messages[1].Value<string>("content"));
        }
    }
}
