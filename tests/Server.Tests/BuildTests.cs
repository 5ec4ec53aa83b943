using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    public class BuildTests
    {
        [Fact]
        public void RobotGuidsAreThePrefixAndAPositiveRank()
        {
            Assert.Equal("Robot7", DestinyArenaConfig.BuildDestinyArenaRobotGuid(7));
            Assert.True(DestinyArenaConfig.TryGetDestinyArenaRobotRank("Robot007", out int rank));
            Assert.Equal(7, rank);
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot0"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot-3"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot 5"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("Robot99999999999"));
            Assert.False(DestinyArenaConfig.IsDestinyArenaRobotGuid("robot"));
        }

        [Fact]
        public void DataFromJsonConvertsAndMissingKeysReadDefaults()
        {
            DData data = DData.FromJson("{\"n\":5,\"b\":true,\"s\":\"x\",\"a\":[1,2],\"d\":{\"k\":7},\"ds\":[{\"k\":1}]}");
            Assert.Equal(5, data.QueryInt("n"));
            Assert.Equal(5L, data.QueryLong("n"));
            Assert.True(data.QueryBoolean("b"));
            Assert.Equal(new[] { 1, 2 }, data.QueryIntArray("a"));
            Assert.Equal(7, data.QueryData("d").QueryInt("k"));
            Assert.Equal(1, data.QueryDataArray("ds")[0].QueryInt("k"));
            Assert.Equal(9, data.QueryInt("missing", defaultValue: 9));
            Assert.Null(data.QueryData("missing"));
            Assert.Null(data.QueryIntArray("missing"));

            // A deep copy shares no nested data.
            DData copy = new DData();
            copy.CopyDeeply(data);
            copy.QueryData("d").SetInt("k", 8);
            Assert.Equal(7, data.QueryData("d").QueryInt("k"));
            DData.Empty.SetInt("k", 1);
            Assert.Equal(0, DData.Empty.Count);
        }

        [Fact]
        public void ErrorsCarryTheirKeyAndAreNoSuccess()
        {
            Assert.True(ErrType.IsSuccess(ResponseUtil.Success));
            Assert.False(ErrType.IsSuccess(ResponseUtil.CommonError("NotOpen")));
            Assert.False(ErrType.IsSuccess(ResponseUtil.CommonError("")));
            Assert.False(ErrType.IsSuccess(null));
            Assert.Equal("NotOpen", ResponseUtil.CommonError("NotOpen").QueryString("error"));
            ResponseUtil.Success.SetInt("freeTimes", 5);
            Assert.Equal(0, ResponseUtil.Success.Count);
        }

        [Fact]
        public void GuidsAreBase36UidsAndSeededRandomsRepeat()
        {
            Assert.Equal(17799710, RadixHelper.UID("alice"));
            Assert.Equal("alice", RadixHelper.UID(17799710L));
            Assert.True(CastlePeakConfig.IsRobot(RadixHelper.UID("zz")));
            Assert.False(CastlePeakConfig.IsRobot(RadixHelper.UID("alice")));
            using (RandomX a = RandomX.Get(42))
            using (RandomX b = RandomX.Get(42))
            {
                Assert.Equal(a.SelectNFromM(20, 4), b.SelectNFromM(20, 4));
            }
        }
    }
}
