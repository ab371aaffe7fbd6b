/*
 * Declares the shell32 call that tells the Windows shell file associations changed.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlefen.Utilities.Win32
{
	public static class Shell32
	{
		public const int SHCNE_ASSOCCHANGED = 0x08000000;

		[DllImport("shell32.dll")]
		public static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
	}
}
