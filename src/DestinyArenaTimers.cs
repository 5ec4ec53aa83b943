using ETModel;

namespace ETHotfix
{
    public static partial class ZoneDestinyArenaComponentSystem
    {
        /// <summary>
        /// 创建赛季计时器：节点交给 OnTimer 处理
        /// </summary>
        static void CreateTimer(ZoneDestinyArenaComponent self)
        {
            self.Timer?.Dispose();
            self.Timer = DestinyArenaConfig.CreateTimer();
            self.Timer.SetHandler(timer => self.OnTimer(timer).Coroutine()).Start();
        }
    }

    public static partial class ZoneDestinyArenaCupComponentSystem
    {
        /// <summary>
        /// 创建Cup赛程计时器，从startTime开始
        /// </summary>
        static void CreateTimer(this ZoneDestinyArenaCupComponent self, long startTime)
        {
            self.Timer?.Dispose();
            self.Timer = ZoneDestinyArenaCupConfig.CreateTimer(startTime);
            self.Timer.SetHandler(timer => self.OnTimer(timer).Coroutine()).Start();
        }
    }

    public static partial class DestinyArenaCupMatchSystem
    {
        /// <summary>
        /// The same schedule as the zone's cup. With no version yet the timer has no start time and
        /// is not started, so IsValid stays false until the zone's sync arrives.
        /// </summary>
        static void CreateTimer(DestinyArenaCupMatchComponent self, long startTime = 0)
        {
            self.Timer?.Dispose();
            self.Timer = ZoneDestinyArenaCupConfig.CreateTimer(startTime).SetHandler(timer => self.OnTimer(timer));
            if (startTime > 0)
            {
                self.Timer.Start();
            }
        }
    }

    [ObjectSystem]
    public class DestinyArenaCupMatchComponentAwakeSystem : AwakeSystem<DestinyArenaCupMatchComponent>
    {
        public override void Awake(DestinyArenaCupMatchComponent self)
        {
            self.Awake();
        }
    }

    /// <summary>
    /// The game side's arena clock: daily and season upkeep of the roles.
    /// </summary>
    public static class DestinyArenaClientSystem
    {
        public static ChainTimer Timer;

        public static void Start()
        {
            Timer?.Dispose();
            Timer = DestinyArenaConfig.StartClient(OnTimer);
        }

        /// <summary>
        /// A day start (a season begin is one too) brings every online role up to date.
        /// </summary>
        private static void OnTimer(ChainTimer timer)
        {
            bool isSeasonBegin = DestinyArenaState.IsSeasonBegin(timer.State);
            if (isSeasonBegin || DestinyArenaState.IsDailyStart(timer.State))
            {
                SingleComponent<PlayerComponent>.Instance.BroadcastAction(role => role.UpdateDestinyArena(isSeasonBegin), "DestinyArena");
            }
        }

        /// <summary>
        /// Resets the daily counters once a game day, and with the season clears last season's
        /// tickets.
        /// </summary>
        public static void UpdateDestinyArena(this Role role, bool isSeason)
        {
            DestinyArenaInfo info = role.DestinyArenaInfo;
            if (!DateMgr.Game.IsSameDay(time1: info.DailyUpdateTime, time2: DateMgr.Game.Now))
            {
                role.OnUpdateDailyDestinyArena();
                info.DailyUpdateTime = DateMgr.Game.Now;
            }

            if (isSeason)
            {
                role.ClearSeasonTicketsIfNeeded(Timer.StartTime);
            }
        }
    }

    /// <summary>
    /// Brings the entering role's arena counters and tickets up to date.
    /// </summary>
    [AsyncEvent]
    public class EnterWorld_DestinyArena : AAsyncEvent<AsyncEvent.EnterWorld>
    {
        protected override async ETTask Run(AsyncEvent.EnterWorld arg)
        {
            arg.Role.UpdateDestinyArena(isSeason: true);
            await ETTask.CompletedTask;
        }
    }
}
