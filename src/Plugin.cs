/*
 * Records a sailing voyage as JSON lines appended to one log per save slot. Hotkeys read in
 * Update, coroutine timers for timed readings and landfall checks, and Harmony patches on loading,
 * new game, sleep, mooring, mission lists and an optional navigator mod all feed it. Every event
 * builds a Reading or an event line through TakeReading and LogFormat and goes through Write,
 * which adds a header to a new file and a session line once per session. Shared state such as
 * recording, atPort, lastWritten, lastMark and writtenMissions is cleared by ResetForNewSession
 * before each load or new game, and readings are only taken while CanRead holds. The same object
 * also serves the voyage board UI: it loads and merges logs, lists islands and race stops, writes
 * export files and follows a selected race.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace VoyageRecorder
{
    /// <summary>
    /// Awake stores the single instance in a static field, and the static Harmony patch classes
    /// reach the plugin through it; each patch does nothing while it is still null.
    /// </summary>
    [BepInPlugin(Id, "Voyage Recorder", Version)]
    [BepInDependency("com.crewauthor.virtualcrew", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.pridalio.climate", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake and as the key of this mod's entry in the save's
        /// modData.
        /// </summary>
        public const string Id = "com.mellavex.sailwind.voyagerecorder";
        public const string Version = "0.4.7";

        static Plugin instance;
        static BepInEx.Logging.ManualLogSource log;
        ConfigEntry<KeyboardShortcut> recordKey, locationKey, markerKey;

        ConfigEntry<int> interval;
        ConfigEntry<bool> startOnLoad, loadMessage, sleepReadings, duringSleep;
        ConfigEntry<RecordingArea> recordingArea;
        ConfigEntry<bool> recordBoat, recordCourse, recordWind, recordHull, recordPorts, recordLandfalls;
        /// <summary>
        /// Where automatic readings may be taken; AllowsPosition applies it, and AshoreOnly also
        /// limits marks and notes.
        /// </summary>
        internal enum RecordingArea
        {
            Anywhere,
            AboardOnly,
            AshoreOnly
        }

        ConfigEntry<bool> recordMissions, portlessHints, secretHints;
        ConfigEntry<bool> navigatorFixes;
        ConfigEntry<bool> showDot;
        ConfigEntry<DotCorner> dotCorner;
        ConfigEntry<DotSize> dotSize;

        /// <summary>
        /// Master switch read by Record, RecordNavigatorFix and RecordMooring. It must already be
        /// true when Record("start") runs and still be true when Record("stop") runs, because
        /// Record returns early otherwise.
        /// </summary>
        bool recording;
        /// <summary>
        /// True until the first line of a session is written; Write then puts a session line ahead
        /// of that line. ResetForNewSession sets it again for every load or new game.
        /// </summary>
        bool sessionPending = true;
        /// <summary>
        /// The same flag for the sidecar track, which gets its own session line on its first write
        /// of each session.
        /// </summary>
        bool sidecarSessionPending = true;
        /// <summary>
        /// Handles to the reading timer, the landfall checker and the auto-start wait, kept so each
        /// can be stopped; null means not running.
        /// </summary>
        Coroutine timer, landfallTimer, startWhenPlaying;
        /// <summary>
        /// Landfall tracker shared by the timer, manual location checks, the sleep patch and
        /// ReadLandfall, which confirms and records landfalls through it.
        /// </summary>
        readonly IslandLandfalls landfalls = new IslandLandfalls();
        /// <summary>
        /// Created on first need by UpdateDot and then reused.
        /// </summary>
        RecordingDot dot;
        /// <summary>
        /// Set by ReadingFailed so a run of failures logs only once; every successful Write clears
        /// it.
        /// </summary>
        bool writeFailed;
        NoteBox noteBox;
        MarkerMenu markerMenu;
        VoyageBoardUI boardUI;
        /// <summary>
        /// Tracks whether a sleep has begun, so the sleep and wake patches act once per edge.
        /// </summary>
        bool asleep;
        (string Id, string Label, Vector3? PreviousGlobe)? lastMark;
        /// <summary>
        /// Globe position of the last position written to either log, the baseline for skipping
        /// still timed readings in Record.
        /// </summary>
        Vector3? lastWritten;
        /// <summary>
        /// A timed reading closer than this to lastWritten, measured by GlobeMetres, is skipped.
        /// </summary>
        const float StillMetres = 10f;
        /// <summary>
        /// Seconds between landfall checks, in scaled game time, since ReadLandfalls waits with
        /// WaitForSeconds.
        /// </summary>
        const float LandfallIntervalSeconds = 3f;
        /// <summary>
        /// Keys of mission and capital hints already written this session, so a mission list shown
        /// again does not repeat them. Mission keys are origin and destination port indices joined
        /// by '&gt;', and capital hint keys start with 'capital&gt;', so the two kinds never share
        /// a key.
        /// </summary>
        readonly HashSet<string> writtenMissions = new HashSet<string>();

        // The race in progress, if any, from Chartroom Voyages.
        internal RaceTracker ActiveRace { get; } = new RaceTracker();

        const string VirtualCrewId = "com.crewauthor.virtualcrew";

        /// <summary>
        /// Binds every setting, wires change handlers and patches the game; the patches read
        /// settings through instance, so binding comes first.
        /// </summary>
        void Awake()
        {
            instance = this;
            log = Logger;
            recordKey = Config.Bind("Controls", "Record key", new KeyboardShortcut(KeyCode.J),
                "Press to start or stop recording.");
            locationKey = Config.Bind("Controls", "Location key", new KeyboardShortcut(KeyCode.V),
                "Press to record your location once, whether or not you're recording.");
            markerKey = Config.Bind("Controls", "Marker menu key", new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift),
                "Press to mark a race start, checkpoint or finish, write a note about where you are, or undo your last mark, whether or not you're recording.");
            // Readings coroutines are built from this value, which stays between 10 and 600
            // seconds.
            interval = Config.Bind("Recording", "Interval", 60, new ConfigDescription(
                "Seconds between readings while recording, in game time.",
                new AcceptableValueRange<int>(10, 600), new ConfigurationManagerAttributes { Order = 7 }));
            startOnLoad = Config.Bind("Recording", "Start recording on load", false, new ConfigDescription(
                "Start recording by itself when you load a save or start a new game, once you're in the game.",
                null, new ConfigurationManagerAttributes { Order = 6 }));
            loadMessage = Config.Bind("Recording", "Recording message on load", true, new ConfigDescription(
                "Show the Recording message when Start recording on load starts recording.",
                null, new ConfigurationManagerAttributes { Order = 5 }));
            recordingArea = BindRecordingArea(Config);
            navigatorFixes = Config.Bind("Recording", "Navigator fixes", false, new ConfigDescription(
                "Record your Virtual Crew navigator's position readings, with how far off they could be, instead of automatic position readings. Manual locations, race markers, notes, ports and landfalls are still recorded. Needs Virtual Crew.",
                null, new ConfigurationManagerAttributes { Order = 3 }));
            sleepReadings = Config.Bind("Recording", "Sleep and wake readings", true, new ConfigDescription(
                "Take a reading when you fall asleep and when you wake up.",
                null, new ConfigurationManagerAttributes { Order = 2 }));
            duringSleep = Config.Bind("Recording", "Record during sleep", false, new ConfigDescription(
                "Keep taking readings while you sleep.",
                null, new ConfigurationManagerAttributes { Order = 1 }));
            recordBoat = Config.Bind("Details", "Boat", true, "Record which boat you are aboard.");
            recordCourse = Config.Bind("Details", "Course and speed", true, "Record the boat's course and speed.");
            recordWind = Config.Bind("Details", "Wind", true, "Record the wind's direction and strength.");
            recordHull = Config.Bind("Details", "Hull damage", true,
                "Record the hull damage of the boat you're aboard, in percent.");
            recordPorts = Config.Bind("Details", "Port visits", true,
                "Record port arrivals when you tie your boat to a dock cleat, and departures after leaving.");
            recordLandfalls = Config.Bind("Details", "Island landfalls", true,
                "Record when you step ashore while recording or use the Location key on an island.");
            recordMissions = Config.Bind("Details", "Missions", true,
                "Record the missions you see in your mission book or on a port's mission board, with the heading or coordinates Scrambled Seas shows, so Chartroom can draw search areas. Needs Scrambled Seas giving a destination hint.");
            portlessHints = Config.Bind("Details", "Island hints at capitals", false,
                "When the mission board at Gold Rock City, Fort Aestrin or Dragon Cliffs shows, or your mission book shows a mission from one, record a hint toward each island in that region without a port, so Chartroom can draw search areas for them. Hints follow Scrambled Seas' destination hint when it gives one.");
            secretHints = Config.Bind("Details", "Secret island hints", false, "Show secret islands as search area hints.");
            showDot = Config.Bind("Recording dot", "Show", false, new ConfigDescription(
                "Show a flashing red dot in a corner of the screen while recording.",
                null, new ConfigurationManagerAttributes { Order = 3 }));
            dotCorner = Config.Bind("Recording dot", "Corner", DotCorner.TopRight, new ConfigDescription(
                "The corner the dot sits in.", null, new ConfigurationManagerAttributes { Order = 2 }));
            dotSize = Config.Bind("Recording dot", "Size", DotSize.Small, new ConfigDescription(
                "How big the dot is.", null, new ConfigurationManagerAttributes { Order = 1 }));

            // Each key change writes a line to the log through KeysChanged, once a session has
            // begun.
            recordKey.SettingChanged += (_, __) => KeysChanged();
            locationKey.SettingChanged += (_, __) => KeysChanged();
            markerKey.SettingChanged += (_, __) => KeysChanged();
            showDot.SettingChanged += (_, __) => UpdateDot();
            dotCorner.SettingChanged += (_, __) => UpdateDot();
            dotSize.SettingChanged += (_, __) => UpdateDot();
            // Readings builds its wait once at start, so a new interval only takes effect by
            // restarting the coroutine.
            interval.SettingChanged += (_, __) => StartTimer();
            // Only matters while asleep: StartTimer then starts or stops the timer to match the
            // new value. While awake the timer runs either way.
            duringSleep.SettingChanged += (_, __) =>
            {
                if (GameState.sleeping) StartTimer();
            };
            // Stopping clears pending landfall state, and Rebaseline resets the tracker before the
            // timer restarts; StartLandfallTimer only starts it again when recording with the
            // setting now on.
            recordLandfalls.SettingChanged += (_, __) =>
            {
                StopLandfallTimer();
                landfalls.Rebaseline();
                StartLandfallTimer();
            };

            // A failure here is logged once and climate changes then go unwritten, but the plugin
            // still loads.
            try { Discoveries.OnClimateChanged(ClimateChanged); }
            catch (Exception exception)
            {
                LogOnce("Voyage Recorder could not follow Climate's settings: " + exception);
            }

            // Creates SiteClient and binds the board settings before patches can open a board.
            InitVoyageBoard(Config);
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Voyage Recorder loaded.");
        }

        // The older on/off setting, now hidden, picks the starting area for an upgraded config.
        static ConfigEntry<RecordingArea> BindRecordingArea(ConfigFile config)
        {
            // Binding the hidden entry reads any value already stored in the config file. The new
            // entry's default only applies when Recording area is not stored yet, so a player's
            // existing choice is kept. For example, an old config with Only while aboard set to
            // true and no Recording area starts at AboardOnly.
            bool aboardOnly = config.Bind("Recording", "Only while aboard", false, new ConfigDescription(
                "Used to choose the initial Recording area when upgrading.",
                null, new ConfigurationManagerAttributes { Browsable = false })).Value;
            return config.Bind("Recording", "Recording area",
                aboardOnly ? RecordingArea.AboardOnly : RecordingArea.Anywhere, new ConfigDescription(
                    "Anywhere records in all locations. AboardOnly limits automatic readings to boats. AshoreOnly limits automatic readings, marks and notes to dry island ground, including docks.",
                    null, new ConfigurationManagerAttributes { Order = 4 }));
        }

        void Update()
        {
            // Cheap early exit on frames with no key going down, before the three shortcuts are
            // checked.
            if (!Input.anyKeyDown) return;
            bool record = Pressed(recordKey.Value);
            bool location = Pressed(locationKey.Value);
            bool marker = Pressed(markerKey.Value);
            // The marker key shares its main key with the location key by default.
            if (marker) location = false;
            // No shortcut acts while a note, the marker menu or the board is open, outside play,
            // or in a cursor menu, so typing into a note cannot trigger one.
            if (!record && !location && !marker || noteBox != null || markerMenu != null ||
                IsVoyageBoardOpen || !GameState.playing || GameState.inCursorMenu) return;
            // Record and location can fire on the same frame; the location mark is then written
            // after the start or stop line.
            if (record)
            {
                if (recording) StopRecording();
                else StartRecording();
            }
            if (location) RecordLocation();
            if (marker) OpenMarkerMenu();
        }

        /// <summary>
        /// The current shortcuts as text, carried in every session line and in KeysChanged lines.
        /// </summary>
        RecorderKeys Keys => new RecorderKeys
        {
            Record = recordKey.Value.ToString(),
            Location = locationKey.Value.ToString(),
            Marker = markerKey.Value.ToString()
        };

        /// <summary>
        /// Skipped before the first write of a session, because the session line written then
        /// already carries the current keys.
        /// </summary>
        void KeysChanged()
        {
            if (sessionPending || !CanRead) return;
            try { Write(LogFormat.KeysChanged(Keys), GameState.day, Sun.sun.globalTime); }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// Skipped before a session line exists for the same reason as KeysChanged; when the
        /// climate reads as null nothing is written.
        /// </summary>
        void ClimateChanged()
        {
            if (sessionPending || !CanRead) return;
            try
            {
                ClimateInfo climate = Discoveries.Climate();
                if (climate != null) Write(LogFormat.ClimateChanged(climate), GameState.day, Sun.sun.globalTime);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held. A shortcut
        /// with no main key never fires, and extra held keys are not checked.
        /// </summary>
        static bool Pressed(KeyboardShortcut key)
        {
            if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
            foreach (KeyCode modifier in key.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        /// <summary>
        /// Runs after the game's MoorTo, so RecordMooring sees the rope and cleat in the state
        /// MoorTo leaves them.
        /// </summary>
        [HarmonyPatch(typeof(PickupableBoatMooringRope), "MoorTo")]
        static class DockMooringPatch
        {
            static void Postfix(PickupableBoatMooringRope __instance, GPButtonDockMooring mooring) =>
                instance?.RecordMooring(__instance, mooring);
        }

        /// <summary>
        /// Messages LogOnce has already written, compared by full text, so the same warning
        /// carrying a different exception text is logged again.
        /// </summary>
        static readonly HashSet<string> logged = new HashSet<string>();

        /// <summary>
        /// Every time a mission list is displayed, its missions go to RecordMissions.
        /// </summary>
        [HarmonyPatch(typeof(MissionListUI), "DisplayMissions")]
        static class MissionListPatch
        {
            static void Postfix(Mission[] missions) => instance?.RecordMissions(missions);
        }

        /// <summary>
        /// State from the previous save is cleared before the load runs. Afterwards a save without
        /// an id gets one, and auto-start waits for play.
        /// </summary>
        [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
        static class LoadGamePatch
        {
            static void Prefix() => ResetForNewSession();
            static void Postfix()
            {
                if (GameId == null) NewGameId();
                instance?.StartRecordingWhenPlaying();
            }
        }

        [HarmonyPatch(typeof(StartMenu), "StartNewGame")]
        static class NewGamePatch
        {
            /// <summary>
            /// Everything runs before the new game starts: state is cleared, a fresh id replaces
            /// any in modData, then auto-start is queued, and WaitUntilPlaying holds it until the
            /// game is playing.
            /// </summary>
            static void Prefix()
            {
                ResetForNewSession();
                NewGameId();
                instance?.StartRecordingWhenPlaying();
            }
        }

        [HarmonyPatch(typeof(Sleep), "FallAsleep")]
        static class FallAsleepPatch
        {
            static void Postfix()
            {
                if (instance == null) return;
                // A sleep that is a recovery resets landfall tracking, whether or not recording is
                // on.
                if (GameState.recovering) instance.landfalls.Reset();
                // OnFallAsleep passes only the first call of a sleep, so a repeated FallAsleep
                // writes no second sleep reading.
                if (!instance.OnFallAsleep() || !instance.recording) return;
                // The landfall checker stops before the sleep reading is written. The reading
                // timer stops only when readings during sleep are off, and the dot is refreshed
                // last.
                instance.StopLandfallTimer();
                if (instance.sleepReadings.Value) instance.Record("sleep");
                if (!instance.duringSleep.Value) instance.StopTimer();
                instance.UpdateDot();
            }
        }

        [HarmonyPatch(typeof(Sleep), "WakeUp")]
        static class WakeUpPatch
        {
            // Whether the player slept in a tavern, read before waking up.
            static void Prefix(out bool __state) => __state = GameState.sleepingInTavern;

            /// <summary>
            /// Mirrors the fall-asleep patch. The wake reading carries whether this was a tavern
            /// sleep, so AllowsPosition can count it as ashore under AshoreOnly. The timer is
            /// restarted only when it was stopped for sleep.
            /// </summary>
            static void Postfix(bool __state)
            {
                if (instance == null || !instance.OnWakeUp() || !instance.recording) return;
                if (instance.sleepReadings.Value) instance.Record("wake", __state);
                if (!instance.duringSleep.Value) instance.StartTimer();
                instance.StartLandfallTimer();
                instance.UpdateDot();
            }
        }

        // Hooks Virtual Crew's navigator through reflection, only when that mod is loaded.
        [HarmonyPatch]
        static class NavigatorReadingPatch
        {
            /// <summary>
            /// The navigator mod's RecordNavigationResult method, set by Bind; non-null is what
            /// Hooked reports.
            /// </summary>
            static MethodBase target;
            /// <summary>
            /// Reflected properties of the navigation result and of the navigator, cached by Bind
            /// for the postfix. crewName may stay null, because nothing else depends on it.
            /// </summary>
            static PropertyInfo method, isFailure, hasLat, lat, hasLon, lon, navigator, intelligence, crewName;

            internal static bool Hooked => target != null;

            /// <summary>
            /// Harmony skips this patch when Prepare returns false, so without the navigator mod
            /// loaded nothing is patched and Hooked stays false.
            /// </summary>
            static bool Prepare()
            {
                if (target != null) return true;
                if (!Chainloader.PluginInfos.TryGetValue(VirtualCrewId, out BepInEx.PluginInfo crew) ||
                    crew.Instance == null) return false;
                return Bind(crew.Instance.GetType().Assembly) != null;
            }

            /// <summary>
            /// Looks up the types and members by name. If any member the postfix needs is missing,
            /// it logs once and returns null with target left unset, so the patch is skipped.
            /// </summary>
            internal static MethodBase Bind(Assembly virtualCrew)
            {
                const BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
                Type manager = virtualCrew.GetType("SailwindVirtualCrew.VirtualCrewManager");
                Type result = virtualCrew.GetType("SailwindVirtualCrew.NavigationResult");
                PropertyInfo Read(string name) => result?.GetProperty(name, Public);
                // The method is matched by its single NavigationResult parameter, so an overload
                // with other parameters is not taken.
                MethodInfo record = result == null ? null : manager?.GetMethod(
                    "RecordNavigationResult", Public, null, new[] { result }, null);
                navigator = manager?.GetProperty("Navigator", Public);
                intelligence = navigator?.PropertyType.GetProperty("Intelligence", Public);
                crewName = navigator?.PropertyType.GetProperty("Name", Public);
                method = Read("Method");
                isFailure = Read("IsFailure");
                hasLat = Read("HasLatitude");
                lat = Read("Latitude");
                hasLon = Read("HasLongitude");
                lon = Read("Longitude");
                if (record == null || intelligence == null || method == null || isFailure == null ||
                    hasLat == null || lat == null || hasLon == null || lon == null)
                {
                    LogOnce("Virtual Crew was found, but not the parts navigator fixes need, so they aren't recorded.");
                    return null;
                }
                target = record;
                return record;
            }

            static MethodBase TargetMethod() => target;

            /// <summary>
            /// __0 is the navigation result passed to the patched method. Failed results and
            /// results with neither latitude nor longitude are dropped. A fix may carry just one of
            /// the two, each rounded by QuarterDegree.
            /// </summary>
            static void Postfix(object __instance, object __0)
            {
                if (instance == null || __0 == null) return;
                try
                {
                    if ((bool)isFailure.GetValue(__0, null)) return;
                    double? fixLat = (bool)hasLat.GetValue(__0, null)
                        ? LogFormat.QuarterDegree(Convert.ToDouble(lat.GetValue(__0, null)))
                        : (double?)null;
                    double? fixLon = (bool)hasLon.GetValue(__0, null)
                        ? LogFormat.QuarterDegree(Convert.ToDouble(lon.GetValue(__0, null)))
                        : (double?)null;
                    if (!fixLat.HasValue && !fixLon.HasValue) return;
                    object crew = navigator.GetValue(__instance, null);
                    // Without a navigator the skill defaults to 3 before NavigatorError turns it
                    // into an error figure, and the name is left null.
                    int skill = crew != null ? (int)intelligence.GetValue(crew, null) : 3;
                    string name = crew != null ? crewName?.GetValue(crew, null) as string : null;
                    instance.RecordNavigatorFix(LogFormat.ToolName(method.GetValue(__0, null)?.ToString()),
                        fixLat, fixLon, LogFormat.NavigatorError(skill), name);
                }
                catch (Exception exception)
                {
                    // Any reflection or cast failure is logged once and the fix is dropped, so the
                    // exception never reaches the patched method's caller.
                    LogOnce("Voyage Recorder could not record a navigator fix: " + exception);
                }
            }
        }

        // A per-game id kept in the game's own save data, which travels with the save, so the
        // session lines tell one game apart from the next.
        static string GameId =>
            GameState.modData != null && GameState.modData.TryGetValue(Id, out string id) ? id : null;

        /// <summary>
        /// Twelve hex characters from a new GUID. Nothing is stored when the save has no modData,
        /// so GameId stays null and session lines go without an id.
        /// </summary>
        static void NewGameId()
        {
            if (GameState.modData != null)
                GameState.modData[Id] = Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Writes hints for each distinct origin port, keyed by destination island, so an island's
        /// hint is written once per session however many boards show it. Write does not check
        /// recording, so these lines are written whether or not recording is on.
        /// </summary>
        void WriteCapitalHints(IEnumerable<Port> origins, int day, double hour)
        {
            if (!portlessHints.Value) return;
            foreach (Port origin in origins)
            {
                if (origin == null) continue;
                foreach (MissionHint hint in Discoveries.CapitalHints(
                    origin, day, hour, secretHints.Value))
                    if (writtenMissions.Add("capital>" + hint.DestinationIsland))
                        Write(LogFormat.Mission(hint), day, hour);
            }
        }

        // Navigator fixes take the place of automatic positions, which then go to the sidecar track.
        bool NavigatorReplacesPositions =>
            navigatorFixes.Value && NavigatorReadingPatch.Hooked;

        /// <summary>
        /// A fix is written only while recording with the setting on. It carries the player's own
        /// reading as Details, taken with no event name, and a sky label from ReadSkyTime.
        /// </summary>
        void RecordNavigatorFix(string tool, double? lat, double? lon, double error, string navigatorName)
        {
            if (!recording || !navigatorFixes.Value || !CanRead) return;
            try
            {
                Reading details = TakeReading(null, GameState.currentBoat, PlayerGlobe());
                string sky = ReadSkyTime(details.Hour);
                NavigatorFix fix = new NavigatorFix {
                    Day = details.Day, Hour = details.Hour, Tool = tool,
                    Lat = lat, Lon = lon, Error = error, Navigator = navigatorName, Sky = sky,
                    Details = details
                };
                Write(LogFormat.Fix(fix), fix.Day, fix.Hour);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// Uses the scene's main light and falls back to the Sun object's transform. Elevation is
        /// the angle of the light above the horizon: a light pointing straight down has forward.y
        /// of -1, and asin(1) gives 90 degrees. The clamp keeps rounding outside -1 to 1 from
        /// producing NaN. Fog counts when fog density passes 0.0025, or when the sun stands above 5
        /// degrees yet is dimmer than 0.25. Any failure returns null.
        /// </summary>
        static string ReadSkyTime(double hour)
        {
            try
            {
                Light sun = RenderSettings.sun;
                Transform sunTransform = sun != null ? sun.transform : Sun.sun?.transform;
                if (sunTransform == null) return null;
                double elevation = Math.Asin(Math.Max(-1.0, Math.Min(1.0,
                    -sunTransform.forward.y))) * (180.0 / Math.PI);
                bool fog = RenderSettings.fogDensity > 0.0025f
                    || (sun != null && elevation > 5.0 && sun.intensity < 0.25f);
                return LogFormat.SkyTimeLabel(elevation, hour, fog);
            }
            catch { return null; }
        }

        /// <summary>
        /// Passes a port arrival or departure to the active race with the player's current
        /// position; only one of the two island arguments is set.
        /// </summary>
        void OnPortEvent(int island, bool arrived)
        {
            if (!ActiveRace.Active || !CanRead) return;
            Vector3 globe = PlayerGlobe();
            CheckActiveRace(globe,
                arrivedIsland: arrived ? island : (int?)null,
                departedIsland: arrived ? (int?)null : island);
        }

        // How far from the port the player must be to count as having left it.
        static readonly float PortDepartureMetres = 1500f;

        /// <summary>
        /// The port last tied up at while recording, or null. RecordMooring sets it; a departure, a
        /// new session, or starting to record after leaving clears it.
        /// </summary>
        Port atPort;

        /// <summary>
        /// Compares scene positions of the port and the observer, not globe coordinates; false when
        /// no port is held.
        /// </summary>
        bool HasLeftPort() => atPort != null &&
            Vector3.Distance(atPort.transform.position, Refs.observerMirror.transform.position)
                > PortDepartureMetres;

        // Reached through Record, so a departure is noticed on the next reading.
        void RecordPortDeparture()
        {
            if (HasLeftPort()) WritePortDeparture(GameState.day, Sun.sun.globalTime);
        }

        /// <summary>
        /// Callers ensure atPort is set. It is cleared before the race is told, so each departure
        /// is reported only once.
        /// </summary>
        void WritePortDeparture(int day, double hour)
        {
            int island = Discoveries.IslandOf(atPort);
            Write(LogFormat.Depart(new PortDeparture
            {
                Day = day, Hour = hour, Port = atPort.GetPortName(), Island = island
            }), day, hour);
            atPort = null;
            OnPortEvent(island, false); // for Chartroom Voyages race checkpoints
        }

        // Hooked on tying up to a dock cleat; only the boat the player is on or last left counts.
        void RecordMooring(PickupableBoatMooringRope rope, GPButtonDockMooring cleat)
        {
            if (!recording || !recordPorts.Value || !CanRead || GameState.justStarted ||
                GameState.recovering || GameState.sleeping) return;
            try
            {
                // Aboard, the current boat is taken up to its root to match the rope's rigidbody
                // transform; ashore, the last boat left is used as it is.
                Transform boat = GameState.currentBoat != null
                    ? BoatRoot(GameState.currentBoat) : GameState.lastBoat;
                Rigidbody moored = rope.GetBoatRigidbody();
                // Only a rope tied from that boat to a cleat whose spring joint holds the same
                // rigidbody counts, so mooring another boat writes nothing.
                if (moored == null || moored.transform != boat || cleat == null ||
                    cleat.spring == null || cleat.spring.connectedBody != moored) return;
                Port port = Discoveries.PortAtCleat(cleat);
                // Tying up again at the port already held writes nothing.
                if (port == null || port == atPort) return;
                int day = GameState.day;
                double hour = Sun.sun.globalTime;
                // Tying up at another port departs the previous one first.
                if (atPort != null) WritePortDeparture(day, hour);
                // Visit supplies the island number that both the port line and the race check use.
                PortVisit visit = Discoveries.Visit(port, day, hour);
                Write(LogFormat.Port(visit), day, hour);
                atPort = port;
                OnPortEvent(visit.Island, true); // for Chartroom Voyages race checkpoints
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        // --- Chartroom Voyages integration ---
        internal ChartroomClient SiteClient { get; private set; }

        /// <summary>
        /// False while the board is open or when the board UI says it cannot reopen; true before
        /// any board UI exists.
        /// </summary>
        internal static bool CanOpenBoardFromWorld()
        {
            return instance != null && !instance.IsVoyageBoardOpen &&
                   (instance.boardUI == null || instance.boardUI.CanReopenFromWorld);
        }

        internal static void OpenBoardFromWorld()
        {
            instance?.OpenVoyageBoard(resumePinned: true);
        }

        /// <summary>
        /// SiteClient is created here, from Awake, so it exists before any board can open.
        /// </summary>
        void InitVoyageBoard(ConfigFile config)
        {
            SiteClient = new ChartroomClient();
            githubClientId = config.Bind("Chartroom Voyages", "GitHub OAuth Client ID", "",
                "Optional override for the built-in GitHub OAuth App Client ID (Device Flow). " +
                "Leave blank to use the default.");
        }

        ConfigEntry<string> githubClientId;
        Coroutine spawnBoardsRoutine;

        /// <summary>
        /// Restarts the wait each session, so the boards are spawned once the newly loaded game is
        /// playing.
        /// </summary>
        internal void EnsureCapitalBoardsWhenPlaying()
        {
            if (spawnBoardsRoutine != null) StopCoroutine(spawnBoardsRoutine);
            spawnBoardsRoutine = StartCoroutine(SpawnBoardsOncePlaying());
        }

        /// <summary>
        /// Polls every half second of real time until play has begun and loading and the
        /// just-started phase are over, then clears its own handle before spawning.
        /// </summary>
        System.Collections.IEnumerator SpawnBoardsOncePlaying()
        {
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.5f);
            while (!GameState.playing || GameState.currentlyLoading || GameState.justStarted)
                yield return wait;
            spawnBoardsRoutine = null;
            CapitalBoards.EnsureAllSpawned();
        }

        /// <summary>
        /// Falls back to the plain label whenever the world cannot be read or is not scrambled.
        /// </summary>
        internal string CurrentWorldFriendlyName()
        {
            try
            {
                WorldInfo world = Discoveries.World();
                if (world == null || !world.Scrambled) return "Vanilla Sailwind";
                return "Scrambled Seas seed " + world.Seed;
            }
            catch { return "Vanilla Sailwind"; }
        }

        // The seed Scrambled Seas rearranged this world's islands by, or null on vanilla.
        internal int? CurrentWorldSeed()
        {
            try
            {
                WorldInfo world = Discoveries.World();
                return world != null && world.Scrambled ? (int?)world.Seed : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// A blank or whitespace setting falls back to the built-in value; any other value is
        /// trimmed.
        /// </summary>
        internal string EffectiveGitHubClientId =>
            string.IsNullOrWhiteSpace(githubClientId?.Value)
                ? ChartroomClient.DefaultGitHubClientId
                : githubClientId.Value.Trim();

        /// <summary>
        /// The board UI object is created once, parented to the plugin's object, and reused on
        /// every later open.
        /// </summary>
        internal void OpenVoyageBoard(bool resumePinned = false)
        {
            if (!CanRead) return;
            if (boardUI == null)
            {
                GameObject go = new GameObject("Voyage Recorder board UI");
                go.transform.SetParent(transform, false);
                boardUI = go.AddComponent<VoyageBoardUI>();
                boardUI.Init(this);
            }
            boardUI.Open(resumePinned);
        }

        internal bool IsVoyageBoardOpen => boardUI != null && boardUI.IsOpen;

        internal void CloseVoyageBoardFromEscape()
        {
            boardUI?.CloseFromEscape();
        }

        /// <summary>
        /// A failure or a null key counts as "vanilla", which other methods compare against
        /// case-insensitively.
        /// </summary>
        internal string CurrentWorldKey()
        {
            try { return VoyageExport.WorldKey(Discoveries.World()) ?? "vanilla"; } catch { return "vanilla"; }
        }

        internal Vector3? CurrentPlayerGlobe()
        {
            if (!CanRead) return null;
            try { return PlayerGlobe(); } catch { return null; }
        }

        /// <summary>
        /// Total game hours, used as the race clock: day 3 at hour 14.5 gives 3 × 24 + 14.5 = 86.5.
        /// It is 0 when the game cannot be read.
        /// </summary>
        internal double CurrentGameHours
        {
            get
            {
                if (!CanRead) return 0;
                return GameState.day * 24.0 + Sun.sun.globalTime;
            }
        }

        // Called by the catalog UI when the player picks a race to follow it live.
        internal void StartTrackingRace(ChartroomCatalog.CourseBoard course)
        {
            // Selecting a race starts recording when it is off, so race markers can be written.
            // The first Update passes no port events and only places the player on the course.
            if (course == null) return;
            if (!recording && CanRead) StartRecording();
            ActiveRace.Select(course);
            if (CanRead)
            {
                Vector3 globe = PlayerGlobe();
                // Latitude is globe z and longitude is globe x, as in TakeReading.
                ActiveRace.Update(globe.z, globe.x, CurrentGameHours, null, null);
            }
            Notify("Tracking race: " + course.Name);
        }

        internal void StopTrackingRace()
        {
            // Does nothing when no course is selected, so no notice is shown.
            if (ActiveRace.Course == null) return;
            string name = ActiveRace.Course.Name;
            ActiveRace.Clear();
            Notify("Stopped tracking " + name);
        }

        /// <summary>
        /// Called from Record on every reading and from port events. A marker event is written as a
        /// mark, with dashes in its name turned to spaces for the label ("a-b" becomes "a b"), so
        /// undo can remove it. When navigator fixes replace positions, it goes to the sidecar with
        /// an id instead and lastMark is left unchanged.
        /// </summary>
        void CheckActiveRace(Vector3 globe, int? arrivedIsland = null, int? departedIsland = null)
        {
            if (!ActiveRace.Active || !CanRead) return;
            RaceTracker.RaceUpdate update = ActiveRace.Update(
                globe.z, globe.x, CurrentGameHours, arrivedIsland, departedIsland);
            if (update.Kind == RaceTracker.RaceUpdateKind.None) return;
            try
            {
                if (!string.IsNullOrEmpty(update.MarkerEvent))
                    if (NavigatorReplacesPositions)
                        WriteSidecarPosition(update.MarkerEvent, GameState.currentBoat, globe, withId: true);
                    else
                        WriteMark(update.MarkerEvent,
                            update.MarkerEvent.Replace('-', ' '),
                            GameState.currentBoat, globe);
                Notify(update.Message);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        // Read whichever recording this slot has, merging the sidecar track when there is one.
        internal VoyageExport.ParsedLog LoadCurrentLog()
        {
            // Either file alone will do: a missing main log starts from an empty ParsedLog, and
            // the sidecar is merged in when present. Both missing, or fewer than two merged
            // points, throws with a message saying why.
            string path = CurrentLogPath();
            string sidecar = CurrentSidecarTrackPath();
            bool hasLog = File.Exists(path);
            bool hasSidecar = File.Exists(sidecar);
            if (!hasLog && !hasSidecar)
                throw new InvalidOperationException("No recording file exists for this save slot yet.");
            var parsed = hasLog
                ? VoyageExport.ParseJsonl(File.ReadAllText(path, Encoding.UTF8))
                : new VoyageExport.ParsedLog();
            if (hasSidecar)
            {
                var extra = VoyageExport.ParseJsonl(File.ReadAllText(sidecar, Encoding.UTF8));
                parsed = VoyageExport.MergeSidecarLog(parsed, extra);
            }
            if (parsed.Points.Count < 2)
                throw new InvalidOperationException("Need at least two recorded positions to export a voyage.");
            return parsed;
        }

        // Just the chosen span of already-loaded course fixes, for exporting only part of a log.
        internal VoyageExport.ExportResult ExportVoyageRange(VoyageExport.ParsedLog log, int fromIndex,
            int toIndex, string name, bool isRace, out string savedPath)
        {
            // fromIndex and toIndex pick the span within a log the caller already loaded. The file
            // goes to an exports folder beside the slot logs, named from the sanitized name plus a
            // UTC stamp. For example, "Home Run" becomes home-run-yyyyMMdd-HHmmss.voyage.json with
            // the time filled in.
            VoyageExport.ExportResult result = VoyageExport.BuildVoyageJson(
                log, Version, false, name ?? "", "", true, null, fromIndex, toIndex);
            string dir = Path.Combine(Path.GetDirectoryName(CurrentLogPath()) ?? ".", "exports");
            Directory.CreateDirectory(dir);
            string safe = SanitizeFileName(string.IsNullOrWhiteSpace(name) ? (isRace ? "race" : "voyage") : name);
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            savedPath = Path.Combine(dir, safe + "-" + stamp + ".voyage.json");
            File.WriteAllText(savedPath, result.Json, Encoding.UTF8);
            return result;
        }

        internal string SaveCourseDraft(string courseId, string courseJson)
        {
            // Same folder and naming as the exports, with the course id or "race" as the base and
            // a .course.json ending; the JSON is written as given and its path returned.
            string dir = Path.Combine(Path.GetDirectoryName(CurrentLogPath()) ?? ".", "exports");
            Directory.CreateDirectory(dir);
            string safe = SanitizeFileName(string.IsNullOrWhiteSpace(courseId) ? "race" : courseId);
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            string path = Path.Combine(dir, safe + "-" + stamp + ".course.json");
            File.WriteAllText(path, courseJson, Encoding.UTF8);
            return path;
        }

        // Islands the current voyage log has visited, plus the port or island the player is at now.
        internal HashSet<int> VisitedIslandNumbers()
        {
            // Reads only the main log, not the sidecar track. Each half catches its own failures,
            // so a bad log still leaves the current port and island, and the result is never null.
            // Negative island indices are left out.
            HashSet<int> visited = new HashSet<int>();
            try
            {
                string path = CurrentLogPath();
                if (File.Exists(path))
                    foreach (int island in VoyageExport.ParseJsonl(
                        File.ReadAllText(path, Encoding.UTF8)).VisitedIslands)
                        visited.Add(island);
            }
            catch { }
            try
            {
                if (atPort != null)
                {
                    int island = Discoveries.IslandOf(atPort);
                    if (island >= 0) visited.Add(island);
                }
                IslandHorizon under = Discoveries.IslandUnderfoot();
                if (under != null && under.islandIndex >= 0) visited.Add(under.islandIndex);
            }
            catch { }
            return visited;
        }

        // Every island on the current world's map, in game globe coordinates, for the chart
        // preview. Read from the live array so a Scrambled world's positions are reflected.
        internal List<ChartPreview.WorldIsland> CurrentWorldIslands(bool onlyVisited = true)
        {
            List<ChartPreview.WorldIsland> result = new List<ChartPreview.WorldIsland>();
            // An empty list comes back until the islands and the floating origin exist.
            if (Refs.islands == null || FloatingOriginManager.instance == null) return result;
            // On vanilla the visited filter stays null, so every island shows. Elsewhere only
            // visited islands show unless onlyVisited is false.
            HashSet<int> visited = !string.Equals(CurrentWorldKey(), "vanilla", StringComparison.OrdinalIgnoreCase)
                && onlyVisited ? VisitedIslandNumbers() : null;
            Dictionary<int, ChartroomCatalog.IslandSpec> vanillaByNumber =
                new Dictionary<int, ChartroomCatalog.IslandSpec>();
            foreach (ChartroomCatalog.IslandSpec spec in ChartroomCatalog.VanillaIslands)
                if (spec.Number.HasValue) vanillaByNumber[spec.Number.Value] = spec;
            for (int i = 0; i < Refs.islands.Length; i++)
            {
                Transform t = Refs.islands[i];
                if (t == null) continue;
                if (visited != null && !visited.Contains(i)) continue;
                Vector3 globe = FloatingOriginManager.instance.GetGlobeCoords(t);
                // The array index is the island number, matched against the vanilla table for
                // reach and secrecy; with no match, reach defaults to 0.06 and the island is not
                // secret.
                vanillaByNumber.TryGetValue(i, out ChartroomCatalog.IslandSpec spec);
                result.Add(new ChartPreview.WorldIsland
                {
                    IslandNumber = i,
                    Lat = globe.z, Lon = globe.x,
                    ReachDeg = spec?.ReachDeg ?? 0.06,
                    Secret = spec?.Secret ?? false
                });
            }
            return result;
        }

        // The stops a race course can use on the current world: the vanilla island table on
        // vanilla, otherwise the world's live ports. onlyVisited keeps just the ports on islands
        // the current voyage has visited.
        internal List<VoyageExport.CourseStopInput> AvailableRaceStops(bool onlyVisited = true)
        {
            List<VoyageExport.CourseStopInput> stops = new List<VoyageExport.CourseStopInput>();
            // On vanilla onlyVisited is ignored, and only table entries that have a number are
            // offered.
            if (string.Equals(CurrentWorldKey(), "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                foreach (ChartroomCatalog.IslandSpec spec in ChartroomCatalog.VanillaIslands)
                {
                    if (spec.Number == null) continue;
                    stops.Add(new VoyageExport.CourseStopInput
                    {
                        IslandId = spec.Id, Name = spec.Name, Lat = spec.Lat, Lon = spec.Lon,
                        Secret = spec.Secret
                    });
                }
            }
            else if (Port.ports != null && FloatingOriginManager.instance != null)
            {
                // Elsewhere, inactive ports, unnamed ports and ports on islands not visited are
                // skipped. Names are trimmed only when stored, after the duplicate check.
                HashSet<int> visited = onlyVisited ? VisitedIslandNumbers() : null;
                HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Port p in Port.ports)
                {
                    if (p == null || !p.isActiveAndEnabled) continue;
                    if (visited != null)
                    {
                        int island = Discoveries.IslandOf(p);
                        if (island < 0 || !visited.Contains(island)) continue;
                    }
                    string name = p.GetPortName();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // Ports sharing a name are listed once.
                    if (!seenNames.Add(name)) continue;
                    Vector3 globe = FloatingOriginManager.instance.GetGlobeCoords(p.transform);
                    stops.Add(new VoyageExport.CourseStopInput
                    {
                        Name = name.Trim(), Lat = globe.z, Lon = globe.x, Secret = false
                    });
                }
            }
            // Both branches end sorted by name, ignoring case.
            stops.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return stops;
        }

        // Writes the whole voyage, or just the race stretch, to a local export file.
        internal VoyageExport.ExportResult ExportCurrentVoyage(bool raceStretchOnly, string name, out string savedPath)
        {
            // Loads and merges the current logs first, so it throws whenever LoadCurrentLog does;
            // with raceStretchOnly and no name, the base name is "race".
            VoyageExport.ExportResult result = VoyageExport.BuildVoyageJson(
                LoadCurrentLog(), Version, raceStretchOnly, name ?? "", "", true);

            string dir = Path.Combine(Path.GetDirectoryName(CurrentLogPath()) ?? ".", "exports");
            Directory.CreateDirectory(dir);
            string safe = SanitizeFileName(string.IsNullOrWhiteSpace(name) ? (raceStretchOnly ? "race" : "voyage") : name);
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
            savedPath = Path.Combine(dir, safe + "-" + stamp + ".voyage.json");
            File.WriteAllText(savedPath, result.Json, Encoding.UTF8);
            return result;
        }

        /// <summary>
        /// Opens the form link, then tries to show the saved file selected in a file explorer
        /// window. A failure of either is logged or ignored and never thrown.
        /// </summary>
        internal void OpenBrowserFallback(string formUrl, string savedFilePath)
        {
            try { Application.OpenURL(formUrl); }
            catch (Exception exception) { Logger.LogWarning("Could not open browser URL: " + exception.Message); }
            try
            {
                string dir = Path.GetDirectoryName(savedFilePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    Process.Start("explorer.exe", "/select,\"" + savedFilePath + "\"");
            }
            catch { }
        }

        /// <summary>
        /// Keeps letters, digits, '-' and '_' in lower case, turns spaces into '-', and drops
        /// everything else: "My Race #1" becomes "my-race-1". Text with nothing kept becomes
        /// "voyage".
        /// </summary>
        static string SanitizeFileName(string text)
        {
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(char.ToLowerInvariant(c));
                else if (c == ' ') sb.Append('-');
            }
            return sb.Length > 0 ? sb.ToString() : "voyage";
        }

        [HarmonyPatch(typeof(StartMenu), "LateUpdate")]
        static class VoyageBoardEscapePatch
        {
            // While the board is open, Escape closes just the board and not the menu beneath it.
            static bool Prefix()
            {
                // Returning false skips StartMenu.LateUpdate for that frame only, so the menu
                // never sees that Escape, F10 or controller button press.
                if (instance == null || !instance.IsVoyageBoardOpen) return true;
                if (!Input.GetKeyDown(KeyCode.Escape) &&
                    !Input.GetKeyDown(KeyCode.F10) &&
                    !Input.GetKeyDown(KeyCode.JoystickButton6)) return true;
                instance.CloseVoyageBoardFromEscape();
                return false;
            }
        }

        // Marks and notes follow the recording area, as manual readings.
        bool AllowManualPosition(Transform boat)
        {
            if (AllowsPosition(recordingArea.Value, boat, true, false)) return true;
            Notify("Only available ashore");
            return false;
        }

        void StartLandfallTimer()
        {
            // Guarded so it never starts a second coroutine, never starts during sleep and never
            // starts while not recording.
            if (recording && recordLandfalls.Value && !GameState.sleeping && landfallTimer == null)
                landfallTimer = StartCoroutine(ReadLandfalls());
        }

        void StopLandfallTimer()
        {
            // Pending landfall state is cleared along with the coroutine, so the next timer starts
            // from none.
            if (landfallTimer != null) StopCoroutine(landfallTimer);
            landfallTimer = null;
            landfalls.ClearPending();
        }

        System.Collections.IEnumerator ReadLandfalls()
        {
            // Checks at once, then every three seconds of scaled time, until StopLandfallTimer
            // ends it.
            WaitForSeconds wait = new WaitForSeconds(LandfallIntervalSeconds);
            while (true)
            {
                ReadLandfall();
                yield return wait;
            }
        }

        void ReadLandfall(bool manual = false)
        {
            // While the game cannot be read, has just started or is recovering, the tracker is
            // reset rather than paused; during sleep it is only paused.
            if (!CanRead || GameState.justStarted || GameState.recovering)
            {
                landfalls.Reset();
                return;
            }

            if (GameState.sleeping) return;

            try
            {
                // ConfirmLandfall decides from the tracker whether a step ashore counts, and
                // manual lets a Location key press ask directly. Once the line is written,
                // Recorded stores the island and spot in the tracker.
                IslandHorizon island = Discoveries.ConfirmLandfall(landfalls, manual);
                if (island == null) return;
                LandfallVisit visit = Discoveries.Landfall(island, GameState.day, Sun.sun.globalTime, PlayerGlobe());
                Write(LogFormat.Landfall(visit), visit.Day, visit.Hour);
                landfalls.Recorded(island.GetInstanceID(), visit.Lon, visit.Lat);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// Works whether or not recording is on, because WriteMark never checks it, and the mark
        /// becomes the one that undo removes. With landfalls on it also asks for a manual landfall
        /// check.
        /// </summary>
        void RecordLocation()
        {
            if (!CanRead) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (!AllowManualPosition(boat)) return;
                WriteMark("mark", "Location", boat, PlayerGlobe());
                Notify("Location recorded");
                if (recordLandfalls.Value) ReadLandfall(true);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        void OpenMarkerMenu()
        {
            if (!CanRead || markerMenu != null) return;
            // The menu gets the last mark's label in lower case. The callback clears markerMenu
            // first, so Update and this method work again whatever is chosen.
            markerMenu = MarkerMenu.Open(this, lastMark?.Label.ToLowerInvariant(), choice =>
            {
                markerMenu = null;
                if (choice == "note") { OpenNote(); return; } // its window takes over from here
                if (choice == "board") { OpenVoyageBoard(); return; }
                if (!CanRead) return;
                try
                {
                    // Undo writes a line naming the removed mark's id and restores lastWritten, so
                    // the still check uses the position from before the mark. It clears lastMark,
                    // so a second undo does nothing.
                    if (choice == "undo")
                    {
                        if (!lastMark.HasValue) return;
                        Write(LogFormat.Undo(lastMark.Value.Id), GameState.day, Sun.sun.globalTime);
                        Notify(lastMark.Value.Label + " removed");
                        lastWritten = lastMark.Value.PreviousGlobe;
                        lastMark = null;
                        return;
                    }
                    // The chosen id is written as the event name, and the option's label is kept
                    // for undo and the notice.
                    foreach (var option in MarkerMenu.Choices)
                    {
                        if (option.Id != choice) continue;
                        Transform boat = GameState.currentBoat;
                        if (!AllowManualPosition(boat)) return;
                        WriteMark(choice, option.Label, boat, PlayerGlobe());
                        Notify(option.Label + " recorded");
                    }
                }
                catch (Exception exception) { ReadingFailed(exception); }
            });
        }

        void OpenNote()
        {
            // Only one note window at a time. The reading taken here travels in the callback to
            // WriteNote.
            if (!CanRead || noteBox != null) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (!AllowManualPosition(boat)) return;
                // Recording happens when the window opens, not when the text is submitted, in
                // case the player walks or sails away while still typing.
                Reading reading = TakeReading(null, boat, PlayerGlobe());
                noteBox = NoteBox.Open(this, text => WriteNote(reading, text));
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// Returns whether the note was written, through the callback given to NoteBox. The note
        /// takes its day and hour from the reading taken when the window opened and gets its own
        /// twelve-character id.
        /// </summary>
        bool WriteNote(Reading reading, string text)
        {
            try
            {
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                Write(LogFormat.Note(reading, id, text), reading.Day, reading.Hour);
                Notify("Note saved");
                return true;
            }
            catch (Exception exception) { ReadingFailed(exception); return false; }
        }

        void StartRecording(bool notify = true)
        {
            // Cancels a pending auto-start first so it cannot start recording a second time. A
            // port the player has already left is forgotten without a departure line.
            CancelStartWhenPlaying();
            if (HasLeftPort()) atPort = null;
            recording = true;
            // recording is set before this call because Record returns early when it is false.
            Record("start");
            StartTimer();
            StartLandfallTimer();
            UpdateDot();
            if (notify) Notify("Recording");
        }

        void StopRecording()
        {
            CancelStartWhenPlaying();
            // The stop reading is written while recording is still true, then both timers stop and
            // the landfall tracker is rebaselined.
            Record("stop");
            recording = false;
            StopTimer();
            StopLandfallTimer();
            landfalls.Rebaseline();
            UpdateDot();
            Notify("Stopped recording");
        }

        void StartTimer()
        {
            // Always stops the old coroutine first. The guard reads as not recording, or asleep
            // with sleep readings off; either way no timer runs.
            StopTimer();
            if (!recording || GameState.sleeping && !duringSleep.Value) return;
            timer = StartCoroutine(Readings(interval.Value));
        }

        void StopTimer()
        {
            if (timer != null) StopCoroutine(timer);
            timer = null;
        }

        System.Collections.IEnumerator Readings(int seconds)
        {
            // Waits before the first reading, so the first timed reading comes one interval after
            // the start line.
            WaitForSeconds wait = new WaitForSeconds(seconds);
            while (true)
            {
                yield return wait;
                Record();
            }
        }

        void StartRecordingWhenPlaying()
        {
            // Does nothing unless auto-start is on; the load and new-game patches call it after
            // ResetForNewSession has cancelled any earlier wait.
            if (!startOnLoad.Value) return;
            startWhenPlaying = StartCoroutine(WaitUntilPlaying());
        }

        void CancelStartWhenPlaying()
        {
            if (startWhenPlaying != null) StopCoroutine(startWhenPlaying);
            startWhenPlaying = null;
        }

        System.Collections.IEnumerator WaitUntilPlaying()
        {
            // Rechecks both conditions after the wait, so a player who already started recording
            // by hand, or turned the setting off meanwhile, is left as they are.
            WaitForSecondsRealtime wait = new WaitForSecondsRealtime(0.5f);
            while (!GameState.playing || GameState.currentlyLoading || GameState.justStarted)
                yield return wait;
            startWhenPlaying = null;
            if (!recording && startOnLoad.Value) StartRecording(loadMessage.Value);
        }

        void UpdateDot()
        {
            // The dot shows only while recording with the setting on; its corner and size are
            // re-applied each time.
            if (recording && showDot.Value)
            {
                (dot ?? (dot = new RecordingDot(this))).Show(dotCorner.Value, dotSize.Value);
                return;
            }
            dot?.Hide();
        }

        // Timed readings skip a spot barely moved from the last one written; named events never do.
        void Record(string eventName = null, bool wakingInTavern = false)
        {
            if (!recording || !CanRead) return;
            try
            {
                Transform boat = GameState.currentBoat;
                Vector3 globe = PlayerGlobe();
                // Outside the recording area no position is written, but race progress and port
                // departures are still checked.
                if (AllowsPosition(recordingArea.Value, boat, false, wakingInTavern))
                {
                    // Example: moving from globe x 0.5000 to 0.5010 with z unchanged is 0.001 ×
                    // 9000 = 9 metres, under 10, so a timed reading is skipped while a named event
                    // such as "sleep" is still written.
                    bool still = eventName == null && lastWritten.HasValue &&
                        GlobeMetres(lastWritten.Value, globe) < StillMetres;
                    if (!still)
                    {
                        if (NavigatorReplacesPositions) WriteSidecarPosition(eventName, boat, globe);
                        else WritePosition(eventName, boat, globe);
                    }
                }
                CheckActiveRace(globe);
                if (recordPorts.Value) RecordPortDeparture();
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        // True once on the sleeping edge, false while still asleep.
        internal bool OnFallAsleep()
        {
            if (!GameState.sleeping || asleep) return false;
            asleep = true;
            return true;
        }

        /// <summary>
        /// True once when a sleep ends, and only after OnFallAsleep has marked it, so a wake with
        /// no matching sleep writes nothing.
        /// </summary>
        internal bool OnWakeUp()
        {
            if (!asleep || GameState.sleeping) return false;
            asleep = false;
            return true;
        }

        internal static bool AllowsPosition(RecordingArea area, Transform boat,
            bool manual = false, bool wakingInTavern = false)
        {
            // AshoreOnly refuses anything aboard, recovering, swimming or in shallow water, manual
            // or not. A timed reading during or right after a tavern sleep counts as ashore;
            // otherwise the player must stand on an island.
            if (area == RecordingArea.AshoreOnly)
            {
                if (boat != null || GameState.recovering || PlayerSwimming.swimming ||
                    PlayerSwimming.inShallowWater) return false;
                if (!manual && (wakingInTavern || GameState.sleeping && GameState.sleepingInTavern))
                    return true;
                return Discoveries.IslandUnderfoot() != null;
            }
            // AboardOnly only limits timed readings: a manual one with no boat returns true, and a
            // timed one with no boat returns false. Anywhere always returns true.
            return area != RecordingArea.AboardOnly || manual || boat != null;
        }

        void RecordMissions(Mission[] missions)
        {
            try
            {
                // Capital hints are written first and in their own try, so a failure there still
                // lets missions be recorded; neither part checks whether recording is on.
                if (!GameState.playing || missions == null) return;
                int day = GameState.day;
                double hour = Sun.sun.globalTime;
                try
                {
                    List<Port> origins = new List<Port>();
                    foreach (Mission mission in missions)
                        if (mission?.originPort != null && !origins.Contains(mission.originPort))
                            origins.Add(mission.originPort);
                    WriteCapitalHints(origins, day, hour);
                }
                catch (Exception exception)
                {
                    LogOnce("Voyage Recorder could not record island hints: " + exception);
                }
                if (!recordMissions.Value) return;
                int recorded = 0;
                foreach (Mission mission in missions)
                {
                    // The pair is added only after a hint is written, so a mission with no hint
                    // now is tried again the next time a list shows it.
                    if (mission?.originPort == null || mission.destinationPort == null) continue;
                    string pair = mission.originPort.portIndex + ">" + mission.destinationPort.portIndex;
                    if (writtenMissions.Contains(pair)) continue;
                    MissionHint? hint = Discoveries.Hint(mission, day, hour);
                    if (hint == null) continue;
                    Write(LogFormat.Mission(hint.Value), day, hour);
                    writtenMissions.Add(pair);
                    recorded++;
                }
                if (recorded > 0) log.LogInfo(
                    $"Voyage Recorder noted {recorded} mission{(recorded == 1 ? "" : "s")}.");
            }
            catch (Exception exception) { LogOnce("Voyage Recorder could not record missions: " + exception); }
        }

        internal static void LogOnce(string message)
        {
            // Only the first occurrence of each exact message reaches the log.
            if (!logged.Add(message)) return;
            log?.LogWarning(message);
        }

        // The log for whatever save slot is loaded right now.
        internal static string CurrentLogPath() =>
            Path.Combine(Path.Combine(Application.persistentDataPath, "Voyage Recorder"),
                "slot" + SaveSlots.currentSlot + ".jsonl");

        // Sidecar track beside the log above, for positions replaced by navigator fixes.
        internal static string CurrentSidecarTrackPath() =>
            Path.Combine(Path.Combine(Application.persistentDataPath, "Voyage Recorder"),
                "slot" + SaveSlots.currentSlot + ".track.jsonl");

        // The sidecar gets its own header and session lines ahead of its positions.
        void WriteSidecar(string line, int day, double hour)
        {
            // Same layout as Write: a new file gets a header, the first sidecar line of a session
            // gets a session line, and all of it goes out in one append. Unlike Write, it leaves
            // writeFailed alone.
            string path = CurrentSidecarTrackPath();
            string directory = Path.GetDirectoryName(path);
            string pending = "";
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(directory);
                pending += LogFormat.Header(Version, SaveSlots.currentSlot);
            }
            if (sidecarSessionPending)
                pending += LogFormat.Session(day, hour, GameId,
                    Optional(Discoveries.World, "the world"),
                    Optional(Discoveries.Plugins, "the loaded mods"),
                    Keys, Optional(Discoveries.Climate, "Climate's settings"),
                    Optional(Discoveries.TerraIncognita, "Terra Incognita's islands"));
            pending += line;
            File.AppendAllText(path, pending);
            sidecarSessionPending = false;
        }

        void Write(string line, int day, double hour)
        {
            // Everything for one call goes out in a single AppendAllText.
            string path = CurrentLogPath();
            string directory = Path.GetDirectoryName(path);
            string pending = "";
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(directory);
                pending += LogFormat.Header(Version, SaveSlots.currentSlot);
            }
            if (sessionPending)
                pending += LogFormat.Session(day, hour, GameId,
                    Optional(Discoveries.World, "the world"),
                    Optional(Discoveries.Plugins, "the loaded mods"),
                    Keys, Optional(Discoveries.Climate, "Climate's settings"),
                    Optional(Discoveries.TerraIncognita, "Terra Incognita's islands"));
            pending += line;
            File.AppendAllText(path, pending);
            // sessionPending is cleared only after the append succeeds, so a failed write repeats
            // the session line next time; a success also re-arms ReadingFailed's log.
            sessionPending = false;
            writeFailed = false;
        }

        internal static void LogInfo(string message) => log?.LogInfo(message);

        // A failed read leaves its part out of the session line and is logged once.
        static T Optional<T>(Func<T> read, string what) where T : class
        {
            // Any part that throws becomes null in the session line, and the line is still
            // written.
            try { return read(); }
            catch (Exception exception)
            {
                LogOnce($"Voyage Recorder could not read {what}: {exception}");
                return null;
            }
        }

        static void ResetForNewSession()
        {
            // Runs before a load or a new game. It stops recording without writing a stop line,
            // closes any open windows, and forgets the port, marks, sleep edge, race and written
            // missions. Both session flags are armed, so the next write for the new save starts
            // with a session line.
            if (instance == null) return;
            instance.EnsureCapitalBoardsWhenPlaying();
            instance.recording = false;
            instance.CancelStartWhenPlaying();
            instance.StopTimer();
            instance.StopLandfallTimer();
            instance.landfalls.Reset();
            instance.UpdateDot();
            instance.sessionPending = true;
            instance.sidecarSessionPending = true;
            instance.lastWritten = null;
            instance.atPort = null;
            instance.asleep = false;
            if (instance.noteBox != null) instance.noteBox.Close();
            instance.noteBox = null;
            if (instance.markerMenu != null) instance.markerMenu.Close();
            instance.markerMenu = null;
            if (instance.boardUI != null) instance.boardUI.Close();
            instance.ActiveRace.Clear();
            instance.lastMark = null;
            instance.writtenMissions.Clear();
        }

        void ReadingFailed(Exception exception)
        {
            // Only the first failure after a successful write is logged as an error.
            if (!writeFailed) log.LogError("Voyage Recorder could not take a reading: " + exception);
            writeFailed = true;
        }

        internal static void Notify(string text) => VoyageNotification.Show(text, 5.5f);

        /// <summary>
        /// Guard used before every reading and write the game drives.
        /// </summary>
        static bool CanRead => GameState.playing && !GameState.currentlyLoading;

        /// <summary>
        /// Globe coordinates of the observer; x is used as longitude and z as latitude everywhere
        /// here.
        /// </summary>
        static Vector3 PlayerGlobe() =>
            FloatingOriginManager.instance.GetGlobeCoords(Refs.observerMirror.transform);

        /// <summary>
        /// Horizontal distance only, y ignored, scaled by 9000.
        /// </summary>
        static float GlobeMetres(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude * 9000f;

        /// <summary>
        /// A boat transform with a parent is taken to be that parent, one level up; the boat's
        /// name, rigidbody and damage are read there.
        /// </summary>
        static Transform BoatRoot(Transform boat) => boat.parent != null ? boat.parent : boat;

        /// <summary>
        /// Horizontal speed only, scaled by 1.944: a velocity of (3, 5, 4) gives 5 × 1.944 = 9.72.
        /// </summary>
        static double Knots(Vector3 velocity) =>
            new Vector2(velocity.x, velocity.z).magnitude * LogFormat.KnotsPerMetrePerSecond;

        void WriteMark(string eventName, string label, Transform boat, Vector3 globe)
        {
            // The mark gets its own twelve-character id for undo to name. The lastWritten value
            // from before the write is kept in lastMark so undo can restore it.
            Reading reading = TakeReading(eventName, boat, globe);
            reading.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            Vector3? previous = lastWritten;
            Write(LogFormat.Position(reading), reading.Day, reading.Hour);
            lastWritten = globe;
            lastMark = (reading.Id, label, previous);
        }

        void WritePosition(string eventName, Transform boat, Vector3 globe)
        {
            // A plain position: no id, and lastMark is left unchanged.
            Reading reading = TakeReading(eventName, boat, globe);
            Write(LogFormat.Position(reading), reading.Day, reading.Hour);
            lastWritten = globe;
        }

        void WriteSidecarPosition(string eventName, Transform boat, Vector3 globe, bool withId = false)
        {
            // lastWritten follows sidecar positions too, so the still check works the same way
            // when navigator fixes replace positions.
            Reading reading = TakeReading(eventName, boat, globe);
            if (withId) reading.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            WriteSidecar(LogFormat.Position(reading), reading.Day, reading.Hour);
            lastWritten = globe;
        }

        /// <summary>
        /// Boat details come from the boat's root, and each is left unset when its setting is off
        /// or its component is missing. Course is set only at 0.1 knots or more; below that, only
        /// speed is kept. A hull damage of 0.237 is stored as 24 percent. Wind is read whether or
        /// not the player is aboard.
        /// </summary>
        Reading TakeReading(string eventName, Transform boat, Vector3 globe)
        {
            Reading reading = new Reading
            {
                Day = GameState.day, Hour = Sun.sun.globalTime,
                Lat = globe.z, Lon = globe.x,
                Event = eventName
            };
            if (boat != null)
            {
                Transform root = BoatRoot(boat);
                if (recordBoat.Value) reading.Boat = LogFormat.BoatName(root.name);
                Rigidbody body = root.GetComponent<Rigidbody>();
                if (recordCourse.Value && body != null)
                {
                    Vector3 velocity = body.velocity;
                    double knots = Knots(velocity);
                    reading.Knots = knots;
                    if (knots >= 0.1) reading.Course = LogFormat.Bearing(velocity.x, velocity.z);
                }
                BoatDamage damage = root.GetComponent<BoatDamage>();
                if (recordHull.Value && damage != null)
                    reading.Hull = Mathf.RoundToInt(damage.hullDamage * 100f);
            }
            if (recordWind.Value)
            {
                Vector3 wind = Wind.currentWind;
                reading.WindKnots = Knots(wind);
                reading.WindSpeed = LogFormat.AnemometerScale(
                    new Vector2(wind.x, wind.z).magnitude, Discoveries.WindicatorsKnots);
                // Wind.currentWind points away from where the wind comes from.
                reading.WindFrom = LogFormat.Bearing(-wind.x, -wind.z);
            }
            return reading;
        }
    }
}
