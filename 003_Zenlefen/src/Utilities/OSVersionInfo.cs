using System;

namespace Zenlefen.Utilities
{
	public static class OSVersionInfo
	{
		/// <summary>
		/// The OS name and version with its bitness, e.g. "Microsoft Windows NT 6.1.7601 Service Pack 1 64bit".
		/// </summary>
		public static string FullString
		{
			get { return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64bit" : " 32bit"); }
		}
	}
}
