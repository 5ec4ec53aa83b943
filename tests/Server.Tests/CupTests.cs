/*
 * Drives the zone arena cup through the Harness, from arena ranks to the finished bracket.
 * StartCup opens on day 2 with four level-30 players of rising power and a level-5 one. Each of
 * the four sends 9463, builds castle teams, then fights and beats a robot, before the clock moves
 * just past the next midnight so the tick creates the cup. Each fact then sends cup messages and
 * moves the clock between phases to check the responses and the cup state. Cup and No read the
 * live singleton, so they show whatever the latest tick left.
 */
using System.Linq;
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The cup's jobs: four players take arena ranks on day 2, and day 3 creates their cup.
    /// </summary>
    public class CupTests
    {
        private static readonly string[] Players = { "alice", "bobby", "cathy", "danny" };
        /// <summary>
        /// The cup version: the clock value of the cup day's midnight, which responses echo and
        /// requests must send back, else Data_Expired.
        /// </summary>
        private static long Version => GameClock.Parse("20261216000000");
        private static ZoneDestinyArenaCup Cup => SingleComponent<ZoneDestinyArenaCupComponent>.Instance.Data;

        private static Harness StartCup()
        {
            // Powers are 1000, 1100, 1200 and 1300; carol, at level 5, stays out of the cup and
            // answers NotOpen.
            Harness h = Harness.Start("20261215100000", Players.Select((p, i) => Harness.Doc(p, 30, 1000 + i * 100))
                .Append(Harness.Doc("carol", 5)).ToArray());
            for (int i = 0; i < Players.Length; i++)
            {
                h.Send(Players[i], 9463);
                Role role = Harness.Role(Players[i]);
                for (int team = 61; team <= 63; team++)
                {
                    // Teams 61 to 63 copy the slots of teams 58 to 60 as castle teams; the cup
                    // member's team later reports TeamType 61.
                    role.Teams.Create(team).QuickTeam(TeamType.Castle, role.GetTeam(team - 3).Slots);
                }
                // Player i challenges robot rank 250 - i from rank 257; winning takes that rank,
                // which is why alice later shows rank 250.
                string args = $"{{\"enemy\":\"Robot{250 - i}\",\"myRank\":257,\"enemyRank\":{250 - i}}}";
                h.Send(Players[i], 9451, args);
                Assert.True(h.Send(Players[i], 9452, args).QueryBoolean("isWin"));
            }
            // One minute past the cup day's midnight, so the tick builds the cup from these ranks.
            h.At("20261216000100");
            return h;
        }

        /// <summary>
        /// A player's cup number, the value vote targets and bracket slots use.
        /// </summary>
        private static int No(string guid) => Cup.Members.GetMember(guid).No;

        [Fact]
        public void AVoteIsRecordedCountedChattedAndPushed()
        {
            Harness h = StartCup();
            // The targets repeat bobby and include a 0.
            DData vote = h.Send("alice", 9453, $"{{\"round\":1,\"targets\":[{No("bobby")},{No("bobby")},0,{No("cathy")}]}}");
            // The stored vote drops the repeat and the 0 and keeps the first order, bobby then
            // cathy.
            Assert.Equal(new[] { No("bobby"), No("cathy") }, vote.QueryIntArray("targets"));
            Assert.Equal(vote.QueryIntArray("targets"), Harness.Role("alice").DestinyArenaCupInfo.Votes[1]);
            // Bobby's repeated target counts as one vote.
            Assert.Equal(1, SingleComponent<ZoneDestinyArenaCupComponent>.Instance.GetVoteCount(1, No("bobby")));
            // The vote also posts the voted names, joined by '/', to bullet chat channel 3.
            Assert.Equal("bobby/cathy", SingleComponent<BulletChatComponent>.Instance.Channels[3].Single().QueryString("content"));
            // Another cup player, danny, is pushed message 519 with the round, num 0 and the
            // cleaned targets.
            Assert.Contains($"push danny 519 {{\"round\":1,\"num\":0,\"targets\":[{No("bobby")},{No("cathy")}]}}", h.Pushes.ToString());

            // Only round 1 is open on this day; a list holding only 0 is a data error, and a
            // player outside the cup gets NotOpen.
            Assert.Equal("ZoneCup_Vote_Expired", h.Send("alice", 9453, "{\"round\":2,\"targets\":[1]}").QueryString("error"));
            Assert.Equal("ZoneCup_Vote_Expired", h.Send("alice", 9453, "{\"round\":0,\"targets\":[1]}").QueryString("error"));
            Assert.Equal("Data_Error", h.Send("alice", 9453, "{\"round\":1,\"targets\":[0]}").QueryString("error"));
            Assert.Equal("NotOpen", h.Send("carol", 9453, "{\"round\":1,\"targets\":[1]}").QueryString("error"));
            // By 20:01 round 1's voting has closed.
            h.At("20261216200100");
            Assert.Equal("ZoneCup_Vote_Expired", h.Send("alice", 9453, "{\"round\":1,\"targets\":[1]}").QueryString("error"));
        }

        [Fact]
        public void ACupWithoutPlayersHasNoVoteMatch()
        {
            // No arena ranks exist, so round 1 has no vote match to vote on.
            Harness h = Harness.Start("20261216000500", Harness.Doc("alice", 30));
            Assert.Equal("ZoneCup_Lack_VoteMatch", h.Send("alice", 9453, "{\"round\":1,\"targets\":[1]}").QueryString("error"));
        }

        [Fact]
        public void TheVoteListSummarisesEachRoundAndIsCachedFor3000Seconds()
        {
            Harness h = StartCup();
            h.Send("alice", 9453, $"{{\"round\":1,\"targets\":[{No("bobby")}]}}");
            // The first list, built at 00:01, shows alice's single vote as voteCount 1 and
            // popularity 100.
            DData round = h.Send("alice", 9454, $"{{\"version\":{Version}}}").QueryDataArray("datas").Single();
            DData bobby = round.QueryDataArray("roles").Single(r => r.QueryString("guid") == "bobby");
            Assert.Equal((1, 100, "bobby"), (bobby.QueryInt("voteCount"), bobby.QueryInt("popularity"), bobby.QueryString("name")));

            h.Send("cathy", 9453, $"{{\"round\":1,\"targets\":[{No("bobby")}]}}");
            int Count() => h.Send("alice", 9454, $"{{\"version\":{Version}}}").QueryDataArray("datas")[0]
                .QueryDataArray("roles").Single(r => r.QueryString("guid") == "bobby").QueryInt("voteCount");
            Assert.Equal(1, Count());
            // From 00:01 to 00:52 is 3060 seconds, past the 3000-second cache, so the rebuilt list
            // shows cathy's vote as well.
            h.At("20261216005200");
            Assert.Equal(2, Count());
            Assert.Equal("Data_Expired", h.Send("alice", 9454, "{\"version\":1}").QueryString("error"));
        }

        [Fact]
        public void TheVoteMatchListsRoundOnesCandidates()
        {
            Harness h = StartCup();
            // Round 1 offers all four cup numbers, state 1 and the version; round 2 has no match
            // yet.
            DData match = h.Send("alice", 9455, $"{{\"round\":1,\"version\":{Version}}}");
            Assert.Equal(Enumerable.Range(1, 4), match.QueryIntArray("targets").OrderBy(n => n));
            Assert.Equal(4, match.QueryDataArray("roles").Length);
            Assert.Equal((1, Version), (match.QueryInt("state"), match.QueryLong("version")));
            Assert.Equal("Data_Error", h.Send("alice", 9455, $"{{\"round\":2,\"version\":{Version}}}").QueryString("error"));
            Assert.Equal("Data_Expired", h.Send("alice", 9455, "{\"round\":1,\"version\":1}").QueryString("error"));
        }

        [Fact]
        public void GroupsHeadedByTheTopEightAndTheirMembers()
        {
            Harness h = StartCup();
            DData groups = h.Send("alice", 9456, $"{{\"version\":{Version},\"member\":true}}");
            // Each group's first entry is its head; with four players the heads are cup numbers 1
            // to 4, and "member":true adds a members map.
            int[] heads = Enumerable.Range(0, 4).Select(g => groups.QueryData("groups").QueryIntArray("p" + g)[0]).ToArray();
            Assert.Equal(Enumerable.Range(1, 4), heads.OrderBy(n => n));
            Assert.Null(groups.QueryData("groups").Query("p8"));
            Assert.Equal(4, groups.QueryData("members").Count);
            Assert.Equal(4, groups.QueryIntArray("voteCandidates").Length);
            Assert.Equal("Data_Expired", h.Send("alice", 9456, "{\"version\":1}").QueryString("error"));
        }

        [Fact]
        public void MyMatchShowsTheNextOpponentFromTheRaceOn()
        {
            Harness h = StartCup();
            // Before the race the response is empty.
            Assert.Equal(0, h.Send("alice", 9457).Count);
            h.At("20261216204100");
            // The bracket holds cup numbers: slots 8 and 9 meet, slot 12 holds their winner, 14
            // the champion and 17 the third place.
            int[] final = Cup.Profile.GetFinalGroup(8);
            string semifinalist = Cup.Members.GetMember(final[8]).Guid;
            DData match = h.Send(semifinalist, 9457);
            // The seed adds group 8 shifted six bits, OR'd with node 12, to the version: 512 | 12
            // = 524.
            Assert.Equal(Version + (8 << 6 | 12), match.QueryLong("seed"));
            Assert.NotNull(match.QueryData("team1"));
            Assert.NotNull(match.QueryData("team2"));
            // Doc sets Name to the guid, so role2's name identifies the opponent.
            Assert.Equal(Cup.Members.GetMember(final[9]).Guid, match.QueryData("role2").QueryString("name"));
            // By 21:31 the race has ended and the response is empty again.
            h.At("20261216213100");
            Assert.Equal(0, h.Send(semifinalist, 9457).Count);
        }

        [Fact]
        public void TeamsUpdateBeforeTheRaceOnly()
        {
            Harness h = StartCup();
            // The update copies the role's team 61 into the cup member.
            Assert.True(ErrType.IsSuccess(h.Send("alice", 9458)));
            Assert.Equal(61, Cup.Members.GetMember("alice").Team.QueryData("p1").QueryInt("TeamType"));
            // After 20:01 teams are frozen.
            h.At("20261216200100");
            Assert.Equal("Data_Expired", h.Send("alice", 9458).QueryString("error"));
        }

        [Fact]
        public void AReplayShowsOneNodesTeamsPowersAndWinner()
        {
            Harness h = StartCup();
            h.At("20261216200100");
            // Node 14 is the final, so its winner is the champion; its seed is the version plus
            // 526 (8 << 6 | 14).
            DData replay = h.Send("alice", 9459, $"{{\"version\":{Version},\"group\":8,\"index\":14}}");
            int[] final = Cup.Profile.GetFinalGroup(8);
            Assert.Equal(final[14], replay.QueryInt("win"));
            Assert.Equal(Version + (8 << 6 | 14), replay.QueryLong("seed"));
            Assert.Equal(Cup.Members.GetMember(final[12]).Team.QueryData("p1").QueryLong("Power"), replay.QueryLong("power1"));
            Assert.True(replay.QueryLong("power2") > 0);
            Assert.Equal("Data_Expired", h.Send("alice", 9459, "{\"version\":1,\"group\":8,\"index\":14}").QueryString("error"));
            // Index 16 and group 2 are outside the bracket.
            Assert.Equal("Data_Error", h.Send("alice", 9459, $"{{\"version\":{Version},\"group\":8,\"index\":16}}").QueryString("error"));
            Assert.Equal("Data_Error", h.Send("alice", 9459, $"{{\"version\":{Version},\"group\":2,\"index\":9}}").QueryString("error"));
        }

        [Fact]
        public void TheRankIsTheArenaRankOfTheUidSent()
        {
            Harness h = StartCup();
            DData rank = h.Send("bobby", 9460, $"{{\"role\":{RadixHelper.UID("alice")}}}");
            // Alice's arena rank and score are both 250; an unknown uid gives rank 0.
            Assert.Equal((250, 250L), (rank.QueryInt("rank"), rank.QueryLong("score")));
            Assert.Equal(0, h.Send("bobby", 9460, "{\"role\":1}").QueryInt("rank"));
        }

        [Fact]
        public void SemifinalWinnersSettleFromTheirOwnResultSlots()
        {
            Harness h = StartCup();
            h.At("20261216204100");
            int[] final = Cup.Profile.GetFinalGroup(8);
            ZoneDestinyArenaCupMember winner = Cup.Members.GetMember(final[12]);
            // The loser is whichever of slots 8 and 9 did not move up to slot 12.
            ZoneDestinyArenaCupMember loser = Cup.Members.GetMember(final[8] == final[12] ? final[9] : final[8]);
            (long score, int streak) = (winner.Score, winner.WinTimes);
            long loserScore = loser.Score;
            // At 20:51 the semifinal settles: the winner gains 250 plus the streak read before,
            // the loser loses 1.
            h.At("20261216205100");
            Assert.Equal(score + 250 + streak, winner.Score);
            Assert.Equal(loserScore - 1, loser.Score);

            h.At("20261216213100");
            h.Server.Handle("gm cup-print");
            Assert.Contains($"->[{final[12]}]{winner.Guid})", h.Log.ToString());
            // The top three are mailed their places.
            foreach (int no in new[] { final[14], final[12] == final[14] ? final[13] : final[12], final[17] })
            {
                // Each gets exactly one mail whose title starts with Mail_Rank1021.
                Assert.Single(Harness.Role(Cup.Members.GetMember(no).Guid).Mails, m => m.QueryString("title").StartsWith("Mail_Rank1021"));
            }
        }

        [Fact]
        public void TheOperatorPrintsTheFinishedBracketAndResetsTheCup()
        {
            Harness h = StartCup();
            h.At("20261216213100");
            ZoneDestinyArenaCupMember champion = Cup.Members.GetMember(Cup.Profile.GetFinalGroup(8)[14]);
            h.Server.Handle("gm cup-print");
            // The bracket ends with the final.
            Assert.EndsWith($"->[{champion.No}]{champion.Guid})", h.Log.ToString().TrimEnd());
            // Before the reset the groups request still returns data.
            Assert.NotEqual(0, h.Send("alice", 9456, $"{{\"version\":{Version}}}").Count);

            h.Server.Handle("gm cup-reset");
            // The reset zeroes the cup profile's version, its member count and the match
            // component's version, so the groups request then returns empty.
            Assert.Equal((0L, 0), (Cup.Profile.Version, Cup.Members.Count));
            Assert.Equal(0L, SingleComponent<DestinyArenaCupMatchComponent>.Instance.Version);
            Assert.Equal(0, h.Send("alice", 9456, $"{{\"version\":{Version}}}").Count);
        }
    }
}
