/*
 * Runs the config categories' lookups against the shipped Config data and checks ids, missing-key
 * results and random draws. Adventure levels and task types, dice map achievements, events and the
 * score shop, and draw accumulation groups are each checked by the ids their lookups return.
 * Lookups on unknown keys return null for some categories and empty or zero for others, so each
 * category's miss is asserted on its own.
 */
using System;
using System.IO;
using System.Linq;
using ETHotfix;
using ETModel;
using Xunit;

namespace Server.Tests
{
    /// <summary>
    /// The config categories' public calls on the shipped data.
    /// </summary>
    public class ConfigTests
    {
        public ConfigTests()
        {
            // xUnit builds a new instance for each fact, so the data is reloaded from the Config
            // folder under the test base directory before every test.
            ACategory.LoadAll(Path.Combine(AppContext.BaseDirectory, "Config"));
        }

        [Fact]
        public void AdventureConfigsByLevelAndTheNextUnclaimedTaskLevels()
        {
            Assert.Equal(new[] { 1001, 1002, 1003 }, DiamondAdventureDataConfigCategory.Instance.GetConfigs(1).Select(c => c.Id));
            // An unknown level gives null, not an empty sequence.
            Assert.Null(DiamondAdventureDataConfigCategory.Instance.GetConfigs(9));
            Assert.True(DiamondAdventureDataConfigCategory.Instance.GetConfig(2, 2).IsLast);
            Assert.Null(DiamondAdventureDataConfigCategory.Instance.GetConfig(1, 7));

            DiamondAdventure adventure = new DiamondAdventure();
            adventure.TaskRewards[1] = 1;
            // TaskRewards maps a task type to its claimed level; the ids are sorted before
            // comparing because only the set matters, here ids 2 and 4.
            Assert.Equal(new[] { 2, 4 }, DiamondAdventureTaskConfigCategory.Instance.GetConfigs(adventure).Select(c => c.Id).OrderBy(i => i));
            // Every level claimed: each type gives its last level.
            adventure.TaskRewards[1] = 3;
            adventure.TaskRewards[2] = 5;
            Assert.Equal(new[] { 3, 5 }, DiamondAdventureTaskConfigCategory.Instance.GetConfigs(adventure).Select(c => c.Id).OrderBy(i => i));
        }

        [Fact]
        public void DiceMapAchievementsByGroupAndLevel()
        {
            // Group 1 level 2 resolves to id 102, while group 2 has no level 3.
            Assert.Equal(102, DiceMapAchieveConfigCategory.Instance.GetConfig(1, 2).Id);
            Assert.Null(DiceMapAchieveConfigCategory.Instance.GetConfig(2, 3));
            Assert.Equal(3, DiceMapAchieveConfigCategory.Instance.GetMaxLevel(1));
            // An unknown group reports a max level of 0 rather than failing.
            Assert.Equal(0, DiceMapAchieveConfigCategory.Instance.GetMaxLevel(9));
            Assert.Equal(new[] { 1, 2 }, DiceMapAchieveConfigCategory.Instance.GetGroups().OrderBy(g => g));
        }

        [Fact]
        public void DiceMapEventsByTypeAndLevelAndTheScoreShopDraw()
        {
            DiceMapRandomEventConfigCategory events = DiceMapRandomEventConfigCategory.Instance;
            Assert.Equal(new[] { 101, 102 }, events.GetTypeEventList(1).Select(c => c.Id));
            // An unknown type gives an empty list and a count of 0, unlike the adventure lookup's
            // null.
            Assert.Empty(events.GetTypeEventList(9));
            Assert.Equal(2, events.GetTypeEventCount(1));
            Assert.Equal(0, events.GetTypeEventCount(9));
            DiceMapRandomEventConfig config = events.GetEventLevelConfig(DiceMapNodeType.CarryGoods, 2);
            Assert.Equal(new[] { 4, 5 }, config.SubArgs);
            Assert.Equal(301, events.GetEventLevelConfig(DiceMapNodeType.WitchEvent, 1).Id);
            // A value outside the defined node types finds no config.
            Assert.Null(events.GetEventLevelConfig((DiceMapNodeType)9, 1));

            // The draw is random, so it is repeated 50 times: every draw must give three distinct
            // ids and never id 5.
            for (int i = 0; i < 50; i++)
            {
                var ids = DiceMapScoreShopConfigCategory.Instance.GetRandomScoreShop();
                Assert.Equal(3, ids.Distinct().Count());
                // Weight 0 is never drawn.
                Assert.DoesNotContain(5, ids);
            }
        }

        [Fact]
        public void DrawAccumulationGroupsAndTheWheel()
        {
            DrawAccuConfigCategory draws = DrawAccuConfigCategory.Instance;
            Assert.Equal(new[] { 3, 4 }, draws.GetConfigs(2).Select(c => c.Id));
            Assert.Null(draws.GetConfigs(9));
            // Scores 0, 15 and 40 map to groups 1, 2 and 3; group 2's max score is 50, an unknown
            // group's is 0.
            Assert.Equal(1, draws.GetGroup(0));
            Assert.Equal(2, draws.GetGroup(15));
            Assert.Equal(3, draws.GetGroup(40));
            Assert.Equal(50, draws.GetMaxGroupScore(2));
            Assert.Equal(0, draws.GetMaxGroupScore(9));
            Assert.Equal(3, draws.MaxGroup);

            // The wheel group keeps the id given to Create, and an added entry keeps its id and
            // its rate as the given string.
            DiamondWheelGroup wheel = DiamondWheelGroup.Create(7);
            wheel.Add(1233, 2, "0.5");
            Assert.Equal(7, wheel.Id);
            Assert.Equal(1233, wheel.Datas.Single().QueryInt("id"));
            Assert.Equal("0.5", wheel.Datas.Single().QueryString("rate"));
        }
    }
}
