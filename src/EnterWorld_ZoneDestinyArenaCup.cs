/*
 * When a role enters the world, its cup info is synced against the current cup version without a
 * forced reset.
 */
using System;
using ETModel;

namespace ETHotfix
{
    [AsyncEvent]
    public class EnterWorld_ZoneDestinyArenaCup : AAsyncEvent<AsyncEvent.EnterWorld>
    {
        protected override async ETTask Run(AsyncEvent.EnterWorld arg)
        {
            SingleComponent<DestinyArenaCupMatchComponent>.Instance.Sync(arg.Role);
            await ETTask.CompletedTask;
        }
    }
}
