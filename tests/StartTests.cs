/*
 * Runs the add-in as Revit would: App.OnStartup fills a ribbon, the button's command is created by
 * reflection, the chat window opens, signs in from a stored token, and a typed message creates a
 * level. The test drives this on its own STA thread running a WinForms message loop that also runs
 * raised external events, and turns the background pump of RevitSession off meanwhile so no other
 * thread runs them. Drive runs on that loop; its failure is captured there and rethrown on the
 * test thread once the loop exits.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRa.Revit;
using DorteRa.Stubs.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorteRa.Tests
{
    // ── The start: Revit loads the add-in, its button opens the chat, a message builds a level ──
    public class StartTests : IDisposable
    {
        private readonly RevitSession _revit = new RevitSession();
        private readonly ServiceStandIn _svc = new ServiceStandIn(ServiceStandIn.FreePort());

        public void Dispose() => _svc.Dispose();

        [Fact]
        public void RibbonButton_OpensChat_WhoseMessageCreatesALevel()
        {
            _svc.Start();
            // Signed in before Revit starts, so App's CheckStoredToken finds and validates the token.
            RevitSession.ResetHome(new JObject
            {
                ["proxyUrl"] = _svc.BaseUrl + "/v1/chat",
                ["access_token"] = ChatTests.SignIn(_svc),
                ["user_email"] = "user@example.com",
            }.ToString());

            // Written by the UI thread's continuation and read after Join.
            Exception failure = null;
            var ui = new Thread(() =>
            {
                // Revit's main thread: a WinForms message loop that also runs raised external events.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                var host = new Form();
                // Reading Handle creates the window handle, which BeginInvoke requires.
                _ = host.Handle;
                // Raised events are posted onto this loop, so RunPending runs on the same thread
                // as the chat window.
                Action raised = () => host.BeginInvoke((Action)(() => ExternalEvent.RunPending(_revit.App)));
                ExternalEvent.Raised += raised;
                // The continuation runs on the UI context: it records the failure, disposes the
                // window and ends the message loop.
                Drive().ContinueWith(t =>
                {
                    failure = t.Exception?.InnerException;
                    ChatWindow.Instance?.Dispose();
                    Application.ExitThread();
                }, TaskScheduler.FromCurrentSynchronizationContext());
                Application.Run();
                // Unsubscribed so later raises are not posted to this form once its loop has
                // ended.
                ExternalEvent.Raised -= raised;
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            // Without this, the background main thread would also run pending events, off the UI
            // thread.
            RevitSession.Pump = false;
            try
            {
                ui.Start();
                Assert.True(ui.Join(TimeSpan.FromSeconds(90)), "the start did not finish within 90 s");
            }
            finally { RevitSession.Pump = true; }
            // Rethrowing through ExceptionDispatchInfo keeps the UI thread's stack trace.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private async Task Drive()
        {
            var ribbon = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new App().OnStartup(ribbon));
            // There must be exactly one panel named DorteRa, holding exactly one item.
            var button = Assert.Single(Assert.Single(ribbon.Panels, p => p.Name == "DorteRa").Items);

            // As Revit runs a button: the command class from the button's assembly.
            var command = (IExternalCommand)Assembly.LoadFrom(button.AssemblyName).CreateInstance(button.ClassName);
            string message = "";
            Assert.Equal(Result.Succeeded,
                command.Execute(new ExternalCommandData { Application = _revit.App }, ref message, new ElementSet()));
            var window = ChatWindow.Instance;
            Assert.True(window.Visible);

            // The button reading "Sign out" shows that the stored token was validated.
            await Until(() => window.AccountButton.Text == "Sign out", "sign-in from the stored token", window);
            window.Input.Text = "create_level {\"name\":\"L9\",\"elevation\":9}";
            window.SendButton.PerformClick();
            // The model's final text line ends the wait; the tool result line is checked after it.
            await Until(() => window.Transcript.Text.Contains("DorteRa: create_level:"), "the model's final text", window);

            Assert.Contains("✓ create_level: Created", window.Transcript.Text);
            Assert.Contains(new FilteredElementCollector(_revit.Doc).OfClass(typeof(Level)), l => l.Name == "L9");
        }

        /// <summary>
        /// Polls every 50 ms with await instead of blocking, so the message loop keeps running
        /// events while it waits; on timeout the transcript goes into the message.
        /// </summary>
        private static async Task Until(Func<bool> done, string what, ChatWindow window)
        {
            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("No " + what + ". Transcript:\n" + window.Transcript.Text);
                await Task.Delay(50);
            }
        }
    }
}
