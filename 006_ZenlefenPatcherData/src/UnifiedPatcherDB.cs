/*
 * One serializable snapshot of patcher data: products, games, hosts, bans, test client addresses,
 * whitelisted executables, Code1 and Code2 byte arrays, and cheat data. Both effective times stay
 * DateTime.MaxValue until assigned.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class UnifiedPatcherDB
	{
		public Product[] Products;
		public Game[] Games;
		public Host[] Hosts;
		public Ban[] Bans;
		public List<IPAddress> TestClients;
		public List<WhitelistExecutable> WhitelistEXEs;
		public byte[] Code1;
		public byte[] Code2;
		public byte[] CheatEXEManifest;
		public DateTime CheatEffectiveGMT = DateTime.MaxValue;
		public DateTime Code1EffectiveGMT = DateTime.MaxValue;
		public Dictionary<Int32, Product.SERVER_STATUS> ServerStatus;
		public List<Guid> SpamGUIDs;
	}
}
