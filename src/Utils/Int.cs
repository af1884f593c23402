namespace Janus.Utils
{
    /// <summary>Utility class for parsing strings to an int type</summary>
    public class Int
    {
        ///<summary>Validates if the string can be parsed to an int value</summary>
        ///<param name="value">The string input</param>
        ///<returns>If the string can be parsed, returns a new <c>Int</c> value;
        /// if not, returns <c>null</c></returns>
        public static int? ParseOrNull(string value)
        {
            long? l = Long.ParseOrNull(value);
            return (l >= int.MinValue && l <= int.MaxValue) ? (int?) l.GetValueOrDefault() : (int?) null;
        }
    }
}
