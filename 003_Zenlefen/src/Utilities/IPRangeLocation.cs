using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

namespace Zenlefen.Utilities
{
	[Serializable]
	public class IPRangeLocation
	{
		static IPRangeLocation[] MasterList;

		public uint Start;		//inclusive
		public uint End;		//inclusive
		public string Country;
		public string Continent;

		public IPRangeLocation(uint s, uint e, string country, string continent)
		{
			Start = s;
			End = e;
			Continent = continent;
			Country = country;
		}

		//paramterless constructor so the serializer can use it:
		public IPRangeLocation() { }

		public override string ToString()
		{
			string s = "";

			// On a little-endian host GetBytes gives the least significant byte first. Reversing
			// puts the first octet first, the order IPAddress expects.
			byte[] bytes = BitConverter.GetBytes(Start);
			Array.Reverse(bytes);
			IPAddress ip = new IPAddress(bytes);
            s += "(" + ip.ToString() + " - ";

			bytes = BitConverter.GetBytes(End);
			Array.Reverse(bytes);
			ip = new IPAddress(bytes);

			s += ip.ToString() + ") " + Continent + ":" + Country;
			return s;
		}

		public static void InitDB(List<IPRangeLocation> data)
		{
			MasterList = data.ToArray();
		}

		public static void InitDB(string filename)
		{
			MasterList = DeserializeFromBytes(filename);
		}

		//serializing to my own structure for better speed and size:
		public static void SerializeToFile(string filename, IPRangeLocation[] ips)
		{
			// 12 bytes per range plus a 4-byte count, so 1000 ranges take 12004 bytes. Integers
			// are written in host byte order by BitConverter.
			byte[] bytes = new byte[ips.Length*((4+4+2+2)) + 4];
			//(4 bytes for start, 4 bytes for end, 2 bytes country, 2 bytes continent)
			//+ 4 bytes for the count of how many elements...
			BitConverter.GetBytes(ips.Length).CopyTo(bytes, 0);

			int bytesOffset = 4;
			for (int i = 0; i < ips.Length; i++)
			{
				IPRangeLocation ip = ips[i];
				BitConverter.GetBytes(ip.Start).CopyTo(bytes, bytesOffset);
				bytesOffset += 4;

				BitConverter.GetBytes(ip.End).CopyTo(bytes, bytesOffset);
				bytesOffset += 4;

				// Only the low byte of each char is kept. Codes need at least two characters, and
				// any beyond the second are dropped.
				bytes[bytesOffset++] = (byte)ip.Country[0];			//Country two-letter code
				bytes[bytesOffset++] = (byte)ip.Country[1];

				bytes[bytesOffset++] = (byte)ip.Continent[0];   //continent two-letter code
				bytes[bytesOffset++] = (byte)ip.Continent[1];
			}

			ZenlefenUtils.WriteBytesToFile(filename, bytes);
		}

		public static IPRangeLocation[] DeserializeFromBytes(string filename)
		{
			byte[] bytes = ZenlefenUtils.ReadFileBytes(filename);
			// The count is trusted as read; a file holding fewer than count records throws partway
			// through.
			int count = BitConverter.ToInt32(bytes, 0);
			int offset = 4;

			IPRangeLocation[] ips = new IPRangeLocation[count];
			for (int i = 0; i < count; i++)
			{
				IPRangeLocation ip = new IPRangeLocation();
				ip.Start = BitConverter.ToUInt32(bytes, offset);
				offset += 4;

				ip.End = BitConverter.ToUInt32(bytes, offset);
				offset += 4;

				ip.Country = new string(new char[] { (char)bytes[offset], (char)bytes[offset + 1] });
				offset += 2;

				ip.Continent = new string(new char[] { (char)bytes[offset], (char)bytes[offset + 1] });
				offset += 2;

				ips[i] = ip;
			}

			return ips;
		}

		/// <summary>
		/// Binary search requires MasterList to be sorted by Start with non-overlapping ranges.
		/// Before InitDB, or after InitDB with no ranges, it returns false with both outputs null.
		/// </summary>
		public static bool LookupCountryAndContinentFromIP(IPAddress ip, out string country, out string continent)
		{
			country = continent = null;
			if (MasterList == null || MasterList.Length == 0)
				return false;
			int min = 0;				//inclusive
			int max = MasterList.Length;	//exclusive - one past the max index at the start

			//dot-notation is used in a list of arrays - the RIGHT byte is the leftmost...
			//with the dot-notation, 0 is most significant...

			byte[] bytes = ip.GetAddressBytes();
			// GetAddressBytes is in network order. Reversed and read on a little-endian host, it
			// gives the same numbering as Start and End. Assumes a four-byte IPv4 address.
			Array.Reverse(bytes);
			uint findIP = BitConverter.ToUInt32(bytes, 0);

			IPRangeLocation item;
            int index = (min + max) / 2;

			//binary search for a bit...  should be done in a lot less than two dozen comparison loops...
            while ((max-min) > 1)
            {
                index = (min + max) / 2;

                item = MasterList[index];
                if ((findIP >= item.Start) && (findIP <= item.End))
                    break;

                if (findIP < item.Start)
                    max = index;
                else
                    min = index;
            }

            //always get checked on the last one even if we got bumped a bit outside...
            item = MasterList[index];
            if ((findIP >= item.Start) && (findIP <= item.End))
            {
                country = item.Country;
                continent = item.Continent;
                return true;
            }

            item = MasterList[min];
            if ((findIP >= item.Start) && (findIP <= item.End))
            {
                country = item.Country;
                continent = item.Continent;
                return true;
            }

            if (max < MasterList.Length)
            {
                item = MasterList[max];
                if ((findIP >= item.Start) && (findIP <= item.End))
                {
                    country = item.Country;
                    continent = item.Continent;
                    return true;
                }
            }


			//not found, return null and false
            return false;
		}
	}
}
