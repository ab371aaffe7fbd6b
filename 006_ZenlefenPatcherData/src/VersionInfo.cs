/*
 * Holds one product version's number, the version it patches from, its state flags and
 * prerequisites as serialized fields; sorting orders by version number alone.
 */
using System;
using System.Collections.Generic;

namespace Zenlefen.Patcher.Data
{
	/// <summary>
	/// One version of a product as the dispatch server describes it; versions order by
	/// VersionNumber.
	/// </summary>
	[Serializable]
	public class VersionInfo : IComparable<VersionInfo>
	{
		public enum STATUS { NONE, IMPORTED }
		public enum ENABLE_MODE { DISABLED, TEST_ONLY, ENABLED }

		public ulong VersionNumber;
		public ulong PatchFromVersionNumber;
		public bool NewInstall;
		public bool OnDeck;
		public bool IsLive;
		public bool IsRunnable;
		public bool IsSteamBased;
		public bool IsObsolete;
		public bool OutOfDate;
		public bool DBRequireSteamToPatch;
		public STATUS Status;
		public ENABLE_MODE EnableMode;
		public DateTime EffectiveDateGMT;
		public List<string> PreReqsToRun = new List<string>();

		public bool GetDBRequireSteamToPatch()
		{
			return DBRequireSteamToPatch;
		}

		public int CompareTo(VersionInfo other)
		{
			// Ascending: 100 sorts before 200, and the flags play no part; a null other throws.
			return VersionNumber.CompareTo(other.VersionNumber);
		}

		public override string ToString()
		{
			// For example "Version 100 install NONE" or "Version 101 patch from 100 IMPORTED".
			return "Version " + VersionNumber + (NewInstall ? " install" : " patch from " + PatchFromVersionNumber) + " " + Status;
		}
	}
}
