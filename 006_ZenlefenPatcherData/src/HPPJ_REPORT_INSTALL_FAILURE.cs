/*
 * Install failure report: the install report's Source plus an errorCode. ToString shows only
 * SiteID and Source, never errorCode.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_REPORT_INSTALL_FAILURE : HPPJ_BASE
	{
		public int Source = -1;    // PUInstaller.InstallSource (enumeration)
		public int errorCode;

		public override string NAME { get { return "REPORT_INSTALL_FAILURE"; } }

		public override string ToString()
		{
			return "REPORT_INSTALL_FAILURE " + SiteID + " :: " + Source;
		}
	}
}
