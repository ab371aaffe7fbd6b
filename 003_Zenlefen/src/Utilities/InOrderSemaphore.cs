/*
 * Grants semaphore slots in WaitOne call order using a list of TickCount stamps, with access to
 * the list guarded by locking the list itself. A waiter that gets a slot while an earlier stamp is
 * still listed releases the slot, yields and retries. A nonzero timeout drops a stale earlier
 * stamp. InOrderMutex is a one-slot instance with no timeout.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Zenlefen.Utilities
{
	public class InOrderSemaphore
	{
		private Semaphore Win32Semaphore;
		private List<int> WaitList;
		private int GrossTimeoutMilliseconds;
		private bool UseGrossTimeout;
		private bool InternalTimeOutFlag;
		
		public InOrderSemaphore(int countMax, int countInitial, int grossTimeoutSeconds) {
			Win32Semaphore = new Semaphore(countInitial, countMax);
			WaitList = new List<int>();
			GrossTimeoutMilliseconds = (grossTimeoutSeconds*1000);
			// Zero seconds turns the timeout off. With 5 seconds the limit is 5000 ms, and an
			// earlier stamp listed more than 5000 ms ago is removed on a waiter's next pass.
			UseGrossTimeout = (grossTimeoutSeconds != 0);
			InternalTimeOutFlag = false;
		}

		public void WaitOne() {
			int MyWaitListEntry = Environment.TickCount;
			lock (WaitList) {
				WaitList.Add(MyWaitListEntry);
			}
			while (true) {
				Win32Semaphore.WaitOne();
				bool Flag = true;
				int testTimer = 0;
				lock (WaitList) {
					foreach (int I in WaitList) {
						if (I < MyWaitListEntry) {
							if (UseGrossTimeout)
								if ((Environment.TickCount - I) > GrossTimeoutMilliseconds) {
									testTimer = I;
									InternalTimeOutFlag = true;
								}
							Flag = false;
							break;
						}
					}
				}
				if (testTimer != 0) {
					lock (WaitList) {
						WaitList.Remove(testTimer);
						testTimer = 0;
					}
				}
				if (Flag) {
					lock (WaitList) {
						WaitList.Remove(MyWaitListEntry);
					}
					break;
				}
				Win32Semaphore.Release();
				Thread.Sleep(0);
			}
		}

		public void Release() {
			Win32Semaphore.Release();
		}

		/// <summary>
		/// Reading clears the flag, so only the first read after a timeout returns true.
		/// </summary>
		public bool TimeoutOccurred {
			get {
				bool ReturnValue = InternalTimeOutFlag;
				InternalTimeOutFlag = false;
				return ReturnValue;
			}
		}
	}

	public class InOrderMutex {
		private InOrderSemaphore SemaphoreOfOne;
		
		public InOrderMutex() {
			SemaphoreOfOne = new InOrderSemaphore(1, 1, 0);
		}

		public void WaitOne() {
			SemaphoreOfOne.WaitOne();
		}

		public void Release() {
			SemaphoreOfOne.Release();
		}
	}
}
