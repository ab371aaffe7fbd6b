/*
 * Version check for one product, or a meta-only check when ProductToCheck is null; IsMetaCheckOny
 * then returns true and ToString prints NULL. DeferList starts empty, and Valid starts true.
 */
using System;
using System.Collections.Generic;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_VERSION_CHECK : HPPJ_BASE
	{
		public Product ProductToCheck;
		public List<int> DeferList = new List<int>();
        public DateTime LastLaunchGMT;
        public DateTime MetaModifedTimeGMT;
        public bool TestClient;
        public bool Valid = true;
        public string Lang;

		public override string NAME { get { return "VERSION_CHECK"; } }
		public bool IsMetaCheckOny { get { return ProductToCheck == null;} }

		public override string ToString()
		{
			if ( ProductToCheck != null )
				return "VERSION_CHECK " + ProductToCheck.ProductID;
			else
				return "VERSION_CHECK NULL";
		}
	}
}
