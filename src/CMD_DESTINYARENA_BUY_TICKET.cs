/*
 * Sells Destiny Arena challenge tickets for diamonds. After the unlock check, it validates the
 * requested amount against a cap of 50 on role.DestinyArenaInfo.TicketBuyCount, charges amount
 * times ChallengeTicketPrice, grants the ticket item and adds the amount to the counter.
 */
using System;
using System.Linq;

namespace ETHotfix
{
    public class CMD_DESTINYARENA_BUY_TICKET : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9464;
        }

        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            await ETModel.ETTask.CompletedTask;

            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ETModel.ResponseUtil.CommonError(from: "NotOpen");

            int amount = args.QueryInt(from: "Amount");
            if (amount <= 0)
            {
                return ETModel.ResponseUtil.CommonError(from: "Data_Error");
            }

            const int maxBuy = 50;

            // The remaining allowance is 50 minus what was already bought. For example, 45 bought
            // leaves 5, so an amount of 6 is refused and 5 passes.
            if (amount > maxBuy - role.DestinyArenaInfo.TicketBuyCount)
            {
                return ETModel.ResponseUtil.CommonError(from: "Activity_NoBuyTimes");
            }

            int cost = amount * DestinyArenaConfig.ChallengeTicketPrice;
            if (!role.CheckDiamond(num: cost))
            {
                return ETModel.ResponseUtil.CommonError(from: "NotEnough_Diamond");
            }

            role.UseDiamond(num: cost, eventDesc: "铁域争锋");
            role.GiveBonus(id: DestinyArenaConfig.ChallengeTicketItem, num: amount,
                eventDesc: "铁域争锋", kind: 1);

            // The counter is raised only after diamonds are spent and tickets granted, so a
            // rejected request never uses up allowance.
            role.DestinyArenaInfo.TicketBuyCount += amount;

            ETModel.DData result = ETModel.ResponseUtil.Success;
            role.FillDestinyArenaChallengeResource(result: result);
            return result;
        }
    }
}
