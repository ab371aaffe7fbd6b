using System;

namespace Zenlefen.Patcher.Data
{
	/// <summary>
	/// A ban entry of the patcher database; the patcher reads none of its members.
	/// </summary>
	[Serializable]
	public class Ban
	{
	}
}
