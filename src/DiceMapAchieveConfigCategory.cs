/*
 * Indexes the dice map achievement table by Group and then by Level, and answers lookups of one
 * level, a group's level count and the list of group ids.
 */
using System.Collections.Generic;
using System.Linq;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DiceMapAchieveConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DiceMapAchieveConfigCategory : ACategory<DiceMapAchieveConfig>
    {
        private Dictionary<int, Dictionary<int, DiceMapAchieveConfig>> m_Groups;

        public static DiceMapAchieveConfigCategory Instance;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            m_Groups = new Dictionary<int, Dictionary<int, DiceMapAchieveConfig>>();
            foreach (DiceMapAchieveConfig config in dict.Values)
            {
                Dictionary<int, DiceMapAchieveConfig> group;
                if (!m_Groups.TryGetValue(config.Group, out group))
                {
                    group = new Dictionary<int, DiceMapAchieveConfig>();
                    m_Groups.Add(config.Group, group);
                }
                // Dictionary.Add throws if two rows share a Group and Level, so setup fails on
                // such a duplicate.
                group.Add(config.Level, config);
            }
        }

        // 按 (Group, Level) 取指定等级配置。
        public DiceMapAchieveConfig GetConfig(int group, int level)
        {
            return m_Groups.Get(group, level);
        }

        // 某组的最高等级，组不存在返回 0。
        public int GetMaxLevel(int group)
        {
            Dictionary<int, DiceMapAchieveConfig> levels;
            if (!m_Groups.TryGetValue(group, out levels))
            {
                return 0;
            }
            // This is the number of levels in the group, which equals the highest level only when
            // levels run from 1 without gaps; e.g. levels 1, 2, 3 give 3.
            return levels.Count;
        }

        // 所有组 id。
        public List<int> GetGroups()
        {
            // ToList copies the keys, so the caller may change the result freely.
            return m_Groups.Keys.ToList();
        }

        public override System.Type ConfigType
        {
            get { return typeof(DiceMapAchieveConfig); }
        }

        public override string ConfigFile
        {
            get { return "DiceMap/DiceMapAchieveConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }

    }
}
