/*
 * Meta update request for one product. ToString requires ProductToCheck to be non-null.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_VERSION_META_UPDATE : HPPJ_BASE
	{
		public Product ProductToCheck;

		public override string NAME { get { return "VERSION_META"; } }

		public override string ToString()
		{
			return "VERSION_META " + ProductToCheck.ProductID;
		}
	}
}
