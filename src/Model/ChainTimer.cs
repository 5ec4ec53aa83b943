using System;
using System.Collections.Generic;

namespace ETModel
{
    public enum TimeUnitType
    {
        Week,
    }

    /// <summary>
    /// A chain of timed nodes, each with a state, run by the game clock on the logic thread. With an
    /// interval the chain repeats; a cycle lasts the smallest whole number of intervals that holds
    /// the last node.
    /// </summary>
    public class ChainTimer : IDisposable
    {
        private static readonly List<ChainTimer> s_Timers = new List<ChainTimer>();

        private readonly List<(int offset, int state)> m_Nodes = new List<(int offset, int state)>();
        private string m_Name;
        private long m_Time;
        private long m_Interval;
        private int m_Offset;
        private bool m_Debug;
        private bool m_SkipLoop;
        private bool m_SkipNode;
        private Action<ChainTimer> m_Handler;
        private int m_Next;
        private long m_NodeTime;
        private bool m_Disposed;

        /// <summary>
        /// The last reached node's state, 0 before the first.
        /// </summary>
        public int State { get; private set; }

        /// <summary>
        /// The start of the current cycle.
        /// </summary>
        public long StartTime { get; private set; }

        public string StartTimeDesc => DateMgr.Game.GetTimeDesc(StartTime);

        public static ChainTimer Create(string name) => new ChainTimer { m_Name = name };

        /// <summary>
        /// Runs every started timer up to the game clock.
        /// </summary>
        public static void UpdateAll()
        {
            foreach (ChainTimer timer in s_Timers.ToArray())
            {
                timer.Update();
            }
        }

        public static void DisposeAll()
        {
            foreach (ChainTimer timer in s_Timers.ToArray())
            {
                timer.Dispose();
            }
        }

        public ChainTimer SetTime(string time) => SetTime(GameClock.Parse(time));

        public ChainTimer SetTime(long time)
        {
            m_Time = time;
            StartTime = time;
            return this;
        }

        /// <summary>
        /// An interval of whole weeks, the only unit.
        /// </summary>
        public ChainTimer SetInterval(int value, TimeUnitType unit)
        {
            m_Interval = value * 7 * 86400L;
            return this;
        }

        public ChainTimer SetHandler(Action<ChainTimer> handler)
        {
            m_Handler = handler;
            return this;
        }

        /// <summary>
        /// Nodes call the handler this many seconds after their time.
        /// </summary>
        public ChainTimer SetOffset(int offset)
        {
            m_Offset = offset;
            return this;
        }

        public ChainTimer ConfigDebug(bool value)
        {
            m_Debug = value;
            return this;
        }

        /// <summary>
        /// After a gap, go on from the current cycle without replaying the missed ones.
        /// </summary>
        public ChainTimer ConfigSkipLoop(bool value)
        {
            m_SkipLoop = value;
            return this;
        }

        /// <summary>
        /// At Start, nodes already past give their state without calling the handler.
        /// </summary>
        public ChainTimer ConfigSkipNode(bool value)
        {
            m_SkipNode = value;
            return this;
        }

        /// <summary>
        /// A node offset seconds from the cycle start.
        /// </summary>
        public ChainTimer AddNode(int offset, int state)
        {
            m_Nodes.Add((offset, state));
            return this;
        }

        /// <summary>
        /// A node delay seconds after the previous one.
        /// </summary>
        public ChainTimer AppendNode(int delay, int state)
        {
            return AddNode((m_Nodes.Count > 0 ? m_Nodes[m_Nodes.Count - 1].offset : 0) + delay, state);
        }

        private long CycleLength
        {
            get
            {
                if (m_Interval <= 0 || m_Nodes.Count == 0)
                {
                    return 0;
                }
                long last = m_Nodes[m_Nodes.Count - 1].offset;
                return Math.Max(1, (last + m_Interval - 1) / m_Interval) * m_Interval;
            }
        }

        private long CurrentCycle(long now)
        {
            long length = CycleLength;
            return length > 0 && now > m_Time ? m_Time + (now - m_Time) / length * length : m_Time;
        }

        public void Start()
        {
            long now = DateMgr.Game.Now;
            StartTime = CurrentCycle(now);
            m_Next = 0;
            State = 0;
            if (!s_Timers.Contains(this))
            {
                s_Timers.Add(this);
            }

            if (m_SkipNode)
            {
                while (m_Next < m_Nodes.Count && StartTime + m_Nodes[m_Next].offset + m_Offset <= now)
                {
                    Reach(m_Next, StartTime);
                }
            }
            Update();
        }

        private void Update()
        {
            long now = DateMgr.Game.Now;
            while (!m_Disposed)
            {
                int next = m_Next;
                long start = StartTime;
                if (next >= m_Nodes.Count)
                {
                    long length = CycleLength;
                    if (length == 0)
                    {
                        return;
                    }
                    next = 0;
                    start += length;
                    if (m_SkipLoop && now >= start + length)
                    {
                        start = CurrentCycle(now);
                    }
                }

                if (start + m_Nodes[next].offset + m_Offset > now)
                {
                    return;
                }

                StartTime = start;
                Reach(next, start);
                if (m_Debug)
                {
                    Log.Info($"[{m_Name}({StartTimeDesc})] node {next} state {State} at {DateMgr.Game.GetTimeDesc(m_NodeTime)}");
                }
                m_Handler?.Invoke(this);
            }
        }

        private void Reach(int index, long start)
        {
            State = m_Nodes[index].state;
            m_NodeTime = start + m_Nodes[index].offset;
            m_Next = index + 1;
        }

        /// <summary>
        /// The time of the last reached node.
        /// </summary>
        public long GetNodeTime() => m_NodeTime;

        /// <summary>
        /// The chain position of a state's first node; 0 stands before the first node.
        /// </summary>
        private int Position(int state)
        {
            if (state == 0)
            {
                return -1;
            }
            int index = m_Nodes.FindIndex(n => n.state == state);
            return index < 0 ? int.MaxValue : index;
        }

        private int Current => State == 0 ? -1 : m_Next - 1;

        public bool IsGreaterOrEqual(int state) => Current >= Position(state);

        public bool IsInRange(int begin, int end) => Current >= Position(begin) && Current <= Position(end);

        public bool IsInRangeNoEnd(int begin, int end) => Current >= Position(begin) && Current < Position(end);

        public void Dispose()
        {
            m_Disposed = true;
            s_Timers.Remove(this);
        }
    }
}
