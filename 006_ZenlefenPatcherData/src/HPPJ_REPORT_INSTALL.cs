/*
 * Install report message. Source is -1 until set, and ToString logs SiteID with Source.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_REPORT_INSTALL : HPPJ_BASE
	{
		public int Source = -1;    // PUInstaller.InstallSource (enumeration)

		public override string NAME { get { return "REPORT_INSTALL"; } }

		public override string ToString()
		{
			return "REPORT_INSTALL " + SiteID + " :: " + Source;
		}
	}
}
