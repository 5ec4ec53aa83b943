using System;
using System.Collections.Generic;
using System.IO;

namespace ETModel
{
    /// <summary>
    /// The one instance of a component, created at the start.
    /// </summary>
    public class SingleComponent<T>
    {
        public static T Instance;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ObjectSystemAttribute : Attribute
    {
    }

    public interface IObjectSystem
    {
        Type Type { get; }
        void Run(object self);
    }

    public interface IAwakeSystem : IObjectSystem
    {
    }

    public interface ILoadSystem : IObjectSystem
    {
    }

    public abstract class AwakeSystem<T> : IAwakeSystem
    {
        public Type Type => typeof(T);

        public void Run(object self) => Awake((T)self);

        public abstract void Awake(T self);
    }

    public abstract class LoadSystem<T> : ILoadSystem
    {
        public Type Type => typeof(T);

        public void Run(object self) => Load((T)self);

        public abstract void Load(T self);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AsyncEventAttribute : Attribute
    {
    }

    public abstract class AAsyncEvent<T>
    {
        public ETTask Handle(T arg) => Run(arg);

        protected abstract ETTask Run(T arg);
    }

    public static class AsyncEvent
    {
        /// <summary>
        /// Published when a role enters the world.
        /// </summary>
        public struct EnterWorld
        {
            public Role Role;
        }
    }

    /// <summary>
    /// A client command, registered by its message id. The dispatcher calls the Role form, which by
    /// default hands on to the Player form.
    /// </summary>
    public abstract class RoleCommand
    {
        public abstract ushort GetMsgID();

        public virtual ETTask<DData> ProcessCommand(Role role, DData args)
        {
            return ProcessCommand(role.Player, args);
        }

        public virtual ETTask<DData> ProcessCommand(Player player, DData args)
        {
            throw new NotSupportedException($"command {GetMsgID()} has no Player form");
        }
    }

    /// <summary>
    /// Figures by guid: {n, ic, hf, tl, lv, dist, mpw}.
    /// </summary>
    public class FigureComponent
    {
        public Dictionary<string, DData> Figures;
    }

    /// <summary>
    /// Bullet-chat messages by channel.
    /// </summary>
    public class BulletChatComponent
    {
        public Dictionary<int, List<DData>> Channels = new Dictionary<int, List<DData>>();
    }

    public class CrossServerComponent
    {
    }

    /// <summary>
    /// Battle records by id.
    /// </summary>
    public class BattleRecordComponent
    {
        public Dictionary<string, DData> Records = new Dictionary<string, DData>();
    }

    /// <summary>
    /// The online roles, and the pushes to them.
    /// </summary>
    public class PlayerComponent
    {
        public Dictionary<string, Role> Roles = new Dictionary<string, Role>();
        public TextWriter Out = Console.Out;

        public void BroadcastAction(Action<Role> action, string name)
        {
            foreach (Role role in new List<Role>(Roles.Values))
            {
                action(role);
            }
        }

        public void Push(Role role, int msgId, DData data)
        {
            Out.WriteLine($"push {role.Guid} {msgId} {data.ToJson()}");
        }
    }

    public class SlotHelper
    {
        public DData BuildSlot(int slot, int unitId, int level, int quality)
        {
            return new DData("Slot", slot, "UnitId", unitId, "Level", level, "Quality", quality);
        }
    }
}
