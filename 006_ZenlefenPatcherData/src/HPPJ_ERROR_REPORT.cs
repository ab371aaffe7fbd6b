/*
 * Error report message: a code that is -1 until set, patcher version, OS text and error text.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPPJ_ERROR_REPORT : HPPJ_BASE
	{
		public int Code = -1;
		public long PatcherVersion;
		public string OS;
        public string Error;

		public override string NAME { get { return "ERROR_REPORT"; } }

		public override string ToString()
		{
			return "ERROR_REPORT";
		}
	}
}
