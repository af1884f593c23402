/*
 * Returns true or false only when the whole string is "true" or "false" in any letter case, and
 * null for null, padded or any other text.
 */
using System;
using System.Text.RegularExpressions;
namespace Janus.Utils
{
    public class Boolean
    {
        public static bool? ParseOrNull(string value)
        {
            if (value != null)
            {
                Regex r = new Regex(@"^(false|true)$");
                MatchCollection m = r.Matches(value.ToLower());
                if (m.Count == 1)
                {
                    try
                    {
                        return bool.Parse(value);
                    }
                    catch
                    {
                        //do nothing
                    }
                }
            }
            return null;
        }
    }
}
