using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace Zenlefen.Utilities
{
	public delegate void QTimedThreadStart(int threadID);

	//this class is simply a wrapper class to a regular .NET thread that
	//also remembers the CPU time through GetCPUTimeSinceLastCall.
	//if the thread was suspended in between, it will take into account only
	//the time spent running.
	//it should be noted that this is a somewhat expensive operation, so you
	//probably do NOT want to call it every ms or anything...
	public class QTimedThread
	{
		public static bool DebugModeThrowAllExceptions; //false by default - for debugging purposes only

		Thread _Thread;
		ProcessThread _ProcessThread;
		TimeSpan _LastCPUUsage;

		QTimedThreadStart _RealThreadStartCode;
		int _OurID;
		Exception _ThreadException;
		bool _CatchAllExceptions;

		[DllImport("kernel32.dll")]
		public static extern uint GetCurrentThreadId();

		/// <summary>
		/// The thread is added to the list before Start, so the list already holds it by the time
		/// its own code runs and can end itself.
		/// </summary>
		public static QTimedThread CreateAndStartThread(QTimedThreadStart threadStart, bool background, ThreadPriority priority, List<QTimedThread> threadList, bool captureAllExceptions)
		{
			QTimedThread t = new QTimedThread(threadStart, captureAllExceptions);
			t.IsBackground = background;
			t.Priority = priority;

			//if threadList isn't NULL, we want to add this newly created thread to it.
			//we MUST lock the threadList before doing this, since we could potentially
			//read randomly in between while the main thread is ending it, which will cause
			//uncharted problems.
			if (threadList != null)
				lock (threadList)
					threadList.Add(t);
			
			//start running it now
			t.Start();
			return t;
		}

		/// <summary>
		/// Matches on the native OS thread id, which is only set once the thread has begun running;
		/// before that ThreadID is 0. Only the first match is removed, and no match leaves the list
		/// untouched.
		/// </summary>
		public static void EndThreadInList(int endingThreadID, List<QTimedThread> threadList)
		{
			lock (threadList)
				for (int i = 0; i < threadList.Count; i++)
					if (threadList[i].ThreadID == endingThreadID)
					{
						threadList.RemoveAt(i);
						return;
					}
		}

		//this function goes through a list of threads and tries to quit them using
		//the given event to quit.  "background" threads don't need to be signaled this
		//because the .NET engine ends them automatically, but kicks up an exception
		//if we end our main thread stuff before they're actually finished.
		//
		//ALL THREADS THAT ARE IN THIS LIST MUST BE WATCHING THIS EVENT!
		//
		//if the threads don't die in the allotted time, then we abort the thread, which is bad.
		//if a thread has already ended, we detect this and don't signal or wait for it.
		//returns "true" if the threads were all ended OK, returns "false" if threads
		//had to be aborted.
		//the list is set to null afterwards, unless its only thread died with an exception.
		public static bool StopAllThreadsInList(ref List<QTimedThread> threadList, ManualResetEvent dieEvent, int timeoutSeconds)
		{
			dieEvent.Set();

			// Wall-clock deadline polled every 10 ms. A zero or negative timeout skips the wait
			// entirely and goes straight to aborting whatever is still running.
			DateTime endTime = DateTime.Now.AddSeconds(timeoutSeconds);
			while (DateTime.Now < endTime)
			{
				int aliveCount = 0;
				lock (threadList)
					foreach (QTimedThread th in threadList)
						if (th.ActivelyRunning)
							aliveCount++;
				if (aliveCount == 0)
				{
					threadList = null;
					return true;
				}
				Thread.Sleep(10);
			}

			//if we haven't returned yet, a thread has stopped responding, so we have to something ugly:
			lock (threadList)
			{
				if ((threadList.Count == 1) && (threadList[0].DiedWithException))
					return true; //the dang thread probably DIED from the exception
				foreach (QTimedThread th in threadList)
					if (th.ActivelyRunning)
						th.Thread.Abort();
			}
			// Short pause so aborted threads can unwind before the caller loses the list.
			Thread.Sleep(100);
			threadList = null;
			return false;
		}

		//returns true if a thread has ended with an exception - this method should
		//be polled to check the ending threads so you can abort your mission
		//(or whatever)
		public static bool AnyThreadHasDiedWithException(List<QTimedThread> threadList, out Exception lastException)
		{
			// Reports the first failed thread in list order only.
			lastException = null;
			lock (threadList)
				foreach (QTimedThread th in threadList)
					if (th.DiedWithException)
					{
						lastException = th.LastException;
						return true;
					}
			return false;
		}

		public Thread Thread
		{
			get { return _Thread; }
		}

		public bool IsBackground
		{
			get { return _Thread.IsBackground; }
			set { _Thread.IsBackground = value; }
		}

		public ThreadPriority Priority
		{
			get { return _Thread.Priority; }
			set { _Thread.Priority = value; }
		}

		public QTimedThread(QTimedThreadStart ts, bool captureAllExceptions)
		{
			_Thread = new Thread(new ThreadStart(PreStartThreadCode));
			_CatchAllExceptions = captureAllExceptions;
			_ThreadException = null;
			_RealThreadStartCode = ts;
		}

		public int ThreadID
		{
			get { return _OurID; }
		}

		public bool DiedWithException
		{
			get { return _ThreadException != null; }
		}

		public Exception LastException
		{
			get { return _ThreadException; }
		}

		public bool ActivelyRunning
		{
			get
            {
                // A thread whose exception was caught and stored counts as finished even while its
                // state is not yet Stopped. A thread that has not been started counts as running.
                return (Thread.ThreadState & System.Threading.ThreadState.Aborted) == 0 &&
                       (Thread.ThreadState & System.Threading.ThreadState.Stopped) == 0 &&
                       !DiedWithException;
            }
		}

		public void Start()
		{
			_Thread.Start();
		}

		/// <summary>
		/// Runs on the new thread. The managed thread is tied to its OS thread by the calling
		/// thread's native id, which is what lets TotalProcessorTime be read per thread.
		/// </summary>
		void PreStartThreadCode()
		{
			ProcessThreadCollection threadCollection = Process.GetCurrentProcess().Threads;
			_OurID = (int)GetCurrentThreadId();
			foreach (ProcessThread t in threadCollection)
				if (t.Id == _OurID)
				{
					_ProcessThread = t;

					//effectively reset our CPU usage timer, so the first call doesn't show everything up until this point
					_LastCPUUsage = _ProcessThread.TotalProcessorTime;

					//NOW here is where we actually run the thread code - everything else before has just
					//been getting some thread-specific schtuff set up
					if ((_CatchAllExceptions) && (!DebugModeThrowAllExceptions))
						try
						{
							_RealThreadStartCode(_OurID);
						}
						catch (Exception e)
						{
							_ThreadException = e;
							if (DebugModeThrowAllExceptions)
								throw;
						}
					else
						_RealThreadStartCode(_OurID);

					return;
				}
			// Reached only when no OS thread in the snapshot has our id, so the thread code never
			// ran.
			throw new Exception("Could not find existing thread - internal error");
		}

		//note that this value begins to count from the time that the thread starts running this instance of this app,
		//not from when you ask for it again...
		TimeSpan TotalCPUUsageTime
		{
			get 
			{
				// Reports zero until the thread has run its setup.
				if (_ProcessThread == null)
					return TimeSpan.FromTicks(0);

				return _ProcessThread.TotalProcessorTime; 
			}
		}

		/// <summary>
		/// Returns the delta since the previous call, or since thread start on the first call. For
		/// example, 1.5 s at the last call and 1.8 s now gives 0.3 s.
		/// </summary>
		public TimeSpan GetCPUTimeSinceLastCall()
		{
			TimeSpan newValue = TotalCPUUsageTime;
			TimeSpan usedSinceLast = newValue - _LastCPUUsage;
			_LastCPUUsage = newValue;

			return usedSinceLast;
		}
	}
}
