/*
 * Runs each queued task on one dedicated background thread in the order it was queued, so tasks on
 * this scheduler never overlap. QueueTask appends to the shared list under its lock and wakes the
 * thread. The thread takes the head of the list, runs it outside the lock, and repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NLog;

namespace CYTEREX.Util
{
	public class SingleThreadTaskScheduler : TaskScheduler
	{
		static readonly Logger Log = LogManager.GetCurrentClassLogger();

		readonly string name;
		readonly Thread thread;

		public SingleThreadTaskScheduler(string name)
		{
			this.name = name;
			thread = new Thread(RunExecutorThread) {Name = "SingleThreadTaskScheduler(" + name + ")", IsBackground = true};
			thread.Start();
		}

		readonly List<Task> tasks = new List<Task>();

		void RunExecutorThread()
		{
			try
			{
				while (true)
				{
					Task task;
					lock (tasks)
					{
						while (tasks.Count == 0)
						{
							// The one-second timeout only re-checks the queue; PulseAll in
							// QueueTask normally wakes the thread sooner.
							Monitor.Wait(tasks, 1000);
						}

						task = tasks[0];
						tasks.RemoveAt(0);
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
			finally
			{
				Log.Info("Scheduler {0} ended", name);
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
				tasks.Add(task);
				Monitor.PulseAll(tasks);
			}
		}

		protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
		{
			// Inlining is refused on other threads so that tasks run only on the scheduler's
			// thread.
			if (Thread.CurrentThread != thread)
			{
				// Execute in our own thread please
				return false;
			}

			if (!TryExecuteTask(task)) return false;
			if (taskWasPreviouslyQueued)
			{
				lock (tasks)
				{
					tasks.Remove(task);
				}
			}

			return true;
		}
	}
}
