using System.IO;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorteRa.Revit.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorteRa.Tests
{
    /// <summary>
    /// What the host does for the add-in in tests: a Revit main thread running raised external
    /// events on a fresh sample project, the dispatcher initialised, and a clean settings home.
    /// </summary>
    public class RevitSession
    {
        private static readonly AutoResetEvent Signal = new AutoResetEvent(false);
        // One application whose active document each session replaces, so an event is always run
        // on the document of the session that raised it.
        private static readonly UIApplication Current = new UIApplication(SampleProject.Create());
        private static Thread _mainThread;

        /// <summary>Off while a test runs external events on its own UI thread instead.</summary>
        public static volatile bool Pump = true;

        public UIApplication App { get; }
        public Document Doc => App.ActiveUIDocument.Document;
        public ToolRegistry Registry { get; } = new ToolRegistry();

        public RevitSession()
        {
            ResetHome();
            App = Current;
            App.ActiveUIDocument = new UIDocument(SampleProject.Create());
            lock (Signal)
            {
                if (_mainThread != null) return;
                ExternalEvent.Raised += () => Signal.Set();
                RevitDispatcher.Initialize(new UIControlledApplication());
                _mainThread = new Thread(() =>
                {
                    while (true) { Signal.WaitOne(50); if (Pump) ExternalEvent.RunPending(Current); }
                }) { IsBackground = true, Name = "Revit main thread" };
                _mainThread.Start();
            }
        }

        /// <summary>The settings home (HOME from test.runsettings); never the user's own.</summary>
        public static string ResetHome(string settingsJson = null)
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!home.StartsWith(Path.GetTempPath().TrimEnd('/')) && !home.StartsWith("/tmp"))
                throw new InvalidOperationException("Tests must run with HOME in a temporary folder (tests/test.runsettings).");
            var dir = Path.Combine(home, ".dortera");
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            if (settingsJson != null)
            {
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "settings.json"), settingsJson);
            }
            return dir;
        }

        public ToolResult Run(string tool, object input = null) =>
            Registry.ExecuteTool(tool, input == null ? new JObject() : JObject.FromObject(input));

        /// <summary>Runs a tool that must succeed with a JSON message, and returns that JSON.</summary>
        public JObject Json(string tool, object input = null)
        {
            var r = Run(tool, input);
            Assert.True(r.Success, r.ToJson());
            return JObject.Parse(r.Message);
        }

        /// <summary>Runs a tool that must succeed, and returns the element it reports.</summary>
        public Element Created(string tool, object input)
        {
            var r = Run(tool, input);
            Assert.True(r.Success, r.ToJson());
            return Doc.GetElement(new ElementId(int.Parse(r.ElementId)));
        }
    }
}
