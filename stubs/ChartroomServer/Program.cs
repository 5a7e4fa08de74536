/*
 * Command-line start of the stand-in server for the Chartroom site and GitHub:
 *   dotnet run --project stubs/ChartroomServer -- --port 5123
 * prints "Listening on http://127.0.0.1:5123" once it answers, then one line per request, and
 * runs until Ctrl+C. Point the Unity stand-in at it with STANDIN_WEB_BASE=http://127.0.0.1:5123.
 * Without --port it takes 5123; --port 0 takes a free one.
 */
using System;
using System.Threading;

namespace ChartroomStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 5123;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port) &&
                    port >= 0 && port <= 65535)
                {
                    i++;
                    continue;
                }
                Console.Error.WriteLine("Usage: ChartroomServer [--port N]");
                return 2;
            }

            using (Server server = Server.Start(port))
            {
                server.Log = Console.Out;
                Console.WriteLine("Listening on " + server.BaseUrl);
                ManualResetEventSlim stop = new ManualResetEventSlim();
                Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }
            return 0;
        }
    }
}
