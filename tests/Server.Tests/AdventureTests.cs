/*
 * Drives the diamond adventure by sending its commands for the role alice through a Harness
 * started at a fixed clock: 7500 moves on, 7501 opens a node's battle, 7502 settles it and 7506
 * jumps it. Each test checks the responses and the role's DiamondAdventure and Player state. Every
 * test builds its own Harness through Start. Adventure reads the live role, so a field set between
 * two sends shapes the next one.
 */
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The diamond adventure's commands through the start's dispatch.
    /// </summary>
    public class AdventureTests
    {
        private const string Now = "20261214100000";

        /// <summary>
        /// Builds alice's document: team 0 puts unit 1 in slot 101 and unit 2 in slot 102, and the
        /// adventure starts at inNode with endTime. The extra text is appended as is, so it must
        /// begin with a comma. An endTime of 0 is how the tests end the activity.
        /// </summary>
        private static Harness Start(int level = 30, int inNode = 1, string extra = "", int endTime = 1900000000)
        {
            return Harness.Start(Now, Harness.Doc("alice", level, 1000, ",\"Teams\":{\"0\":{\"Slots\":{\"101\":1,\"102\":2}}}," +
                $"\"DiamondAdventure\":{{\"InNode\":{inNode},\"EndTime\":{endTime}}}" + extra));
        }

        /// <summary>
        /// Read afresh on each use, so the tests see what a handler wrote and can set InNode,
        /// State, IsOver or EndTime before the next send.
        /// </summary>
        private static DiamondAdventure Adventure => Harness.Role("alice").DiamondAdventure;

        /// <summary>
        /// Node(2, 5, ",\"isWin\":true") gives {"dLv":1,"dNode":2,"seed":5,"isWin":true}: level 1
        /// is fixed, and more is appended inside the braces.
        /// </summary>
        private static string Node(int node, long seed, string more = "") => $"{{\"dLv\":1,\"dNode\":{node},\"seed\":{seed}{more}}}";

        /// <summary>
        /// Opening a node gives a nonzero seed, and the player keeps that same seed as the
        /// DiamondAdv battle. An ended activity answers with no entries at all.
        /// </summary>
        [Fact]
        public void ABattleNodeGetsANewSeed()
        {
            Harness h = Start();
            long seed = h.Send("alice", 7501).QueryLong("seed");
            Assert.NotEqual(0, seed);
            Assert.Equal(seed, Harness.Role("alice").Player.GetBattleSeed(BattleType.DiamondAdv));

            Adventure.InNode = 0;
            Assert.Equal("", h.Send("alice", 7501).QueryString("error"));
            Adventure.InNode = 9;
            Assert.Equal("", h.Send("alice", 7501).QueryString("error"));
            Adventure.InNode = 1;
            Adventure.State = 1;
            Assert.Equal("", h.Send("alice", 7501).QueryString("error"));
            Adventure.EndTime = 0;
            Assert.Equal(0, h.Send("alice", 7501).Count);
        }

        [Fact]
        public void AJumpFightsTheRegisteredBattleAtOnce()
        {
            Harness h = Start();
            long seed = h.Send("alice", 7501).QueryLong("seed");
            // A seed off by one, or another level with the right seed, fails to match the
            // registered battle. Only the exact dLv, dNode and seed fight it.
            Assert.Equal("Battle_NotMatch", h.Send("alice", 7506, Node(1, seed + 1)).QueryString("error"));
            Assert.Equal("Battle_NotMatch", h.Send("alice", 7506, $"{{\"dLv\":2,\"dNode\":1,\"seed\":{seed}}}").QueryString("error"));
            // The jump's iswin is the log that StartJumpBattle also stores as the battle's db, so
            // GetBattleDb reads the same win back.
            DData jump = h.Send("alice", 7506, Node(1, seed));
            Assert.True(jump.QueryBoolean("iswin"));
            Assert.True(Harness.Role("alice").Player.GetBattleDb(BattleType.DiamondAdv).QueryBoolean("iswin"));

            Adventure.EndTime = 0;
            Assert.Equal("Activity_Over", h.Send("alice", 7506, Node(1, seed)).QueryString("error"));
            // A new level-5 role that never opened a battle is refused with Data_Error rather than
            // Battle_NotMatch.
            Assert.Equal("Data_Error", Start(level: 5).Send("alice", 7506, Node(1, 0)).QueryString("error"));
        }

        [Fact]
        public void AWonBattlePaysTheNodeAndTheLastNodeEndsTheLevel()
        {
            Harness h = Start(inNode: 2, extra: ",\"FantasyCardEndTime\":1900000000,\"WelcomeBackEndTime\":1900000000");
            long seed = h.Send("alice", 7501).QueryLong("seed");
            // A settle that claims a loss is refused with Battle_NotMatch rather than paid.
            Assert.Equal("Battle_NotMatch", h.Send("alice", 7502, Node(2, seed, ",\"isWin\":false")).QueryString("error"));

            DData over = h.Send("alice", 7502, Node(2, seed, ",\"isWin\":true"));
            // 20 gems times 1.2 with the card, paid twice in the welcome-back period; the item twice.
            Assert.Equal(4, over.QueryData("bonus").QueryDataArray("list").Length);
            // 48 is 24 gems paid twice, so the role ends 48 above its starting diamonds, and
            // GetDiamond counts the same 48.
            Assert.Equal(1048, Harness.Role("alice").Diamond);
            Assert.Equal(48, Adventure.GetDiamond);
            Assert.Equal(2, Harness.Role("alice").GetItemNum(1233));
            // Node 2 is the last of level 1 here: State 1 and IsOver true, NextLevel 1, and task
            // value 1 counted once.
            Assert.Equal((1, true, 1, 1), (Adventure.State, Adventure.IsOver, Adventure.NextLevel, Adventure.TaskValues[1]));
            Assert.Equal(1, Harness.Role("alice").TaskRecords[1102]);
            // Settling the same node a second time is refused, so the payout happens once.
            Assert.Equal("Data_Error", h.Send("alice", 7502, Node(2, seed, ",\"isWin\":true")).QueryString("error"));
        }

        /// <summary>
        /// After a jump, the settle with isJump pays from the stored log: its first bonus entry
        /// counts 10. It then clears the battle's db, and a closed activity still refuses the
        /// settle.
        /// </summary>
        [Fact]
        public void ASettledJumpUsesTheStoredResult()
        {
            Harness h = Start();
            long seed = h.Send("alice", 7501).QueryLong("seed");
            h.Send("alice", 7506, Node(1, seed));
            Assert.Equal(10, h.Send("alice", 7502, Node(1, seed, ",\"isWin\":true,\"isJump\":true")).QueryData("bonus").QueryDataArray("list")[0].QueryInt("num"));
            Assert.Null(Harness.Role("alice").Player.GetBattleDb(BattleType.DiamondAdv));
            Adventure.EndTime = 0;
            Assert.Equal("Activity_Over", h.Send("alice", 7502, Node(1, seed, ",\"isWin\":true")).QueryString("error"));
        }

        /// <summary>
        /// From an empty node, play answers with no entries, enters node 1 and counts weekly task
        /// 2010 once. A second play stays on node 1 while it is uncleared. With State 1, play
        /// enters node 2 and resets State to 0.
        /// </summary>
        [Fact]
        public void PlayMovesOnFromAnEmptyOrAClearedNode()
        {
            Harness h = Start(inNode: 0);
            Assert.Equal(0, h.Send("alice", 7500).Count);
            Assert.Equal((1, 1), (Adventure.InNode, Harness.Role("alice").WeeklyTasks[2010]));
            h.Send("alice", 7500);
            Assert.Equal(1, Adventure.InNode);
            Adventure.State = 1;
            h.Send("alice", 7500);
            Assert.Equal((2, 0), (Adventure.InNode, Adventure.State));

            Adventure.InNode = 9;
            Assert.Equal("", h.Send("alice", 7500).QueryString("error"));
            Adventure.IsOver = true;
            Assert.Equal("", h.Send("alice", 7500).QueryString("error"));
            Assert.Equal("", Start(endTime: 0).Send("alice", 7500).QueryString("error"));
        }
    }
}
