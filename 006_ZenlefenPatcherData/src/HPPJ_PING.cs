/*
 * Ping message carrying one number that stays -1 until assigned.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_PING : HPPJ_BASE
	{
		public int PingNumber = -1;

		public override string NAME { get { return "PING"; } }

		public override string ToString()
		{
			return "PING";
		}
	}
}
