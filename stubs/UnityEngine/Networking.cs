// Stand-in for UnityEngine.Networking's UnityWebRequest with its upload and download handlers: real HTTP through
// HttpClient on a worker thread, finished when isDone turns true. When the environment variable STANDIN_WEB_BASE is
// set (e.g. http://127.0.0.1:5123), every request goes to the same path and query at that address instead; when it
// is not, every request fails at once, as one that can't connect does, so no run leaves this machine.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] Payload;

        public byte[] data
        {
            get { return Payload; }
        }

        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Payload = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] Received;

        public byte[] data
        {
            get { return Received; }
        }

        public string text
        {
            get { return Received == null ? null : Encoding.UTF8.GetString(Received); }
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        readonly ManualResetEventSlim finished = new ManualResetEventSlim(false);
        Task task;
        volatile bool done;
        bool aborted;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        // Seconds; 0 means no limit.
        public int timeout { get; set; }

        public bool isDone
        {
            get { return done; }
        }

        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            headers.Add(new KeyValuePair<string, string>(name, value));
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (task != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent.");
            }
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation { webRequest = this };
            op.DoneCheck = () => done;
            op.Waiter = ms => finished.Wait(ms);
            HttpRequestMessage message = BuildMessage();
            if (timeout > 0)
            {
                cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            task = Task.Run(() => Send(message));
            return op;
        }

        // The request as HttpClient sends it, aimed at STANDIN_WEB_BASE when that is set.
        HttpRequestMessage BuildMessage()
        {
            Uri target = new Uri(url);
            string webBase = Environment.GetEnvironmentVariable("STANDIN_WEB_BASE");
            if (!string.IsNullOrEmpty(webBase))
            {
                target = new Uri(webBase.TrimEnd('/') + target.PathAndQuery);
            }
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler != null && uploadHandler.data != null)
            {
                // Unlike Unity, which sends the upload handler's contentType as the Content-Type
                // header when none is set by SetRequestHeader, this stub ignores contentType, so
                // the body carries no Content-Type unless a header supplies one.
                message.Content = new ByteArrayContent(uploadHandler.data);
            }
            foreach (KeyValuePair<string, string> header in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        async Task Send(HttpRequestMessage message)
        {
            try
            {
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("STANDIN_WEB_BASE")))
                {
                    throw new InvalidOperationException("STANDIN_WEB_BASE is not set");
                }
                using (HttpResponseMessage response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    responseCode = (long)response.StatusCode;
                    if (downloadHandler != null)
                    {
                        downloadHandler.Received = body;
                    }
                    if (responseCode >= 400)
                    {
                        isHttpError = true;
                        error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                isNetworkError = true;
                error = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e)
            {
                isNetworkError = true;
                error = "Cannot connect to destination host (" + (e.InnerException ?? e).Message + ")";
            }
            finally
            {
                message.Dispose();
                done = true;
                finished.Set();
            }
        }

        // Cancels a request in flight; it then finishes with a network error "Request aborted".
        public void Abort()
        {
            if (task != null && !done)
            {
                aborted = true;
                cancel.Cancel();
            }
        }

        /// <summary>
        /// Unity's Dispose also disposes the upload and download handlers by default; this stub
        /// only aborts a request still in flight and leaves both handlers, with any body already
        /// received, as they are.
        /// </summary>
        public void Dispose()
        {
            Abort();
        }
    }
}
