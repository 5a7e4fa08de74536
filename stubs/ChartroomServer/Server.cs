/*
 * Stand-in for the Chartroom Voyages site's data, and the one HttpListener on 127.0.0.1 that
 * also answers for GitHub (GitHub.cs). The site is static: a GET below
 * /sailwind-chartroom-voyages/data/ is answered with the file of that name from the data folder
 * beside this assembly (worlds.json, courses.json, boards/{id}.json, worlds/{key}.json), and a
 * missing file gets the plain-text 404 page a static host gives. Every request is written to
 * Requests before it is answered, so tests can tell a cached result from a fetched one. Each
 * request is answered on its own task, after Delay, so a test can abort one while it is in flight.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ChartroomStandIn
{
    public sealed partial class Server : IDisposable
    {
        private const string SitePrefix = "/sailwind-chartroom-voyages/data/";

        private readonly HttpListener listener;
        private readonly string dataFolder;
        // Guards every list and table of the server, since requests are answered on pool threads.
        private readonly object gate = new object();
        private readonly List<string> requests = new List<string>();

        /// <summary>For example http://127.0.0.1:5123, without a trailing slash.</summary>
        public string BaseUrl { get; }
        public int Port { get; }
        /// <summary>Time each request is held before it is answered; zero by default.</summary>
        public TimeSpan Delay { get; set; }
        /// <summary>When set, gets one line per answered request, e.g. "GET /user -> 401".</summary>
        public TextWriter Log { get; set; }

        /// <summary>Every request taken so far, in arrival order, as "METHOD /path?query".</summary>
        public IReadOnlyList<string> Requests
        {
            get { lock (gate) { return requests.ToArray(); } }
        }

        private Server(HttpListener listener, int port, string dataFolder)
        {
            this.listener = listener;
            this.dataFolder = dataFolder;
            Port = port;
            BaseUrl = "http://127.0.0.1:" + port;
        }

        /// <summary>
        /// Starts listening on 127.0.0.1 at `port`, or at a free port when it is 0. The data
        /// folder defaults to "data" beside this assembly.
        /// </summary>
        public static Server Start(int port = 0, string dataFolder = null)
        {
            dataFolder = dataFolder ?? Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location), "data");
            // A free port is found by letting the system pick one for a moment; another process
            // may take it before the listener does, so that case tries again a few times.
            for (int attempt = 1; ; attempt++)
            {
                int p = port != 0 ? port : FreePort();
                HttpListener l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + p + "/");
                try
                {
                    l.Start();
                }
                catch (Exception) when (port == 0 && attempt < 5)
                {
                    l.Close();
                    continue;
                }
                Server server = new Server(l, p, dataFolder);
                Task.Run(server.Serve);
                return server;
            }
        }

        public void Stop()
        {
            try { listener.Close(); }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Stop();
        }

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            lock (gate)
            {
                requests.Add(request.HttpMethod + " " + request.Url.PathAndQuery);
            }
            if (Delay > TimeSpan.Zero)
            {
                Thread.Sleep(Delay);
            }
            Reply reply;
            try
            {
                reply = Route(request);
            }
            catch (Exception ex)
            {
                reply = Json(500, new { message = ex.Message });
            }
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
            try
            {
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // The caller went away (an aborted request) or the server was stopped.
            }
            Log?.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + reply.Status);
        }

        private Reply Route(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            switch (request.HttpMethod + " " + path)
            {
                case "POST /login/device/code": return DeviceCode(request);
                case "POST /login/oauth/access_token": return AccessToken(request);
                case "GET /login/device": return DevicePage();
                case "GET /user": return User(request);
                case "POST " + IssuesPath: return CreateIssue(request);
            }
            if (request.HttpMethod == "GET" && path.StartsWith(SitePrefix, StringComparison.Ordinal))
            {
                return SiteFile(Uri.UnescapeDataString(path.Substring(SitePrefix.Length)));
            }
            // GitHub answers unknown API paths, and known ones with the wrong method, like this.
            return Json(404, new { message = "Not Found" });
        }

        // --- the Chartroom site's data --------------------------------------

        private Reply SiteFile(string name)
        {
            // Only names inside the data folder are served: no parent steps or backslashes.
            if (name.Length == 0 || name.Contains("..") || name.Contains('\\'))
            {
                return SiteNotFound();
            }
            string file = Path.Combine(dataFolder, name.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(file))
            {
                return SiteNotFound();
            }
            return new Reply(200, "application/json; charset=utf-8", File.ReadAllText(file));
        }

        private static Reply SiteNotFound()
        {
            // A static host's 404 is a page, not JSON, so the client falls back to its own error text.
            return new Reply(404, "text/plain; charset=utf-8", "404: File not found");
        }

        // --- replies ------------------------------------------------------------

        private sealed class Reply
        {
            public readonly int Status;
            public readonly string ContentType;
            public readonly string Body;

            public Reply(int status, string contentType, string body)
            {
                Status = status;
                ContentType = contentType;
                Body = body;
            }
        }

        private static Reply Json(int status, object value)
        {
            return new Reply(status, "application/json; charset=utf-8", JsonSerializer.Serialize(value));
        }
    }
}
