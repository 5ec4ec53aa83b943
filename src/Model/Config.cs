/*
 * Loads game config tables and holds the enums and constants that the arena code reads.
 * ACategory.LoadAll finds every non-abstract class that carries ConfigAttribute and reads its JSON
 * file as an array of DData rows. It passes the rows to Load, which binds one IConfig per row,
 * keyed by Id, and then calls EndInit. A row class reads its columns only on first access through
 * Initialize, so a bound row keeps its DData until a getter asks for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace ETModel
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ConfigAttribute : Attribute
    {
        /// <summary>
        /// Stores the attribute's argument; LoadAll checks only whether the attribute is present.
        /// </summary>
        public int Type { get; }

        public ConfigAttribute(int type)
        {
            Type = type;
        }
    }

    /// <summary>
    /// A config row. Its columns are read lazily: the row's getters call Initialize, which queries
    /// them.
    /// </summary>
    public abstract class IConfig
    {
        protected bool m_Initialized;
        protected bool m_HasBonus;
        /// <summary>
        /// Kept after Bind so that the Query helpers can read columns whenever a getter first needs
        /// them.
        /// </summary>
        private DData m_Row;

        public int Id;

        public void Bind(DData row)
        {
            m_Row = row;
            // A row with no Id column binds with Id 0, because QueryInt falls back to its default.
            Id = row.QueryInt("Id");
        }

        public virtual bool Initialize()
        {
            m_Initialized = true;
            return true;
        }

        /// <summary>
        /// The bonuses of the columns BonusType1..3, BonusId1..3 and BonusNum1..3; a row without a
        /// BonusType column gives items.
        /// </summary>
        public List<BonusInfo> GetBonusInfos()
        {
            List<BonusInfo> bonus = new List<BonusInfo>();
            // The loop runs only when a subclass has set m_HasBonus; otherwise the list comes back
            // empty. A slot whose BonusNum is missing or not positive is skipped, so BonusNum2 = 0
            // leaves a gap but does not end the loop.
            for (int i = 1; m_HasBonus && i <= 3; i++)
            {
                int num = QueryInt("BonusNum" + i);
                if (num > 0)
                {
                    // With no BonusType column, Query gives null, QueryInt gives 0 and
                    // Enum.ToObject turns that into ItemType.Item.
                    bonus.Add(new BonusInfo { Type = QueryEnum<ItemType>("BonusType" + i), ClassId = QueryInt("BonusId" + i), Amount = num });
                }
            }
            return bonus;
        }

        protected int QueryInt(string key) => m_Row.QueryInt(key);

        protected long QueryLong(string key) => m_Row.QueryLong(key);

        protected bool QueryBoolean(string key) => m_Row.QueryBoolean(key);

        protected T QueryEnum<T>(string key) where T : struct
        {
            object value = m_Row.Query(key);
            // A text value is parsed by name, so "LuckyGem" gives ItemType.LuckyGem and an unknown
            // name throws. Any other value goes through QueryInt, so 1 also gives LuckyGem.
            return value is string name ? Enum.Parse<T>(name) : (T)Enum.ToObject(typeof(T), m_Row.QueryInt(key));
        }

        /// <summary>
        /// A text of numbers separated by ';'.
        /// </summary>
        protected int[] QueryIntArrayS(string key)
        {
            // A missing column reads as empty text and yields an empty array.
            string text = m_Row.QueryString(key) ?? "";
            // Empty pieces are dropped, so "3;;5" gives {3, 5}; a piece that is not a number makes
            // int.Parse throw.
            return text.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }
    }

    public abstract class ACategory
    {
        public abstract Type ConfigType { get; }

        public abstract string ConfigFile { get; }

        public abstract void Load(DData[] rows);

        /// <summary>
        /// Loads every [Config] category from dir (a JSON array of rows per ConfigFile); each one's
        /// EndInit sets its Instance.
        /// </summary>
        public static void LoadAll(string dir)
        {
            // Categories are found by reflection in this assembly only, and each needs a
            // parameterless constructor for Activator.CreateInstance.
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes())
            {
                if (type.IsAbstract || type.GetCustomAttribute<ConfigAttribute>() == null)
                {
                    continue;
                }

                ACategory category = (ACategory)Activator.CreateInstance(type);
                // The file is ConfigFile plus ".json" under dir; a missing file throws out of
                // LoadAll, and categories not yet reached stay unloaded.
                string text = File.ReadAllText(Path.Combine(dir, category.ConfigFile + ".json"));
                // The converter attached to DData turns each JSON object in the array into one
                // DData row.
                category.Load(JsonConvert.DeserializeObject<DData[]>(text));
            }
        }
    }

    public abstract class ACategory<T> : ACategory where T : IConfig
    {
        protected Dictionary<int, T> dict = new Dictionary<int, T>();

        public IEnumerable<T> Values => dict.Values;

        public override void Load(DData[] rows)
        {
            foreach (DData row in rows)
            {
                // The row object is built from ConfigType, so the category picks the concrete
                // class; it must be a T or the cast throws.
                T config = (T)Activator.CreateInstance(ConfigType);
                config.Bind(row);
                // Dictionary.Add throws when a second row has the same Id.
                dict.Add(config.Id, config);
            }
            // EndInit runs once, after all rows are in, so overrides see the full table.
            EndInit();
        }

        protected virtual void OnInitialized()
        {
        }

        public virtual void EndInit()
        {
            OnInitialized();
        }

        public T Get(int id) => dict.GetValue(id);

        /// <summary>
        /// Builds a new array on every call.
        /// </summary>
        public IConfig[] GetAll() => dict.Values.Cast<IConfig>().ToArray();
    }

    public interface IGroupData<T>
    {
    }

    /// <summary>
    /// The level that unlocks a function.
    /// </summary>
    public class UnlockConfig : IConfig
    {
        protected int m_Level;

        public int Level
        {
            get
            {
                // Every read calls Initialize, but only the first call reads the Level column.
                Initialize();
                return m_Level;
            }
        }

        public override bool Initialize()
        {
            if (m_Initialized)
            {
                // false tells the caller that the row was already initialized; the first call
                // returns true through the base.
                return false;
            }

            m_Level = QueryInt("Level");
            return base.Initialize();
        }
    }

    [Config(-1073741568)]
    public class UnlockConfigCategory : ACategory<UnlockConfig>
    {
        public static UnlockConfigCategory Instance;

        public override Type ConfigType => typeof(UnlockConfig);

        public override string ConfigFile => "UnlockConfig";

        public override void EndInit()
        {
            base.EndInit();
            // Instance is set only after OnInitialized has run inside base.EndInit.
            Instance = this;
        }
    }

    public enum TeamType
    {
        Default = 0,
        Castle = 1,
        Battle = 2,
        Mech = 3,
        /// <summary>
        /// Several names share one value: DestinyArena and DestinyArenaPVP are both 58, and the
        /// same holds for 59 to 63. Aliases therefore compare equal and cannot be told apart at run
        /// time.
        /// </summary>
        DestinyArena = 58,
        Secondary = 59,
        Tertiary = 60,
        DestinyArenaPVP = 58,
        DestinyArenaPVP2 = 59,
        DestinyArenaPVP3 = 60,
        DestinyArenaCup_1st = 61,
        DestinyArenaCup_2nd = 62,
        DestinyArenaCup_3rd = 63,
        ZoneDestinyArenaCup = 61,
        ZoneDestinyArenaCup2 = 62,
        ZoneDestinyArenaCup3 = 63,
    }

    public enum UnitType
    {
        Guard,
        Charger,
        Army,
        Turret,
        Armor,
    }

    public enum Quality
    {
        Orange = 5,
    }

    /// <summary>
    /// The arena's skill slots, kept like the arena teams 58, 59 and 60.
    /// </summary>
    public enum SkillSlotType
    {
        ArenaTeam = 58,
        ArenaTeamShape = 59,
        Arena3VTeamShape = 60,
    }

    public enum ItemType
    {
        Item = 0,
        LuckyGem = 1,
    }

    public static class GlobalConstant
    {
        public static readonly int[] GuardRoboteSlot = { 101, 102, 103, 104 };
        public static readonly int[] ChargerRoboteSlot = { 201 };
    }

    public static class Function
    {
        public const int DESTINY_ARENA_CUP = 3;
    }

    public static class CastlePeakConfig
    {
        /// <summary>
        /// Uids below 10000 are castle-peak robots.
        /// </summary>
        public static bool IsRobot(long uid) => uid < 10000;
    }

    public class CrossServerConfig
    {
    }
}
