using Autodesk.Revit.UI;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace DorteRa.Revit.Core
{
    /// <summary>
    /// Marshals actions from background threads onto the Revit main thread.
    /// Must be initialized during plugin startup.
    /// </summary>
    public class RevitDispatcher : IExternalEventHandler
    {
        /// <summary>
        /// Work items wait here until Revit calls Execute; one Raise can drain many queued items in
        /// a single pass.
        /// </summary>
        private static readonly ConcurrentQueue<WorkItem> _queue = new();
        private static RevitDispatcher _instance;
        private static ExternalEvent _externalEvent;
        private static UIApplication _uiApp;

        public static void Initialize(UIControlledApplication app)
        {
            // Both the handler and the external event must exist before any Run or Post call,
            // since those raise the event unconditionally.
            _instance = new RevitDispatcher();
            _externalEvent = ExternalEvent.Create(_instance);
        }

        /// <summary>
        /// Execute a function on the Revit main thread and return its result.
        /// Blocks the calling thread until complete.
        /// </summary>
        public static T RunOnRevitThread<T>(Func<UIApplication, T> action)
        {
            var tcs = new TaskCompletionSource<T>();
            _queue.Enqueue(new WorkItem
            {
                Action = app =>
                {
                    try
                    {
                        var result = action(app);
                        // Handler exceptions are captured into the task, so .Result rethrows them
                        // to the caller wrapped in an AggregateException.
                        tcs.SetResult(result);
                    }
                    catch (Exception ex)
                    {
                        tcs.SetException(ex);
                    }
                },
                Tcs = null
            });
            _externalEvent.Raise();
            // Blocks until Execute runs the item. Calling this from the Revit main thread itself
            // would wait on work that can only run on that same thread.
            return tcs.Task.Result;
        }

        /// <summary>
        /// Execute an action on the Revit main thread (fire and forget).
        /// </summary>
        public static void PostToRevitThread(Action<UIApplication> action)
        {
            // Exceptions thrown here reach only the catch in Execute and are written to debug
            // output, never returned to the poster.
            _queue.Enqueue(new WorkItem { Action = action, Tcs = null });
            _externalEvent.Raise();
        }

        public void Execute(UIApplication app)
        {
            _uiApp = app;
            // Drains everything queued so far, including items added while earlier items are
            // running.
            while (_queue.TryDequeue(out var item))
            {
                try
                {
                    item.Action(app);
                }
                catch (Exception ex)
                {
                    // The action itself handles its own tcs; this is a safety net
                    System.Diagnostics.Debug.WriteLine($"[DorteRa] Dispatcher exception: {ex}");
                }
            }
        }

        public string GetName() => "DorteRa Dispatcher";

        private class WorkItem
        {
            public Action<UIApplication> Action;
            public TaskCompletionSource<object> Tcs;
        }
    }
}
