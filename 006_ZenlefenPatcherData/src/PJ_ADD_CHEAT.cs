/*
 * Plain serializable records, one per kind of report: cheats, errors, stat counters, launch
 * counts, download audits, installs and their failures, server reports, traffic, and install
 * updates. They hold no logic. Several repeat the fields of the HPPJ messages under lower-case
 * names, usually with the sender's address added.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	/// <summary>
	/// Cheat detection record: the process name and directory, file length and version, memory use
	/// and a seconds count, plus pixel check fields (an ID, a bitmap byte array and a width).
	/// </summary>
	[Serializable]
	public class PJ_ADD_CHEAT
	{
		public String ipAddr;
		public String process;
		public String dir;
		public long fileLen;
		public String fileVer;
		public long patcherVersion;
		public int productID;
		public long memory;
		public int seconds;
		public int pixelCheatID;
		public byte[] pixelBitmap;
		public int pixelWidth;
		public string os;
		public string username;
        public string cid;
	}

	/// <summary>
	/// Carries the same code, OS, patcher version and error text as HPPJ_ERROR_REPORT, adds the
	/// sender address, and gives code no -1 default.
	/// </summary>
	[Serializable]
	public class PJ_ADD_ERROR
	{
		public String ipAddr;
		public int code;
		public String os;
		public long patcherVersion;
		public String error;
	}

	/// <summary>
	/// One counter row: a PATCHER_STAT type, a free-text subtype and a count.
	/// </summary>
	[Serializable]
	public class PJ_ADD_STATS
	{
		public PATCHER_STAT typeID;
		public String subtype;
		public int count;
	}

	// For use with the patcher automation package only!
	[Serializable]
	public class PJ_ADD_LAUNCHES
	{
		public int productID;
		public int zenlefen;
		public int steam;
	}

	/// <summary>
	/// patcherVersion is ulong here but long in PJ_ADD_CHEAT and PJ_ADD_ERROR, so copying it
	/// between them needs a cast.
	/// </summary>
	[Serializable]
	public class PJ_AUDIT_DOWNLOAD
	{
		public String ipAddr;
        public int versionInfoID;
        public long totalBytes;
        public ulong patcherVersion;
        public Guid siteID;
	}

	[Serializable]
	public class PJ_ADD_INSTALL
	{
		public String ipAddr;
        public Guid installID;
        public bool newInstall;    // If false this is a reinstall

		public int installSource;   // maps directly to PUInstaller.InstallSource
	}

	/// <summary>
	/// Inherits address, installID, newInstall and installSource, and adds errorCode, matching the
	/// fields of HPPJ_REPORT_INSTALL_FAILURE.
	/// </summary>
	[Serializable]
	public class PJ_ADD_INSTALL_FAILURE : PJ_ADD_INSTALL
	{
		public int errorCode;
	}

	[Serializable]
	public class PJ_ADD_SERVER_REPORT
	{
		public String machineName;
		public String ipAddr;
		public int productID;
		public ulong swVer;
		public ulong patcherVer;
		public bool isRunning;
        public bool updateInProgress;   // If true, game shouldn't be treated as running
        public String missingEXEs;
        public int freeC;
        public int freeD;
	}

	[Serializable]
	public class PJ_ADD_AUDIT_TRAFFIC
	{
		public int uniqueIPs;
	}

	/// <summary>
	/// Names a download audit entry by address and versionInfoID, the same pair PJ_AUDIT_DOWNLOAD
	/// carries.
	/// </summary>
	[Serializable]
	public class PJ_CLEAR_AUDIT_DOWNLOAD
	{
		public String ipAddr;
		public int versionInfoID;
	}

	[Serializable]
	public class PJ_UPDATE_INSTALL_USER
	{
		public Guid installID;
        public string accountName;
        public Fingerprint fingerprint;
	}

    /// <summary>
    /// Has the same fields as HPPJ_FINGER_PRINT, but the two share no base type, so neither can be
    /// assigned to the other.
    /// </summary>
    [Serializable]
    public class Fingerprint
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

    [Serializable]
    public class PJ_UPDATE_INSTALL_PERF
    {
        public Guid installID;
        public string performance;
    }

    /// <summary>
    /// Partial update of an install keyed by installID. Nullable fields left null carry no value,
    /// and the same values appear, also nullable, in HPPJ_INSTALL_PROGRESS.
    /// </summary>
    [Serializable]
    public class PJ_UPDATE_INSTALL_0
    {
		public Guid installID;
		public String ipAddr;
        public int? portalID = null;   // portalID has a DEFAULT (constraint) in PATCHER_UNIV.dbo.INSTALL_LIST
        public int? newUserStep = null;    // newUserStep has a DEFAULT (constraint) in PATCHER_UNIV.dbo.INSTALL_LIST
        public int? downloadedMB = null;   // This increments by the new amount downloaded, not absolute amount
        public int? bandwidthKBytesPerSec = null;  // This references the 30 second time span
        public string cdn;
        public string os;
	};
}
