/*
 * Drives the Diamond Adventure node walk through four commands. The position lives in
 * player.DiamondAdventure, and config lookups use level Level + 1 with node InNode. BATTLE
 * registers a battle with a fresh seed for battle events, and JUMP checks that seed before
 * starting a jump battle. BATTLE_OVER verifies the result, grants rewards and sets State to 1,
 * after which PLAY moves to the next node and resets State to 0. A win on a last node marks the
 * adventure over.
 */
namespace ETHotfix
{
    public class CMD_DIAMONDADV_PLAY : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 7500;
        }

        /// <summary>
        /// Advances from the current node. The reply is Success even when the event type is outside
        /// 0 to 4 or nothing moved.
        /// </summary>
        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Player player, ETModel.DData args)
        {
            if (!player.IsOpenDiamondAdventure())
            {
                return ETModel.ResponseUtil.CommonError(from: "");
            }

            if (player.DiamondAdventure.IsOver)
            {
                return ETModel.ResponseUtil.CommonError(from: "");
            }

            int nLevel = player.DiamondAdventure.Level;
            int nNode = player.DiamondAdventure.InNode;

            DiamondAdventureDataConfig config =
                DiamondAdventureDataConfigCategory.Instance.GetConfig(
                    level: nLevel + 1, index: nNode);
            if (config == null)
            {
                return ETModel.ResponseUtil.CommonError(from: "");
            }

            switch (config.EventType)
            {
                // Event type 0 needs no battle: the node advances at once and weekly task 2010
                // gains one point.
                case 0:
                    player.DiamondAdventure.InNode += 1;
                    player.DiamondAdventure.State = 0;
                    player.Role.AddWeeklyTaskProg(taskId: 2010, value: 1);
                    break;
                case 1:
                case 2:
                case 3:
                case 4:
                    // Event types 1 to 4 advance only once State is 1, which BATTLE_OVER sets
                    // after a win; otherwise the position stays unchanged. For example, at node 3
                    // with State 1 the player moves to node 4 with State 0.
                    if (player.DiamondAdventure.State == 1)
                    {
                        player.DiamondAdventure.InNode += 1;
                        player.DiamondAdventure.State = 0;
                    }
                    break;
            }

            return ETModel.ResponseUtil.Success;
        }
    }

    public class CMD_DIAMONDADV_BATTLE : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 7501;
        }

        /// <summary>
        /// Issues the seed for a battle node. When the adventure is not open, this returns Success
        /// without registering anything.
        /// </summary>
        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Player player, ETModel.DData args)
        {
            if (!player.IsOpenDiamondAdventure())
            {
                return ETModel.ResponseUtil.Success;
            }

            int nLevel = player.DiamondAdventure.Level;
            int nNode = player.DiamondAdventure.InNode;

            DiamondAdventureDataConfig config =
                DiamondAdventureDataConfigCategory.Instance.GetConfig(
                    level: nLevel + 1, index: nNode);
            if (config == null)
            {
                return ETModel.ResponseUtil.CommonError(from: "");
            }

            // A node whose State is already 1 refuses a new battle.
            if (player.DiamondAdventure.State == 1)
            {
                return ETModel.ResponseUtil.CommonError(from: "");
            }

            // Only event types 1 and 4 start battles here, and they need a nonzero BattleId.
            if (config.EventType == 1 || config.EventType == 4)
            {
                if (config.BattleId == 0)
                {
                    return ETModel.ResponseUtil.CommonError(from: "");
                }

                // The seed is a generated id, registered with the battle and returned to the
                // client. JUMP rejects any seed other than the one stored for this battle type.
                long seed = ETModel.IdGenerater.GenerateId();
                player.AddBattle(type: BattleType.DiamondAdv, seed: seed, s2c: ETModel.TeamType.Default);

                ETModel.DData response = new ETModel.DData(name: "seed", obj: seed);
                return response;
            }

            return ETModel.ResponseUtil.CommonError(from: "");
        }
    }

    public class CMD_DIAMONDADV_JUMP : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 7506;
        }

        /// <summary>
        /// Checks that the client names the current position (dLv is Level + 1, dNode is InNode)
        /// and the stored seed. BattleHelper.StartJumpBattle then fills the response, and any
        /// non-null error it returns is sent back instead.
        /// </summary>
        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Player player, ETModel.DData args)
        {
            if (!player.IsUnlock(id: (int)UnlockType.DiamondAdventure))
                return ETModel.ResponseUtil.CommonError(from: "Data_Error");

            if (!player.IsOpenDiamondAdventure())
                return ETModel.ResponseUtil.CommonError(from: "Activity_Over");

            int dLv = args.QueryInt(from: "dLv");
            int dNode = args.QueryInt(from: "dNode");

            // dLv is one higher than the stored Level: with Level 2 the client must send dLv 3.
            if (dLv != player.DiamondAdventure.Level + 1)
                return ETModel.ResponseUtil.CommonError(from: "Battle_NotMatch");
            if (dNode != player.DiamondAdventure.InNode)
                return ETModel.ResponseUtil.CommonError(from: "Battle_NotMatch");

            DiamondAdventureDataConfig config =
                DiamondAdventureDataConfigCategory.Instance.GetConfig(level: dLv, index: dNode);
            if (config == null)
                return ETModel.ResponseUtil.CommonError(from: "Data_Error");
            if (player.DiamondAdventure.State == 1)
                return ETModel.ResponseUtil.CommonError(from: "Data_Error");
            if (config.BattleId == 0)
                return ETModel.ResponseUtil.CommonError(from: "Data_Error");

            long seed = args.QueryLong(from: "seed");
            BattleType battleType = BattleType.DiamondAdv;
            if (seed != player.GetBattleSeed(battleType: battleType))
                return ETModel.ResponseUtil.CommonError(from: "Battle_NotMatch");

            ETModel.DData response = new ETModel.DData();
            ETModel.DData error = await BattleHelper.StartJumpBattle(
                type: battleType, player: player, request: args, response: response);
            if (error != null)
                return error;

            return response;
        }
    }

    public class CMD_DIAMONDADV_BATTLE_OVER : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 7502;
        }

        /// <summary>
        /// Settles a battle. Position and config are checked as in JUMP, and the battle result is
        /// fetched and must agree with the client's isWin. The cached battle is then removed, and
        /// only a win grants rewards and marks the node done.
        /// </summary>
        public override async ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Player player, ETModel.DData args)
        {
            BattleType battleType = BattleType.DiamondAdv;
            if (!player.IsOpenDiamondAdventure())
                return player.CommonError(type: battleType, error: "Activity_Over");

            int dLv = args.QueryInt(from: "dLv");
            int dNode = args.QueryInt(from: "dNode");
            if (dLv != player.DiamondAdventure.Level + 1)
                return player.CommonError(type: battleType, error: "Battle_NotMatch");
            if (dNode != player.DiamondAdventure.InNode)
                return player.CommonError(type: battleType, error: "Battle_NotMatch");

            DiamondAdventureDataConfig config =
                DiamondAdventureDataConfigCategory.Instance.GetConfig(level: dLv, index: dNode);
            if (config == null)
                return player.CommonError(type: battleType, error: "Data_Error");
            if (player.DiamondAdventure.State == 1)
                return player.CommonError(type: battleType, error: "Data_Error");
            if (config.BattleId == 0)
                return player.CommonError(type: battleType, error: "Data_Error");

            bool isWin = args.QueryBoolean(from: "isWin");
            bool isJump = args.QueryBoolean(from: "isJump");
            // A jump uses the stored battle data. Otherwise, or if none is stored, the battle goes
            // through QueryBattleAuto, and its error replies are returned.
            ETModel.DData battle = isJump ? player.GetBattleDb(type: battleType) : null;
            if (battle == null)
            {
                battle = await BattleHelper.QueryBattleAuto(type: battleType, player: player, request: args);
                if (battle != null && !ETModel.ErrType.IsSuccess(d: battle))
                {
                    return player.CommonError(type: battleType, error: battle);
                }
            }
            // A missing result, or one whose iswin differs from the client's claim, is refused and
            // the battle stays cached.
            if (battle == null || battle.QueryBoolean(from: "iswin") != isWin)
            {
                return player.CommonError(type: battleType, error: "Battle_NotMatch");
            }

            // Removal happens for both wins and losses. A loss returns an empty reply and leaves
            // State and position as they were.
            player.RemoveBattle(type: battleType);

            ETModel.DData data = new ETModel.DData();
            if (isWin)
            {
                System.Collections.Generic.List<ETModel.BonusInfo> bonusList = config.GetBonusInfos();
                bool themeWelcomeBack = player.IsInThemeWelcomeBack();
                for (int i = 0; i < bonusList.Count; i++)
                {
                    // Lucky gem amounts are scaled by 1 + DiamondAdventureFeature1 when the
                    // fantasy card is active, then counted into GetDiamond. During theme welcome
                    // back they are given and counted a second time.
                    if (bonusList[index: i].Type == ETModel.ItemType.LuckyGem)
                    {
                        int amount = bonusList[index: i].Amount;
                        if (player.Role.IsInFantasyCard(endTime: 0))
                        {
                            // Uses int_value of the scaled product; for example, with the feature
                            // at 0.5 and an amount of 10 the grant is 15.
                            amount = ((1 + CommonConfig.DiamondAdventureFeature1) * amount).int_value;
                        }

                        player.DiamondAdventure.GetDiamond += amount;
                        player.GiveBonus(type: bonusList[index: i].Type,
                            dataId: bonusList[index: i].ClassId,
                            num: amount, eventDesc: "钻石大冒险");
                        if (themeWelcomeBack)
                        {
                            player.DiamondAdventure.GetDiamond += amount;
                            player.GiveBonus(type: bonusList[index: i].Type, dataId: bonusList[index: i].ClassId,
                                num: amount, eventDesc: "钻石大冒险", kind: 3);
                        }
                    }
                    else
                    {
                        player.GiveBonus(type: bonusList[index: i].Type, dataId: bonusList[index: i].ClassId,
                            num: bonusList[index: i].Amount, eventDesc: "钻石大冒险");
                        // Welcome back doubles other items too, as a second grant with kind 3.
                        if (themeWelcomeBack)
                        {
                            player.GiveBonus(type: bonusList[index: i].Type, dataId: bonusList[index: i].ClassId,
                                num: bonusList[index: i].Amount, eventDesc: "钻石大冒险", kind: 3);
                        }
                    }
                }

                ETModel.DData bonus = player.Role.ExportBonus();
                data.Set(key: "bonus", value: bonus);

                // State 1 lets PLAY advance past this node and makes BATTLE and JUMP refuse it.
                player.DiamondAdventure.State = 1;

                if (config.IsLast)
                {
                    player.DiamondAdventure.IsOver = true;
                    player.DiamondAdventure.AddTaskValue(no: 1, value: 1);

                    int nextLevel = player.DiamondAdventure.Level + 1;
                    // NextLevel is set only below 30: finishing Level 28 sets 29, while finishing
                    // Level 29 leaves it unchanged.
                    if (nextLevel < 30)
                    {
                        player.DiamondAdventure.NextLevel = nextLevel;
                    }

                    player.Role.AddTaskRecord(type: 1102, no: 1);
                }
            }

            return data;
        }
    }
}
