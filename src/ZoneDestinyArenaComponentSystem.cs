/*
 * Runs a zone-wide ranked arena season: a chain timer moves through season phases and per-day
 * phases, and network handlers let players list opponents, view the board, lock a fight, fetch its
 * teams, settle it and sweep. OnTimer reads the timer state and sends it either to a season
 * handler or, for any other value, to a daily handler keyed by day and day step, then copies the
 * state into the persisted profile. Every read and write goes to ranking board 1020 under the
 * profile Version, which the season-begin handlers set to the timer start time. Free ranks are
 * filled by robots whose guid is built from their rank. InBattleDict holds lock times that
 * BATTLE_CHECK writes and BATTLE_BALANCE requires before it swaps any ranks.
 */
using ETModel;
using System;
using System.Collections.Generic;

namespace ETHotfix
{
    public static partial class ZoneDestinyArenaComponentSystem
    {
        #region 组件
        /// <summary>
        /// Creates the persisted arena data and an empty lock table; the timer itself is made later
        /// by Ready or Reset, and Trace, CanBattle and the handlers all read it.
        /// </summary>
        public static async ETTask Init(this ZoneDestinyArenaComponent self)
        {
            self.Data = await GameplayDomain.Create<ZoneDestinyArena>();
            self.InBattleDict = new Dictionary<string, int>();
        }
        public static async ETTask Unload(this ZoneDestinyArenaComponent self)
        {
            // The null-conditional dispose covers an unload that happens before Ready ever created
            // a timer, and the field is cleared so no reference to the disposed timer is kept.
            self.Timer?.Dispose();
            self.Timer = null;
        }

        /// <summary>
        /// Init must have completed first, because the timer callbacks read Data.Profile and
        /// InBattleDict.
        /// </summary>
        public static void Ready(this ZoneDestinyArenaComponent self)
        {
            CreateTimer(self);
        }

        /// <summary>
        /// The order matters here: the board is dropped under the current timer's StartTime before
        /// CreateTimer replaces the timer, since after the swap that start time can no longer be
        /// read. The profile is cleared in between, so Version falls back to whatever Clear leaves
        /// until the next season begins.
        /// </summary>
        public static void Reset(this ZoneDestinyArenaComponent self)
        {
            // 清理排行榜
            Api.Rank.Drop(1020, self.Timer.StartTime);
            // 清理数据
            self.Data.Profile.Clear();

            // 初始化计时器
            CreateTimer(self);
        }
        #endregion

        #region 计时器
        /// <summary>
        /// 合服
        /// </summary>
        public static async ETTask MergeAsync(this ZoneDestinyArenaComponent self, CrossServerConfig target, IList<CrossServerConfig> sources)
        {

        }

        /// <summary>
        /// 处理赛事进度
        /// </summary>
        private static async ETTask OnTimer(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            // The state comes from the component's timer, while the handlers take the passed timer
            // for node time and the final profile state.
            int state = self.Timer.State;
            bool isDayStep = false;
            switch (state)
            {
                // 开始期间
                case DestinyArenaState.Begin:
                    {
                        self.OnBegin(timer);
                        break;
                    }

                // 赛季开始期间：灌机器人
                case DestinyArenaState.SeasonBegin:
                    {
                        await self.OnSeasonBegin(timer);
                        break;
                    }
                // 赛季结算期间：仅通告
                case DestinyArenaState.SeasonBalance:
                    {
                        self.OnSeasonBalance(timer);
                        break;
                    }
                // 赛季奖励期间：发放赛季奖励
                case DestinyArenaState.SeasonReward:
                    {
                        await self.OnSeasonReward(timer);
                        break;
                    }
                // 结束期间
                case DestinyArenaState.Finish:
                    {
                        await self.OnFinish(timer);
                        break;
                    }
                // 无进度
                case DestinyArenaState.Null:
                    break;
                // Any value that is not one of the named season states ends up here and is treated
                // as a packed daily state, which GetDay and GetDayStep split into a day number and
                // a step within that day.
                default:
                    isDayStep = true;
                    break;
            }

            if (isDayStep)
            {
                int day = DestinyArenaState.GetDay(state);
                int dayState = DestinyArenaState.GetDayStep(state);
                // A day step other than the three cases below does nothing, but the profile state
                // is still updated after the switch.
                switch (dayState)
                {
                    // 每日开始：创建 Cup
                    case DestinyArenaState.DailyStart:
                        {
                            await self.OnDailyStart(timer, day);
                            break;
                        }
                    // 每日结算开始：仅通告
                    case DestinyArenaState.DailyBalance:
                        {
                            self.OnDailyBalance(timer, day);
                            break;
                        }
                    // 每日奖励发放
                    case DestinyArenaState.DailyReward:
                        {
                            await self.OnDailyReward(timer, day);
                            break;
                        }
                }
            }

            // 更新数据定时器状态
            self.Data.Profile.State = timer.State;
        }
        #endregion

        #region 计时器事务
        /// <summary>
        /// 赛季开始
        /// </summary>
        private static void OnBegin(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            // Stamping Version with the timer start time switches GetRankTime, and with it every
            // board query, insert and delete, to this season's board.
            DestinyArenaProfile profile = self.Data.Profile;
            profile.Version = timer.StartTime;
            profile.State = timer.State;

            self.Trace("赛季开启");

            // Locks are dropped so that a lock taken in the earlier season cannot block a new
            // fight, and so that an old win cannot pass the lock check in BATTLE_BALANCE.
            self.InBattleDict.Clear();
        }
        /// <summary>
        /// 赛季开始
        /// </summary>
        private static async ETTask OnSeasonBegin(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            DestinyArenaProfile profile = self.Data.Profile;
            profile.Version = timer.StartTime;
            profile.State = timer.State;

            self.Trace("赛季初始化排行榜机器人");

            self.InBattleDict.Clear();

            // Robots are inserted only when Api.Zone.IsWorking(-1) is true; otherwise the board is
            // left as it is.
            if (Api.Zone.IsWorking(-1))
            {
                await self.FillDestinyArenaRobotRanks();
            }
        }

        /// <summary>
        /// Reconciles the board so that each rank from 1 to RankCapacity is held by a real player
        /// or by the robot built for that rank. It collects ranks held by real players, keeps
        /// robots whose guid matches their score and does not clash, marks every other robot for
        /// deletion, and then inserts robots into all ranks still free. Deletes run before inserts,
        /// so a robot deleted for a wrong score can be re-inserted under the same guid at its
        /// proper rank.
        /// </summary>
        private static async ETTask FillDestinyArenaRobotRanks(this ZoneDestinyArenaComponent self)
        {
            long rankDate = self.GetRankTime();
            // This range query covers only entries at positions 1 to RankCapacity; robots placed
            // further down are reached by the per-rank guid lookup below.
            RankRecord[] records = await Api.Rank.QueryRecordsAsync(1020, 1, DestinyArenaConfig.RankCapacity, rankDate);
            HashSet<int> realRanks = new HashSet<int>();
            HashSet<int> robotRanks = new HashSet<int>();
            HashSet<string> deletes = new HashSet<string>();
            Dictionary<string, int> inserts = new Dictionary<string, int>();

            // The bare "robot" guid is looked up directly as well, because it may lie outside the
            // range fetched above.
            IRankEntry oldRobot = await Api.Rank.QueryAsync(1020, "robot", rankDate);
            if (oldRobot != null)
            {
                deletes.Add("robot");
            }

            if (records != null)
            {
                for (int i = 0; i < records.Length; i++)
                {
                    RankRecord record = records[i];
                    // Entries without a guid are skipped and claim no rank.
                    if (record == null || string.IsNullOrEmpty(record.Guid))
                    {
                        continue;
                    }

                    int rank;
                    if (IsDestinyArenaRankRobotGuid(record.Guid))
                    {
                        // 旧版排行榜存在 robot，混用时会重复占位；启动阶段只保留 robot_{rank}。
                        if (string.Equals(record.Guid, "robot", StringComparison.Ordinal))
                        {
                            deletes.Add(record.Guid);
                            continue;
                        }

                        // A robot whose guid does not parse to a rank, or parses past
                        // RankCapacity, is deleted. Other robots are not added to robotRanks here;
                        // the guid loop below checks them.
                        if (!DestinyArenaConfig.TryGetDestinyArenaRobotRank(record.Guid, out rank) || rank > DestinyArenaConfig.RankCapacity)
                        {
                            deletes.Add(record.Guid);
                        }
                        continue;
                    }

                    // A real player's rank is taken from their score, not from their position in
                    // records. A score outside 1..RankCapacity is ignored, so that rank counts as
                    // free.
                    if (!self.TryGetDestinyArenaRecordRank(record, out rank))
                    {
                        continue;
                    }

                    realRanks.Add(rank);
                }
            }

            // Each expected robot guid is looked up by guid, so robots found outside the first
            // query are checked as well.
            for (int rank = 1; rank <= DestinyArenaConfig.RankCapacity; rank++)
            {
                string robotGuid = BuildDestinyArenaRobotGuid(rank);
                IRankEntry rankRecord = await Api.Rank.QueryAsync(1020, robotGuid, rankDate);
                if (rankRecord != null && !string.IsNullOrEmpty(rankRecord.Guid))
                {
                    if (!self.TryGetDestinyArenaRecordRank(rankRecord, out int recordRank))
                    {
                        deletes.Add(robotGuid);
                        continue;
                    }

                    // Worked case: the guid built for rank 3 carries score 4, so the guids differ
                    // and it is deleted. It is also deleted when a real player already holds its
                    // score or another robot has already claimed it.
                    string expectedRobotGuid = BuildDestinyArenaRobotGuid(recordRank);
                    if (!string.Equals(robotGuid, expectedRobotGuid, StringComparison.Ordinal)
                     || realRanks.Contains(recordRank)
                     || robotRanks.Contains(recordRank))
                    {
                        deletes.Add(robotGuid);
                        continue;
                    }

                    robotRanks.Add(recordRank);
                    continue;
                }
            }

            // Worked case: with RankCapacity 5, real ranks {1,3} and robot ranks {2}, robots are
            // inserted for ranks 4 and 5.
            for (int rank = 1; rank <= DestinyArenaConfig.RankCapacity; rank++)
            {
                if (!realRanks.Contains(rank) && !robotRanks.Contains(rank))
                {
                    inserts[BuildDestinyArenaRobotGuid(rank)] = rank;
                }
            }

            foreach (string oldGuid in deletes)
            {
                await Api.Rank.DeleteAsync(1020, oldGuid, rankDate);
            }

            // The insert call is skipped when every rank is already covered.
            if (inserts.Count > 0)
            {
                await Api.Rank.TryInsertAsync(1020, inserts, rankDate);
            }
        }

        /// <summary>
        /// 每日结算开始
        /// </summary>
        private static void OnDailyBalance(this ZoneDestinyArenaComponent self, ChainTimer timer, int day)
        {
            self.Trace($"第{day}天进入结算");
        }

        /// <summary>
        /// 每日奖励
        /// </summary>
        private static async ETTask OnDailyReward(this ZoneDestinyArenaComponent self, ChainTimer timer, int day)
        {
            // The daily settlement runs BalanceRankAsync with the timer node time and a final
            // argument of 1; the season reward makes the same call with 0.
            if (Api.Zone.IsWorking(-1))
            {
                self.Trace($"第{day}天发放每日奖励");

                // 补偿平衡晋级奖励
                await Api.Rank.BalanceRankAsync(1020, self.GetRankTime(), timer.GetNodeTime(), 1);
            }
        }

        /// <summary>
        /// 每日开始
        /// </summary>
        private static async ETTask OnDailyStart(this ZoneDestinyArenaComponent self, ChainTimer timer, int day)
        {
            // Only days that DestinyArenaConfig.CanCreateCup allows create a cup; other days do
            // nothing here.
            if (!DestinyArenaConfig.CanCreateCup(day))
            {
                return;
            }

            long nodeTime = timer.GetNodeTime();
            self.Trace($"第{day}天创建Cup: {DateMgr.Game.GetTimeDesc(nodeTime, "yyyyMMddHHmmss")}");

            // The cup is created through the singleton cup component with this node's time, and
            // its result is not checked.
            ZoneDestinyArenaCupComponentSystem.TryCreateByDestinyArena(SingleComponent<ZoneDestinyArenaCupComponent>.Instance, nodeTime);
        }

        /// <summary>
        /// 赛季结算
        /// </summary>
        private static void OnSeasonBalance(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            self.Trace("进入赛季结算");
        }

        /// <summary>
        /// 赛季奖励
        /// </summary>
        private static async ETTask OnSeasonReward(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            if (Api.Zone.IsWorking(-1))
            {
                self.Trace("发放赛季奖励");
                await Api.Rank.BalanceRankAsync(1020, self.GetRankTime(), timer.GetNodeTime(), 0);
            }
        }

        /// <summary>
        /// 赛季结束
        /// </summary>
        private static async ETTask OnFinish(this ZoneDestinyArenaComponent self, ChainTimer timer)
        {
            self.Trace("赛季结束");
            self.InBattleDict.Clear();
        }

        private static void Trace(this ZoneDestinyArenaComponent self, string message)
        {
            // Every trace is tagged with the timer's StartTimeDesc, so Trace needs a live Timer.
            Log.Event($"[ZoneDestinyArena({self.Timer.StartTimeDesc})] {message}");
        }
        #endregion

        #region 网络事务
        /// <summary>
        /// 获取战斗对手列表
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_BATTLE_LIST(this ZoneDestinyArenaComponent self, DData args)
        {
            // Picks up to MatchTargetCount opponent ranks at random from the ranks just above the
            // caller. When too few ranks exist above, it tops up with ranks just below, then
            // describes each pick as a real player or as a robot.
            string guid = args.QueryString("guid");
            int rank = await self.QueryDestinyArenaRank(guid);
            // QueryDestinyArenaRank already maps unranked players to UnrankedRank, and Math.Min
            // keeps any larger value at that ceiling too.
            int rankCeiling = Math.Min(rank, DestinyArenaConfig.UnrankedRank);

            DData result = new DData();
            result.SetInt("myRank", rank);
            result.SetLong("version", self.Timer.StartTime);
            result.SetInt("state", self.Timer.State);

            DData listData = new DData();

            // 候选池
            List<int> pool = new List<int>(DestinyArenaConfig.MatchPoolSize);

            // 排名在我之前的对手
            for (int i = rankCeiling - 1; i >= rankCeiling - DestinyArenaConfig.MatchPoolSize && i > 0; i--)
            {
                // Ranks are walked from rankCeiling-1 down to rankCeiling-MatchPoolSize, stopping
                // at 1. For example, rank 3 with a pool size of 5 adds only 2 and 1.
                pool.Add(i);
            }

            // 不足时补充排名在我之后的对手
            if (pool.Count < DestinyArenaConfig.MatchTargetCount)
            {
                // Worked case: at rank 3 with MatchTargetCount 4, the pool {2,1} gains 4 and 5,
                // then the loop stops. It never passes RankCapacity.
                for (int i = rankCeiling + 1; i <= DestinyArenaConfig.RankCapacity; i++)
                {
                    pool.Add(i);
                    if (pool.Count >= DestinyArenaConfig.MatchTargetCount)
                    {
                        break;
                    }
                }
            }
            // An empty pool, as for rank 1 with RankCapacity 1, gives a selection count of 0.
            int selectionCount = Math.Min(pool.Count, DestinyArenaConfig.MatchTargetCount);
            List<int> selectList = RandomX.I.SelectItems(pool, selectionCount);
            if (selectList == null)
            {
                // When SelectItems returns null, the reply carries myRank, version and state but
                // no list.
                return result;
            }

            for (int i = 0; i < selectList.Count; i++)
            {
                int enemyRank = selectList[i];
                // Opponents are looked up by board position. A rank with no entry is shown as the
                // robot for that rank.
                IRankEntry enemyRecord = await self.QueryDestinyArenaRankEntry(enemyRank);
                if (enemyRecord == null)
                {
                    listData.Set(enemyRank.ToString(), BuildDestinyArenaRobotData(enemyRank));
                }
                else
                {
                    listData.Set(enemyRank.ToString(), self.BuildDestinyArenaRankData(enemyRecord, enemyRank));
                }
            }

            result.Set("list", listData);

            return result;
        }

        /// <summary>
        /// 获取排行榜
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_RANK(this ZoneDestinyArenaComponent self, DData args)
        {
            // Returns every non-robot entry in positions 1..RankCapacity plus the caller's own
            // entry, which is looked up by guid when the caller is not in that range.
            string guid = args.QueryString("guid");
            DData result = new DData(2);

            // 获取排名数据
            RankMember[] records = await Api.Rank.QueryMembersAsync(1020,
                1, DestinyArenaConfig.RankCapacity, self.GetRankTime());

            List<RankMember> recordList = new List<RankMember>(records?.Length ?? 0);
            RankMember mine = null;
            if (records != null)
            {
                foreach (var item in records)
                {
                    if (item == null || IsDestinyArenaRankRobotGuid(item.Guid))
                    {
                        continue;
                    }
                    recordList.Add(item);
                    if (item.Guid == guid)
                    {
                        mine = item;
                    }
                }
            }

            if (mine == null && !string.IsNullOrEmpty(guid))
            {
                // Robot guids are never reported as the caller's own entry.
                mine = await Api.Rank.QueryAsync(1020, guid, self.GetRankTime(), true) as RankMember;
                if (mine != null && IsDestinyArenaRankRobotGuid(mine.Guid))
                {
                    mine = null;
                }
            }

            // When no entry is found, a placeholder holding only the requested guid is sent, so
            // the mine field is always filled.
            result.Set("mine", mine ?? new RankMember { Guid = guid });
            result.Set("list", recordList.ToArray());

            return result;
        }

        /// <summary>
        /// Entries with a robot guid, and a null entry, are rendered as robot data for enemyRank. A
        /// RankMember supplies full display fields, while a plain RankRecord supplies only its guid
        /// and its score as power.
        /// </summary>
        static DData BuildDestinyArenaRankData(this ZoneDestinyArenaComponent self, IRankEntry rank, int enemyRank)
        {
            if (IsDestinyArenaRobotGuid(rank?.Guid))
            {
                return BuildDestinyArenaRobotData(enemyRank);
            }

            // The "rank" key holds the entry object itself, and "enemyRank" holds the numeric
            // rank.
            DData result = new DData("rank", rank,
                "enemyRank", enemyRank,
                "isRobot", false,
                "seed", BuildDestinyArenaBattleSeed(enemyRank));

            if (rank is RankMember rankMember)
            {
                result.Set("enemy", rankMember.Guid);
                result.Set("name", rankMember.Name);
                result.Set("dist", rankMember.Dist);
                result.Set("power", rankMember.Power);
                result.Set("icon", rankMember.Icon);
                result.Set("frame", (int)rankMember.Frame);
                result.Set("title", (int)rankMember.Title);
            }
            else if (rank is RankRecord record)
            {
                result.Set("enemy", record.Guid);
                result.Set("power", record.Score);
            }

            return result;
        }

        /// <summary>
        /// Builds the three robot teams for a rank. They share removeList, so a guard or charger
        /// picked for an earlier team is filtered out of the later ones. The district is taken from
        /// the last cross-server dist config.
        /// </summary>
        static DData BuildDestinyArenaRobotData(int enemyRank)
        {
            List<int> removeList = new List<int>();
            DData p1 = GetRandomRobot(enemyRank, (int)TeamType.DestinyArenaPVP, ref removeList);
            DData p2 = GetRandomRobot(enemyRank, (int)TeamType.DestinyArenaPVP2, ref removeList);
            DData p3 = GetRandomRobot(enemyRank, (int)TeamType.DestinyArenaPVP3, ref removeList);
            int distId = App.Config.CrossServer.LastDistConfig.DistId;
            DData result = new DData("isRobot", true,
                "rank", enemyRank,
                "enemyRank", enemyRank,
                "enemy", BuildDestinyArenaRobotGuid(enemyRank),
                "dist", distId,
                "icon", DestinyArenaConfig.RobotDisplayModel,
                "frame", 0,
                "title", 0,
                "seed", BuildDestinyArenaBattleSeed(enemyRank));

            result.Set("p1", p1);
            result.Set("p2", p2);
            result.Set("p3", p3);
            return result;
        }

        /// <summary>
        /// 获取对手战斗信息
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_BATTLE_INFO(this ZoneDestinyArenaComponent self, DData args)
        {
            // Runs the same validation as BATTLE_CHECK but takes no locks. It returns the enemy's
            // display data together with their three teams as p1..p3.
            string guid = args.QueryString("guid");
            string enemyGuid = args.QueryString("enemy");
            int myOldRank = args.QueryInt("myRank");
            int enemyOldRank = args.QueryInt("enemyRank");
            bool isSuppress = args.QueryBoolean("suppress");

            // A suppress fight needs an enemy ranked below the caller and within capacity. A
            // normal challenge needs an enemy above the caller and within MatchPoolSize ranks.
            if (!self.CanBattle(isSuppress)
            || (isSuppress && !CanSuppress(myOldRank, enemyOldRank))
            || (!isSuppress && !CanChallenge(myOldRank, enemyOldRank)))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            // When the enemy guid is empty, the lock key falls back to the robot guid for
            // enemyOldRank.
            string enemyLockKey = BuildBattleLockKey(enemyGuid, enemyOldRank);
            // A lock set at time T blocks until T + InBattleTime. Expired entries stay in the
            // table but are simply ignored.
            if (self.InBattleDict.TryGetValue(enemyLockKey, out int time) && time + DestinyArenaConfig.InBattleTime > DateMgr.Game.Now)
            {
                return ResponseUtil.CommonError("DestinyArena_Enemy_In_Battle");
            }

            if (self.InBattleDict.TryGetValue(guid, out int time2) && time2 + DestinyArenaConfig.InBattleTime > DateMgr.Game.Now)
            {
                return ResponseUtil.CommonError("DestinyArena_My_In_Battle");
            }

            // The caller's rank is read again, so a client holding a stale rank is rejected.
            int myRank = await self.QueryDestinyArenaRank(guid);
            if (myRank != myOldRank)
            {
                return ResponseUtil.CommonError("DestinyArena_Rank_Change");
            }

            if (!await self.ValidateDestinyArenaEnemyRank(enemyGuid, enemyOldRank))
            {
                return ResponseUtil.CommonError("DestinyArena_Rank_Change");
            }

            DData team;
            if (IsDestinyArenaRobotGuid(enemyGuid))
            {
                // A robot team is rebuilt from its rank, since robot teams are made from the rank
                // rather than stored.
                team = BuildDestinyArenaRobotData(enemyOldRank);
            }
            else
            {
                team = new DData();
                // Display data comes from whatever entry sits at enemyOldRank, which
                // ValidateDestinyArenaEnemyRank has just confirmed belongs to this enemy.
                IRankEntry enemyRecord = await self.QueryDestinyArenaRankEntry(enemyOldRank);
                if (enemyRecord != null)
                {
                    FillDestinyArenaDisplayData(team, self.BuildDestinyArenaRankData(enemyRecord, enemyOldRank));
                }

                // 玩家数据
                DData team1 = await Api.Player.GetTeamAsync(enemyGuid, TeamType.DestinyArenaPVP);
                DData team2 = await Api.Player.GetTeamAsync(enemyGuid, TeamType.DestinyArenaPVP2);
                DData team3 = await Api.Player.GetTeamAsync(enemyGuid, TeamType.DestinyArenaPVP3);

                team.Set("p1", team1);
                team.Set("p2", team2);
                team.Set("p3", team3);
            }

            return team;
        }

        /// <summary>
        /// Copies the display fields from built rank data onto the team reply. Keys missing from
        /// the source are written with whatever the Query calls return for a missing key.
        /// </summary>
        private static void FillDestinyArenaDisplayData(DData target, DData source)
        {
            if (target == null || source == null)
            {
                return;
            }

            target.Set("rank", source.Query("rank"));
            target.Set("enemyRank", source.QueryInt("enemyRank"));
            target.Set("isRobot", source.QueryBoolean("isRobot"));
            target.Set("enemy", source.QueryString("enemy"));
            target.Set("name", source.QueryString("name"));
            target.Set("dist", source.QueryInt("dist"));
            target.Set("power", source.QueryLong("power"));
            target.Set("icon", source.QueryInt("icon"));
            target.Set("frame", source.QueryInt("frame"));
            target.Set("title", source.QueryInt("title"));
            target.Set("model", source.QueryInt("model"));
            target.Set("seed", source.QueryLong("seed"));
        }

        /// <summary>
        /// Builds one robot team. It has a fixed first slot at level 80, a random shape, three
        /// random slot items from the CommonConfig robot tables, four orange guards and one orange
        /// charger. Guards and chargers that are robot-disabled or already in removeList are left
        /// out, and the ids chosen here are appended to removeList. The team is wrapped under a
        /// "team" key.
        /// </summary>
        public static DData GetRandomRobot(int rank, int teamType, ref List<int> removeList)
        {
            DData team = new DData();

            int pet1Level = 80;
            int pet2Level = 255;
            int pet3Level = 255;
            int pet2Quality = 5;
            int pet3Quality = 5;

            List<DData> slotInfos = new List<DData>();
            // The generator is seeded with rank + teamType, so the three teams of one rank use
            // different seeds.
            using (RandomX random = RandomX.Get(rank + teamType))
            {
                slotInfos.Add(new DData("Slot", 10000, "UnitId", 90001, "Level", pet1Level));
                team.Add("Shape", CommonConfig.RobotShape[random.Next(CommonConfig.RobotShape.Length)]);
                slotInfos.Add(SingleComponent<SlotHelper>.Instance.BuildSlot(301, CommonConfig.RobotArmy[random.Next(CommonConfig.RobotArmy.Length)], pet1Level, 2));
                slotInfos.Add(SingleComponent<SlotHelper>.Instance.BuildSlot(304, CommonConfig.RobotArmor[random.Next(CommonConfig.RobotArmor.Length)], pet1Level, 2));
                slotInfos.Add(SingleComponent<SlotHelper>.Instance.BuildSlot(302, CommonConfig.RobotTurret[random.Next(CommonConfig.RobotTurret.Length)], pet1Level, 2));

                // 守护
                List<int> guardList = UnitConfigCategory.Instance.GetUnitIdList(UnitType.Guard, Quality.Orange, true);
                // The list is walked backwards so that RemoveAt does not shift any entries not yet
                // visited.
                for (int j = guardList.Count - 1; j >= 0; j--)
                {
                    if (UnitConfigCategory.Instance.GetRobotDisable(guardList[j]) || removeList.Contains(guardList[j]))
                    {
                        guardList.RemoveAt(j);
                    }
                }
                // SelectNFromM returns indexes into the filtered list, and pick i goes to slot
                // GuardRoboteSlot[i].
                int[] guardIndexs = random.SelectNFromM(guardList.Count, 4);
                for (int i = 0; i < guardIndexs.Length; i++)
                {
                    slotInfos.Add(new DData("Slot", GlobalConstant.GuardRoboteSlot[i], "UnitId", guardList[guardIndexs[i]], "Level", pet2Level, "Quality", pet2Quality, "HolyItemLv", 0));
                    // The chosen id is recorded so that later teams in the same robot skip it.
                    removeList.Add(guardList[guardIndexs[i]]);
                }
                guardList.Clear();
                //大护法
                List<int> chargerList = UnitConfigCategory.Instance.GetUnitIdList(UnitType.Charger, Quality.Orange, true);
                for (int j = chargerList.Count - 1; j >= 0; j--)
                {
                    if (UnitConfigCategory.Instance.GetRobotDisable(chargerList[j]) || removeList.Contains(chargerList[j]))
                    {
                        chargerList.RemoveAt(j);
                    }
                }
                int[] chargerIndexs = random.SelectNFromM(chargerList.Count, 1);
                for (int i = 0; i < chargerIndexs.Length; i++)
                {
                    slotInfos.Add(new DData("Slot", GlobalConstant.ChargerRoboteSlot[i], "UnitId", chargerList[chargerIndexs[i]], "Level", pet3Level, "Quality", pet3Quality, "HolyItemLv", 0));
                    removeList.Add(chargerList[chargerIndexs[i]]);
                }

                team.Add("Icon", DestinyArenaConfig.RobotDisplayModel);
            }

            team.Add("TeamType", teamType);
            team.Add("SlotInfos", slotInfos);
            team.Add("IsRobot", true);

            return new DData("team", team);
        }

        /// <summary>
        /// Worked case: rank 5 gives 1020 in the high 32 bits and 5 in the low 32 bits. The uint
        /// cast stops a negative rank from sign-extending over the high bits.
        /// </summary>
        static long BuildDestinyArenaBattleSeed(int rank)
        {
            return (1020L << 32) | (uint)rank;
        }

        /// <summary>
        /// 对手战斗校验
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_BATTLE_CHECK(this ZoneDestinyArenaComponent self, DData args)
        {
            // Repeats the validation done by BATTLE_INFO and then locks both the caller and the
            // enemy key. BATTLE_BALANCE requires these locks before it changes any ranks.
            string guid = args.QueryString("guid");
            string enemyGuid = args.QueryString("enemy");
            int myOldRank = args.QueryInt("myRank");
            int enemyOldRank = args.QueryInt("enemyRank");
            bool isSuppress = args.QueryBoolean("suppress");

            if (!self.CanBattle(isSuppress)
            || (isSuppress && !CanSuppress(myOldRank, enemyOldRank))
            || (!isSuppress && !CanChallenge(myOldRank, enemyOldRank)))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            string enemyLockKey = BuildBattleLockKey(enemyGuid, enemyOldRank);
            if (self.InBattleDict.TryGetValue(enemyLockKey, out int time) && time + DestinyArenaConfig.InBattleTime > DateMgr.Game.Now)
            {
                return ResponseUtil.CommonError("DestinyArena_Enemy_In_Battle");
            }

            if (self.InBattleDict.TryGetValue(guid, out int time2) && time2 + DestinyArenaConfig.InBattleTime > DateMgr.Game.Now)
            {
                return ResponseUtil.CommonError("DestinyArena_My_In_Battle");
            }

            int myRank = await self.QueryDestinyArenaRank(guid);
            if (myRank != myOldRank)
            {
                return ResponseUtil.CommonError("DestinyArena_Rank_Change");
            }

            if (!await self.ValidateDestinyArenaEnemyRank(enemyGuid, enemyOldRank))
            {
                return ResponseUtil.CommonError("DestinyArena_Rank_Change");
            }

            // 排名校验通过则锁定，5分钟内不能重复请求
            self.InBattleDict[guid] = DateMgr.Game.Now;
            self.InBattleDict[enemyLockKey] = DateMgr.Game.Now;

            return ResponseUtil.Success;
        }

        /// <summary>
        /// 对手战斗结算
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_BATTLE_BALANCE(this ZoneDestinyArenaComponent self, DData args)
        {
            // Only a normal challenge that was won changes the board, and only when both locks
            // from BATTLE_CHECK exist and both ranks still match. Suppress fights and losses leave
            // the board untouched. Locks are released on every path except the missing-lock
            // return, and a request with cancel set returns plain success.
            string guid = args.QueryString("guid");
            string enemyGuid = args.QueryString("enemy");
            int myOldRank = args.QueryInt("myRank");
            int enemyOldRank = args.QueryInt("enemyRank");
            DData log = args.QueryData("log");

            bool isWin = args.QueryBoolean("win");
            bool isSuppress = args.QueryBoolean("suppress");

            string enemyLockKey = BuildBattleLockKey(enemyGuid, enemyOldRank);
            if (isWin && !isSuppress)
            {
                // 仅在战斗校验锁定后，且排名未变化时交换排名
                if (!self.InBattleDict.ContainsKey(guid) || !self.InBattleDict.ContainsKey(enemyLockKey))
                {
                    // This returns without touching the lock table, because there are no locks to
                    // release.
                    return ResponseUtil.CommonError("DestinyArena_Rank_Change");
                }

                if (!CanChallenge(myOldRank, enemyOldRank)
                 || await self.QueryDestinyArenaRank(guid) != myOldRank
                 || !await self.ValidateDestinyArenaEnemyRank(enemyGuid, enemyOldRank))
                {
                    // Locks are released here because the rank check failed, so the fight cannot
                    // be settled.
                    self.InBattleDict.Remove(enemyLockKey);
                    self.InBattleDict.Remove(guid);
                    return ResponseUtil.CommonError("DestinyArena_Rank_Change");
                }

                long rankDate = self.GetRankTime();
                // 击败机器人：占据其排名，原排名由机器人补位
                if (IsDestinyArenaRobotGuid(enemyGuid))
                {
                    // The winner takes the robot's rank. Their old rank is backfilled with a robot
                    // only when it lies within RankCapacity; an unranked caller whose rank is
                    // above capacity leaves no robot behind.
                    await Api.Rank.DeleteAsync(1020, enemyGuid, rankDate);
                    await Api.Rank.TryInsertAsync(1020, guid, enemyOldRank, rankDate);
                    if (myOldRank <= DestinyArenaConfig.RankCapacity)
                    {
                        await Api.Rank.TryInsertAsync(1020,
                            BuildDestinyArenaRobotGuid(myOldRank), myOldRank, rankDate);
                    }
                }
                else
                {
                    // 与对手交换排名
                    await Api.Rank.TryInsertAsync(1020, guid, enemyOldRank, rankDate);
                    // Worked case: if the caller was at 8 and the enemy at 5, the caller is
                    // written with score 5 and the enemy with score 8.
                    await Api.Rank.TryInsertAsync(1020, enemyGuid, myOldRank, rankDate);
                }
            }

            self.InBattleDict.Remove(enemyLockKey);
            self.InBattleDict.Remove(guid);

            // 仅释放对手数据即可
            if (args.QueryBoolean("cancel"))
            {
                return ResponseUtil.Success;
            }

            DData result = new DData(7);
            // The reported rank is the enemy's old rank only after a won normal challenge; in
            // every other case it is the caller's old rank.
            result.Set("rank", isWin && !isSuppress ? enemyOldRank : myOldRank);
            result.Set("log", log);
            result.Set("suppress", isSuppress);

            return result;
        }

        /// <summary>
        /// 扫荡(先查排名极限)
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_SWEEP(this ZoneDestinyArenaComponent self, DData args)
        {
            // Sweep performs no battle. It only reports the caller's current rank, which is
            // UnrankedRank when the caller has no entry.
            if (!self.CanSweep())
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            // 获取排名数据
            int rank = await self.QueryDestinyArenaRank(args.QueryString("guid"));

            return new DData("rank", rank);
        }

        #endregion

        #region 网络事务实现
        /// <summary>
        /// Sweeping is closed in Null, Finish, SeasonBalance and SeasonReward. Every other state,
        /// including daily settlement, allows it.
        /// </summary>
        static bool CanSweep(this ZoneDestinyArenaComponent self)
        {
            int state = self.Timer.State;
            switch (state)
            {
                case DestinyArenaState.Null:
                case DestinyArenaState.Finish:
                    {
                        // 无进度中或赛季结束后不能扫荡
                        return false;
                    }

                case DestinyArenaState.SeasonBalance:
                case DestinyArenaState.SeasonReward:
                    {
                        // 赛季结算及奖励期间不能扫荡
                        return false;
                    }
            }

            return true;
        }

        /// <summary>
        /// Battles are closed in the same states as sweeping. In any other state, daily settlement
        /// blocks normal challenges but not suppress fights.
        /// </summary>
        static bool CanBattle(this ZoneDestinyArenaComponent self, bool isSuppress)
        {
            int state = self.Timer.State;
            switch (state)
            {
                case DestinyArenaState.Null:
                case DestinyArenaState.Finish:
                    {
                        // 无进度中或赛季结束后不能战斗
                        return false;
                    }

                case DestinyArenaState.SeasonBalance:
                case DestinyArenaState.SeasonReward:
                    {
                        // 赛季结算及奖励期间不能战斗
                        return false;
                    }

                default:
                    {
                        // 碾压战斗不等待每日结算
                        return isSuppress || !DestinyArenaState.IsDailySettlement(state);
                    }
            }
        }

        /// <summary>
        /// Worked case: with RankCapacity 10, a caller at 3 may suppress 7 but not 2, 3 or 11.
        /// </summary>
        static bool CanSuppress(int myRank, int enemyRank)
        {
            return myRank > 0 && enemyRank > myRank && enemyRank <= DestinyArenaConfig.RankCapacity;
        }

        /// <summary>
        /// Worked case: with MatchPoolSize 5, a caller at 10 may challenge ranks 5 to 9 but not 4.
        /// An unranked caller is first capped at UnrankedRank.
        /// </summary>
        static bool CanChallenge(int myRank, int enemyRank)
        {
            myRank = Math.Min(myRank, DestinyArenaConfig.UnrankedRank);
            return myRank > 0 && enemyRank > 0 && enemyRank < myRank && myRank - enemyRank <= DestinyArenaConfig.MatchPoolSize;
        }

        /// <summary>
        /// Players are locked by their guid. An empty guid is locked under the robot guid for the
        /// rank instead.
        /// </summary>
        static string BuildBattleLockKey(string guid, int rank)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return BuildDestinyArenaRobotGuid(rank);
            }
            return guid;
        }

        #endregion

        #region 参战守护
        /// <summary>
        /// The rank is the score cast to int, and only when the score lies within 1..RankCapacity.
        /// The assignment happens inside the condition, so rank stays 0 whenever the method returns
        /// false.
        /// </summary>
        static bool TryGetDestinyArenaRecordRank(this ZoneDestinyArenaComponent self, IRankEntry record, out int rank)
        {
            rank = 0;
            return record != null && record.Score >= 1 && record.Score <= DestinyArenaConfig.RankCapacity && (rank = (int)record.Score) > 0;
        }

        static bool IsDestinyArenaRankRobotGuid(string guid)
        {
            return IsDestinyArenaRobotGuid(guid) || string.Equals(guid, "robot", StringComparison.Ordinal);
        }

        /// <summary>
        /// This value is the board key that every rank call uses, and OnBegin and OnSeasonBegin
        /// replace it.
        /// </summary>
        static long GetRankTime(this ZoneDestinyArenaComponent self)
        {
            // 排行数据按赛季版本区分
            return self.Data.Profile.Version;
        }

        /// <summary>
        /// This looks up the entry at a board position, which is different from the guid-based
        /// lookups used elsewhere.
        /// </summary>
        static async ETTask<IRankEntry> QueryDestinyArenaRankEntry(this ZoneDestinyArenaComponent self, int rank)
        {
            return await Api.Rank.QueryAsync(1020, rank, self.GetRankTime(), true);
        }

        /// <summary>
        /// Any index of 0 or below is reported as UnrankedRank, so callers compare ranks against
        /// that value rather than 0.
        /// </summary>
        static async ETTask<int> QueryDestinyArenaRank(this ZoneDestinyArenaComponent self, string guid)
        {
            int rank = await Api.Rank.QueryIndexAsync(1020, guid, self.GetRankTime());

            return rank <= 0 ? DestinyArenaConfig.UnrankedRank : rank;
        }

        /// <summary>
        /// A robot is valid when the entry at its claimed position carries its guid. A player is
        /// valid when their current index still equals the rank they claimed.
        /// </summary>
        static async ETTask<bool> ValidateDestinyArenaEnemyRank(this ZoneDestinyArenaComponent self, string enemyGuid, int enemyOldRank)
        {
            if (IsDestinyArenaRobotGuid(enemyGuid))
            {
                IRankEntry robotEntry = await Api.Rank.QueryAsync(1020, enemyOldRank, self.GetRankTime());
                return robotEntry != null && robotEntry.Guid == enemyGuid;
            }

            return await self.QueryDestinyArenaRank(enemyGuid) == enemyOldRank;
        }

        static string BuildDestinyArenaRobotGuid(int rank)
        {
            return DestinyArenaConfig.BuildDestinyArenaRobotGuid(rank);
        }

        static bool IsDestinyArenaRobotGuid(string guid)
        {
            return DestinyArenaConfig.IsDestinyArenaRobotGuid(guid);
        }
        #endregion
    }
}
