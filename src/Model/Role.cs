/*
 * Role is the saved record of a role, and Player is a runtime view over it. Bind must run after a
 * role is loaded or created, because every JsonIgnore link (Player, the arena info's Domain and
 * each team's Units) starts out null. Give changes diamonds or item counts and adds an entry to a
 * pending bonus list, which ExportBonus returns and empties. Teams hold unit instance ids by slot,
 * and UnitContainer turns those ids into units. GetTeamDb, GetUnitIds and the strongest-unit
 * queries all look up through that container.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ETModel
{
    /// <summary>
    /// A role: one document of the database. What the game keeps of a role lives here; Player is
    /// the role's battle-side view of it.
    /// </summary>
    public class Role
    {
        public string Guid;
        public string Name;
        public int Level = 1;
        public int DistId;
        public int Icon;
        public int Frame;
        public int Title;
        public long MaxPower;
        public int Diamond;
        public Dictionary<int, int> Items = new Dictionary<int, int>();
        /// <summary>
        /// Teams point into this list by Unit.IId rather than holding units themselves.
        /// </summary>
        public UnitContainer UnitContainer = new UnitContainer();
        /// <summary>
        /// Teams are keyed by the int value of a team type, which is what GetTeam and GetTeamDb
        /// look up.
        /// </summary>
        public TeamContainer Teams = new TeamContainer();
        /// <summary>
        /// Skill ids by team (0 is the default team) or arena slot type.
        /// </summary>
        public Dictionary<int, List<int>> SkillSlots = new Dictionary<int, List<int>>();
        public int ShapeUnlockSlot;
        public Dictionary<int, int> ShapeSkillLevels = new Dictionary<int, int>();
        public Dictionary<int, List<int>> CollectionSkills = new Dictionary<int, List<int>>();
        public int CollectUnlockSlot;
        public Dictionary<int, int> CollectionGroupStars = new Dictionary<int, int>();
        public Dictionary<int, int> CollectionSkillLevels = new Dictionary<int, int>();
        public Dictionary<int, int> WeeklyTasks = new Dictionary<int, int>();
        public Dictionary<int, int> TaskRecords = new Dictionary<int, int>();
        public int FantasyCardEndTime;
        public int WelcomeBackEndTime;
        public DestinyArenaInfo DestinyArenaInfo = new DestinyArenaInfo();
        public DestinyArenaCupInfo DestinyArenaCupInfo = new DestinyArenaCupInfo();
        public DiamondAdventure DiamondAdventure = new DiamondAdventure();
        public List<DData> Mails = new List<DData>();

        /// <summary>
        /// Not serialized, so a deserialized role has a null Player until Bind runs.
        /// </summary>
        [JsonIgnore]
        public Player Player;

        /// <summary>
        /// Holds the grants made since the last ExportBonus. It is not serialized, so entries still
        /// pending are lost when the role is reloaded.
        /// </summary>
        [JsonIgnore]
        private readonly List<DData> m_Bonus = new List<DData>();

        /// <summary>
        /// Each read builds a new RoleFigure that carries only DistId.
        /// </summary>
        [JsonIgnore]
        public RoleFigure Figure => new RoleFigure { DistId = DistId };

        /// <summary>
        /// Joins the parts of a role that was just loaded or created.
        /// </summary>
        public Role Bind()
        {
            // A new Player is created on every call, so calling Bind again drops the previous
            // Player and its Battles.
            Player = new Player { Role = this };
            // Domain is JsonIgnore, so the back link to this role has to be set again here.
            DestinyArenaInfo.Domain = this;
            // TeamContainer.Create copies this reference into new teams, so it must be set before
            // any team is created.
            Teams.Units = UnitContainer;
            foreach (TeamEns team in Teams.Values)
            {
                // Teams read from JSON have a null Units, and GetUnitIds would throw on them
                // without this step.
                team.Units = UnitContainer;
            }
            // Returning this lets loading or creating a role and binding it happen in one
            // expression.
            return this;
        }

        public bool IsUnlock(int id)
        {
            // An id with no config counts as locked. With config Level 10, a role at level 10 is
            // unlocked and one at level 9 is not.
            UnlockConfig config = UnlockConfigCategory.Instance.Get(id);
            return config != null && Level >= config.Level;
        }

        public bool CheckDiamond(int num) => Diamond >= num;

        public void UseDiamond(int num, string eventDesc)
        {
            // There is no balance check here, so CheckDiamond is the test to make first; without
            // it Diamond can go below zero.
            Diamond -= num;
        }

        public void GiveBonus(int id, int num, string eventDesc, int kind)
        {
            // This form always grants ItemType.Item.
            Give(ItemType.Item, id, num, kind);
        }

        public void GiveBonus(List<BonusInfo> bonus, string eventDesc)
        {
            // Every entry is granted with kind 0.
            foreach (BonusInfo info in bonus)
            {
                Give(info.Type, info.ClassId, info.Amount, 0);
            }
        }

        /// <summary>
        /// Lucky gems are diamonds; every other type is an item.
        /// </summary>
        public void Give(ItemType type, int id, int num, int kind)
        {
            // For LuckyGem the id is ignored and only Diamond changes.
            if (type == ItemType.LuckyGem)
            {
                Diamond += num;
            }
            else
            {
                // GetItemNum gives 0 for an absent id, so the first grant creates the entry. For
                // example, with no item 5, giving 3 sets Items[5] = 3.
                Items[id] = GetItemNum(id) + num;
            }
            // Every grant is recorded whatever its type, with the type stored as its enum name.
            m_Bonus.Add(new DData("type", type.ToString(), "id", id, "num", num, "kind", kind));
        }

        /// <summary>
        /// What this request granted, cleared on reading.
        /// </summary>
        public DData ExportBonus()
        {
            // ToArray copies the pending list before Clear. Because of that, two exports in a row
            // give the grants once and then an empty list.
            DData bonus = new DData("list", m_Bonus.ToArray());
            m_Bonus.Clear();
            return bonus;
        }

        public bool CheckCost(int itemId, int num) => GetItemNum(itemId) >= num;

        public void CostItem(int itemId, int num, string eventDesc, bool flag)
        {
            // There is no check and no floor, and the entry stays even when it reaches zero;
            // CheckCost is the matching test.
            Items[itemId] = GetItemNum(itemId) - num;
        }

        public void DropItem(int itemId, string eventDesc)
        {
            // Removes the entry whatever its count, so GetItemNum then returns 0.
            Items.Remove(itemId);
        }

        public int GetItemNum(int itemId) => Items.GetValue(itemId);

        /// <summary>
        /// Null when the role has no team of that type.
        /// </summary>
        public TeamEns GetTeam(int teamType) => Teams.GetValue(teamType);

        public void AddWeeklyTaskProg(int taskId, int value)
        {
            WeeklyTasks[taskId] = WeeklyTasks.GetValue(taskId) + value;
        }

        public void AddTaskRecord(int type, int no)
        {
            TaskRecords[type] = TaskRecords.GetValue(type) + no;
        }

        /// <summary>
        /// The card runs past endTime, or past the clock when endTime is 0.
        /// </summary>
        public bool IsInFantasyCard(int endTime)
        {
            // With FantasyCardEndTime 1000, endTime 900 gives true. With endTime 0 and the clock
            // at 1200, it gives false.
            return FantasyCardEndTime > (endTime != 0 ? endTime : DateMgr.Game.Now);
        }
    }

    public class RoleFigure
    {
        public int DistId;
    }

    public interface IRoleObject
    {
        Role Domain { get; }
    }

    public class DestinyArenaInfo : IRoleObject
    {
        public int TicketBuyCount { get; set; }
        public int SweepRewardTime { get; set; }
        public int DailyChallengeCount { get; set; }
        public long ChallengeTicketClearVersion { get; set; }
        /// <summary>
        /// When the daily counters were last reset.
        /// </summary>
        public int DailyUpdateTime { get; set; }

        [JsonIgnore]
        public Role Domain;

        Role IRoleObject.Domain => Domain;
    }

    public class DestinyArenaCupInfo
    {
        public long Version { get; set; }
        public bool CanJoin { get; set; }
        public bool CanWorship { get; set; }
        public int VoteCoin;
        public Dictionary<int, int[]> Votes = new Dictionary<int, int[]>();

        /// <summary>
        /// VoteCoin is kept; only the season fields and the votes are reset.
        /// </summary>
        public void Clear()
        {
            Version = 0;
            CanJoin = false;
            CanWorship = false;
            Votes.Clear();
        }

        public void SetVote(int round, int[] targets)
        {
            // Replaces any earlier vote for the round and keeps the array by reference.
            Votes[round] = targets;
        }
    }

    /// <summary>
    /// The battle-side view of a role, with the battles it has running.
    /// </summary>
    public class Player
    {
        public Role Role;

        /// <summary>
        /// Running battles by battle type: seed, enemy and result.
        /// </summary>
        public Dictionary<int, DData> Battles = new Dictionary<int, DData>();

        public DiamondAdventure DiamondAdventure => Role.DiamondAdventure;

        public bool IsUnlock(int id) => Role.IsUnlock(id);

        public bool IsOpenDiamondAdventure()
        {
            // EndTime defaults to 0, so the adventure stays closed until EndTime is set later than
            // the clock.
            return IsUnlock((int)ETHotfix.UnlockType.DiamondAdventure) && DateMgr.Game.Now < DiamondAdventure.EndTime;
        }

        public bool IsInThemeWelcomeBack() => Role.WelcomeBackEndTime > DateMgr.Game.Now;

        /// <summary>
        /// {TeamType, SlotInfos: [{Slot, UnitId, Level, Quality}], Power}, or null without that team.
        /// </summary>
        public DData GetTeamDb(TeamType type)
        {
            // Slots are emitted in ascending slot order. A slot whose unit is missing from the
            // container is skipped and adds no power. For example, slots {2: 11, 1: 10}, where
            // unit 10 has power 500 and unit 11 is missing, give one SlotInfo for slot 1 and a
            // Power of 500.
            TeamEns team = Role.GetTeam((int)type);
            if (team == null)
            {
                return null;
            }

            List<DData> slots = new List<DData>();
            long power = 0;
            foreach (KeyValuePair<int, long> slot in team.Slots.OrderBy(s => s.Key))
            {
                Unit unit = Role.UnitContainer.Find(slot.Value);
                if (unit != null)
                {
                    // SingleComponent<SlotHelper>.Instance must be assigned before this runs.
                    slots.Add(SingleComponent<SlotHelper>.Instance.BuildSlot(slot.Key, unit.UnitId, unit.Level, unit.Quality));
                    power += unit.Power;
                }
            }
            return new DData("TeamType", (int)type, "SlotInfos", slots, "Power", power);
        }

        public void GiveBonus(ItemType type, int dataId, int num, string eventDesc, int kind = 0)
        {
            Role.Give(type, dataId, num, kind);
        }

        /// <summary>
        /// Returns a copy, so a caller's edits never reach the stored list. A team with no entry
        /// gives an empty list.
        /// </summary>
        public List<int> GetSkillSlots(int team) => new List<int>(Role.SkillSlots.GetValue(team) ?? new List<int>());

        public void SetSlotSkill(int index, int skill, int slotType) => SetSlot(Role.SkillSlots, index, skill, slotType);

        public int GetShapeUnlockSlot() => Role.ShapeUnlockSlot;

        public int GetShapeSkillLevel(int skill) => Role.ShapeSkillLevels.GetValue(skill);

        public List<int> GetCollectionSkills(int team) => new List<int>(Role.CollectionSkills.GetValue(team) ?? new List<int>());

        public void SetCollectionSkill(int index, int skill, int slotType) => SetSlot(Role.CollectionSkills, index, skill, slotType);

        public int GetCollectUnlockSlot() => Role.CollectUnlockSlot;

        public int GetCollectionGroupStar(int groupId) => Role.CollectionGroupStars.GetValue(groupId);

        public int GetCollectionSkillLevel(int skill) => Role.CollectionSkillLevels.GetValue(skill);

        /// <summary>
        /// Pads the list with zeros up to index and then writes the skill there. For example, index
        /// 3 in an empty list gives [0, 0, 0, skill]. A negative index throws.
        /// </summary>
        private static void SetSlot(Dictionary<int, List<int>> slots, int index, int skill, int slotType)
        {
            if (!slots.TryGetValue(slotType, out List<int> list))
            {
                list = new List<int>();
                slots[slotType] = list;
            }
            while (list.Count <= index)
            {
                list.Add(0);
            }
            list[index] = skill;
        }
    }

    public class DiamondAdventure
    {
        public bool IsOver { get; set; }
        public int Level { get; set; }
        public int InNode { get; set; }
        public int State { get; set; }
        public int GetDiamond { get; set; }
        public int NextLevel { get; set; }
        /// <summary>
        /// The adventure is open until this time.
        /// </summary>
        public int EndTime { get; set; }
        public Dictionary<int, int> TaskValues = new Dictionary<int, int>();
        /// <summary>
        /// Claimed levels by task type.
        /// </summary>
        public Dictionary<int, int> TaskRewards = new Dictionary<int, int>();

        public void AddTaskValue(int no, int value)
        {
            // An absent task starts from 0, so the first call stores the value itself.
            TaskValues[no] = TaskValues.GetValue(no) + value;
        }

        public int GetTaskRewardValue(int taskType) => TaskRewards.GetValue(taskType);
    }

    /// <summary>
    /// Teams by team id.
    /// </summary>
    public class TeamContainer : Dictionary<int, TeamEns>
    {
        [JsonIgnore]
        public UnitContainer Units;

        public void Drop(int teamType)
        {
            // Does nothing when no team of that type exists.
            Remove(teamType);
        }

        public TeamEns Create(int teamType)
        {
            // Overwrites any team already stored under that type. Units is null if Bind has not
            // run yet.
            TeamEns team = new TeamEns { Units = Units };
            this[teamType] = team;
            return team;
        }
    }

    /// <summary>
    /// A team: unit instance ids by slot.
    /// </summary>
    public class TeamEns
    {
        public Dictionary<int, long> Slots = new Dictionary<int, long>();

        [JsonIgnore]
        public UnitContainer Units;

        public void QuickTeam(TeamType type, Dictionary<int, long> points)
        {
            // Replaces Slots with a new dictionary and keeps only positive instance ids, so {1:
            // 10, 2: 0} becomes {1: 10}.
            Slots = points.Where(p => p.Value > 0).ToDictionary(p => p.Key, p => p.Value);
        }

        public IEnumerable<int> GetUnitIds()
        {
            // Needs Units to be set (see Bind). Ids not found in the container are skipped. The
            // query is lazy, so it reads Slots when it is enumerated.
            return Slots.Values.Select(Units.Find).Where(u => u != null).Select(u => u.UnitId);
        }
    }

    public class Unit
    {
        public long IId;
        public int UnitId;
        public UnitType Type;
        public int Level;
        public int Quality;
        public long Power;
    }

    public class UnitContainer : List<Unit>
    {
        /// <summary>
        /// Searches the list in order and returns null when no unit has that instance id.
        /// </summary>
        public Unit Find(long iid) => this.FirstOrDefault(u => u.IId == iid);

        /// <summary>
        /// Both queries share GetStrongest, so they return the same list for the same arguments.
        /// </summary>
        public List<long> GetHighLevelHeroIIDs(UnitType type, IEnumerable<int> excludeList) => GetStrongest(type, excludeList);

        public List<long> GetPartIIDs(UnitType type, IEnumerable<int> excludeList) => GetStrongest(type, excludeList);

        /// <summary>
        /// The instance ids of a type, strongest first, leaving out the excluded unit ids.
        /// </summary>
        private List<long> GetStrongest(UnitType type, IEnumerable<int> excludeList)
        {
            // A null exclude list counts as empty.
            HashSet<int> exclude = new HashSet<int>(excludeList ?? Enumerable.Empty<int>());
            // Equal Power is ordered by Level, and equal Power and Level keep list order because
            // LINQ ordering is stable.
            return this.Where(u => u.Type == type && !exclude.Contains(u.UnitId))
                .OrderByDescending(u => u.Power).ThenByDescending(u => u.Level)
                .Select(u => u.IId).ToList();
        }
    }

    public class BonusInfo
    {
        public ItemType Type;
        public int ClassId;
        public int Amount;

        public static BonusInfo Build(int itemId, int amount, int endTime)
        {
            // The type is always Item.
            return new BonusInfo { Type = ItemType.Item, ClassId = itemId, Amount = amount };
        }
    }
}
