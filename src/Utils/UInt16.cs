/*
 * Parses text through Long.ParseOrNull and returns null when there is no result or it lies outside
 * 0–65535. For example, "70000" and "-1" give null instead of wrapping around.
 */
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
			long? number = Long.ParseOrNull(value);
			return number == null || number < ushort.MinValue || number > ushort.MaxValue ? (ushort?)null : (ushort)number;
        }
	}
}
