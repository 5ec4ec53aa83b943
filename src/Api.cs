/*
 * Routes cross-server calls to handlers in this same process, keyed by message id. SendZone copies
 * the request, awaits the zone handler and hands back a copy of its reply. PostZone, PostDist and
 * PostDists copy the request at once and queue a closure in s_Posts, which runs only when Flush
 * drains the queue. The copies give sender and handler separate DData objects, as a real send
 * would. Player and Figure read straight from the local database and the figure component.
 */
using System;
using System.Collections.Generic;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// The calls that cross to other servers. This process hosts the zone too, so zone calls reach
    /// its handlers directly, each with a copy of the request as if it had crossed the wire.
    /// </summary>
    public static partial class Api
    {
        public static class Zone
        {
            /// <summary>
            /// Each handler lambda reads these properties when it runs, not when the tables are
            /// built. So the static tables need no component to exist yet, and they use whichever
            /// instance Server.Add last stored.
            /// </summary>
            private static ZoneDestinyArenaComponent Arena => SingleComponent<ZoneDestinyArenaComponent>.Instance;
            private static ZoneDestinyArenaCupComponent Cup => SingleComponent<ZoneDestinyArenaCupComponent>.Instance;
            private static DestinyArenaCupMatchComponent Match => SingleComponent<DestinyArenaCupMatchComponent>.Instance;

            /// <summary>
            /// A mid missing from this table makes SendZone's indexer throw at once, but makes
            /// PostZone throw only later, inside Flush.
            /// </summary>
            private static readonly Dictionary<ushort, Func<DData, ETTask<DData>>> s_ZoneHandlers = new Dictionary<ushort, Func<DData, ETTask<DData>>>
            {
                [17201] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_BATTLE_LIST(args),
                [17202] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_BATTLE_INFO(args),
                [17203] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_BATTLE_CHECK(args),
                [17204] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_BATTLE_BALANCE(args),
                [17205] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_RANK(args),
                [17217] = args => Arena.CMD_G2CS_ZONE_DESTINYARENA_SWEEP(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_SYNCREMOTE] = args => NoReply(Cup.MSG_G2CS_ZONEDESTINYARENACUP_SYNC_REMOTE(args)),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_VOTE] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETCLUBVOTERESULT] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE_LIST(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETMENUINFO] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_VOTE_MATCH(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETMYCONTEST] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_MY_MATCH(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_UPDATE_TEAM] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_UPDATE_TEAM(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETGROUPS] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_LOAD_GROUPS(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETSCHEDULE] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_LOAD_MATCH(args),
                [C2S_ZONE.ZONEDESTINYARENA_CUP_GETRANKINFO] = args => Cup.CMD_G2CS_ZONE_DESTINYARENA_CUP_RANK(args),
            };

            private static readonly Dictionary<ushort, Func<DData, ETTask>> s_GameHandlers = new Dictionary<ushort, Func<DData, ETTask>>
            {
                [(ushort)ZoneProto.Cup] = args => Match.MSG_CS2G_ZONEDESTINYARENACUP_SYNC_REMOTE(args),
                [(ushort)ZoneProto.CupReset] = args => Match.MSG_CS2G_ZONEDESTINYARENACUP_RESET(args),
            };

            /// <summary>
            /// Posted messages wait here until the logic thread flushes them.
            /// </summary>
            private static readonly Queue<Action> s_Posts = new Queue<Action>();

            /// <summary>
            /// Lets a handler with no reply sit in the reply table; the sync message then answers
            /// null, which Copy passes through unchanged.
            /// </summary>
            private static async ETTask<DData> NoReply(ETTask task)
            {
                await task;
                return null;
            }

            /// <summary>
            /// Drops a zone reply so that a posted zone call can be started with Coroutine, the
            /// same way as a game handler.
            /// </summary>
            private static async ETTask Deliver(ETTask<DData> task)
            {
                await task;
            }

            /// <summary>
            /// Null stays null, so a missing request or reply is not turned into an empty one.
            /// Otherwise the new object is presized to the source's Count.
            /// </summary>
            private static DData Copy(DData data)
            {
                if (data == null)
                {
                    return null;
                }

                DData copy = new DData(data.Count);
                copy.CopyDeeply(data);
                return copy;
            }

            /// <summary>
            /// Awaits the zone handler of mid and hands back its result.
            /// </summary>
            public static async ETTask<DData> SendZone(long time, ushort mid, DData requestFields)
            {
                // The handler gets its own request object and the caller gets its own reply
                // object, so the args a command built are not the ones the handler holds.
                return Copy(await s_ZoneHandlers[mid](Copy(requestFields)));
            }

            public static void PostZone(long time, ushort mid, DData requestFields)
            {
                DData request = Copy(requestFields);
                // The handler is looked up and run only when Flush reaches this closure. The
                // request copy is taken now, so the caller may go on changing requestFields.
                s_Posts.Enqueue(() => Deliver(s_ZoneHandlers[mid](request)).Coroutine());
            }

            /// <summary>
            /// Zone to one game server: only this one is here.
            /// </summary>
            public static void PostDist(int dist, ushort mid, DData args)
            {
                // Any other dist id is dropped without an error.
                if (dist == App.DistId)
                {
                    PostDists(mid, args);
                }
            }

            public static void PostDists(ushort mid, DData args)
            {
                DData request = Copy(args);
                // Coroutine starts the handler without waiting for it, so Flush moves on to the
                // next post once this handler first awaits.
                s_Posts.Enqueue(() => s_GameHandlers[mid](request).Coroutine());
            }

            public static bool IsWorking(long version) => App.Config.Zone;

            /// <summary>
            /// Delivers the posted messages, and those that they post in turn.
            /// </summary>
            public static void Flush()
            {
                // Count is checked on every pass, so messages a handler posts while this loop runs
                // are delivered in the same call, after those already queued.
                while (s_Posts.Count > 0)
                {
                    s_Posts.Dequeue()();
                }
            }

            /// <summary>
            /// Drops undelivered posts; Server.Start calls it so that a new server begins with an
            /// empty queue.
            /// </summary>
            public static void Clear() => s_Posts.Clear();
        }

        public static class Player
        {
            public static async ETTask<DData> GetTeamAsync(string guid, TeamType type)
            {
                // There is no await here, so the task completes synchronously. A guid without a
                // role yields null rather than an error.
                return Database.FindRole(guid)?.Player.GetTeamDb(type);
            }
        }

        public static class Figure
        {
            public static async ETTask<DData> GetAsync(string guid)
            {
                return SingleComponent<FigureComponent>.Instance.Get(guid);
            }
        }
    }
}
