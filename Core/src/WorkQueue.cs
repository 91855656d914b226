/*
 * Runs a dedicated thread that repeatedly takes the pending batch of WorkItems from its queue and
 * executes them in order. Callers enqueue through ScheduleTask in one of three ways: optionally
 * blocking until their item has run, after a delay through a one-shot timer, or as a background
 * task whose completion is posted back to the work thread. Queue state lives in a static
 * dictionary keyed by managed thread id and shared by every instance. Two mutexes let other
 * threads hold the loop between batches while they read that state. Nothing is queued before Start
 * or after Stop.
 */
using System;
using System.Collections.Concurrent;

namespace Core
{
	public delegate bool AbandonWait();
	public delegate void AdapterChangeEventCallback();

	/// <summary>
	/// A WorkThread owns at most one running thread at a time; after Stop has finished it can be
	/// started again, which registers a fresh ThreadData under the new thread's id.
	/// </summary>
	public class WorkThread
	{
		/// <summary>
		/// Lifecycle of a WorkItem: queuedInWaiting when created, queuedInToProcesss once dequeued
		/// into a batch, processing while its action runs, completed after it returns. An item
		/// skipped because the thread stopped keeps queuedInToProcesss, and one whose action throws
		/// stays processing.
		/// </summary>
		public enum workItemStatus
		{
			queuedInWaiting,
			queuedInToProcesss,
			processing,
			completed
		}

		/// <summary>
		/// State one work thread shares with inspecting threads: the pending queue, the batch
		/// currently being run, and the two mutexes guarding both. ThreadProc creates the mutexes
		/// on the work thread itself and sets them to null when it exits.
		/// </summary>
		public class ThreadData
		{
			/// <summary>
			/// Held by an inspecting thread to keep the work thread from starting its next batch;
			/// the work thread only takes it and releases it at once at the top of each loop pass.
			/// </summary>
			private System.Threading.Mutex _requestThreadProcStall;
			/// <summary>
			/// Owned by the work thread from the moment it dequeues until its batch has run, so an
			/// inspector that acquires it knows taskQueue and actions are not changing under it.
			/// </summary>
			private System.Threading.Mutex _threadProcProcessing;
			/// <summary>
			/// The batch most recently dequeued; it starts as an empty array so readers can
			/// enumerate it before the first batch arrives.
			/// </summary>
			private WorkItem[] _actions =null;
			/// <summary>
			/// Items waiting for the next batch; inspectors enumerate it while holding the mutexes.
			/// </summary>
			private BlockingQueue<WorkItem> _taskQueue = null;
			private bool _forceOutput;
			private bool _breakOnExit;

			public System.Threading.Mutex requestThreadProcStall
			{
				get
				{
					return _requestThreadProcStall;
				}

				set
				{
					_requestThreadProcStall = value;
				}
			}

			public System.Threading.Mutex threadProcProcessing
			{
				get
				{
					return _threadProcProcessing;
				}

				set
				{
					_threadProcProcessing = value;
				}
			}

			public WorkItem[] actions
			{
				get
				{
					return _actions;
				}

				set
				{
					_actions = value;
				}
			}

			public BlockingQueue<WorkItem> taskQueue
			{
				get
				{
					return _taskQueue;
				}

				set
				{
					_taskQueue = value;
				}
			}

			public bool forceOutput
			{
				get
				{
					return _forceOutput;
				}

				set
				{
					_forceOutput = value;
				}
			}

			public bool breakOnExit
			{
				get
				{
					return _breakOnExit;
				}

				set
				{
					_breakOnExit = value;
				}
			}
		}

		/// <summary>
		/// Static, so every WorkThread in the process registers here; IsTaskInQueue and
		/// GetQueuesAsJSON therefore see all work threads, not just their own.
		/// </summary>
		private static ConcurrentDictionary<int, ThreadData> ThreadDataByID = new ConcurrentDictionary<int, ThreadData>();
		/// <summary>
		/// These flags are static and shared by all instances; forceOutput and
		/// forceOutputAllThreads are always tested together, and either one promotes Trace and
		/// Verbose messages to Debug.
		/// </summary>
		private static bool breakOnExit = false;
		private static bool forceOutput = false;
		private static bool forceOutputAllThreads = false;
		private static bool breakOnExitAllThreads = false;


		/// <summary>
		/// A frequently used wrapper to hold some delegates (Action) that must be
		/// executed on the <see cref="WorkThread"/>
		/// </summary>
		public class WorkItem
		{
			public System.Action action
			{
				get
				{
					return _action;
				}

				set
				{
					_action = value;
				}
			}

			public object objectLock
			{
				get
				{
					return _objectLock;
				}

				set
				{
					_objectLock = value;
				}
			}

			public string name
			{
				get
				{
					return _name;
				}

				set
				{
					_name = value;
				}
			}

			public Guid guid
			{
				get
				{
					return _guid;
				}

				set
				{
					_guid = value;
				}
			}

			public DateTime timestamp
			{
				get
				{
					return _timestamp;
				}

				set
				{
					_timestamp = value;
				}
			}
			public workItemStatus status
			{
				get
				{
					return _status;
				}

				set
				{
					_status = value;
				}
			}

			private System.Action _action;
			/// <summary>
			/// Non-null only for callers waiting on completion; ThreadProc pulses it after the item
			/// has been handled, or at shutdown if it never ran.
			/// </summary>
			private object _objectLock;
			private string _name;
			private Guid _guid;
			private DateTime _timestamp ;

			private workItemStatus _status;



			public WorkItem(System.Action _action, object _objectLock, string _name)
			{
				this.action = _action;
				this.objectLock = _objectLock;
				this.name = _name;
				this.guid = Guid.NewGuid();
				this.timestamp = DateTime.Now;
				this.status = workItemStatus.queuedInWaiting;
			}

			/// <summary>
			/// Leaves action, lock and name for an object initializer to fill; status keeps its
			/// default value, the first enum member queuedInWaiting.
			/// </summary>
			public WorkItem()
			{
				this.guid = Guid.NewGuid();
				this.timestamp = DateTime.Now;
			}
		}

		/// <summary>
		/// A delay Timer with extra management parameters 
		/// </summary>
		private class DelayTaskTimer : ManagedTimer
		{
			public Guid guid;
			public DateTime timestamp;

			public DelayTaskTimer() : base()
			{
				this.guid = Guid.NewGuid();
				this.timestamp = DateTime.Now;
			}
			public DelayTaskTimer(double delayMillis) : base(delayMillis)
			{
				this.guid = Guid.NewGuid();
				this.timestamp = DateTime.Now;
			}
			public System.Action Task { get; set; }
			public string TaskName { get; set; }
			/// <summary>
			/// Carried until the timer fires, so the duplicate-name check runs when the delay has
			/// passed rather than when the task was requested.
			/// </summary>
			public bool OnlyScheduleIfNoneAlreadyInQueues { get; set; }
		}

		/// <summary>
		/// May be null; every log call is guarded by a null check, so the class works without
		/// logging.
		/// </summary>
		private readonly ILogging _logger;

		/// <summary>
		/// Name of the thread
		/// </summary>
		private readonly string _name;

		/// <summary>
		/// Whether the thread has been stopped.
		/// </summary>
		private volatile bool _stop = true;
		/// <summary>
		///  sharing threads to delegate one time background actions
		/// </summary>
		private readonly System.Collections.Generic.HashSet<System.Threading.Thread> _backgroundThreads = new System.Collections.Generic.HashSet<System.Threading.Thread>();

		/// <summary>
		/// Lock object for the thread.
		/// </summary>
		private readonly object _lock = new object();

		/// <summary>
		/// The thread
		/// </summary>
		private System.Threading.Thread _thread;

		/// <summary>
		/// A collection of "Timer" actions that are executed after a certain
		/// amount of delay, it wraps a Thread Creation
		/// </summary>
		private readonly System.Collections.Generic.HashSet<DelayTaskTimer> _delayedTasks =
			new System.Collections.Generic.HashSet<DelayTaskTimer>();

		/// <summary>
		/// Whether is alive.
		/// </summary>
		public bool IsAlive
		{
			get
			{
				lock (_lock)
				{
					return _thread != null && _thread.IsAlive;
				}
			}
		}
	

		public int WorkThreadId
		{
			get
			{
				lock (_lock)
				{
					// Reports -1 before the first Start; after the thread ends it still reports
					// the ended thread's id, since _thread is never cleared.
					return
						_thread == null
							? -1
							: _thread.ManagedThreadId;
				}
			}
		}

		/// <summary>
		/// Initializes or WorkThread with the given <paramref name="name"/>
		/// </summary>
		/// <param name="name">Name of the work thread.</param>
		public WorkThread(ILogging logger, string name)
		{
			_name = name;
			_logger = logger;
		}

		/// <summary>
		/// Name of the thread.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Waits for the thread to finish.
		/// </summary>
		public void Join()
		{
			// Holds _lock for the whole join, so IsAlive and WorkThreadId callers block until the
			// thread ends; returns at once if Start was never called.
			lock (_lock)
			{
				if (_thread != null)
				{
					_thread.Join();
				}
			}
		}

		/// <summary>
		/// Starts this instance.
		/// </summary>
		/// <exception cref="System.InvalidOperationException">
		/// Attempting to start the same thread multiple times!
		/// </exception>
		public void Start()
		{
			Start(initialTask: null);
		}

		/// <summary>
		/// Starts this instance.
		/// </summary>
		/// <param name="initialTask">Action to perform when thread is starting</param>
		/// <exception cref="System.InvalidOperationException">
		/// Attempting to start the same thread multiple times!
		/// </exception>
		public void Start(System.Action initialTask)
		{
			// _stop starts true and is set back to true only by the cleanup item queued by Stop,
			// so Start throws while the thread runs and until that cleanup has executed.
			if (!_stop)
			{
				throw new System.InvalidOperationException(
				  "This thread has already been started.");
			}

			_stop = false;

			lock (_lock)
			{
				// A Thread gets its ManagedThreadId when constructed, so the ThreadData can be
				// registered under that id before the thread starts, and ThreadProc finds it by
				// the same key.
				_thread = new System.Threading.Thread(this.ThreadProc);
				ThreadData threadData = new ThreadData();
				ThreadDataByID[_thread.ManagedThreadId] = threadData;

				// An empty batch lets IsTaskInQueue and GetQueuesAsJSON enumerate actions before
				// the first dequeue.
				threadData.actions = new WorkItem[0];

				threadData.taskQueue = new BlockingQueue<WorkItem>(
				  capacity: 10, logger: _logger);
				if (initialTask != null)
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: scheduling task 'initial task'", new object[] { _name});
						}
						else
						{
							_logger.LogTrace("{0}: scheduling task 'initial task'", new object[] { _name });
						}
					}
					// Queued before the thread starts, so the initial task is the first item of
					// the first batch.
					threadData.taskQueue.BlockingEnqueue(new WorkItem()
					{
						action = initialTask,
						objectLock = null,
						name = "initial task"
					});
				}

				// ThreadProc is started without an argument, so its data parameter is null.
				_thread.Start();

			}

			if (_logger != null)
			{

				if (forceOutput || forceOutputAllThreads)
				{
					_logger.LogDebug("{0}:  WORKTHREAD STARTED {1} Now",
					new object[] { _thread.ManagedThreadId.ToString(), ThreadDataByID.Count });
				}
			}
		}

		/// <summary>
		/// Stops this instance, if a <paramref name="cleanupTask"/> is provided,
		/// with the given action as cleanup after complete stop of the thread
		/// </summary>
		/// <param name="cleanupTask">Cleanup task to perform after
		/// thread is stopped.</param>
		public void Stop(System.Action cleanupTask)
		{

			if (_logger != null)
			{
				if (forceOutput || forceOutputAllThreads)
				{
					_logger.LogDebug("{0}: STOPPING WORKTHREAD - {1} after this",
					new object[] { _thread.ManagedThreadId, ThreadDataByID.Count - 1});
				}
			}

            // Runs on the work thread as an ordinary item: cleanup first, then _stop makes the
            // loop skip the rest of its batch and exit, then background threads are joined. Their
            // completion items find _stop set and are dropped instead of queued, so the joins do
            // not wait on the work thread.
            System.Action fullTask = () =>
            {
                if (cleanupTask != null)
                {
                    cleanupTask();
                }
                _stop = true;

                foreach (System.Threading.Thread t in _backgroundThreads)
                {
                    t.Join();
                }
            };
            // Waits for completion, so Stop blocks until the cleanup has run; called from the work
            // thread itself it throws InvalidOperationException from ScheduleTask. If the thread
            // is already stopped nothing is queued and Stop does not wait.
            ScheduleTask(fullTask, "cleanup", true);

			try
			{
				// The indexer throws KeyNotFoundException when the entry is already gone, which is
				// logged; otherwise TryRemove drops the entry so the thread no longer appears in
				// queue reports.
				ThreadData threadData = ThreadDataByID[_thread.ManagedThreadId];
				ThreadDataByID.TryRemove(_thread.ManagedThreadId, out threadData);
			}
			catch (System.Collections.Generic.KeyNotFoundException)
			{

				if (_logger != null) 
				{
					_logger.LogWarn("Unable to find {0} in dictionary in Stop of WorkThread.cs", new object[] { _thread.ManagedThreadId });
				}
				
			}
		}



		/// <summary>
		/// Stops this instance.
		/// </summary>
		public void Stop()
			{ Stop(cleanupTask:null); }


		public void ScheduleTask(System.Action task, string taskName)
		{
			ScheduleTask(task, taskName, false);
		}

		/// <summary>
		/// Schedules the task
		/// </summary>
		/// <param name="task">Task to run on this thread</param>
		/// <param name="taskName">Name of the task</param>
		/// <param name="waitForCompletion">
		/// Whether to wait for the task to complete
		/// </param>
		public void ScheduleTask(System.Action task,
			string taskName,
			bool waitForCompletion)
		{
			ScheduleTask(task, taskName, waitForCompletion, false);
		}

		/// <summary>
		/// Schedules the task
		/// </summary>
		/// <param name="task">Task to run on this thread</param>
		/// <param name="taskName">Name of the task</param>
		/// <param name="waitForCompletion">
		/// Whether to wait for the task to complete
		/// </param>
		public void ScheduleTask(System.Action task,
			string taskName,
			bool waitForCompletion, bool onlyScheduleIfNoneAlreadyInQueues)
		{

			// Once stopped, every overload silently drops the task, and waiting calls return at
			// once without running it.
			if (_stop)
				return;


			int myThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

			// The calling thread may be any thread; the lookup uses this instance's work thread
			// id.
			ThreadData threadData = ThreadDataByID[_thread.ManagedThreadId];
			
			// Duplicate check: the task is dropped if a same-named item is still in taskQueue,
			// whatever its status, or is in actions and not yet completed. An outside caller gets
			// the processing mutex only between batches, so it mostly sees completed actions and
			// only the queue matters. Called from an item of the running batch, it can also see a
			// running 'refresh' or a later 'refresh' in queuedInToProcesss and drop the new one.
			if (onlyScheduleIfNoneAlreadyInQueues)
			{
				System.TimeSpan ts = new System.TimeSpan(0, 0, 60);
				try
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: waiting on requestThreadProcStall in ScheduleTask",
								new object[] { _thread.ManagedThreadId });
						}

					}
					// Taking the stall mutex first keeps the work thread from starting another
					// batch; after a 60-second timeout or failure the code still goes on to scan.
					threadData.requestThreadProcStall.WaitOne(ts);


				}
				catch (Exception e)
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: FAILED  on requestThreadProcStall in ScheduleTask {1}",
							new object[] { _thread.ManagedThreadId, e });
						}
					}
				}
				if (_logger != null)
				{


					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: waiting on threadProcProcessing in ScheduleTask {1}",
								new object[] { _thread.ManagedThreadId, threadData.threadProcProcessing.SafeWaitHandle });
						}
					}
				}
				bool processingAcquired = false;
				try
				{
					// Mutex ownership is recursive, so when the work thread calls this from inside
					// an item it already owns threadProcProcessing and the wait succeeds at once.
					processingAcquired = threadData.threadProcProcessing.WaitOne(ts);
				}
				catch (Exception e)
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: FAILED  on threadProcProcessing in ScheduleTask {1}",
							new object[] { _thread.ManagedThreadId, e });
						}
					}
				}

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: Acquired on threadProcProcessing in GetQueuesAsJSON",
							new object[] { _thread.ManagedThreadId });
					}

				}


				bool match = false;

				foreach (WorkItem w in threadData.taskQueue)
				{
					if (w.name == taskName)
					{
						match = true;
						break;
					}
				}

				if (!match)
				{
					foreach (WorkItem w in threadData.actions)
					{
						if (w.name == taskName && w.status != workItemStatus.completed)
						{
							match = true;
							break;
						}
					}
				}

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: releasing  on requestThreadProcStall in ScheduleTask",
						new object[] { _thread.ManagedThreadId });
					}
				}
				if (processingAcquired)
				{
					threadData.threadProcProcessing.ReleaseMutex();
				}
				// A timed-out WaitOne leaves the stall mutex unowned, and ReleaseMutex then throws
				// ApplicationException, which is caught and logged here.
				try
				{
					threadData.requestThreadProcStall.ReleaseMutex();
				}
				catch (Exception e)
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: FAILED  on requestThreadProcStall in ScheduleTask in thread {1} with {2}",
							new object[] { _thread.ManagedThreadId, myThreadId, e });
						}
					}
				}
				// A duplicate returns here without queueing or waiting, even when
				// waitForCompletion was requested.
				if (match)
					return;
			}

			// A lock object is created only for waiting calls; ThreadProc pulses it once the item
			// has been handled.
			object o = null;
			if (waitForCompletion)
				o = new object();

			WorkItem item = new WorkItem()
			{
				action = task,
				objectLock = o,
				name = taskName
			};
			
			if (waitForCompletion)
			{
				// Waiting on the work thread would deadlock, since only that thread can run the
				// item and pulse the lock.
				if (this.IsAlive && WorkThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
				{
					throw new System.InvalidOperationException(
					  "It is not possible to wait for completion on the work thread.");
				}

				// Enqueueing inside lock(o) makes ThreadProc's pulse wait for this lock, which
				// Monitor.Wait releases only once this thread is waiting, so the pulse cannot
				// arrive early and be missed.
				lock (o)
				{
					if (_logger != null)

					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug(
								"{0}: scheduling and waiting for task '{1}' to complete; id: '{2}', created ts: '{3}",
							_name, taskName, item.guid, item.timestamp);
						}
						else
						{
							_logger.LogTrace(
							 "{0}: scheduling and waiting for task '{1}' to complete; id: '{2}', created ts: '{3}",
							 _name, taskName, item.guid, item.timestamp);
						}
					}
					threadData.taskQueue.BlockingEnqueue(item);
					// Also returns when ThreadProc pulses leftover items at shutdown, in which
					// case the task never ran.
					System.Threading.Monitor.Wait(o);	
				}
			}
			else
			{

				if (_logger != null)
				{
					int count = threadData.taskQueue.BlockingCount;
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug(
							"{0}: scheduling task '{1}' ({2} queued task(s)); id '{3}', created ts: {4}",
					  _name, taskName, count, item.guid, item.timestamp);
					}
					else
					{
						_logger.LogTrace(
							"{0}: scheduling task '{1}' ({2} queued task(s)); id '{3}', created ts: {4}",
					  _name, taskName, count, item.guid, item.timestamp);
					}
				}
				threadData.taskQueue.BlockingEnqueue(item);
			}
		}

		/// <summary>
		/// Schedules a background task and returns to the work thread as soon as it launches
		/// the task.
		/// 
		/// The task's return value (msg) is returned on a completion and scheduled on the
		/// WorkThread via ScheduleTask.
		/// 
		/// Similar to one another, still it is a background task
		/// </summary>
		public void ScheduleBackgroundTask<T>(System.Func<T> taskWithReturn, 
			System.Action<T> taskCompleteCallback, 
			string taskName, int delayMillis)
		{
			ScheduleBackgroundTask(taskWithReturn, taskCompleteCallback, taskName, delayMillis, false);
		}

		/// <summary>
		/// Schedules a background task and returns to the work thread as soon as it launches
		/// the task.
		/// 
		/// The task's return value (msg) is returned on a completion and scheduled on the
		/// WorkThread via ScheduleTask.
		/// 
		/// Similar to one another, still it is a background task
		/// </summary>
		public void ScheduleBackgroundTask<T>(System.Func<T> taskWithReturn,
		System.Action<T> taskCompleteCallback,
		string taskName,
		int delayMillis, bool onlyScheduleIfNoneAlreadyInQueues)
		{
			// The launcher runs on the work thread as a normal item after delayMillis; it starts a
			// fresh thread for the work and returns at once, so taskWithReturn never holds up the
			// work thread.
			System.Action backgroundTask = () =>
			{      
                 
				System.Threading.Thread workerThread =
					new System.Threading.Thread(() =>
					   {
						 
						   // An exception of the task is logged here; on this raw thread it would end the process.
						   T msg;
						   try
						   {
							   msg = taskWithReturn();
						   }
						   catch (Exception e)
						   {
							   if (_logger != null)
							   {
								   _logger.LogError("{0}: Exception in background task '{1}': {2}", _name, taskName, e);
							   }
							   // Returning here skips the completion item, so neither the callback
							   // nor the removal from _backgroundThreads is queued for a task that
							   // threw.
							   return;
						   }

						   // Captured so the completion item, which runs on the work thread, knows
						   // which entry to remove.
						   System.Threading.Thread backgroundThread =
							System.Threading.Thread.CurrentThread;

						   // run on the same worker thread as task that spawned us
						   this.ScheduleTask(() =>
							 {
								 // _backgroundThreads is only added to, removed from and iterated
								 // on the work thread, which keeps the plain HashSet on a single
								 // thread.
								 if (_backgroundThreads.Contains(backgroundThread))
								 {
									 _backgroundThreads.Remove(backgroundThread);
								 }

								 // Runs on the work thread with the value taskWithReturn returned.
								 if (taskCompleteCallback != null)
								 {
									 // send the result to the completion method that
									 // was passed in
									 taskCompleteCallback(msg);
								 }
							 }, taskName + " completion callback", false);


					   });




				// Added on the work thread before the worker starts, so Stop's cleanup, which also
				// runs there, always sees it.
				_backgroundThreads.Add(workerThread);

				
				workerThread.Start();
			};

             

            // delayMillis is an int, which converts to double but not to bool, so this calls the
            // delayed overload; a delay of 0 queues the launcher immediately.
            ScheduleTask(backgroundTask, taskName, delayMillis, onlyScheduleIfNoneAlreadyInQueues);
		}

		public void ScheduleBackgroundTask(System.Action task, string taskName)
		{
			// A zero delay queues the launcher at once, with no duplicate check.
			ScheduleBackgroundTask(task, taskName, 0);
		}

		/// <summary>
		/// Schedules a background task and returns to the work thread as soon as it launches
		/// the task.
		/// 
		/// 
		/// Similar to rest, it is a background task, it won't wait 
		/// 
		/// The difference is in the lack of "TaskComplete"
		/// 
		/// 
		/// </summary>
		public void ScheduleBackgroundTask(System.Action task,
			string taskName,
			int delayMillis)
		{
			ScheduleBackgroundTask( task, taskName, delayMillis, false);
		}

		/// <summary>
		/// Schedules a background task and returns to the work thread as soon as it launches
		/// the task.
		/// 
		/// 
		/// Similar to rest, it is a background task, it won't wait
		/// 
		/// The difference is in the lack of "TaskComplete"
		/// 
		/// 
		/// </summary>
		public void ScheduleBackgroundTask(System.Action task,
			string taskName,
			int delayMillis, bool onlyScheduleIfNoneAlreadyInQueues)
		{
			// Unlike the generic form, the completion item is queued even after the task throws,
			// so the worker is always removed from _backgroundThreads.
			System.Action backgroundTask = () =>
			{

				System.Threading.Thread workerThread =
					new System.Threading.Thread(() =>
					{
						// An exception of the task is logged here; on this raw thread it would end the process.
						try
						{
							task();
						}
						catch (Exception e)
						{
							if (_logger != null)
							{
								_logger.LogError("{0}: Exception in background task '{1}': {2}", _name, taskName, e);
							}
						}
						System.Threading.Thread backgroundThread =
							System.Threading.Thread.CurrentThread;
						this.ScheduleTask(() =>
						{
							if (_backgroundThreads.Contains(backgroundThread))
							{
								_backgroundThreads.Remove(backgroundThread);
							}


						}, taskName + " completion callback", false);


					});




				_backgroundThreads.Add(workerThread);


				workerThread.Start();
			};

            ScheduleTask(backgroundTask, taskName, delayMillis, onlyScheduleIfNoneAlreadyInQueues);
		}


		/// <summary>
		/// Schedules a delayed task.
		/// </summary>
		/// <param name="task">Task to run in the background</param>
		/// <param name="taskName">Name of the task</param>
		/// <param name="delayMillis">Delay in milliseconds</param>
		public void ScheduleTask(System.Action task,
			string taskName,
			double delayMillis)
		{
			ScheduleTask(task, taskName, delayMillis, false);
		}

		public void ScheduleTask(System.Action task,
			string taskName,
			double delayMillis, bool onlyScheduleIfNoneAlreadyInQueues)
		{

			// Exactly 0.0 bypasses the timer and behaves like a non-waiting ScheduleTask; any
			// other value goes through a DelayTaskTimer.
			if (0.0 == delayMillis)
			{
				ScheduleTask(task, taskName, false, onlyScheduleIfNoneAlreadyInQueues);
				return;
			}


			// AutoReset is false, and the Elapsed handler queues the task without waiting and then
			// drops the timer from _delayedTasks.
			DelayTaskTimer timer = new DelayTaskTimer(delayMillis)
			{
				Task = task,
				AutoReset = false,
				TaskName = taskName,
				OnlyScheduleIfNoneAlreadyInQueues = onlyScheduleIfNoneAlreadyInQueues
			};

			if (_logger != null)
			{
				if (forceOutput || forceOutputAllThreads)
				{
					_logger.LogDebug(
					"{0}: scheduling task '{1}' to execute in '{2}' milliseconds, id: '{3}', created ts: '{4}'",
					_name, taskName, delayMillis, timer.guid, timer.timestamp);
				}
				else
				{
					_logger.LogTrace(
					   "{0}: scheduling task '{1}' to execute in '{2}' milliseconds, id: '{3}', created ts: '{4}'",
					   _name, taskName, delayMillis, timer.guid, timer.timestamp);
				}
			}
			timer.Elapsed +=
			  (object sender, System.Timers.ElapsedEventArgs arguments) =>
				 DelayedTaskTimerElapsed(sender, arguments);

			// _delayedTasks keeps a reference to each pending timer until its handler removes it;
			// it is locked because that removal happens in the timer's callback.
			lock (_delayedTasks)
			{
				_delayedTasks.Add(timer);
			}

			timer.Start();
		}

		/// <summary>
		/// Callback for the <see cref="_delayedTasks"/> that are executed
		/// after a certain delay.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DelayedTaskTimerElapsed(object sender,
		  System.Timers.ElapsedEventArgs e)
		{
			DelayTaskTimer timer = sender as DelayTaskTimer;
			if (timer != null)
			{
				// The duplicate check and the _stop check happen now, after the delay; a task
				// whose thread stopped in the meantime is dropped.
				ScheduleTask(timer.Task, timer.TaskName, false, timer.OnlyScheduleIfNoneAlreadyInQueues);

				lock (_delayedTasks)
				{
					_delayedTasks.Remove(timer);
				}
			}
		}

		/// <summary>
		/// Searches every registered work thread, not only this one, using the same name rule as
		/// the duplicate check in ScheduleTask. After a match the remaining threads are still
		/// locked and unlocked, but the result stays true.
		/// </summary>
		public bool IsTaskInQueue(string name)
		{

			

			bool match = false;
			System.TimeSpan ts = new System.TimeSpan(0, 0, 60);
			foreach (System.Collections.Generic.KeyValuePair<int, ThreadData> pairs in ThreadDataByID)
			{
				int threadId = pairs.Key;

				// Only what was acquired is released; a mutex is null until its worker has started.
				bool stallAcquired = pairs.Value.requestThreadProcStall != null && pairs.Value.requestThreadProcStall.WaitOne(ts);


				bool processingAcquired = pairs.Value.threadProcProcessing != null && pairs.Value.threadProcProcessing.WaitOne(ts);


				// Reads the queue and batch while holding whichever mutexes were acquired; after a
				// 60-second timeout the scan goes ahead anyway.
				foreach (WorkItem w in pairs.Value.taskQueue)
				{
					if (w.name == name)
					{
						match = true;
						break;
					}
				}

				if (!match)
				{

					foreach (WorkItem w in pairs.Value.actions)
					{
						if (w.name == name && w.status != workItemStatus.completed)
						{
							match = true;
							break;
						}
					}
				}

				if (processingAcquired)
				{
					pairs.Value.threadProcProcessing.ReleaseMutex();
				}
				if (stallAcquired)
				{
					pairs.Value.requestThreadProcStall.ReleaseMutex();
				}
			}


			return match;
		}

		/// <summary>
		/// Convenience method to return json of the queue, used by both Http handler and the standalone windows
		/// service
		/// </summary>
		/// <returns></returns>

		public string GetQueuesAsJSON()
		{


			string json = "";
			// When this instance is stopped the result is a plain message, not JSON, even if other
			// work threads are still running.
			if (_stop)
			{
				json = "thread stopped in GetQueuesAsJSON";
				return json;
			}

			int myThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

			// Builds one key per registered thread; for thread 12 with an empty queue and a last
			// batch holding item x it yields {"Thread (12)" : { "TaskQueue" : [ ], "actions" : [ {
			// "NAME" : "x", "GUID" : "g",  "STATUS" : "completed"}]}} with g being the item's
			// guid.
			json = "{";
			bool first = true;
			foreach (System.Collections.Generic.KeyValuePair<int, ThreadData> pairs in ThreadDataByID)
			{
				int threadId = pairs.Key;

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: call requestThreadProcStall in GetQueuesAsJSON",
					new object[] { threadId });
					}
				}

				System.TimeSpan ts = new System.TimeSpan(0, 0, 60);
               
                
                 
				try
				{
					// A failed or timed-out stall wait is logged and the read goes ahead, as in
					// ScheduleTask.
					pairs.Value.requestThreadProcStall.WaitOne(ts);
				}
				catch (Exception e)
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: ERROR  on requestThreadProcStall in GetQueuesAsJSON {1}",
						new object[] { threadId, e });
						}
                    }

				}


				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: waiting on threadProcProcessing in GetQueuesAsJSON  {1} with thread {2}",
						new object[] { threadId, pairs.Value.threadProcProcessing.SafeWaitHandle, myThreadId });
					}

				}
				// A timeout here still produces output; only an acquired processing mutex is
				// released below.
				bool processingAcquired = pairs.Value.threadProcProcessing.WaitOne(ts);
				if (processingAcquired)
				{
					if (_logger !=null) 
					{ 
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: Acquired on threadProcProcessing in GetQueuesAsJSON",
						new object[] { threadId });
						}
					}
				}
				else
				{
					if (_logger != null) 
					{ 
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogError("{0}: TIMEEDOUT on threadProcProcessing in GetQueuesAsJSON {1}",
						new object[] { threadId, myThreadId });
						}
					}
				}

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: Acquired on threadProcProcessing in GetQueuesAsJSON",
						new object[] { threadId });
					}


				}

				// first places commas between thread entries, and firstItem places them between
				// items inside each array.
				if (first)
				{
					first = false;
				}
				else
				{
					json = json + ", ";
				}

				json = json + "\"Thread (" + threadId + ")\" : ";
				json = json + "{ \"TaskQueue\" : [ ";

				bool firstItem = true;
				
				foreach (WorkItem item in pairs.Value.taskQueue)
				{
					if (firstItem)
						firstItem = false;
					else
						json += ", ";

					json += "{ \"NAME\" : \"";
					json += item.name;

					json += "\", \"GUID\" : \"";
					json += item.guid.ToString();
					json += "\",  \"STATUS\" : \"";
					json += item.status.ToString();
					json += "\"}";
				}
				json += "], \"actions\" : [ ";
				firstItem = true;

				// Because the processing mutex is free only between batches, actions normally
				// shows the last batch, whose items are completed, or still processing if their
				// action threw.
				foreach (WorkItem item in pairs.Value.actions)
				{
					if (firstItem)
						firstItem = false;
					else
						json += ", ";

					json += "{ \"NAME\" : \"";
					json += item.name;

					json += "\", \"GUID\" : \"";
					json += item.guid.ToString();
					json += "\",  \"STATUS\" : \"";
					json += item.status.ToString();
					json += "\"}";
				}
				json += "]}";



				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: releasing on threadProcProcessing in GetQueuesAsJSON",
					   new object[] { threadId });
					}
				}

				if (processingAcquired)
				{
					pairs.Value.threadProcProcessing.ReleaseMutex();
				}

				if (_logger != null)
				{

					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: Releasing on threadProcProcessing in GetQueuesAsJSON",
					  new object[] { threadId });
					}
				}

				
				

				pairs.Value.requestThreadProcStall.ReleaseMutex();
			}
			





			json += "}";

			return json;
		}



		/// <summary>
		/// Instance methods that write static flags, so each call affects every WorkThread.
		/// </summary>
		public void SetBreakOnExitOnAllThreads(bool set)
		{
			WorkThread.breakOnExitAllThreads = set;
		}
		public void SetBreakOnExit(bool set)
		{
			WorkThread.breakOnExit = set;
		}

		public void SetForceOutputAllThreads(bool state)
		{
			WorkThread.forceOutputAllThreads = state;
		}
		public void SetForceOutput(bool state)
		{
			WorkThread.forceOutput = state;
		}
		

		/// <summary>
		/// The thread procedure
		/// </summary>
		/// <param name="data">Data to pass on for the thread, not used
		/// here.</param>
		private void ThreadProc(System.Object data)
		{
			if (_logger != null)
			{
				if (forceOutput || forceOutputAllThreads)
				{
					_logger.LogDebug("{0}: {1}: starting background thread", new object[] { _thread.ManagedThreadId, _name});
				}
				else
				{
					_logger.LogVerbose("{0}: {1}: starting background thread", 
						new object[] { _thread.ManagedThreadId, _name});
				}
			}

			System.TimeSpan ts = new System.TimeSpan(0, 0, 60);

			// Same key Start registered under, so the work thread and its inspectors share one
			// ThreadData.
			ThreadData threadData = ThreadDataByID[_thread.ManagedThreadId];
			// The stall mutex is created unowned, while threadProcProcessing starts owned by this
			// thread, so inspectors cannot read the queues until the loop first releases it.
			threadData.requestThreadProcStall = new System.Threading.Mutex(false);
			threadData.threadProcProcessing = new System.Threading.Mutex(true);
			

			// Each pass releases processing, passes through the stall gate, retakes processing,
			// then takes and runs a batch. An inspector holding stall therefore pauses the loop
			// right between batches, while processing is free for it to take.
			while (!_stop)
			{
                
				try
				{
					
					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: releasing threadProcProcessing in threadProc {1}",
							new object[] { _thread.ManagedThreadId, threadData.threadProcProcessing.SafeWaitHandle });
						}
					}
					
					// Owned either from creation or from the wait at the end of the previous pass;
					// if that wait timed out the mutex is not owned and the ApplicationException
					// from ReleaseMutex is caught.
					threadData.threadProcProcessing.ReleaseMutex();
				}
				catch (Exception e)
				{


					if (_logger !=null) 
					{ 
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogError("{0}: releasing threadProcProcessing in threadProc {1}",
							new object[] { _thread.ManagedThreadId, e });
						}
					}
				}

				//allow thread swap at this point if someone needs to lock this thread critical
				//section
				System.Threading.Thread.Sleep(0);

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: acquiring requestThreadProcStall in threadProc",
											new object[] { _thread.ManagedThreadId });
					}
				}
				// Taken and released at once: it only blocks while an inspector holds it, for up
				// to 60 seconds, after which the loop goes on anyway.
				if (threadData.requestThreadProcStall.WaitOne(ts))
				{
					try
					{
						
						if (_logger != null)
						{
							if (forceOutput || forceOutputAllThreads)
							{
								_logger.LogDebug("{0}: releasing  requestThreadProcStall in threadProc",
								new object[] { _thread.ManagedThreadId });
							}
						}
						
						threadData.requestThreadProcStall.ReleaseMutex();
					}
					catch (Exception e)
					{
						
						if (_logger != null)
						{
							if (forceOutput || forceOutputAllThreads)
							{
								_logger.LogError("{0}: releasing  requestThreadProcStall in threadProc {1}",
								new object[] { _thread.ManagedThreadId, e });
							}
						}
					}
				}
				else
				{
					if (_logger != null)
					{

						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogError("{0}: we did NOT acquire  requestThreadProcStall in threadProc DUE TO TIMEOUT",
							new object[] { _thread.ManagedThreadId });
						}
					}
				}



				try
				{

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: acquring  threadProcProcessing in threadProc",
											new object[] { _thread.ManagedThreadId });
						}
					}
					// Retaken before dequeueing, so processing stays held from the dequeue through
					// the end of the batch.
					threadData.threadProcProcessing.WaitOne(ts);

					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							_logger.LogDebug("{0}: acquired  threadProcProcessing in threadProc",
											new object[] { _thread.ManagedThreadId });
						}
					}

				}
				catch (Exception e)
				{

					if (_logger != null)
					{
						_logger.LogError("{0}: acquring  threadProcProcessing in threadProc {1}",
											new object[] { _thread.ManagedThreadId, e });
					}
				}


				if (_logger != null)
				{
					

					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: waiting for task to be queued...", new object[] { _name});
					}
					else
					{
						_logger.LogVerbose("{0}: waiting for task to be queued...", new object[] { _name});
					}
				}
				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: WAITING for task to be queued...", new object[] { _thread.ManagedThreadId });
					}
				}

				// Replaces the previous batch; this array is what inspectors see as actions until
				// the next dequeue.
				threadData.actions = threadData.taskQueue.BlockingDequeueAll();

				foreach (WorkItem item in threadData.actions)
				{
					item.status = workItemStatus.queuedInToProcesss;
				}

				if (_logger != null)
				{
					if (forceOutput || forceOutputAllThreads)
					{
						_logger.LogDebug("{0}: GOT tasks queued...", new object[] { _thread.ManagedThreadId });
					}
				}

				// A null or empty batch just starts the next pass.
				if (null != threadData.actions && 0 < threadData.actions.Length)
				{
					if (_logger != null)
					{
						if (forceOutput || forceOutputAllThreads)
						{
							

							_logger.LogDebug("{0}: dequeued {1} task(s)",
							_name, threadData.actions.Length);
						}
						else
						{


							_logger.LogVerbose("{0}: dequeued {1} task(s)",
							_name, threadData.actions.Length);
						}
					}



					foreach (WorkItem item in threadData.actions)
					{
						try
						{

							// Checked per item, so once the cleanup item sets _stop the rest of
							// the batch is skipped, while finally still pulses their waiters.
							if (!_stop)
							{


								if (_logger != null)
								{
									if (forceOutput || forceOutputAllThreads)
									{
										
										_logger.LogDebug(
										  "{0}: {1}: STARTING executing task in taskThread '{2}', id: '{3}', created ts: '{4}'",
										  _thread.ManagedThreadId, _name, item.name, item.guid, item.timestamp);
									}
									else
									{
										_logger.LogVerbose(
										  "{0}: executing task '{1}', id: '{2}', created ts: '{3}'",
										  _name, item.name, item.guid, item.timestamp);
									}
								}
								item.status = workItemStatus.processing;

								// An exception is caught below and logged; the item's status stays
								// processing and the loop goes on with the next item.
								item.action();

								// Set only when the action returns normally; from then on the item
								// no longer counts as a duplicate, even though it is still in
								// actions.
								item.status = workItemStatus.completed;

								if (_logger != null)
								{

									if (forceOutput || forceOutputAllThreads)
									{
										_logger.LogDebug(
										  "{0}: {1}: FINISHED executing task in taskThread '{2}', id: '{3}', created ts: '{4}'",
										  _thread.ManagedThreadId, _name, item.name, item.guid, item.timestamp);
									}
									else
									{
										_logger.LogVerbose(
										  "{0}: {1}: FINISHED executing task in taskThread '{2}', id: '{3}', created ts: '{4}'",
										  _thread.ManagedThreadId, _name, item.name, item.guid, item.timestamp);
									}
                                    
                                    if (forceOutput || forceOutputAllThreads)
                                    {
                                        _logger.LogDebug(
                                          "{0}: stopping; skipping execution of task '{1}', id: '{2}', created ts: '{3}''",
                                          _name, item.name, item.guid, item.timestamp);
                                    }
                                    else
                                    {
                                        _logger.LogVerbose(
                                            "{0}: stopping; skipping execution of task '{1}', id: '{2}', created ts: '{3}''",
                                            _name, item.name, item.guid, item.timestamp);
                                    }
                                }
							}
						}
						catch (Exception e)
						{

							if (_logger != null)
							{
								_logger.LogError(
								  "{0}: Exception while executing Action: '{1}', id: '{2}', created ts: '{3}'",
								  _name, e, item.guid, item.timestamp);
							}
						}
						finally
						{
							// finally runs for executed, failed and skipped items alike, so a
							// caller waiting in ScheduleTask is always woken once its item has
							// been handled.
							if (item.objectLock != null)
							{
								lock (item.objectLock)
								{
									if (_logger != null)

									{
										if (forceOutput || forceOutputAllThreads)
										{
											_logger.LogDebug(
											  "{0}: pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
											  _name, item.name, item.guid, item.timestamp);
										}
										else
										{
											_logger.LogVerbose(
											  "{0}: pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
											  _name, item.name, item.guid, item.timestamp);
										}

									}
									// Wakes the caller blocked in Monitor.Wait inside
									// ScheduleTask; this lock could only be taken after that
									// caller began waiting.
									System.Threading.Monitor.Pulse(item.objectLock);
								}
							}
						}
					}
				}
			}//while (!_stop)

			// Items still queued at exit never run; their waiters are pulsed so ScheduleTask
			// callers return instead of staying blocked.
			foreach (WorkItem item in threadData.taskQueue.NonBlockingDequeueAll())
			{
				if (item.objectLock != null)
				{
					lock (item.objectLock)
					{
						if (_logger != null)
						{
							if (forceOutput || forceOutputAllThreads)
							{
								_logger.LogDebug(
								 "{0}: shutting down; pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
								 _name, item.name, item.guid, item.timestamp);
							}
							else
							{
								_logger.LogVerbose(
								 "{0}: shutting down; pulsing lock for task '{1}', id: '{2}', created ts: '{3}'",
								 _name, item.name, item.guid, item.timestamp);
							}
						}
						System.Threading.Monitor.Pulse(item.objectLock);
					}
				}
			}

			// Nulled so IsTaskInQueue skips the mutexes of a thread that has exited.
			threadData.requestThreadProcStall = null;
			threadData.threadProcProcessing = null;

			if (WorkThread.breakOnExit || WorkThread.breakOnExitAllThreads)
			{
			}

			if (_logger != null)
			{
				if (forceOutput || forceOutputAllThreads)
				{
					_logger.LogDebug("{0}: background thread done", new object[] { _name});
				}
				else
				{
					_logger.LogVerbose("{0}: background thread done", new object[] { _name});
				}
			}
		}

	}
}
