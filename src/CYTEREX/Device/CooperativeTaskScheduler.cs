/*
 * A TaskScheduler that never runs anything on its own. Queued tasks wait in a locked FIFO until
 * some thread calls PollAndExecuteTask or ExecuteTasks, and they then run on that calling thread.
 * ScannerDeviceManager's device thread is that caller, so work started through a TaskFactory on
 * this scheduler runs there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace CYTEREX.Device
{
    public class CooperativeTaskScheduler : TaskScheduler
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        private readonly Queue<Task> tasks = new Queue<Task>();

        /// <summary>
        /// Runs at most one task. It waits up to timeoutMs if the queue is empty and returns if it
        /// is still empty. Otherwise it dequeues under the lock and executes outside it, so the
        /// task can queue further work without deadlocking.
        /// </summary>
        public void PollAndExecuteTask(int timeoutMs)
        {
            Task task;
            lock (tasks)
            {
                if (tasks.Count == 0)
                {
                    Monitor.Wait(tasks, timeoutMs);
                }

                if (tasks.Count > 0)
                {
                    task = tasks.Dequeue();
                }
                else
                {
                    return;
                }
            }
            try
            {
                TryExecuteTask(task);
            }
            catch (Exception e)
            {
                Log.Error(e, "TryExecuteTask failed");
            }
        }

        /// <summary>
        /// Waits once, up to timeoutMs, for a first task, then drains the queue, including tasks
        /// queued while it runs, and returns as soon as the queue is empty. With nothing queued it
        /// returns after about timeoutMs.
        /// </summary>
        public void ExecuteTasks(int timeoutMs)
        {
            lock (tasks)
            {
                if (tasks.Count == 0)
                {
                    Monitor.Wait(tasks, timeoutMs);
                }
            }
            while (true)
            {
                Task task;
                lock (tasks)
                {
                    if (tasks.Count == 0)
                    {
                        return;
                    }
                    task = tasks.Dequeue();
                }

                try
                {
                    TryExecuteTask(task);
                }
                catch (Exception e)
                {
                    Log.Error(e, "TryExecuteTask failed");
                }
            }
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (tasks)
            {
                return tasks.ToList();
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (tasks)
            {
                tasks.Enqueue(task);
                // Wakes any thread blocked in Monitor.Wait inside either execute method, so it
                // does not sit out its full timeout.
                Monitor.PulseAll(tasks);
            }
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            // Refusing inline execution keeps every task on the polling thread, even when another
            // thread waits on the task.
            return false;
        }
    }
}
