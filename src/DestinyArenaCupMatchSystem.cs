/*
 * Game-server side of a cross-zone cup. DestinyArenaCupMatchComponent holds the cup Version, a
 * participant Number, a cached vote list and a chain timer. The timer's StartTime is also the cup
 * version sent with every zone request. Zone messages (SYNC_REMOTE, RESET) rewrite that state and
 * re-sync every online role. Client commands check the function unlock and validity, then forward
 * to the zone through Api.Zone.SendZone. Almost every path depends on Version matching the timer's
 * StartTime, so a new version must rebuild the timer before requests pass the IsValid checks.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using ETModel;

namespace ETHotfix
{
    public static partial class DestinyArenaCupMatchSystem
    {
        public static void Awake(this DestinyArenaCupMatchComponent self)
        {
            // Awake sets no cup state of its own; Version, Number and LastNumber arrive later in
            // SYNC_REMOTE.
            CreateTimer(self);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsValid(this DestinyArenaCupMatchComponent self)
        {
            // Both parts must hold. With Number 8 and Version equal to StartTime the check passes;
            // with Number 0 it fails even when the versions agree. The same Number > 0 test drives
            // CanJoin in Sync.
            return self.Number > 0 && self.Version == self.Timer.StartTime;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsVersionValid(this DestinyArenaCupMatchComponent self)
        {
            // Version-only check, used by Sync so that roles are still stamped, with CanJoin
            // false, while Number is 0.
            return self.Version == self.Timer.StartTime;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void Trace(this DestinyArenaCupMatchComponent self, string message)
        {
            // Every log line carries the timer's start description, so entries from different cup
            // versions can be told apart.
            Log.Info($"[ZoneDestinyArenaCupG({self.Timer.StartTimeDesc})] {message}");
        }

        static void OnTimer(this DestinyArenaCupMatchComponent self, ChainTimer timer)
        {
            // Timer ticks do nothing while the component is not valid, for example after Reset has
            // set Number to 0.
            if (!self.IsValid())
            {
                return;
            }

            // Only the Begin and Finish states act here; every other state passes through without
            // effect.
            switch (timer.State)
            {
                case ZoneDestinyArenaCupState.Begin:
                    self.OnStart();
                    break;
                case ZoneDestinyArenaCupState.Finish:
                    self.OnFinish();
                    break;
            }
        }

        private static void OnStart(this DestinyArenaCupMatchComponent self)
        {
            // Dropping the cache and zeroing the cookie makes the next UpdateVoteList fetch from
            // the zone.
            self.VoteList = null;
            self.VoteCookie = 0;
            BulletChatComponentSystem.Cleanup(SingleComponent<BulletChatComponent>.Instance, 3);
        }

        static void OnFinish(this DestinyArenaCupMatchComponent self)
        {
            self.Trace("赛季结束");
            // Bullet chat is cleared with the same call at both the start and the finish of the
            // cup.
            BulletChatComponentSystem.Cleanup(SingleComponent<BulletChatComponent>.Instance, 3);
        }

        public static void Reset(this DestinyArenaCupMatchComponent self)
        {
            self.VoteList = null;
            self.VoteCookie = 0L;

            self.Number = 0;
            self.Version = 0;
            self.LastNumber = 0;

            // SyncRemote runs before CreateTimer, so the request still carries the old timer's
            // StartTime as its cup version.
            self.SyncRemote();

            CreateTimer(self);
        }

        public static int GetRound(this DestinyArenaCupMatchComponent self)
        {
            // The round comes only from the current timer state and does not read Number or
            // Version.
            return ZoneDestinyArenaCupState.GetRound(self.Timer.State);
        }

        public static async ETTask UpdateTeam(this DestinyArenaCupMatchComponent self, Role role)
        {
            if (!self.IsValid())
            {
                return;
            }

            // Team uploads happen only inside the Begin-to-FinalRace window checked by
            // IsInRangeNoEnd; outside it the call returns quietly.
            if (!self.Timer.IsInRangeNoEnd(ZoneDestinyArenaCupState.Begin, ZoneDestinyArenaCupState.FinalRace))
            {
                return;
            }

            // The snapshot holds three slots, p1 to p3, one for each DestinyArenaCup team type.
            DData args = new DData("guid", role.Guid, "team", role.Player.GetDestinyArenaCupTeamSnapshot());
            await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_UPDATE_TEAM, args);
        }

        public static void Sync(this DestinyArenaCupMatchComponent self, Role role, bool updated = false)
        {
            if (!self.IsVersionValid())
            {
                return;
            }

            // Roles without the function unlocked keep their cup info untouched.
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return;
            }

            DestinyArenaCupInfo info = role.DestinyArenaCupInfo;
            long ver = self.Version;
            // Resync when the role's stored version differs, when forced, or when participation
            // has flipped. Example: the info has the current Version and CanJoin false, and the
            // zone then sends Number 4. CanJoin no longer matches, so the info is cleared and
            // CanJoin and CanWorship become true.
            if (ver != info.Version || updated || info.CanJoin != self.Number > 0)
            {
                // Clear comes first, and the info is then restamped. Without a forced call or a
                // participation flip, a role is therefore reset at most once per version.
                info.Clear();
                info.Version = ver;
                info.CanJoin = self.Number > 0;
                info.CanWorship = self.Number > 0;
            }
        }

        public static void SyncRemote(this DestinyArenaCupMatchComponent self)
        {
            // Unlike the other zone calls, PostZone is not awaited; it sends only this server's
            // DistId.
            Api.Zone.PostZone(
                self.GetCupVersion(),
                C2S_ZONE.ZONEDESTINYARENA_CUP_SYNCREMOTE,
                new DData("dist", App.DistId));
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_VOTE(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            int round = args.QueryInt("round");
            int[] targets = args.QueryIntArray("targets");
            // A legacy single "target" field is used only when no "targets" array is given. A
            // value of 0 or less leaves targets empty, so CheckVote answers Data_Error.
            if (targets == null || targets.Length == 0)
            {
                int legacyTarget = args.QueryInt("target");
                if (legacyTarget > 0)
                {
                    targets = new[] { legacyTarget };
                }
            }

            targets = NormalizeVoteTargetsForDestinyArenaCup(targets);
            // The private overload runs here, and it does not check vote coins.
            string err = self.CheckVote(role, round, targets);
            if (err != null)
            {
                return ResponseUtil.CommonError(err);
            }

            // The round must equal the vote round of the current timer state, so a vote sent for a
            // round that has closed gets ZoneCup_Vote_Expired.
            if (round != ZoneDestinyArenaCupState.GetVoteRound(self.Timer.State))
            {
                return ResponseUtil.CommonError("ZoneCup_Vote_Expired");
            }

            // The cleaned targets replace what the client sent. num is forced to 0. The role, name
            // and dist fields are filled from the server-side role.
            args.Set("targets", targets);
            args.Set("num", 0);
            args.Set("role", role.Guid);
            args.Set("name", role.Name);
            args.Set("dist", role.Figure.DistId);
            DData ret = await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_VOTE, args);
            if (ErrType.IsSuccess(ret))
            {
                // The local vote record changes only after the zone reports success; a failed send
                // leaves it as it was.
                role.DestinyArenaCupInfo.SetVote(round, targets);
            }

            return ret;
        }

        private static string CheckVote(this DestinyArenaCupMatchComponent self, Role role, int round, int[] targets)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return "NotOpen";
            }

            if (round <= 0)
            {
                return "ZoneCup_Vote_Expired";
            }

            if (targets == null || targets.Length == 0)
            {
                return "Data_Error";
            }

            return null;
        }

        private static int[] NormalizeVoteTargetsForDestinyArenaCup(int[] targets)
        {
            if (targets == null || targets.Length == 0)
            {
                return Array.Empty<int>();
            }

            // Drops non-positive ids and duplicates, then keeps the first three. Example: [5, 0,
            // 5, 7, 9, 2] becomes [5, 7, 9].
            return targets
                .Where(v => v > 0)
                .Distinct()
                .Take(3)
                .ToArray();
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_VOTE_LIST(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                // An invalid component answers plain Success with no data rather than an error.
                return ResponseUtil.Success;
            }

            // The client must echo the current cup version; any other value gets Data_Expired.
            if (args.QueryLong("version") != self.Version)
            {
                return ResponseUtil.CommonError("Data_Expired");
            }

            // The list is refreshed only once the cup has reached Begin. Before that, only
            // whatever is already cached can be used.
            if (self.Timer.IsGreaterOrEqual(ZoneDestinyArenaCupState.Begin))
            {
                await self.UpdateVoteList();
            }

            int round = ZoneDestinyArenaCupState.GetViewVoteRound(self.Timer.State);
            // A view round of 0 or less means there is nothing to show yet.
            if (round <= 0)
            {
                return ResponseUtil.Success;
            }

            if (self.VoteList == null)
            {
                return ResponseUtil.CommonError("Data_Failed");
            }

            // Returns the first `round` entries of the cached list. For example, round 2 yields
            // entries 0 and 1.
            DData[] datas = self.VoteList
                .Take(round)
                .ToArray();
            DData ret = new DData("datas", datas);
            return ret;
        }

        private static async ETTask UpdateVoteList(this DestinyArenaCupMatchComponent self)
        {
            // Fetches at most once per 3000 units of DateMgr.Game.Now unless the cache is empty.
            // Example: cookie 10000 and now 12500 give a gap of 2500, so the cached list is
            // reused. A failed call or a null "datas" leaves the list and cookie unchanged, so the
            // next request tries again.
            if (DateMgr.Game.Now - self.VoteCookie > 3000 || self.VoteList == null)
            {
                DData ret =
                    await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_GETCLUBVOTERESULT,
                        DData.Empty);
                if (ErrType.IsSuccess(ret))
                {
                    DData[] datas = ret.QueryDataArray("datas");
                    if (datas != null)
                    {
                        self.VoteList = datas;
                        self.VoteCookie = DateMgr.Game.Now;
                    }
                }
            }
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_VOTE_MATCH(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            int round = args.QueryInt("round");
            // Only round 1 is accepted, so VoteStates is always indexed at 1.
            if (round <= 0 || round > 1)
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            if (!self.IsValid())
            {
                return ResponseUtil.Success;
            }

            if (args.QueryLong("version") != self.Version)
            {
                return ResponseUtil.CommonError("Data_Expired");
            }

            int state = ZoneDestinyArenaCupState.VoteStates[round];
            // Match data for a round is served only once the timer has reached that round's vote
            // state.
            if (!self.Timer.IsGreaterOrEqual(state))
            {
                return ResponseUtil.CommonError("Data_Error");
            }

            // The client's args, including round and version, go to the zone unchanged.
            DData ret = await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_GETMENUINFO, args);
            return ret;
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_MY_MATCH(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                return ResponseUtil.Success;
            }

            // Outside the timer range from FinalRace to 32832, the answer is Success with no
            // contest data.
            if (!self.Timer.IsInRange(ZoneDestinyArenaCupState.FinalRace, 32832))
            {
                return ResponseUtil.Success;
            }

            DData ret = await Api.Zone.SendZone(
                self.GetCupVersion(),
                C2S_ZONE.ZONEDESTINYARENA_CUP_GETMYCONTEST,
                new DData("guid", role.Guid));
            return ret;
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_UPDATE_TEAM(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                // Unlike the read commands, a team update that is invalid or outside the window
                // reports Data_Expired instead of empty Success.
                return ResponseUtil.CommonError("Data_Expired");
            }

            if (!self.Timer.IsInRangeNoEnd(ZoneDestinyArenaCupState.Begin, ZoneDestinyArenaCupState.FinalRace))
            {
                return ResponseUtil.CommonError("Data_Expired");
            }

            DData uargs = new DData("guid", role.Guid, "team", role.Player.GetDestinyArenaCupTeamSnapshot());
            // Builds the same snapshot as UpdateTeam, but returns the zone's reply to the client.
            return await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_UPDATE_TEAM, uargs);
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_LOAD_GROUPS(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                return ResponseUtil.Success;
            }

            // The group, schedule and rank commands share one pattern: check the unlock and
            // validity, then pass the client args through.
            DData ret = await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_GETGROUPS, args);
            return ret;
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_LOAD_MATCH(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                return ResponseUtil.Success;
            }

            DData ret = await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_GETSCHEDULE, args);
            return ret;
        }

        public static async ETTask<DData> CMD_ZONE_DESTINYARENA_CUP_RANK(
            this DestinyArenaCupMatchComponent self,
            Role role,
            DData args)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return ResponseUtil.CommonError("NotOpen");
            }

            if (!self.IsValid())
            {
                return ResponseUtil.Success;
            }

            DData ret = await Api.Zone.SendZone(self.GetCupVersion(), C2S_ZONE.ZONEDESTINYARENA_CUP_GETRANKINFO, args);
            return ret;
        }

        //Zone2Game------------------------------------------------Zone2Game

        public static async ETTask<DData> CMD_CS2G_ZONEDESTINYARENACUP_VOTE(
            this DestinyArenaCupMatchComponent self,
            Role role,
            string me,
            DData args)
        {
            // Zone-to-game vote notices are acknowledged without touching any state.
            return ResponseUtil.Success;
        }

        public static async ETTask MSG_CS2G_ZONEDESTINYARENACUP_SYNC_REMOTE(this DestinyArenaCupMatchComponent self, DData args)
        {
            // All three fields are overwritten from the message on every call.
            self.Version = args.QueryLong("version");
            self.Number = args.QueryInt("num");
            self.LastNumber = args.QueryInt("last");
            // The timer is rebuilt from Version only when Version is positive and differs from
            // StartTime. A Version of 0 leaves the current timer in place, and IsValid then fails.
            if (self.Version > 0 && self.Timer.StartTime != self.Version)
            {
                CreateTimer(self, self.Version);
            }

            // Passes updated = true, so every online role's cup info is cleared and restamped even
            // when the version did not change.
            SingleComponent<PlayerComponent>.Instance.BroadcastAction(r => self.Sync(r, true), "SyncRemote");
            await ETTask.CompletedTask;
        }

        public static async ETTask MSG_CS2G_ZONEDESTINYARENACUP_RESET(this DestinyArenaCupMatchComponent self, DData args)
        {
            self.Reset();
            await ETTask.CompletedTask;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static long GetCupVersion(this DestinyArenaCupMatchComponent self)
        {
            // The cup version used in requests is the timer's StartTime, not the Version field;
            // the two are equal whenever IsVersionValid holds.
            return self.Timer.StartTime;
        }

        private static DData GetDestinyArenaCupTeamSnapshot(this Player player)
        {
            return new DData(
                "p1", player.GetTeamDb(TeamType.DestinyArenaCup_1st),
                "p2", player.GetTeamDb(TeamType.DestinyArenaCup_2nd),
                "p3", player.GetTeamDb(TeamType.DestinyArenaCup_3rd));
        }

        public static string CheckVote(this DestinyArenaCupMatchComponent self, Role role, int round, int[] targets, int num)
        {
            if (!role.IsUnlock(Function.DESTINY_ARENA_CUP))
            {
                return "NotOpen";
            }

            if (round <= 0)
            {
                return "ZoneCup_Vote_Expired";
            }

            // Targets are cleaned the same way as in NormalizeVoteTargetsForDestinyArenaCup, but
            // only in a local copy; the caller's array is not changed.
            targets = targets != null
                ? targets
                    .Where(v => v > 0)
                    .Distinct()
                    .Take(3)
                    .ToArray()
                : null;
            if (targets == null || targets.Length == 0 || targets.Length > 3)
            {
                return "Data_Error";
            }

            // num must lie in 0..1000. A positive num must be a multiple of 10 and covered by
            // VoteCoin. Example: 25 gives Data_Error, and 30 with VoteCoin 20 gives
            // ZoneCup_Lack_VoteItem.
            if (num < 0 || num > 1000)
            {
                return "Data_Error";
            }

            if (num > 0)
            {
                if (num % 10 != 0)
                {
                    return "Data_Error";
                }

                if (role.DestinyArenaCupInfo.VoteCoin < num)
                {
                    return "ZoneCup_Lack_VoteItem";
                }
            }

            return null;
        }
    }
}
