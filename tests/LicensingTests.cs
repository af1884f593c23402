/*
 * Checks that licence text that does not decode gives a demo once per Licensing instance. A second
 * check on the same instance is refused and leaves the licence invalid.
 */
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Janus.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void TextThatDoesNotDecodeGivesOneDemoOnly()
        {
            var licensing = new Janus.Licensing.Licensing();

            // The first check grants demo status.
            Assert.True(licensing.CheckLicense("not a licence", "STANDARD", 1));
            Assert.Equal("DEMO", licensing.StatusLicense());
            Assert.True(licensing.IsValidLicense());

            // On the same instance the second check fails.
            Assert.False(licensing.CheckLicense("0A1B", "STANDARD", 1));
            Assert.False(licensing.IsValidLicense());
        }
    }
}
