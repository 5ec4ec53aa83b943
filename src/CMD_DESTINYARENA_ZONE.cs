using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// Lists up to four opponents for the role's rank.
    /// </summary>
    public class CMD_DESTINYARENA_BATTLE_LIST : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9450;
        }

        public override async ETTask<DData> ProcessCommand(Role role, DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ResponseUtil.CommonError(from: "NotOpen");

            args.SetString(key: "guid", value: role.Guid);
            return await Api.Zone.SendZone(time: DateMgr.Game.Now, mid: 17201, requestFields: args);
        }
    }

    /// <summary>
    /// Loads an opponent's teams and keeps them, with the battle seed, for the challenge that
    /// follows.
    /// </summary>
    public class CMD_DESTINYARENA_BATTLE_INFO : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9451;
        }

        public override async ETTask<DData> ProcessCommand(Role role, DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ResponseUtil.CommonError(from: "NotOpen");

            args.SetString(key: "guid", value: role.Guid);
            DData response = await Api.Zone.SendZone(time: DateMgr.Game.Now, mid: 17202, requestFields: args);
            if (ErrType.IsSuccess(d: response))
            {
                role.Player.AddBattle(type: BattleType.ZoneDestinyArena, seed: response.QueryLong(from: "seed"),
                    s2c: TeamType.DestinyArena, enemy: response);
            }

            return response;
        }
    }

    /// <summary>
    /// The arena's top 256 and the role's own entry.
    /// </summary>
    public class CMD_DESTINYARENA_RANK : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9462;
        }

        public override async ETTask<DData> ProcessCommand(Role role, DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ResponseUtil.CommonError(from: "NotOpen");

            args.SetString(key: "guid", value: role.Guid);
            return await Api.Zone.SendZone(time: DateMgr.Game.Now, mid: 17205, requestFields: args);
        }
    }

    /// <summary>
    /// Builds the three arena teams and their skill and collection slots from the role's strongest.
    /// </summary>
    public class CMD_DESTINYARENA_QUICK_TEAM : LegionCommand
    {
        public override ushort GetMsgID()
        {
            return 9463;
        }

        public override async ETTask<DData> ProcessCommand(Role role, DData args)
        {
            if (!role.IsUnlock((int)UnlockType.DestinyArena))
                return ResponseUtil.CommonError(from: "NotOpen");

            role.DestinyArenaInfo.QuickTeam();
            return ResponseUtil.Success;
        }
    }
}
