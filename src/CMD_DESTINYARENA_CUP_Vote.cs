/*
 * Eight thin Destiny Arena cup commands, each mapping one message id to a static handler in
 * DestinyArenaCupMatchSystem. Every ProcessCommand passes the role, the raw request args and the
 * singleton DestinyArenaCupMatchComponent instance, then returns the handler's task unchanged, so
 * validation, state changes and the reply shape all come from those handlers. None of these
 * classes reads args or checks unlock state itself, and they share no state apart from that
 * singleton component.
 */
namespace ETHotfix
{
    public class CMD_DESTINYARENA_CUP_VOTE : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9453;
        }

        /// <summary>
        /// The handler's task is returned without being awaited, so ProcessCommand is not async.
        /// Any exception the handler throws before it returns its task reaches the caller directly
        /// instead of through the task.
        /// </summary>
        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_VOTE(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    /// <summary>
    /// Message id 9454. The ids in this group run from 9453 to 9460, with 9456 assigned to
    /// LOAD_GROUPS and 9457 to MY_MATCH, so they do not follow declaration order.
    /// </summary>
    public class CMD_DESTINYARENA_CUP_VOTE_LIST : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9454;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_VOTE_LIST(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    public class CMD_DESTINYARENA_CUP_VOTE_MATCH : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9455;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_VOTE_MATCH(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    public class CMD_DESTINYARENA_CUP_MY_MATCH : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9457;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_MY_MATCH(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    /// <summary>
    /// Like the other classes here, the team update is handed to the system together with the
    /// singleton component, and this class changes no role state itself.
    /// </summary>
    public class CMD_DESTINYARENA_CUP_UPDATE_TEAM : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9458;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_UPDATE_TEAM(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    public class CMD_DESTINYARENA_CUP_LOAD_GROUPS : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9456;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_LOAD_GROUPS(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    /// <summary>
    /// The singleton is read on every call rather than cached in the command, so whatever instance
    /// is current at request time is the one passed on.
    /// </summary>
    public class CMD_DESTINYARENA_CUP_LOAD_MATCH : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9459;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_LOAD_MATCH(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }

    /// <summary>
    /// Last of the forwarding commands; 9460 is the highest message id in this group.
    /// </summary>
    public class CMD_DESTINYARENA_CUP_RANK : ETModel.RoleCommand
    {
        public override ushort GetMsgID()
        {
            return 9460;
        }

        public override ETModel.ETTask<ETModel.DData> ProcessCommand(ETModel.Role role, ETModel.DData args)
        {
            return DestinyArenaCupMatchSystem.CMD_ZONE_DESTINYARENA_CUP_RANK(
                self: ETModel.SingleComponent<ETModel.DestinyArenaCupMatchComponent>.Instance, role: role,
                args: args);
        }
    }
}
