/*
 * Holds the data for the zone's arena ladder, the zone's cup and the game-side cup sync state,
 * mostly as plain containers for Newtonsoft.Json. Derived indexes such as Ranks and the guid
 * lookup are marked JsonIgnore and rebuilt in memory. Cup members are keyed by number and found by
 * guid through a lazily rebuilt index. Votes are keyed by "guid#round" text, and vote matches are
 * keyed by round, with their fields read from a DData.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ETModel
{
    /// <summary>
    /// The zone's arena ladder.
    /// </summary>
    public class ZoneDestinyArenaComponent
    {
        public ZoneDestinyArena Data { get; set; }
        public Dictionary<string, int> InBattleDict { get; set; }
        public ChainTimer Timer { get; set; }
    }

    public class ZoneDestinyArena
    {
        public DestinyArenaProfile Profile = new DestinyArenaProfile();
    }

    public class DestinyArenaProfile
    {
        public long Version { get; set; }
        public int State { get; set; }

        public void Clear()
        {
            Version = 0;
            State = 0;
        }
    }

    /// <summary>
    /// The game side of the cup: the season the zone last synced and the vote-list cache.
    /// </summary>
    public class DestinyArenaCupMatchComponent
    {
        public int Number { get; set; }
        public long Version { get; set; }
        public int LastNumber { get; set; }
        public ChainTimer Timer { get; set; }
        public DData[] VoteList { get; set; }
        public long VoteCookie { get; set; }
    }

    /// <summary>
    /// The zone's cup.
    /// </summary>
    public class ZoneDestinyArenaCupComponent
    {
        public ZoneDestinyArenaCup Data { get; set; }
        public ChainTimer Timer { get; set; }
        public Dictionary<int, Dictionary<int, int>> VoteCounters = new Dictionary<int, Dictionary<int, int>>();
    }

    public class ZoneDestinyArenaCup
    {
        public ZoneDestinyArenaCupProfile Profile = new ZoneDestinyArenaCupProfile();
        public ZoneDestinyArenaCupMemberContainer Members = new ZoneDestinyArenaCupMemberContainer();
        public ZoneDestinyArenaCupVoteUserContainer VoteUsers = new ZoneDestinyArenaCupVoteUserContainer();
        public ZoneDestinyArenaCupMatchContainer VoteMatches = new ZoneDestinyArenaCupMatchContainer();

        /// <summary>
        /// Only the member count decides this; votes and matches are not checked.
        /// </summary>
        [JsonIgnore]
        public bool IsEmpty => Members.Count == 0;
    }

    public class ZoneDestinyArenaCupProfile
    {
        public long Version { get; set; }
        public int State { get; set; }
        public int LastNumber { get; set; }
        /// <summary>
        /// Groups 0..7 and the final group 8, stored as given: the cup writes them in place.
        /// </summary>
        public Dictionary<int, int[]> FinalGroups = new Dictionary<int, int[]>();
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        /// <summary>
        /// Resets every field, including the final groups and the free-form values.
        /// </summary>
        public void Clear()
        {
            Version = 0;
            State = 0;
            LastNumber = 0;
            FinalGroups.Clear();
            Values.Clear();
        }

        public int[] GetFinalGroup(int group) => FinalGroups.GetValue(group);

        public void SetFinalGroup(int group, int[] array) => FinalGroups[group] = array;

        /// <summary>
        /// A missing group gives 0. A slot outside the group's array throws.
        /// </summary>
        public int GetFinalGroupSlot(int group, int slot) => GetFinalGroup(group)?[slot] ?? 0;

        /// <summary>
        /// Writes into the stored array itself, so anyone holding that array sees the change. A
        /// missing group throws here instead of creating one.
        /// </summary>
        public void SetFinalGroupSlot(int group, int slot, int no) => GetFinalGroup(group)[slot] = no;

        /// <summary>
        /// Null when the key is absent or the stored value is not an int[].
        /// </summary>
        public int[] GetIntArray(string key) => Values.GetValue(key) as int[];

        public void Set(string key, object value) => Values[key] = value;
    }

    public class ZoneDestinyArenaCupMemberContainer
    {
        public Dictionary<int, ZoneDestinyArenaCupMember> Members = new Dictionary<int, ZoneDestinyArenaCupMember>();

        /// <summary>
        /// Not serialized, and this class never fills it; Clear only empties it.
        /// </summary>
        [JsonIgnore]
        public List<ZoneDestinyArenaCupMember> Ranks = new List<ZoneDestinyArenaCupMember>();

        /// <summary>
        /// Not serialized, so it starts empty after loading and is filled on the first lookup by
        /// guid.
        /// </summary>
        [JsonIgnore]
        private Dictionary<string, ZoneDestinyArenaCupMember> m_ByGuid = new Dictionary<string, ZoneDestinyArenaCupMember>();

        [JsonIgnore]
        public int Count => Members.Count;

        [JsonIgnore]
        public IEnumerable<ZoneDestinyArenaCupMember> Values => Members.Values;

        public ZoneDestinyArenaCupMember GetMember(int no) => Members.GetValue(no);

        public ZoneDestinyArenaCupMember GetMember(string guid)
        {
            // Only a count mismatch rebuilds the index. A member replaced under an existing number
            // keeps the counts equal, so RefreshMembers has to be called directly in that case.
            if (m_ByGuid.Count != Members.Count)
            {
                RefreshMembers();
            }
            // A null guid gives null, though the rebuild above may already have run.
            return guid == null ? null : m_ByGuid.GetValue(guid);
        }

        public void AddMember(string guid, int no, int score)
        {
            // Replaces any member stored under the same number and leaves the guid index alone.
            Members[no] = new ZoneDestinyArenaCupMember { No = no, Guid = guid, Score = score };
        }

        /// <summary>
        /// Rebuilds the index by guid.
        /// </summary>
        public void RefreshMembers()
        {
            // ToDictionary throws when two members share a guid or a guid is null.
            m_ByGuid = Members.Values.ToDictionary(m => m.Guid);
        }

        public void Clear()
        {
            Members.Clear();
            Ranks.Clear();
            m_ByGuid.Clear();
        }
    }

    public class ZoneDestinyArenaCupMember
    {
        public int No;
        public string Guid;
        public long Score { get; set; }
        public int WinTimes { get; set; }
        public int Opponent { get; set; }
        public DData Team { get; set; }
    }

    /// <summary>
    /// Votes by "guid#round": targets and coins.
    /// </summary>
    public class ZoneDestinyArenaCupVoteUserContainer
    {
        public Dictionary<string, (int[] targets, int num)> Votes = new Dictionary<string, (int[] targets, int num)>();

        [JsonIgnore]
        public int Count => Votes.Count;

        [JsonIgnore]
        public IEnumerable<string> Keys => Votes.Keys;

        /// <summary>
        /// An absent key gives (null, 0).
        /// </summary>
        public (int[] targets, int num) GetVote(string key) => Votes.GetValue(key);

        /// <summary>
        /// A later vote for the same guid and round replaces the earlier one and its coin count.
        /// </summary>
        public void SetVote(string key, int[] targets, int num) => Votes[key] = (targets, num);

        public void Clear() => Votes.Clear();
    }

    public class ZoneDestinyArenaCupMatchContainer
    {
        public Dictionary<int, ZoneDestinyArenaCupMatch> Matches = new Dictionary<int, ZoneDestinyArenaCupMatch>();

        [JsonIgnore]
        public int Count => Matches.Count;

        public ZoneDestinyArenaCupMatch GetMatch(int round) => Matches.GetValue(round);

        public void AddMatch(int round, DData data)
        {
            // Replaces any match for the round. Candidates come from the data's "p9" field and the
            // top three from "p10".
            Matches[round] = new ZoneDestinyArenaCupMatch
            {
                Index = round.ToString(), CandidateNos = data.QueryIntArray("p9"), Top3Nos = data.QueryIntArray("p10")
            };
        }

        public void Clear() => Matches.Clear();
    }

    public class ZoneDestinyArenaCupMatch
    {
        public string Index;
        public int[] CandidateNos;
        public int[] Top3Nos { get; set; }
    }

    public interface IRankEntry
    {
        string Guid { get; }
        long Score { get; }
        int Rank { get; }
    }

    public class RankRecord : IRankEntry
    {
        public string Guid { get; set; }
        public long Score { get; set; }
        public int Rank { get; set; }
    }

    /// <summary>
    /// Adds display fields to a ranking entry, so a list of these can be read through IRankEntry.
    /// </summary>
    public class RankMember : RankRecord
    {
        public string Name;
        public int Dist;
        public long Power;
        public int Icon;
        public long Frame;
        public long Title;
    }
}
