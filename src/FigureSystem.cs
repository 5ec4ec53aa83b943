/*
 * Registers Awake and Load hooks for FigureComponent, and each hook hands the component to the
 * matching FigureComponentSystem method.
 */
using System.Collections.Concurrent;
using ETModel;
using Newtonsoft.Json;

namespace ETHotfix
{
    [ObjectSystem]
    public class FigureComponentAwakeSystem : AwakeSystem<FigureComponent>
    {
        public override void Awake(FigureComponent self)
        {
            FigureComponentSystem.Awake(self);
        }
    }

    [ObjectSystem]
    public class FigureComponentLoadSystem : LoadSystem<FigureComponent>
    {
        public override void Load(FigureComponent self)
        {
            FigureComponentSystem.Load(self);
        }
    }
}
