using System.Diagnostics;

namespace Zenlefen.Utilities
{
	//done this way in order to reduce the amount of performance counter objects
	//which is a static system resource - and also actually helps to insulate a
	//bit from OS changes (like x86 to x64) and the such

	public class ZenlefenVirtualMemoryMonitor
	{
		float _CachedValue;
		int ConsecutiveOutOfLimits;
		int MaxConsecutiveOutOfLimitsBeforeError;
		bool HasLimits;
		float MaxLimit;
		float MinLimit;

		public ZenlefenVirtualMemoryMonitor()
		{
		}

		public float NewValue
		{
			get
			{
				// Size in bytes held as a float, so large sizes lose low-order precision.
				_CachedValue = Process.GetCurrentProcess().VirtualMemorySize64;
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

		/// <summary>
		/// Each read samples the process again and updates the consecutive-miss count, so read it
		/// once per check. Both bounds are inclusive.
		/// </summary>
		public bool WithinLimits
		{
			get
			{
				if (!HasLimits)
					return true;

				float x = NewValue;
				if ((x >= MinLimit) && (x <= MaxLimit))
				{
					ConsecutiveOutOfLimits = 0;
					return true;
				}

				ConsecutiveOutOfLimits++;
				return false;
			}
		}

		/// <summary>
		/// Does not sample; it reflects the count left by the last WithinLimits read. A threshold
		/// of 0 or less means in error as soon as limits are set.
		/// </summary>
		public bool InError
		{
			get
			{
				return HasLimits && ConsecutiveOutOfLimits >= MaxConsecutiveOutOfLimitsBeforeError;
			}
		}

		public void SetLimits(float maxValue, float minValue, int maxConsecutiveOutOfLimitsBeforeError)
		{
			MaxLimit = maxValue;
			MinLimit = minValue;
			ConsecutiveOutOfLimits = 0;
			HasLimits = true;
			MaxConsecutiveOutOfLimitsBeforeError = maxConsecutiveOutOfLimitsBeforeError;
		}
	}
}
