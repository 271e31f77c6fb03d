using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// A queue of enum tasks worked off one at a time by one named thread. A task equal to one
    /// already queued is not queued again, and the merge handler may fold a new task into a
    /// queued one.
    /// </summary>
    public class SimpleGenericEnumTTUD<T> where T : struct
    {
        public delegate bool EnqueueMergeEventHandler(T newItem, T queuedItem, out T replacementItem);

        public delegate void ExecuteTaskEventHandler(T item);

        public event ExecuteTaskEventHandler ExecuteTask;

        public event EnqueueMergeEventHandler EnqueueMergeHandler;

        private readonly string threadName;
        private readonly List<T> queue = new List<T>();
        private Thread thread;
        private bool running;

        public SimpleGenericEnumTTUD(string threadName)
        {
            this.threadName = threadName;
        }

        public AgentLog Logger { get; set; }

        public void Start()
        {
            lock (queue)
            {
                if (running)
                {
                    return;
                }
                running = true;
                thread = new Thread(Run);
                thread.Name = threadName;
                thread.IsBackground = true;
                thread.Start();
            }
        }

        /// <summary>
        /// Ends the thread once the task in hand, if any, is done; queued tasks stay queued.
        /// </summary>
        public void Stop()
        {
            Thread stopping;
            lock (queue)
            {
                running = false;
                stopping = thread;
                Monitor.PulseAll(queue);
            }
            if (stopping != null && stopping != Thread.CurrentThread)
            {
                stopping.Join(30 * 1000);
            }
        }

        /// <summary>
        /// Queues the item unless an equal item is queued; when the merge handler answers true for
        /// a queued item, that item is replaced by the handler's replacement instead.
        /// </summary>
        public void EnqueueMerge(T item)
        {
            lock (queue)
            {
                if (!queue.Contains(item))
                {
                    EnqueueMergeEventHandler merge = EnqueueMergeHandler;
                    int index = 0;
                    T replacement = item;
                    while (index < queue.Count && (merge == null || !merge(item, queue[index], out replacement)))
                    {
                        index++;
                    }
                    if (index < queue.Count)
                    {
                        queue[index] = replacement;
                    }
                    else
                    {
                        queue.Add(item);
                    }
                }
                Monitor.PulseAll(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                T item;
                lock (queue)
                {
                    while (running && queue.Count == 0)
                    {
                        Monitor.Wait(queue);
                    }
                    if (!running)
                    {
                        return;
                    }
                    item = queue[0];
                    queue.RemoveAt(0);
                }
                try
                {
                    ExecuteTaskEventHandler handler = ExecuteTask;
                    if (handler != null)
                    {
                        handler(item);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger != null && Logger.IsErrorEnabled)
                    {
                        Logger.Error(string.Format("Exception caught executing {0} in {1}:", item, threadName), ex);
                    }
                }
            }
        }
    }
}
