using Xunit;

namespace Janus.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void ParseOrNullGivesNullForNullAndNonNumbers()
        {
            Assert.Null(Janus.Utils.Long.ParseOrNull(null));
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
            Assert.Equal(-9223372036854775808L, Janus.Utils.Long.ParseOrNull("-9223372036854775808"));
            Assert.Null(Janus.Utils.Long.ParseOrNull("9223372036854775808"));
            Assert.Equal(1, Janus.Utils.Int.ParseOrNull("4294967297"));
            Assert.Equal((ushort)1, Janus.Utils.UInt16.ParseOrNull("65537"));
            Assert.Equal((ushort)65535, Janus.Utils.UInt16.ParseOrNull("-1"));
        }

        [Fact]
        public void BooleanParseOrNullReadsEitherCase()
        {
            Assert.True(Janus.Utils.Boolean.ParseOrNull("TRUE"));
            Assert.False(Janus.Utils.Boolean.ParseOrNull("False"));
        }
    }
}
