/*
 * Checks how DestinyArenaConfig builds a robot guid from a rank and reads the rank back, and which
 * guid shapes it rejects.
 */
using ETHotfix;
using Xunit;

namespace Server.Tests
{
    public class BuildTests
    {
        [Fact]
        public void RobotGuidsAreThePrefixAndAPositiveRank()
        {
            Assert.Equal("Robot7", DestinyArenaConfig.BuildDestinyArenaRobotGuid(7));
            // Leading zeros still parse, so "Robot007" gives rank 7, though building rank 7 gives
            // "Robot7"; a zero, signed, spaced or out-of-int-range tail, or a bare lowercase
            // prefix, is refused.
            Assert.True(DestinyArenaConfig.TryGetDestinyArenaRobotRank("Robot007", out int rank));
            Assert.Equal(7, rank);
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot0"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot-3"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot 5"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot99999999999"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("robot"));
        }
    }
}
