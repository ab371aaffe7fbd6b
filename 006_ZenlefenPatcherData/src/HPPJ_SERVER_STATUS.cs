/*
 * Server status request listing product IDs, with a reply type mapping int keys to statuses.
 * ToString shows only the first ID, or - when the list is empty.
 */
using System;
using System.Collections.Generic;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_SERVER_STATUS : HPPJ_BASE
	{
		public List<int> ProductIDs = new List<int>();

		public override string NAME { get { return "SERVER_STATUS"; } }

		public override string ToString()
		{
			return "SERVER_STATUS " + (ProductIDs.Count == 0 ? "-" : ProductIDs[0].ToString());
		}
	}

	[Serializable]
	public class HPREPLY_SERVER_STATUS
	{
		public Dictionary<int, Product.SERVER_STATUS> Status;
	}
}
