// Stand-in for the log-record collector, which can't be had here: each record is one line of the
// server log.
using System.Linq;
using ETModel;

namespace ETHotfix
{
    public static partial class Api
    {
        public static class LogRecord
        {
            public static void Send(string type, params object[] args)
            {
                Log.Info($"logrecord {type} {string.Join(" ", args.Select(a => a is DData d ? d.ToJson() : a?.ToString() ?? "null"))}");
            }
        }
    }
}
