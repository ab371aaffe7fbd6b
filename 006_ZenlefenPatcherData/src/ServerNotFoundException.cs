using System;

namespace Zenlefen.Patcher.Data
{
	/// <summary>
	/// Server was not found in the db
	/// </summary>
	public class ServerNotFoundException : Exception
	{
		private bool IsFlat;
		/// <summary>
		/// isFlat picks the message: flat file servers or compressed ones.
		/// </summary>
		public ServerNotFoundException(bool isFlat) : base( isFlat ? "Flat file servers not found" : "Compressed file servers not found")
		{
			IsFlat = isFlat;
		}
	}
}
