/*
 * Packs an arena phase into one int and reads it back, so GetDayState(3, DailyBalance) = (3 << 8)
 * | 3 = 771 reads back as day 3, step 3.
 */
namespace ETHotfix
{
    /// <summary>
    /// 赛期阶段节点（32位 int，从低到高）：
    /// [0-7]  = day（赛期第几天，1-28）
    /// [8-11] = step（阶段，见下）
    /// [12+]  = 预留
    /// </summary>
    public class DestinyArenaState
    {
        public const int Null = 0;
        public const int Begin = 1;
        /// <summary>
        /// GetDay gives 1 and GetDayStep gives 0 for this value, so only the exact comparison in
        /// IsSeasonBegin tells it apart from Begin.
        /// </summary>
        public const int SeasonBegin = (1 << 12) | 1;      // 4097，赛季开始

        public const int DailyStart = 2;         // 每日开放报名
        public const int DailyBalance = 3;      // 每日结算（23:30）
        public const int SeasonBalance = 4;     // 赛季大结算（23:30）
        public const int Finish = 5;     // 本轮结束
        public const int DailyReward = 6;       // 每日奖励推送（结算后5分钟）
        public const int SeasonReward = 7;      // 赛季大奖励推送（结算后5分钟）

        /// <summary>
        /// Neither part is masked, so a step above 15 or a day above 255 would spill into the
        /// neighbouring bits.
        /// </summary>
        public static int GetDayState(int day, int step) { return (step << 8) | day; }
        public static int GetDay(int state) { return state & 255; }
        public static int GetDayStep(int state) { return (state & 3840) >> 8; }

        public static bool IsDailyBalance(int state) { return GetDayStep(state) == DailyBalance; }
        public static bool IsDailyReward(int state) { return GetDayStep(state) == DailyReward; }
        public static bool IsDailySettlement(int state) { return IsDailyBalance(state) || IsDailyReward(state); }
        public static bool IsDailyStart(int state) { return GetDayStep(state) == DailyStart; }
        public static bool IsSeasonBegin(int state) { return state == SeasonBegin; }
    }
}
