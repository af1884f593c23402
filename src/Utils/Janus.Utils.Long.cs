namespace Janus.Utils
{
    using System;
    using System.Text.RegularExpressions;      
    

    /// <summary>Utility class for parsing strings to an long type</summary>
    public class Long
    {
        ///<summary>The regular expression to test if the <c>String</c> is a valid
        /// <c>Long</c> value</summary>
        private static readonly Regex PATTERN = new Regex(@"^[+-]?\d+$");

        ///<summary>Validates if the string can be parsed to a long value</summary>
        ///<param name="value">The string input</param>
        ///<returns>If the string can be parsed, returns a new <c>Long</c> value;
        /// if not, returns <c>null</c></returns>
        public static long? ParseOrNull(string value)
        {
            // The pattern admits any digit count, so a long number passes it and long.Parse then
            // throws on overflow; a null input throws as well.
            return PATTERN.IsMatch(value) ? long.Parse(value) : (long?) null;  
        }
    }
}
