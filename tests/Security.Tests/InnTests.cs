/*
 * Exercises the static validators of the Inn class on taxpayer identifiers. Each valid number is
 * paired with the same number with its last digit changed, and the length and character-set rules
 * are probed with short, padded or lettered strings.
 */
using CYSAVEX.RALMEDEX.ClientCore.Class.Common;
using Xunit;

namespace Security.Tests
{
    public class InnTests
    {
        [Fact]
        public void CheckInnAcceptsOnlyRightCheckDigits()
        {
            Assert.True(Inn.CheckInn("7707083893"));
            Assert.False(Inn.CheckInn("7707083894"));
            Assert.True(Inn.CheckInn("500100732259"));
            Assert.False(Inn.CheckInn("500100732250"));
            // Wrong length, letters and a trailing space are each refused, even though their
            // leading signs match the accepted ten-digit number.
            Assert.False(Inn.CheckInn("77070838"));
            Assert.False(Inn.CheckInn("77070838ab"));
            Assert.False(Inn.CheckInn("770708389 "));
        }

        [Fact]
        public void CheckOgrnAcceptsOnlyRightCheckDigits()
        {
            Assert.True(Inn.CheckOgrn("1027700132195"));
            Assert.False(Inn.CheckOgrn("1027700132196"));
            Assert.True(Inn.CheckOgrn("304500116000157"));
            Assert.False(Inn.CheckOgrn("304500116000158"));
            Assert.False(Inn.CheckOgrn("10277001321"));
            Assert.False(Inn.CheckOgrn("102770013219 "));
        }

        [Fact]
        public void CheckKppWantsNineSigns()
        {
            // Letters inside a KPP are accepted, unlike in INN and OGRN, but a hyphen or a tenth
            // sign is not.
            Assert.True(Inn.CheckKpp("773601001"));
            Assert.True(Inn.CheckKpp("7736AB001"));
            Assert.False(Inn.CheckKpp("7736-1001"));
            Assert.False(Inn.CheckKpp("7736010015"));
        }
    }
}
