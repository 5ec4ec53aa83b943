/*
 * Loads the dice map score shop table and draws a random three-entry offer from it.
 * GetRandomScoreShop copies every row's Id and Weight into a fresh dictionary and picks ids from
 * it, removing each pick so no id repeats. Rows read their columns lazily on first property
 * access.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiceMapScoreShopConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DiceMapScoreShopConfigCategory : ACategory<DiceMapScoreShopConfig>
    {
        public static DiceMapScoreShopConfigCategory Instance;

        /// <summary>
        /// Only the base setup runs; no extra index is built, since the draw reads dict directly.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        public List<int> GetRandomScoreShop()
        {
            // A new dictionary per call, so removing picks never touches the category's own rows.
            Dictionary<int, int> weightDict = new Dictionary<int, int>();
            // Reading each row's Weight here also triggers that row's lazy Initialize.
            dict.Foreach((key, value) => weightDict.Add(value.Id, value.Weight));

            List<int> ids = new List<int>();
            for (int i = 0; i < 3; i++)
            {
                // Only the ids and weights still left in weightDict are passed in: with three rows
                // the first draw sees all three, the second the two left after the first pick.
                int id = RandomX.I.Select(weightDict);
                ids.Add(id);
                // Removing the pick keeps the three ids distinct; with fewer than three rows the
                // later draws run on an empty dictionary.
                weightDict.Remove(id);
            }

            // Ids come back in draw order.
            return ids;
        }

        public override System.Type ConfigType
        {
            get { return typeof(DiceMapScoreShopConfig); }
        }

        public override string ConfigFile
        {
            get { return "DiceMap/DiceMapScoreShopConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }

    }

    /// <summary>
    /// DiceMapScoreShopConfig Config
    /// </summary>
    public class DiceMapScoreShopConfig : IConfig
    {
    
        /// <summary>
        /// Fields are filled once by Initialize; each getter calls it first.
        /// </summary>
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
        public DiceMapScoreShopConfig()
        {
            m_HasBonus = true;
        }

        /// <summary>
        /// Returns false once loaded; otherwise reads the seven columns through the setters, which
        /// write fields directly.
        /// </summary>
        public override bool Initialize()
        {
            if (m_Initialized)
            {
                return false;
            }

            Weight = QueryInt("Weight");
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
