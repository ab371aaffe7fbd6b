/*
 * Server reply whose Action chooses the payload that applies. META uses Meta and MEffectiveGMT,
 * UPDATE_PRODUCT uses UpdatedProduct, and the two import actions and GET use VersionToGet.
 */
using System;

namespace Zenlefen.Patcher.Data
{
	[Serializable]
	public class HPREPLY_DISPATCH
	{
        [Serializable]
        public enum ACTION { NOTHING, META, UPDATE_PRODUCT, ACTIVATE_IMPORTED, DELETE_IMPORTED, GET, MAX }

        public DateTime MEffectiveGMT = DateTime.MinValue;
		public ACTION Action;
		public VersionInfo VersionToGet;
		public Product UpdatedProduct;
        public byte[][] Meta;
        public object Other;

		public override string ToString()
		{
			String r = "Dispatch: " + Action;

			// NOTHING and MAX append nothing. Each other case dereferences its payload, so that
			// payload must be set, and META also needs at least one Meta entry.
			switch ( Action )
			{
				case ACTION.META:
				r += "; " + MEffectiveGMT + "," + Meta[0].Length;
				break;
				case ACTION.UPDATE_PRODUCT:
				r += "; " + UpdatedProduct.ToString();
				break;
				case ACTION.ACTIVATE_IMPORTED:
				case ACTION.DELETE_IMPORTED:
				case ACTION.GET:
				r += "; " + VersionToGet.ToString();
				break;
			}
			return r;
		}
	}
}
