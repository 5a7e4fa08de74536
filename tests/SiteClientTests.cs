/*
 * ChartroomClient's work as the plugin holds it (Plugin.SiteClient), run as coroutines on the
 * stand-in engine against the web stand-in: the catalog, course boards and world details fetched
 * and cached, IsWorldPublished from the catalog, the GitHub device sign-in's failures, an issue
 * refused before sending, signing out, aborting a request in flight, and HTTP errors reaching the
 * caller as text. The client lives for the whole test run, so tests that need a known sign-in state sign
 * out first (the token file is DPAPI and fails quietly here, so nothing survives on disk).
 */
using System;
using System.Diagnostics;
using System.Linq;
using ChartroomStandIn;
using UnityEngine.StandIn;
using Xunit;

namespace VoyageRecorder.Tests
{
    public class SiteClientTests
    {
        const string Data = "GET /sailwind-chartroom-voyages/data/";

        readonly Plugin plugin;
        readonly ChartroomClient client;
        /// <summary>
        /// The server is shared, so request counts are taken as baselines before each fetch and
        /// compared as differences.
        /// </summary>
        readonly Server web = TestWorld.Web;

        public SiteClientTests()
        {
            // The client is taken from the plugin, so the coroutines run on the plugin as in the
            // game.
            plugin = TestWorld.Fresh().Plugin;
            client = plugin.SiteClient;
        }

        // Runs frames until `done` holds; a coroutine waiting on a request gets up to a frame of real time.
        static void RunUntil(Func<bool> done, float seconds = 30f)
        {
            // At 0.25 s a step, the default 30 s allows 120 steps before giving up.
            for (float t = 0; !done() && t < seconds; t += 0.25f)
            {
                Driver.Run(0.25f, 0.25f);
            }
            // Checked once more after the loop, so a coroutine that never finishes fails with this
            // message instead of hanging the run.
            Assert.True(done(), "the coroutine did not finish");
        }

        int Count(string request) => web.Requests.Count(r => r == request);

        // The device flow to its end: the login, or the error it finished with.
        (string Login, string Error, ChartroomClient.DeviceCodeInfo Code) SignIn(string clientId = "stand-in-client")
        {
            bool finished = false;
            string login = null, error = null;
            ChartroomClient.DeviceCodeInfo code = null;
            // The first callback hands over the device code, and the second ends the flow with
            // either a login or an error. Code stays null if the flow fails before a code is
            // issued.
            plugin.StartCoroutine(client.DeviceLoginFlow(clientId, info => code = info,
                (l, e) => { login = l; error = e; finished = true; }));
            RunUntil(() => finished);
            return (login, error, code);
        }

        ChartroomClient.SubmitResult Submit(string body)
        {
            ChartroomClient.SubmitResult result = null;
            // The title and label are fixed; only the body changes between tests.
            plugin.StartCoroutine(client.SubmitIssue("Voyage: Gold Rock loop", body, "voyage", r => result = r));
            RunUntil(() => result != null);
            return result;
        }

        [Fact]
        public void CatalogIsFetchedOnceThenServedFromCacheUntilForced()
        {
            // Baselines taken before fetching, since earlier tests may already have asked for
            // these files.
            int worlds = Count(Data + "worlds.json"), courses = Count(Data + "courses.json");
            string error = "not run";
            // Forced, so the catalog is fetched even if an earlier test cached it.
            plugin.StartCoroutine(client.FetchCatalog(true, (w, c, e) => error = e));
            RunUntil(() => error != "not run");

            Assert.Null(error);
            Assert.Equal(new[] { "vanilla", "ss-5d1d23041db8ebe3" }, client.Worlds.Select(w => w.Key));
            Assert.Equal(3, client.Worlds[0].Courses);
            Assert.True(client.Courses.Single(c => c.Id == "aestrin-bone-isle-dash").Spoiler);
            // A forced fetch costs exactly one request per file.
            Assert.Equal((worlds + 1, courses + 1), (Count(Data + "worlds.json"), Count(Data + "courses.json")));

            // Cached: handed over before StartCoroutine returns, with no request.
            bool cached = false;
            // Reference equality with client.Worlds shows the cached list itself is handed over,
            // not a copy.
            plugin.StartCoroutine(client.FetchCatalog(false, (w, c, e) => cached = w == client.Worlds && e == null));
            Assert.True(cached);
            Assert.Equal(worlds + 1, Count(Data + "worlds.json"));

            error = "not run";
            // Forcing again bypasses the cache and fetches both files once more.
            plugin.StartCoroutine(client.FetchCatalog(true, (w, c, e) => error = e));
            RunUntil(() => error != "not run");
            Assert.Equal((worlds + 2, courses + 2), (Count(Data + "worlds.json"), Count(Data + "courses.json")));
        }

        [Fact]
        public void BoardsAndWorldDetailsAreCachedPerKey()
        {
            ChartroomCatalog.CourseBoard board = null, again = null;
            // Baseline for the board file alone, taken before the forced fetch.
            int boardGets = Count(Data + "boards/gold-rock-reef-run.json");
            plugin.StartCoroutine(client.FetchCourseBoard("gold-rock-reef-run", true, (b, e) => board = b));
            RunUntil(() => board != null);
            Assert.Equal(3, board.Runs.Count);
            Assert.Equal(2, board.Checkpoints.Count);
            // The key ignores case, and a cached board is handed over at once.
            plugin.StartCoroutine(client.FetchCourseBoard("Gold-Rock-Reef-Run", false, (b, e) => again = b));
            Assert.Same(board, again);
            Assert.Equal(boardGets + 1, Count(Data + "boards/gold-rock-reef-run.json"));

            ChartroomCatalog.WorldDetail vanilla = null, scrambled = null, cached = null;
            plugin.StartCoroutine(client.FetchWorldDetail("vanilla", true, (d, e) => vanilla = d));
            RunUntil(() => vanilla != null);
            plugin.StartCoroutine(client.FetchWorldDetail("ss-5d1d23041db8ebe3", true, (d, e) => scrambled = d));
            RunUntil(() => scrambled != null);
            // Counted after both forced fetches, so that the unforced fetch below can be shown to
            // add none.
            int worldGets = web.Requests.Count(r => r.StartsWith(Data + "worlds/"));
            plugin.StartCoroutine(client.FetchWorldDetail("vanilla", false, (d, e) => cached = d));

            Assert.Equal(("vanilla", 3), (vanilla.Key, vanilla.VoyageList.Count));
            Assert.NotEmpty(vanilla.HeatmapLevels);
            Assert.Equal("ss-5d1d23041db8ebe3", scrambled.Key);
            Assert.Same(vanilla, cached);
            // No new worlds/ request followed the cached vanilla fetch.
            Assert.Equal(worldGets, web.Requests.Count(r => r.StartsWith(Data + "worlds/")));
        }

        [Fact]
        public void WorldIsPublishedWhenTheCatalogListsIt()
        {
            bool fetched = false;
            // Completion alone is awaited; the error is not checked here.
            plugin.StartCoroutine(client.FetchCatalog(true, (w, c, e) => fetched = true));
            RunUntil(() => fetched);

            Assert.True(client.IsWorldPublished("vanilla"));
            // Keys are matched without regard to case.
            Assert.True(client.IsWorldPublished("SS-5D1D23041DB8EBE3"));
            Assert.False(client.IsWorldPublished("ss-0000000000000000"));
            Assert.False(client.IsWorldPublished(""));
        }

        [Theory]
        [InlineData("  ", "No GitHub OAuth Client ID is configured.")]
        [InlineData(Server.ExpiredClientId, "GitHub sign-in was cancelled or expired.")]
        public void DeviceFlowFailuresLeaveThePlayerSignedOut(string clientId, string message)
        {
            // The client outlives the test, so a sign-in left over from another test is cleared
            // first.
            client.SignOut();
            var (login, error, _) = SignIn(clientId);

            Assert.Null(login);
            Assert.Equal(message, error);
            Assert.False(client.IsSignedIn);
            Assert.Null(client.SignedInUser);
        }

        [Fact]
        public void SubmitIsRefusedBeforeSendingWhenTooLargeOrSignedOut()
        {
            // A successful sign-in comes first, so the too-large case is refused for its size and
            // not for being signed out.
            Assert.Null(SignIn().Error);
            int issues = web.Issues.Count, posts = Count("POST " + Server.IssuesPath);

            // A body of 65001 characters is refused.
            ChartroomClient.SubmitResult tooLarge = Submit(new string('x', 65001));
            client.SignOut();
            Assert.False(client.IsSignedIn);
            Assert.Null(client.SignedInUser);
            ChartroomClient.SubmitResult signedOut = Submit("short");

            Assert.False(tooLarge.Ok);
            Assert.Contains("too large", tooLarge.Error);
            Assert.False(signedOut.Ok);
            Assert.Equal("Not signed in to GitHub.", signedOut.Error);
            // Neither refused submit reached the server: no new issue and no new POST.
            Assert.Equal((issues, posts), (web.Issues.Count, Count("POST " + Server.IssuesPath)));
        }

        [Fact]
        public void AbortPendingEndsTheRequestInFlight()
        {
            // A 3 s server delay keeps the request in flight. The finally block resets it so later
            // tests are not slowed.
            web.Delay = TimeSpan.FromSeconds(3);
            try
            {
                string error = null;
                bool finished = false;
                Stopwatch clock = Stopwatch.StartNew();
                plugin.StartCoroutine(client.FetchCourseBoard("emerald-any-order", true,
                    (b, e) => { error = e; finished = true; }));
                // One short frame starts the request without letting it answer.
                Driver.Frame(0.1f);
                Assert.False(finished);

                client.AbortPending();
                // A 2 s cap, shorter than the server's delay, so only the abort can finish the
                // request in time.
                RunUntil(() => finished, 2f);

                Assert.Equal("Request aborted", error);
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(2.5), "the request ran to its answer");
            }
            finally
            {
                web.Delay = TimeSpan.Zero;
            }
        }

        [Fact]
        public void HttpErrorsCarryGitHubsMessageElseTheStatus()
        {
            Assert.Null(SignIn().Error);
            // Revoking makes the server reject the signed-in token, so the submit gets an HTTP
            // error with a JSON body.
            web.RevokeTokens();
            ChartroomClient.SubmitResult revoked = Submit("body");

            string missing = null;
            plugin.StartCoroutine(client.FetchCourseBoard("no-such-course", true, (b, e) => missing = e));
            RunUntil(() => missing != null);

            Assert.False(revoked.Ok);
            // The message comes from GitHub's error body, not from the status.
            Assert.Equal("Bad credentials", revoked.Error);
            // The site's 404 page is not JSON, so the status line is the message.
            Assert.Contains("404", missing);
        }
    }
}
