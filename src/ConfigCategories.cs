/*
 * Config row types and their categories. Each row property loads lazily: its getter calls
 * Initialize. On the first call, Initialize reads the row's columns through QueryInt, QueryBoolean
 * or QueryEnum into the backing fields and then calls the base Initialize. Later calls stop at the
 * m_Initialized guard and return false. Each category stores itself in its static Instance from
 * EndInit. Some categories add lookups over their rows: by rank range, by vote count, and units by
 * type and quality.
 */
using System.Collections.Generic;
using System.Linq;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiceMapAchieveConfig Config
    /// </summary>
    public class DiceMapAchieveConfig : IConfig
    {
        /// <summary>
        /// Backing field filled by Initialize; read it through Group so that the row is loaded
        /// first.
        /// </summary>
        protected int m_Group;

        /// <summary>
        /// 成就组
        /// </summary>
        public int Group
        {
            // Calling Initialize on every read costs little after the first call, since the guard
            // returns at once.
            get
            {
                Initialize();
                return m_Group;
            }
            protected set => m_Group = value;
        }

        protected int m_Level;

        /// <summary>
        /// 成就等级
        /// </summary>
        public int Level
        {
            get
            {
                Initialize();
                return m_Level;
            }
            protected set => m_Level = value;
        }

        public DiceMapAchieveConfig()
        {
            // Sets the base class's bonus flag. Of the row types here, only this one,
            // DrawAccuConfig, RankBonusConfig and ZoneDestinyArenaCupVoteConfig set it.
            m_HasBonus = true;
        }

        /// <summary>
        /// Assigns only through the setters, which skip Initialize; a getter read inside this
        /// method would call Initialize again from within itself.
        /// </summary>
        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Group = QueryInt("Group");
            Level = QueryInt("Level");
            // A first call returns whatever the base returns; a repeated call returns false from
            // the guard above.
            return base.Initialize();
        }
    }

    /// <summary>
    /// DrawAccuConfig Config
    /// </summary>
    public class DrawAccuConfig : IConfig
    {
        protected int m_Group;

        /// <summary>
        /// 累抽组
        /// </summary>
        public int Group
        {
            get
            {
                Initialize();
                return m_Group;
            }
            protected set => m_Group = value;
        }

        protected int m_Score;

        /// <summary>
        /// 所需积分
        /// </summary>
        public int Score
        {
            // Like Group, Score is loaded on the first read of either property, since both come
            // from the same Initialize pass.
            get
            {
                Initialize();
                return m_Score;
            }
            protected set => m_Score = value;
        }

        public DrawAccuConfig()
        {
            m_HasBonus = true;
        }

        public override bool Initialize()
        {
            // The guard means the row's columns are read once, however many getters are called and
            // in whatever order.
            if (m_Initialized)
            {
                return false;
            }

            Group = QueryInt("Group");
            Score = QueryInt("Score");
            return base.Initialize();
        }
    }

    /// <summary>
    /// A reward by rank range: MinRank to MaxRank.
    /// </summary>
    public class RankBonusConfig : IConfig
    {
        protected int m_MinRank;

        /// <summary>
        /// Inclusive lower end of the range checked in GetRankBonus.
        /// </summary>
        public int MinRank
        {
            get
            {
                Initialize();
                return m_MinRank;
            }
            protected set => m_MinRank = value;
        }

        protected int m_MaxRank;

        /// <summary>
        /// Inclusive upper end; a row whose MinRank equals its MaxRank covers a single rank.
        /// </summary>
        public int MaxRank
        {
            get
            {
                Initialize();
                return m_MaxRank;
            }
            protected set => m_MaxRank = value;
        }

        public RankBonusConfig()
        {
            m_HasBonus = true;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            MinRank = QueryInt("MinRank");
            MaxRank = QueryInt("MaxRank");
            return base.Initialize();
        }
    }

    /// <summary>
    /// 斗技场每日排名奖励
    /// </summary>
    [Config(-1073741568)]
    public class ZoneDestinyArenaDailyRankConfigCategory : ACategory<RankBonusConfig>
    {
        /// <summary>
        /// Stays null until EndInit runs for this category.
        /// </summary>
        public static ZoneDestinyArenaDailyRankConfigCategory Instance;

        /// <summary>
        /// The row whose range holds the rank, or null.
        /// </summary>
        public RankBonusConfig GetRankBonus(int rank)
        {
            // A linear scan in dict order. With rows 1–1, 2–10 and 11–50, rank 5 matches the
            // second row. If ranges overlap, the first row found wins. A rank outside every range,
            // such as 0, gives null.
            return dict.Values.FirstOrDefault(c => rank >= c.MinRank && rank <= c.MaxRank);
        }

        public override System.Type ConfigType => typeof(RankBonusConfig);

        public override string ConfigFile => "ZoneDestinyArenaDailyRankConfig";

        public override void EndInit()
        {
            base.EndInit();
            // Instance is set after base.EndInit, so it is published only once the base has
            // finished its own work.
            Instance = this;
        }
    }

    /// <summary>
    /// The ticket item a challenge gives, by the rank after it: Max is the lower rank bound, Min
    /// the upper (0 = none).
    /// </summary>
    public class ZoneDestinyArenaBattleConfig : IConfig
    {
        protected int m_Win;

        public int Win
        {
            get
            {
                Initialize();
                return m_Win;
            }
            protected set => m_Win = value;
        }

        protected int m_Lost;

        public int Lost
        {
            get
            {
                Initialize();
                return m_Lost;
            }
            protected set => m_Lost = value;
        }

        protected int m_Item;

        public int Item
        {
            get
            {
                Initialize();
                return m_Item;
            }
            protected set => m_Item = value;
        }

        protected int m_Max;

        public int Max
        {
            get
            {
                Initialize();
                return m_Max;
            }
            protected set => m_Max = value;
        }

        protected int m_Min;

        public int Min
        {
            get
            {
                Initialize();
                return m_Min;
            }
            protected set => m_Min = value;
        }

        /// <summary>
        /// Reads all five columns in one pass, so the first read of any one property loads the
        /// whole row.
        /// </summary>
        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Win = QueryInt("Win");
            Lost = QueryInt("Lost");
            Item = QueryInt("Item");
            // Max and Min are read as plain ints; a 0 is kept as given, with no defaulting here.
            Max = QueryInt("Max");
            Min = QueryInt("Min");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class ZoneDestinyArenaBattleConfigCategory : ACategory<ZoneDestinyArenaBattleConfig>
    {
        /// <summary>
        /// Filled by EndInit. No lookup helpers are defined on this category, so callers go through
        /// the base category's members.
        /// </summary>
        public static ZoneDestinyArenaBattleConfigCategory Instance;

        public override System.Type ConfigType => typeof(ZoneDestinyArenaBattleConfig);

        public override string ConfigFile => "ZoneDestinyArenaBattleConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    /// <summary>
    /// The reward for a cup vote by how many of its targets reached the top three.
    /// </summary>
    public class ZoneDestinyArenaCupVoteConfig : IConfig
    {
        protected int m_Count;

        public int Count
        {
            get
            {
                Initialize();
                return m_Count;
            }
            protected set => m_Count = value;
        }

        public ZoneDestinyArenaCupVoteConfig()
        {
            m_HasBonus = true;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Count = QueryInt("Count");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class ZoneDestinyArenaCupVoteConfigCategory : ACategory<ZoneDestinyArenaCupVoteConfig>
    {
        public static ZoneDestinyArenaCupVoteConfigCategory Instance;

        public ZoneDestinyArenaCupVoteConfig GetByVoteCount(int count)
        {
            // Needs an exact match. A vote count with no row, for example 0 when no row has Count
            // 0, returns null. Duplicate counts give the first row in dict order.
            return dict.Values.FirstOrDefault(c => c.Count == count);
        }

        public override System.Type ConfigType => typeof(ZoneDestinyArenaCupVoteConfig);

        public override string ConfigFile => "ZoneDestinyArenaCupVoteConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    /// <summary>
    /// A unit slot of a team; only its Id is used.
    /// </summary>
    public class UnitSlotConfig : IConfig
    {
    }

    [Config(-1073741568)]
    public class UnitSlotConfigCategory : ACategory<UnitSlotConfig>
    {
        /// <summary>
        /// Its rows are UnitSlotConfig, which declares no columns of its own, so they carry only
        /// what the base loads.
        /// </summary>
        public static UnitSlotConfigCategory Instance;

        public override System.Type ConfigType => typeof(UnitSlotConfig);

        public override string ConfigFile => "UnitSlotConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    /// <summary>
    /// How many skill and collection slots a team has.
    /// </summary>
    public class RoleTeamConfig : IConfig
    {
        protected int m_CastleSkill;

        public int CastleSkill
        {
            get
            {
                Initialize();
                return m_CastleSkill;
            }
            protected set => m_CastleSkill = value;
        }

        protected int m_CollectSkill;

        public int CollectSkill
        {
            get
            {
                Initialize();
                return m_CollectSkill;
            }
            protected set => m_CollectSkill = value;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            // Both counts come straight from the row, and nothing here bounds them; 0 gives a team
            // with no slots of that kind.
            CastleSkill = QueryInt("CastleSkill");
            CollectSkill = QueryInt("CollectSkill");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class RoleTeamConfigCategory : ACategory<RoleTeamConfig>
    {
        public static RoleTeamConfigCategory Instance;

        public override System.Type ConfigType => typeof(RoleTeamConfig);

        public override string ConfigFile => "RoleTeamConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    public class ShapesConfig : IConfig
    {
        protected int m_Skill;

        public int Skill
        {
            get
            {
                Initialize();
                return m_Skill;
            }
            protected set => m_Skill = value;
        }

        protected int m_Sort;

        public int Sort
        {
            get
            {
                Initialize();
                return m_Sort;
            }
            protected set => m_Sort = value;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Skill = QueryInt("Skill");
            Sort = QueryInt("Sort");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class ShapesConfigCategory : ACategory<ShapesConfig>
    {
        public static ShapesConfigCategory Instance;

        public override System.Type ConfigType => typeof(ShapesConfig);

        public override string ConfigFile => "ShapesConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    public class CollectionGroupConfig : IConfig
    {
        protected int m_Skill;

        public int Skill
        {
            get
            {
                Initialize();
                return m_Skill;
            }
            protected set => m_Skill = value;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Skill = QueryInt("Skill");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class CollectionGroupConfigCategory : ACategory<CollectionGroupConfig>
    {
        public static CollectionGroupConfigCategory Instance;

        public override System.Type ConfigType => typeof(CollectionGroupConfig);

        public override string ConfigFile => "CollectionGroupConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }

    public class UnitConfig : IConfig
    {
        protected UnitType m_Type;

        public UnitType Type
        {
            get
            {
                Initialize();
                return m_Type;
            }
            protected set => m_Type = value;
        }

        protected int m_Quality;

        public int Quality
        {
            get
            {
                Initialize();
                return m_Quality;
            }
            protected set => m_Quality = value;
        }

        /// <summary>
        /// Read through QueryBoolean; the category's GetRobotDisable wraps it for lookups by unit
        /// id.
        /// </summary>
        protected bool m_RobotDisable;

        /// <summary>
        /// 机器人不可用
        /// </summary>
        public bool RobotDisable
        {
            get
            {
                Initialize();
                return m_RobotDisable;
            }
            protected set => m_RobotDisable = value;
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            // The Type column is parsed into UnitType by QueryEnum, and it forms half of the
            // category's (Type, Quality) index key.
            Type = QueryEnum<UnitType>("Type");
            Quality = QueryInt("Quality");
            RobotDisable = QueryBoolean("RobotDisable");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class UnitConfigCategory : ACategory<UnitConfig>
    {
        /// <summary>
        /// Built in OnInitialized, so GetUnitIdList depends on that having run first.
        /// </summary>
        private Dictionary<(UnitType, int), List<int>> m_UnitIds;

        public static UnitConfigCategory Instance;

        protected override void OnInitialized()
        {
            // Runs base.OnInitialized first, then builds a fresh dictionary, so a second call
            // rebuilds the index instead of adding ids twice.
            base.OnInitialized();
            m_UnitIds = new Dictionary<(UnitType, int), List<int>>();
            // Indexes every row key under its (Type, Quality) pair. Reading value.Type here runs
            // that row's Initialize, so this pass loads every row. Rows that share a pair collect
            // in one list, in dict order.
            dict.Foreach((key, value) => m_UnitIds.Add((value.Type, value.Quality), key));
        }

        /// <summary>
        /// The unit ids of a type and quality; copy gives a list of the caller's own.
        /// </summary>
        public List<int> GetUnitIdList(UnitType type, Quality quality, bool copy)
        {
            // Quality is cast to int to match the key. A pair with no units gives an empty list,
            // never null.
            List<int> list = m_UnitIds.GetValue((type, (int)quality)) ?? new List<int>();
            // With copy false, the caller gets the list held in m_UnitIds, so adding or removing
            // ids changes what later calls see. Pass true before editing the result.
            return copy ? new List<int>(list) : list;
        }

        public bool GetRobotDisable(int unitId)
        {
            // A unit id for which Get returns null counts as not disabled.
            return Get(unitId)?.RobotDisable ?? false;
        }

        public override System.Type ConfigType => typeof(UnitConfig);

        public override string ConfigFile => "UnitConfig";

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }
    }
}
