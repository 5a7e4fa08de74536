/*
 * The one world every test plays in. The plugin, its Harmony patches and the stand-in engine are
 * static, so the example host is made once a test process and reset before each test, and the
 * tests run one at a time. The web stand-in is started once, on a free loopback port, and the
 * stand-in engine's web requests are pointed at it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ChartroomStandIn;
using ExampleHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoyageRecorder.Tests
{
    internal static class TestWorld
    {
        static Server web;

        /// <summary>The web stand-in, started on first use.</summary>
        public static Server Web
        {
            get
            {
                if (web != null) return web;
                web = Server.Start();
                web.Log = TextWriter.Null;
                Environment.SetEnvironmentVariable("STANDIN_WEB_BASE", web.BaseUrl);
                return web;
            }
        }

        /// <summary>The host, loaded on first use and reset: slot 1, aboard, no log yet.</summary>
        public static Host Fresh()
        {
            _ = Web;
            Host host = Host.Shared(output: TextWriter.Null);
            host.Reset();
            return host;
        }

        /// <summary>The log lines of one type written since the reset, parsed.</summary>
        public static List<Dictionary<string, object>> Typed(this Host host, string type, string file = null) =>
            host.Lines.Where(line => file == null || line.File == file)
                .Select(line => SimpleJson.ParseObject(line.Text))
                .Where(json => SimpleJson.Str(json, "type") == type)
                .ToList();
    }
}
