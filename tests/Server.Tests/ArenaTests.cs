/*
 * Exercises the arena's jobs for one or more roles through a Harness at a fixed clock, using 9463
 * for the quick team, 9450 for opponents, 9451 for enemy details, 9452 to settle a challenge, 9461
 * for the daily reward, 9462 for the ranking and 9464 to buy tickets. Start sends 9463 for every
 * role, so each has its arena teams before a challenge. Ranks are read straight from board 1020 at
 * Version through Api.Rank. h.At moves the clock, so the daily and season jobs run between sends.
 */
using System.Linq;
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The arena's jobs through the start's dispatch.
    /// </summary>
    public class ArenaTests
    {
        /// <summary>
        /// Midnight of the start day, the date under which board 1020 is kept; the opponent list
        /// reports it as its version.
        /// </summary>
        private static long Version => GameClock.Parse("20261214000000");

        /// <summary>
        /// The 9463 result is not checked, so a role below the arena's level, such as carol, still
        /// starts; its quick team answers NotOpen.
        /// </summary>
        private static Harness Start(params (string, string)[] roles)
        {
            Harness h = Harness.Start("20261214100000", roles);
            foreach ((string guid, string _) in roles)
            {
                h.Send(guid, 9463);
            }
            return h;
        }

        /// <summary>
        /// Details must come first: 9451 registers the battle and its seed, and without it 9452
        /// answers Battle_Data_Expired. Both sends carry the same args, so myRank and enemyRank
        /// must match the board.
        /// </summary>
        private static DData Challenge(Harness h, string guid, string enemy, int myRank, int enemyRank)
        {
            string args = $"{{\"enemy\":\"{enemy}\",\"myRank\":{myRank},\"enemyRank\":{enemyRank}}}";
            Assert.True(ErrType.IsSuccess(h.Send(guid, 9451, args)));
            return h.Send(guid, 9452, args);
        }

        /// <summary>
        /// 0 means the guid is not on the board.
        /// </summary>
        private static int RankOf(string guid) => Api.Rank.QueryIndexAsync(1020, guid, Version).GetResult();

        /// <summary>
        /// Five tickets take the diamonds from 1100 to 1000, so one ticket costs 20. That is why 19
        /// diamonds cannot buy even one. With 5 already bought, 46 more are refused, and so is
        /// int.MaxValue.
        /// </summary>
        [Fact]
        public void BuyTicketsForDiamondsWithinTheCap()
        {
            Harness h = Harness.Start("20261214100000", Harness.Doc("alice", 30, extra: ",\"Diamond\":1100"));
            DData response = h.Send("alice", 9464, "{\"Amount\":5}");
            Assert.Equal((5, 5, 1233, 1, 5), (response.QueryInt("freeTimes"), response.QueryInt("maxFreeTimes"),
                response.QueryInt("ticketItem"), response.QueryInt("ticketCost"), response.QueryInt("ticketCount")));
            Assert.Equal(1000, Harness.Role("alice").Diamond);
            Assert.Equal("Data_Error", h.Send("alice", 9464, "{\"Amount\":0}").QueryString("error"));
            Assert.Equal("Activity_NoBuyTimes", h.Send("alice", 9464, "{\"Amount\":46}").QueryString("error"));
            // An amount near the int range must not wrap the cap or the cost.
            Assert.Equal("Activity_NoBuyTimes", h.Send("alice", 9464, "{\"Amount\":2147483647}").QueryString("error"));
            Harness.Role("alice").Diamond = 19;
            Assert.Equal("NotEnough_Diamond", h.Send("alice", 9464, "{\"Amount\":1}").QueryString("error"));
        }

        /// <summary>
        /// Unranked, alice is 257th, one past the 256 robots. Her four opponents are all robots
        /// ranked between 242 and 256.
        /// </summary>
        [Fact]
        public void OpponentsAreFourRankedAboveOrBelowAtTheTop()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000), Harness.Doc("carol", 5));
            DData list = h.Send("alice", 9450);
            Assert.Equal(257, list.QueryInt("myRank"));
            Assert.Equal(Version, list.QueryLong("version"));
            DData opponents = list.QueryData("list");
            Assert.Equal(4, opponents.Count);
            Assert.All(opponents, kv => Assert.InRange(int.Parse(kv.Key), 242, 256));
            Assert.All(opponents, kv => Assert.True(((DData)kv.Value).QueryBoolean("isRobot")));

            // With Robot1 gone and alice scored 1, she is first on the ascending board. At the top
            // her opponents are the four below her, ranks 2 to 5.
            Api.Rank.DeleteAsync(1020, "Robot1", Version).GetResult();
            Api.Rank.TryInsertAsync(1020, "alice", 1, Version).GetResult();
            Assert.Equal(new[] { "2", "3", "4", "5" }, h.Send("alice", 9450).QueryData("list").Select(kv => kv.Key).OrderBy(k => k));
            Assert.Equal("NotOpen", h.Send("carol", 9450).QueryString("error"));
        }

        [Fact]
        public void EnemyDetailsCarryThreeTeamsAndTheSeed()
        {
            // The robot's seed packs the board id into the high 32 bits and the enemy rank into
            // the low ones: 1020 << 32 is 4380866641920, and OR 250 gives 4380866642170.
            Harness h = Start(Harness.Doc("alice", 30, 1000), Harness.Doc("bobby", 30, 1000));
            DData robot = h.Send("alice", 9451, "{\"enemy\":\"Robot250\",\"myRank\":257,\"enemyRank\":250}");
            Assert.Equal((1020L << 32) | 250, robot.QueryLong("seed"));
            Assert.Equal(9, robot.QueryData("p3").QueryData("team").QueryDataArray("SlotInfos").Length);
            Assert.Equal((1020L << 32) | 250, Harness.Role("alice").Player.GetBattleSeed(BattleType.ZoneDestinyArena));

            // bobby first takes rank 249, so alice can ask for a real player's details: name, team
            // type 59 in p2 and power 8000 in p1.
            Challenge(h, "bobby", "Robot249", 257, 249);
            DData player = h.Send("alice", 9451, "{\"enemy\":\"bobby\",\"myRank\":257,\"enemyRank\":249}");
            Assert.Equal("bobby", player.QueryString("name"));
            Assert.Equal(59, player.QueryData("p2").QueryInt("TeamType"));
            Assert.Equal(8000, player.QueryData("p1").QueryLong("Power"));

            // Robot200 lies outside the reach of rank 257. Claiming myRank 250 while alice is
            // still 257th gives DestinyArena_Rank_Change.
            Assert.Equal("NotOpen", h.Send("alice", 9451, "{\"enemy\":\"Robot200\",\"myRank\":257,\"enemyRank\":200}").QueryString("error"));
            Assert.Equal("DestinyArena_Rank_Change", h.Send("alice", 9451, "{\"enemy\":\"Robot240\",\"myRank\":250,\"enemyRank\":240}").QueryString("error"));
        }

        /// <summary>
        /// Settling without details is refused first. A win then moves alice to 250, spends one of
        /// five free challenges and pays one ticket. Robot251 keeps 251, so the ranks below are not
        /// shifted, and one record is kept.
        /// </summary>
        [Fact]
        public void AWonChallengeTakesTheRankAndPaysTheTicketBonus()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000), Harness.Doc("bobby", 30, 1000));
            Assert.Equal("Battle_Data_Expired", h.Send("alice", 9452, "{\"enemy\":\"Robot250\",\"myRank\":257,\"enemyRank\":250}").QueryString("error"));

            DData result = Challenge(h, "alice", "Robot250", 257, 250);
            Assert.True(result.QueryBoolean("isWin"));
            Assert.Equal(250, result.QueryInt("rank"));
            Assert.Equal(4, result.QueryInt("freeTimes"));
            Assert.Equal(1, result.QueryInt("ticketCount"));
            Assert.Equal(250, RankOf("alice"));
            Assert.Equal("Robot251", Api.Rank.QueryAsync(1020, 251, Version).GetResult().Guid);
            Assert.Single(SingleComponent<BattleRecordComponent>.Instance.Records);

            // Against a player both keep a record, each with its own power, and the ranks swap.
            Harness.Role("bobby").MaxPower = 5555;
            Challenge(h, "bobby", "alice", 257, 250);
            // The defender's record carries alice's 24000, the power the ranking also shows for
            // her, not the 5555 set on the challenger.
            Assert.Equal(24000, SingleComponent<BattleRecordComponent>.Instance.Records.Values
                .Single(r => r.QueryData("data").QueryBoolean("isDefend")).QueryLong("power"));
            Assert.Equal(250, RankOf("bobby"));
            Assert.Equal(257, RankOf("alice"));
            // Three records and three p25 log lines in all: one from the robot fight and two from
            // the fight between players.
            Assert.Equal(3, SingleComponent<BattleRecordComponent>.Instance.Records.Count);
            Assert.Equal(3, h.Log.ToString().Split('\n').Count(l => l.Contains("logrecord p25")));
        }

        /// <summary>
        /// With all five free challenges used and no ticket, the challenge fails with
        /// Ladder_Match_AmountEmpty and alice stays unranked. The next challenge still goes through
        /// once she holds a ticket.
        /// </summary>
        [Fact]
        public void WithoutAFreeChallengeOrATicketTheZoneLockIsReleased()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000));
            Harness.Role("alice").DestinyArenaInfo.DailyChallengeCount = 5;
            Assert.Equal("Ladder_Match_AmountEmpty", Challenge(h, "alice", "Robot250", 257, 250).QueryString("error"));
            Assert.Equal(0, RankOf("alice"));
            Harness.Role("alice").GiveBonus(id: 1233, num: 1, eventDesc: "test", kind: 0);
            Assert.True(Challenge(h, "alice", "Robot250", 257, 250).QueryBoolean("isWin"));
            // The ticket spent is paid back by the win's ticket bonus, so the count stays at 1.
            Assert.Equal(1, Harness.Role("alice").GetItemNum(1233));
        }

        /// <summary>
        /// An unranked role has no reward. Rank 250 pays 20 diamonds once that day, and the next
        /// day the reward can be claimed again.
        /// </summary>
        [Fact]
        public void TheDailyRankRewardIsPaidOnceADay()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000), Harness.Doc("bobby", 30, 1000));
            Assert.Equal("DestinyArena_SweepNoReward", h.Send("bobby", 9461).QueryString("error"));
            Challenge(h, "alice", "Robot250", 257, 250);
            int diamonds = Harness.Role("alice").Diamond;
            DData reward = h.Send("alice", 9461);
            Assert.Equal(250, reward.QueryInt("rank"));
            Assert.Equal(diamonds + 20, Harness.Role("alice").Diamond);
            Assert.Equal("DestinyArena_Sweep_Received", h.Send("alice", 9461).QueryString("error"));
            h.At("20261215010000");
            Assert.Equal(250, h.Send("alice", 9461).QueryInt("rank"));
        }

        /// <summary>
        /// Only alice is listed, since the 256 robots are left out, with rank 250 and power 24000.
        /// An unranked role's own entry has rank 0.
        /// </summary>
        [Fact]
        public void TheRankingLeavesOutRobots()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000), Harness.Doc("bobby", 30, 1000));
            Challenge(h, "alice", "Robot250", 257, 250);
            DData ranking = h.Send("alice", 9462);
            DData entry = ranking.QueryDataArray("list").Single();
            Assert.Equal(("alice", 250, 24000L), (entry.QueryString("Guid"), entry.QueryInt("Rank"), entry.QueryLong("Power")));
            Assert.Equal(250, ranking.QueryData("mine").QueryInt("Rank"));
            Assert.Equal(0, h.Send("bobby", 9462).QueryData("mine").QueryInt("Rank"));
        }

        [Fact]
        public void QuickTeamBuildsThreeTeamsThatShareNoUnit()
        {
            (string, string) doc = Harness.Doc("alice", 30, 1000, ",\"SkillSlots\":{\"0\":[601]},\"ShapeUnlockSlot\":2," +
                "\"ShapeSkillLevels\":{\"601\":1,\"602\":1,\"603\":2,\"604\":5},\"CollectUnlockSlot\":1,\"CollectionGroupStars\":{\"2\":1}," +
                "\"CollectionSkillLevels\":{\"702\":3}");
            Harness h = Harness.Start("20261214100000", doc, Harness.Doc("carol", 5));
            Role role = Harness.Role("alice");
            // Giving unit 0 the highest power lets the test check where the strongest unit lands.
            role.UnitContainer[0].Power = 2000;
            Assert.True(ErrType.IsSuccess(h.Send("alice", 9463)));

            int[][] teams = new[] { 58, 59, 60 }.Select(t => role.GetTeam(t).GetUnitIds().ToArray()).ToArray();
            Assert.All(teams, units => Assert.Equal(8, units.Length));
            // Eight units in each of three teams and 24 distinct ids, so no unit serves in two
            // teams.
            Assert.Equal(24, teams.SelectMany(u => u).Distinct().Count());
            // The strongest guard goes to the first guard slot of team 58.
            Assert.Equal(1, role.GetTeam(58).Slots[101]);
            Assert.Equal(new[] { 601 }, role.SkillSlots[(int)SkillSlotType.ArenaTeam]);
            // Shapes by level, strongest first, none in two slot kinds.
            Assert.Equal(new[] { 604, 603 }, role.SkillSlots[(int)SkillSlotType.ArenaTeamShape]);
            Assert.Equal(new[] { 602 }, role.SkillSlots[(int)SkillSlotType.Arena3VTeamShape]);
            Assert.Equal(new[] { 702 }, role.CollectionSkills[(int)SkillSlotType.ArenaTeamShape]);
            Assert.Equal("NotOpen", h.Send("carol", 9463).QueryString("error"));
        }

        /// <summary>
        /// The board starts with 256 robots. At 23:36, rank 250 falls in the daily row for ranks 11
        /// to 256 and is mailed one ticket. At the new season's first minute, Version moves to the
        /// next date and the next board holds 256 robots again. The entry planted there beforehand
        /// is dropped, and rank 250 is mailed the season row's five tickets.
        /// </summary>
        [Fact]
        public void TheSeasonFillsRobotsPaysRewardsAndDropsAStaleRobot()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000));
            Assert.Equal(256, Api.Rank.CountAsync(1020, Version).GetResult());
            Challenge(h, "alice", "Robot250", 257, 250);

            h.At("20261214233600");
            Assert.Contains(Harness.Role("alice").Mails, m => m.QueryString("title") == "Mail_Rank1020_1_Title");

            long next = GameClock.Parse("20270111000000");
            Api.Rank.TryInsertAsync(1020, "robot", 3, next).GetResult();
            h.At("20270111000100");
            Assert.Equal(next, SingleComponent<ZoneDestinyArenaComponent>.Instance.Data.Profile.Version);
            Assert.Equal(256, Api.Rank.CountAsync(1020, next).GetResult());
            Assert.Null(Api.Rank.QueryAsync(1020, "robot", next).GetResult());
            Assert.Contains(Harness.Role("alice").Mails, m => m.QueryString("title") == "Mail_Rank1020_0_Title");
        }

        /// <summary>
        /// A gm reset answers null, takes alice off the board, puts Robot250 back at 250 and keeps
        /// the same Version.
        /// </summary>
        [Fact]
        public void AnArenaResetDropsTheLadderAndStartsAgain()
        {
            Harness h = Start(Harness.Doc("alice", 30, 1000));
            Challenge(h, "alice", "Robot250", 257, 250);
            Assert.Null(h.Server.Handle("gm arena-reset"));
            Assert.Equal(0, RankOf("alice"));
            Assert.Equal("Robot250", Api.Rank.QueryAsync(1020, 250, Version).GetResult().Guid);
            Assert.Equal(Version, SingleComponent<ZoneDestinyArenaComponent>.Instance.Data.Profile.Version);
        }
    }
}
