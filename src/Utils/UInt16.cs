using System;

namespace Janus.Utils
{
	public class UInt16
	{
        /// <summary>
        /// Returns a nullable ushort
        /// </summary>
        /// <param name="value">Value to attempt to convert.</param>
        /// <returns>ushort or null</returns>
        public static ushort? ParseOrNull(string value)
        {
			long? rhs = Long.ParseOrNull(value);
			return rhs == null || rhs < ushort.MinValue || rhs > ushort.MaxValue ? (ushort?)null : (ushort)rhs;
        }
	}
}
