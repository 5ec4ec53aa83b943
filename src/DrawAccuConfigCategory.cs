/*
 * Loads the draw accumulation table, files rows by Group, and tracks the highest Score in each
 * group and the highest group number. GetGroup turns a loop count into a group using thresholds
 * from CommonConfig.DrawAccuGroups.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// DrawAccuConfig Category
    /// </summary>
    [Config(-1073741568)]
    public class DrawAccuConfigCategory : ACategory<DrawAccuConfig>
    {
        private Dictionary<int, List<DrawAccuConfig>> m_Groups;
        private Dictionary<int, int> m_GroupMaxScore;
        /// <summary>
        /// 最大组
        /// </summary>
        public int MaxGroup { get; private set; }
        public static DrawAccuConfigCategory Instance;

        protected override void OnInitialized()
        {
            base.OnInitialized();
            m_Groups = new Dictionary<int, List<DrawAccuConfig>>();
            m_GroupMaxScore = new Dictionary<int, int>();
            foreach (var item in dict.Values)
            {
                m_Groups.Add(item.Group, item);
                // A larger Score replaces the stored one, so after the loop each group keeps its
                // maximum.
                int score = m_GroupMaxScore.GetValue(item.Group);
                if (item.Score > score)
                {
                    m_GroupMaxScore[item.Group] = item.Score;
                }
                // MaxGroup starts at 0, so it only rises for positive group numbers.
                if(item.Group > MaxGroup)
                {
                    MaxGroup = item.Group;
                }
            }
        }

        public List<DrawAccuConfig> GetConfigs(int group)
        {
            return m_Groups.GetValue(group);
        }

        public int GetGroup(int loop)
        {
            int[] values = CommonConfig.DrawAccuGroups;
            // Scans from the last threshold down and returns its 1-based position; with thresholds
            // {0, 10, 30}, loop 15 fails 30, passes 10 and returns 2, and a loop below every
            // threshold returns 1.
            for(int i = values.Length - 1; i >= 0; i--)
            {
                if(loop >= values[i])
                {
                    return i + 1;
                }
            }
            return 1;
        }

        public int GetMaxGroupScore(int group)
        {
            return m_GroupMaxScore.GetValue(group);
        }

        public override System.Type ConfigType
        {
            get { return typeof(DrawAccuConfig); }
        }

        public override string ConfigFile
        {
            get { return "DrawAccuConfig"; }
        }

        public override void EndInit()
        {
            base.EndInit();
            Instance = this;
        }

    }
}
