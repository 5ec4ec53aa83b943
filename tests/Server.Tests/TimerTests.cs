/*
 * Tests a chained timer that walks through arena and cup states against a game clock the tests set
 * by hand. Each test disposes all timers, sets the clock, builds a timer from a config, then moves
 * the clock and calls UpdateAll. The test then checks which states the handler saw, or where the
 * timer now stands. The clock and the set of live timers are static and shared, so each test
 * resets them before it starts.
 */
using System.Collections.Generic;
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    public class TimerTests
    {
        private static long T(string time) => GameClock.Parse(time);

        /// <summary>
        /// Sets the clock before UpdateAll, so every live timer advances against the new time.
        /// </summary>
        private static void At(string time)
        {
            DateMgr.Game.Set(T(time), 0);
            ChainTimer.UpdateAll();
        }

        [Fact]
        public void TheArenaCycleRunsItsDaysAndRepeatsEvery28Days()
        {
            // Timers left over from earlier tests would otherwise also fire on UpdateAll.
            ChainTimer.DisposeAll();
            DateMgr.Game.Set(T("20261214000500"), 0);
            List<(int state, long time)> reached = new List<(int, long)>();
            ChainTimer timer = DestinyArenaConfig.CreateTimer();
            // The handler records each reached state with its node time; Start already fires the
            // nodes that are due.
            timer.SetHandler(t => reached.Add((t.State, t.GetNodeTime()))).Start();
            // The nodes already past are caught up on.
            Assert.Equal(new[] { (1, T("20261214000000")), (4097, T("20261214000000")) }, reached);
            Assert.Equal(T("20261214000000"), timer.StartTime);

            reached.Clear();
            // Moving to 23:34 on the second day fires the four nodes in between, in time order,
            // and none after 23:34.
            At("20261215233400");
            Assert.Equal(new[]
            {
                (DestinyArenaState.GetDayState(1, 3), T("20261214233000")),
                (DestinyArenaState.GetDayState(1, 6), T("20261214233500")),
                (DestinyArenaState.GetDayState(2, 2), T("20261215000000")),
                (DestinyArenaState.GetDayState(2, 3), T("20261215233000")),
            }, reached);

            // Day 15 begins the second season with SeasonBegin alone.
            reached.Clear();
            At("20261228000001");
            Assert.Equal((DestinyArenaState.SeasonBegin, T("20261228000000")), reached[reached.Count - 1]);

            reached.Clear();
            // Four weeks after the first start, Finish fires and the chain restarts, so StartTime
            // moves to the new cycle.
            At("20270111000001");
            Assert.Equal((DestinyArenaState.Finish, T("20270111000000")), reached[reached.Count - 3]);
            Assert.Equal(new[] { (1, T("20270111000000")), (4097, T("20270111000000")) }, reached.GetRange(reached.Count - 2, 2));
            Assert.Equal(T("20270111000000"), timer.StartTime);
            timer.Dispose();
        }

        [Fact]
        public void TheClientTimerSkipsPastNodesAndRunsLate()
        {
            ChainTimer.DisposeAll();
            DateMgr.Game.Set(T("20261215000500"), 0);
            List<int> reached = new List<int>();
            // Unlike CreateTimer, this timer places itself on the current node without firing the
            // handler for nodes already passed.
            ChainTimer timer = DestinyArenaConfig.StartClient(t => reached.Add(t.State));
            Assert.Empty(reached);
            Assert.Equal(DestinyArenaState.GetDayState(2, 2), timer.State);

            // Once the timer is running, nodes are fired late: day two's remaining states fire at
            // 00:01, and day three's next state fires only at 00:01:30.
            At("20261216000100");
            Assert.Equal(new[] { DestinyArenaState.GetDayState(2, 3), DestinyArenaState.GetDayState(2, 6) }, reached);
            At("20261216000130");
            Assert.Equal(DestinyArenaState.GetDayState(3, 2), reached[2]);
            timer.Dispose();
        }

        [Fact]
        public void DayThreeCreatesACupAndDayFourDoesNot()
        {
            // Starting on day four, the cup takes day three's midnight as its version and start,
            // and it has already finished.
            Harness.Start("20261217000500");
            ZoneDestinyArenaCupComponent cup = SingleComponent<ZoneDestinyArenaCupComponent>.Instance;
            Assert.Equal(T("20261216000000"), cup.Data.Profile.Version);
            Assert.Equal(T("20261216000000"), cup.Timer.StartTime);
            Assert.Equal(ZoneDestinyArenaCupState.Finish, cup.Timer.State);
        }

        [Fact]
        public void PositionsCompareInChainOrder()
        {
            ChainTimer.DisposeAll();
            DateMgr.Game.Set(T("20261215000000"), 0);
            ChainTimer timer = ZoneDestinyArenaCupConfig.CreateTimer(T("20261216000000"));
            timer.Start();
            Assert.Equal(0, timer.State);
            Assert.False(timer.IsGreaterOrEqual(1));

            At("20261216000500");
            Assert.True(timer.IsInRangeNoEnd(1, 11));
            Assert.False(timer.IsInRange(11, 32832));

            // Done states are larger numbers than the finish, but come before it in the chain.
            At("20261216201500");
            Assert.Equal(ZoneDestinyArenaCupState.Done(1), timer.State);
            Assert.True(timer.IsInRange(11, 32832));
            Assert.False(timer.IsInRangeNoEnd(1, 11));
            // At 21:30 the chain has moved past the Done state, so the range check that held at
            // 20:15 now fails.
            At("20261216213000");
            Assert.Equal(15, timer.State);
            Assert.False(timer.IsInRange(11, 32832));
            Assert.True(timer.IsGreaterOrEqual(ZoneDestinyArenaCupState.VoteStates[1]));
            timer.Dispose();
        }
    }
}
