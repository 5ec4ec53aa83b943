using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// One server process: the game side and the zone. Start loads the configs, registers the
    /// systems, events and commands, creates the components and starts the timers; Handle answers a
    /// client line; Tick runs the timers. All of it on the caller's thread, the logic thread.
    /// </summary>
    public class Server
    {
        private readonly Dictionary<ushort, RoleCommand> m_Commands = new Dictionary<ushort, RoleCommand>();
        private readonly List<AAsyncEvent<AsyncEvent.EnterWorld>> m_EnterWorld = new List<AAsyncEvent<AsyncEvent.EnterWorld>>();
        private readonly List<IObjectSystem> m_Systems = new List<IObjectSystem>();
        private readonly List<object> m_Components = new List<object>();

        public static Server Start(string configDir, long now, double speed, string db, TextWriter output)
        {
            DateMgr.Game.Set(now, speed);
            ChainTimer.DisposeAll();
            Api.Zone.Clear();
            Api.Rank.Reset();
            Database.Load(db);
            App.Load(Path.Combine(configDir, "App.json"));
            ACategory.LoadAll(configDir);

            Server server = new Server();
            server.Register();
            server.Add<PlayerComponent>().Out = output;
            server.Add<FigureComponent>();
            server.Add<BattleRecordComponent>();
            server.Add<BulletChatComponent>();
            server.Add<CrossServerComponent>();
            server.Add<SlotHelper>();
            DestinyArenaCupMatchComponent match = server.Add<DestinyArenaCupMatchComponent>();
            ZoneDestinyArenaComponent arena = server.Add<ZoneDestinyArenaComponent>();
            ZoneDestinyArenaCupComponent cup = server.Add<ZoneDestinyArenaCupComponent>();

            // ET runs Load once when the code is loaded, after Awake.
            server.RunSystems<IAwakeSystem>();
            server.RunSystems<ILoadSystem>();

            arena.Init().GetResult();
            cup.Init().GetResult();
            // A cup that the database holds is restored before the arena's catch-up, which then
            // meets TryCreateByDestinyArena's guard instead of beginning the cup a second time.
            cup.Ready();
            arena.Ready();
            Api.Zone.Flush();

            match.SyncRemote();
            Api.Zone.Flush();
            DestinyArenaClientSystem.Start();
            return server;
        }

        private void Register()
        {
            foreach (Type type in Assembly.GetExecutingAssembly().GetTypes().Where(t => !t.IsAbstract))
            {
                if (typeof(RoleCommand).IsAssignableFrom(type))
                {
                    RoleCommand command = (RoleCommand)Activator.CreateInstance(type);
                    m_Commands.Add(command.GetMsgID(), command);
                }
                else if (type.GetCustomAttribute<ObjectSystemAttribute>() != null)
                {
                    m_Systems.Add((IObjectSystem)Activator.CreateInstance(type));
                }
                else if (type.GetCustomAttribute<AsyncEventAttribute>() != null
                         && Activator.CreateInstance(type) is AAsyncEvent<AsyncEvent.EnterWorld> handler)
                {
                    m_EnterWorld.Add(handler);
                }
            }
        }

        private T Add<T>() where T : new()
        {
            T component = new T();
            SingleComponent<T>.Instance = component;
            m_Components.Add(component);
            return component;
        }

        private void RunSystems<TSystem>() where TSystem : IObjectSystem
        {
            foreach (object component in m_Components)
            {
                foreach (TSystem system in m_Systems.OfType<TSystem>().Where(s => s.Type == component.GetType()))
                {
                    system.Run(component);
                }
            }
        }

        /// <summary>
        /// The role of a guid, entering the world on its first line.
        /// </summary>
        public Role Enter(string guid)
        {
            PlayerComponent players = SingleComponent<PlayerComponent>.Instance;
            if (players.Roles.TryGetValue(guid, out Role role))
            {
                return role;
            }

            role = Database.GetRole(guid);
            players.Roles[guid] = role;
            foreach (AAsyncEvent<AsyncEvent.EnterWorld> handler in m_EnterWorld)
            {
                handler.Handle(new AsyncEvent.EnterWorld { Role = role }).Coroutine();
            }
            return role;
        }

        /// <summary>
        /// Answers one line, "guid msgId [json args]" or "gm operation"; a gm line gets no answer.
        /// </summary>
        public string Handle(string line)
        {
            string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return null;
            }

            if (parts[0] == "gm")
            {
                Operate(parts[1]);
                Api.Zone.Flush();
                return null;
            }

            DData response;
            try
            {
                DData args = parts.Length > 2 ? DData.FromJson(parts[2]) : new DData();
                Role role = Enter(parts[0]);
                // ExportBonus gives what this request grants, not what earlier ones left.
                role.ExportBonus();
                response = ushort.TryParse(parts[1], out ushort msgId) && m_Commands.TryGetValue(msgId, out RoleCommand command)
                    ? command.ProcessCommand(role, args).GetResult()
                    : ResponseUtil.CommonError("Unknown_Command");
            }
            catch (Exception e)
            {
                Log.Error(e);
                response = ResponseUtil.CommonError("Server_Error");
            }

            Api.Zone.Flush();
            return $"{parts[0]} {parts[1]} {response.ToJson()}";
        }

        /// <summary>
        /// The public zone calls that only an operator makes.
        /// </summary>
        private void Operate(string operation)
        {
            try
            {
                switch (operation)
                {
                    case "arena-reset":
                        SingleComponent<ZoneDestinyArenaComponent>.Instance.Reset();
                        break;
                    case "cup-reset":
                        SingleComponent<ZoneDestinyArenaCupComponent>.Instance.Reset().GetResult();
                        break;
                    case "cup-print":
                        SingleComponent<ZoneDestinyArenaCupComponent>.Instance.PrintFinal();
                        break;
                    default:
                        Log.Info($"unknown operation {operation}");
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        public void Tick()
        {
            ChainTimer.UpdateAll();
            Api.Zone.Flush();
        }

        public void Stop()
        {
            SingleComponent<ZoneDestinyArenaComponent>.Instance.Unload().GetResult();
            SingleComponent<ZoneDestinyArenaCupComponent>.Instance.Unload().GetResult();
        }
    }
}
