/*
 * Reads Windows performance counters. A static property gives system-wide CPU usage, cached for up
 * to one second. Each instance wraps one counter and can track limits: after SetLimits, each
 * WithinLimits read takes a fresh sample and counts consecutive out-of-range samples, and InError
 * compares that count with the threshold. Without SetLimits, WithinLimits is always true and
 * InError is always false.
 */
using System;
using System.Diagnostics;

namespace Zenlefen.Utilities
{
    //this class assumes that it should be checked and evaluated (its propery "InError")
    //into an error state when a certain number of values are consecutively out of the specified range
    //if you want it to check only infrequently, call the constructor accordingly so it doesn't
    //try to check while it's within the limits... this class does calls to NextValue each time the
    //WithinLimits method is called (like what happens when you check the active-ness of a server)
    public class ZenlefenPerformanceMonitor
    {
        static System.DateTime NextCPUCheckTime = DateTime.MinValue;
        static int _CachedCPUUsage = 0;
        static PerformanceCounter cpuCounter;
        static public int CurrentCPUusage
        {
            get
            {
                if (DateTime.Now > NextCPUCheckTime)
                {
                    // The next check time is set before the try, so a failing counter is also
                    // retried at most once per second and not on every read.
                    NextCPUCheckTime = DateTime.Now.AddSeconds(1);
                    try
                    {
                        if (cpuCounter == null)
                        {
                            cpuCounter = new PerformanceCounter();
                            cpuCounter.CategoryName = "Processor";
                            cpuCounter.CounterName = "% Processor Time";
                            cpuCounter.InstanceName = "_Total";
                        }
                        _CachedCPUUsage = (int)cpuCounter.NextValue();
                    }
                    catch
                    {
                        // A failure is reported as 0, the same as an idle CPU; cpuCounter stays
                        // set, so the next read a second later tries NextValue again.
                        _CachedCPUUsage = 0;
                    }
                }
                return _CachedCPUUsage;
            }
        }

        public static ZenlefenPerformanceMonitor GetProcessVirtualMemoryCounter(string processName)
        {
            ZenlefenPerformanceMonitor counter = null;
            try
            {
                counter = new ZenlefenPerformanceMonitor("Process", "Virtual Bytes", processName);
                return counter;
            }
            catch
            {
                try
                {
                    // If the plain name fails, the same name with ".scr" appended is tried, e.g.
                    // "foo" and then "foo.scr"; if both fail, null is returned.
                    counter = new ZenlefenPerformanceMonitor("Process", "Virtual Bytes", processName + ".scr");
                    return counter;
                }
                catch
                {
                    return null;
                }
            }
        }

        public static ZenlefenPerformanceMonitor GetProcessCPUTimeCounter(string processName)
        {
            ZenlefenPerformanceMonitor counter = null;
            try
            {
                counter = new ZenlefenPerformanceMonitor("Process", "% Processor Time", processName);
                return counter;
            }
            catch
            {
                // This second attempt has no catch of its own, so if it fails too, the
                // InvalidOperationException reaches the caller instead of null being returned.
                counter = new ZenlefenPerformanceMonitor("Process", "% Processor Time", processName + ".scr");
                return counter;
            }
        }

        PerformanceCounter Counter;
        float _CachedValue;
        int ConsecutiveOutOfLimits;
        int MaxConsecutiveOutOfLimitsBeforeError;
        bool HasLimits;
        float MaxLimit;
        float MinLimit;

        public ZenlefenPerformanceMonitor(string categoryName, string counterName, string processName)
        {
            HasLimits = false;
            if (processName == null)
                Counter = new PerformanceCounter(categoryName, counterName);
            else
                Counter = new PerformanceCounter(categoryName, counterName, processName);
            try
            {
                // This first read checks that the counter can actually be sampled; its value is
                // thrown away, and on failure the counter is disposed before the error is raised.
                Counter.NextValue();
            }
            catch
            {
                Counter.Dispose();
                throw new InvalidOperationException("Cannot create perfmon for " + categoryName + "," + counterName + (processName == null ? "" : processName));
            }
        }

        public float NewValue
        {
            get
            {
                // Each read takes a new sample and overwrites the cache; CachedValue gives the
                // last sample, or 0 before any.
                _CachedValue = Counter.NextValue();
                return _CachedValue;
            }
        }

        public float CachedValue
        {
            get
            {
                return _CachedValue;
            }
        }

        public bool WithinLimits
        {
            get
            {
                if (!HasLimits)
                    return true;

                float x = NewValue;
                // Both bounds are inclusive. With min 0, max 100 and a threshold of 3, the samples
                // 120 and 130 give a count of 2, so InError is false; a third sample of 140 makes
                // it true, and a sample of 50 resets the count to 0.
                if ((x >= MinLimit) && (x <= MaxLimit))
                {
                    ConsecutiveOutOfLimits = 0;
                    return true;
                }

                ConsecutiveOutOfLimits++;
                return false;
            }
        }

        public bool InError
        {
            get
            {
                // A threshold of 0 or less makes InError true as soon as limits are set.
                return HasLimits && ConsecutiveOutOfLimits >= MaxConsecutiveOutOfLimitsBeforeError;
            }
        }

        public void SetLimits(float maxValue, float minValue, int maxConsecutiveOutOfLimitsBeforeError)
        {
            MaxLimit = maxValue;
            MinLimit = minValue;
            // The maximum comes before the minimum in the arguments; calling this again resets the
            // count and so clears an error state.
            ConsecutiveOutOfLimits = 0;
            HasLimits = true;
            MaxConsecutiveOutOfLimitsBeforeError = maxConsecutiveOutOfLimitsBeforeError;
        }
    }
}
