using System;
using System.IO;
using ETHotfix;
using ETModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Server.Tests
{
    /// <summary>
    /// A server started as Program starts it, on a frozen game clock, with role documents of the
    /// test's own.
    /// </summary>
    public sealed class Harness
    {
        public readonly ETHotfix.Server Server;
        public readonly StringWriter Pushes = new StringWriter();
        public readonly StringWriter Log = new StringWriter();

        private Harness(string now, string db)
        {
            ETModel.Log.Writer = Log;
            Server = ETHotfix.Server.Start(Path.Combine(AppContext.BaseDirectory, "Config"), GameClock.Parse(now), 0, db, Pushes);
        }

        /// <summary>
        /// Roles as (guid, json document).
        /// </summary>
        public static Harness Start(string now, params (string guid, string json)[] roles)
        {
            string db = Path.Combine(Path.GetTempPath(), "server-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(db);
            foreach ((string guid, string json) in roles)
            {
                File.WriteAllText(Path.Combine(db, guid + ".json"), json);
            }
            return new Harness(now, db);
        }

        public DData Send(string guid, int msgId, string json = "{}")
        {
            string line = Server.Handle($"{guid} {msgId} {json}");
            Assert.StartsWith($"{guid} {msgId} ", line);
            return DData.FromJson(line.Substring($"{guid} {msgId} ".Length));
        }

        /// <summary>
        /// Moves the clock to time and runs the timers.
        /// </summary>
        public void At(string time)
        {
            DateMgr.Game.Set(GameClock.Parse(time), 0);
            Server.Tick();
        }

        public static Role Role(string guid) => Database.FindRole(guid);

        /// <summary>
        /// A role at a level, with units of the given power (nine of them: four guards, a charger and
        /// one of each part, repeated for three arena teams) and optional extra JSON members.
        /// </summary>
        public static (string, string) Doc(string guid, int level, long power = 0, string extra = "")
        {
            string units = "";
            int iid = 1;
            for (int team = 0; team < 3; team++)
            {
                foreach (string type in new[] { "Guard", "Guard", "Guard", "Guard", "Charger", "Army", "Turret", "Armor" })
                {
                    units += $"{{\"IId\":{iid},\"UnitId\":{20000 + iid},\"Type\":\"{type}\",\"Level\":100,\"Quality\":5,\"Power\":{power}}},";
                    iid++;
                }
            }
            return (guid, $"{{\"Name\":\"{guid}\",\"Level\":{level},\"DistId\":1,\"Diamond\":1000,\"MaxPower\":{power * 24},\"UnitContainer\":[{units.TrimEnd(',')}]{extra}}}");
        }
    }
}
