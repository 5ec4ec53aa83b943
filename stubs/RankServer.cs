// Stand-in for the rank server, which can't be had here. Boards are kept in memory by (board id,
// date): board 1021 is ordered by descending score, every other board by ascending score (on the
// arena's board 1020 the score is the rank), ties by the extra value. Positions count from 1. A
// balance mails every ranked role the bonus of its position from the reward table below.
using System.Collections.Generic;
using System.Linq;
using ETModel;

namespace ETHotfix
{
    public static partial class Api
    {
        public static class Rank
        {
            private static readonly HashSet<int> s_Descending = new HashSet<int> { 1021 };

            /// <summary>
            /// Rows: board, kind (1 daily, 0 season), first and last position, ticket item and amount.
            /// </summary>
            private static readonly (int board, int kind, int first, int last, int item, int amount)[] s_Rewards =
            {
                (1020, 1, 1, 10, 1233, 3),
                (1020, 1, 11, 256, 1233, 1),
                (1020, 0, 1, 10, 1233, 10),
                (1020, 0, 11, 256, 1233, 5),
                (1021, 0, 1, 1, 1233, 20),
                (1021, 0, 2, 3, 1233, 10),
            };

            private static Dictionary<(int, long), Dictionary<string, (long score, long extra)>> s_Boards =
                new Dictionary<(int, long), Dictionary<string, (long score, long extra)>>();

            public static void Reset()
            {
                s_Boards = new Dictionary<(int, long), Dictionary<string, (long score, long extra)>>();
            }

            /// <summary>
            /// The board of a date; date 0 reads the board's newest date.
            /// </summary>
            private static Dictionary<string, (long score, long extra)> Board(int rankId, long date)
            {
                if (date == 0)
                {
                    date = s_Boards.Keys.Where(k => k.Item1 == rankId).Select(k => k.Item2).DefaultIfEmpty(0).Max();
                }

                if (!s_Boards.TryGetValue((rankId, date), out var board))
                {
                    board = new Dictionary<string, (long score, long extra)>();
                    s_Boards[(rankId, date)] = board;
                }
                return board;
            }

            private static List<RankRecord> Ordered(int rankId, long date)
            {
                var entries = Board(rankId, date).Select(kv => (guid: kv.Key, kv.Value.score, kv.Value.extra));
                var ordered = s_Descending.Contains(rankId)
                    ? entries.OrderByDescending(e => e.score).ThenBy(e => e.extra)
                    : entries.OrderBy(e => e.score).ThenBy(e => e.extra);
                return ordered.ThenBy(e => e.guid, System.StringComparer.Ordinal)
                    .Select((e, i) => new RankRecord { Guid = e.guid, Score = e.score, Rank = i + 1 }).ToList();
            }

            private static async ETTask<IRankEntry> Detail(RankRecord record, bool detail)
            {
                if (record == null || !detail)
                {
                    return record;
                }

                DData figure = await Figure.GetAsync(record.Guid);
                return new RankMember
                {
                    Guid = record.Guid, Score = record.Score, Rank = record.Rank,
                    Name = figure?.QueryString("n"), Dist = figure?.QueryInt("dist") ?? 0, Power = figure?.QueryLong("mpw") ?? 0,
                    Icon = figure?.QueryInt("ic") ?? 0, Frame = figure?.QueryLong("hf") ?? 0, Title = figure?.QueryLong("tl") ?? 0
                };
            }

            public static void Drop(int rankId, long date)
            {
                s_Boards.Remove((rankId, date));
            }

            public static async ETTask DropAsync(int rankId, long date)
            {
                Drop(rankId, date);
            }

            public static async ETTask<RankRecord[]> QueryRecordsAsync(int rankId, int begin, int end, long date)
            {
                return Ordered(rankId, date).Where(r => r.Rank >= begin && r.Rank <= end).ToArray();
            }

            public static async ETTask<RankMember[]> QueryMembersAsync(int rankId, int begin, int end, long date)
            {
                List<RankMember> members = new List<RankMember>();
                foreach (RankRecord record in await QueryRecordsAsync(rankId, begin, end, date))
                {
                    members.Add((RankMember)await Detail(record, true));
                }
                return members.ToArray();
            }

            public static async ETTask<IRankEntry> QueryAsync(int rankId, string guid, long date = 0, bool detail = false)
            {
                return await Detail(Ordered(rankId, date).Find(r => r.Guid == guid), detail);
            }

            public static async ETTask<IRankEntry> QueryAsync(int rankId, int rank, long date, bool detail = false)
            {
                return await Detail(Ordered(rankId, date).Find(r => r.Rank == rank), detail);
            }

            /// <summary>
            /// The guid's position, 0 when it is not on the board.
            /// </summary>
            public static async ETTask<int> QueryIndexAsync(int rankId, string guid, long date)
            {
                return Ordered(rankId, date).Find(r => r.Guid == guid)?.Rank ?? 0;
            }

            public static async ETTask<int> CountAsync(int rankId, long date)
            {
                return Board(rankId, date).Count;
            }

            public static async ETTask DeleteAsync(int rankId, string guid, long date)
            {
                Board(rankId, date).Remove(guid);
            }

            /// <summary>
            /// Inserts the guid or moves it to the new score.
            /// </summary>
            public static async ETTask<bool> TryInsertAsync(int rankId, string guid, long score, long date, long extra = 0)
            {
                Board(rankId, date)[guid] = (score, extra);
                return true;
            }

            public static async ETTask<bool> TryInsertAsync(int rankId, Dictionary<string, int> entries, long date)
            {
                foreach (KeyValuePair<string, int> entry in entries)
                {
                    await TryInsertAsync(rankId, entry.Key, entry.Value, date);
                }
                return true;
            }

            /// <summary>
            /// Mails every ranked role the bonus of its position (kind 1 daily, 0 season).
            /// </summary>
            public static async ETTask BalanceRankAsync(int rankId, long date, long time, int kind)
            {
                foreach (RankRecord record in Ordered(rankId, date))
                {
                    foreach (var row in s_Rewards.Where(r => r.board == rankId && r.kind == kind && record.Rank >= r.first && record.Rank <= r.last))
                    {
                        Mail mail = Mail.Personal.Create(Mail.Localize($"Mail_Rank{rankId}_{kind}_Title"),
                                Mail.Localize($"Mail_Rank{rankId}_{kind}_Content", record.Rank))
                            .SetAttach(new List<BonusInfo> { BonusInfo.Build(itemId: row.item, amount: row.amount, endTime: 0) }, "Rank");
                        MailComponentSystem.Post(mail, record.Guid);
                    }
                }
            }
        }
    }
}
