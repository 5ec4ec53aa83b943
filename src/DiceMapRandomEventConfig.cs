/*
 * Loads the dice map random event table and indexes event ids by event Type. The category answers
 * how many events a type has, lists them as config rows, and maps three node types plus a level to
 * a fixed row id. Each row reads its columns lazily on first property access through Initialize.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiceMapRandomEventConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DiceMapRandomEventConfigCategory : ACategory<DiceMapRandomEventConfig>
    {
        // 类型 -> 事件 id 列表。
        private Dictionary<int, List<int>> m_TypeDict;

        public static DiceMapRandomEventConfigCategory Instance;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            m_TypeDict = new Dictionary<int, List<int>>();
            // Ids are stored rather than rows, and order within a type follows dictionary
            // iteration.
            dict.Foreach((key, value) => {
                List<int> list;
                // The first row of a type creates its list; later rows of that type append to it.
                if (m_TypeDict.TryGetValue(value.Type, out list))
                {
                    list.Add(value.Id);
                }
                else
                {
                    list = new List<int>();
                    list.Add(value.Id);
                    m_TypeDict.Add(value.Type, list);
                }
            });
        }

        public List<DiceMapRandomEventConfig> GetTypeEventList(int type)
        {
            // A new list every call; a type with no rows gives an empty list, not null.
            List<DiceMapRandomEventConfig> list = new List<DiceMapRandomEventConfig>();
            List<int> eventList;
            if (m_TypeDict.TryGetValue(type, out eventList))
            {
                for (int i = 0; i < eventList.Count; i++)
                {
                    // Each id is resolved through Get at call time.
                    list.Add(Get(eventList[i]));
                }
            }
            return list;
        }

        public int GetTypeEventCount(int type)
        {
            List<int> eventList;
            if (m_TypeDict.TryGetValue(type, out eventList))
            {
                return eventList.Count;
            }
            // Unknown types count as 0, matching the empty list from GetTypeEventList.
            return 0;
        }

        // 三种抽取类型的等级配置取法：id = 节点类型 * 100 + 等级
        public DiceMapRandomEventConfig GetEventLevelConfig(DiceMapNodeType type, int level)
        {
            // Only these three node types have level rows; any other type returns null without a
            // lookup.
            if (type == DiceMapNodeType.CarryGoods
                || type == DiceMapNodeType.GuardenSite
                || type == DiceMapNodeType.WitchEvent)
            {
                // For a node type with numeric value 3 and level 2 the id is 302; levels must stay
                // below 100 or the id runs into the next type's range.
                return Get((int)type * 100 + level);
            }
            return null;
        }

        /// <summary>
        /// ConfigType and ConfigFile give the row class and the table path under DiceMap that this
        /// category is bound to.
        /// </summary>
        public override System.Type ConfigType
        {
            get { return typeof(DiceMapRandomEventConfig); }
        }

        public override string ConfigFile
        {
            get { return "DiceMap/DiceMapRandomEventConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            // Assigned after base.EndInit, so Instance stays null until setup has finished.
            Instance = this;
        }

    }

    /// <summary>
    /// DiceMapRandomEventConfig Config
    /// </summary>
    public class DiceMapRandomEventConfig : IConfig
    {
    
        /// <summary>
        /// Like the other config rows, fields are filled once by Initialize and each getter calls
        /// Initialize before returning.
        /// </summary>
        protected int m_Type;

        /// <summary>
        /// 随机事件类型
        /// </summary>
        public int Type
        {
            get
            {
                Initialize();
                return m_Type;
            }
            protected set => m_Type = value;
        }
            
        protected int m_Weight;

        /// <summary>
        /// 权重
        /// </summary>
        public int Weight
        {
            get
            {
                Initialize();
                return m_Weight;
            }
            protected set => m_Weight = value;
        }
            
        protected int m_Arg;

        /// <summary>
        /// 参数
        /// </summary>
        public int Arg
        {
            get
            {
                Initialize();
                return m_Arg;
            }
            protected set => m_Arg = value;
        }
            
        /// <summary>
        /// The getter returns the stored array itself, so changes a caller makes stay in the shared
        /// row.
        /// </summary>
        protected int[] m_SubArgs;

        /// <summary>
        /// 子参数
        /// </summary>
        public int[] SubArgs
        {
            get
            {
                Initialize();
                return m_SubArgs;
            }
            protected set => m_SubArgs = value;
        }
            
        protected bool m_NotShow;

        /// <summary>
        /// 是否不显示出来
        /// </summary>
        public bool NotShow
        {
            get
            {
                Initialize();
                return m_NotShow;
            }
            protected set => m_NotShow = value;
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
        

        /// <summary>
        /// m_HasBonus is set at construction, before any column is read.
        /// </summary>
        public DiceMapRandomEventConfig()
        {
            m_HasBonus = true;
        }

        /// <summary>
        /// A second call returns false straight away; the first reads all eleven columns through
        /// the setters, which assign fields without calling back into Initialize.
        /// </summary>
        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Type = QueryInt("Type");
            Weight = QueryInt("Weight");
            Arg = QueryInt("Arg");
            // SubArgs is the one array column, read with QueryIntArrayS; the rest are scalars.
            SubArgs = QueryIntArrayS("SubArgs");
            NotShow = QueryBoolean("NotShow");
            BonusId1 = QueryInt("BonusId1");
            BonusNum1 = QueryInt("BonusNum1");
            BonusId2 = QueryInt("BonusId2");
            BonusNum2 = QueryInt("BonusNum2");
            BonusId3 = QueryInt("BonusId3");
            BonusNum3 = QueryInt("BonusNum3");
            return base.Initialize();
        }
    }

}
