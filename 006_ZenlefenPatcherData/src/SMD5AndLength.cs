/*
 * Pairs an MD5 byte array, stored by reference, with a uint length.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public struct SMD5AndLength
	{
		public byte[] MD5;
		public uint Length;

		public SMD5AndLength(byte[] md5, uint len )
		{
			MD5 = md5;
			Length = len;
		}
	}
}
