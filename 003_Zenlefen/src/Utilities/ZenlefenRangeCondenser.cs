using System.Text;
using System.Collections.Generic;
using System.Text;

namespace Zenlefen.Utilities
{
	public class ZenlefenRangeCondenser
	{
		List<long> Items;
        List<Pair> Ranges;
		bool IsSorted;
        
		public ZenlefenRangeCondenser()
		{
			Items = new List<long>();
			IsSorted = true;
		}

		/// <summary>
		/// Any add discards the cached ranges. Duplicates are kept.
		/// </summary>
		public void Add(long item)
		{
            //range condensing will always be out of date and need to be recalculated...
            IsSorted = false;
            Ranges = null;
			Items.Add(item);
		}

		public bool Empty
		{
			get
			{
				return Items.Count == 0;
			}
		}

		void Sort()
		{
			if (IsSorted)
				return;

			Items.Sort();
			IsSorted = true;
		}

		/// <remarks>Result is cached - will not calculate twice</remarks>
		public List<Pair> GetRanges()
		{
			if (Ranges == null)
			{
				Sort();
				Ranges = new List<Pair>();

				if (Items.Count == 0)
                    return Ranges;
                      
				// Example: 1,2,3,7,9,10 gives (1,3), (7,7), (9,10).
				long min = Items[0];
				long current = Items[0];
				
				for (int i = 1; i < Items.Count; i++)
				{
					long next = Items[i];
					// A duplicate has a difference of 0 and stays in the run; 1,2,2,3 gives (1,3).
					if (next - current > 1)
					{
						Ranges.Add(new Pair(min,current));//last one was the last number, since this current is not going to be it...
						min = next; //new min...
					}
					//else the current was consecutive from last one, so we don't have to do anything about any logs...

					//now after we've checked the change from the last one to this one,
					//go ahead and make the current last
					current = next;
				}
		
				//at the end one we have to make sure we add the last stretch of 
				//consecutive numbers...
				Ranges.Add(new Pair(min,current));
			}
			// Returns the cached list itself, so a caller's changes persist until the next Add.
			return Ranges;
		}
		
		public override string ToString()
		{
            if (Items.Count == 0)
                return "";

            GetRanges();

            StringBuilder builtRanges = new StringBuilder();
            for (int index = 0; index < Ranges.Count; index++)
            {
                Pair range = Ranges[index];
                builtRanges.Append(range.ToString());
                if (index != (Ranges.Count - 1))
                    builtRanges.Append("; ");
            }

            return builtRanges.ToString();
        }

		public struct Pair
		{
			public long Start, End;

			public Pair(long s, long e)
			{
				Start = s;
				End = e;
			}

            public override string ToString()
            {
                // Uses the current culture's group separator, e.g. 1234567 prints as 1,234,567. A
                // single-value range prints without a dash.
                string s = Start.ToString("#,##0");
                if (End != Start)
                    s += "-" + End.ToString("#,##0");
                return s;
            }
		}
	}
}
