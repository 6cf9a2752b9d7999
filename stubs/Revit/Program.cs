// Stand-in for the Revit program, for local runs only. It does Revit's part and no more: opens the
// Revit API stand-in's sample project, loads the application add-ins of one .addin manifest and
// calls their OnStartup on its main (UI) thread, shows the ribbon buttons they add and the
// document's elements, runs a button's command as Revit would, and runs raised external events on
// the main thread.
//   mono Revit.exe [path/to/DorteRa.addin]   (default: src/bin/Debug/net48/DorteRa.addin)
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DorteRa.Stubs.Revit
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var manifest = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../src/bin/Debug/net48/DorteRa.addin"));
            var uiApp = new UIApplication(SampleProject.Create());
            var ribbon = new UIControlledApplication();

            var apps = new List<IExternalApplication>();
            foreach (var addIn in XDocument.Load(manifest).Root.Elements("AddIn")
                         .Where(a => (string)a.Attribute("Type") == "Application"))
            {
                var dll = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
                var app = (IExternalApplication)Assembly.LoadFrom(dll).CreateInstance((string)addIn.Element("FullClassName"));
                if (app.OnStartup(ribbon) == Result.Succeeded) apps.Add(app);
                else MessageBox.Show("OnStartup failed: " + (string)addIn.Element("Name"), "Revit");
            }

            Application.Run(new RevitWindow(uiApp, ribbon));
            foreach (var app in apps) app.OnShutdown(ribbon);
        }
    }

    /// <summary>Revit's main window: the ribbon's buttons above the open document's elements.</summary>
    public class RevitWindow : Form
    {
        private readonly UIApplication _uiApp;
        private readonly ListView _elements = new ListView
        {
            View = System.Windows.Forms.View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill,
        };
        private bool _refreshing;

        public RevitWindow(UIApplication uiApp, UIControlledApplication ribbon)
        {
            _uiApp = uiApp;
            Text = "Revit (stand-in) - sample project";
            Size = new System.Drawing.Size(820, 560);

            var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
            foreach (var panel in ribbon.Panels)
            {
                strip.Items.Add(new ToolStripLabel(panel.Name + ":"));
                foreach (var item in panel.Items)
                {
                    var b = item;
                    strip.Items.Add(new ToolStripButton(b.Text, null, (s, e) => RunCommand(b)) { ToolTipText = b.ToolTip });
                }
                strip.Items.Add(new ToolStripSeparator());
            }

            _elements.Columns.Add("Id", 70);
            _elements.Columns.Add("Category", 140);
            _elements.Columns.Add("Name", 220);
            _elements.Columns.Add("Level / location", 340);
            _elements.SelectedIndexChanged += (s, e) =>
            {
                if (_refreshing) return;
                _uiApp.ActiveUIDocument.Selection.SetElementIds(
                    _elements.SelectedItems.Cast<ListViewItem>().Select(i => (ElementId)i.Tag).ToList());
            };
            Controls.AddRange(new Control[] { _elements, strip });
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Raise may come from any thread; the handlers run here, on the main thread.
            ExternalEvent.Raised += () => BeginInvoke((Action)RunEvents);
            RunEvents();
        }

        private void RunEvents()
        {
            ExternalEvent.RunPending(_uiApp);
            RefreshElements();
        }

        private void RunCommand(PushButtonData item)
        {
            try
            {
                var command = (IExternalCommand)Assembly.LoadFrom(item.AssemblyName).CreateInstance(item.ClassName);
                string message = "";
                // Elements a failing command adds to this set are not highlighted here, unlike
                // Revit, which highlights them.
                if (command.Execute(new ExternalCommandData { Application = _uiApp }, ref message, new ElementSet()) == Result.Failed)
                    MessageBox.Show(this, message, item.Text);
            }
            catch (Exception ex) { MessageBox.Show(this, ex.ToString(), item.Text); }
        }

        private void RefreshElements()
        {
            var doc = _uiApp.ActiveUIDocument.Document;
            var selected = new HashSet<string>(_uiApp.ActiveUIDocument.Selection.GetElementIds().Select(id => id.ToString()));
            _refreshing = true;
            _elements.BeginUpdate();
            _elements.Items.Clear();
            foreach (var el in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var level = el.LevelId == null ? null : (doc.GetElement(el.LevelId) as Level)?.Name;
                var row = new ListViewItem(new[] { el.Id.ToString(), el.Category?.Name ?? "", el.Name ?? "", level ?? Where(el.Location) })
                {
                    Tag = el.Id,
                    Selected = selected.Contains(el.Id.ToString()),
                };
                _elements.Items.Add(row);
            }
            _elements.EndUpdate();
            _refreshing = false;
        }

        private static string Where(Location location)
        {
            if (location is LocationPoint p) return Xyz(p.Point);
            if (location is LocationCurve c) return Xyz(c.Curve.GetEndPoint(0)) + " - " + Xyz(c.Curve.GetEndPoint(1));
            return "";
        }

        private static string Xyz(XYZ p) => $"({p.X:0.##}, {p.Y:0.##}, {p.Z:0.##}) ft";
    }
}
