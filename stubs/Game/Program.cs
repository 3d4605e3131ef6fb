// The stand-in host program's start: a lone host, or --server <port> / --client <id> <port> on
// 127.0.0.1; loads the plug-in beside it, runs a few frames as at the main menu, starts a round,
// then runs the commands read from standard input at 60 frames a second until quit or end of input.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Game
{
    static class Program
    {
        static int Main(string[] args)
        {
            var host = new Host(Console.Out) { RealTime = true };
            host.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "PastelScrap.dll"));
            host.Frames(3);
            host.StartRound();
            if (args.Length >= 2 && args[0] == "--server")
                Console.WriteLine("server listening on 127.0.0.1:" + host.Net.StartServer(int.Parse(args[1])));
            else if (args.Length >= 3 && args[0] == "--client")
            {
                host.Net.StartClient(ulong.Parse(args[1]), int.Parse(args[2]));
                Console.WriteLine("client " + args[1] + " joined 127.0.0.1:" + args[2]);
            }
            else host.Net.StartServer();

            var lines = new BlockingCollection<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line))
                {
                    if (line.Trim() == "quit") break;
                    host.Run(line);
                }
                host.Frame();
            }
            return 0;
        }
    }
}
