using System;

namespace Zenlefen.Patcher.Data
{
	/// <summary>
	/// A server entry of the patcher database; the patcher reads none of its members.
	/// </summary>
	[Serializable]
	public class Host
	{
	}
}
