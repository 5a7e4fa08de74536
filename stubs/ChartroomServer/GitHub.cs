/*
 * Stand-in for GitHub's OAuth device flow (POST /login/device/code, POST
 * /login/oauth/access_token), its device page (GET /login/device) and the two REST API calls the
 * client makes (GET /user, POST /repos/example-owner/sailwind-chartroom-voyages/issues).
 *
 * The device endpoints read a JSON body and answer JSON, as the client asks. No one types the
 * user code anywhere: every device code answers authorization_pending for its first PendingPolls
 * polls, then expired_token when asked for with a client_id of ExpiredClientId or its 900 seconds
 * are gone, else an access token for Login. Like GitHub, the token endpoint reports these and its
 * other OAuth errors with status 200 and an error field. The API calls need a User-Agent and a
 * token issued here; issues also need the public_repo scope, and each issue taken is kept in
 * Issues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ChartroomStandIn
{
    public sealed partial class Server
    {
        /// <summary>Device codes asked for with this client_id expire after their pending polls.</summary>
        public const string ExpiredClientId = "stand-in-expired";
        public const string IssuesPath = "/repos/example-owner/sailwind-chartroom-voyages/issues";
        private const string DeviceGrantType = "urn:ietf:params:oauth:grant-type:device_code";
        private const int DeviceCodeSeconds = 900;
        private const int PollSeconds = 5;
        // GitHub's limit on an issue body, in characters.
        private const int MaxIssueBody = 65536;

        /// <summary>The login /user answers for tokens issued from now on.</summary>
        public string Login { get; set; } = "stand-in-sailor";
        /// <summary>How many polls of each device code answer authorization_pending first (at least 1).</summary>
        public int PendingPolls { get; set; } = 1;

        private sealed class DeviceGrant
        {
            public string DeviceCode;
            public string UserCode;
            public string ClientId;
            public string Scope;
            public DateTime ExpiresAt;
            public int Polls;
            public bool Expired;
            public string Token;
        }

        private sealed class TokenInfo
        {
            public string Login;
            public string Scope;
        }

        /// <summary>One issue the server took, as the client sent it.</summary>
        public sealed class Issue
        {
            public int Number;
            public string Title;
            public string Body;
            public IReadOnlyList<string> Labels;
            /// <summary>The login of the token that filed it.</summary>
            public string Login;
            public string HtmlUrl;
        }

        private readonly Dictionary<string, DeviceGrant> grants = new Dictionary<string, DeviceGrant>();
        private readonly Dictionary<string, TokenInfo> tokens = new Dictionary<string, TokenInfo>();
        private readonly List<Issue> issues = new List<Issue>();

        /// <summary>Every issue taken so far, in order; Number is the position plus one.</summary>
        public IReadOnlyList<Issue> Issues
        {
            get { lock (gate) { return issues.ToArray(); } }
        }

        /// <summary>Forgets every token issued so far, as when the player revokes the app on GitHub.</summary>
        public void RevokeTokens()
        {
            lock (gate)
            {
                tokens.Clear();
            }
        }

        // --- device flow ----------------------------------------------------------

        private Reply DeviceCode(HttpListenerRequest request)
        {
            Dictionary<string, string> fields = ReadFields(request, out string problem);
            if (fields == null)
                return Json(400, new { message = problem });
            string clientId = Field(fields, "client_id");
            if (string.IsNullOrWhiteSpace(clientId))
                return Json(400, new { message = "client_id is missing." });
            DeviceGrant grant = new DeviceGrant
            {
                DeviceCode = RandomNumberGenerator.GetHexString(40, true),
                UserCode = RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4) + "-" +
                           RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ0123456789", 4),
                ClientId = clientId,
                Scope = Field(fields, "scope") ?? "",
                ExpiresAt = DateTime.UtcNow.AddSeconds(DeviceCodeSeconds),
                Expired = clientId == ExpiredClientId,
            };
            lock (gate)
            {
                grants[grant.DeviceCode] = grant;
            }
            return Json(200, new Dictionary<string, object>
            {
                { "device_code", grant.DeviceCode },
                { "user_code", grant.UserCode },
                { "verification_uri", BaseUrl + "/login/device" },
                { "expires_in", DeviceCodeSeconds },
                { "interval", PollSeconds },
            });
        }

        private Reply AccessToken(HttpListenerRequest request)
        {
            Dictionary<string, string> fields = ReadFields(request, out string problem);
            if (fields == null)
                return Json(400, new { message = problem });
            string clientId = Field(fields, "client_id");
            if (string.IsNullOrWhiteSpace(clientId))
                return Json(400, new { message = "client_id is missing." });
            if (Field(fields, "grant_type") != DeviceGrantType)
                return OAuthError("unsupported_grant_type", "The grant type must be " + DeviceGrantType + ".");
            lock (gate)
            {
                string deviceCode = Field(fields, "device_code");
                DeviceGrant grant = deviceCode != null && grants.TryGetValue(deviceCode, out DeviceGrant g) ? g : null;
                if (grant == null)
                    return OAuthError("incorrect_device_code", "The device_code provided is not valid.");
                if (grant.ClientId != clientId)
                    return OAuthError("incorrect_client_credentials", "The client_id is not the one the device code was issued to.");
                grant.Polls++;
                if (grant.Polls <= Math.Max(1, PendingPolls))
                    return OAuthError("authorization_pending", "The authorization request is still pending.");
                if (grant.Expired || DateTime.UtcNow >= grant.ExpiresAt)
                    return OAuthError("expired_token", "The device_code has expired.");
                // Later polls of a granted code answer the same token again.
                if (grant.Token == null)
                {
                    grant.Token = "gho_" + RandomNumberGenerator.GetString(
                        "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 36);
                    tokens[grant.Token] = new TokenInfo { Login = Login, Scope = grant.Scope };
                }
                return Json(200, new Dictionary<string, object>
                {
                    { "access_token", grant.Token },
                    { "token_type", "bearer" },
                    { "scope", grant.Scope },
                });
            }
        }

        private Reply DevicePage()
        {
            return new Reply(200, "text/plain; charset=utf-8",
                "Stand-in for GitHub's device page: no code needs entering here. Each device code is granted after " +
                Math.Max(1, PendingPolls) + " pending poll(s) unless it has expired.");
        }

        private static Reply OAuthError(string error, string description)
        {
            return Json(200, new Dictionary<string, object>
            {
                { "error", error },
                { "error_description", description },
            });
        }

        // --- REST API -------------------------------------------------------------

        private Reply User(HttpListenerRequest request)
        {
            Reply refused = CheckApiCall(request, out TokenInfo token);
            if (refused != null)
                return refused;
            return Json(200, new { login = token.Login, id = 1, type = "User" });
        }

        private Reply CreateIssue(HttpListenerRequest request)
        {
            Reply refused = CheckApiCall(request, out TokenInfo token);
            if (refused != null)
                return refused;
            string[] scopes = token.Scope.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (Array.IndexOf(scopes, "public_repo") < 0 && Array.IndexOf(scopes, "repo") < 0)
                return Json(403, new { message = "This token lacks the public_repo scope needed to open an issue." });

            JsonElement issue;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(ReadBody(request)))
                    issue = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                return Json(400, new { message = "Problems parsing JSON" });
            }
            if (issue.ValueKind != JsonValueKind.Object)
                return Json(400, new { message = "Problems parsing JSON" });

            if (!issue.TryGetProperty("title", out JsonElement title) || title.ValueKind != JsonValueKind.String ||
                title.GetString().Trim().Length == 0)
                return Invalid("title", "missing_field");
            string body = null;
            if (issue.TryGetProperty("body", out JsonElement bodyElement) && bodyElement.ValueKind != JsonValueKind.Null)
            {
                if (bodyElement.ValueKind != JsonValueKind.String)
                    return Invalid("body", "invalid");
                body = bodyElement.GetString();
                if (body.Length > MaxIssueBody)
                    return Invalid("body", "custom");
            }
            List<string> labels = new List<string>();
            if (issue.TryGetProperty("labels", out JsonElement labelsElement) && labelsElement.ValueKind != JsonValueKind.Null)
            {
                if (labelsElement.ValueKind != JsonValueKind.Array)
                    return Invalid("labels", "invalid");
                foreach (JsonElement label in labelsElement.EnumerateArray())
                {
                    if (label.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(label.GetString()))
                        return Invalid("labels", "invalid");
                    labels.Add(label.GetString());
                }
            }

            Issue taken;
            lock (gate)
            {
                taken = new Issue
                {
                    Number = issues.Count + 1,
                    Title = title.GetString(),
                    Body = body,
                    Labels = labels,
                    Login = token.Login,
                };
                taken.HtmlUrl = "https://github.com/example-owner/sailwind-chartroom-voyages/issues/" + taken.Number;
                issues.Add(taken);
            }
            List<object> labelObjects = new List<object>();
            foreach (string label in labels)
                labelObjects.Add(new { name = label });
            return Json(201, new
            {
                number = taken.Number,
                html_url = taken.HtmlUrl,
                url = "https://api.github.com" + IssuesPath + "/" + taken.Number,
                title = taken.Title,
                state = "open",
                labels = labelObjects,
                user = new { login = taken.Login },
            });
        }

        private static Reply Invalid(string field, string code)
        {
            return Json(422, new
            {
                message = "Validation Failed",
                errors = new[] { new { resource = "Issue", field, code } },
            });
        }

        /// <summary>
        /// Null when the call carries a User-Agent and a token issued here, which `token` then
        /// describes; otherwise GitHub's refusal.
        /// </summary>
        private Reply CheckApiCall(HttpListenerRequest request, out TokenInfo token)
        {
            token = null;
            if (string.IsNullOrEmpty(request.UserAgent))
                return Json(403, new { message = "Request forbidden by administrative rules. Please make sure your request has a User-Agent header." });
            string authorization = request.Headers["Authorization"] ?? "";
            string presented = null;
            foreach (string scheme in new[] { "Bearer ", "token " })
            {
                if (authorization.StartsWith(scheme, StringComparison.OrdinalIgnoreCase))
                    presented = authorization.Substring(scheme.Length).Trim();
            }
            if (string.IsNullOrEmpty(presented))
                return Json(401, new { message = "Requires authentication" });
            lock (gate)
            {
                if (!tokens.TryGetValue(presented, out token))
                    return Json(401, new { message = "Bad credentials" });
            }
            return null;
        }

        // --- request bodies ---------------------------------------------------------

        private static string ReadBody(HttpListenerRequest request)
        {
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Reads a JSON object into name/value pairs, keeping only string values. Null, with
        /// `problem` set, when the body cannot be read.
        /// </summary>
        private static Dictionary<string, string> ReadFields(HttpListenerRequest request, out string problem)
        {
            problem = null;
            Dictionary<string, string> fields = new Dictionary<string, string>();
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(ReadBody(request)))
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    {
                        problem = "Problems parsing JSON";
                        return null;
                    }
                    foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                    {
                        if (property.Value.ValueKind == JsonValueKind.String)
                            fields[property.Name] = property.Value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
                problem = "Problems parsing JSON";
                return null;
            }
            return fields;
        }

        private static string Field(Dictionary<string, string> fields, string name)
        {
            return fields.TryGetValue(name, out string value) ? value : null;
        }
    }
}
