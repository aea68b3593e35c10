/*
 * Each case builds an ArterialZone from inline region XML, or from no element at all, and checks
 * IsChanceLocked against the expected flag; the cases cover the three locking hashes, an unlisted
 * number, a hexadecimal spelling, an empty lock key, and a region with no lock key.
 */
using System.Xml.Linq;
using Xunit;

namespace ArterialBleedoutModifier.Tests
{
    public class ArterialZoneTests
    {
        // The lock rule that single and multi edit rest on: only the three listed decimal hashes lock.
        [Theory]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey><Hash>3424885018</Hash></BleedoutChanceIfEnabledLockKey></Item>", true)]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey><Hash>291437476</Hash></BleedoutChanceIfEnabledLockKey></Item>", true)]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey><Hash>428021639</Hash></BleedoutChanceIfEnabledLockKey></Item>", true)]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey><Hash>12345</Hash></BleedoutChanceIfEnabledLockKey></Item>", false)]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey><Hash>0xCC23991A</Hash></BleedoutChanceIfEnabledLockKey></Item>", false)]
        [InlineData("<Item><BleedoutChanceIfEnabledLockKey /></Item>", false)]
        [InlineData("<Item><BleedoutType>TYPE</BleedoutType></Item>", false)]
        [InlineData(null, false)]
        public void IsChanceLocked_OnlyForListedDecimalHashes(string regionXml, bool locked)
        {
            // A null case skips parsing and leaves XmlElement null, so IsChanceLocked must return
            // false when there is no region element.
            var zone = new ArterialZone { XmlElement = regionXml == null ? null : XElement.Parse(regionXml) };

            // The hexadecimal, empty-key and missing-key cases all expect false, so only the
            // listed decimal values lock.
            Assert.Equal(locked, zone.IsChanceLocked);
        }
    }
}
