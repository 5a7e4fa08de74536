/*
 * Fetches public catalog, course-board and world JSON with plain GETs, signs the player in to
 * GitHub with the OAuth device flow, and files a finished voyage as a GitHub issue using the
 * stored token. All network work runs as Unity coroutines that report through a callback taking
 * either a result or an error message, so failures reach the caller as text rather than
 * exceptions. HttpGet and HttpPostJson record the request in flight so AbortPending can cancel it
 * from outside the coroutine. The token and login are loaded from an encrypted per-user file in
 * the constructor, replaced after a successful device login and erased by SignOut. Boards and
 * world details are cached per key until a forced refresh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace VoyageRecorder
{
    /// <summary>
    /// Chartroom Voyages integration: catalog fetch (no auth), GitHub device-flow sign-in,
    /// and one-shot leaderboard submission.
    ///
    /// Token storage: Sailwind runs under Mono whose DPAPI/ProtectedData icalls are not
    /// implemented, so the GitHub token is protected with native Crypt32 CryptProtectData
    /// (per-user scope). It lives outside BepInEx\config so it is never committed to git.
    /// </summary>
    internal sealed class ChartroomClient
    {
        /// <summary>Public OAuth App client id (no secret — not confidential).</summary>
        public const string DefaultGitHubClientId = "YOUR_GITHUB_OAUTH_CLIENT_ID";

        /// <summary>
        /// Sent on every request; GitHub's REST API requires a User-Agent header.
        /// </summary>
        private const string UserAgent = "Sailwind-VoyageRecorder/0.4.7";

        /// <summary>
        /// Null or empty means signed out; set only by LoadSavedToken and a successful
        /// DeviceLoginFlow, and cleared by SignOut.
        /// </summary>
        private string accessToken;
        /// <summary>
        /// Fixed at construction; both loading and saving use this one path.
        /// </summary>
        private readonly string tokenPath;

        /// <summary>
        /// Null until the first successful FetchCatalog; a failed download leaves the earlier lists
        /// in place.
        /// </summary>
        public List<ChartroomCatalog.SiteWorld> Worlds { get; private set; }
        public List<ChartroomCatalog.SiteCourseSummary> Courses { get; private set; }

        /// <summary>Abort any in-flight catalog/board transfer (Chartroom closed or mouse grabbed).</summary>
        public void AbortPending()
        {
            // The field is taken and cleared before aborting, so the finishing coroutine's own
            // check no longer matches it. Every kind of request goes through this field, so
            // sign-in polls and issue submits are cancelled as well as catalog loads. Any
            // exception from Abort is ignored.
            UnityWebRequest req = activeRequest;
            activeRequest = null;
            if (req != null)
            {
                try { req.Abort(); } catch { }
            }
        }
        public string SignedInUser { get; private set; }
        /// <summary>True when a GitHub token is available for submit or authenticated boards.</summary>
        public bool IsSignedIn
        {
            // Only checks that a token is present; it is not verified against GitHub here.
            get { return !string.IsNullOrEmpty(accessToken); }
        }

        public ChartroomClient()
        {
            // An empty folder path falls back to the working directory, giving
            // .\VoyageRecorder\github.dat.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            tokenPath = Path.Combine(string.IsNullOrEmpty(appData) ? "." : appData, "VoyageRecorder", "github.dat");
            // Reads any saved sign-in at once, so IsSignedIn and SignedInUser are valid right
            // after construction.
            LoadSavedToken();
        }

        /// <summary>True if the world can accept live submissions (approved).</summary>
        public bool IsWorldPublished(string worldKey)
        {
            // Without a catalog only the exact key "vanilla" counts as published. That comparison
            // is case-sensitive, so "Vanilla" returns false there, while the catalog scan below
            // ignores case. An empty key always returns false.
            if (string.IsNullOrEmpty(worldKey) || Worlds == null)
                return worldKey == "vanilla"; // fall back: keep usable if catalog missing
            // Any world listed in the downloaded catalog counts as published.
            foreach (ChartroomCatalog.SiteWorld w in Worlds)
            {
                if (string.Equals(w.Key, worldKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keyed ignoring case, so "Alpha" and "alpha" share one entry; entries last for the
        /// client's lifetime and are replaced only by a forced refresh.
        /// </summary>
        private readonly Dictionary<string, ChartroomCatalog.CourseBoard> boardCache =
            new Dictionary<string, ChartroomCatalog.CourseBoard>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, ChartroomCatalog.WorldDetail> worldCache =
            new Dictionary<string, ChartroomCatalog.WorldDetail>(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------------
        // Public leaderboard boards (same data as sailwind-chartroom-voyages/data/).
        // ------------------------------------------------------------------

        public IEnumerator FetchCatalog(bool forceRefresh,
            Action<List<ChartroomCatalog.SiteWorld>, List<ChartroomCatalog.SiteCourseSummary>, string> done)
        {
            // Cached lists are handed to done before the first yield, so done can run before
            // StartCoroutine returns to the caller.
            if (!forceRefresh && Worlds != null && Courses != null)
            {
                done(Worlds, Courses, null);
                yield break;
            }

            string worldsJson = null, worldsErr = null;
            // Worlds are fetched before courses, and either failure ends the fetch; nothing is
            // parsed until both downloads succeed.
            yield return HttpGet("https://chartroom.example/sailwind-chartroom-voyages/data/worlds.json", null,
                delegate (string t, string e) { worldsJson = t; worldsErr = e; });
            if (worldsErr != null) { done(null, null, worldsErr); yield break; }

            string coursesJson = null, coursesErr = null;
            yield return HttpGet("https://chartroom.example/sailwind-chartroom-voyages/data/courses.json", null,
                delegate (string t, string e) { coursesJson = t; coursesErr = e; });
            if (coursesErr != null) { done(null, null, coursesErr); yield break; }

            // Parse errors are passed to done as the exception message instead of escaping the
            // coroutine.
            try
            {
                Worlds = ChartroomCatalog.ParseWorlds(worldsJson);
                Courses = ChartroomCatalog.ParseCourses(coursesJson);
                done(Worlds, Courses, null);
            }
            catch (Exception ex) { done(null, null, ex.Message); }
        }

        public IEnumerator FetchCourseBoard(string courseId, bool forceRefresh,
            Action<ChartroomCatalog.CourseBoard, string> done)
        {
            ChartroomCatalog.CourseBoard cached;
            if (!forceRefresh && boardCache.TryGetValue(courseId, out cached))
            {
                done(cached, null);
                yield break;
            }

            // The id is URL-escaped so it stays one path segment, e.g. "a b" becomes a%20b.json.
            string url = "https://chartroom.example/sailwind-chartroom-voyages/data/boards/" +
                         Uri.EscapeDataString(courseId) + ".json";
            string raw = null, err = null;
            yield return HttpGet(url, null, delegate (string t, string e) { raw = t; err = e; });
            if (err != null) { done(null, err); yield break; }
            try
            {
                ChartroomCatalog.CourseBoard b = ChartroomCatalog.ParseCourseBoard(raw);
                // A null parse result is passed on but not cached, so the next call downloads
                // again.
                if (b != null) boardCache[courseId] = b;
                done(b, null);
            }
            catch (Exception ex) { done(null, ex.Message); }
        }

        public IEnumerator FetchWorldDetail(string worldKey, bool forceRefresh,
            Action<ChartroomCatalog.WorldDetail, string> done)
        {
            ChartroomCatalog.WorldDetail cached;
            // Same pattern as FetchCourseBoard, keyed by world key instead of course id.
            if (!forceRefresh && worldCache.TryGetValue(worldKey, out cached))
            {
                done(cached, null);
                yield break;
            }

            string url = "https://chartroom.example/sailwind-chartroom-voyages/data/worlds/" +
                         Uri.EscapeDataString(worldKey) + ".json";
            string raw = null, err = null;
            yield return HttpGet(url, null, delegate (string t, string e) { raw = t; err = e; });
            if (err != null) { done(null, err); yield break; }
            try
            {
                ChartroomCatalog.WorldDetail d = ChartroomCatalog.ParseWorldDetail(raw);
                if (d != null) worldCache[worldKey] = d;
                done(d, null);
            }
            catch (Exception ex) { done(null, ex.Message); }
        }

        // ------------------------------------------------------------------
        // GitHub OAuth device flow (no redirect URI needed).
        // ------------------------------------------------------------------

        internal sealed class DeviceCodeInfo
        {
            /// <summary>
            /// Sent back to GitHub on every poll; the player never sees it.
            /// </summary>
            public string DeviceCode;
            /// <summary>
            /// The short code the player types at VerificationUri.
            /// </summary>
            public string UserCode;
            public string VerificationUri;
            /// <summary>
            /// At least 5; the poll loop adds 5 each time GitHub answers slow_down.
            /// </summary>
            public int IntervalSeconds;
            /// <summary>
            /// At least 60; sets the real-time deadline for polling.
            /// </summary>
            public int ExpiresInSeconds;
        }

        /// <summary>
        /// Requests a device code, hands it to onCode for display, then polls until GitHub grants
        /// or refuses a token. onFinished is called exactly once, with (login, null) on success or
        /// (null, message) on any failure.
        /// </summary>
        public IEnumerator DeviceLoginFlow(string clientId, Action<DeviceCodeInfo> onCode,
            Action<string, string> onFinished)
        {
            if (string.IsNullOrWhiteSpace(clientId))
            {
                onFinished(null, "No GitHub OAuth Client ID is configured.");
                yield break;
            }

            // The public_repo scope is what later lets SubmitIssue open an issue in a public
            // repository.
            string body = SimpleJson.Stringify(new Dictionary<string, object>
            {
                { "client_id", clientId.Trim() },
                { "scope", "public_repo" }
            });

            string raw = null, err = null;
            yield return HttpPostJson("https://github.com/login/device/code", body, null,
                delegate (string t, string e) { raw = t; err = e; });
            if (err != null) { onFinished(null, err); yield break; }

            DeviceCodeInfo info;
            try
            {
                Dictionary<string, object> r = SimpleJson.ParseObject(raw);
                string deviceCode = r != null ? SimpleJson.Str(r, "device_code", null) : null;
                string userCode = r != null ? SimpleJson.Str(r, "user_code", null) : null;
                // verification_uri falls back to the standard device page when the reply omits it.
                string verifUri = r != null ? SimpleJson.Str(r, "verification_uri", "https://github.com/login/device") : null;
                if (string.IsNullOrEmpty(deviceCode) || string.IsNullOrEmpty(userCode))
                {
                    // A successful response lacking either code is treated as failure, passing on
                    // error_description when present.
                    onFinished(null, (r != null ? SimpleJson.Str(r, "error_description", null) : null) ??
                        "GitHub did not return a device code.");
                    yield break;
                }
                // Example: a missing or zero interval gives 5; expires_in 30 becomes 60, and a
                // missing one becomes 900.
                info = new DeviceCodeInfo
                {
                    DeviceCode = deviceCode,
                    UserCode = userCode,
                    VerificationUri = verifUri,
                    IntervalSeconds = Math.Max(5, SimpleJson.Int(r, "interval") ?? 5),
                    ExpiresInSeconds = Math.Max(60, SimpleJson.Int(r, "expires_in") ?? 900)
                };
            }
            catch (Exception ex) { onFinished(null, ex.Message); yield break; }

            // onCode runs before any polling, so the player can read the code during the first
            // wait.
            onCode(info);

            // Real time is used, with WaitForSecondsRealtime below, so pausing or time scaling
            // neither stretches nor freezes the flow.
            float deadline = Time.realtimeSinceStartup + info.ExpiresInSeconds;
            int waitSeconds = info.IntervalSeconds;
            // The wait comes before each poll, so the first request goes out one interval after
            // the code is shown. Example: 900 seconds at 5-second intervals allow about 180 polls,
            // fewer after slow_down. The deadline is checked only between polls.
            while (Time.realtimeSinceStartup < deadline)
            {
                yield return new WaitForSecondsRealtime(waitSeconds);

                string poll = SimpleJson.Stringify(new Dictionary<string, object>
                {
                    { "client_id", clientId.Trim() },
                    { "device_code", info.DeviceCode },
                    { "grant_type", "urn:ietf:params:oauth:grant-type:device_code" }
                });
                string pRaw = null, pErr = null;
                yield return HttpPostJson("https://github.com/login/oauth/access_token", poll, null,
                    delegate (string t, string e) { pRaw = t; pErr = e; });
                // A transport or HTTP error ends the flow at once rather than retrying.
                if (pErr != null) { onFinished(null, pErr); yield break; }

                Dictionary<string, object> j = SafeParse(pRaw);
                string tok = j != null ? SimpleJson.Str(j, "access_token", null) : null;
                if (!string.IsNullOrEmpty(tok))
                {
                    // Fetch login for display (best-effort).
                    string login = "GitHub user";
                    string uRaw = null, uErr = null;
                    // A failed login lookup is ignored; the token is still kept and saved under
                    // the fallback name.
                    yield return HttpGet("https://api.github.com/user", tok,
                        delegate (string t, string e) { uRaw = t; uErr = e; });
                    Dictionary<string, object> u = SafeParse(uRaw);
                    // An unparsable reply or missing login leaves the name as "GitHub user".
                    if (u != null) login = SimpleJson.Str(u, "login", "GitHub user") ?? "GitHub user";

                    // State is set before SaveToken, so the session stays signed in for this run
                    // even if the file cannot be written.
                    accessToken = tok;
                    SignedInUser = login;
                    SaveToken(tok, login);
                    onFinished(login, null);
                    yield break;
                }

                // An unparsable reply gives null, which matches no case below and ends in the
                // generic failure. authorization_pending waits one more interval; slow_down
                // lengthens every later wait by 5 seconds, e.g. 5 becomes 10, then 15.
                string errorCode = j != null ? SimpleJson.Str(j, "error", "") : null;
                if (errorCode == "authorization_pending")
                    continue;
                if (errorCode == "slow_down") { waitSeconds += 5; continue; }
                // expired_token and access_denied share one message; any other error uses GitHub's
                // description when given.
                onFinished(null, errorCode == "expired_token" || errorCode == "access_denied"
                    ? "GitHub sign-in was cancelled or expired."
                    : (j != null ? SimpleJson.Str(j, "error_description", null) : null)
                        ?? "GitHub sign-in failed.");
                yield break;
            }
            // Reached only when the deadline passes without a token or a final error.
            onFinished(null, "GitHub sign-in timed out.");
        }

        public void SignOut()
        {
            // Memory is cleared first, so this client is signed out even if deleting the file
            // fails; delete errors are ignored.
            accessToken = null;
            SignedInUser = null;
            try { if (File.Exists(tokenPath)) File.Delete(tokenPath); }
            catch { }
        }

        // ------------------------------------------------------------------
        // Submission: POST a GitHub issue that the site pipeline parses.
        // ------------------------------------------------------------------

        internal sealed class SubmitResult
        {
            /// <summary>
            /// Ok true comes with IssueUrl; Ok false comes with Error.
            /// </summary>
            public bool Ok;
            public string IssueUrl;
            public string Error;
        }

        /// <summary>
        /// Fails before any request when there is no token or the body is too large, then posts one
        /// issue and reports its web URL. Nothing is retried.
        /// </summary>
        public IEnumerator SubmitIssue(string title, string body, string label,
            Action<SubmitResult> done)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                done(new SubmitResult { Ok = false, Error = "Not signed in to GitHub." });
                yield break;
            }

            // The limit counts UTF-16 characters, not bytes, and an oversized body is refused
            // before anything is sent.
            const int MaxBody = 65000;
            if (body.Length > MaxBody)
            {
                done(new SubmitResult { Ok = false, Error =
                    "Voyage is too large for an inline GitHub issue; use the browser form instead." });
                yield break;
            }

            const string url = "https://api.github.com/repos/example-owner/sailwind-chartroom-voyages/issues";
            // GitHub expects labels as a JSON array, so the single label is wrapped in a list.
            string jsonBody = SimpleJson.Stringify(new Dictionary<string, object>
            {
                { "title", title },
                { "body", body },
                { "labels", new List<object> { label } }
            });

            string raw = null, err = null;
            yield return HttpPostJson(url, jsonBody, accessToken,
                delegate (string t, string e) { raw = t; err = e; });
            if (err != null) { done(new SubmitResult { Ok = false, Error = err }); yield break; }

            // A created issue is recognised only by html_url in the reply; otherwise GitHub's
            // message, if any, becomes the error.
            Dictionary<string, object> j = SafeParse(raw);
            string htmlUrl = j != null ? SimpleJson.Str(j, "html_url", null) : null;
            if (string.IsNullOrEmpty(htmlUrl))
            {
                done(new SubmitResult { Ok = false, Error = j != null
                     ? SimpleJson.Str(j, "message", null) ?? "GitHub did not accept the submission."
                     : "GitHub did not accept the submission." });
                yield break;
            }
            done(new SubmitResult { Ok = true, IssueUrl = htmlUrl });
        }

        // ------------------------------------------------------------------
        // HTTP plumbing (UnityWebRequest).
        // ------------------------------------------------------------------

        private UnityWebRequest activeRequest;

        /// <summary>
        /// Downloads url as text and calls done exactly once: (body, null) on success, with an
        /// empty string standing for no body, or (null, message) on failure. The message prefers a
        /// JSON message field from the response, then Unity's error text, then e.g. "HTTP 404".
        /// </summary>
        private IEnumerator HttpGet(string url, string bearerToken, Action<string, string> done)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                // Recorded so AbortPending can cancel it; only one request is tracked, so a newer
                // one replaces this entry.
                activeRequest = req;
                // Seconds; GETs get 15, POSTs 20.
                req.timeout = 15;
                req.SetRequestHeader("User-Agent", UserAgent);
                req.SetRequestHeader("Accept", "application/json");
                if (!string.IsNullOrEmpty(bearerToken))
                    req.SetRequestHeader("Authorization", "Bearer " + bearerToken);
                yield return req.SendWebRequest();
                // Cleared only if still this request, so finishing does not erase a later
                // request's entry.
                if (activeRequest == req)
                    activeRequest = null;
                if (req.isNetworkError || req.isHttpError)
                {
                    // GitHub API errors carry a JSON body with a message field, which says more
                    // than the status text.
                    Dictionary<string, object> j = SafeParse(req.downloadHandler?.text);
                    done(null, (j != null ? SimpleJson.Str(j, "message", null) : null) ?? req.error ?? ("HTTP " + req.responseCode));
                }
                else done(req.downloadHandler?.text ?? "", null);
            }
        }

        /// <summary>
        /// Same contract as HttpGet, but sends jsonBody as UTF-8 and buffers the reply.
        /// </summary>
        private IEnumerator HttpPostJson(string url, string jsonBody, string bearerToken,
            Action<string, string> done)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(jsonBody);
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                activeRequest = req;
                req.uploadHandler = new UploadHandlerRaw(bytes);
                // Needed because this constructor attaches no download handler, unlike
                // UnityWebRequest.Get.
                req.downloadHandler = new DownloadHandlerBuffer();
                req.timeout = 20;
                req.SetRequestHeader("User-Agent", UserAgent);
                req.SetRequestHeader("Accept", "application/json");
                req.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                if (!string.IsNullOrEmpty(bearerToken))
                    req.SetRequestHeader("Authorization", "Bearer " + bearerToken);
                yield return req.SendWebRequest();
                if (activeRequest == req)
                    activeRequest = null;
                if (req.isNetworkError || req.isHttpError)
                {
                    Dictionary<string, object> j = SafeParse(req.downloadHandler?.text);
                    done(null, (j != null ? SimpleJson.Str(j, "message", null) : null) ?? req.error ?? ("HTTP " + req.responseCode));
                }
                else done(req.downloadHandler?.text ?? "", null);
            }
        }

        /// <summary>
        /// Returns null for any text ParseObject rejects, so callers treat bad or missing JSON as
        /// absent.
        /// </summary>
        private static Dictionary<string, object> SafeParse(string text)
        {
            try { return SimpleJson.ParseObject(text); }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Token persistence: DPAPI via Crypt32 P/Invoke (works under Mono
        // where System.Security.Cryptography.ProtectedData does not).
        // ------------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DataBlob
        {
            /// <summary>
            /// Matches the Win32 DATA_BLOB layout: a byte count, then a pointer to the bytes.
            /// </summary>
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// DPAPI allocates pDataOut itself, so its pointer must be released with LocalFree.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            string szDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            IntPtr ppszDataDescr,
            IntPtr pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            out DataBlob pDataOut);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Writes the token and login as JSON encrypted for the current Windows user, replacing any
        /// earlier file. All errors are swallowed, so a failed save only means the next session
        /// starts signed out.
        /// </summary>
        private void SaveToken(string token, string login)
        {
            try
            {
                string dir = Path.GetDirectoryName(tokenPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                string json = SimpleJson.Stringify(new Dictionary<string, object>
                {
                    { "token", token },
                    { "login", login ?? "" }
                });
                byte[] plain = Encoding.UTF8.GetBytes(json);
                File.WriteAllBytes(tokenPath, ProtectBytes(plain));
            }
            catch { }
        }

        /// <summary>
        /// Reverses SaveToken; a missing file, undecryptable data or bad JSON all leave the client
        /// signed out.
        /// </summary>
        private void LoadSavedToken()
        {
            try
            {
                if (!File.Exists(tokenPath)) return;
                byte[] encrypted = File.ReadAllBytes(tokenPath);
                // Null when decryption fails, for example when the file was written by a different
                // Windows user.
                byte[] plain = UnprotectBytes(encrypted);
                if (plain == null) return;
                string json = Encoding.UTF8.GetString(plain);
                Dictionary<string, object> d = SimpleJson.ParseObject(json);
                accessToken = d != null ? SimpleJson.Str(d, "token", null) : null;
                SignedInUser = d != null ? SimpleJson.Str(d, "login", null) : null;
            }
            catch
            {
                accessToken = null;
                SignedInUser = null;
            }
        }

        /// <summary>
        /// Copies plain into unmanaged memory, has DPAPI encrypt it with no extra entropy and flags
        /// 0, and copies the result back. Throws if DPAPI refuses, which SaveToken catches.
        /// </summary>
        private static byte[] ProtectBytes(byte[] plain)
        {
            DataBlob input = new DataBlob { cbData = plain.Length, pbData = Marshal.AllocHGlobal(plain.Length) };
            DataBlob output = new DataBlob();
            try
            {
                Marshal.Copy(plain, 0, input.pbData, plain.Length);
                if (!CryptProtectData(ref input, "VoyageRecorder", IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, 0, out output))
                    throw new InvalidOperationException("DPAPI protect failed.");
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // Both buffers are released on every path: ours with FreeHGlobal, DPAPI's with
                // LocalFree.
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }

        /// <summary>
        /// Mirrors ProtectBytes, but a DPAPI failure returns null instead of throwing.
        /// </summary>
        private static byte[] UnprotectBytes(byte[] encrypted)
        {
            DataBlob input = new DataBlob { cbData = encrypted.Length, pbData = Marshal.AllocHGlobal(encrypted.Length) };
            DataBlob output = new DataBlob();
            try
            {
                Marshal.Copy(encrypted, 0, input.pbData, encrypted.Length);
                if (!CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                        IntPtr.Zero, 0, out output))
                    return null;
                byte[] result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                if (input.pbData != IntPtr.Zero) Marshal.FreeHGlobal(input.pbData);
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }
    }
}
