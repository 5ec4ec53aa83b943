/*
 * Loads the rows of the diamond adventure data table and indexes them by difficulty level.
 * OnInitialized builds a Level-to-rows map, GetConfigs hands back one level's list and GetConfig
 * searches that list for a row Index. Each row reads its columns lazily: the first property get
 * runs Initialize, which fills every backing field through the protected setters in one pass.
 * EndInit publishes the category through the static Instance.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiamondAdventureDataConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DiamondAdventureDataConfigCategory : ACategory<DiamondAdventureDataConfig>
    {
        /// <summary>
        /// Level to the rows of that level, in dictionary iteration order; rebuilt on each
        /// OnInitialized call.
        /// </summary>
        private Dictionary<int, List<DiamondAdventureDataConfig>> m_Dictionary;

        /// <summary>
        /// Stays null until EndInit has run.
        /// </summary>
        public static DiamondAdventureDataConfigCategory Instance;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            m_Dictionary = new Dictionary<int, List<DiamondAdventureDataConfig>>();
            // Reading value.Level here triggers that row's lazy Initialize, so every row is parsed
            // during category setup.
            dict.Foreach((key, value) => {
                // The first row of a level creates its list; later rows of that level append to
                // it.
                if (!m_Dictionary.ContainsKey(value.Level))
                {
                    m_Dictionary.Add(value.Level, new List<DiamondAdventureDataConfig>());
                }
                m_Dictionary[value.Level].Add(value);
            });
        }

        public List<DiamondAdventureDataConfig> GetConfigs(int level)
        {
            // Returns the stored list itself, not a copy, so a caller that adds or removes items
            // changes what later callers see; an unknown level gives null.
            if (m_Dictionary.ContainsKey(level))
            {
                return m_Dictionary[level];
            }
            return null;
        }

        public DiamondAdventureDataConfig GetConfig(int level, int index)
        {
            if (m_Dictionary.ContainsKey(level))
            {
                // Linear scan that returns the first row whose Index matches, so for a level
                // holding rows with Index 2 and 4, index 4 returns the second; null when the level
                // or the index is absent.
                foreach (var item in m_Dictionary[level])
                {
                    if (index != item.Index)
                    {
                        continue;
                    }
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// ConfigType and ConfigFile name the row class and the table file this category is bound
        /// to.
        /// </summary>
        public override System.Type ConfigType
        {
            get { return typeof(DiamondAdventureDataConfig); }
        }

        public override string ConfigFile
        {
            get { return "DiamondAdventureDataConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            // Assigned after base.EndInit, so Instance is published only once base setup has
            // finished.
            Instance = this;
        }

    }

    /// <summary>
    /// DiamondAdventureDataConfig Config
    /// </summary>
    public class DiamondAdventureDataConfig : IConfig
    {
    
        /// <summary>
        /// Each backing field is written only by Initialize; the public getter calls Initialize
        /// first so the value is loaded before it is returned.
        /// </summary>
        protected int m_Level;

        /// <summary>
        /// 难度级别
        /// </summary>
        public int Level
        {
            get
            {
                Initialize();
                return m_Level;
            }
            // The setter writes the field directly without calling Initialize, which lets
            // Initialize assign through it without recursing.
            protected set => m_Level = value;
        }
            
        protected int m_Index;

        /// <summary>
        /// 索引
        /// </summary>
        public int Index
        {
            get
            {
                Initialize();
                return m_Index;
            }
            protected set => m_Index = value;
        }
            
        protected bool m_IsLast;

        /// <summary>
        /// 是否最后一个
        /// </summary>
        public bool IsLast
        {
            get
            {
                Initialize();
                return m_IsLast;
            }
            protected set => m_IsLast = value;
        }
            
        protected int m_EventType;

        /// <summary>
        /// 事件类型(0没有 1战斗 2剧情 3奇遇)
        /// </summary>
        public int EventType
        {
            get
            {
                Initialize();
                return m_EventType;
            }
            protected set => m_EventType = value;
        }
            
        protected int m_BattleId;

        /// <summary>
        /// 战斗副本ID
        /// </summary>
        public int BattleId
        {
            get
            {
                Initialize();
                return m_BattleId;
            }
            protected set => m_BattleId = value;
        }
            
        protected int m_EnmyLevel;

        /// <summary>
        /// 敌人等级
        /// </summary>
        public int EnmyLevel
        {
            get
            {
                Initialize();
                return m_EnmyLevel;
            }
            protected set => m_EnmyLevel = value;
        }
            
        protected int m_PlotId;

        /// <summary>
        /// 剧情事件
        /// </summary>
        public int PlotId
        {
            get
            {
                Initialize();
                return m_PlotId;
            }
            protected set => m_PlotId = value;
        }
            
        protected int m_ShowImg;

        /// <summary>
        /// 显示图片
        /// </summary>
        public int ShowImg
        {
            get
            {
                Initialize();
                return m_ShowImg;
            }
            protected set => m_ShowImg = value;
        }
            
        /// <summary>
        /// The three bonus slots follow one pattern: an ItemType, a count and a config id, numbered
        /// 1 to 3.
        /// </summary>
        protected ItemType m_BonusType1;

        /// <summary>
        /// 奖励类型
        /// </summary>
        public ItemType BonusType1
        {
            get
            {
                Initialize();
                return m_BonusType1;
            }
            protected set => m_BonusType1 = value;
        }
            
        protected int m_BonusNum1;

        /// <summary>
        /// 奖励数量
        /// </summary>
        public int BonusNum1
        {
            get
            {
                Initialize();
                return m_BonusNum1;
            }
            protected set => m_BonusNum1 = value;
        }
            
        protected int m_BonusId1;

        /// <summary>
        /// 奖励配置ID
        /// </summary>
        public int BonusId1
        {
            get
            {
                Initialize();
                return m_BonusId1;
            }
            protected set => m_BonusId1 = value;
        }
            
        protected ItemType m_BonusType2;

        /// <summary>
        /// 奖励类型
        /// </summary>
        public ItemType BonusType2
        {
            get
            {
                Initialize();
                return m_BonusType2;
            }
            protected set => m_BonusType2 = value;
        }
            
        protected int m_BonusNum2;

        /// <summary>
        /// 奖励数量
        /// </summary>
        public int BonusNum2
        {
            get
            {
                Initialize();
                return m_BonusNum2;
            }
            protected set => m_BonusNum2 = value;
        }
            
        protected int m_BonusId2;

        /// <summary>
        /// 奖励配置ID
        /// </summary>
        public int BonusId2
        {
            get
            {
                Initialize();
                return m_BonusId2;
            }
            protected set => m_BonusId2 = value;
        }
            
        protected ItemType m_BonusType3;

        /// <summary>
        /// 奖励类型
        /// </summary>
        public ItemType BonusType3
        {
            get
            {
                Initialize();
                return m_BonusType3;
            }
            protected set => m_BonusType3 = value;
        }
            
        protected int m_BonusNum3;

        /// <summary>
        /// 奖励数量
        /// </summary>
        public int BonusNum3
        {
            get
            {
                Initialize();
                return m_BonusNum3;
            }
            protected set => m_BonusNum3 = value;
        }
            
        protected int m_BonusId3;

        /// <summary>
        /// 奖励配置ID
        /// </summary>
        public int BonusId3
        {
            get
            {
                Initialize();
                return m_BonusId3;
            }
            protected set => m_BonusId3 = value;
        }
        
        /// <summary>
        /// ShowPower is the one long column, read with QueryLong.
        /// </summary>
        protected long m_ShowPower;

        /// <summary>
        /// 显示战力
        /// </summary>
        public long ShowPower
        {
            get
            {
                Initialize();
                return m_ShowPower;
            }
            protected set => m_ShowPower = value;
        }

        /// <summary>
        /// m_HasBonus is set in the constructor, before any column is read.
        /// </summary>
        public DiamondAdventureDataConfig()
        {
            m_HasBonus = true;
        }

        public override bool Initialize()
        {
            // Returns false once loaded, so every getter call after the first costs only this
            // check.
            if (m_Initialized)
            {
                return false;
            }

            // Assignments go through the setters, not the getters, because a getter here would
            // call Initialize again while m_Initialized is still false and recurse without end.
            Level = QueryInt("Level");
            Index = QueryInt("Index");
            IsLast = QueryBoolean("IsLast");
            EventType = QueryInt("EventType");
            BattleId = QueryInt("BattleId");
            EnmyLevel = QueryInt("EnmyLevel");
            PlotId = QueryInt("PlotId");
            ShowImg = QueryInt("ShowImg");
            BonusType1 = QueryEnum<ItemType>("BonusType1");
            BonusNum1 = QueryInt("BonusNum1");
            BonusId1 = QueryInt("BonusId1");
            BonusType2 = QueryEnum<ItemType>("BonusType2");
            BonusNum2 = QueryInt("BonusNum2");
            BonusId2 = QueryInt("BonusId2");
            BonusType3 = QueryEnum<ItemType>("BonusType3");
            BonusNum3 = QueryInt("BonusNum3");
            BonusId3 = QueryInt("BonusId3");
            ShowPower = QueryLong("ShowPower");
            return base.Initialize();
        }
    }

}
