/*
 * Grants the once-per-day Destiny Arena sweep reward. If the last claim was not today, the zone is
 * asked for the role's rank with request 17217, that rank's daily tier bonus is given, and
 * SweepRewardTime is set to now.
 */
using System;
using System.Linq;

namespace ETHotfix
{
    public class CMD_DESTINYARENA_SWEEP : LegionCommand
    {
        private const string LogFromDestinyArena = "铁域争锋";

        public override ushort GetMsgID()
        {
            return 9461;
        }

        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ETModel.ResponseUtil.CommonError(from: "NotOpen");

            // If the stored claim time falls on the same game day, the reward has already been
            // claimed; the day boundary comes from DateMgr.Game.
            if (ETModel.DateMgr.Game.IsSameDay(time1: role.DestinyArenaInfo.SweepRewardTime,
                time2: ETModel.DateMgr.Game.Now))
            {
                return ETModel.ResponseUtil.CommonError(from: "DestinyArena_Sweep_Received");
            }

            ETModel.DData response = await Api.Zone.SendZone(time: ETModel.DateMgr.Game.Now, mid: 17217,
                requestFields: new ETModel.DData("guid", role.Guid));
            if (!ETModel.ErrType.IsSuccess(d: response))
            {
                return response;
            }

            int rank = response.QueryInt(from: "rank");
            RankBonusConfig config = ZoneDestinyArenaDailyRankConfigCategory.Instance.GetRankBonus(rank: rank);
            if (config == null)
            {
                return ETModel.ResponseUtil.CommonError(from: "DestinyArena_SweepNoReward");
            }

            role.GiveBonus(bonus: config.GetBonusInfos(), eventDesc: LogFromDestinyArena);
            // The claim time is written only after the bonus is given, so a zone failure or a
            // missing tier leaves the sweep available.
            role.DestinyArenaInfo.SweepRewardTime = ETModel.DateMgr.Game.Now;
            return new ETModel.DData("rank", rank,
                "bonus", role.ExportBonus());
        }
    }
}
