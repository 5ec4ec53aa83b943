/*
 * Sets up quick default line-ups for an arena mode and manages its daily challenge resources.
 * QuickTeam rebuilds the castle, battle and mech teams in that order, and each later team excludes
 * unit ids already placed in the earlier ones; it then copies and picks skill and collection
 * slots. Both pickers first copy the default team's entries. They then fill one shape slot type
 * from unused candidates, add those picks to the used list, and fill a second slot type from what
 * remains. The other methods reset daily counters, spend a free challenge or a ticket, clear
 * tickets when the season version changes, and report counts into a DData result.
 */
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    public static class DestinyArenaInfoExtension
    {
        /// <summary>
        /// Team whose skill and collection slots are copied into the arena castle slots.
        /// </summary>
        private const int DefaultTeam = 0;
        /// <summary>
        /// Team ids passed to role.GetTeam, role.Teams and RoleTeamConfigCategory; the castle and
        /// battle configs also cap the slot counts.
        /// </summary>
        private const int DestinyArenaCastleTeam = 58;
        private const int DestinyArenaBattleTeam = 59;
        private const int DestinyArenaMechTeam = 60;

        /// <summary>
        /// Unit slot config ids that GetPoints handles specially; any slot id not listed here is
        /// filled with a guard.
        /// </summary>
        private const int SlotGuardDate = 10000;
        private const int SlotChargerReach = 202;
        private const int SlotDefensiveAoe = 105;
        private const int SlotDefensiveDisabled = 106;
        private const int SlotDefensive3Attr = 501;
        private const int SlotCharger = 201;
        private const int SlotArmy = 301;
        private const int SlotTurret = 302;
        private const int SlotArmor = 304;

        /// <summary>
        /// Challenges per day that cost nothing; each one after this needs TicketCost of
        /// TicketItem.
        /// </summary>
        private const int FreeChallengeCount = 5;
        private const int TicketItem = 1233;
        private const int TicketCost = 1;
        private const string LogReason = "铁域争锋";

        private static readonly TeamType[] DestinyArenaTeamTypes = {
            TeamType.Castle,
            TeamType.Battle,
            TeamType.Mech
        };

        /// <summary>
        /// The role is reached through the IRoleObject Domain. Teams are rebuilt before the skill
        /// and collection slots are filled.
        /// </summary>
        public static void QuickTeam(this DestinyArenaInfo self)
        {
            var role = ((IRoleObject)self).Domain;
            var player = role.Player;
            RefreshTeamGroup(role);
            QuickSkillGroup(player);
            QuickCollectionGroup(player);
        }

        /// <summary>
        /// Order matters: castle picks from the full pool (null exclude), battle excludes the
        /// castle's units, and mech excludes both.
        /// </summary>
        private static void RefreshTeamGroup(Role role)
        {
            var team = RefreshTeam(role, DestinyArenaCastleTeam);
            team.QuickTeam(TeamType.Castle, GetPoints(role, null));
            var exclude = new List<int>();
            exclude.AddRange(team.GetUnitIds());

            team = RefreshTeam(role, DestinyArenaBattleTeam);
            team.QuickTeam(TeamType.Battle, GetPoints(role, exclude));
            exclude.AddRange(team.GetUnitIds());

            team = RefreshTeam(role, DestinyArenaMechTeam);
            team.QuickTeam(TeamType.Mech, GetPoints(role, exclude));
        }

        /// <summary>
        /// Any existing team with this id is dropped first, so Create always starts from an empty
        /// team.
        /// </summary>
        private static TeamEns RefreshTeam(Role role, int teamType)
        {
            var team = role.GetTeam(teamType);
            if (team != null)
                role.Teams.Drop(teamType);
            return role.Teams.Create(teamType);
        }

        /// <summary>
        /// Maps each unit slot config id to a unit instance id, or 0 when none fits. Slots
        /// SlotGuardDate and SlotChargerReach get no key at all. Defensive slots always get 0.
        /// Charger, army, turret and armor slots take the first id in their list. Guards fill every
        /// other slot in config order. For example, three such slots with highGuards [a, b] receive
        /// a, b, 0. A repeated config id would make Add throw.
        /// </summary>
        private static Dictionary<int, long> GetPoints(Role role, IEnumerable<int> excludeList)
        {
            var highGuards = role.UnitContainer.GetHighLevelHeroIIDs(UnitType.Guard, excludeList);
            var highChargers = role.UnitContainer.GetHighLevelHeroIIDs(UnitType.Charger, excludeList);
            var armies = role.UnitContainer.GetPartIIDs(UnitType.Army, excludeList);
            var turrets = role.UnitContainer.GetPartIIDs(UnitType.Turret, excludeList);
            var armors = role.UnitContainer.GetPartIIDs(UnitType.Armor, excludeList);
            var points = new Dictionary<int, long>();
            var configs = UnitSlotConfigCategory.Instance.GetAll();
            var guardIndex = 0;
            for (var i = 0; i < configs.Length; i++)
            {
                var config = configs[i] as UnitSlotConfig;
                if (config.Id == SlotGuardDate || config.Id == SlotChargerReach)
                    continue;

                switch (config.Id)
                {
                    case SlotDefensiveAoe:
                    case SlotDefensiveDisabled:
                    case SlotDefensive3Attr:
                        points.Add(config.Id, 0);
                        break;
                    case SlotCharger:
                        points.Add(config.Id, highChargers.Count > 0 ? highChargers[0] : 0);
                        break;
                    case SlotArmy:
                        points.Add(config.Id, armies.Count > 0 ? armies[0] : 0);
                        break;
                    case SlotTurret:
                        points.Add(config.Id, turrets.Count > 0 ? turrets[0] : 0);
                        break;
                    case SlotArmor:
                        points.Add(config.Id, armors.Count > 0 ? armors[0] : 0);
                        break;
                    default:
                        // guardIndex advances only when a guard is handed out, so each guard fills
                        // at most one slot.
                        points.Add(config.Id, guardIndex < highGuards.Count ? highGuards[guardIndex++] : 0);
                        break;
                }
            }
            return points;
        }

        /// <summary>
        /// Fills three skill slot types: ArenaTeam from the default team, then ArenaTeamShape and
        /// Arena3VTeamShape from unlocked shape skills, with no skill repeated across them.
        /// </summary>
        private static void QuickSkillGroup(Player player)
        {
            // A null result becomes an empty list, so the later Contains and Add calls always have
            // a list to work on.
            var castleSkills = player.GetSkillSlots(DefaultTeam) ?? new List<int>();
            if (castleSkills != null)
            {
                // At most the castle config's CastleSkill entries are copied. With a limit of 3
                // and 5 default skills, slots 0–2 get the first three.
                var castleCount = System.Math.Min(
                    RoleTeamConfigCategory.Instance.Get(DestinyArenaCastleTeam).CastleSkill,
                    castleSkills.Count);
                for (var i = 0; i < castleCount; i++)
                    player.SetSlotSkill(i, castleSkills[i], (int)SkillSlotType.ArenaTeam);
            }

            // Limited by both the battle config and the player's unlocked shape slots. For
            // example, a limit of 4 with 2 unlocked gives 2. At zero, neither shape slot type is
            // touched.
            var arenaShapeCount = System.Math.Min(
                RoleTeamConfigCategory.Instance.Get(DestinyArenaBattleTeam).CastleSkill,
                player.GetShapeUnlockSlot());
            if (arenaShapeCount > 0)
            {
                var shapeSkills = new List<ShapesConfig>();
                {
                    var configs = ShapesConfigCategory.Instance.GetAll();
                    for (var i = 0; i < configs.Length; i++)
                    {
                        var config = configs[i] as ShapesConfig;
                        // A candidate needs a positive skill id, a learned level above 0, and no
                        // earlier use in a castle slot.
                        if (config.Skill > 0 && player.GetShapeSkillLevel(config.Skill) > 0 && !castleSkills.Contains(config.Skill))
                            shapeSkills.Add(config);
                    }
                }
                shapeSkills.SortQ(a => GetShapeSkillScore(a, player), false);

                for (var i = 0; i < arenaShapeCount && i < shapeSkills.Count; ++i)
                {
                    player.SetSlotSkill(i, shapeSkills[i].Skill, (int)SkillSlotType.ArenaTeamShape);
                    // Each pick is recorded as used, so the second pass below cannot put it in an
                    // Arena3VTeamShape slot.
                    castleSkills.Add(shapeSkills[i].Skill);
                }

                // The candidates are rebuilt and re-sorted because the used list has grown.
                shapeSkills.Clear();
                {
                    var configs = ShapesConfigCategory.Instance.GetAll();
                    for (var i = 0; i < configs.Length; i++)
                    {
                        var config = configs[i] as ShapesConfig;
                        if (config.Skill > 0 && player.GetShapeSkillLevel(config.Skill) > 0 && !castleSkills.Contains(config.Skill))
                            shapeSkills.Add(config);
                    }
                }
                shapeSkills.SortQ(a => GetShapeSkillScore(a, player), false);

                // Same formula as arenaShapeCount, evaluated again for the 3V slot type.
                var arena3VShapeCount = System.Math.Min(
                    RoleTeamConfigCategory.Instance.Get(DestinyArenaBattleTeam).CastleSkill,
                    player.GetShapeUnlockSlot());
                for (var i = 0; i < arena3VShapeCount && i < shapeSkills.Count; ++i)
                    player.SetSlotSkill(i, shapeSkills[i].Skill, (int)SkillSlotType.Arena3VTeamShape);
            }
        }

        /// <summary>
        /// Packs config.Sort into the bit field (0, 7) and the shape skill level into the field (7,
        /// 20). The level sits in the higher bits, so it outweighs Sort when scores are compared.
        /// </summary>
        private static ulong GetShapeSkillScore(ShapesConfig config, Player player)
        {
            ulong score = 0;
            SortHelper.SetSortValueBits(ref score, 0, 7, config.Sort);
            SortHelper.SetSortValueBits(ref score, 7, 20, player.GetShapeSkillLevel(config.Skill));
            return score;
        }

        /// <summary>
        /// Mirrors QuickSkillGroup for collection skills, using the CollectSkill limits and the
        /// unlocked collect slots.
        /// </summary>
        private static void QuickCollectionGroup(Player player)
        {
            var castleSkills = player.GetCollectionSkills(DefaultTeam) ?? new List<int>();
            if (castleSkills != null)
            {
                var castleCount = System.Math.Min(
                    RoleTeamConfigCategory.Instance.Get(DestinyArenaCastleTeam).CollectSkill,
                    castleSkills.Count);
                for (var i = 0; i < castleCount; i++)
                    player.SetCollectionSkill(i, castleSkills[i], (int)SkillSlotType.ArenaTeam);
            }

            var arenaCount = System.Math.Min(
                RoleTeamConfigCategory.Instance.Get(DestinyArenaBattleTeam).CollectSkill,
                player.GetCollectUnlockSlot());
            if (arenaCount > 0)
            {
                var collectionSkills = new List<int>();
                var configs = CollectionGroupConfigCategory.Instance.Values;
                foreach (var config in configs)
                {
                    // A candidate's collection group must have at least one star, its skill a
                    // level above 0, and the skill must not already be used.
                    if (player.GetCollectionGroupStar(config.Id) > 0 && player.GetCollectionSkillLevel(config.Skill) > 0 && !castleSkills.Contains(config.Skill))
                        collectionSkills.Add(config.Skill);
                }
                collectionSkills.SortQ(a => GetCollectionSkillScore(a, player), false);

                for (var i = 0; i < arenaCount && i < collectionSkills.Count; ++i)
                {
                    // Collection skills also use the ArenaTeamShape and Arena3VTeamShape slot
                    // types, which keeps them parallel with the shape skills.
                    player.SetCollectionSkill(i, collectionSkills[i], (int)SkillSlotType.ArenaTeamShape);
                    castleSkills.Add(collectionSkills[i]);
                }

                collectionSkills.Clear();
                configs = CollectionGroupConfigCategory.Instance.Values;
                foreach (var config in configs)
                {
                    if (player.GetCollectionGroupStar(config.Id) > 0 && player.GetCollectionSkillLevel(config.Skill) > 0 && !castleSkills.Contains(config.Skill))
                        collectionSkills.Add(config.Skill);
                }
                collectionSkills.SortQ(a => GetCollectionSkillScore(a, player), false);

                arenaCount = System.Math.Min(
                    RoleTeamConfigCategory.Instance.Get(DestinyArenaBattleTeam).CollectSkill,
                    player.GetCollectUnlockSlot());
                for (var i = 0; i < arenaCount && i < collectionSkills.Count; ++i)
                    player.SetCollectionSkill(i, collectionSkills[i], (int)SkillSlotType.Arena3VTeamShape);
            }
        }

        /// <summary>
        /// Packs the skill id into the field (0, 30) and the collection skill level into the field
        /// (40, 20), with the extra flag set on the level.
        /// </summary>
        private static ulong GetCollectionSkillScore(int skill, Player player)
        {
            ulong score = 0;
            SortHelper.SetSortValueBits(ref score, 0, 30, skill);
            SortHelper.SetSortValueBits(ref score, 40, 20, player.GetCollectionSkillLevel(skill), true);
            return score;
        }

        /// <summary>
        /// Daily reset: a null role is ignored. Otherwise both the free-challenge count and the
        /// ticket purchase count return to 0.
        /// </summary>
        public static void OnUpdateDailyDestinyArena(this Role role)
        {
            if (role == null)
                return;
            var info = role.DestinyArenaInfo;
            info.DailyChallengeCount = 0;
            info.TicketBuyCount = 0;
        }

        /// <summary>
        /// Free challenges go first, and the counter only rises while under FreeChallengeCount.
        /// After that each call costs one ticket and leaves the counter alone. At count 5 with no
        /// tickets, the call returns false and changes nothing.
        /// </summary>
        public static bool TryConsumeDestinyArenaChallenge(this Role role)
        {
            var info = role.DestinyArenaInfo;
            if (info.DailyChallengeCount < FreeChallengeCount)
            {
                info.DailyChallengeCount++;
                return true;
            }
            // Checking before CostItem means a failed attempt consumes nothing.
            if (!role.CheckCost(TicketItem, TicketCost))
                return false;
            role.CostItem(TicketItem, TicketCost, LogReason, true);
            return true;
        }

        /// <summary>
        /// The stored version works as a stamp, so repeat calls with the same version do nothing.
        /// If the stored version is 0, the new one is recorded and tickets are kept. If it goes
        /// from 7 to 8, DropItem is called for the ticket item before 8 is stored.
        /// </summary>
        public static void ClearSeasonTicketsIfNeeded(this Role role, long version)
        {
            if (role == null || version <= 0)
                return;
            var info = role.DestinyArenaInfo;
            if (info.ChallengeTicketClearVersion == version)
                return;
            if (info.ChallengeTicketClearVersion > 0)
                role.DropItem(TicketItem, LogReason);
            info.ChallengeTicketClearVersion = version;
        }

        /// <summary>
        /// Writes the free-challenge state and the ticket state into result; a null role or result
        /// leaves it untouched.
        /// </summary>
        public static void FillDestinyArenaChallengeResource(this Role role, DData result)
        {
            if (role == null || result == null)
                return;
            var info = role.DestinyArenaInfo;
            // The clamp keeps freeTimes from going negative; a count of 7 gives usedFree 5 and
            // freeTimes 0.
            var usedFree = System.Math.Min(
                info.DailyChallengeCount, FreeChallengeCount);
            result.SetInt("freeTimes", System.Math.Max(0, FreeChallengeCount - usedFree));
            result.SetInt("maxFreeTimes", FreeChallengeCount);
            result.SetInt("ticketItem", TicketItem);
            result.SetInt("ticketCost", TicketCost);
            result.SetInt("ticketCount", role.GetItemNum(TicketItem));
        }
    }
}
