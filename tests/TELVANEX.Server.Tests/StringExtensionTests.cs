/*
 * Checks that GetPartyType maps a code's first digit to a party type name, and returns an empty
 * string for a leading letter or empty input.
 */
using Xunit;

namespace TELVANEX.Server.Tests
{
    public class StringExtensionTests
    {
        [Fact]
        public void GetPartyType_ClassifiesByTheFirstDigit_AndANonDigitIsNoParty()
        {
            Assert.Equal("organization", "100234".GetPartyType());
            Assert.Equal("partner", "700234".GetPartyType());
            Assert.Equal("master", "000234".GetPartyType());
            Assert.Equal("", "A00234".GetPartyType());
            Assert.Equal("", "".GetPartyType());
        }
    }
}
