/*
 * Checks that CompareVersions orders numeric parts, pads a missing part with 0 and puts null or
 * empty lowest.
 */
using FenleNix.Core;
using Xunit;

namespace FenleNix.Tests
{
    public class PathsTests
    {
        [Fact]
        public void CompareVersionsGoesPartByPart()
        {
            Assert.True(Paths.CompareVersions("1.10.0", "1.9.2") > 0);
            Assert.True(Paths.CompareVersions("1.2.0", "1.2.1") < 0);
            // The missing third part of 1.2 counts as 0, so the two are equal.
            Assert.Equal(0, Paths.CompareVersions("1.2", "1.2.0"));
            Assert.True(Paths.CompareVersions("0.0.1", null) > 0);
            Assert.True(Paths.CompareVersions("", "0.0.1") < 0);
            Assert.Equal(0, Paths.CompareVersions(null, ""));
        }
    }
}
