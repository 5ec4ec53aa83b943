using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using ETModel;

namespace ETHotfix
{
    /// <summary>
    /// dotnet run --project src -- [--now yyyyMMddHHmmss] [--speed N] [--db DIR]
    /// Reads client lines from stdin and answers on stdout; the log goes to stderr.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            double speed = 1;
            string db = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--now":
                        now = GameClock.Parse(args[i + 1]);
                        break;
                    case "--speed":
                        speed = double.Parse(args[i + 1], CultureInfo.InvariantCulture);
                        break;
                    case "--db":
                        db = args[i + 1];
                        break;
                }
            }

            Server server = Server.Start(Path.Combine(AppContext.BaseDirectory, "Config"), now, speed, db, Console.Out);

            // stdin lines are queued to the logic thread, which also ticks the timers.
            BlockingCollection<string> lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line, 50))
                {
                    string response = server.Handle(line);
                    if (response != null)
                    {
                        Console.WriteLine(response);
                    }
                }
                server.Tick();
            }
            server.Stop();
        }
    }
}
