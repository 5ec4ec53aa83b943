using System.Collections.Generic;
using System.Linq;
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    public class StandInTests
    {
        private static T Run<T>(ETTask<T> task) => task.GetResult();

        [Fact]
        public void TheArenaBoardIsOrderedByRankAndABeatenRobotLeavesNoGap()
        {
            Api.Rank.Reset();
            Dictionary<string, int> robots = Enumerable.Range(1, 256).ToDictionary(r => "Robot" + r, r => r);
            Run(Api.Rank.TryInsertAsync(1020, robots, 5));
            // What the zone does when a newcomer beats the robot at 250.
            Api.Rank.DeleteAsync(1020, "Robot250", 5).GetResult();
            Run(Api.Rank.TryInsertAsync(1020, "alice", 250, 5));

            Assert.Equal(250, Run(Api.Rank.QueryIndexAsync(1020, "alice", 5)));
            Assert.Equal("alice", Run(Api.Rank.QueryAsync(1020, 250, 5)).Guid);
            Assert.Equal("Robot251", Run(Api.Rank.QueryAsync(1020, 251, 5)).Guid);
            Assert.Equal(256, Run(Api.Rank.CountAsync(1020, 5)));
            Assert.Equal(0, Run(Api.Rank.QueryIndexAsync(1020, "bobby", 5)));
            // Moving: alice takes the robot's 240, a robot fills 250.
            Api.Rank.DeleteAsync(1020, "Robot240", 5).GetResult();
            Run(Api.Rank.TryInsertAsync(1020, "alice", 240, 5));
            Run(Api.Rank.TryInsertAsync(1020, "Robot250", 250, 5));
            Assert.Equal(240, Run(Api.Rank.QueryIndexAsync(1020, "alice", 5)));
            Assert.Equal(new[] { "Robot239", "alice", "Robot241" }, Run(Api.Rank.QueryRecordsAsync(1020, 239, 241, 5)).Select(r => r.Guid));
            // No date reads the newest board.
            Run(Api.Rank.TryInsertAsync(1020, "bobby", 1, 3));
            Assert.Equal(240, Run(Api.Rank.QueryAsync(1020, "alice")).Rank);
            Api.Rank.Drop(1020, 5);
            Assert.Equal(0, Run(Api.Rank.CountAsync(1020, 5)));
        }

        [Fact]
        public void TheCupBoardIsOrderedByDescendingScoreThenExtra()
        {
            Api.Rank.Reset();
            Run(Api.Rank.TryInsertAsync(1021, "third", 1024, 100, 103));
            Run(Api.Rank.TryInsertAsync(1021, "first", 3072, 100, 101));
            Run(Api.Rank.TryInsertAsync(1021, "second", 2048, 100, 102));
            Run(Api.Rank.TryInsertAsync(1021, "tie", 2048, 100, 99));
            Assert.Equal(new[] { "first", "tie", "second", "third" }, Run(Api.Rank.QueryRecordsAsync(1021, 1, 4, 100)).Select(r => r.Guid));
        }

        [Fact]
        public void ABalanceMailsEachPositionItsRow()
        {
            Harness.Start("20261214000500", Harness.Doc("aaaa", 30), Harness.Doc("bbbb", 30));
            Run(Api.Rank.TryInsertAsync(1020, "aaaa", 1, 9));
            for (int rank = 2; rank <= 10; rank++)
            {
                Run(Api.Rank.TryInsertAsync(1020, "Robot" + rank, rank, 9));
            }
            Run(Api.Rank.TryInsertAsync(1020, "bbbb", 11, 9));

            Api.Rank.BalanceRankAsync(1020, 9, 9, 1).GetResult();
            Api.Rank.BalanceRankAsync(1020, 9, 9, 0).GetResult();
            int[] Amounts(string guid) => Harness.Role(guid).Mails.Select(m => m.QueryDataArray("attach")[0].QueryInt("num")).ToArray();
            Assert.Equal(new[] { 3, 10 }, Amounts("aaaa"));
            Assert.Equal(new[] { 1, 5 }, Amounts("bbbb"));
        }

        [Fact]
        public void EqualSeedsGiveEqualBattles()
        {
            DData Fight(long seed) => BattleHelper.QueryBattle(BattleType.ZoneDestinyArenaCup,
                new DData("seed", seed, "team", new DData("Power", 1000), "eteam", new DData("team", new DData("Power", 1000)))).GetResult();

            bool[] wins = Enumerable.Range(0, 40).Select(s => Fight(s).QueryData("logDb").QueryBoolean("iswin")).ToArray();
            Assert.Equal(wins, Enumerable.Range(0, 40).Select(s => Fight(s).QueryData("logDb").QueryBoolean("iswin")));
            // Even sides win or lose by the seed's factor.
            Assert.Contains(true, wins);
            Assert.Contains(false, wins);
            // A team without Power counts its slots' levels.
            DData levels = BattleHelper.QueryBattle(BattleType.ZoneDestinyArenaCup, new DData("seed", 1L,
                "team", new DData("SlotInfos", new[] { new DData("Level", 80), new DData("Level", 255) }), "eteam", null)).GetResult();
            Assert.Equal(335, levels.QueryData("resultDb").QueryLong("power"));
        }
    }
}
