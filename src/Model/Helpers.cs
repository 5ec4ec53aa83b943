using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ETModel
{
    /// <summary>
    /// The server log, on stderr, so that stdout stays the client protocol.
    /// </summary>
    public static class Log
    {
        public static TextWriter Writer = Console.Error;

        public static void Info(string msg) => Writer.WriteLine($"[{DateMgr.Game.GetTimeDesc(DateMgr.Game.Now)}] INFO {msg}");

        public static void Event(string msg) => Writer.WriteLine($"[{DateMgr.Game.GetTimeDesc(DateMgr.Game.Now)}] EVENT {msg}");

        public static void Error(Exception e) => Writer.WriteLine($"[{DateMgr.Game.GetTimeDesc(DateMgr.Game.Now)}] ERROR {e}");
    }

    public static class ResponseUtil
    {
        public static DData Success => new DData();

        public static DData CommonError(string from)
        {
            return new DData("error", from ?? "");
        }
    }

    public static class ErrType
    {
        public static bool IsSuccess(DData d)
        {
            return d != null && d.Query("error") == null;
        }
    }

    public static class IdGenerater
    {
        private static long s_Value = DateTimeOffset.UtcNow.ToUnixTimeSeconds() << 20;

        public static long GenerateId() => ++s_Value;
    }

    /// <summary>
    /// A random source: I is shared, Get(seed) gives a repeatable one.
    /// </summary>
    public class RandomX : IDisposable
    {
        public static RandomX I = new RandomX(new Random());

        private readonly Random m_Random;

        private RandomX(Random random)
        {
            m_Random = random;
        }

        public static RandomX Get(int seed) => new RandomX(new Random(seed));

        public int Next(int max) => m_Random.Next(max);

        /// <summary>
        /// Picks a key with a chance in proportion to its weight.
        /// </summary>
        public T Select<T>(Dictionary<T, int> weights)
        {
            int value = m_Random.Next(weights.Values.Where(w => w > 0).Sum());
            foreach (KeyValuePair<T, int> kv in weights)
            {
                if (kv.Value <= 0)
                {
                    continue;
                }
                if (value < kv.Value)
                {
                    return kv.Key;
                }
                value -= kv.Value;
            }
            return default;
        }

        /// <summary>
        /// Count different items of the list in a random order; null for no list.
        /// </summary>
        public List<T> SelectItems<T>(List<T> items, int count)
        {
            return items == null ? null : SelectNFromM(items.Count, count).Select(i => items[i]).ToList();
        }

        /// <summary>
        /// N different indexes below m (fewer when m is smaller).
        /// </summary>
        public int[] SelectNFromM(int m, int n)
        {
            List<int> indexes = Enumerable.Range(0, Math.Max(m, 0)).ToList();
            Disorder(indexes);
            return indexes.Take(Math.Max(n, 0)).ToArray();
        }

        public void Disorder<T>(List<T> list) => Disorder(list, 0, list.Count);

        public void Disorder<T>(List<T> list, int start, int count)
        {
            for (int i = count - 1; i > 0; i--)
            {
                int j = m_Random.Next(i + 1);
                (list[start + i], list[start + j]) = (list[start + j], list[start + i]);
            }
        }

        public void Dispose()
        {
        }
    }

    public static class SortHelper
    {
        /// <summary>
        /// Puts v into bits [start, start + bits) of value; reverse stores the field inverted, so
        /// that a larger v sorts lower.
        /// </summary>
        public static void SetSortValueBits(this ref ulong value, int start, int bits, long v, bool reverse = false)
        {
            ulong mask = (1UL << bits) - 1;
            ulong field = Math.Min((ulong)Math.Max(v, 0), mask);
            if (reverse)
            {
                field = mask - field;
            }
            value = (value & ~(mask << start)) | (field << start);
        }
    }

    public static class CollectionExtensions
    {
        /// <summary>
        /// A stable sort by key.
        /// </summary>
        public static void SortQ<T>(this List<T> list, Func<T, ulong> key, bool ascending)
        {
            List<T> sorted = ascending ? list.OrderBy(key).ToList() : list.OrderByDescending(key).ToList();
            list.Clear();
            list.AddRange(sorted);
        }

        public static void Foreach<TKey, TValue>(this Dictionary<TKey, TValue> dict, Action<TKey, TValue> action)
        {
            foreach (KeyValuePair<TKey, TValue> kv in dict)
            {
                action(kv.Key, kv.Value);
            }
        }

        public static TValue GetValue<TKey, TValue>(this Dictionary<TKey, TValue> dict, TKey key)
        {
            return dict.TryGetValue(key, out TValue value) ? value : default;
        }

        /// <summary>
        /// Appends the value to the key's list, creating the list when absent.
        /// </summary>
        public static void Add<TKey, TValue>(this Dictionary<TKey, List<TValue>> dict, TKey key, TValue value)
        {
            if (!dict.TryGetValue(key, out List<TValue> list))
            {
                list = new List<TValue>();
                dict[key] = list;
            }
            list.Add(value);
        }

        public static TValue Get<TKey1, TKey2, TValue>(this Dictionary<TKey1, Dictionary<TKey2, TValue>> dict, TKey1 key1, TKey2 key2)
        {
            return dict.TryGetValue(key1, out Dictionary<TKey2, TValue> inner) ? inner.GetValue(key2) : default;
        }
    }

    /// <summary>
    /// Role guids are the base-36 texts of role uids.
    /// </summary>
    public static class RadixHelper
    {
        private const string Digits = "0123456789abcdefghijklmnopqrstuvwxyz";

        public static string UID(long uid)
        {
            if (uid <= 0)
            {
                return "0";
            }

            string text = "";
            for (; uid > 0; uid /= 36)
            {
                text = Digits[(int)(uid % 36)] + text;
            }
            return text;
        }

        /// <summary>
        /// -1 for a text that is not base 36.
        /// </summary>
        public static long UID(string guid)
        {
            long uid = 0;
            foreach (char c in guid.ToLowerInvariant())
            {
                int digit = Digits.IndexOf(c);
                if (digit < 0)
                {
                    return -1;
                }
                uid = uid * 36 + digit;
            }
            return uid;
        }
    }

    /// <summary>
    /// The settings of src/Config/App.json.
    /// </summary>
    public static class App
    {
        public static AppConfig Config = new AppConfig();

        public static int DistId => Config.DistId;

        public static void Load(string file)
        {
            Config = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(file));
        }
    }

    public class AppConfig
    {
        public int DistId;
        /// <summary>
        /// Whether this process hosts the zone (the cross-server components).
        /// </summary>
        public bool Zone;
        public CrossServerSettings CrossServer = new CrossServerSettings();
    }

    public class CrossServerSettings
    {
        public List<int> Dists = new List<int>();

        [JsonIgnore]
        public DistConfig LastDistConfig => new DistConfig { DistId = Dists.LastOrDefault() };
    }

    public class DistConfig
    {
        public int DistId;
    }

    public static class DateMgr
    {
        public static GameClock Game = new GameClock();
    }

    /// <summary>
    /// The game clock: unix seconds that start at a set time and run at a set speed.
    /// </summary>
    public class GameClock
    {
        private const string DescFormat = "yyyyMMddHHmmss";
        private readonly Stopwatch m_Watch = Stopwatch.StartNew();
        private long m_Start = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        private double m_Speed = 1;

        public int Now => (int)(m_Start + (long)(m_Watch.Elapsed.TotalSeconds * m_Speed));

        /// <summary>
        /// The clock reads now from here on, moving speed game seconds a real second.
        /// </summary>
        public void Set(long now, double speed)
        {
            m_Start = now;
            m_Speed = speed;
            m_Watch.Restart();
        }

        public static long Parse(string time)
        {
            DateTime local = DateTime.ParseExact(time, DescFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            return new DateTimeOffset(local).ToUnixTimeSeconds();
        }

        public bool IsSameDay(int time1, int time2)
        {
            return ToLocal(time1).Date == ToLocal(time2).Date;
        }

        public string GetTimeDesc(long time, string format = null)
        {
            return ToLocal(time).ToString(format ?? DescFormat, CultureInfo.InvariantCulture);
        }

        private static DateTime ToLocal(long time) => DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;
    }
}
