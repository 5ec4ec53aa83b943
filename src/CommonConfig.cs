using ETModel;

namespace ETHotfix
{
    public enum UnlockType
    {
        DestinyArena = 1,
        DiamondAdventure = 2,
    }

    public enum BattleType
    {
        ZoneDestinyArena,
        ZoneDestinyArenaCup,
        DiamondAdv,
    }

    public enum BattleCheckKind
    {
        Battle,
    }

    /// <summary>
    /// Dice-map node types; a random event's level config id is type * 100 + level.
    /// </summary>
    public enum DiceMapNodeType
    {
        CarryGoods = 1,
        GuardenSite = 2,
        WitchEvent = 3,
    }

    /// <summary>
    /// A fixed-point number in ten-thousandths.
    /// </summary>
    public struct ConfigNumber
    {
        private const long Scale = 10000;
        private readonly long m_Raw;

        public ConfigNumber(long raw)
        {
            m_Raw = raw;
        }

        public static ConfigNumber operator +(int a, ConfigNumber b) => new ConfigNumber(a * Scale + b.m_Raw);

        public static ConfigNumber operator *(ConfigNumber a, int b) => new ConfigNumber(a.m_Raw * b);

        public int int_value => (int)(m_Raw / Scale);
    }

    public static class CommonConfig
    {
        /// <summary>
        /// 幻想卡期间钻石大冒险幸运宝石加成：20%
        /// </summary>
        public static ConfigNumber DiamondAdventureFeature1 = new ConfigNumber(2000);
        /// <summary>
        /// 累抽分组门槛（升序）
        /// </summary>
        public static int[] DrawAccuGroups = { 0, 10, 30 };
        public static int[] RobotShape = { 40001, 40002, 40003 };
        public static int[] RobotArmy = { 30101, 30102 };
        public static int[] RobotArmor = { 30401, 30402 };
        public static int[] RobotTurret = { 30201, 30202 };
    }

    /// <summary>
    /// Game-to-zone message ids of the cup.
    /// </summary>
    public static class C2S_ZONE
    {
        public const ushort ZONEDESTINYARENA_CUP_SYNCREMOTE = 17230;
        public const ushort ZONEDESTINYARENA_CUP_VOTE = 17231;
        public const ushort ZONEDESTINYARENA_CUP_GETCLUBVOTERESULT = 17232;
        public const ushort ZONEDESTINYARENA_CUP_GETMENUINFO = 17233;
        public const ushort ZONEDESTINYARENA_CUP_GETMYCONTEST = 17234;
        public const ushort ZONEDESTINYARENA_CUP_UPDATE_TEAM = 17235;
        public const ushort ZONEDESTINYARENA_CUP_GETGROUPS = 17236;
        public const ushort ZONEDESTINYARENA_CUP_GETSCHEDULE = 17237;
        public const ushort ZONEDESTINYARENA_CUP_GETRANKINFO = 17238;
    }

    /// <summary>
    /// Zone-to-game message ids.
    /// </summary>
    public enum ZoneProto
    {
        Cup = 17260,
        CupReset = 17261,
    }

    /// <summary>
    /// The cup's timer states: 1 season begin (round 1 vote open), 11 final race, Done(round) for
    /// the eight final rounds, 15 finish.
    /// </summary>
    public static class ZoneDestinyArenaCupState
    {
        public const int Begin = 1;
        public const int FinalRace = 11;
        public const int Finish = 15;
        private const int DoneFlag = 0x8000;

        /// <summary>
        /// The state from which each vote round's match may be viewed.
        /// </summary>
        public static int[] VoteStates = { 0, Begin };

        public static int Done(int round) => DoneFlag | (round << 3);

        public static bool IsDone(int state) => (state & DoneFlag) != 0;

        public static int GetFinalRound(int state) => IsDone(state) ? (state & ~DoneFlag) >> 3 : 0;

        /// <summary>
        /// The final round reached, 0 before the first.
        /// </summary>
        public static int GetRound(int state) => state == Finish ? 8 : GetFinalRound(state);

        public static int GetVoteRound(int state) => state == Begin ? 1 : 0;

        public static int GetViewVoteRound(int state) => state >= Begin ? 1 : 0;
    }

    public static class ZoneDestinyArenaCupConfig
    {
        /// <summary>
        /// First-round slots in seeding order: the first four lie in different quarters.
        /// </summary>
        public static int[] SlotOrder = { 0, 4, 2, 6, 1, 5, 3, 7 };

        /// <summary>
        /// From a top-four slot to the top-four slot that would meet it in the semifinal.
        /// </summary>
        public static int[] SemifinalSlotMap = { 2, -1, 0, -1, 6, -1, 4, -1 };

        /// <summary>
        /// The cup's schedule, run once from startTime: begin, the final race 20 hours later, the
        /// eight rounds 10 minutes apart, and the finish 10 minutes after the last.
        /// </summary>
        public static ChainTimer CreateTimer(long startTime)
        {
            ChainTimer timer = ChainTimer.Create("ZoneDestinyArenaCup")
                .SetTime(startTime)
                .AddNode(0, ZoneDestinyArenaCupState.Begin)
                .AddNode(20 * 60 * 60, ZoneDestinyArenaCupState.FinalRace);
            for (int round = 1; round <= 8; round++)
            {
                timer.AppendNode(10 * 60, ZoneDestinyArenaCupState.Done(round));
            }
            return timer.AppendNode(10 * 60, ZoneDestinyArenaCupState.Finish);
        }
    }
}
