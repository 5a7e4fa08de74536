/*
 * The Chartroom Voyages board's window: a modal IMGUI window, sized in units of a 1080-high
 * screen, that frees the cursor while it is open the way the note box does and hands it back on
 * closing. Plugin creates it once under its own object and opens it again on every later use.
 * Closing aborts any site request still in flight, and for a moment afterwards the board cannot be
 * reopened from the world, so the click that closed the window does not open it again.
 *
 * Four pages share the window, picked by the tab buttons along its top: Races (the current
 * world's courses, then one course's card, leaderboard and chart, with pinning and live
 * tracking), World (the world's card and heatmap, or featuring a scrambled world the site does
 * not list), My voyage (the recorded track, a chosen stretch of it and the exports) and Submit
 * (GitHub sign-in, sharing a voyage, entering a race and drafting a new one). Site requests run
 * as coroutines on this component and report through the status line at the bottom. Charts are
 * drawn by ChartPreview into bytes and shown from a texture on the right of the window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace VoyageRecorder
{
    internal sealed class VoyageBoardUI : MonoBehaviour
    {
        const float Width = 900f;
        const float Height = 640f;
        // How long, in real seconds, a world board ignores clicks after the window closes.
        const float ReopenDelaySeconds = 0.3f;
        // The page's text and controls fill a left column; the chart sits to its right.
        const float Left = 12f;
        const float Column = 500f;
        const float Row = 24f;
        const float Gap = 6f;
        // The capital boards' own chart size, so a pinned chart fills them as the default one does.
        const int ChartWidth = 360;
        const int ChartHeight = 248;
        // The most leaderboard runs and shared voyages listed; the window does not scroll.
        const int MaxRows = 8;

        enum Page { Races, World, Voyage, Submit }

        Plugin plugin;
        bool open;
        float closedAt = float.NegativeInfinity;
        Rect window;
        Page page;
        // The last request's progress or error, or the last action's outcome.
        string status = "";
        // Secret islands, places and heatmap cells are drawn only while this is on.
        bool spoilers;
        // Where the next control goes while a page is drawn.
        float x, y;

        /// <summary>
        /// The chart on show and what it was drawn for; a page asking for another chart replaces
        /// it. The pinned texture stays on the capital boards, so it is never destroyed here.
        /// </summary>
        Texture2D chart, pinned;
        string chartKey;

        // Races: the course whose card is open (null shows the list) and the one pinned.
        ChartroomCatalog.CourseBoard course;
        string pinnedCourseId;
        // ValidateRaceRun's verdict on the open course's run, once Enter race has looked.
        string raceCheck;

        // World: the site's card for the current world, when it lists it.
        ChartroomCatalog.WorldDetail world;
        string worldDescription = "";

        // My voyage: the loaded log, its anchors, the chosen pair and the last export.
        VoyageExport.ParsedLog log;
        List<VoyageExport.TrackAnchor> anchors;
        int fromAnchor, toAnchor;
        string voyageName = "";
        VoyageExport.ExportResult export;
        string exportPath;

        // Submit: the device code while sign-in waits, and the new race's draft.
        ChartroomClient.DeviceCodeInfo code;
        List<VoyageExport.CourseStopInput> ports = new List<VoyageExport.CourseStopInput>();
        readonly List<VoyageExport.CourseStopInput> stops = new List<VoyageExport.CourseStopInput>();
        string raceName = "", raceDescription = "", stopName = "";
        bool anyOrder;

        public bool IsOpen => open;

        public bool CanReopenFromWorld =>
            !open && Time.realtimeSinceStartup - closedAt >= ReopenDelaySeconds;

        public void Init(Plugin owner)
        {
            plugin = owner;
        }

        /// <summary>
        /// Opening an open window does nothing, so the cursor is freed only once. resumePinned is
        /// set when a world board asks for the course pinned to the boards; otherwise the board
        /// comes back on the page it was left on, its data loaded afresh.
        /// </summary>
        public void Open(bool resumePinned)
        {
            if (open) return;
            open = true;
            MouseLook.ToggleMouseLookAndCursor(false);
            // The player has moved since the last chart was drawn.
            chartKey = null;
            if (resumePinned && pinnedCourseId != null) OpenCourse(pinnedCourseId);
            else Show(page);
        }

        public void CloseFromEscape()
        {
            Close();
        }

        public void Close()
        {
            // The Close button and Escape can both close in one frame; the flag hands the cursor
            // back only once.
            if (!open) return;
            open = false;
            closedAt = Time.realtimeSinceStartup;
            plugin?.SiteClient?.AbortPending();
            // The coroutines waiting on the aborted request, or on a sign-in poll, end here too.
            StopAllCoroutines();
            code = null;
            MouseLook.ToggleMouseLookAndCursor(true);
        }

        void OnGUI()
        {
            if (!open) return;
            // Scaled off a 1080-high blueprint, as the note box and the marker menu are.
            var scale = Screen.height / 1080f;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            // Placed once, centred; a drag then sticks.
            if (window.width == 0f) window = new Rect((Screen.width / scale - Width) / 2f, (1080f - Height) / 2f, Width, Height);
            window = GUI.ModalWindow(GetInstanceID(), window, Draw, "Chartroom Voyages");
        }

        void Draw(int id)
        {
            x = Left;
            y = 28f;
            if (Button("Races", 110f)) Show(Page.Races);
            if (Button("World", 110f)) Show(Page.World);
            if (Button("My voyage", 110f)) Show(Page.Voyage);
            if (Button("Submit", 110f)) Show(Page.Submit);
            spoilers = GUI.Toggle(new Rect(Width - ChartWidth - 12f, 28f, 200f, Row), spoilers, "Show spoilers");
            EndRow();
            y += 4f;

            if (page == Page.Races) DrawRaces();
            else if (page == Page.World) DrawWorld();
            else if (page == Page.Voyage) DrawVoyage();
            else DrawSubmit();

            GUI.Label(new Rect(Left, Height - 72f, Width - 132f, 60f), status);
            if (GUI.Button(new Rect(Width - 108f, Height - 42f, 96f, 30f), "Close")) Close();
            GUI.DragWindow(new Rect(0f, 0f, Width, 24f));
        }

        // A tab loads what its page shows: the site's data from the client's caches, the log
        // and the ports afresh, since both grow while the player sails.
        void Show(Page next)
        {
            page = next;
            if (next == Page.Races) Fetch("Fetching the races...", plugin.SiteClient.FetchCatalog(false, CatalogDone));
            else if (next == Page.World) Fetch("Fetching the world...", LoadWorld());
            else if (next == Page.Voyage) LoadVoyage();
            else ports = plugin.AvailableRaceStops();
        }

        // The status is set before starting, as a cached answer arrives within StartCoroutine.
        void Fetch(string doing, IEnumerator work)
        {
            status = doing;
            StartCoroutine(work);
        }

        void CatalogDone(List<ChartroomCatalog.SiteWorld> worlds, List<ChartroomCatalog.SiteCourseSummary> courses, string error)
        {
            status = error ?? "";
        }

        // --- Races ---

        void DrawRaces()
        {
            WorldLine();
            if (course != null)
            {
                DrawCourse();
                return;
            }
            if (Button("Refresh", 110f)) Fetch("Fetching the races...", plugin.SiteClient.FetchCatalog(true, CatalogDone));
            EndRow();
            if (plugin.SiteClient.Courses == null) return;
            string key = plugin.CurrentWorldKey();
            int listed = 0;
            foreach (ChartroomCatalog.SiteCourseSummary summary in plugin.SiteClient.Courses)
            {
                if (!string.Equals(summary.World, key, StringComparison.OrdinalIgnoreCase)) continue;
                listed++;
                if (Button(summary.Name, 280f)) OpenCourse(summary.Id);
                Text(Count(summary.Runs, "run") + (summary.Spoiler ? ", spoiler" : ""), 200f);
                EndRow();
            }
            if (listed == 0) Line("The site has no races for this world yet.");
        }

        void OpenCourse(string id)
        {
            page = Page.Races;
            course = null;
            raceCheck = null;
            Fetch("Fetching the race...", plugin.SiteClient.FetchCourseBoard(id, false, (board, error) =>
            {
                course = board;
                status = error ?? (board == null ? "The site sent no race " + id + "." : "");
            }));
        }

        void DrawCourse()
        {
            Vector3? globe = plugin.CurrentPlayerGlobe();
            ShowChart("course " + course.Id + " " + spoilers, () => ChartPreview.RenderCourse(course, ChartWidth, ChartHeight,
                globe?.z, globe?.x, spoilers, plugin.CurrentWorldIslands()));
            Line(course.Name + (string.IsNullOrEmpty(course.Author) ? "" : " by " + course.Author));
            Line(course.Description, 2);
            Line((course.Ordered ? "In order" : "Any order") + ", ranked by " + (course.SortBy == "irl" ? "real time" : "game time") +
                (string.IsNullOrEmpty(course.HonourRule) ? "" : ". " + course.HonourRule));
            var route = new StringBuilder("Route: ").Append(course.AnyStart ? "any start" : PlaceName(course.Start));
            foreach (ChartroomCatalog.CoursePlace checkpoint in course.Checkpoints) route.Append(" > ").Append(PlaceName(checkpoint));
            if (!course.FinishAtLastCheckpoint) route.Append(" > ").Append(PlaceName(course.Finish));
            Line(route.ToString(), 2);

            if (Button("Pin to capital boards", 170f))
            {
                if (pinned != null && pinned != chart) Destroy(pinned);
                pinned = chart;
                pinnedCourseId = course.Id;
                CapitalBoards.PinChartTexture(chart);
                status = "Pinned " + course.Name + " to the capital boards.";
            }
            if (Button("Open course page", 150f)) Application.OpenURL(VoyageExport.CoursePageUrl(course.Id));
            if (Button("All races", 110f)) course = null;
            EndRow();
            if (course == null) return;

            RaceTracker race = plugin.ActiveRace;
            if (!(race.Active && race.Course.Id == course.Id) && Button("Track this race", 150f)) plugin.StartTrackingRace(course);
            if (race.Course != null && Button("Stop tracking", 150f)) plugin.StopTrackingRace();
            EndRow();
            Line(race.Course == null ? "Not tracking a race." : (race.Active ? "Tracking " : "Finished ") + race.Course.Name + ".");

            Line(course.Runs.Count == 0 ? "No runs yet." : "Leaderboard:");
            for (int i = 0; i < course.Runs.Count && i < MaxRows; i++)
            {
                ChartroomCatalog.BoardRun run = course.Runs[i];
                Line("#" + run.Rank + " " + run.Submitter + Figure(run.GameHours, " game hours") +
                    Figure(run.IrlSeconds / 60.0, " minutes") + (string.IsNullOrEmpty(run.Boat) ? "" : ", " + run.Boat) +
                    Figure(run.WindKnots, " kn wind"));
            }
        }

        string PlaceName(ChartroomCatalog.CoursePlace place)
        {
            if (place == null) return "?";
            return place.Secret && !spoilers ? "a secret island" : place.Name;
        }

        // --- World ---

        // The catalog comes first, as it says whether the site lists this world at all.
        IEnumerator LoadWorld()
        {
            ChartroomClient client = plugin.SiteClient;
            string key = plugin.CurrentWorldKey();
            world = null;
            if (client.Worlds == null) yield return client.FetchCatalog(false, CatalogDone);
            if (!client.IsWorldPublished(key))
            {
                if (client.Worlds != null) status = "";
                yield break;
            }
            yield return client.FetchWorldDetail(key, false, (detail, error) =>
            {
                world = detail;
                status = error ?? "";
            });
        }

        void DrawWorld()
        {
            WorldLine();
            string key = plugin.CurrentWorldKey();
            if (world != null)
            {
                ShowChart("world " + world.Key + " " + spoilers, () => ChartPreview.RenderWorld(world, ChartWidth, ChartHeight,
                    spoilers, plugin.CurrentWorldIslands()));
                Line(world.Description, 3);
                Line(Count(world.Voyages, "shared voyage") + (world.VoyageList.Count > 0 ? ":" : "."));
                for (int i = 0; i < world.VoyageList.Count && i < MaxRows; i++)
                {
                    ChartroomCatalog.SharedVoyageEntry voyage = world.VoyageList[i];
                    Line(voyage.Name + " by " + voyage.Submitter + Figure(voyage.DistanceNm, " nm") + Figure(voyage.Hours, " hours") +
                        (string.IsNullOrEmpty(voyage.Boat) ? "" : ", " + voyage.Boat));
                }
                if (Button("Open world page", 150f)) Application.OpenURL(VoyageExport.WorldPageUrl(key));
                EndRow();
            }
            else if (plugin.CurrentWorldSeed() != null && plugin.SiteClient.Worlds != null && !plugin.SiteClient.IsWorldPublished(key))
            {
                Line("The site does not list this scrambled world yet. Feature it so others can sail it too.", 2);
                worldDescription = Field("Description", "WorldDescription", worldDescription);
                if (Button("Feature this world", 170f)) FeatureWorld();
                EndRow();
            }
        }

        void FeatureWorld()
        {
            string name = plugin.CurrentWorldFriendlyName();
            string body = VoyageExport.FeatureWorldIssueBody(name, VoyageExport.WorldToDictionary(Discoveries.World()), worldDescription);
            if (body == null) status = "This world's settings could not be read.";
            else Submit("Feature world: " + name, body, "world", null, null);
        }

        void WorldLine()
        {
            Line("World: " + plugin.CurrentWorldFriendlyName() +
                (plugin.SiteClient.IsWorldPublished(plugin.CurrentWorldKey()) ? "" : " (not on the site)"));
        }

        // --- My voyage ---

        void LoadVoyage()
        {
            try
            {
                log = plugin.LoadCurrentLog();
                anchors = VoyageExport.BuildTrackAnchors(log);
                fromAnchor = 0;
                toAnchor = anchors.Count - 1;
                status = "";
            }
            catch (Exception exception)
            {
                log = null;
                status = exception.Message;
            }
        }

        void DrawVoyage()
        {
            if (log == null) return;
            int from = anchors[fromAnchor].PointIndex, to = anchors[toAnchor].PointIndex;
            ShowChart("track " + from + " " + to + " " + spoilers, () => ChartPreview.RenderTrackSelection(log, from, to,
                ChartWidth, ChartHeight, spoilers, plugin.CurrentWorldIslands()));
            Line(Count(log.Points.Count, "position") + " recorded; pick the stretch to export.");
            // The from anchor stays before the to anchor.
            Text("From: " + anchors[fromAnchor].Label, 250f);
            if (Button("From earlier", 115f) && fromAnchor > 0) fromAnchor--;
            if (Button("From later", 115f) && fromAnchor < toAnchor - 1) fromAnchor++;
            EndRow();
            Text("To: " + anchors[toAnchor].Label, 250f);
            if (Button("To earlier", 115f) && toAnchor > fromAnchor + 1) toAnchor--;
            if (Button("To later", 115f) && toAnchor < anchors.Count - 1) toAnchor++;
            EndRow();
            voyageName = Field("Name", "VoyageName", voyageName);
            if (Button("Export selection", 150f)) Export(null);
            if (Button("Export whole voyage", 160f)) Export(false);
            if (Button("Export race stretch", 160f)) Export(true);
            EndRow();
            if (export == null) return;
            Line(Count(export.PointCount, "position") + ", " + Number(export.DistanceNm) + " nm in " + Number(export.EndT - export.StartT) +
                " game hours" + (string.IsNullOrEmpty(export.Boat) ? "" : " aboard " + export.Boat) +
                (export.HasRaceMarkers ? ", with race marks" : "") + "; world " + export.WorldKey + ".", 2);
            Line("Saved to " + exportPath, 2);
        }

        // raceStretch null exports the chosen anchors' stretch of the loaded log; otherwise the
        // current logs are read again, whole or just their race stretch.
        void Export(bool? raceStretch)
        {
            try
            {
                string path;
                export = raceStretch == null
                    ? plugin.ExportVoyageRange(log, anchors[fromAnchor].PointIndex, anchors[toAnchor].PointIndex, voyageName, false, out path)
                    : plugin.ExportCurrentVoyage(raceStretch.Value, voyageName, out path);
                exportPath = path;
                status = "Exported " + Path.GetFileName(exportPath) + ".";
            }
            catch (Exception exception) { status = exception.Message; }
        }

        // --- Submit ---

        void DrawSubmit()
        {
            ChartroomClient client = plugin.SiteClient;
            if (client.IsSignedIn)
            {
                Text("Signed in to GitHub as " + client.SignedInUser + ".", 330f);
                if (Button("Sign out", 110f))
                {
                    client.SignOut();
                    status = "Signed out of GitHub.";
                }
            }
            else if (code != null) Text("Enter the code " + code.UserCode + " at " + code.VerificationUri, Column);
            else
            {
                Text("Not signed in: submissions open the browser form.", 330f);
                if (Button("Sign in with GitHub", 160f)) SignIn();
            }
            EndRow();

            Text("Voyage: " + (exportPath == null ? "export one on My voyage first" : Path.GetFileName(exportPath)), 330f);
            if (Button("Share voyage", 160f))
            {
                if (export == null) status = "Export a voyage on My voyage first.";
                else Submit("Voyage: " + (string.IsNullOrWhiteSpace(voyageName) ? Path.GetFileName(exportPath) : voyageName.Trim()),
                    VoyageExport.ShareVoyageIssueBody(export.Json), "voyage", VoyageExport.ShareVoyageFormUrl(), exportPath);
            }
            EndRow();

            Text("Race: " + (course == null ? "open one on the Races page" : course.Name + (raceCheck == null ? "" : ". " + raceCheck)), 330f);
            if (Button("Enter race", 160f)) EnterRace();
            EndRow();

            raceName = Field("New race", "RaceName", raceName);
            raceDescription = Field("Description", "RaceDescription", raceDescription);
            stopName = Field("Stop", "StopName", stopName);
            if (Button("Add stop", 110f)) AddStop();
            if (Button("Stops from my voyage", 170f)) StopsFromVoyage();
            if (Button("Clear stops", 110f)) stops.Clear();
            EndRow();
            var hint = new StringBuilder("Ports:");
            int hints = 0;
            foreach (VoyageExport.CourseStopInput port in ports)
                if (Matches(port) && hints++ < MaxRows) hint.Append(hints == 1 ? " " : ", ").Append(port.Name);
            Line(hint.ToString());
            string route = StopList();
            Line("Stops: " + (stops.Count == 0 ? "none yet" : route), 2);
            anyOrder = GUI.Toggle(new Rect(x, y, 150f, Row), anyOrder, "Any order");
            x += 156f;
            if (Button("Create race", 140f)) CreateRace();
            EndRow();

            Vector3? globe = plugin.CurrentPlayerGlobe();
            ShowChart("draft " + spoilers + " " + route, () => ChartPreview.RenderDraftCourse(stops, plugin.CurrentWorldKey(), !anyOrder,
                globe?.z, globe?.x, ChartWidth, ChartHeight, spoilers, plugin.CurrentWorldIslands()));
        }

        // The device code is shown and its page opened as soon as GitHub gives it; the flow then
        // polls until the player has entered it there.
        void SignIn()
        {
            Fetch("Asking GitHub for a sign-in code...", plugin.SiteClient.DeviceLoginFlow(plugin.EffectiveGitHubClientId, info =>
            {
                code = info;
                status = "Waiting for the code to be entered on GitHub...";
                Application.OpenURL(info.VerificationUri);
            }, (login, error) =>
            {
                code = null;
                status = error ?? "Signed in to GitHub as " + login + ".";
            }));
        }

        void EnterRace()
        {
            if (course == null)
            {
                status = "Open a race on the Races page first.";
                return;
            }
            try
            {
                VoyageExport.ParsedLog run = plugin.LoadCurrentLog();
                if (!VoyageExport.FindRaceRange(run, course, out int from, out int to))
                {
                    raceCheck = "No run of it found in this voyage.";
                    return;
                }
                VoyageExport.RaceCheckResult check = VoyageExport.ValidateRaceRun(run, course, from, to);
                raceCheck = check.Summary;
                if (!check.Valid) return;
                VoyageExport.ExportResult result = plugin.ExportVoyageRange(run, from, to, course.Name, true, out string path);
                Submit("Race entry: " + course.Name, VoyageExport.EnterRaceIssueBody(course.Id, result.Json), "race-entry",
                    VoyageExport.EnterRaceFormUrl(course.Id), path);
            }
            catch (Exception exception) { status = exception.Message; }
        }

        // An exact name wins over the first port whose name holds the typed text.
        void AddStop()
        {
            VoyageExport.CourseStopInput found = null;
            foreach (VoyageExport.CourseStopInput port in ports)
            {
                if (!Matches(port)) continue;
                if (string.Equals(port.Name, stopName.Trim(), StringComparison.OrdinalIgnoreCase)) { found = port; break; }
                if (found == null) found = port;
            }
            if (found == null) status = "No port matches \"" + stopName + "\".";
            else stops.Add(found);
        }

        bool Matches(VoyageExport.CourseStopInput port)
        {
            return (spoilers || !port.Secret) && port.Name.IndexOf(stopName.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void StopsFromVoyage()
        {
            try
            {
                stops.Clear();
                stops.AddRange(VoyageExport.ExtractWaypointsFromLog(plugin.LoadCurrentLog()));
                if (stops.Count == 0) status = "This voyage has no port arrivals or marks to use as stops.";
            }
            catch (Exception exception) { status = exception.Message; }
        }

        string StopList()
        {
            var list = new StringBuilder();
            for (int i = 0; i < stops.Count; i++)
                list.Append(i == 0 ? "" : anyOrder ? ", " : " > ").Append(stops[i].Secret && !spoilers ? "a secret island" : stops[i].Name);
            return list.ToString();
        }

        // BuildSimpleCourseJson's message says what is missing; the draft file is saved before
        // it is sent, so the browser form has a file to attach.
        void CreateRace()
        {
            try
            {
                string json = VoyageExport.BuildSimpleCourseJson(raceName, plugin.CurrentWorldKey(), plugin.SiteClient.SignedInUser,
                    stops, !anyOrder, raceDescription, out string courseId);
                string path = plugin.SaveCourseDraft(courseId, json);
                Submit("New race: " + raceName.Trim(), VoyageExport.CreateCourseIssueBody(json), "new-course",
                    VoyageExport.CreateCourseFormUrl(), path);
            }
            catch (Exception exception) { status = exception.Message; }
        }

        /// <summary>
        /// Files the body as an issue when signed in and it fits an issue; otherwise opens the
        /// issue form in the browser beside the saved file to attach. With no form (featuring a
        /// world) only the signed-in way is open.
        /// </summary>
        void Submit(string title, string body, string label, string formUrl, string savedPath)
        {
            if (plugin.SiteClient.IsSignedIn && Encoding.UTF8.GetByteCount(body) <= VoyageExport.MaxInlineIssueBytes)
            {
                Fetch("Sending to GitHub...", plugin.SiteClient.SubmitIssue(title, body, label, result =>
                    status = result.Ok ? "Filed on GitHub: " + result.IssueUrl : "GitHub did not take it: " + result.Error));
            }
            else if (formUrl == null) status = "Sign in with GitHub on the Submit page first.";
            else
            {
                plugin.OpenBrowserFallback(formUrl, savedPath);
                status = "Opened the form in the browser; attach the saved file " + savedPath;
            }
        }

        // --- Shared drawing ---

        /// <summary>
        /// Draws the chart for key, rendering it again only when the key changes. ChartPreview
        /// writes its rows from south to north, and Texture2D keeps rows from the bottom up, so
        /// the bytes load as they are and the chart shows north up.
        /// </summary>
        void ShowChart(string key, Func<byte[]> render)
        {
            if (key != chartKey)
            {
                if (chart != null && chart != pinned) Destroy(chart);
                chart = new Texture2D(ChartWidth, ChartHeight, TextureFormat.RGBA32, false);
                chart.wrapMode = TextureWrapMode.Clamp;
                chart.LoadRawTextureData(render());
                chart.Apply();
                chartKey = key;
            }
            GUI.DrawTexture(new Rect(Width - ChartWidth - 12f, 62f, ChartWidth, ChartHeight), chart);
        }

        // A label across the column, some rows tall, ending the row.
        void Line(string text, int rows = 1)
        {
            GUI.Label(new Rect(Left, y, Column, rows * Row), text);
            x = Left;
            y += rows * Row;
        }

        // A label in the current row.
        void Text(string text, float width)
        {
            GUI.Label(new Rect(x, y, width, Row), text);
            x += width + Gap;
        }

        bool Button(string text, float width)
        {
            var rect = new Rect(x, y, width, Row);
            x += width + Gap;
            return GUI.Button(rect, text);
        }

        void EndRow()
        {
            x = Left;
            y += Row + Gap;
        }

        // A labelled text field on a row of its own, named so that it can take focus.
        string Field(string label, string name, string value)
        {
            Text(label, 100f);
            GUI.SetNextControlName(name);
            value = GUI.TextField(new Rect(x, y, Column - 106f, Row), value);
            EndRow();
            return value;
        }

        static string Count(int count, string thing)
        {
            return count + " " + thing + (count == 1 ? "" : "s");
        }

        static string Figure(double? value, string unit)
        {
            return value.HasValue ? ", " + Number(value.Value) + unit : "";
        }

        static string Number(double value)
        {
            return value.ToString("0.#", CultureInfo.InvariantCulture);
        }
    }
}
