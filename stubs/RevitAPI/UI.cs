// Stand-in for Revit's API (Autodesk.Revit.UI): only the types and members DorteRa calls, plus a
// plain way for a host program or a test to run Revit's main thread (ExternalEvent.RunPending).
using System.Collections.Concurrent;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public enum ExternalEventRequest { Accepted, Pending, Denied, TimedOut }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalEventHandler
    {
        void Execute(UIApplication app);
        string GetName();
    }

    public class ExternalCommandData
    {
        public UIApplication Application { get; set; }
    }

    public class UIApplication
    {
        public UIApplication(Document document) { ActiveUIDocument = new UIDocument(document); }
        public UIDocument ActiveUIDocument { get; set; }
    }

    public class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public Autodesk.Revit.UI.Selection.Selection Selection { get; } = new Autodesk.Revit.UI.Selection.Selection();

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.IsTemplate)
                    throw new InvalidOperationException("A view template cannot be made active.");
                Document.ActiveView = value;
            }
        }
    }

    /// <summary>What the host hands to IExternalApplication.OnStartup: the ribbon panels it shows.</summary>
    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    public class RibbonPanel
    {
        public RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        public List<PushButtonData> Items { get; } = new List<PushButtonData>();

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            // Any item data other than PushButtonData throws InvalidCastException here, whereas
            // Revit's AddItem also accepts other RibbonItemData kinds such as pulldown and split
            // button data.
            Items.Add((PushButtonData)itemData);
            // The returned button carries only the name, and the data's ToolTip is not copied onto
            // it, while the item Revit returns reflects the data it was built from.
            return new PushButton { Name = itemData.Name };
        }
    }

    public abstract class RibbonItemData
    {
        public string Name { get; protected set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name; Text = text; AssemblyName = assemblyName; ClassName = className;
        }
        public string AssemblyName { get; }
        public string ClassName { get; }
    }

    public class RibbonItem
    {
        public string Name { get; set; }
        public string ToolTip { get; set; }
    }

    public class PushButton : RibbonItem { }

    /// <summary>
    /// As in Revit, Raise returns at once; the handler's Execute runs later on the host's main
    /// thread, which calls RunPending (the stand-in host does so when Raised fires).
    /// </summary>
    public class ExternalEvent
    {
        private static readonly ConcurrentQueue<ExternalEvent> Queue = new ConcurrentQueue<ExternalEvent>();
        private readonly IExternalEventHandler _handler;

        /// <summary>Fired on the raising thread whenever an event is raised.</summary>
        public static event Action Raised;

        private ExternalEvent(IExternalEventHandler handler) { _handler = handler; }

        public static ExternalEvent Create(IExternalEventHandler handler) => new ExternalEvent(handler);

        public ExternalEventRequest Raise()
        {
            // Every call queues the event again and answers Accepted, so raising it twice before
            // RunPending runs the handler twice; Revit instead answers Pending for an event that
            // is already waiting and runs it once.
            Queue.Enqueue(this);
            Raised?.Invoke();
            return ExternalEventRequest.Accepted;
        }

        /// <summary>Runs every raised event's handler on the calling (main) thread; returns how many ran.</summary>
        public static int RunPending(UIApplication app)
        {
            int n = 0;
            while (Queue.TryDequeue(out var ev))
            {
                ev._handler.Execute(app);
                n++;
            }
            return n;
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private ICollection<ElementId> _ids = new List<ElementId>();
        public ICollection<ElementId> GetElementIds() => new List<ElementId>(_ids);
        public void SetElementIds(ICollection<ElementId> elementIds) => _ids = new List<ElementId>(elementIds);
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual, ReadOnly }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}
