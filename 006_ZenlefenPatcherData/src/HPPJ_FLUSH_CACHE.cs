/*
 * Cache flush message. OK is true only when FC equals one fixed constant, so the default -1 reads
 * as false.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_FLUSH_CACHE : HPPJ_BASE
	{
		public int FC = -1;

		public override string NAME { get { return "FLUSH_CACHE"; } }

		public bool OK { get { return FC == 12416103; } }

		public override string ToString()
		{
			return "FLUSH_CACHE";
		}
	}
}
