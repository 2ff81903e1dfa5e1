/*
 * Starts named foreground threads and lets the caller block until they have all finished. Each
 * thread gets its own ManualResetEvent, which is signalled in a finally block. WaitAll waits on
 * these events in start order, disposes each one and then clears the list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UpdaterLibrarySharedProject
{
    public class WaitTaskThreadHelper
    {
        /// <summary>
        /// Holds the events of threads started since the last WaitAll. List&lt;T&gt; is not
        /// synchronized, so StartThread and WaitAll need to be called from one thread.
        /// </summary>
        private List<ManualResetEvent> manualEvents = new List<ManualResetEvent>();

        public void StartThread(string name, Action<Object> action,Object stateObject)
        {
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            this.manualEvents.Add(manualEvent);
            // The work arrives as the WaitTaskThreadObject state. The event is set in finally so
            // that WaitAll still returns when the action throws; the exception itself is rethrown
            // on the worker thread, where nothing here catches it.
            Thread thread = new Thread(new ParameterizedThreadStart((Object o) => {
                WaitTaskThreadObject taskObject = o as WaitTaskThreadObject;
                try
                {
                    taskObject?.Action?.Invoke(taskObject.StateObject);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    taskObject?.ManualResetEvent.Set();
                }
            }));
            thread.Name = name;
            thread.Start(new WaitTaskThreadObject()
            {
                Name = name,
                StateObject = stateObject,
                Action = action,
                ManualResetEvent = manualEvent
            });
        }
        public void StartThread<T>(string name, Action<T> action, T stateObject= default(T))
        {
            // Casts the boxed state back to T; the parameterless overload below passes null as
            // state.
            StartThread(name, (Object o) => { action?.Invoke((T)o); },stateObject);
        }
        public void StartThread(string name, Action action)
        {
            StartThread(name, (Object o) => { action?.Invoke(); }, null);
        }

        public void WaitAll()
        {
            // Returns at once when no thread has been started. After the wait the list is cleared,
            // so the same helper can run another batch.
            if (manualEvents != null && manualEvents.Count > 0)
            {
                foreach (var manualEvent in manualEvents)
                {
                    manualEvent.WaitOne();
                    manualEvent.Dispose();
                }
                manualEvents.Clear();
            }
        }
    }
    public class WaitTaskThreadObject
    {
        public string Name { get; set; }
        public object StateObject { get; set; }
        public Action<object> Action { get; set; }
        public ManualResetEvent ManualResetEvent { get; set; }
    }
}
