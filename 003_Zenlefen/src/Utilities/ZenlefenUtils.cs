using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zenlefen.Utilities
{
	/// <summary>
	/// File, folder and hashing helpers shared by the patcher's programs.
	/// </summary>
	public static class ZenlefenUtils
	{
		/// <summary>
		/// The files in folder matching pattern, oldest write first.
		/// </summary>
		public static List<FileInfo> GetDirectoryInWriteDateOrder(string folder, string pattern)
		{
			return new DirectoryInfo(folder).GetFiles(pattern).OrderBy(f => f.LastWriteTimeUtc).ToList();
		}

		/// <summary>
		/// The path of the newest file in folder matching pattern, or null when there is none.
		/// </summary>
		public static string GetNewestFile(string folder, string pattern)
		{
			FileInfo newest = GetDirectoryInWriteDateOrder(folder, pattern).LastOrDefault();
			return newest == null ? null : newest.FullName;
		}

		public static void CreateDirectoryIfDoesntExist(string folder)
		{
			if (!Directory.Exists(folder))
				Directory.CreateDirectory(folder);
		}

		public static byte[] ReadFileBytes(string path)
		{
			return File.ReadAllBytes(path);
		}

		public static void WriteBytesToFile(string path, byte[] bytes)
		{
			File.WriteAllBytes(path, bytes);
		}

		public static byte[] MD5FileHash(string path)
		{
			using (MD5 md5 = MD5.Create())
			using (FileStream stream = File.OpenRead(path))
				return md5.ComputeHash(stream);
		}

		public static byte[] MD5Hash(string text)
		{
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(Encoding.UTF8.GetBytes(text));
		}

		public static string BytesToHexString(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder(bytes.Length * 2);
			foreach (byte b in bytes)
				sb.Append(b.ToString("X2"));
			return sb.ToString();
		}

		/// <summary>
		/// Leaves folder existing and empty.
		/// </summary>
		public static void CreateDirectoryClean(string folder)
		{
			if (Directory.Exists(folder))
				DeleteDirectoryTree(folder);
			Directory.CreateDirectory(folder);
		}

		/// <summary>
		/// Copies the files directly in source into target, overwriting; a missing source copies nothing.
		/// </summary>
		public static void CopyTopLevelFilesOnly(string source, string target)
		{
			if (!Directory.Exists(source))
				return;
			foreach (string file in Directory.GetFiles(source))
				CopyFileIgnoreRO(file, Path.Combine(target, Path.GetFileName(file)));
		}

		/// <summary>
		/// Deletes the file even when it is read-only; a missing file is no error.
		/// </summary>
		public static void DeleteFileIgnoreRO(string path)
		{
			if (!File.Exists(path))
				return;
			File.SetAttributes(path, FileAttributes.Normal);
			File.Delete(path);
		}

		/// <summary>
		/// Copies source into target with all sub folders, overwriting; files that only the target
		/// has are left. A missing source, or the first file that fails, throws.
		/// </summary>
		public static void RecursiveDirCopyNotClean(string source, string target)
		{
			RecursiveDirCopy(source, target, false);
		}

		/// <summary>
		/// As RecursiveDirCopyNotClean, but goes on past a file that fails.
		/// </summary>
		public static void RecursiveDirCopyNoFail(string source, string target)
		{
			RecursiveDirCopy(source, target, true);
		}

		static void RecursiveDirCopy(string source, string target, bool ignoreFailures)
		{
			Directory.CreateDirectory(target);
			foreach (string file in Directory.GetFiles(source))
			{
				try
				{
					CopyFileIgnoreRO(file, Path.Combine(target, Path.GetFileName(file)));
				}
				catch
				{
					if (!ignoreFailures)
						throw;
				}
			}
			foreach (string dir in Directory.GetDirectories(source))
				RecursiveDirCopy(dir, Path.Combine(target, Path.GetFileName(dir)), ignoreFailures);
		}

		static void CopyFileIgnoreRO(string source, string target)
		{
			if (File.Exists(target))
				File.SetAttributes(target, FileAttributes.Normal);
			File.Copy(source, target, true);
		}

		/// <summary>
		/// Deletes folder and everything in it, read-only files included.
		/// </summary>
		public static void DeleteDirectoryTree(string folder)
		{
			foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
				File.SetAttributes(file, FileAttributes.Normal);
			Directory.Delete(folder, true);
		}

		/// <summary>
		/// Asks the Windows shell to redraw the desktop icons; elsewhere there is no shell to ask.
		/// </summary>
		public static void RefreshDesktop()
		{
			if (Environment.OSVersion.Platform == PlatformID.Win32NT)
				Win32.Shell32.SHChangeNotify(Win32.Shell32.SHCNE_ASSOCCHANGED, 0, IntPtr.Zero, IntPtr.Zero);
		}
	}
}
