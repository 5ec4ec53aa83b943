using System.Collections.Generic;
using System.Linq;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// A client command of the legion's arena.
    /// </summary>
    public abstract class LegionCommand : RoleCommand
    {
    }

    public static class FigureComponentSystem
    {
        public static void Awake(this FigureComponent self)
        {
            self.Figures = new Dictionary<string, DData>();
        }

        public static void Load(this FigureComponent self)
        {
            self.Figures.Clear();
        }

        /// <summary>
        /// The role's figure {n, ic, hf, tl, lv, dist, mpw}, cached; null for an unknown guid.
        /// </summary>
        public static DData Get(this FigureComponent self, string guid)
        {
            if (self.Figures.TryGetValue(guid, out DData figure))
            {
                return figure;
            }

            Role role = Database.FindRole(guid);
            if (role == null)
            {
                return null;
            }

            figure = new DData("n", role.Name, "ic", role.Icon, "hf", role.Frame, "tl", role.Title,
                "lv", role.Level, "dist", role.DistId, "mpw", role.MaxPower);
            self.Figures[guid] = figure;
            return figure;
        }
    }

    /// <summary>
    /// The battles a player has running, by battle type.
    /// </summary>
    public static class PlayerBattleExtensions
    {
        private static DData GetBattle(Player player, BattleType type) => player.Battles.GetValue((int)type);

        public static DData GetBattleEnemy(this Player player, BattleType type) => GetBattle(player, type)?.QueryData("enemy");

        public static long GetBattleSeed(this Player player, BattleType battleType) => GetBattle(player, battleType)?.QueryLong("seed") ?? 0;

        public static DData GetBattleDb(this Player player, BattleType type) => GetBattle(player, type)?.QueryData("db");

        /// <summary>
        /// Starts a battle: its seed, the team it is fought with and the enemy, when known.
        /// </summary>
        public static void AddBattle(this Player player, BattleType type, long seed, TeamType s2c, DData enemy = null)
        {
            player.Battles[(int)type] = new DData("seed", seed, "s2c", (int)s2c, "enemy", enemy);
        }

        public static void RemoveBattle(this Player player, BattleType type)
        {
            player.Battles.Remove((int)type);
        }

        public static DData CommonError(this Player player, BattleType type, string error) => ResponseUtil.CommonError(error);

        public static DData CommonError(this Player player, BattleType type, DData error) => error;
    }

    /// <summary>
    /// Asks the battle server for results.
    /// </summary>
    public static class BattleHelper
    {
        public static async ETTask<DData> QueryBattle(BattleType type, Player player, DData request, BattleCheckKind kind)
        {
            return BattleServer.Fight(request);
        }

        public static async ETTask<DData> QueryBattle(BattleType type, DData request)
        {
            return BattleServer.Fight(request);
        }

        /// <summary>
        /// Fights the player's running adventure battle again from its seed: the battle's team against
        /// the power of the node (dLv, dNode). Gives the battle log {iswin, seed}, or null without a
        /// running battle.
        /// </summary>
        public static async ETTask<DData> QueryBattleAuto(BattleType type, Player player, DData request)
        {
            DData battle = player.Battles.GetValue((int)type);
            if (battle == null)
            {
                return null;
            }

            DiamondAdventureDataConfig config = DiamondAdventureDataConfigCategory.Instance.GetConfig(
                level: request.QueryInt("dLv"), index: request.QueryInt("dNode"));
            DData result = BattleServer.Fight(new DData("seed", battle.QueryLong("seed"),
                "team", player.GetTeamDb((TeamType)battle.QueryInt("s2c")),
                "eteam", new DData("Power", config.ShowPower)));
            return result.QueryData("logDb");
        }

        /// <summary>
        /// Fights the running battle at once and keeps its log where GetBattleDb reads it; fills the
        /// response with the log, or returns an error.
        /// </summary>
        public static async ETTask<DData> StartJumpBattle(BattleType type, Player player, DData request, DData response)
        {
            DData log = await QueryBattleAuto(type, player, request);
            if (log == null)
            {
                return ResponseUtil.CommonError("Battle_NotMatch");
            }

            player.Battles[(int)type].SetData("db", log);
            response.CopyDeeply(log);
            return null;
        }
    }

    public static class BattleRecordSystem
    {
        /// <summary>
        /// Keeps the record under a new id and returns the id.
        /// </summary>
        public static string RecordZoneDestinyArena(this BattleRecordComponent component, string guid, DData data, long power)
        {
            string id = IdGenerater.GenerateId().ToString();
            component.Records[id] = new DData("guid", guid, "data", data, "power", power);
            return id;
        }
    }

    public class Mail
    {
        public string Title;
        public string Content;
        public string EventDesc;
        public List<BonusInfo> Attach = new List<BonusInfo>();

        public static class Personal
        {
            public static Mail Create(string title, string content)
            {
                return new Mail { Title = title, Content = content };
            }
        }

        /// <summary>
        /// The key followed by its arguments, for the client to render.
        /// </summary>
        public static string Localize(string key, params object[] args)
        {
            return string.Join(" ", new object[] { key }.Concat(args));
        }

        public Mail SetAttach(List<BonusInfo> bonus, string eventDesc)
        {
            Attach = bonus;
            EventDesc = eventDesc;
            return this;
        }
    }

    public static class MailComponentSystem
    {
        /// <summary>
        /// Puts the mail on the role and logs it.
        /// </summary>
        public static void Post(Mail mail, string guid)
        {
            DData[] attach = mail.Attach.Select(b => new DData("type", b.Type.ToString(), "id", b.ClassId, "num", b.Amount)).ToArray();
            Database.FindRole(guid)?.Mails.Add(new DData("title", mail.Title, "content", mail.Content, "attach", attach));
            Log.Info($"mail {guid} {mail.Title} {mail.Content} {new DData("attach", attach).ToJson()}");
        }
    }

    public static class BulletChatComponentSystem
    {
        public static void Cleanup(this BulletChatComponent self, int channel)
        {
            self.Channels.Remove(channel);
        }
    }

    public static class CrossServerComponentSystem
    {
        public static void SendBulletChat(this CrossServerComponent self, string guid, string name, int dist,
            int channel, int round, int type, string content, int num)
        {
            SingleComponent<BulletChatComponent>.Instance.Channels.Add(channel, new DData("guid", guid, "name", name,
                "dist", dist, "round", round, "type", type, "content", content, "num", num));
        }

        /// <summary>
        /// Pushes the data to every online role.
        /// </summary>
        public static void BroadcastBullet(this CrossServerComponent self, int channel, int msgId, DData data)
        {
            PlayerComponent players = SingleComponent<PlayerComponent>.Instance;
            players.BroadcastAction(role => players.Push(role, msgId, data), "BroadcastBullet");
        }
    }
}
