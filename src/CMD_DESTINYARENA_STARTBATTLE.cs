/*
 * Runs a Destiny Arena challenge as three battles and reports the outcome to the zone. The enemy
 * lineup cached on the player and the client seed are checked, then zone request 17203 is sent.
 * The player's DestinyArena, Secondary and Tertiary teams then fight the enemy's p1 to p3 with
 * seeds baseSeed, +1 and +2, and two wins out of three win the challenge. A challenge is consumed
 * only after all three battles succeed, and the result then goes out as request 17204. Any failure
 * between the two requests sends the 17204 cancel form instead. Rank bonuses follow, plus battle
 * records for the attacker and, when the enemy is a real player, for the defender.
 */
using System;
using System.Collections.Generic;

namespace ETHotfix
{
    public class CMD_DESTINYARENA_STARTBATTLE : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9452;
        }

        /// <summary>
        /// The reply is the zone's 17204 response, extended with per-battle results, win flags, win
        /// count, bonus, challenge resources and the attacker's battle record string.
        /// </summary>
        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ETModel.ResponseUtil.CommonError(from: "NotOpen");

            BattleType battleType = BattleType.ZoneDestinyArena;
            ETModel.Player player = role.Player;
            string enemy = args.QueryString(from: "enemy");
            int myRank = args.QueryInt(from: "myRank");
            int enemyRank = args.QueryInt(from: "enemyRank");
            bool isSuppress = args.QueryBoolean(from: "suppress");
            // The enemy lineup must already be cached on the player for this battle type; without
            // it the request is refused as expired.
            ETModel.DData enemyTeam = player.GetBattleEnemy(type: battleType);
            if (enemyTeam == null)
            {
                return player.CommonError(battleType, "Battle_Data_Expired");
            }

            // A seed of 0 or less skips this check. A positive seed must match the one stored for
            // this battle type, so a stale client request is refused.
            long seed = args.QueryLong(from: "seed");
            if (seed > 0 && seed != player.GetBattleSeed(battleType: battleType))
            {
                return player.CommonError(battleType, "Battle_Data_Expired");
            }

            // Request 17203 is sent before any local battle work. Once it succeeds, every early
            // return up to the result report first sends the 17204 cancel form through
            // ReleaseDestinyArenaBattleLock.
            ETModel.DData response = await Api.Zone.SendZone(time: ETModel.DateMgr.Game.Now, mid: 17203,
                requestFields: new ETModel.DData("guid", role.Guid,
                    "enemy", enemy,
                    "myRank", myRank,
                    "enemyRank", enemyRank,
                    "suppress", isSuppress));
            if (!ETModel.ErrType.IsSuccess(d: response))
            {
                return player.CommonError(battleType, response);
            }

            ETModel.DData team1 = player.GetTeamDb(type: ETModel.TeamType.DestinyArena);
            ETModel.DData team2 = player.GetTeamDb(type: ETModel.TeamType.Secondary);
            ETModel.DData team3 = player.GetTeamDb(type: ETModel.TeamType.Tertiary);
            // All three of the player's own teams must exist, because the attacker always fields
            // exactly three lineups.
            if (team1 == null || team2 == null || team3 == null)
            {
                await ReleaseDestinyArenaBattleLock(guid: role.Guid, enemy: enemy, myRank: myRank,
                    enemyRank: enemyRank, isSuppress: isSuppress);
                return player.CommonError(battleType, error: "Battle_Data_Expired");
            }

            ETModel.DData e1 = enemyTeam.QueryData(from: "p1");
            ETModel.DData e2 = enemyTeam.QueryData(from: "p2");
            ETModel.DData e3 = enemyTeam.QueryData(from: "p3");
            if (e1 == null || e2 == null || e3 == null)
            {
                await ReleaseDestinyArenaBattleLock(guid: role.Guid, enemy: enemy, myRank: myRank,
                    enemyRank: enemyRank, isSuppress: isSuppress);
                return player.CommonError(battleType, error: "Battle_Data_Expired");
            }

            ETModel.DData[] myTeams =
            {
                team1, team2, team3
            };
            // Each enemy slot is wrapped so that the value later set as "eteam" always has a
            // "team" key.
            ETModel.DData[] enemyTeams =
            {
                WrapDestinyArenaBattleTeam(team: e1),
                WrapDestinyArenaBattleTeam(team: e2),
                WrapDestinyArenaBattleTeam(team: e3)
            };
            int winCount = 0;
            ETModel.DData battleLogs = new ETModel.DData(capacity: 3);
            ETModel.DData battleResults = new ETModel.DData(capacity: 3);
            ETModel.DData battleWins = new ETModel.DData(capacity: 3);
            // The seeds are derived from the stored one, not taken from the client. With a base of
            // 1000, the three battles use 1000, 1001 and 1002.
            long baseSeed = player.GetBattleSeed(battleType: battleType);
            for (int i = 0; i < 3; i++)
            {
                // The request args are reused and overwritten on each pass, so after the loop they
                // hold the third battle's team, enemy and seed.
                args.Set(key: "team", value: myTeams[i]);
                args.Set(key: "eteam", value: enemyTeams[i]);
                args.SetLong(key: "seed", value: baseSeed + i);
                ETModel.DData battle = await BattleHelper.QueryBattle(type: battleType, player: player,
                    request: args, kind: BattleCheckKind.Battle);
                // A failed battle drops the cached battle, sends the cancel to the zone and
                // returns the failing battle response as is, before any challenge is consumed.
                if (!ETModel.ErrType.IsSuccess(d: battle))
                {
                    player.RemoveBattle(type: battleType);
                    await ReleaseDestinyArenaBattleLock(guid: role.Guid, enemy: enemy, myRank: myRank,
                        enemyRank: enemyRank, isSuppress: isSuppress);
                    return battle;
                }

                ETModel.DData log = battle.QueryData(from: "logDb");
                ETModel.DData result = battle.QueryData(from: "resultDb");
                // A missing log counts as a loss for that battle.
                bool isBattleWin = log != null && log.QueryBoolean(from: "iswin");
                if (isBattleWin)
                {
                    ++winCount;
                }

                // Per-battle data is keyed p1, p2 and p3, mirroring the enemy lineup keys.
                string battleKey = "p" + (i + 1);
                battleLogs.SetData(key: battleKey, data: log);
                battleResults.SetData(key: battleKey, data: result);
                battleWins.SetBoolean(key: battleKey, isTrue: isBattleWin);
            }

            // The challenge is consumed only after all three battles have run. If none is left,
            // the battles are discarded and the zone is told to cancel.
            if (!role.TryConsumeDestinyArenaChallenge())
            {
                player.RemoveBattle(type: battleType);
                await ReleaseDestinyArenaBattleLock(guid: role.Guid, enemy: enemy, myRank: myRank,
                    enemyRank: enemyRank, isSuppress: isSuppress);
                return ETModel.ResponseUtil.CommonError(from: "Ladder_Match_AmountEmpty");
            }

            player.RemoveBattle(type: battleType);

            // Best of three: 2 or 3 wins is a win. For example, wins in p1 and p3 give winCount 2
            // and isWin true.
            bool isWin = winCount >= 2;
            battleLogs.SetBoolean(key: "iswin", isTrue: isWin);
            battleLogs.SetInt(key: "winCount", value: winCount);
            // Attacker power is the sum of the three teams' Power values; it is passed along with
            // the attacker's own record.
            long myPower = team1.QueryLong(from: "Power") + team2.QueryLong(from: "Power") +
                           team3.QueryLong(from: "Power");
            ETModel.DData battleResponse = await Api.Zone.SendZone(time: ETModel.DateMgr.Game.Now, mid: 17204,
                requestFields: new ETModel.DData("guid", role.Guid,
                    "enemy", enemy,
                    "myRank", myRank,
                    "enemyRank", enemyRank,
                    "suppress", isSuppress,
                    "log", battleLogs,
                    "win", isWin));
            // A failed 17204 reply is returned as is, with no bonus, resources or records added.
            if (!ETModel.ErrType.IsSuccess(d: battleResponse))
            {
                return battleResponse;
            }

            battleResponse.SetData(key: "resultDb", data: battleResults);
            battleResponse.SetData(key: "battleWins", data: battleWins);
            battleResponse.SetInt(key: "winCount", value: winCount);
            battleResponse.Set(key: "isWin", value: isWin);
            battleResponse.Set(key: "suppress", value: isSuppress);
            // The bonus tier uses the rank in the zone's reply, not the myRank sent by the client.
            List<ETModel.BonusInfo> tickets = BuildDestinyArenaBattleBonus(
                rank: battleResponse.QueryInt(from: "rank"), isWin: isWin);
            if (tickets.Count > 0)
            {
                role.GiveBonus(bonus: tickets, eventDesc: "铁域争锋");
                // The reply's bonus field is filled from role.ExportBonus only when a rank bonus
                // was actually granted.
                battleResponse.Set("bonus", role.ExportBonus());
            }

            role.FillDestinyArenaChallengeResource(result: battleResponse);

            // The attacker record starts as a copy of the reply made with CopyDeeply, then takes
            // the opponent's identity and the rank and result fields. Its summary fields are then
            // copied back onto the reply.
            ETModel.DData attackerBattleRecordData = BuildAttackerDestinyArenaBattleRecordData(
                enemyTeam: enemyTeam, source: battleResponse, enemy: enemy, myRank: myRank, enemyRank: enemyRank,
                isWin: isWin, winCount: winCount, isSuppress: isSuppress);
            FillDestinyArenaBattleResultSummary(result: battleResponse, summary: attackerBattleRecordData);
            string attackerBattleRecord = BattleRecordSystem.RecordZoneDestinyArena(
                component: ETModel.SingleComponent<ETModel.BattleRecordComponent>.Instance,
                guid: role.Guid,
                data: attackerBattleRecordData, power: myPower);
            battleResponse.SetString("battleRecord", attackerBattleRecord);
            SendDestinyArenaBattleRecord(viewerGuid: role.Guid, data: attackerBattleRecordData,
                battleRecord: attackerBattleRecord, power: myPower);

            // Robot or empty enemy ids get no defender record. Otherwise the defender receives a
            // mirrored record under its own guid.
            if (IsRealDestinyArenaDefender(enemy: enemy))
            {
                ETModel.DData defenderBattleRecordData = BuildDefenderDestinyArenaBattleRecordData(
                    role: role, source: battleResponse, myRank: myRank, enemyRank: enemyRank,
                    isWin: isWin, winCount: winCount, isSuppress: isSuppress);
                // The defender's own power is the one the attacker's record shows for its opponent.
                string defenderBattleRecord = BattleRecordSystem.RecordZoneDestinyArena(
                    component: ETModel.SingleComponent<ETModel.BattleRecordComponent>.Instance,
                    guid: enemy, data: defenderBattleRecordData,
                    power: attackerBattleRecordData.QueryLong(from: "power"));
                SendDestinyArenaBattleRecord(viewerGuid: enemy, data: defenderBattleRecordData,
                    battleRecord: defenderBattleRecord,
                    power: attackerBattleRecordData.QueryLong(from: "power"));
            }

            return battleResponse;
        }

        /// <summary>
        /// Returns an empty list when no rank tier matches, or when the tier's item or its amount
        /// for this result is not positive. Otherwise it returns one item entry with end time 0.
        /// </summary>
        private static List<ETModel.BonusInfo> BuildDestinyArenaBattleBonus(int rank, bool isWin)
        {
            List<ETModel.BonusInfo> bonus = new List<ETModel.BonusInfo>();
            ZoneDestinyArenaBattleConfig config = GetDestinyArenaBattleBonusConfig(rank: rank);
            if (config == null)
            {
                return bonus;
            }

            int amount = isWin ? config.Win : config.Lost;
            if (config.Item > 0 && amount > 0)
            {
                bonus.Add(item: ETModel.BonusInfo.Build(itemId: config.Item, amount: amount, endTime: 0));
            }

            return bonus;
        }

        /// <summary>
        /// A tier matches when Max &lt;= rank and rank &lt;= Min, with Min 0 meaning no upper
        /// bound. For example, a tier with Max 11 and Min 50 covers ranks 11 to 50. The first match
        /// in the iteration order of Values wins, and ranks of 0 or less never match.
        /// </summary>
        private static ZoneDestinyArenaBattleConfig GetDestinyArenaBattleBonusConfig(int rank)
        {
            if (rank <= 0 || ZoneDestinyArenaBattleConfigCategory.Instance == null)
            {
                return null;
            }

            foreach (ZoneDestinyArenaBattleConfig config in ZoneDestinyArenaBattleConfigCategory.Instance.Values)
            {
                if (config != null && rank >= config.Max && (rank <= config.Min || config.Min == 0))
                {
                    return config;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the attacker's view: oldRank is the attacker's rank before the challenge,
        /// enemyRank is the opponent's, isDefend is false, and isRobot is true for a configured
        /// robot guid or the literal "robot".
        /// </summary>
        private static ETModel.DData BuildAttackerDestinyArenaBattleRecordData(
            ETModel.DData enemyTeam,
            ETModel.DData source,
            string enemy,
            int myRank,
            int enemyRank,
            bool isWin,
            int winCount,
            bool isSuppress)
        {
            ETModel.DData data = CopyDestinyArenaBattleRecordData(source: source);
            FillDestinyArenaOpponentData(data: data, opponent: enemyTeam, enemy: enemy);
            data.SetInt(key: "oldRank", value: myRank);
            data.SetInt(key: "enemyRank", value: enemyRank);
            data.Set(key: "isWin", value: isWin);
            data.SetBoolean(key: "isDefend", isTrue: false);
            data.SetBoolean(key: "isRobot", isTrue: DestinyArenaConfig.IsDestinyArenaRobotGuid(guid: enemy) ||
                                                    string.Equals(a: enemy, b: "robot", comparisonType: StringComparison.Ordinal));
            data.SetInt(key: "winCount", value: winCount);
            data.Set(key: "suppress", value: isSuppress);
            return data;
        }

        /// <summary>
        /// Builds the defender's mirror of the attacker's record, flipping ranks, win flag, win
        /// count and battle wins, while the identity fields describe the attacker. For example, an
        /// attacker at 20 who beats a defender at 10 without suppress gives the defender rank 20,
        /// oldRank 10, isWin false and winCount 3 - 2 = 1. With suppress, or when the attacker
        /// loses, the defender keeps rank 10.
        /// </summary>
        private static ETModel.DData BuildDefenderDestinyArenaBattleRecordData(
            ETModel.Role role,
            ETModel.DData source,
            int myRank,
            int enemyRank,
            bool isWin,
            int winCount,
            bool isSuppress)
        {
            ETModel.DData data = CopyDestinyArenaBattleRecordData(source: source);
            int rank = isWin && !isSuppress ? myRank : enemyRank;
            data.SetInt(key: "rank", value: rank);
            data.SetInt(key: "oldRank", value: enemyRank);
            data.SetInt(key: "enemyRank", value: myRank);
            data.Set(key: "isWin", value: !isWin);
            data.SetBoolean(key: "isDefend", isTrue: true);
            data.SetBoolean(key: "isRobot", isTrue: false);
            // Every battle the attacker did not win is counted as won by the defender.
            data.SetInt(key: "winCount", value: 3 - winCount);
            data.Set(key: "suppress", value: isSuppress);
            data.SetData(key: "battleWins", data: InvertDestinyArenaBattleWins(battleWins: source.QueryData(from: "battleWins")));
            data.SetString(key: "opponentGuid", value: role.Guid);
            data.SetString(key: "enemy", value: role.Guid);
            data.SetString(key: "enemyName", value: role.Name);
            data.SetString(key: "opponentName", value: role.Name);
            data.SetInt(key: "opponentDist", value: role.DistId);
            data.SetInt(key: "dist", value: role.DistId);
            data.SetInt(key: "icon", value: role.Icon);
            data.SetInt(key: "frame", value: role.Frame);
            data.SetInt(key: "title", value: role.Title);
            // This record's power field shows the attacker's MaxPower, not the team sum used for
            // the attacker's own record.
            data.SetLong(key: "power", value: role.MaxPower);
            return data;
        }

        /// <summary>
        /// Copies the opponent summary from a record onto the reply: name, guid, opponentDist,
        /// icon, frame, title, robot flag and both ranks.
        /// </summary>
        private static void FillDestinyArenaBattleResultSummary(ETModel.DData result, ETModel.DData summary)
        {
            result.SetString(key: "enemyName", value: summary.QueryString(from: "enemyName"));
            result.SetString(key: "opponentName", value: summary.QueryString(from: "opponentName"));
            result.SetString(key: "opponentGuid", value: summary.QueryString(from: "opponentGuid"));
            result.SetInt(key: "opponentDist", value: summary.QueryInt(from: "opponentDist"));
            result.SetInt(key: "icon", value: summary.QueryInt(from: "icon"));
            result.SetInt(key: "frame", value: summary.QueryInt(from: "frame"));
            result.SetInt(key: "title", value: summary.QueryInt(from: "title"));
            result.SetBoolean(key: "isRobot", isTrue: summary.QueryBoolean(from: "isRobot"));
            result.SetInt(key: "oldRank", value: summary.QueryInt(from: "oldRank"));
            result.SetInt(key: "enemyRank", value: summary.QueryInt(from: "enemyRank"));
        }

        /// <summary>
        /// A null source gives an empty DData with capacity 0; otherwise the new DData is filled
        /// from the source with CopyDeeply.
        /// </summary>
        private static ETModel.DData CopyDestinyArenaBattleRecordData(ETModel.DData source)
        {
            ETModel.DData data = new ETModel.DData(capacity: source?.Count ?? 0);
            if (source != null)
            {
                data.CopyDeeply(d: source);
            }

            return data;
        }

        /// <summary>
        /// Flips every bool value and passes other values through unchanged, and null input gives
        /// null. For example, {p1:true, p2:false} becomes {p1:false, p2:true}.
        /// </summary>
        private static ETModel.DData InvertDestinyArenaBattleWins(ETModel.DData battleWins)
        {
            if (battleWins == null)
            {
                return null;
            }

            ETModel.DData inverted = new ETModel.DData(capacity: battleWins.Count);
            foreach (KeyValuePair<string, object> kv in battleWins)
            {
                inverted.Set(key: kv.Key, value: kv.Value is bool win ? !win : kv.Value);
            }

            return inverted;
        }

        /// <summary>
        /// Each field reads the lower-case key first and falls back to the capitalized one, for
        /// example "name" then "Name". A robot with no positive icon gets RobotDisplayModel.
        /// </summary>
        private static void FillDestinyArenaOpponentData(ETModel.DData data, ETModel.DData opponent, string enemy)
        {
            bool isRobot = DestinyArenaConfig.IsDestinyArenaRobotGuid(guid: enemy) ||
                           string.Equals(a: enemy, b: "robot", comparisonType: StringComparison.Ordinal);
            string opponentName = opponent.QueryString(from: "name", defaultValue: opponent.QueryString(from: "Name"));
            int opponentIcon = opponent.QueryInt(from: "icon", defaultValue: opponent.QueryInt(from: "Icon"));
            if (opponentIcon <= 0 && isRobot)
            {
                opponentIcon = DestinyArenaConfig.RobotDisplayModel;
            }

            int opponentFrame = opponent.QueryInt(from: "frame", defaultValue: opponent.QueryInt(from: "Frame"));
            int opponentTitle = opponent.QueryInt(from: "title", defaultValue: opponent.QueryInt(from: "Title"));
            int opponentDist = opponent.QueryInt(from: "dist", defaultValue: opponent.QueryInt(from: "Dist"));
            data.SetString(key: "opponentGuid", value: enemy);
            data.SetString(key: "enemy", value: enemy);
            data.SetString(key: "enemyName", value: opponentName);
            data.SetString(key: "opponentName", value: opponentName);
            data.SetInt(key: "opponentDist", value: opponentDist);
            data.SetInt(key: "dist", value: opponentDist);
            data.SetInt(key: "icon", value: opponentIcon);
            data.SetInt(key: "frame", value: opponentFrame);
            data.SetInt(key: "title", value: opponentTitle);
            data.SetLong(key: "power", value: opponent.QueryLong(from: "power", defaultValue: opponent.QueryLong(from: "Power")));
        }

        /// <summary>
        /// A real defender is a non-empty guid that is neither a configured robot guid nor the
        /// literal "robot".
        /// </summary>
        private static bool IsRealDestinyArenaDefender(string enemy)
        {
            return !string.IsNullOrEmpty(value: enemy) &&
                   !DestinyArenaConfig.IsDestinyArenaRobotGuid(guid: enemy) &&
                   !string.Equals(a: enemy, b: "robot", comparisonType: StringComparison.Ordinal);
        }

        /// <summary>
        /// Sends a "p25" log record for viewerGuid. Name, rank, win flag, guid and dist read the
        /// newer keys first and fall back to older ones, for example rank falls back to oldRank.
        /// </summary>
        private static void SendDestinyArenaBattleRecord(
            string viewerGuid,
            ETModel.DData data,
            object battleRecord,
            long power)
        {
            Api.LogRecord.Send("p25", viewerGuid,
                data.QueryString(from: "opponentName", defaultValue: data.QueryString(from: "enemyName")),
                data.QueryInt(from: "rank", defaultValue: data.QueryInt(from: "oldRank")),
                ETModel.DateMgr.Game.Now,
                data.QueryBoolean(from: "isWin", defaultValue: data.QueryBoolean(from: "iswin")),
                data.QueryString(from: "opponentGuid", defaultValue: data.QueryString(from: "enemy")),
                battleRecord, data.QueryBoolean(from: "isRobot"), data.QueryBoolean(from: "isDefend"),
                data.QueryInt(from: "opponentDist", defaultValue: data.QueryInt(from: "dist")),
                data.QueryInt(from: "icon"), data.QueryInt(from: "frame"), data.QueryInt(from: "title"),
                data.QueryInt(from: "oldRank"), data.QueryInt(from: "enemyRank"),
                data.QueryInt(from: "winCount"), data.QueryData(from: "battleWins"),
                data.QueryBoolean(from: "suppress"), power);
        }

        /// <summary>
        /// Cancel form of request 17204: the same identity fields as the result report, an empty
        /// log, win false and cancel true. The zone reply is returned, but every caller in this
        /// command ignores it.
        /// </summary>
        private static ETModel.ETTask<ETModel.DData> ReleaseDestinyArenaBattleLock(
            string guid,
            string enemy,
            int myRank,
            int enemyRank,
            bool isSuppress)
        {
            return Api.Zone.SendZone(time: ETModel.DateMgr.Game.Now, mid: 17204,
                requestFields: new ETModel.DData("guid", guid,
                    "enemy", enemy,
                    "myRank", myRank,
                    "enemyRank", enemyRank,
                    "suppress", isSuppress,
                    "log", ETModel.DData.Empty,
                    "win", false,
                    "cancel", true));
        }

        /// <summary>
        /// Null stays null, and a team that already has a "team" key is returned as is; anything
        /// else is nested under "team".
        /// </summary>
        private static ETModel.DData WrapDestinyArenaBattleTeam(ETModel.DData team)
        {
            if (team == null)
                return null;

            return team.QueryData(from: "team") == null ? new ETModel.DData("team", team) : team;
        }
    }
}
