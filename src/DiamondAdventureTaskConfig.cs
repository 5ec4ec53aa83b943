/*
 * Loads the diamond adventure task table, groups rows by TaskType and sorts each group by Level
 * once at setup. GetConfigs then walks every group and, using the progress value an adventure
 * reports for that type, picks the row that is next to claim, or the last row when nothing higher
 * remains. Rows load their columns lazily on first property read, the same way as the adventure
 * data rows.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiamondAdventureTaskConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DiamondAdventureTaskConfigCategory : ACategory<DiamondAdventureTaskConfig>
    {
        /// <summary>
        /// TaskType to that type's rows, ordered by Level once OnInitialized finishes.
        /// </summary>
        private Dictionary<int, List<DiamondAdventureTaskConfig>> m_Dictionary;

        public static DiamondAdventureTaskConfigCategory Instance;
        
        protected override void OnInitialized()
        {
            base.OnInitialized();
            m_Dictionary = new Dictionary<int, List<DiamondAdventureTaskConfig>>();
            // Touching TaskType triggers each row's lazy load during setup.
            dict.Foreach((key, value) => {
                if (!m_Dictionary.ContainsKey(value.TaskType))
                {
                    m_Dictionary.Add(value.TaskType, new List<DiamondAdventureTaskConfig>());
                }
                m_Dictionary[value.TaskType].Add(value);
            });
            // Sorting runs only after all rows are grouped, so each list is complete before it is
            // ordered.
            foreach (List<DiamondAdventureTaskConfig> list in m_Dictionary.Values)
            {
                list.SortQ(GetSort, true);
            }
        }

        /// <summary>
        /// Only Level contributes to the sort key; no other column affects the order.
        /// </summary>
        private ulong GetSort(DiamondAdventureTaskConfig config)
        {
            //按等级排序
            ulong value = 0;
            value.SetSortValueBits(0,10,config.Level);
            return value;
        }

        /// <summary>
        /// Returns a new list on each call; a null adventure throws as soon as any task type
        /// exists.
        /// </summary>
        public List<DiamondAdventureTaskConfig> GetConfigs(DiamondAdventure adventure)
        {
            List<DiamondAdventureTaskConfig> list = new List<DiamondAdventureTaskConfig>();
            //遍历每个类型的任务，依次加上目前可以支持的任务
            foreach (List<DiamondAdventureTaskConfig> typeConfigs in m_Dictionary.Values)
            {
                // typeConfigs is never empty, because a list is only created when a row is added
                // to it.
                int value = adventure.GetTaskRewardValue(typeConfigs[0].TaskType);
                //已经完成这个目标的序列索引
                foreach (DiamondAdventureTaskConfig config in typeConfigs)
                {
                    // With levels 1, 2, 3 and progress value 1, level 2 matches (2 - 1 == 1) and
                    // the loop stops; with value 0 the level 1 row is chosen.
                    if(config.Level-1 == value)
                    {
                        list.Add(config);
                        break;
                    }
                    // When progress has reached the end, e.g. value 3 for three rows, no row
                    // passes the check above and the level 3 row is still added because its Level
                    // equals the row count; this relies on levels running 1 to n.
                    if(config.Level == typeConfigs.Count)
                    {
                        list.Add(config);
                    }
                }
            }
          

            return list;
        }

        public override System.Type ConfigType
        {
            get { return typeof(DiamondAdventureTaskConfig); }
        }

        public override string ConfigFile
        {
            get { return "DiamondAdventureTaskConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            // Assigned after base.EndInit, so Instance stays null until setup has finished.
            Instance = this;
        }

    }

    /// <summary>
    /// DiamondAdventureTaskConfig Config
    /// </summary>
    public class DiamondAdventureTaskConfig : IConfig
    {
    
        /// <summary>
        /// Like the data rows, each backing field is filled once by Initialize and read through a
        /// getter that calls Initialize first.
        /// </summary>
        protected int m_Level;

        /// <summary>
        /// 任务等级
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
            
        protected int m_TaskType;

        /// <summary>
        /// 任务类型
        /// </summary>
        public int TaskType
        {
            get
            {
                Initialize();
                return m_TaskType;
            }
            protected set => m_TaskType = value;
        }
            
        protected int m_NeedValue;

        /// <summary>
        /// 所需数值
        /// </summary>
        public int NeedValue
        {
            get
            {
                Initialize();
                return m_NeedValue;
            }
            protected set => m_NeedValue = value;
        }
            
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
        /// m_HasBonus is switched on for every task row at construction.
        /// </summary>
        public DiamondAdventureTaskConfig()
        {
            m_HasBonus = true;
        }

        /// <summary>
        /// Returns false without re-reading once loaded; the setters below write fields directly,
        /// so no getter re-enters this method.
        /// </summary>
        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Level = QueryInt("Level");
            TaskType = QueryInt("TaskType");
            NeedValue = QueryInt("NeedValue");
            BonusType1 = QueryEnum<ItemType>("BonusType1");
            BonusNum1 = QueryInt("BonusNum1");
            BonusId1 = QueryInt("BonusId1");
            BonusType2 = QueryEnum<ItemType>("BonusType2");
            BonusNum2 = QueryInt("BonusNum2");
            BonusId2 = QueryInt("BonusId2");
            BonusType3 = QueryEnum<ItemType>("BonusType3");
            BonusNum3 = QueryInt("BonusNum3");
            BonusId3 = QueryInt("BonusId3");
            return base.Initialize();
        }
    }

}
