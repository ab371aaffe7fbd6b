/*
 * Uninstall report with no fields of its own. ToString shows SiteID.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_REPORT_UNINSTALL : HPPJ_BASE
	{

		public override string NAME { get { return "REPORT_UNINSTALL"; } }

		public override string ToString()
		{
			return "REPORT_UNINSTALL " + SiteID;
		}
	}
}
