// Stand-in for the battle server, which can't be had here. A battle compares the two sides' power
// (a team's Power, else the sum of its slots' Level; a team may come wrapped as {team: ...}), the
// attacker's scaled by a factor in [0.9, 1.1] drawn from the seed, so equal seeds give equal results.
using System;
using System.Linq;

namespace ETModel
{
    public static class BattleServer
    {
        /// <summary>
        /// {team, eteam, seed} gives {logDb: {iswin, seed}, resultDb: {power, epower}}.
        /// </summary>
        public static DData Fight(DData request)
        {
            long seed = request.QueryLong("seed");
            long power = GetPower(request.QueryData("team"));
            long epower = GetPower(request.QueryData("eteam"));
            double factor = 0.9 + 0.2 * new Random(unchecked((int)(seed ^ (seed >> 32)))).NextDouble();
            return new DData(
                "logDb", new DData("iswin", power * factor > epower, "seed", seed),
                "resultDb", new DData("power", power, "epower", epower));
        }

        private static long GetPower(DData team)
        {
            team = team?.QueryData("team") ?? team;
            if (team == null)
            {
                return 0;
            }

            long power = team.QueryLong("Power");
            return power > 0 ? power : team.QueryDataArray("SlotInfos")?.Sum(s => s?.QueryLong("Level") ?? 0) ?? 0;
        }
    }
}
