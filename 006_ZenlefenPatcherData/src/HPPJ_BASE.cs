/*
 * Fields common to every patcher message, plus a checksum kept in X over SiteID, B and MachineName
 * only. Call SetHash after those three are set, and HashIsOK recomputes the checksum to compare.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public abstract class HPPJ_BASE
	{
		public Guid SiteID;
		public string MachineName;
		public ulong X;
        public byte[] B;
        public bool Steam;
        public string WinVer;
        public ulong HPVer;
        public int FreeGB; // drive the patcher is installed on

		public abstract string NAME { get; }

		/// <summary>
		/// Multiplies each byte into the result with a rising counter. OR 1 keeps each byte factor
		/// nonzero, and the ulong product wraps on overflow in an unchecked context.
		/// </summary>
		public ulong CalcHash()
		{
			ulong result = 25913241;
			byte[] siteID = SiteID.ToByteArray();
			ulong counter = 51;
			foreach ( byte b in siteID ){
				result = result * counter * ( ulong ) ( b ^ 0xBE | 0x01 );
				counter += 5;
			}
			if ( B != null ){
				foreach ( byte b in B ){
					result = result * counter * ( ulong ) ( b ^ 0xA5 | 0x01 );
					counter += 9;
				}
			}
			if ( MachineName != null ){
				foreach ( char b in MachineName.ToCharArray() ){
					result = result * counter * ( ulong ) ( b | 0x01 );
					counter += 99;
				}
			}
			return result;
		}

		public void SetHash()
		{
			X = CalcHash();
		}

		public bool HashIsOK
		{
			get { return X == CalcHash(); }
		}

	}
}
