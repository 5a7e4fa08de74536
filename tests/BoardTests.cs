/*
 * The Chartroom Voyages board as the player reaches it, from a capital board's backing
 * (the host's activate act) with its controls clicked by their text on the stand-in GUI and the web
 * stand-in serving the site and GitHub. One test each: the capital boards, the races and a course's
 * card, the world's card and featuring a scrambled world, pinning, live race tracking, the exports,
 * GitHub sign-in, the submissions signed in and signed out, and Escape/F10 closing the board.
 * The board, its client and the sign-in outlive each test's reset, so each test picks its page and
 * its sign-in state itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ExampleHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace VoyageRecorder.Tests
{
    /// <summary>
    /// Drives the board as a player would, through the host's scripted acts passed to Play (moor,
    /// activate, click, wait, sail, press, scramble). It then checks what the driver recorded: the
    /// texts and textures drawn, the URLs opened and the issues the web side received. The private
    /// helpers compose that path: Open starts a fresh world and opens the board on a page, Click
    /// checks that a control is drawn before clicking it, and SailReefRun, SignIn and Export string
    /// several steps together. Pages that load from the site get a "wait 1" before they are read,
    /// and tests that file issues read only those added after a count they take first.
    /// </summary>
    public class BoardTests
    {
        /// <summary>
        /// The course name is both the entry clicked in the race list and the start of its card's
        /// title, so one constant serves both lookups.
        /// </summary>
        const string ReefRun = "Gold Rock Reef Run";

        [Fact]
        public void CapitalBoardsStandAtIslands1_9_15AndOpenTheBoard()
        {
            Host host = TestWorld.Fresh();
            GameObject[] boards = Driver.AllObjects.Where(go => go.name == "VoyageRecorderCapitalBoard").ToArray();
            // Boards are found by object name across the scene and each is matched to the port
            // whose transform is its parent; islands 4 and 26 are candidates too, so a board under
            // them would appear in the result and fail the equality, while Single throws for a
            // board under none of these ports.
            int[] ports = { 1, 4, 9, 15, 26 };
            Assert.Equal(new[] { 1, 9, 15 },
                boards.Select(b => ports.Single(n => host.PortOf(n).transform == b.transform.parent)).OrderBy(n => n));
            foreach (GameObject board in boards)
            {
                // Each board carries the clickable backing and a chart display whose material
                // already holds a texture before the board is ever opened.
                Assert.NotNull(board.transform.Find("Backing").GetComponent<CapitalBoardButton>());
                Assert.IsType<Texture2D>(board.transform.Find("ChartDisplay").GetComponent<Renderer>().sharedMaterial.mainTexture);
            }
            foreach (int island in new[] { 1, 9, 15 })
            {
                host.Play("moor " + island);
                host.Play("activate Backing");
                Assert.True(host.Plugin.IsVoyageBoardOpen);
                Assert.Contains("Chartroom Voyages", Driver.DrawnTexts);
                Click(host, "Close");
                // The second's wait lets the next activation open the board again; the Escape test
                // shows an activation straight after Close is ignored.
                host.Play("wait 1");
            }
        }

        [Fact]
        public void RacesPageListsThisWorldsCoursesAndACoursesCardLeaderboardAndChart()
        {
            Host host = Open();
            RaceList(host);
            // Emerald Round is listed with its run count and spoiler tag, while First Light must
            // not appear in this list at all.
            Assert.Contains("Emerald Round", Driver.DrawnTexts);
            Assert.Contains("1 run, spoiler", Driver.DrawnTexts);
            Assert.DoesNotContain("First Light", Driver.DrawnTexts);

            // The card loads after the click, hence the wait before its title, route and
            // leaderboard are read.
            Click(host, ReefRun);
            host.Play("wait 1");
            Assert.Contains(ReefRun + " by harbourmaster", Driver.DrawnTexts);
            Assert.Contains("Route: Gold Rock City > Reef Buoy > Lion's Fang > Gold Rock City", Driver.DrawnTexts);
            // The rank-1 line begins with its submitter and game hours; First throws if no "#1 "
            // line is drawn.
            Assert.StartsWith("#1 saltwife, 6.4 game hours", Driver.DrawnTexts.First(t => t.StartsWith("#1 ")));
            Assert.NotNull(Chart());
            Click(host, "Open course page");
            // The course page is addressed by the course id, the slug of the course name.
            Assert.Equal(VoyageExport.CoursePageUrl("gold-rock-reef-run"), Driver.OpenedUrls.Last());

            // A secret island stays hidden in the route and the chart until spoilers are asked for.
            Click(host, "All races");
            Click(host, "Bone Isle Dash");
            host.Play("wait 1");
            Assert.Contains("Route: Fort Aestrin > Siren Song > Eastwind > a secret island", Driver.DrawnTexts);
            // The chart with the hidden route is kept so the one drawn after "Show spoilers" can
            // be checked to be a different texture object.
            Texture2D hidden = Chart();
            Click(host, "Show spoilers");
            Assert.Contains("Route: Fort Aestrin > Siren Song > Eastwind > Bone Isle", Driver.DrawnTexts);
            Assert.NotSame(hidden, Chart());
            // Spoilers are switched back off; the board outlives the test, so leaving them on
            // would change the routes later tests read.
            Click(host, "Show spoilers");
        }

        [Fact]
        public void WorldPageShowsTheWorldsCardAndAScrambledWorldIsFeaturedAsAnIssue()
        {
            Host host = Open("World");
            // The world card comes from the site, so a second passes before its description,
            // voyage count and voyage list are read.
            host.Play("wait 1");
            Assert.Contains("The archipelagos as the game ships them.", Driver.DrawnTexts);
            Assert.Contains("3 shared voyages:", Driver.DrawnTexts);
            Assert.Contains("Evening at Lion's Fang by driftwood", Driver.DrawnTexts);
            Assert.NotNull(Chart());
            Click(host, "Open world page");
            Assert.Equal(VoyageExport.WorldPageUrl("vanilla"), Driver.OpenedUrls.Last());

            // Signed in, "Feature this world" files an issue directly; the count taken next
            // separates it from issues filed earlier.
            SignIn(host);
            int issues = TestWorld.Web.Issues.Count;
            // Seed 999 makes a world the site does not list; clicking World again reloads the card
            // for that world.
            host.Play("scramble 999");
            Click(host, "World");
            host.Play("wait 1");
            Assert.Contains("World: Scrambled Seas seed 999 (not on the site)", Driver.DrawnTexts);
            // Type returns whether a field named WorldDescription took the text, so a missing
            // field fails here.
            Assert.True(Driver.Type("Islands far apart.", "WorldDescription"));
            Click(host, "Feature this world");
            host.Play("wait 1");
            // Single fails unless the feature click added exactly one issue.
            ChartroomStandIn.Server.Issue issue = Assert.Single(TestWorld.Web.Issues.Skip(issues));
            Assert.Equal("Feature world: Scrambled Seas seed 999", issue.Title);
            Assert.Equal(new[] { "world" }, issue.Labels);
            // The body carries the scrambler seed as an XML element, along with the description
            // typed above.
            Assert.Contains("<worldScramblerSeed>999</worldScramblerSeed>", issue.Body);
            Assert.Contains("Islands far apart.", issue.Body);
            Assert.Contains("Filed on GitHub: " + issue.HtmlUrl, Driver.DrawnTexts);
        }

        [Fact]
        public void PinnedChartGoesOnEveryCapitalBoardAndABoardResumesThatCourse()
        {
            Host host = Open();
            OpenCourse(host, ReefRun);
            Texture2D chart = Chart();
            Click(host, "Pin to capital boards");
            // Assert.Same on every ChartDisplay in the scene means the pinned texture object
            // itself sits on each board, the other capitals' boards included.
            Assert.All(Driver.AllObjects.Where(go => go.name == "ChartDisplay"),
                display => Assert.Same(chart, display.GetComponent<Renderer>().sharedMaterial.mainTexture));

            // Left on another page, the board opened from the world comes back to the pinned course.
            Click(host, "World");
            // Closing while the World page shows proves that reopening goes to the pinned course
            // rather than the last page.
            Click(host, "Close");
            // The wait lets the next activation open the board instead of being ignored straight
            // after Close.
            host.Play("wait 1");
            host.Play("activate Backing");
            host.Play("wait 1");
            Assert.Contains(ReefRun + " by harbourmaster", Driver.DrawnTexts);
        }

        [Fact]
        public void TrackedRaceWritesItsMarksWithNoticesUntilTrackingStops()
        {
            Host host = Open();
            SailReefRun(host);
            // Only events starting with "race-" are compared, in order: one start, one per
            // checkpoint, one finish; plain readings and other events are filtered out.
            Assert.Equal(new[] { "race-start", "race-checkpoint", "race-checkpoint", "race-finish" },
                host.Typed("position").Select(p => SimpleJson.Str(p, "event")).Where(e => e != null && e.StartsWith("race-")));
            // Notices count checkpoints against the course's two: 0/2 at the start, then 1/2 and
            // 2/2.
            Assert.Contains("Race start: Gold Rock City, checkpoints 0/2", host.Notices);
            Assert.Contains("Checkpoint 1/2: Reef Buoy", host.Notices);
            Assert.Contains("Checkpoint 2/2: Lion's Fang", host.Notices);
            // The finish notice ends with the time taken, so only its beginning is matched.
            Assert.Contains(host.Notices, n => n.StartsWith("Finish: Gold Rock City (2/2) in "));

            // SailReefRun closed the board, so it is reopened, now showing the finished race.
            host.Play("activate Backing");
            Assert.Contains("Finished " + ReefRun + ".", Driver.DrawnTexts);
            Click(host, "Stop tracking");
            Assert.Contains("Not tracking a race.", Driver.DrawnTexts);
            Assert.Equal("Stopped tracking " + ReefRun, host.Notices.Last());
            Assert.Null(host.Plugin.ActiveRace.Course);
        }

        [Fact]
        public void ExportsWriteTheChosenStretchTheRaceStretchAndTheWholeVoyage()
        {
            Host host = Open();
            SailReefRun(host);
            host.Play("activate Backing");
            // On My voyage, "From later" and "To earlier" move the selection's ends along the
            // track anchors.
            Click(host, "My voyage");
            Click(host, "From later");
            Click(host, "To earlier");
            // Anchors are rebuilt from the saved log so the drawn "From: " and "To: " labels can
            // be mapped back to point indices; Single throws unless exactly one anchor matches.
            var anchors = VoyageExport.BuildTrackAnchors(host.Plugin.LoadCurrentLog());
            int Anchor(string side) => anchors.Single(a => Driver.DrawnTexts.Contains(side + a.Label)).PointIndex;
            // Both ends count: From at point 3 and To at point 10 give 8 points.
            int chosen = Anchor("To: ") - Anchor("From: ") + 1;
            // From must have left the first anchor, showing that "From later" moved it.
            Assert.NotEqual(0, Anchor("From: "));

            var selection = Export(host, "Export selection", "Reef run", "reef-run-");
            var whole = Export(host, "Export whole voyage", "Whole voyage", "whole-voyage-");
            var race = Export(host, "Export race stretch", "Race stretch", "race-stretch-");
            Assert.Equal(chosen, selection.Count);
            // The whole voyage holds every position line the host wrote.
            Assert.Equal(host.Typed("position").Count, whole.Count);
            Assert.Equal("race-start", SimpleJson.Str(race.First(), "event"));
            Assert.Equal("race-finish", SimpleJson.Str(race.Last(), "event"));
            // The export summary ends with the boat, the race-marks note and the world key.
            Assert.Contains(Driver.DrawnTexts, t => t.EndsWith(" aboard Dhow, with race marks; world vanilla."));
            Assert.True(race.Count < whole.Count);
        }

        [Fact]
        public void SignInShowsTheDeviceCodeOpensItsPageThenSignsInAndOut()
        {
            Host host = Open("Submit");
            // A token kept from an earlier test would skip the device code, so the test signs out
            // first.
            SignOut(host);
            Click(host, "Sign in with GitHub");
            // A second of frames for the device code's request, which a slow first request can need.
            host.Play("wait 1");
            string code = Driver.DrawnTexts.Single(t => t.StartsWith("Enter the code "));
            Assert.EndsWith(" at " + TestWorld.Web.BaseUrl + "/login/device", code);
            // Starting sign-in opens the device page in the browser as well as drawing the code.
            Assert.Equal(TestWorld.Web.BaseUrl + "/login/device", Driver.OpenedUrls.Last());
            // Twelve seconds of frames let the sign-in finish before the signed-in name is read.
            host.Play("wait 12");
            Assert.Contains("Signed in to GitHub as stand-in-sailor.", Driver.DrawnTexts);
            Assert.True(host.Plugin.SiteClient.IsSignedIn);

            Click(host, "Sign out");
            Assert.Contains("Not signed in: submissions open the browser form.", Driver.DrawnTexts);
            Assert.False(host.Plugin.SiteClient.IsSignedIn);
        }

        [Fact]
        public void SignedInTheVoyageTheRaceEntryAndANewRaceAreFiledAsIssues()
        {
            Host host = Open();
            SailReefRun(host);
            host.Play("activate Backing");
            // SignIn leaves the board on Submit, so My voyage is opened again for the export.
            SignIn(host);
            Click(host, "My voyage");
            // The race stretch is exported first so the submissions have a saved voyage to send.
            Export(host, "Export race stretch", "Race stretch", "race-stretch-");
            Click(host, "Submit");
            int issues = TestWorld.Web.Issues.Count;

            Click(host, "Share voyage");
            // Each submission is a request to the site; the wait lets it finish before the next
            // click.
            host.Play("wait 1");
            Click(host, "Enter race");
            host.Play("wait 1");
            // Entering the race shows the stretch checked against the course: both checkpoints
            // reached.
            Assert.Contains("Race: " + ReefRun + ". Valid run (2/2 checkpoints reached)", Driver.DrawnTexts);
            Assert.True(Driver.Type("Reef and back", "RaceName"));
            Click(host, "Stops from my voyage");
            Click(host, "Create race");
            host.Play("wait 1");

            var filed = TestWorld.Web.Issues.Skip(issues).ToList();
            // Each issue has exactly one label, and they arrive in the order the buttons were
            // clicked.
            Assert.Equal(new[] { "voyage", "race-entry", "new-course" }, filed.Select(i => i.Labels.Single()));
            Assert.Equal("Voyage: Race stretch", filed[0].Title);
            // The race entry's body opens with a "Course id" heading followed by the course's id.
            Assert.StartsWith("### Course id\n\ngold-rock-reef-run\n", filed[1].Body);
            Assert.Equal("New race: Reef and back", filed[2].Title);
            Assert.Contains("\"id\":\"reef-and-back\"", filed[2].Body);
            // Creating the race also saves its course file in the exports folder while signed in.
            Assert.Single(Directory.GetFiles(Exports(host), "reef-and-back-*.course.json"));
            Assert.Contains("Filed on GitHub: " + filed[2].HtmlUrl, Driver.DrawnTexts);
            Assert.DoesNotContain(Driver.OpenedUrls, u => u.Contains("/issues/new"));
        }

        [Fact]
        public void SignedOutEachSubmissionOpensItsFormBesideTheSavedFile()
        {
            Host host = Open();
            SailReefRun(host);
            host.Play("activate Backing");
            // SignOut needs the sign-in controls the Submit page draws, so that page is opened
            // first.
            Click(host, "Submit");
            SignOut(host);
            Click(host, "My voyage");
            Export(host, "Export race stretch", "Race stretch", "race-stretch-");
            Click(host, "Submit");
            int issues = TestWorld.Web.Issues.Count;

            Click(host, "Share voyage");
            // Signed out, Share voyage opens the browser form and names the saved file to attach.
            Assert.Equal(VoyageExport.ShareVoyageFormUrl(), Driver.OpenedUrls.Last());
            Assert.Contains(Driver.DrawnTexts, t => t.StartsWith("Opened the form in the browser; attach the saved file ") && t.EndsWith(".voyage.json"));
            Click(host, "Enter race");
            // The entry form is addressed by the course id, and the voyage file saved for it is
            // named by the same id.
            Assert.Equal(VoyageExport.EnterRaceFormUrl("gold-rock-reef-run"), Driver.OpenedUrls.Last());
            Assert.Single(Directory.GetFiles(Exports(host), "gold-rock-reef-run-*.voyage.json"));

            // A race needs its stops; the draft's mistake is shown, then the form opens beside the draft.
            Click(host, "Clear stops");
            Assert.True(Driver.Type("Reef and back", "RaceName"));
            Click(host, "Create race");
            // With no stops the draft is refused with this message.
            Assert.Contains("Add at least a start and finish port.", Driver.DrawnTexts);
            Click(host, "Stops from my voyage");
            Click(host, "Create race");
            Assert.Equal(VoyageExport.CreateCourseFormUrl(), Driver.OpenedUrls.Last());
            Assert.Single(Directory.GetFiles(Exports(host), "reef-and-back-*.course.json"));
            // Nothing was filed on the web while signed out.
            Assert.Equal(issues, TestWorld.Web.Issues.Count);
        }

        [Theory]
        [InlineData("Escape")]
        public void EscapeOrF10ClosesTheBoardAndNotTheGamesMenu(string key)
        {
            Host host = Open();
            // The game's StartMenu is found in the scene and forced shut so each press can be
            // followed.
            StartMenu menu = Driver.AllObjects.Select(go => go.GetComponent<StartMenu>()).First(m => m != null);
            menu.menuOpen = false;
            Assert.True(MouseLook.cursorFree);
            // The first press closes only the board: the game menu stays shut and the cursor is
            // captured again.
            host.Play("press " + key);
            Assert.False(host.Plugin.IsVoyageBoardOpen);
            Assert.False(menu.menuOpen);
            Assert.False(MouseLook.cursorFree);
            // With the board closed the same key reaches the game, opening and then closing its
            // menu.
            host.Play("press " + key);
            Assert.True(menu.menuOpen);
            host.Play("press " + key);
            Assert.False(menu.menuOpen);

            // The click that closes the board does not open it again straight away.
            host.Play("wait 1");
            host.Play("activate Backing");
            // Activating straight after Close leaves the board shut; after a second's wait the
            // next activation opens it.
            Click(host, "Close");
            host.Play("activate Backing");
            Assert.False(host.Plugin.IsVoyageBoardOpen);
            host.Play("wait 1");
            host.Play("activate Backing");
            Assert.True(host.Plugin.IsVoyageBoardOpen);
        }

        // --- the player's way through the board ---

        // A fresh world (which closes the board) and the board opened from Gold Rock City's, on a page.
        static Host Open(string page = "Races")
        {
            Host host = TestWorld.Fresh();
            host.Play("activate Backing");
            Assert.True(host.Plugin.IsVoyageBoardOpen);
            // Click checks the tab is drawn, so page must be a board tab's exact text.
            Click(host, page);
            return host;
        }

        // Clicks a control drawn on the board, by its text, through the host's act.
        static void Click(Host host, string text)
        {
            // Asserting first makes a wrong or off-page label fail here, with the drawn texts in
            // the failure message.
            Assert.Contains(text, Driver.DrawnTexts);
            host.Play("click \"" + text + "\"");
        }

        // The Races page's list, leaving any course card the board was left on.
        static void RaceList(Host host)
        {
            Click(host, "Races");
            host.Play("wait 1");
            // When the board was left on a course card, its "All races" button leads back to the
            // list.
            if (Driver.DrawnTexts.Contains("All races")) Click(host, "All races");
            Assert.Contains(ReefRun, Driver.DrawnTexts);
        }

        static void OpenCourse(Host host, string name)
        {
            RaceList(host);
            Click(host, name);
            // The card loads from the site; its title confirms the right course is showing.
            host.Play("wait 1");
            Assert.Contains(name + " by harbourmaster", Driver.DrawnTexts);
        }

        // Tracks the reef run, closes the board and sails it: out past the reef buoy and Lion's Fang,
        // home to Gold Rock City, with a reading every 10 s.
        static void SailReefRun(Host host)
        {
            // A ten-second interval with eleven-second waits gives at least one reading after each
            // sail.
            host.Play("set Recording/Interval = 10");
            OpenCourse(host, ReefRun);
            Click(host, "Track this race");
            Click(host, "Close");
            host.PlayAll("wait 1\nsail 31.00 -4.95\nwait 11\nsail 30.95 -5.02\nwait 11\nsail 30.77 -5.17\nwait 11\nmoor 1\nwait 1");
        }

        // Signs in from the Submit page by device code, signing out first if a token was kept.
        static void SignIn(Host host)
        {
            Click(host, "Submit");
            // SignOut needs the Submit page, so Submit is clicked first.
            SignOut(host);
            Click(host, "Sign in with GitHub");
            host.Play("wait 12");
            Assert.Contains("Signed in to GitHub as stand-in-sailor.", Driver.DrawnTexts);
        }

        static void SignOut(Host host)
        {
            // Sign out is clicked only when drawn; either way the sign-in button must then be
            // shown.
            if (Driver.DrawnTexts.Contains("Sign out")) Click(host, "Sign out");
            Assert.Contains("Sign in with GitHub", Driver.DrawnTexts);
        }

        // Names and exports from the My voyage page; the figure shown matches the file written.
        static List<Dictionary<string, object>> Export(Host host, string button, string name, string filePrefix)
        {
            Assert.True(Driver.Type(name, "VoyageName"));
            Click(host, button);
            string saved = Driver.DrawnTexts.Single(t => t.StartsWith("Saved to ")).Substring("Saved to ".Length);
            // The file name begins with the slug of the typed name: "Reef run" gives "reef-run-".
            Assert.StartsWith(filePrefix, Path.GetFileName(saved));
            var points = SimpleJson.Arr(SimpleJson.ParseObject(File.ReadAllText(saved)), "points")
                .Cast<Dictionary<string, object>>().ToList();
            // The summary line starts with its count, as in "42 positions, ..." or "1 position,
            // ...", and that count must equal the points in the file.
            Match shown = Regex.Match(Driver.DrawnTexts.Single(t => Regex.IsMatch(t, @"^\d+ positions?, ")), @"^\d+");
            Assert.Equal(points.Count, int.Parse(shown.Value));
            return points;
        }

        /// <summary>
        /// Exported files sit in an "exports" folder under the recorder's folder.
        /// </summary>
        static string Exports(Host host) => Path.Combine(host.RecorderFolder, "exports");

        // The board's chart: the one texture drawn at the capital boards' chart size.
        static Texture2D Chart() =>
            Driver.DrawnTextures.OfType<Texture2D>().Single(t => t.width == 360 && t.height == 248);
    }
}
