/*
 * Defines the fixed rules and calendar of a ranked arena: limits, costs and match sizes as
 * constants, robot account ids built and parsed from a prefix plus rank, and a ChainTimer spanning
 * two 14-day seasons whose nodes carry state codes packed by DestinyArenaState. CreateTimer adds
 * nodes day by day in rising offset order, and StartClient wraps a fresh timer with a handler for
 * one player's clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ETModel;

namespace ETHotfix
{
    public class DestinyArenaConfig
    {
        #region 静态配置
        public const string StartTime = "20260601000000";          // 开服时间：2026年6月1日0点
        public const int PeriodDays = 7;                           // 每轮赛季持续7天
        public const int RankCapacity = 256;                       // 排行榜最大容量
        /// <summary>
        /// Kept at RankCapacity + 1, one past the last real rank.
        /// </summary>
        public const int UnrankedRank = 257;                       // 未上榜的虚拟排名
        public const int MatchPoolSize = 15;                       // 匹配候选池大小（当前排名+上下各7）
        public const int MatchTargetCount = 4;                     // 统一匹配目标数量
        public const int DailyFreeChallengeTimes = 5;              // 每日免费挑战次数
        public const int ChallengeTicketItem = 1233;               // 挑战券道具ID
        public const int ChallengeTicketCost = 1;                  // 挑战消耗挑战券数量
        public const int ChallengeTicketPrice = 20;                // 挑战券消耗钻石单价
        public const int ChallengeTicketBuyLimit = 50;             // 每日免费用完后允许消耗的挑战券数量（不是购买上限）
        public const int BalanceRewardDelay = 5 * 60;                // 每日结算 → 奖励推送（5分钟）
        public const int InBattleTime = 5 * 60;                    // 单次战斗5分钟
        // 机器人形象ID
        public const int RobotDisplayModel = 30037;
        // 机器人账号前缀：斗技场的机器人账号通过账号前缀识别。
        // 斗技场的机器人账号为 {RobotGuidPrefix}{排名}。
        public const string RobotGuidPrefix = "Robot";

        // 机器人账号构造/识别统一走这里，避免各处自行拼接和识别规则散落。
        public static string BuildDestinyArenaRobotGuid(int rank)
        {
            return $"{RobotGuidPrefix}{rank}";
        }

        public static bool IsDestinyArenaRobotGuid(string guid)
        {
            return TryGetDestinyArenaRobotRank(guid, out _);
        }

        public static bool TryGetDestinyArenaRobotRank(string guid, out int rank)
        {
            rank = 0;
            // The prefix match is ordinal and case-sensitive, so "robot5" fails; null or empty
            // input returns false with rank left at 0.
            if (string.IsNullOrEmpty(guid) || !guid.StartsWith(RobotGuidPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            string rankString = guid.Substring(RobotGuidPrefix.Length);
            // The digit check rejects signs and spaces that int.TryParse would accept, such as
            // "Robot+5"; "Robot" fails because the empty rest does not parse, "Robot0" fails on
            // rank > 0, and over-long digit runs fail TryParse. "Robot12" gives 12.
            return rankString.All(char.IsDigit) && int.TryParse(rankString, out rank) && rank > 0;
        }

        public static readonly List<int> PlayDays = new List<int> { 1, 3, 5 };

        /// <summary>
        /// 开始单个玩家侧时钟，不影响其他玩家
        /// </summary>
        public static ChainTimer StartClient(Action<ChainTimer> handler)
        {
            // Each call makes a new timer, so one player's handler and settings are not shared
            // with another's.
            ChainTimer chainTimer = CreateTimer();
            chainTimer.SetHandler(handler)
                .SetOffset(90)
                .ConfigDebug(true)
                .ConfigSkipLoop(true)
                .ConfigSkipNode(true)
                .Start();
            return chainTimer;
        }

        public static ChainTimer CreateTimer()
        {
            // Offsets are seconds from StartTime: one day is 86400 and 23:30 is (23*60+30)*60 =
            // 84600.
            ChainTimer chainTimer = ChainTimer.Create("DestinyArena");
            chainTimer.SetTime(StartTime)
                .SetInterval(1, TimeUnitType.Week)
                .ConfigSkipLoop(true)
                .AddNode(0, DestinyArenaState.Begin)
                .AppendNode(0, DestinyArenaState.SeasonBegin);

            for (int day = 1; day <= 13; day++)
            {
                AppendDayNode(chainTimer, day);
            }
            
            // 中场结束，23:30执行结算
            AppendDayStartNode(chainTimer, 14);
            AppendSeasonBalanceNode(chainTimer, 14);
            
            // 第二赛季开始
            chainTimer.AddNode(PeriodDays * 2 * 24 * 60 * 60, DestinyArenaState.SeasonBegin);

            // The second season begins at 14 * 86400 = 1209600, the first second of day 15, and
            // state codes keep counting days, so day 15's daily balance is (3 << 8) | 15 = 783.
            for (int day = 1 + 14; day <= 13 + 14; day++)
            {
                AppendDayNode(chainTimer, day);
            }
            
            // 赛季结束，23:30执行结算
            AppendDayStartNode(chainTimer, 28);
            AppendSeasonBalanceNode(chainTimer, 28);
            
            // Finish comes 25 minutes after the season reward, which the constants place 5 minutes
            // after 23:30 on day 28, so it lands at the midnight that ends that day.
            chainTimer.AppendNode(25 * 60, DestinyArenaState.Finish);
            return chainTimer;
        }

        /// <summary>
        /// Day 1 of each season (days 1 and 15) adds no DailyStart here, because SeasonBegin marks
        /// it.
        /// </summary>
        private static void AppendDayStartNode(ChainTimer timer, int day)
        {
            // 每个赛季第一天已由 SeasonBegin 覆盖，避免周五零点出现重复报名节点
            if (day % 14 == 1)
            {
                return;
            }

            int dayShift = (day - 1) * 24 * 60 * 60;
            timer.AddNode(dayShift, DestinyArenaState.GetDayState(day, DestinyArenaState.DailyStart));
        }

        private static void AppendDayNode(ChainTimer timer, int day)
        {
            // For day 3, dayShift is 2 * 86400 = 172800, so its daily balance sits at 84600 +
            // 172800 = 257400.
            int dayShift = (day - 1) * 24 * 60 * 60;
            // Day 1 is skipped here; day 15 passes this check but AppendDayStartNode returns early
            // for it.
            if (day > 1)
            {
                AppendDayStartNode(timer, day);
            }

            // 每日结算 23:30
            timer.AddNode((23 * 60 + 30) * 60 + dayShift, DestinyArenaState.GetDayState(day, DestinyArenaState.DailyBalance));
            // 进入每日奖励推送阶段
            timer.AppendNode(DestinyArenaConfig.BalanceRewardDelay, DestinyArenaState.GetDayState(day, DestinyArenaState.DailyReward));
        }

        private static void AppendSeasonBalanceNode(ChainTimer timer, int day)
        {
            // Called only for days 14 and 28, giving season balances at 1207800 and 2417400.
            int dayShift = (day - 1) * 24 * 60 * 60;

            // 赛季结算 23:30
            timer.AddNode((23 * 60 + 30) * 60 + dayShift, DestinyArenaState.SeasonBalance);
            timer.AppendNode(DestinyArenaConfig.BalanceRewardDelay, DestinyArenaState.SeasonReward);
        }

        public static bool CanCreateCup(int day)
        {
            // These are days 3, 7 and 11 of each 14-day season (17, 21, 25 in the second); any
            // other day, including 0 or anything past 28, returns false.
            switch (day)
            {
                case 3:
                case 7:
                case 11:
                case 17:
                case 21:
                case 25:
                    return true;
                default:
                    return false;
            }
        }
        #endregion
    }
}
