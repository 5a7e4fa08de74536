/*
 * The example host's entry point: dotnet run --project example -- [input file] [--data <folder>]
 * plays the acts in the input file, or standard input, one a line (see Host.Play).
 */
using System;
using System.IO;

namespace ExampleHost
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string input = null, data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else input = args[i];
            }
            Host host = new Host(data);
            using (TextReader acts = input != null ? new StreamReader(input) : Console.In)
            {
                string line;
                while ((line = acts.ReadLine()) != null)
                {
                    try
                    {
                        host.Play(line);
                    }
                    catch (ArgumentException e)
                    {
                        Console.WriteLine("[host] " + e.Message);
                    }
                }
            }
            Console.WriteLine("[host] logs in " + host.RecorderFolder);
            return 0;
        }
    }
}
