/*
 * Checks a role's arena counters, both called directly and through message 9464. Free daily
 * challenges come before tickets (item 1233), and season tickets are cleared once per new version.
 * The day and cycle resets are checked both when the clock moves for an online role and when a
 * role saved on an older day enters.
 */
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    public class RoleTests
    {
        /// <summary>
        /// Extra JSON giving two of item 1233, the challenge ticket.
        /// </summary>
        private const string Tickets = ",\"Items\":{\"1233\":2}";

        [Fact]
        public void FreeChallengesComeFirstThenATicketOnlyWhenHeld()
        {
            Harness.Start("20261214100000", Harness.Doc("alice", 30, extra: Tickets));
            Role role = Harness.Role("alice");
            // Five free challenges leave both tickets; the next two spend one each; the eighth
            // fails without spending, and the daily count stays 5.
            for (int i = 0; i < 5; i++)
            {
                Assert.True(role.TryConsumeDestinyArenaChallenge());
            }
            Assert.Equal(2, role.GetItemNum(1233));
            Assert.True(role.TryConsumeDestinyArenaChallenge());
            Assert.True(role.TryConsumeDestinyArenaChallenge());
            Assert.Equal(0, role.GetItemNum(1233));
            Assert.False(role.TryConsumeDestinyArenaChallenge());
            Assert.Equal(0, role.GetItemNum(1233));
            Assert.Equal(5, role.DestinyArenaInfo.DailyChallengeCount);
        }

        [Fact]
        public void SeasonTicketsAreClearedOncePerVersionAndNotOnTheFirst()
        {
            Harness.Start("20261214100000", Harness.Doc("alice", 30, extra: Tickets));
            Role role = Harness.Role("alice");
            // The first call only stores version 100; version 200 then clears, and calling 200
            // again keeps the newly given ticket.
            role.ClearSeasonTicketsIfNeeded(100);
            Assert.Equal(2, role.GetItemNum(1233));
            role.GiveBonus(id: 1233, num: 1, eventDesc: "test", kind: 0);
            role.ClearSeasonTicketsIfNeeded(200);
            Assert.Equal(0, role.GetItemNum(1233));
            role.GiveBonus(id: 1233, num: 1, eventDesc: "test", kind: 0);
            role.ClearSeasonTicketsIfNeeded(200);
            Assert.Equal(1, role.GetItemNum(1233));
        }

        [Fact]
        public void TheDayAndTheCycleResetAnOnlineRole()
        {
            Harness h = Harness.Start("20261214100000", Harness.Doc("alice", 30));
            // Buying two tickets reports ticketCount 2.
            Assert.Equal(2, h.Send("alice", 9464, "{\"Amount\":2}").QueryInt("ticketCount"));
            Role role = Harness.Role("alice");
            role.DestinyArenaInfo.DailyChallengeCount = 5;
            // The first version only is stored: the tickets stay.
            Assert.Equal(GameClock.Parse("20261214000000"), role.DestinyArenaInfo.ChallengeTicketClearVersion);

            // Just past the next midnight the day reset clears the buy count and the used free
            // challenges, and the bought ticket makes 3.
            h.At("20261215000200");
            Assert.Equal(0, role.DestinyArenaInfo.TicketBuyCount);
            Assert.Equal(5, h.Send("alice", 9464, "{\"Amount\":1}").QueryInt("freeTimes"));
            Assert.Equal(3, role.GetItemNum(1233));

            // Entering a later cycle clears every ticket.
            h.At("20270111000200");
            Assert.Equal(0, role.GetItemNum(1233));
        }

        [Fact]
        public void EnteringOnANewDayResetsTheCountersAndANewCycleTheTickets()
        {
            long version = GameClock.Parse("20261116000000");
            // The stored update time is the previous day, so entering counts as a new day.
            int yesterday = (int)GameClock.Parse("20261213120000");
            Harness h = Harness.Start("20261214100000", Harness.Doc("alice", 30, extra: Tickets +
                $",\"DestinyArenaInfo\":{{\"TicketBuyCount\":50,\"DailyChallengeCount\":5,\"DailyUpdateTime\":{yesterday},\"ChallengeTicketClearVersion\":{version}}}"));
            // Entering resets the counters despite 50 buys and 5 used, and the older clear version
            // removes the two tickets, so one bought leaves 1.
            DData response = h.Send("alice", 9464, "{\"Amount\":1}");
            Assert.Equal(5, response.QueryInt("freeTimes"));
            Assert.Equal(1, response.QueryInt("ticketCount"));
        }
    }
}
