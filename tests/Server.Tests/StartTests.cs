/*
 * Checks the server's line protocol and its start-up. A "guid msgId json" line is answered with
 * the same guid and id and a JSON body, errors included, while gm lines return null and write to
 * the log. Starting on the cup day brings the game-side match component into step with the running
 * cup.
 */
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    public class StartTests
    {
        [Fact]
        public void ALineIsAnsweredThroughTheDispatch()
        {
            Harness h = Harness.Start("20261214100000", Harness.Doc("carol", 5));
            Assert.Equal("carol 9464 {\"error\":\"NotOpen\"}", h.Server.Handle("carol 9464 {\"Amount\":1}"));
            // An unknown guid enters as a new role at level 1.
            Assert.Equal("dave 9461 {\"error\":\"NotOpen\"}", h.Server.Handle("dave 9461"));
            Assert.Equal(1, Harness.Role("dave").Level);
            // An unknown id is Unknown_Command and malformed JSON Server_Error, each still echoing
            // the guid and id.
            Assert.Equal("carol 1234 {\"error\":\"Unknown_Command\"}", h.Server.Handle("carol 1234"));
            Assert.Equal("carol 9464 {\"error\":\"Server_Error\"}", h.Server.Handle("carol 9464 {bad"));
            // Operator lines get no reply; their output goes to the log.
            Assert.Null(h.Server.Handle("gm cup-print"));
            Assert.Contains("ZoneDestinyArena(20261214000000)", h.Log.ToString());
        }

        [Fact]
        public void TheGameSideLearnsTheRunningCupAtTheStart()
        {
            Harness h = Harness.Start("20261216100000");
            // The arena's catch-up creates the cup, which begins once.
            Assert.Equal(2, h.Log.ToString().Split("ZoneDestinyArenaCup(20261216000000)] 开始新赛季").Length);
            DestinyArenaCupMatchComponent match = SingleComponent<DestinyArenaCupMatchComponent>.Instance;
            Assert.Equal(GameClock.Parse("20261216000000"), match.Version);
            // The match timer starts at the cup version in state Begin.
            Assert.Equal(match.Version, match.Timer.StartTime);
            Assert.Equal(ZoneDestinyArenaCupState.Begin, match.Timer.State);
        }
    }
}
