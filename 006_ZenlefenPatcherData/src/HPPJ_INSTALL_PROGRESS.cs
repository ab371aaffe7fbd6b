/*
 * Install progress message. The nullable counters stay null unless set, so a sender can leave any
 * of them out, and ToString tags the message with SiteID. HPPJ_FINGER_PRINT is a plain record of
 * screen size, colour depth, language, platform, time offset and touch support.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_INSTALL_PROGRESS : HPPJ_BASE
	{
		public int? NewUserStep =null;
		public int? PortalID =null;
		public int? DownloadMB =null;
		public int? BandwidthKBs =null;
		public string CDN;
		public string OS;
		public string AN;
        public string WinPerf;
        public HPPJ_FINGER_PRINT fp;

		public override string NAME { get { return "INSTALL_PROGRESS"; } }

		public override string ToString()
		{
			return "INSTALL_PROGRESS " + SiteID;
		}
	}

    [Serializable]
    public class HPPJ_FINGER_PRINT
    {
        public string ip;
        public int source;
        public int height;
        public int width;
        public int bpp;
        public string lang;
        public string platform;
        public bool is64Bit;
        public int timeOffset;
        public bool touchEnabled;
    }
}
