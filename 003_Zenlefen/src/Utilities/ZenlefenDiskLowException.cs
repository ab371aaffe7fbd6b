using System;
using System.Runtime.Serialization;

namespace Zenlefen.Utilities
{
    /// <summary>
    /// This Exception Is To Indicate A Very Specifiec Error For Our TCC Software
	/// </summary>
    [Serializable]
    public class ZenlefenDiskLowException : Exception
    {
        public ZenlefenDiskLowException()
        {
        }

		/// <summary>
		/// Serialization constructor needed so the exception can be rebuilt across remoting or
		/// AppDomain boundaries.
		/// </summary>
		protected ZenlefenDiskLowException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
