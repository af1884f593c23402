/*
 * Checks the ParseOrNull helpers. Each returns the parsed value, or null for null, empty,
 * malformed or out-of-range text, instead of throwing.
 */
using Xunit;

namespace Janus.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ParseOrNullGivesNullForNullAndNonNumbers()
        {
            Assert.Null(Janus.Utils.Long.ParseOrNull(null));
            // The integer parsers do not accept a decimal point.
            Assert.Null(Janus.Utils.Long.ParseOrNull("1.5"));
            Assert.Null(Janus.Utils.Int.ParseOrNull("12a"));
            Assert.Null(Janus.Utils.UInt16.ParseOrNull(""));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull(null));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull("yes"));
        }

        [Fact]
        public void ParseOrNullReadsNumbersSignsAndRanges()
        {
            Assert.Equal(-42, Janus.Utils.Int.ParseOrNull("-42"));
            // long.MinValue parses, while one more than long.MaxValue gives null rather than an
            // overflow.
            Assert.Equal(-9223372036854775808L, Janus.Utils.Long.ParseOrNull("-9223372036854775808"));
            Assert.Null(Janus.Utils.Long.ParseOrNull("9223372036854775808"));
            Assert.Equal(int.MinValue, Janus.Utils.Int.ParseOrNull("-2147483648"));
            Assert.Null(Janus.Utils.Int.ParseOrNull("3000000000"));
            // UInt16 accepts only 0 to 65535, so 70000 and -1 both give null.
            Assert.Equal((ushort)65535, Janus.Utils.UInt16.ParseOrNull("65535"));
            Assert.Null(Janus.Utils.UInt16.ParseOrNull("70000"));
            Assert.Null(Janus.Utils.UInt16.ParseOrNull("-1"));
        }

        [Fact]
        public void BooleanParseOrNullReadsEitherCase()
        {
            // Case is ignored: the upper-case and the capitalised spellings both parse.
            Assert.True(Janus.Utils.Boolean.ParseOrNull("TRUE"));
            Assert.False(Janus.Utils.Boolean.ParseOrNull("False"));
        }
    }
}
