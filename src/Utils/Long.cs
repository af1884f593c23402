/*
 * Converts text to a nullable long, returning null instead of throwing for null, non-integer or
 * out-of-range input.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
    public class Long
    {
        public static long? ParseOrNull(String value)
        {
            if (value != null)
            {
                // Accepts an optional minus sign and digits only, so "-42" passes, while "+5", "
                // 7" and "1.0" give null.
                Regex rx = new Regex(@"^-?\d+$");
                MatchCollection ms = rx.Matches(value);
                if (ms.Count == 1)
                {
                    try
                    {
                        // Text that passes the pattern but is too large, such as
                        // "9223372036854775808", throws OverflowException here, which is caught
                        // and gives null.
                        return long.Parse(value);
                    }
                    catch
                    { }
                }
                return null;
            }
            else
            {
                return null;
            }
        }
    }
}
