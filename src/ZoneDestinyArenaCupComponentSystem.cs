/*
 * Runs a cup tournament for the top players of rank 1020, driven by a chained timer whose states
 * OnTimer sends to a handler: season begin, final race, per-round reveals and finish. At season
 * begin, up to 64 real players are loaded, dealt into eight 15-slot group arrays, and vote round 1
 * is opened. At the final-race state every group match and the 18-slot grand final are fought in
 * that one handler, with winners written into result slots. Later done-states settle scores and
 * publish next opponents one round at a time. The CMD_ request handlers read these arrays, member
 * records and vote data, whose live counts sit in an in-memory counter rebuilt at Init. At finish,
 * the top three get rank-1021 rewards and voters are mailed bonuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ETModel;

namespace ETHotfix
{
    public static partial class ZoneDestinyArenaCupComponentSystem
    {
        /// <summary>
        /// Separates the voter guid from the round in VoteUsers keys; readers split on its last
        /// occurrence, so a guid containing it still parses, e.g. "a#b#1" gives guid "a#b" and
        /// round 1.
        /// </summary>
        private const char VoteUserRoundSeparator = '#';

        /// <summary>
        /// Pushes the cup summary to the one dist named in args, or to every dist when "dist" is
        /// missing or 0; SyncRemote sends nothing unless the cup is working.
        /// </summary>
        public static async ETTask MSG_G2CS_ZONEDESTINYARENACUP_SYNC_REMOTE(this ZoneDestinyArenaCupComponent self, DData args)
        {
            self.SyncRemote(args.QueryInt("dist", 0));

            await ETTask.CompletedTask;
        }

        /// <summary>
        /// Records a voter's picks for the current vote round, announces them as bullet chat and
        /// returns the stored picks. It is rejected when the requested round differs from the round
        /// derived from the timer state, when that round has no vote match, or when no usable
        /// target is left after normalization. Voting again for the same round replaces the earlier
        /// picks, and SetVote moves the live counts from the old picks to the new ones.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var round = args.QueryInt("round", 0);
            // The round must equal the one the timer state currently maps to, so votes sent after
            // the state moves on are refused.
            if (round != ZoneDestinyArenaCupState.GetVoteRound(self.Timer.State))
            {
                return ResponseUtil.CommonError("ZoneCup_Vote_Expired");
            }

            if (self.Data.VoteMatches.GetMatch(round) is null)
            {
                return ResponseUtil.CommonError("ZoneCup_Lack_VoteMatch");
            }

            var guid = args.QueryString("role");
            var targets = args.QueryIntArray("targets");
            // Falls back to the single "target" field when no array is sent; a target of 0 or less
            // leaves targets null, which normalization turns into an empty array and a Data_Error.
            if (targets is null || targets.Length == 0)
            {
                var target = args.QueryInt("target", 0);
                if (target > 0)
                {
                    targets = new[] { target };
                }
            }

            targets = NormalizeVoteTargets(targets);
            if (targets.Length == 0)
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            // At this point targets is non-empty; both the stored picks and the live counts are
            // updated before anything is announced.
            self.SetVote(guid, round, targets ?? Array.Empty<int>(), args.QueryInt("num", 0));
            // Names come from the figure service for each picked member; picks without a member, a
            // figure or a non-empty name are dropped, so the joined text can name fewer players
            // than were picked.
            var names = new List<string>(3);
            if (targets is not null)
            {
                foreach (var no in targets)
                {
                    var member = self.Data.Members.GetMember(no);
                    if (member is not null)
                    {
                        var role = await ResolveFigure(member.Guid);
                        var name = role?.QueryString("name");
                        if (!string.IsNullOrEmpty(name))
                        {
                            names.Add(name);
                        }
                    }
                }
            }
            CrossServerComponentSystem.SendBulletChat(SingleComponent<CrossServerComponent>.Instance,
                guid, args.QueryString("name"), args.QueryInt("dist"), 3, round, 4, string.Join("/", names), args.QueryInt("num"));

            // The response carries the normalized targets, so a client sending [5,5,0,9,3,2] gets
            // [5,9,3] back.
            var result = new DData("round", round, "num", args.QueryInt("num", 0), "targets", targets);
            CrossServerComponentSystem.BroadcastBullet(SingleComponent<CrossServerComponent>.Instance, 3, 519, result);

            return result;
        }

        /// <summary>
        /// Keeps positive numbers only, removes duplicates so each first appearance stays in order,
        /// and caps the result at three; e.g. [5,5,0,9,3,2] becomes [5,9,3]. Null or empty input
        /// gives an empty array.
        /// </summary>
        private static int[] NormalizeVoteTargets(int[] targets)
        {
            if (targets is null || targets.Length == 0)
            {
                return Array.Empty<int>();
            }

            return targets.Where(v => v > 0).Distinct().Take(3).ToArray();
        }

        /// <summary>
        /// Lists one summary per vote match, fetching each match as round i + 1, so matches are
        /// read as rounds 1..Count. With no matches it returns the plain success response instead
        /// of an empty list.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE_LIST(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var matches = self.Data.VoteMatches;
            var num = matches.Count;
            if (num <= 0)
            {
                return ResponseUtil.Success;
            }

            var list = new DData[num];
            for (var i = 0; i < num; i++)
            {
                list[i] = await self.CreateRoundVoteSummary(matches.GetMatch(i + 1));
            }

            return new DData("datas", list);
        }

        /// <summary>
        /// Builds one vote-list entry; the round number is parsed from match.Index, so that must be
        /// a decimal string. The state is the current timer state, not a per-round value.
        /// </summary>
        private static async ETTask<DData> CreateRoundVoteSummary(this ZoneDestinyArenaCupComponent self, ZoneDestinyArenaCupMatch match)
        {
            var round = int.Parse(match.Index);
            var data = new DData(4);
            data.Set("round", round);
            data.Set("state", self.Timer.State);
            data.Set("roles", await ResolveVoteRoles(self, round, match.CandidateNos));
            data.Set("top3", match.Top3Nos ?? Array.Empty<int>());

            return data;
        }

        /// <summary>
        /// Returns details for one round's vote: candidates with live vote counts, the settled top
        /// three (empty until finish), the raw candidate numbers, and the timer start as a version.
        /// An unknown round returns the plain success response.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE_MATCH(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var round = args.QueryInt("round", 0);
            var match = self.Data.VoteMatches.GetMatch(round);
            if (match is null)
            {
                return ResponseUtil.Success;
            }

            var result = new DData(6);
            result.Set("round", round);
            result.Set("state", self.Timer.State);
            result.Set("roles", await ResolveVoteRoles(self, round, match.CandidateNos));
            result.Set("top3", match.Top3Nos ?? Array.Empty<int>());
            result.Set("targets", match.CandidateNos ?? Array.Empty<int>());
            // LOAD_GROUPS and LOAD_MATCH reject any version that differs from this timer start
            // time, so a client holding data from another season gets Data_Expired.
            result.Set("version", self.Timer.StartTime);

            return result;
        }

        /// <summary>
        /// Returns the whole bracket: the eight group arrays and the grand final array keyed by
        /// DDomain.KEY(0..8), the vote index array, round 1's candidates and top three, and, when
        /// asked, figures for up to 64 ranked members keyed by member number.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_LOAD_GROUPS(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var version = args.QueryLong("version");
            if (version != self.Timer.StartTime)
            {
                return ResponseUtil.CommonError("Data_Expired");
            }

            if (self.Data.IsEmpty)
            {
                return ResponseUtil.Success; // 没有竞赛
            }

            var profile = self.Data.Profile;
            var result = new DData();
            var groups = new DData();
            // Groups 0..7 have 15 slots, while the grand final sent under key 8 has 18.
            for (var i = 0; i < 8; i++)
            {
                groups.Set(DDomain.KEY(i), profile.GetFinalGroup(i));
            }
            groups.Set(DDomain.KEY(8), profile.GetFinalGroup(8));
            result.Set("groups", groups);
            result.Set("list", profile.GetVoteIndexArray());

            var voteMatch = self.Data.VoteMatches.GetMatch(1);
            if (voteMatch is not null)
            {
                result.Set("voteCandidates", voteMatch.CandidateNos ?? Array.Empty<int>());
                result.Set("voteTop3", voteMatch.Top3Nos ?? Array.Empty<int>());
            }

            var members = self.Data.Members;
            // Rebuilds Ranks from all members by rank score, replacing the winners-only order left
            // by OnFinalRace, so the member list below follows current scores.
            members.RefreshRank();
            if (args.QueryBoolean("member"))
            {
                var data = new Dictionary<int, DData>();
                // Members whose figure cannot be resolved are skipped, so the dictionary may hold
                // fewer entries than the ranked count.
                foreach (var pair in members.Ranks.Take(64))
                {
                    var role = await ResolveFigure(pair.Guid);
                    if (role is null)
                    {
                        continue;
                    }

                    data[pair.No] = role;
                }

                result.Set("members", data);
            }

            return result;
        }

        /// <summary>
        /// Returns one decided match, named by group and result slot index: the seed used to fight
        /// it, each side's shown team, profile and power, and the winner. The index must be a
        /// result slot listed in s_PlayerIndex and already filled; e.g. group 3, index 12 shows
        /// entrants array[8] and array[9] and winner array[12].
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_LOAD_MATCH(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var version = args.QueryLong("version");
            if (version != self.Timer.StartTime)
            {
                return ResponseUtil.CommonError("Data_Expired");
            }

            if (self.Data.IsEmpty)
            {
                return ResponseUtil.Success; // 没有竞赛
            }

            var group = args.QueryInt("group", 0);
            var index = args.QueryInt("index", 0);

            var array = self.Data.Profile.GetFinalGroup(group);
            // A group with no array or an index past its end is a data error; a result slot still
            // at 0 means the match was not fought or both sides were empty.
            if (array == null || array.Length <= index)
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            var winner = array[index];
            if (winner <= 0)
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            var data = new DData(5);

            // Uses the same seed formula as DoFinalMatch, with the group and the result slot
            // index; e.g. group 2, index 9 gives StartTime + ((2 << 6) | 9) = StartTime + 137.
            data.Set("seed", BuildFinalSeed(self.Timer.StartTime, group, index));
            var players = GetMatchPlayers(group, index);
            var lhs = players.lhs;
            var rhs = players.rhs;
            // Indices with no entry in s_PlayerIndex come back as (0, 0) and are rejected here.
            if (lhs <= 0 && rhs <= 0)
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            var member1 = self.Data.Members.GetMember(array[lhs]);
            var member2 = self.Data.Members.GetMember(array[rhs]);
            if (member1 != null)
            {
                // A three-team snapshot is shown by its first team, and a team without p1 is shown
                // as it is; power is read from that same shown team.
                var team = member1.Team?.QueryData("p1") ?? member1.Team;
                data.Set("team1", team);
                data.Set("role1", await ResolveSimple(member1.Guid));
                data.Set("power1", GetTeamPower(team));
            }

            if (member2 != null)
            {
                var team = member2.Team?.QueryData("p1") ?? member2.Team;
                data.Set("team2", team);
                data.Set("role2", await ResolveSimple(member2.Guid));
                data.Set("power2", GetTeamPower(team));
            }

            data.Set("win", winner);
            data.Set("group", group);
            data.Set("index", index);

            return data;
        }


        /// <summary>
        /// Replaces a member's stored team while the timer state is in the Begin to FinalRace range
        /// as IsInRangeNoEnd defines it. Outside that range, or for an unknown guid or a missing
        /// team, it changes nothing and still reports success. At FinalRace, LoadMembersTeam
        /// reloads every member's team, replacing what was set here.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_UPDATE_TEAM(this ZoneDestinyArenaCupComponent self, DData args)
        {
            if (self.Timer.IsInRangeNoEnd(ZoneDestinyArenaCupState.Begin, ZoneDestinyArenaCupState.FinalRace))
            {
                var guid = args.QueryString("guid");
                var member = self.Data.Members.GetMember(guid);
                if (member is not null)
                {
                    var team = args.QueryData("team");
                    if (team is not null)
                    {
                        member.Team = team;
                    }
                }
            }

            return ResponseUtil.Success;
        }

        /// <summary>
        /// Returns the caller's current match from the packed Opponent value written by
        /// RefreshFinalOpponent; 0 means no pending match. Side 0 puts the caller in team1 and side
        /// 1 in team2.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_MY_MATCH(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var member = self.Data.Members.GetMember(args.QueryString("guid"));
            if (member is null || member.Opponent <= 0)
            {
                return ResponseUtil.Success; // 没有比赛
            }

            // Unpacks EncodeOpponent: bits 13 and up hold the opponent number, bit 12 the side and
            // bits 0..11 the seed; e.g. 45193 gives opponent 5, side 1 and seed 137 (group 2, slot
            // 9).
            var target = member.Opponent >> 13;
            var seed = member.Opponent & 0xFFF;
            var side = member.Opponent & 0x1000;

            var data = new DData(5);
            // Adding the timer start to the 12-bit seed follows the same formula as
            // BuildFinalSeed(time, group, index).
            data.Set("seed", self.Timer.StartTime + seed);

            if (side == 0) // 一号节点
            {
                data.Set("team1", member.Team);
                data.Set("role1", await ResolveSimple(member.Guid));
                // An opponent number of 0 (a bye) finds no member, so only the caller's side is
                // filled.
                var node2 = self.Data.Members.GetMember(target);
                if (node2 != null)
                {
                    data.Set("team2", node2.Team);
                    data.Set("role2", await ResolveSimple(node2.Guid));
                }
            }
            else
            {
                data.Set("team2", member.Team);
                data.Set("role2", await ResolveSimple(member.Guid));
                var node1 = self.Data.Members.GetMember(target);
                if (node1 != null)
                {
                    data.Set("team1", node1.Team);
                    data.Set("role1", await ResolveSimple(node1.Guid));
                }
            }

            return data;
        }

        /// <summary>
        /// Looks up the caller in rank 1020, the ranking the cup loads its members from, and
        /// returns rank and score, or zeros when the caller is not ranked.
        /// </summary>
        public static async ETTask<DData> CMD_G2CS_ZONE_DESTINYARENA_CUP_RANK(this ZoneDestinyArenaCupComponent self, DData args)
        {
            var guid = args.QueryLong("role");
            var rank = await Api.Rank.QueryAsync(1020, RadixHelper.UID(guid));
            if (rank != null)
            {
                return new DData("rank", rank.Rank, "score", rank.Score);
            }
            else
            {
                return new DData("rank", 0, "score", 0);
            }
        }

        /// <summary>
        /// Adds to each candidate's figure its member number, score, live vote count and
        /// popularity, which is the vote count times 100 (7 votes give 700). Candidates without a
        /// member record or a figure are skipped, so the array can be shorter than candidateNos.
        /// </summary>
        private static async ETTask<DData[]> ResolveVoteRoles(ZoneDestinyArenaCupComponent self, int round, int[] candidateNos)
        {
            if (candidateNos is null || candidateNos.Length == 0)
            {
                return Array.Empty<DData>();
            }

            var list = new List<DData>(candidateNos.Length);
            foreach (var no in candidateNos)
            {
                var member = self.Data.Members.GetMember(no);
                if (member is null)
                {
                    continue;
                }

                var role = await ResolveFigure(member.Guid);
                if (role is null)
                {
                    continue;
                }

                // Counts come from the in-memory VoteCounters, not from the stored VoteUsers.
                var voteCount = self.GetVoteCount(round, no);
                role.Set("no", member.No);
                role.Set("score", member.Score);
                role.Set("voteCount", voteCount);
                role.Set("popularity", voteCount * 100);

                list.Add(role);
            }
            
            return list.ToArray();
        }

        /// <summary>
        /// Loads the persisted cup data, then rebuilds the in-memory vote counters from the stored
        /// votes so vote counts survive a restart.
        /// </summary>
        public static async ETTask Init(this ZoneDestinyArenaCupComponent self)
        {
            self.Data = await GameplayDomain.Create<ZoneDestinyArenaCup>();
            self.RebuildVoteCounters();
        }

        /// <summary>
        /// Only the timer is disposed and cleared; Data is left as it is.
        /// </summary>
        public static async ETTask Unload(this ZoneDestinyArenaCupComponent self)
        {
            self.Timer?.Dispose();
            self.Timer = null;
        }

        /// <summary>
        /// Recreates the season timer from the stored start time when a season was created and has
        /// not reached Finish; a version of 0 means no season was created.
        /// </summary>
        public static void Ready(this ZoneDestinyArenaCupComponent self)
        {
            if (self.Data.Profile.Version > 0 && self.Data.Profile.State != ZoneDestinyArenaCupState.Finish)
            {
                self.CreateTimer(self.Data.Profile.Version);
            }
        }

        /// <summary>
        /// Clears all cup data and the in-memory counters, sends CupReset to every dist and drops
        /// the timer, so no season runs until TryCreateByDestinyArena creates one.
        /// </summary>
        public static async ETTask Reset(this ZoneDestinyArenaCupComponent self)
        {
            self.Data.Profile.Clear();
            self.Data.Members.Clear();
            self.Data.VoteUsers.Clear();
            self.Data.VoteMatches.Clear();
            self.VoteCounters.Clear();

            Api.Zone.PostDists((ushort)ZoneProto.CupReset, DData.Empty);

            self.Timer?.Dispose();
            self.Timer = null;
            self.Trace("重置数据完成");
        }

        /// <summary>
        /// Starts a cup at the given time unless a timer exists whose state is not Finish. State 0
        /// is stored so the profile shows a fresh season until the timer's first state runs.
        /// </summary>
        public static void TryCreateByDestinyArena(this ZoneDestinyArenaCupComponent self, long startTime)
        {
            if (self.Timer is not null && self.Timer.State != ZoneDestinyArenaCupState.Finish)
            {
                self.Trace("已有进行中的Cup，忽略新的创建请求：" + DateMgr.Game.GetTimeDesc(startTime));
                return;
            }

            self.Data.Profile.Version = startTime;
            self.Data.Profile.State = 0;
            self.Trace("由DestinyArena创建Cup，开始时间：" + DateMgr.Game.GetTimeDesc(startTime));

            self.CreateTimer(startTime);
        }

        /// <summary>
        /// Timer callback: runs the handler for the current state, and treats any other state that
        /// IsDone accepts as a per-round reveal. The state is written to the profile only after the
        /// handler completes, so a handler that throws leaves the previous state stored.
        /// </summary>
        private static async ETTask OnTimer(this ZoneDestinyArenaCupComponent self, ChainTimer timer)
        {
            var state = self.Timer.State;
            switch (state)
            {
                case ZoneDestinyArenaCupState.Begin:
                    await self.OnSeasonBegin(timer);
                    break;
                case ZoneDestinyArenaCupState.FinalRace:
                    await self.OnFinalRace(timer);
                    break;
                case ZoneDestinyArenaCupState.Finish:
                    await self.OnSeasonFinish(timer);
                    break;
                default:
                    if (ZoneDestinyArenaCupState.IsDone(state))
                    {
                        await self.OnRaceDone(timer);
                    }
                    break;
            }

            self.Data.Profile.State = state;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void Trace(this ZoneDestinyArenaCupComponent self, string message)
        {
            // Prefixes log lines with the cup type and the season start; before a timer exists it
            // falls back to the stored profile version.
            var timeDesc = self.Timer?.StartTimeDesc ?? DateMgr.Game.GetTimeDesc(self.Data.Profile.Version);
            Log.Event($"[{nameof(ZoneDestinyArenaCup)}({timeDesc})] {message}");
        }

        /// <summary>
        /// Season start: wipes previous data and records the new state and start time. When the
        /// zone is working, it loads up to 64 real players from the ranking at the current
        /// DestinyArena version, plus that ranking's total count. With members present it builds
        /// the eight groups and the vote round, then pushes the summary to all dists.
        /// </summary>
        private static async ETTask OnSeasonBegin(this ZoneDestinyArenaCupComponent self, ChainTimer timer)
        {
            self.Trace("开始新赛季");

            var data = self.Data;
            data.Profile.Clear();
            data.Members.Clear();
            data.VoteUsers.Clear();
            data.VoteMatches.Clear();
            self.VoteCounters.Clear();

            data.Profile.State = timer.State;
            data.Profile.Version = timer.StartTime;

            if (self.IsWorking())
            {
                var rankDate = SingleComponent<ZoneDestinyArenaComponent>.Instance.Data.Profile.Version;
                await self.LoadFromDestinyArena(rankDate);

                // LastNumber is sent to dists as "last" by SyncRemote.
                data.Profile.LastNumber = await Api.Rank.CountAsync(1020, rankDate);
            }

            // Groups and the vote are built only when at least one member was loaded.
            if (!data.IsEmpty)
            {
                self.BuildFinalGroups();
                self.BuildVoteCandidates();
            }            

            self.SyncRemote();
        }

        /// <summary>
        /// Season end: takes the grand final's top three and posts their rank rewards. It then
        /// stores the top three on round 1's vote match and mails each round-1 voter the bonus set
        /// for how many of their picks are among the top three. With no top three nothing is
        /// settled.
        /// </summary>
        private static async ETTask OnSeasonFinish(this ZoneDestinyArenaCupComponent self, ChainTimer timer)
        {
            self.Trace("开始赛季结算");

            var top3 = self.ResolveTop3();
            if (top3.Length == 0)
            {
                self.Trace("赛季前三为空，跳过名次与竞猜奖励结算");
                await ETTask.CompletedTask;
                return;
            }

            // Rank rewards are posted before vote settlement and use the timer node's time.
            await self.BalanceTopThreeRankRewards(top3, timer.GetNodeTime());

            // Only round 1 is settled, which is also the only round BuildVoteCandidates creates.
            for (var round = 1; round <= 1; round++)
            {
                var match = self.Data.VoteMatches.GetMatch(round);
                if (match is null)
                {
                    continue;
                }

                // Storing the top three here makes VOTE_MATCH and LOAD_GROUPS return it.
                match.Top3Nos = top3;
                self.Trace("赛季前三结算结果：[" + string.Join(",", top3) + "]");

                var voteUsers = self.Data.VoteUsers;
                if (voteUsers.Count <= 0)
                {
                    continue;
                }
                self.Trace($"开始结算竞猜，共{voteUsers.Count}人");

                // E.g. a top three of [12,3,40] and picks [3,7,40] give 2 hits, so the config for
                // vote count 2 decides the bonus; no config or an empty bonus list sends no mail.
                var set = new HashSet<int>(top3.Where(v => v > 0));

                foreach (var key in voteUsers.Keys)
                {
                    // Keys also carry the round; keys for other rounds, or keys whose round cannot
                    // be parsed (round 0), are skipped.
                    if (GetVoteUserRound(key) != round)
                    {
                        continue;
                    }

                    var values = voteUsers.GetVote(key);
                    var targets = values.Item1;
                    if (targets is null || targets.Length == 0)
                    {
                        continue;
                    }

                    var bullseye = 0;
                    foreach (var target in targets)
                    {
                        if (set.Contains(target))
                        {
                            bullseye++;
                        }
                    }

                    var config = ZoneDestinyArenaCupVoteConfigCategory.Instance?.GetByVoteCount(bullseye);
                    var bonuses = config?.GetBonusInfos();
                    if (bonuses is not null && bonuses.Count > 0)
                    {
                        // The mail goes to the guid recovered by cutting the key at its last
                        // separator.
                        var guid = GetVoteUserGuid(key);
                        MailComponentSystem.Post(Mail.Personal.Create(
                            Mail_ZoneDestinyArenaCupVoteTitle,
                            Mail.Localize("Mail_ZoneDestinyArenaCupVoteContent", round, bullseye))
                            .SetAttach(bonuses, "铁域争锋"), guid);
                    }
                }
            }

            self.Trace("赛季结束");
            await ETTask.CompletedTask;
        }

        /// <summary>
        /// The title is localized once when the type initializes and is reused for every vote mail.
        /// </summary>
        private static readonly string Mail_ZoneDestinyArenaCupVoteTitle = Mail.Localize("Mail_ZoneDestinyArenaCupVoteTitle");

        /// <summary>
        /// Seeds the eight groups from the ranked members, at most 64. All group arrays are first
        /// set to empty ones, so groups without entrants still exist. The top eight by rank score
        /// each head their own group at SlotOrder[0]. The rest are shuffled and dealt in chunks of
        /// eight, each chunk taking the next SlotOrder slot across groups 0..7. Afterwards all
        /// opponents are cleared and the first-round pairs are published.
        /// </summary>
        private static void BuildFinalGroups(this ZoneDestinyArenaCupComponent self)
        {
            var profile = self.Data.Profile;
            var members = self.Data.Members;

            members.RefreshRank();

            self.Trace($"开始构建淘汰赛分组，共{members.Ranks.Count}名选手");

            for (var group = 0; group < 8; group++)
            {
                // Each group array has 15 slots: 0..7 hold the eight first-round entrants, 8..11
                // the round-one winners, 12..13 the round-two winners, and 14 the group winner.
                // A pair's result slot is the one s_PlayerIndex lists for its first entrant slot.
                var array = new int[15];
                profile.SetFinalGroup(group, array);
            }

            // E.g. with 20 members, members 1..8 head groups 0..7; the other 12 are shuffled, the
            // first 8 fill SlotOrder[1] of groups 0..7, and the last 4 fill SlotOrder[2] of groups
            // 0..3, leaving all other slots at 0 as byes.
            var list = members.Ranks.Take(64).ToList();
            var num = list.Count;
            var index = 0;
            // index moves on to 1 here, so the dealt chunks start at SlotOrder[1].
            var slot = ZoneDestinyArenaCupConfig.SlotOrder[index++];
            for (var i = 0; i < Math.Min(8, num); i++)
            {
                // This new array replaces the empty one set above for group i, and each entrant's
                // win streak starts at 0.
                var array = new int[15];
                var member = list[i];
                member.WinTimes = 0;
                member.Score += 200; // 进入决赛送积分
                array[slot] = member.No;
                profile.SetFinalGroup(i, array);
            }

            if (num > 8)
            {
                list = list.Skip(8).Take(56).ToList();
                // Only places 9..64 are shuffled; the top eight keep their group order.
                RandomX.I.Disorder(list);
                for (var i = 0; i < list.Count;)
                {
                    slot = ZoneDestinyArenaCupConfig.SlotOrder[index++];
                    for (var j = 0; j < 8 && i < list.Count; j++)
                    {
                        var member = list[i++];
                        member.WinTimes = 0;
                        member.Score += 200; // 进入决赛送积分
                        profile.SetFinalGroupSlot(j, slot, member.No);                        
                    }
                }
            }

            // Opponents are reset for every member, including any not placed in a group.
            foreach (ZoneDestinyArenaCupMember member in members.Values)
            {
                member.Opponent = 0; // 由于需要重置比赛，数据相应的清空重算
            }
            // Publishes the first-round pairs (slots 0..7) of all eight groups.
            self.RefreshFinalOpponent(0, 8);
            self.Trace("淘汰赛分组完成，已生成首轮对手");
        }

        /// <summary>
        /// Opens vote round 1 with the numbers of the top 64 ranked members as candidates (p9) and
        /// an empty top three (p10), and records index 1 for round 1 in the profile's vote index
        /// array.
        /// </summary>
        private static void BuildVoteCandidates(this ZoneDestinyArenaCupComponent self)
        {
            var candidates = self.Data.Members.Ranks.Take(64).Select(m => m.No).ToArray();
            for (var i = 1; i <= 1; i++)
            {
                self.Data.VoteMatches.AddMatch(i, new DData("p9", candidates, "p10", Array.Empty<int>()));
                self.Data.Profile.SetVoteIndex(i, i);
            }

            self.Trace($"竞猜候选列表已生成，共{candidates.Length}名选手");
        }

        /// <summary>
        /// 赛程中的比赛部分，已经有了分组，需加载角色信息进行比赛
        /// </summary>
        private static async ETTask OnFinalRace(this ZoneDestinyArenaCupComponent self, ChainTimer timer)
        {
            // Fights all three rounds of every group and the whole grand final in this one call,
            // writing each winner into its result slot; OnRaceDone later reads those slots one
            // round at a time. Group winners are seeded into the final. The best four by rank
            // score take random places among SlotOrder[0..3], with the second kept off the slot
            // SemifinalSlotMap gives for the first's slot. The others are shuffled into
            // SlotOrder[4..].
            self.Trace("开始晋级赛匹配");

            if (self.Data.IsEmpty)
            {
                self.Trace("参赛选手为0人");
                return; // 没有竞赛
            }

            self.Trace("同步晋级赛选手队伍数据");
            // Teams are reloaded just before fighting, so battles use current teams rather than
            // any set through UPDATE_TEAM.
            await self.LoadMembersTeam(); // 获取战斗队伍
            self.Trace("晋级赛选手队伍数据同步完成");

            var time = timer.StartTime;
            for (int i = 0; i < 8; i++)
            {
                self.Trace($"进行第{i + 1}小组第1轮战斗");
                // Rounds must run in this order because each reads the previous round's result
                // slots: 0..7 write 8..11, 8..11 write 12..13, and 12..13 write 14.
                await self.DoFinalMatch(i, 0, 8, time);
                self.Trace($"进行第{i + 1}小组第2轮战斗");
                await self.DoFinalMatch(i, 8, 4, time);
                self.Trace($"进行第{i + 1}小组第3轮战斗");
                await self.DoFinalMatch(i, 12, 2, time);
            }

            var profile = self.Data.Profile;
            // Slot 14 holds each group's winner; groups without a winner add nothing, so fewer
            // than eight players may reach the final.
            var list = new List<int>(8);
            for (var i = 0; i < 8; i++)
            {
                var winner = profile.GetFinalGroupSlot(i, 14);
                if (winner > 0)
                {
                    list.Add(winner);
                }
            }
            // Ranks is narrowed to the group winners in rank-score order, so ranks[0] is the
            // highest-scoring winner.
            self.Data.Members.RefreshRank(list);

            var ranks = self.Data.Members.Ranks;
            // Grand final slots: 0..7 entrants, 8..11 first-round winners, 12..13 semifinal
            // winners, 14 champion, 15..16 semifinal losers, 17 third-place winner.
            var array = new int[18];
            if (ranks.Count > 0)
            {
                var count = Math.Min(ranks.Count, 4);
                var slots = new List<int>();
                for (var i = 0; i < count; i++)
                {
                    slots.Add(ZoneDestinyArenaCupConfig.SlotOrder[i]);
                }

                // E.g. with four winners, the best takes one of SlotOrder[0..3] at random; the
                // second draws from the others minus the mapped slot, which is then put back for
                // the third and fourth.
                var pick = RandomX.I.Next(slots.Count);
                var first = slots[pick];
                slots.RemoveAt(pick);
                array[first] = ranks[0].No;
                for (var i = 1; i < count; i++)
                {
                    var reserved = -1;
                    if (i == 1 && RandomX.I.Next(100) < 100)
                    {
                        reserved = ZoneDestinyArenaCupConfig.SemifinalSlotMap[first];
                        slots.Remove(reserved);
                    }

                    pick = RandomX.I.Next(slots.Count);
                    array[slots[pick]] = ranks[i].No;
                    slots.RemoveAt(pick);
                    if (reserved >= 0)
                    {
                        slots.Add(reserved);
                    }
                }
                // Winners beyond the fourth are shuffled among themselves and placed in order from
                // SlotOrder[4].
                if (ranks.Count > 4)
                {
                    RandomX.I.Disorder(ranks, 4, ranks.Count - 4);
                    for (var i = 4; i < ranks.Count; i++)
                    {
                        array[ZoneDestinyArenaCupConfig.SlotOrder[i]] = ranks[i].No;
                    }
                }
            }
            // Stored before fighting, because DoFinalMatch reads the seeded entrants from the
            // profile.
            profile.SetFinalGroup(8, array);

            self.Trace("进行总决赛第1轮战斗");
            await self.DoFinalMatch(8, 0, 8, time);
            self.Trace("进行总决赛第2轮第一组战斗");
            // The semifinals are fought as two single pairs, (8, 9) into 12 and (10, 11) into 13.
            await self.DoFinalMatch(8, 8, 9, 12, time);
            self.Trace("进行总决赛第2轮第二组战斗");
            await self.DoFinalMatch(8, 10, 11, 13, time);
            // E.g. if slot 8's member won the semifinal into slot 12, slot 9's member goes to slot
            // 15.
            array[15] = array[8] == array[12] ? array[9] : array[8]; // 根据第2轮决赛情况决定谁进入季军赛
            array[16] = array[10] == array[13] ? array[11] : array[10]; // 根据第2轮决赛情况决定谁进入季军赛
            self.Trace("进行季军赛战斗");
            // The third-place match (15 against 16) is stored in slot 17 and fought before the
            // final (12 against 13), whose winner goes to slot 14.
            await self.DoFinalMatch(8, 15, 16, 17, time);
            self.Trace("进行冠军赛战斗");
            await self.DoFinalMatch(8, 12, 13, 14, time);

            self.Trace("晋级赛匹配及战斗完成");
        }

        /// <summary>
        /// Reveal step for one finished round: settles scores from the winners OnFinalRace already
        /// wrote, clears the finished pairs' opponents and publishes the next pairs. Rounds 1..3
        /// are group rounds over all eight groups. Rounds 4..8 are the grand final's first round,
        /// two semifinals, third place and final, with extra win points of 100, 200, 200, 0 and
        /// 300.
        /// </summary>
        private static async ETTask OnRaceDone(this ZoneDestinyArenaCupComponent self, ChainTimer timer)
        {
            if (self.Data.IsEmpty) // 没有竞赛
            {
                return;
            }

            // The round comes from the timer state; rounds 1..3 are group rounds and higher rounds
            // belong to the grand final.
            var round = ZoneDestinyArenaCupState.GetFinalRound(timer.State);
            var members = self.Data.Members;
            self.Trace($"晋级赛第{round}轮已结束，结算积分");
            if (round <= 3)
            {
                for (var i = 0; i < 8; i++)
                {
                    var group = self.Data.Profile.GetFinalGroup(i);
                    switch (round)
                    {
                        case 1:
                            EndMatch(members, group, 0, 8); // 第1轮结算积分
                            self.ClearFinalOpponent(i, 0, 8);
                            self.Trace($"更新第{i + 1}小组第2轮对手信息");
                            self.RefreshFinalOpponent(i, 8, 4);
                            break;
                        case 2:
                            EndMatch(members, group, 8, 4); // 第2轮结算积分
                            self.ClearFinalOpponent(i, 8, 4);
                            self.Trace($"更新第{i + 1}小组第3轮对手信息");
                            self.RefreshFinalOpponent(i, 12, 2);
                            break;
                        case 3:
                            EndMatch(members, group, 12, 2); // 第3轮结算积分
                            self.ClearFinalOpponent(i, 12, 2);
                            self.Trace($"更新总决赛第1轮对手信息");
                            // After the third group round, the grand final's first-round pairs are
                            // published.
                            self.RefreshFinalOpponent(8, 0, 8);
                            break;
                        default:
                            break;
                    }
                }
            }
            else // 总决赛
            {
                var group = 8;
                var array = self.Data.Profile.GetFinalGroup(group);
                switch (round)
                {
                    case 4:
                        EndMatch(members, array, 0, 8, 100); // 总决赛第1轮 + 100积分
                        self.ClearFinalOpponent(group, 0, 8);
                        self.Trace($"更新总决赛第2轮第一组对手信息");
                        self.RefreshFinalOpponent(group, 8, 2);
                        break;
                    case 5:
                        EndMatch(members, array, 8, 2, 200); // 总决赛第2轮第一组 + 200积分
                        self.ClearFinalOpponent(group, 8, 2);
                        self.Trace($"更新总决赛第2轮第二组对手信息");
                        self.RefreshFinalOpponent(group, 10, 2);
                        break;
                    case 6:
                        EndMatch(members, array, 10, 2, 200); // 总决赛第2轮第二组 + 200积分
                        self.ClearFinalOpponent(group, 10, 2);
                        self.Trace($"更新季军赛对手信息");
                        self.RefreshFinalOpponent(group, 15, 2);
                        break;
                    case 7:
                        EndMatch(members, array, 15, 2); // 季军赛
                        self.ClearFinalOpponent(group, 15, 2);
                        self.Trace($"更新冠军赛对手信息");
                        self.RefreshFinalOpponent(group, 12, 2);
                        break;
                    case 8:
                        EndMatch(members, array, 12, 2, 300); // 冠军赛 + 300积分
                        self.ClearFinalOpponent(group, 12, 2);
                        self.Trace($"总决赛全部轮次结算完成");
                        break;
                }
            }
            await ETTask.CompletedTask;
        }

        /// <summary>
        /// Publishes the pairs in slots begin..begin+num of all eight groups.
        /// </summary>
        private static void RefreshFinalOpponent(this ZoneDestinyArenaCupComponent self, int begin, int num)
        {
            for (var group = 0; group < 8; group++)
            {
                RefreshFinalOpponent(self, group, begin, num);
            }
        }

        /// <summary>
        /// For each pair in the range, stores on both members the opponent, the pair's seed and the
        /// member's side (0 for the left slot, 1 for the right). Seeds count up from the range's
        /// result slot; e.g. group 1 with begin 8 gives (1 &lt;&lt; 6) | 12 = 76 and 77 for pairs
        /// (8,9) and (10,11). An empty side gets no record, and the other side gets opponent 0.
        /// </summary>
        private static void RefreshFinalOpponent(this ZoneDestinyArenaCupComponent self, int group, int begin, int num)
        {
            var array = self.Data.Profile.GetFinalGroup(group);
            if (array == null)
            {
                return;
            }

            var end = begin + num;
            // The first pair's seed uses the range's result slot, the same slot DoFinalMatch
            // writes that pair's winner to.
            var index = GetResultIndex(begin);
            var members = self.Data.Members;
            for (var i = begin; i < end; i += 2)
            {
                var lhsNo = array[i];
                var rhsNo = array[i + 1];
                var seed = BuildFinalSeed(group, index++);

                if (lhsNo > 0)
                {
                    members.GetMember(lhsNo).Opponent = EncodeOpponent(rhsNo, seed, 0);
                }

                if (rhsNo > 0)
                {
                    members.GetMember(rhsNo).Opponent = EncodeOpponent(lhsNo, seed, 1);
                }
            }
        }

        /// <summary>
        /// Sets Opponent to 0 for every occupied slot in the range, so MY_MATCH reports no match
        /// until the next pairs are published.
        /// </summary>
        private static void ClearFinalOpponent(this ZoneDestinyArenaCupComponent self, int group, int begin, int num)
        {
            var array = self.Data.Profile.GetFinalGroup(group);
            if (array == null)
            {
                return;
            }

            var end = begin + num;
            var members = self.Data.Members;
            for (var i = begin; i < end; i += 2)
            {
                var lhsNo = array[i];
                var rhsNo = array[i + 1];

                if (lhsNo > 0)
                {
                    members.GetMember(lhsNo).Opponent = 0;
                }

                if (rhsNo > 0)
                {
                    members.GetMember(rhsNo).Opponent = 0;
                }
            }
        }

        /// <summary>
        /// Fights each adjacent pair in slots begin..begin+num and writes the winners, in order, to
        /// the slots right after the range; e.g. begin 0 with num 8 writes slots 8..11. A pair with
        /// both sides empty leaves its result slot at 0, and a pair with one side missing moves the
        /// other side on without a battle.
        /// </summary>
        private static async ETTask DoFinalMatch(this ZoneDestinyArenaCupComponent self, int group, int begin, int num, long time)
        {
            var array = self.Data.Profile.GetFinalGroup(group);
            if (array == null)
            {
                return;
            }

            var end = begin + num;
            // Result slots follow the range directly, which matches GetResultIndex(begin) for each
            // range this method is called with.
            var index = begin + num;
            var members = self.Data.Members;
            for (var i = begin; i < end; i += 2)
            {
                var lhs = array[i];
                var rhs = array[i + 1];

                if (lhs == 0 && rhs == 0)
                {
                    index++;
                }
                else
                {
                    var member1 = members.GetMember(lhs);
                    var member2 = members.GetMember(rhs);
                    if (member2 == null) // 玩家信息为空，没有参战玩家，直接成为胜者
                    {
                        array[index++] = lhs;
                    }
                    else if (member1 == null) // 玩家信息为空，没有参战玩家，直接成为胜者
                    {
                        array[index++] = rhs;
                    }
                    else  // 开始战斗
                    {
                        // The seed is time plus (group << 6) | result slot, so each match in a
                        // season gets its own offset; e.g. group 8, slot 14 adds 526.
                        var seed = BuildFinalSeed(time, group, index);
                        array[index++] = await StartBattle(seed, member1.Team, member2.Team) ? lhs : rhs; // 战斗胜者进入晋级赛
                    }
                }
            }
        }

        /// <summary>
        /// Fights one pair named by slot and writes the winner to resultIndex; this is used for the
        /// grand final's later rounds, whose pairs do not sit next to their result slots.
        /// </summary>
        private static async ETTask DoFinalMatch(this ZoneDestinyArenaCupComponent self, int group, int lhsIndex, int rhsIndex, int resultIndex, long time)
        {
            var array = self.Data.Profile.GetFinalGroup(group);
            if (array == null)
            {
                return;
            }

            var lhs = array[lhsIndex];
            var rhs = array[rhsIndex];
            if (lhs == 0 && rhs == 0) // 玩家信息为空，没有参战玩家
            {
                return;
            }

            var members = self.Data.Members;
            var member1 = members.GetMember(lhs);
            var member2 = members.GetMember(rhs);
            if (member2 == null)  // 玩家信息为空，没有参战玩家，直接成为胜者
            {
                array[resultIndex] = lhs;
                return;
            }
            if (member1 == null) // 玩家信息为空，没有参战玩家，直接成为胜者
            {
                array[resultIndex] = rhs;
                return;
            }

            // 开始战斗
            var seed = BuildFinalSeed(time, group, resultIndex);

            // 胜利者
            array[resultIndex] = await StartBattle(seed, member1.Team, member2.Team) ? lhs : rhs;
        }

        /// <summary>
        /// A team holding p1 is a three-team snapshot from LoadMemberTeam, and then the match is
        /// best of three. Each bout uses seed+1..seed+3 and the matching p team, and team1 wins
        /// with two or more bouts. Otherwise the teams fight once with the seed as given.
        /// </summary>
        private static async ETTask<bool> StartBattle(long seed, DData team1, DData team2)
        {
            if (team1?.QueryData("p1") is not null || team2?.QueryData("p1") is not null)
            {
                var win = 0;
                for (var i = 1; i <= 3; i++)
                {
                    var data1 = team1?.QueryData($"p{i}");
                    var data2 = team2?.QueryData($"p{i}");


                    // A bout where one side lacks that p team goes to the side that has one, or to
                    // team2 if both lack it.
                    if (await StartSingleBattle(seed + i, data1, data2))
                    {
                        win++;
                    }
                }
                return win >= 2;
            }
            else
            {
                return await StartSingleBattle(seed, team1, team2);
            }
        }

        /// <summary>
        /// Asks the battle service to fight team1 against team2 and returns whether team1 won,
        /// trying at most twice. When both tries fail or the call throws, it falls back to
        /// comparing team power, where a tie goes to team1.
        /// </summary>
        private static async ETTask<bool> StartSingleBattle(long seed, DData team1, DData team2)
        {
            if (team1 == null || team2 == null)
            {
                return team1 != null && team2 == null;
            }

            // retry-- > 0 runs the loop body for retry values 2 and 1, so there are two tries.
            var retry = 2;
            try
            {
                while (retry-- > 0)
                {
                    var data = new DData("seed", seed, "team", team1, "eteam", team2);
                    var response = await BattleHelper.QueryBattle(BattleType.ZoneDestinyArenaCup, data); // 发起战斗
                    if (response != null && ErrType.IsSuccess(response)) // 返回战斗结果
                    {
                        var report = response.QueryData("logDb");
                        return report.QueryBoolean("iswin");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }

            // 服务器顶不住了，自动结算                        
            return ComparePower(team1, team2);
        }

        /// <summary>
        /// Power comparison used when no battle result is available: a missing team2 gives team1
        /// the win, a missing team1 gives it to team2, and equal power favours team1.
        /// </summary>
        private static bool ComparePower(DData team1, DData team2)
        {
            if (team2 == null)
            {
                return true;
            }

            if (team1 == null)
            {
                return false;
            }

            var p1 = GetTeamPower(team1);
            var p2 = GetTeamPower(team2);

            return p1 >= p2;
        }

        /// <summary>
        /// Reads "Power" from the team's nested "team" data when present, else from the data
        /// itself; a null team counts as 0.
        /// </summary>
        private static long GetTeamPower(DData team)
        {
            if (team == null)
            {
                return 0;
            }

            var t = team.QueryData("team") ?? team;
            return t.QueryLong("Power");
        }

        /// <summary>
        /// Loads cup members from rank 1020 at the given date, reading up to RankCapacity records
        /// in rank order and keeping the first 64 that pass IsRealDestinyArenaCupMember. Each kept
        /// player is added with its running position 1..64 and 1000; skipped robots do not use up a
        /// position.
        /// </summary>
        public static async ETTask LoadFromDestinyArena(this ZoneDestinyArenaCupComponent self, long date)
        {
            var data = await Api.Rank.QueryRecordsAsync(1020, 1, DestinyArenaConfig.RankCapacity, date);
            if (data != null)
            {
                var members = self.Data.Members;
                var rank = 1;
                foreach (var record in data)
                {
                    if (IsRealDestinyArenaCupMember(record))
                    {
                        members.AddMember(record.Guid, rank++, 1000);
                        // rank has already moved past the 64th add, so the loop stops at exactly
                        // 64 members.
                        if (rank > 64)
                            break;
                    }
                }

                members.RefreshMembers();
                members.RefreshRank();
            }

            self.Trace($"加载参赛选手，共{self.Data.Members.Count}人");
        }

        /// <summary>
        /// Fetches every member's teams concurrently through one MultiTask and waits for all of
        /// them before returning; an empty member set does nothing.
        /// </summary>
        public static async ETTask LoadMembersTeam(this ZoneDestinyArenaCupComponent self)
        {
            if (self.Data.Members.Count <= 0)
                return;

            using (var task = MultiTask.Create())
            {
                foreach (ZoneDestinyArenaCupMember member in self.Data.Members.Values)
                {
                    task.Add(self.LoadMemberTeam(member));
                }
                await task.Run();
            }
            self.Trace($"队伍数据加载完成，共{self.Data.Members.Count}人");
        }

        /// <summary>
        /// Fetches the member's three cup teams one after another and stores them together as the
        /// p1..p3 snapshot that StartBattle recognizes.
        /// </summary>
        public static async ETTask LoadMemberTeam(this ZoneDestinyArenaCupComponent self, ZoneDestinyArenaCupMember member)
        {
            var team = await Api.Player.GetTeamAsync(member.Guid, TeamType.ZoneDestinyArenaCup);
            var team2 = await Api.Player.GetTeamAsync(member.Guid, TeamType.ZoneDestinyArenaCup2);
            var team3 = await Api.Player.GetTeamAsync(member.Guid, TeamType.ZoneDestinyArenaCup3);

            member.Team = BuildDestinyArenaCupTeamSnapshot(team, team2, team3);
        }

        /// <summary>
        /// Stores the voter's picks for a round under the guid#round key, then removes the old
        /// picks from the live counters and adds the new ones, so counts match what is stored. E.g.
        /// changing [4,7] to [7,9] leaves 7 at its count and moves one vote from 4 to 9.
        /// </summary>
        public static void SetVote(this ZoneDestinyArenaCupComponent self, string guid, int round, int[] targets, int num)
        {
            var key = BuildVoteUserKey(guid, round);
            // The old picks are read before the write so that the subtraction uses what was
            // stored.
            var oldTargets = self.Data.VoteUsers.GetVote(key).Item1;
            var newTargets = targets ?? Array.Empty<int>();
            self.Data.VoteUsers.SetVote(key, newTargets, num);

            // ApplyVoteCounterDelta ignores null or empty arrays, so a first vote only adds.
            self.ApplyVoteCounterDelta(round, oldTargets, -1);
            self.ApplyVoteCounterDelta(round, newTargets, 1);
        }

        /// <summary>
        /// Recounts votes from the stored VoteUsers into VoteCounters; keys whose round cannot be
        /// parsed (round 0) are ignored.
        /// </summary>
        private static void RebuildVoteCounters(this ZoneDestinyArenaCupComponent self)
        {
            self.VoteCounters.Clear();

            var voteUsers = self.Data?.VoteUsers;
            if (voteUsers is null || voteUsers.Count <= 0)
            {
                return;
            }

            foreach (var key in voteUsers.Keys)
            {
                var round = GetVoteUserRound(key);
                if (round <= 0)
                {
                    continue;
                }

                var vote = voteUsers.GetVote(key);
                self.ApplyVoteCounterDelta(round, vote.Item1, 1);
            }
        }

        /// <summary>
        /// Adds delta to the count of each positive target in the round. A count that reaches 0 or
        /// less is removed, and a round left with no counts is removed too, so an absent entry
        /// means zero votes. E.g. round 1 holding {4:1} and given -1 for [4] loses both entry 4 and
        /// round 1.
        /// </summary>
        private static void ApplyVoteCounterDelta(this ZoneDestinyArenaCupComponent self, int round, int[] targets, int delta)
        {
            if (round <= 0 || targets is null || targets.Length == 0 || delta == 0)
            {
                return;
            }

            // A round without counters is created only when adding; subtracting from it does
            // nothing.
            if (!self.VoteCounters.TryGetValue(round, out var counters))
            {
                if (delta < 0)
                {
                    return;
                }

                counters = new Dictionary<int, int>();
                self.VoteCounters[round] = counters;
            }

            foreach (var target in targets)
            {
                if (target <= 0)
                {
                    continue;
                }

                counters.TryGetValue(target, out var value);
                value += delta;
                if (value <= 0)
                {
                    counters.Remove(target);
                }
                else
                {
                    counters[target] = value;
                }
            }

            if (counters.Count == 0)
            {
                self.VoteCounters.Remove(round);
            }
        }

        /// <summary>
        /// 竞猜计数不写入持久化竞赛数据；当前轮次尚未生成候选或选手未被投票时均返回0票。
        /// </summary>
        public static int GetVoteCount(this ZoneDestinyArenaCupComponent self, int round, int targetNo)
        {
            if (round <= 0 || targetNo <= 0)
            {
                return 0;
            }

            return self.VoteCounters.TryGetValue(round, out var counters)
                && counters.TryGetValue(targetNo, out var value)
                ? value
                : 0;
        }

        /// <summary>
        /// 写入时用分隔符分开玩家guid和竞猜轮次，保证查询时可以分别还原正确的两个值。
        /// </summary>
        private static string BuildVoteUserKey(string guid, int round)
        {
            // E.g. guid "g" and round 2 give "g#2".
            return $"{guid}{VoteUserRoundSeparator}{round}";
        }

        /// <summary>
        /// 读取竞猜人列表时还原真正的玩家guid
        /// </summary>
        private static string GetVoteUserGuid(string key)
        {
            // A key with no separator, or one that starts with it, comes back unchanged.
            var index = key?.LastIndexOf(VoteUserRoundSeparator) ?? -1;
            if (index <= 0)
            {
                return key;
            }

            return key.Substring(0, index);
        }

        /// <summary>
        /// 读取竞猜人列表时还原真正的竞猜轮次
        /// </summary>
        private static int GetVoteUserRound(string key)
        {
            // Returns 0 when there is no separator, nothing after it, or a tail that is not an
            // integer; e.g. "g#" and "g#x" both give 0.
            var index = key?.LastIndexOf(VoteUserRoundSeparator) ?? -1;
            if (index < 0 || index + 1 >= key.Length)
            {
                return 0;
            }

            if (!int.TryParse(key.Substring(index + 1), out var round))
            {
                return 0;
            }

            return round;
        }

        /// <summary>
        /// Fills the rank-1021 board for this season's start time with the top three, scoring them
        /// (count + 1 - rank) &lt;&lt; 10: with three names that is 3072, 2048 and 1024, and with
        /// two it is 2048 and 1024. It then settles that board at the given node time. Members
        /// missing from the container are skipped.
        /// </summary>
        private static async ETTask BalanceTopThreeRankRewards(this ZoneDestinyArenaCupComponent self, int[] top3, long time)
        {
            if (top3 is null || top3.Length == 0)
            {
                await ETTask.CompletedTask;
                return;
            }

            var rankDate = self.Timer.StartTime;
            await Api.Rank.DropAsync(1021, rankDate);
            for (var i = 0; i < Math.Min(3, top3.Length); i++) // 送前3名
            {
                var member = self.Data.Members.GetMember(top3[i]);
                if (member is not null)
                {
                    var rank = i + 1;
                    await Api.Rank.TryInsertAsync(1021, member.Guid, (top3.Length + 1L - rank) << 10, rankDate, rankDate + rank);
                }
            }
            await Api.Rank.BalanceRankAsync(1021, rankDate, time, 0);
        }

        /// <summary>
        /// Single-pick overload for the round derived from the current timer state; the target is
        /// not normalized, so a target of 0 is stored but never counted.
        /// </summary>
        public static void SetVote(this ZoneDestinyArenaCupComponent self, string guid, int target, int num)
        {
            self.SetVote(guid, ZoneDestinyArenaCupState.GetVoteRound(self.Timer.State), new[] { target }, num);
        }

        /// <summary>
        /// Sends the season start time, member count and LastNumber to one dist when dist is
        /// positive, else to all dists; it does nothing unless IsWorking and the data is loaded.
        /// </summary>
        public static void SyncRemote(this ZoneDestinyArenaCupComponent self, int dist = 0)
        {
            if (!self.IsWorking() || self.Data?.Members is null || self.Data.Profile is null)
            {
                return;
            }

            var args = new DData("version", self.Timer.StartTime, "num", self.Data.Members.Count, "last", self.Data.Profile.LastNumber);
            if (dist > 0)
            {
                Api.Zone.PostDist(dist, (ushort)ZoneProto.Cup, args);
            }
            else
            {
                Api.Zone.PostDists((ushort)ZoneProto.Cup, args);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long GetRankScore(this ZoneDestinyArenaCupMember self)
        {
            // E.g. score 1200 and number 3 give 1200 × 1024 + 61 = 1228861, so higher scores rank
            // first and equal scores go to the smaller number, as long as numbers stay within
            // 1..64.
            return (self.Score << 10) + (64 - self.No); // 小的排前面，所以优先级1024
        }

        /// <summary>
        /// Accepts a record only when it has a non-empty guid that is not "robot" and that neither
        /// DestinyArena nor CastlePeak treats as a robot.
        /// </summary>
        private static bool IsRealDestinyArenaCupMember(IRankEntry record)
        {
            return record is not null
                && !string.IsNullOrEmpty(record.Guid)
                && record.Guid != "robot"
                && !DestinyArenaConfig.IsDestinyArenaRobotGuid(record.Guid)
                && !CastlePeakConfig.IsRobot(RadixHelper.UID(record.Guid));
        }

        /// <summary>
        /// Each of the three teams is taken from its "team" field when it has one; a missing team
        /// becomes a null entry, which StartBattle counts as a lost bout for that side.
        /// </summary>
        private static DData BuildDestinyArenaCupTeamSnapshot(DData team1, DData team2, DData team3)
        {
            return new DData(
                "p1", team1?.QueryData("team") ?? team1,
                "p2", team2?.QueryData("team") ?? team2,
                "p3", team3?.QueryData("team") ?? team3);
        }

        /// <summary>
        /// Rebuilds Ranks from all members, sorted by GetRankScore from highest to lowest.
        /// </summary>
        public static void RefreshRank(this ZoneDestinyArenaCupMemberContainer self)
        {
            self.Ranks.Clear();
            foreach (ZoneDestinyArenaCupMember member in self.Values)
            {
                self.Ranks.Add(member);
            }

            self.Ranks.SortQ(v => (ulong)v.GetRankScore(), false); // 名次从高到低
        }

        /// <summary>
        /// Same order, but only for the given numbers; numbers without a member are skipped.
        /// </summary>
        public static void RefreshRank(this ZoneDestinyArenaCupMemberContainer self, List<int> members)
        {
            self.Ranks.Clear();
            foreach (var no in members)
            {
                var member = self.GetMember(no);
                if (member is not null)
                {
                    self.Ranks.Add(member);
                }
            }

            self.Ranks.SortQ(v => (ulong)v.GetRankScore(), false); // 名次从高到低
        }

        /// <summary>
        /// Reads the podium from the grand final array: first from slot 14, second as the final's
        /// loser between slots 12 and 13, third from slot 17. Zeros from byes and repeated numbers
        /// are dropped, so fewer than three may come back; a missing array, or one shorter than 18
        /// slots, gives none.
        /// </summary>
        private static int[] ResolveTop3(this ZoneDestinyArenaCupComponent self)
        {
            var group = self.Data.Profile.GetFinalGroup(8);
            if (group is null || group.Length < 18)
            {
                return Array.Empty<int>();
            }

            var first = group[14];
            // If slot 14 holds the slot-12 winner, the runner-up is in slot 13, else in slot 12.
            var second = first == group[12] ? group[13] : group[12];
            var third = group[17];
            return new[] { first, second, third }.Where(v => v > 0).Distinct().ToArray();
        }

        /// <summary>
        /// Maps a result slot to the pair that fed it, e.g. 12 gives (8, 9) and 17 gives (15, 16);
        /// unlisted slots give (0, 0).
        /// </summary>
        private static (int lhs, int rhs) GetMatchPlayers(int group, int index)
        {
            if (!s_PlayerIndex.TryGetValue(index, out var lhs))
            {
                return (0, 0);
            }

            return (lhs, lhs + 1);
        }

        /// <summary>
        /// The result slot of the pair that starts at begin, the slot whose entrants s_PlayerIndex
        /// lists from begin: the semifinal pairs (8, 9) and (10, 11) settle into 12 and 13, where
        /// DoFinalMatch writes their winners.
        /// </summary>
        private static int GetResultIndex(int begin)
        {
            // First throws when no entry maps to begin; every begin passed in this class (0, 8,
            // 10, 12, 15) is listed.
            return s_PlayerIndex.First(kv => kv.Value == begin).Key;
        }

        /// <summary>
        /// Short profile (name, icon, frame, level) for match views; null for an empty guid or an
        /// unknown figure.
        /// </summary>
        private static async ETTask<DData> ResolveSimple(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            var figure = await Api.Figure.GetAsync(guid);
            if (figure is null)
            {
                return null;
            }

            return new DData(
                "name", figure.Query("n"),
                "icon", figure.Query("ic"),
                "frame", figure.Query("hf"),
                "level", figure.Query("lv"));
        }

        /// <summary>
        /// Fuller profile that adds guid, title, dist and power, used for vote and member lists;
        /// null for an empty guid or an unknown figure.
        /// </summary>
        private static async ETTask<DData> ResolveFigure(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            var figure = await Api.Figure.GetAsync(guid);
            return BuildFigure(guid, figure);
        }

        private static DData BuildFigure(string guid, DData figure)
        {
            if (figure is null)
            {
                return null;
            }

            return new DData(
                "guid", guid,
                "name", figure.Query("n"),
                "icon", figure.Query("ic"),
                "frame", figure.Query("hf"),
                "title", figure.Query("tl"),
                "level", figure.Query("lv"),
                "dist", figure.Query("dist"),
                "power", figure.Query("mpw"));
        }

        /// <summary>
        /// Writes value at position round - 1 of the profile's p6 array, creating an 8-entry array
        /// on first use, so round must be in 1..8.
        /// </summary>
        public static void SetVoteIndex(this ZoneDestinyArenaCupProfile self, int round, int value)
        {
            var array = self.GetIntArray("p6");
            array ??= new int[8];
            array[round - 1] = value;
            self.Set("p6", array);
        }

        /// <summary>
        /// Can return null before any vote index has been set.
        /// </summary>
        public static int[] GetVoteIndexArray(this ZoneDestinyArenaCupProfile self)
        {
            return self.GetIntArray("p6");
        }

        /// <summary>
        /// Logs a text bracket of every group and the grand final, showing each match as
        /// (left:right-&gt;winner) and skipping pairs where both sides are missing. The grand final
        /// is listed as first round, both semifinals, third place, then final. The header reads
        /// Timer, so a timer must exist.
        /// </summary>
        public static void PrintFinal(this ZoneDestinyArenaCupComponent self)
        {
            var profile = self.Data.Profile;
            var members = self.Data.Members;

            void Build(StringBuilder builder, ZoneDestinyArenaCupMemberContainer members, int[] array, int begin, int num, int indent)
            {
                if (array == null)
                {
                    builder.AppendLine("  暂未开始");
                    return;
                }

                var end = begin + num;
                var index = GetResultIndex(begin);
                for (int i = begin; i < end; i += 2)
                {
                    // Result slots are read in step with the pairs, starting from
                    // GetResultIndex(begin).
                    var winner = array[index++];
                    var member1 = members.GetMember(array[i]);
                    var member2 = members.GetMember(array[i + 1]);
                    if (member1 != null || member2 != null)
                    {
                        var node1 = member1 == null ? "空" : $"[{member1.No}]{member1.Guid}";
                        var node2 = member2 == null ? "空" : $"[{member2.No}]{member2.Guid}";
                        for (int k = 0; k < indent; k++)
                        {
                            builder.Append("  ");
                        }
                        // The winner is shown as the left side when it equals the left slot's
                        // number, else as the right side.
                        builder.AppendLine($"({node1}:{node2}->{(winner == array[i] ? node1 : node2)})");
                    }
                }
            }

            var builder = new StringBuilder();
            builder.AppendLine($"当前赛季{self.Timer.StartTimeDesc}");
            for (var i = 0; i < 8; i++)
            {
                builder.AppendLine($"第{i + 1}小组比赛结果：");
                Build(builder, members, profile.GetFinalGroup(i), 0, 8, 1);
                Build(builder, members, profile.GetFinalGroup(i), 8, 4, 2);
                Build(builder, members, profile.GetFinalGroup(i), 12, 2, 3);
            }
            {
                builder.AppendLine("总决赛比赛结果：");
                var group = 8;
                Build(builder, members, profile.GetFinalGroup(group), 0, 8, 1);
                Build(builder, members, profile.GetFinalGroup(group), 8, 2, 2);
                Build(builder, members, profile.GetFinalGroup(group), 10, 2, 2);
                Build(builder, members, profile.GetFinalGroup(group), 15, 2, 3);
                Build(builder, members, profile.GetFinalGroup(group), 12, 2, 3);
            }
            Log.Info(builder.ToString());
        }

        /// <summary>
        /// Settles points for each pair in slots begin..begin+num, reading the winners from the
        /// result slots that start at GetResultIndex(begin). A pair with both sides empty is
        /// skipped but still uses up a result slot. extraWinScore goes only to winners.
        /// </summary>
        internal static void EndMatch(ZoneDestinyArenaCupMemberContainer members, int[] array, int begin, int num, int extraWinScore = 0)
        {
            if (array == null)
            {
                return;
            }

            var end = begin + num;
            var index = GetResultIndex(begin);
            for (int i = begin; i < end; i += 2)
            {
                var node1No = array[i];
                var node2No = array[i + 1];
                if (node1No == 0 && node2No == 0)
                {
                    index++;
                    continue;
                }
                // E.g. with begin 0, pair (0,1) reads slot 8, pair (2,3) reads slot 9, and so on.
                var winNo = array[index++];
                SettleMember(members.GetMember(node1No), node1No == winNo, extraWinScore);
                SettleMember(members.GetMember(node2No), node2No == winNo, extraWinScore);
            }
        }

        /// <summary>
        /// A win adds 50 plus the current streak plus the extra and extends the streak; a loss
        /// takes 1 point and resets the streak. E.g. a second straight win in the grand final's
        /// first round (extra 100) adds 151.
        /// </summary>
        internal static void SettleMember(ZoneDestinyArenaCupMember member, bool isWin, int extraWinScore)
        {
            if (member == null)
            {
                return;
            }

            if (isWin)
            {
                member.Score += 50 + member.WinTimes + extraWinScore;
                member.WinTimes++;
            }
            else
            {
                member.Score -= 1;
                member.WinTimes = 0;
            }
        }

        /// <summary>
        /// Battle seed: time plus the group in bits 6 and up and the slot in bits 0..5; slots stay
        /// below 64 and groups below 9, so every match in a season gets its own offset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long BuildFinalSeed(long time, int group, int index)
        {
            return time + ((group << 6) | index);
        }

        /// <summary>
        /// The offset alone, which fits the 12 seed bits of EncodeOpponent: the largest, group 8
        /// slot 17, is 529.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int BuildFinalSeed(int group, int index)
        {
            return (group << 6) | index;
        }

        /// <summary>
        /// Packs opponent, side and seed into one int for MY_MATCH to unpack; e.g. opponent 5, side
        /// 1 and seed 137 give 45193.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int EncodeOpponent(int target, int seed, int side)
        {
            return (target << 13) | (side << 12) | seed;
        }

        /// <summary>
        /// The cup counts as working only when a timer exists and the zone API reports its start
        /// time as working.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsWorking(this ZoneDestinyArenaCupComponent self)
        {
            return self?.Timer != null && Api.Zone.IsWorking(self.Timer.StartTime);
        }

        /// <summary>
        /// Maps each result slot to the first of the two slots it settles: 8..11 from first-round
        /// pairs, 12 and 13 from the semifinal pairs (8, 9) and (10, 11), 14 from 12/13, and 17
        /// from the third-place pair 15/16.
        /// </summary>
        private static readonly Dictionary<int, int> s_PlayerIndex = new Dictionary<int, int>
        {
            { 8, 0 },
            { 9, 2 },
            { 10, 4 },
            { 11, 6 },
            { 12, 8 },
            { 13, 10 },
            { 14, 12 },
            { 17, 15 }
        };
    }
}
