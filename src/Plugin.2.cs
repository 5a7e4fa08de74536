using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace VoyageRecorder
{
    [BepInPlugin(Id, "Voyage Recorder", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.mellavex.sailwind.voyagerecorder";
        public const string Version = "0.2.9";

        internal enum RecordingArea
        {
            Anywhere,
            AboardOnly,
            AshoreOnly
        }

        private static Plugin instance;
        private static BepInEx.Logging.ManualLogSource log;

        private ConfigEntry<KeyboardShortcut> recordKey;
        private ConfigEntry<KeyboardShortcut> locationKey;
        private ConfigEntry<KeyboardShortcut> markerKey;
        private ConfigEntry<int> interval;
        private ConfigEntry<bool> sleepReadings;
        private ConfigEntry<bool> duringSleep;
        private ConfigEntry<RecordingArea> recordingArea;
        private ConfigEntry<bool> recordBoat;
        private ConfigEntry<bool> recordCourse;
        private ConfigEntry<bool> recordWind;
        private ConfigEntry<bool> recordHull;
        private ConfigEntry<bool> recordPorts;
        private ConfigEntry<bool> recordLandfalls;
        private ConfigEntry<bool> recordMissions;
        private ConfigEntry<bool> showDot;
        private ConfigEntry<DotCorner> dotCorner;
        private ConfigEntry<DotSize> dotSize;

        private bool recording;
        private bool sessionPending = true;
        private Coroutine timer;
        private Coroutine landfallTimer;
        private readonly IslandLandfalls landfalls = new IslandLandfalls();
        private readonly HashSet<string> writtenMissions = new HashSet<string>();
        private RecordingDot dot;
        private bool writeFailed;
        private NoteBox noteBox;
        private MarkerMenu markerMenu;
        /// <summary>
        /// PreviousGlobe is lastWritten as it was before the mark. Undo restores it, so the
        /// ten-metre still check compares against the last surviving reading rather than the
        /// removed one.
        /// </summary>
        private (string Id, string Label, Vector3? PreviousGlobe)? lastMark;
        private Vector3? lastWritten;
        private const float StillMetres = 10f;
        private const float LandfallIntervalSeconds = 3f;
        private Port atPort;
        private const float PortDepartureMetres = 1500f;

        private void Awake()
        {
            instance = this;
            log = Logger;
            recordKey = Config.Bind("Controls", "Record key", new KeyboardShortcut(KeyCode.J),
                "Press to start or stop recording.");
            locationKey = Config.Bind("Controls", "Location key", new KeyboardShortcut(KeyCode.V),
                "Press to record your location once, whether or not you're recording.");
            markerKey = Config.Bind("Controls", "Marker menu key", new KeyboardShortcut(KeyCode.V, KeyCode.LeftShift),
                "Press to mark a race start, checkpoint or finish, write a note about where you are, or undo your last mark, whether or not you're recording.");
            interval = Config.Bind("Recording", "Interval", 60,
                new ConfigDescription("Seconds between readings while recording, in game time.",
                    new AcceptableValueRange<int>(10, 600)));
            sleepReadings = Config.Bind("Recording", "Sleep and wake readings", true,
                "Take a reading when you fall asleep and when you wake up.");
            duringSleep = Config.Bind("Recording", "Record during sleep", false,
                "Keep taking readings while you sleep.");
            recordingArea = BindRecordingArea(Config);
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
            showDot = Config.Bind("Recording dot", "Show", false,
                new ConfigDescription("Show a flashing red dot in a corner of the screen while recording.", null,
                    new ConfigurationManagerAttributes { Order = 3 }));
            dotCorner = Config.Bind("Recording dot", "Corner", DotCorner.TopRight,
                new ConfigDescription("The corner the dot sits in.", null,
                    new ConfigurationManagerAttributes { Order = 2 }));
            dotSize = Config.Bind("Recording dot", "Size", DotSize.Small,
                new ConfigDescription("How big the dot is.", null,
                    new ConfigurationManagerAttributes { Order = 1 }));
            recordKey.SettingChanged += (_, __) => KeysChanged();
            locationKey.SettingChanged += (_, __) => KeysChanged();
            markerKey.SettingChanged += (_, __) => KeysChanged();
            showDot.SettingChanged += (_, __) => UpdateDot();
            dotCorner.SettingChanged += (_, __) => UpdateDot();
            dotSize.SettingChanged += (_, __) => UpdateDot();
            // Restarting begins a fresh interval from now.
            interval.SettingChanged += (_, __) => StartTimer();
            duringSleep.SettingChanged += (_, __) =>
            {
                // StartTimer stops the timer and restarts it only if sleeping readings are now
                // allowed.
                if (GameState.sleeping) StartTimer();
            };
            recordLandfalls.SettingChanged += (_, __) =>
            {
                // Stopping first and then starting lets the toggle both turn the loop off and turn
                // it on. StartLandfallTimer only starts it when enabled.
                StopLandfallTimer();
                landfalls.Rebaseline();
                StartLandfallTimer();
            };
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Voyage Recorder loaded.");
        }

        private static ConfigEntry<RecordingArea> BindRecordingArea(ConfigFile config)
        {
            // The old setting is read only to pick the default for Recording area, and it is
            // hidden from the settings list.
            bool legacyAboardOnly = config.Bind("Recording", "Only while aboard", false,
                new ConfigDescription("Used to choose the initial Recording area when upgrading.", null,
                    new ConfigurationManagerAttributes { Browsable = false })).Value;
            return config.Bind("Recording", "Recording area", legacyAboardOnly ? RecordingArea.AboardOnly : RecordingArea.Anywhere,
                "Anywhere records in all locations. AboardOnly limits automatic readings to boats. AshoreOnly limits automatic readings, marks and notes to dry island ground, including docks.");
        }

        private void Update()
        {
            if (!Input.anyKeyDown) return;
            bool record = Pressed(recordKey.Value);
            bool location = Pressed(locationKey.Value);
            bool marker = Pressed(markerKey.Value);
            // The marker shortcut is Shift+V and the location shortcut is V, and Pressed only
            // checks that the listed modifiers are held, not that others are absent. Shift+V
            // therefore matches both, so the marker wins and the location reading is dropped.
            if (marker) location = false;
            // Keys are ignored while the note box or marker menu is open, so typing there triggers
            // nothing.
            if ((!record && !location && !marker) || noteBox != null || markerMenu != null || !GameState.playing || GameState.inCursorMenu) return;
            if (record)
            {
                if (recording) StopRecording();
                else StartRecording();
            }
            if (location) RecordLocation();
            if (marker) OpenMarkerMenu();
        }

        private RecorderKeys Keys
        {
            get { return new RecorderKeys { Record = recordKey.Value.ToString(), Location = locationKey.Value.ToString(), Marker = markerKey.Value.ToString() }; }
        }

        private void KeysChanged()
        {
            // Skipped before the session's first write, because the session line already carries
            // the keys.
            if (sessionPending || !CanRead) return;
            try { Write(LogFormat.KeysChanged(Keys), GameState.day, Sun.sun.globalTime); }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        private static bool Pressed(KeyboardShortcut key)
        {
            // A shortcut with no main key is unbound.
            if (key.MainKey == KeyCode.None || !Input.GetKeyDown(key.MainKey)) return false;
            foreach (KeyCode modifier in key.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        private void RecordLocation()
        {
            if (!CanRead) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (!AllowManualPosition(boat)) return;
                WriteMark("mark", "Location", boat, PlayerGlobe());
                Notify("Location recorded");
                // A manual location also counts as a landfall check, with manual set.
                if (recordLandfalls.Value) ReadLandfall(true);
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        private void OpenMarkerMenu()
        {
            if (!CanRead || markerMenu != null) return;
            markerMenu = MarkerMenu.Open(this, lastMark?.Label.ToLowerInvariant(), delegate(string choice)
            {
                markerMenu = null;
                // A note is handled before the CanRead check because OpenNote makes that check
                // itself.
                if (choice == "note") { OpenNote(); return; }
                if (!CanRead) return;
                try
                {
                    if (choice == "undo")
                    {
                        if (!lastMark.HasValue) return;
                        Write(LogFormat.Undo(lastMark.Value.Id), GameState.day, Sun.sun.globalTime);
                        Notify(lastMark.Value.Label + " removed");
                        // Restores the still-check baseline from before the undone mark. Without
                        // this, the next timed reading could be skipped as too close to a position
                        // that is no longer in the log.
                        lastWritten = lastMark.Value.PreviousGlobe;
                        lastMark = null;
                        return;
                    }
                    // A choice matching no item writes nothing.
                    foreach (var item in MarkerMenu.Choices)
                    {
                        if (item.Event != choice) continue;
                        Transform boat = GameState.currentBoat;
                        if (!AllowManualPosition(boat)) return;
                        WriteMark(choice, item.Label, boat, PlayerGlobe());
                        Notify(item.Label + " recorded");
                    }
                }
                catch (Exception exception) { ReadingFailed(exception); }
            });
        }

        private void OpenNote()
        {
            if (!CanRead || noteBox != null) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (!AllowManualPosition(boat)) return;
                // The note takes the position and time from when the box opened, not from when it
                // is saved.
                Reading reading = TakeReading(null, boat, PlayerGlobe());
                noteBox = NoteBox.Open(this, text => WriteNote(reading, text));
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        /// <summary>
        /// The return value tells the note box whether the note was written.
        /// </summary>
        private bool WriteNote(Reading reading, string text)
        {
            try
            {
                // Twelve of the 32 hex digits of a GUID, used as a short id.
                string id = Guid.NewGuid().ToString("N").Substring(0, 12);
                Write(LogFormat.Note(reading, id, text), reading.Day, reading.Hour);
                Notify("Note saved");
                return true;
            }
            catch (Exception exception) { ReadingFailed(exception); return false; }
        }

        private void StartRecording()
        {
            // Drops a port the player has already sailed far from, so starting to record does not
            // write a departure stamped with the current time.
            if (HasLeftPort()) atPort = null;
            // Set before Record("start"), because Record does nothing while not recording.
            recording = true;
            Record("start");
            StartTimer();
            StartLandfallTimer();
            UpdateDot();
            Notify("Recording");
        }

        private void StopRecording()
        {
            // Written before recording is cleared, for the same reason.
            Record("stop");
            recording = false;
            StopTimer();
            StopLandfallTimer();
            landfalls.Rebaseline();
            UpdateDot();
            Notify("Stopped recording");
        }

        private void StartTimer()
        {
            StopTimer();
            if (!recording || (GameState.sleeping && !duringSleep.Value)) return;
            timer = StartCoroutine(Readings(interval.Value));
        }

        private void StopTimer()
        {
            if (timer != null) StopCoroutine(timer);
            timer = null;
        }

        private IEnumerator Readings(int seconds)
        {
            WaitForSeconds wait = new WaitForSeconds(seconds);
            while (true)
            {
                // The timer waits before its first reading because starting already wrote one. The
                // landfall loop below checks first and then waits.
                yield return wait;
                Record(null);
            }
        }

        private void StartLandfallTimer()
        {
            // The null check keeps a second landfall loop from starting alongside a running one.
            if (recording && recordLandfalls.Value && !GameState.sleeping && landfallTimer == null)
                landfallTimer = StartCoroutine(ReadLandfalls());
        }

        private void StopLandfallTimer()
        {
            if (landfallTimer != null) StopCoroutine(landfallTimer);
            landfallTimer = null;
            landfalls.ClearPending();
        }

        private IEnumerator ReadLandfalls()
        {
            WaitForSeconds wait = new WaitForSeconds(LandfallIntervalSeconds);
            while (true)
            {
                ReadLandfall();
                yield return wait;
            }
        }

        private void ReadLandfall(bool manual = false)
        {
            // While loading, just started or recovering, landfall tracking starts over. During
            // sleep it is left as it is.
            if (!CanRead || GameState.justStarted || GameState.recovering)
            {
                landfalls.Reset();
                return;
            }
            if (GameState.sleeping) return;
            try
            {
                IslandHorizon horizon = Discoveries.ConfirmLandfall(landfalls, manual);
                if (horizon == null) return;
                LandfallVisit visit = Discoveries.Landfall(horizon, GameState.day, Sun.sun.globalTime, PlayerGlobe());
                Write(LogFormat.Landfall(visit), visit.Day, visit.Hour);
                landfalls.Recorded(horizon.GetInstanceID());
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        private void UpdateDot()
        {
            // The dot is created only the first time it is shown.
            if (recording && showDot.Value) (dot ?? (dot = new RecordingDot(this))).Show(dotCorner.Value, dotSize.Value);
            else if (dot != null) dot.Hide();
        }

        private static void Notify(string text)
        {
            if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(text);
        }

        private static bool CanRead { get { return GameState.playing && !GameState.currentlyLoading; } }

        private bool AllowManualPosition(Transform boat)
        {
            if (AllowsPosition(recordingArea.Value, boat, true)) return true;
            Notify("Only available ashore");
            return false;
        }

        private void Record(string eventName, bool wakingInTavern = false)
        {
            if (!recording || !CanRead) return;
            try
            {
                Transform boat = GameState.currentBoat;
                if (AllowsPosition(recordingArea.Value, boat, false, wakingInTavern))
                {
                    Vector3 globe = PlayerGlobe();
                    // Named events are always written. Timed readings (eventName null) are skipped
                    // unless this is the first of the session or the player has moved at least
                    // StillMetres since the last written one. For example, a move of 6 m gives no
                    // line.
                    if (eventName != null || !lastWritten.HasValue || GlobeMetres(lastWritten.Value, globe) >= StillMetres)
                        WritePosition(eventName, boat, globe);
                }
                // Departure is checked even when the recording area blocks the position.
                if (recordPorts.Value) RecordPortDeparture();
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        private void ReadingFailed(Exception exception)
        {
            // Only the first failure is logged, until a successful write clears writeFailed.
            if (!writeFailed) log.LogError("Voyage Recorder could not take a reading: " + exception);
            writeFailed = true;
        }

        private static Vector3 PlayerGlobe()
        {
            return FloatingOriginManager.instance.GetGlobeCoords(Refs.observerMirror.transform);
        }

        private static float GlobeMetres(Vector3 a, Vector3 b)
        {
            // Uses only the x and z globe axes, scaled by 9000. For example, 0.001 apart on x is 9
            // m, which is under StillMetres.
            return new Vector2(a.x - b.x, a.z - b.z).magnitude * 9000f;
        }

        private static Transform BoatRoot(Transform boat)
        {
            // The boat's root is its parent when it has one.
            return (boat.parent == null) ? boat : boat.parent;
        }

        private static double Knots(Vector3 velocity)
        {
            // Converts metres per second to knots using horizontal speed only. For example, 5 m/s
            // is 9.72 knots.
            return new Vector2(velocity.x, velocity.z).magnitude * 1.944;
        }

        private void WriteMark(string eventName, string label, Transform boat, Vector3 globe)
        {
            Reading reading = TakeReading(eventName, boat, globe);
            // The id lets a later undo line name this mark.
            reading.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            // Taken before lastWritten is overwritten below.
            Vector3? previous = lastWritten;
            Write(LogFormat.Position(reading), reading.Day, reading.Hour);
            lastWritten = globe;
            lastMark = (reading.Id, label, previous);
        }

        private void WritePosition(string eventName, Transform boat, Vector3 globe)
        {
            Reading reading = TakeReading(eventName, boat, globe);
            Write(LogFormat.Position(reading), reading.Day, reading.Hour);
            lastWritten = globe;
        }

        private Reading TakeReading(string eventName, Transform boat, Vector3 globe)
        {
            Reading reading = new Reading
            {
                Day = GameState.day,
                Hour = Sun.sun.globalTime,
                Lat = globe.z,
                Lon = globe.x,
                Event = eventName
            };
            if (boat != null)
            {
                Transform hull = BoatRoot(boat);
                if (recordBoat.Value) reading.Boat = LogFormat.BoatName(hull.name);
                Rigidbody body = hull.GetComponent<Rigidbody>();
                if (recordCourse.Value && body != null)
                {
                    Vector3 velocity = body.velocity;
                    double knots = Knots(velocity);
                    reading.Knots = knots;
                    // Below 0.1 knots the velocity is too small to give a meaningful direction, so
                    // only the speed is kept.
                    if (knots >= 0.1) reading.Course = LogFormat.Bearing(velocity.x, velocity.z);
                }
                BoatDamage damage = hull.GetComponent<BoatDamage>();
                // hullDamage is a fraction and is stored as a whole percent. For example, 0.237
                // becomes 24.
                if (recordHull.Value && damage != null) reading.Hull = Mathf.RoundToInt(damage.hullDamage * 100f);
            }
            if (recordWind.Value)
            {
                Vector3 to = Wind.currentWind;
                // Wind.currentWind is the direction it blows towards; bearings are where a reading is from.
                reading.WindKnots = Knots(to);
                reading.WindFrom = LogFormat.Bearing(-to.x, -to.z);
            }
            return reading;
        }

        private void RecordMissions(Mission[] missions)
        {
            try
            {
                if (!recordMissions.Value || !GameState.playing || missions == null) return;
                int day = GameState.day;
                double hour = Sun.sun.globalTime;
                int written = 0;
                foreach (Mission mission in missions)
                {
                    // Missions are keyed by origin and destination port, so each route is written
                    // once per session. A second mission on the same route is not written. A
                    // mission without a hint is not added to the set, so it is tried again next
                    // time the list is shown.
                    if (mission?.originPort == null || mission.destinationPort == null) continue;
                    string key = mission.originPort.portIndex + ">" + mission.destinationPort.portIndex;
                    if (writtenMissions.Contains(key)) continue;
                    MissionHint? hint = Discoveries.Hint(mission, day, hour);
                    if (!hint.HasValue) continue;
                    Write(LogFormat.Mission(hint.Value), day, hour);
                    writtenMissions.Add(key);
                    written++;
                }
                if (written > 0) log.LogInfo("Voyage Recorder noted " + written + " mission" + (written == 1 ? "" : "s") + ".");
            }
            catch (Exception exception) { LogOnce("Voyage Recorder could not record missions: " + exception); }
        }

        /// <summary>
        /// Identical messages are logged once for the life of the process. This set is never
        /// cleared.
        /// </summary>
        private static readonly HashSet<string> logged = new HashSet<string>();
        internal static void LogOnce(string message)
        {
            if (logged.Add(message)) log.LogWarning(message);
        }

        /// <summary>
        /// The header is written only when the file is new. The session line goes in front of the
        /// first line written after a load or a new game. sessionPending is cleared only after the
        /// append succeeds, so if the write throws, the next write carries the session line again.
        /// Clearing writeFailed lets the next failure be logged again.
        /// </summary>
        private void Write(string line, int day, double hour)
        {
            string dataDir = Path.Combine(Application.persistentDataPath, "Voyage Recorder");
            // One file per save slot.
            string file = Path.Combine(dataDir, "slot" + SaveSlots.currentSlot + ".jsonl");
            string text = "";
            if (!File.Exists(file))
            {
                Directory.CreateDirectory(dataDir);
                text += LogFormat.Header(Version, SaveSlots.currentSlot);
            }
            if (sessionPending) text += LogFormat.Session(day, hour, GameId,
                Optional(Discoveries.World, "the world"), Optional(Discoveries.Plugins, "the loaded mods"), Keys);
            text += line;
            File.AppendAllText(file, text);
            sessionPending = false;
            writeFailed = false;
        }

        // Nothing in this world data is worth losing a reading over: a failed read is noted once and
        // recorded as unknown, and everything else still gets written.
        private static T Optional<T>(Func<T> read, string what) where T : class
        {
            try { return read(); }
            catch (Exception exception) { LogOnce("Voyage Recorder could not read " + what + ": " + exception); return null; }
        }

        private static void ResetForNewSession()
        {
            if (instance == null) return;
            instance.recording = false;
            instance.StopTimer();
            instance.StopLandfallTimer();
            instance.landfalls.Reset();
            instance.UpdateDot();
            instance.sessionPending = true;
            instance.lastWritten = null;
            instance.atPort = null;
            if (instance.noteBox != null) instance.noteBox.Close();
            instance.noteBox = null;
            if (instance.markerMenu != null) instance.markerMenu.Close();
            instance.markerMenu = null;
            instance.lastMark = null;
            instance.writtenMissions.Clear();
        }

        private static string GameId
        {
            // The game id lives in the save's mod data under this plugin's Id. It is null when the
            // save has none.
            get { string id; return (GameState.modData != null && GameState.modData.TryGetValue(Id, out id)) ? id : null; }
        }

        private static void NewGameId()
        {
            if (GameState.modData != null) GameState.modData[Id] = Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        private bool HasLeftPort()
        {
            // Measured in world positions, not globe coordinates.
            return atPort != null && Vector3.Distance(atPort.transform.position, Refs.observerMirror.transform.position) > PortDepartureMetres;
        }

        private void RecordPortDeparture()
        {
            if (HasLeftPort()) WritePortDeparture(GameState.day, Sun.sun.globalTime);
        }

        private void WritePortDeparture(int day, double hour)
        {
            Write(LogFormat.Depart(new PortDeparture { Day = day, Hour = hour, Port = atPort.GetPortName(), Island = Discoveries.IslandOf(atPort) }), day, hour);
            atPort = null;
        }

        private void RecordMooring(PickupableBoatMooringRope rope, GPButtonDockMooring cleat)
        {
            if (!recording || !recordPorts.Value || !CanRead || GameState.justStarted || GameState.recovering || GameState.sleeping) return;
            try
            {
                // Ashore, the player's last boat is used, so tying up from the dock still counts.
                Transform boat = GameState.currentBoat != null ? BoatRoot(GameState.currentBoat) : GameState.lastBoat;
                Rigidbody boatBody = rope.GetBoatRigidbody();
                // Counts only a rope on the player's own boat whose cleat spring is actually
                // connected to that boat's body. A rope tied to some other boat is ignored.
                if (boatBody == null || boatBody.transform != boat || cleat == null || cleat.spring == null || cleat.spring.connectedBody != boatBody) return;
                Port port = Discoveries.PortAtCleat(cleat);
                if (port == null || port == atPort) return;
                int day = GameState.day;
                double hour = Sun.sun.globalTime;
                // Mooring at a different port while still at the old one writes the old port's
                // departure first, so every arrival has its departure.
                if (atPort != null) WritePortDeparture(day, hour);
                Write(LogFormat.Port(Discoveries.Visit(port, day, hour)), day, hour);
                atPort = port;
            }
            catch (Exception exception) { ReadingFailed(exception); }
        }

        internal static bool AllowsPosition(RecordingArea area, Transform boat, bool manual = false, bool wakingInTavern = false)
        {
            // AshoreOnly needs the player off any boat, not recovering and not in water. Automatic
            // readings taken while asleep in a tavern, or on waking there, skip the island check.
            // Manual ones never do, so they always need an island underfoot.
            if (area == RecordingArea.AshoreOnly) return boat == null && !GameState.recovering &&
                !PlayerSwimming.swimming && !PlayerSwimming.inShallowWater &&
                (!manual && (wakingInTavern || (GameState.sleeping && GameState.sleepingInTavern)) || Discoveries.IslandUnderfoot() != null);
            // AboardOnly limits only automatic readings. Manual locations, marks and notes are
            // allowed anywhere under Anywhere and AboardOnly.
            return area != RecordingArea.AboardOnly || manual || boat != null;
        }

        [HarmonyPatch(typeof(PickupableBoatMooringRope), "MoorTo")]
        private static class DockMooringPatch
        {
            private static void Postfix(PickupableBoatMooringRope __instance, GPButtonDockMooring mooring)
            {
                if (instance != null) instance.RecordMooring(__instance, mooring);
            }
        }

        [HarmonyPatch(typeof(MissionListUI), "DisplayMissions")]
        private static class MissionListPatch
        {
            private static void Postfix(Mission[] missions)
            {
                if (instance != null) instance.RecordMissions(missions);
            }
        }

        [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
        private static class LoadGamePatch
        {
            /// <summary>
            /// Reset before loading, so no timer, mark, port or mission set carries over from the
            /// previous game.
            /// </summary>
            private static void Prefix()
            {
                ResetForNewSession();
            }

            private static void Postfix()
            {
                // Saves loaded without an id get one, so their sessions can still be told apart.
                if (GameId == null) NewGameId();
            }
        }

        [HarmonyPatch(typeof(StartMenu), "StartNewGame")]
        private static class NewGamePatch
        {
            private static void Prefix()
            {
                ResetForNewSession();
                // A new game always gets a fresh id.
                NewGameId();
            }
        }

        [HarmonyPatch(typeof(Sleep), "FallAsleep")]
        private static class FallAsleepPatch
        {
            private static void Postfix()
            {
                if (instance == null) return;
                // Landfall tracking starts over when sleep begins while recovering, whether or not
                // recording is on.
                if (GameState.recovering) instance.landfalls.Reset();
                if (!instance.recording) return;
                // Landfall checks pause during sleep and restart on waking.
                instance.StopLandfallTimer();
                if (instance.sleepReadings.Value) instance.Record("sleep");
                if (!instance.duringSleep.Value) instance.StopTimer();
                instance.UpdateDot();
            }
        }

        [HarmonyPatch(typeof(Sleep), "WakeUp")]
        private static class WakeUpPatch
        {
            /// <summary>
            /// Captured in the prefix so the postfix has the tavern flag as it stood before WakeUp
            /// ran.
            /// </summary>
            private static void Prefix(out bool __state)
            {
                __state = GameState.sleepingInTavern;
            }

            private static void Postfix(bool __state)
            {
                if (instance == null || !instance.recording) return;
                // Under AshoreOnly, the wake reading is skipped if the player is still marked as
                // sleeping after WakeUp.
                if (instance.sleepReadings.Value && (instance.recordingArea.Value != RecordingArea.AshoreOnly || !GameState.sleeping)) instance.Record("wake", __state);
                // With Record during sleep on, the timer was never stopped, so restarting it would
                // only reset its cadence.
                if (!instance.duringSleep.Value) instance.StartTimer();
                instance.StartLandfallTimer();
                instance.UpdateDot();
            }
        }
    }
}
