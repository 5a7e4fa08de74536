/*
 * The example host: plays the game's part around the plugin in the stand-in engine. It points the
 * engine's data folder and BepInEx's config folder at a folder of its own, loads the other mods'
 * stand-ins (Climate, Scrambled Seas, Virtual Crew, Windicators, Terra Incognita) and then the
 * plugin through the stand-in loader, builds a small world (World.cs), loads save slot 1 and
 * plays the player's acts, one a line (see Play for the grammar). After each act it prints what
 * the player would see and what the plugin wrote: the act itself ("> act"), the lines newly
 * written to the logs under <data folder>/Voyage Recorder, new files saved there, and what the GUI
 * drew when that changed, with the recording dot and the notice's parchment. The game's notices
 * ("[Notice] text") and BepInEx's log lines go to the console from the stand-ins themselves.
 *
 * The plugin, its Harmony patches and the stand-in engine are static, so there is one host a
 * process: tests share it (Host.Shared) and put it back between tests with Reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.StandIn;
using VoyageRecorder;

namespace ExampleHost
{
    /// <summary>One line the plugin wrote to a log file, and the file's name under the recorder folder.</summary>
    public sealed class LogLine
    {
        public LogLine(string file, string text)
        {
            File = file;
            Text = text;
        }

        public string File { get; }
        public string Text { get; }

        public override string ToString() => File + ": " + Text;
    }

    public sealed class Host
    {
        /// <summary>Length of one frame, in seconds.</summary>
        public const float Step = 0.1f;
        /// <summary>The boat's speed after a sail act, in metres a second, along the move.</summary>
        public const float CruiseSpeed = 3f;
        /// <summary>Where the player starts: aboard, a little south of Gold Rock City (island 1).</summary>
        public const double StartLat = 31.02, StartLon = -4.8672;

        public static Host Current { get; private set; }

        readonly World world = new World();
        // Bytes of each log file already read, by path relative to the recorder folder.
        readonly Dictionary<string, long> readTo = new Dictionary<string, long>();
        readonly HashSet<string> seenFiles = new HashSet<string>();
        readonly List<LogLine> lines = new List<LogLine>();
        // The value each setting had before the first set act changed it, for Reset.
        readonly Dictionary<(string Guid, ConfigDefinition Definition), string> changed =
            new Dictionary<(string, ConfigDefinition), string>();
        string lastGui = "", lastDot = "hidden", lastNotice = "hidden, parchment scale 1.00";
        // The ground the player stood on before lying down in a tavern bed.
        bool inTavernBed;
        bool groundedBeforeBed;
        Collider groundBeforeBed;

        /// <summary>
        /// Sets the data folder (given, or a fresh one under the temp folder) and BepInEx's config
        /// folder (BepInEx/config under it). Nothing loads until Start, or the first act other
        /// than cfg.
        /// </summary>
        public Host(string dataFolder = null, TextWriter output = null)
        {
            if (Current != null)
            {
                throw new InvalidOperationException(
                    "There is one host a process (the plugin and its patches are static): use Host.Current and Reset.");
            }
            Current = this;
            Out = output ?? Console.Out;
            DataFolder = Path.GetFullPath(dataFolder ??
                Path.Combine(Path.GetTempPath(), "voyage-example-" + Guid.NewGuid().ToString("N").Substring(0, 8)));
            Directory.CreateDirectory(DataFolder);
            Driver.PersistentDataPath = DataFolder;
            Chainloader.ConfigPath = Path.Combine(DataFolder, "BepInEx", "config");
        }

        /// <summary>The process's host, made the first time.</summary>
        public static Host Shared(string dataFolder = null, TextWriter output = null) =>
            Current ?? new Host(dataFolder, output);

        public TextWriter Out { get; set; }
        public string DataFolder { get; }
        public string RecorderFolder => Path.Combine(DataFolder, "Voyage Recorder");
        public string ConfigFolder => Chainloader.ConfigPath;
        public bool Loaded { get; private set; }

        /// <summary>Every log line read since the start (or the last Reset), oldest first.</summary>
        public IReadOnlyList<LogLine> Lines => lines;
        /// <summary>Every notice the game has shown since the start (or the last Reset).</summary>
        public IReadOnlyList<string> Notices =>
            NotificationUi.instance != null ? NotificationUi.instance.shown : (IReadOnlyList<string>)new string[0];

        public GameObject Boat => world.Boat;
        public GameObject Player => world.Player;
        public IslandHorizon Island(int number) => world.Numbered[number];
        public Port PortOf(int island) => world.Ports[island];
        public Plugin Plugin => Chainloader.PluginInfos.TryGetValue(Plugin.Id, out PluginInfo info) ? info.Instance as Plugin : null;

        /// <summary>The settings of a loaded plugin, this plugin's by default.</summary>
        public ConfigFile ConfigOf(string guid = Plugin.Id)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
            {
                throw new ArgumentException("No plugin " + guid + " is loaded.");
            }
            return info.Instance.Config;
        }

        /// <summary>
        /// Loads the plugins, builds the world, puts the player aboard the boat and loads save slot
        /// 1. Play calls it on the first act other than cfg.
        /// </summary>
        public void Start()
        {
            if (Loaded) return;
            Loaded = true;
            Out.WriteLine("[host] data folder " + DataFolder);
            Chainloader.Load(PluginTypes());
            world.Build();
            GameClock.TurnSun();
            // The start menu: ports start and register, nothing plays yet.
            Driver.Frame(Step);
            PutAboard(World.Scene(StartLat, StartLon), false);
            Out.WriteLine("[host] world: islands " + string.Join(", ", world.All.Select(i => i.name)) +
                "; ports " + string.Join(", ", world.Ports.Values.Select(p => p.portName)));
            LoadSlot(1);
            Out.WriteLine("[host] playing save slot " + SaveSlots.currentSlot + ", aboard " + world.Boat.name +
                " at " + Where());
            Report();
        }

        // The other mods' stand-ins first, then the plugin, which reads them.
        static Type[] PluginTypes()
        {
            return new[]
            {
                typeof(global::Climate.ClimatePlugin),
                typeof(global::ScrambledSeas.Main),
                typeof(global::SailwindVirtualCrew.VirtualCrewManager),
                typeof(global::Windicators.WindicatorsPlugin),
                typeof(global::TerraIncognita.TerraIncognitaPlugin),
                typeof(Plugin),
            };
        }

        /// <summary>Plays every act of a script, one a line; returns the log lines they wrote.</summary>
        public IReadOnlyList<LogLine> PlayAll(string script)
        {
            List<LogLine> written = new List<LogLine>();
            foreach (string line in script.Split('\n')) written.AddRange(Play(line));
            return written;
        }

        // Plays one act and returns the log lines it wrote. Blank lines and # comments do nothing
        // (comments are echoed). The acts:
        //   wait <seconds>                  frames of 0.1 s
        //   press <KeyCode>...              those keys down for one frame (press LeftShift V)
        //   sail <lat> <lon>                aboard: the boat (cast off) and the player moved there,
        //                                   the boat's velocity along the move
        //   walk <lat> <lon>                on foot, grounded on the island there, else swimming
        //   ashore <island>                 off the boat onto that island's nearest ground (a number,
        //                                   or the name of an unnumbered or generated island)
        //   swim                            off the boat into the water
        //   moor <island>                   sail to its port and tie the rope to the dock cleat
        //   sleep [tavern] / wake           in a tavern the player lies in a bed, off the ground
        //   missions <from> <to> [...]      a mission list shown, one mission per pair of islands
        //   click <text> / type <text>      a GUI control clicked / text typed ("quotes" keep spaces)
        //                                   into the focused field, else the first drawn
        //   type @<control name> <text>     text typed into the field of that control name, as
        //                                   after a click into it (type @StopName Siren Song)
        //   activate <object name>          the nearest such object's GoPointerButton clicked
        //   set [@guid] <Section>/<Key> = <value>
        //                                   a setting changed through its ConfigFile
        //   get [@guid] <Section>/<Key>     a setting's value printed
        //   cfg [@guid] <Section>/<Key> = <value>
        //                                   written into the .cfg file, before the plugins load
        //   load <slot> / newgame [slot]
        //   notice <text>                   the game's own notice shown
        //   scramble <seed> | off           Scrambled Seas scrambles the world from the seed, or not
        //   terra <seed> [count]            Terra Incognita generates islands (3) around the player
        //   fix [method]                    Virtual Crew's navigator takes a sighting
        //                                   (DeadReckoning, Sextant or Chronometer)
        // Malformed acts throw ArgumentException.
        public IReadOnlyList<LogLine> Play(string act)
        {
            string line = (act ?? "").Trim();
            if (line.Length == 0) return new LogLine[0];
            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                Out.WriteLine(line);
                return new LogLine[0];
            }
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            string verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (verb == "cfg")
            {
                Out.WriteLine("> " + line);
                Cfg(rest);
                return new LogLine[0];
            }
            Start();
            int before = lines.Count;
            Out.WriteLine("> " + line);
            bool settle = true;
            switch (verb)
            {
                case "wait":
                    Driver.Run((float)Number(rest, "seconds"), Step);
                    settle = false;
                    break;
                case "press":
                    Driver.Press(Words(rest, 1).Select(Key).ToArray());
                    Driver.Frame(Step);
                    settle = false;
                    break;
                case "sail":
                {
                    string[] at = Words(rest, 2);
                    PutAboard(World.Scene(Number(at[0], "lat"), Number(at[1], "lon")), true);
                    break;
                }
                case "walk":
                {
                    string[] at = Words(rest, 2);
                    LeaveBoat();
                    StandAt(World.Scene(Number(at[0], "lat"), Number(at[1], "lon")));
                    break;
                }
                case "ashore":
                    Ashore(AnyIslandArg(rest));
                    break;
                case "swim":
                    Swim();
                    break;
                case "moor":
                    Moor(IslandArg(rest));
                    break;
                case "sleep":
                    FallAsleep(rest.Equals("tavern", StringComparison.OrdinalIgnoreCase));
                    break;
                case "wake":
                    WakeUp();
                    break;
                case "missions":
                    ShowMissions(Words(rest, 2));
                    break;
                case "click":
                    if (!Driver.Click(Text(rest))) Out.WriteLine("[host] nothing drawn to click: " + Text(rest));
                    break;
                case "type":
                {
                    string field = null;
                    if (rest.StartsWith("@", StringComparison.Ordinal))
                    {
                        int end = rest.IndexOf(' ');
                        field = end < 0 ? rest.Substring(1) : rest.Substring(1, end - 1);
                        rest = end < 0 ? "" : rest.Substring(end + 1).Trim();
                    }
                    if (!Driver.Type(Text(rest), field)) Out.WriteLine("[host] no text field took the text");
                    break;
                }
                case "activate":
                    Activate(rest);
                    break;
                case "set":
                    Set(rest);
                    break;
                case "get":
                {
                    (string guid, ConfigDefinition definition, _) = Setting(rest, false);
                    Out.WriteLine("[config] " + Name(guid, definition) + " = " + Entry(guid, definition).GetSerializedValue());
                    break;
                }
                case "load":
                    LoadSlot((int)Number(rest, "slot"));
                    settle = false;
                    break;
                case "newgame":
                    NewGame(rest.Length == 0 ? (int?)null : (int)Number(rest, "slot"));
                    settle = false;
                    break;
                case "notice":
                    NotificationUi.instance.ShowNotification(Text(rest), 4f);
                    break;
                case "scramble":
                    Scramble(rest);
                    break;
                case "terra":
                {
                    string[] words = Words(rest, 1);
                    Terra((int)Number(words[0], "seed"), words.Length > 1 ? (int)Number(words[1], "count") : 3);
                    break;
                }
                case "fix":
                    Fix(rest.Length == 0 ? "DeadReckoning" : rest);
                    break;
                default:
                    throw new ArgumentException("Unknown act: " + line);
            }
            // One more frame, so the GUI shows what the act left.
            if (settle) Driver.Frame(Step);
            Report();
            return lines.GetRange(before, lines.Count - before);
        }

        /// <summary>
        /// Puts the world back for the next test: the settings set since the start back to their
        /// earlier values, awake, aboard at the start, the clock at noon on day 1, the saves
        /// forgotten, save slot 1 loaded (which resets the plugin's session), and the logs, the
        /// lines read and the notices cleared.
        /// </summary>
        public void Reset()
        {
            Start();
            if (GameState.sleeping) WakeUp();
            foreach (KeyValuePair<(string Guid, ConfigDefinition Definition), string> setting in changed)
            {
                Entry(setting.Key.Guid, setting.Key.Definition).SetSerializedValue(setting.Value);
            }
            changed.Clear();
            Scramble("off");
            foreach (IslandHorizon island in world.All.Where(i => i.islandIndex == 0).ToList())
            {
                world.All.Remove(island);
                world.Ground.Remove(island);
                IslandDistanceTracker.instance.islands.Remove(island);
                UnityEngine.Object.Destroy(island.gameObject);
            }
            GameState.recovering = false;
            GameState.onRatlines = false;
            GameState.inCursorMenu = false;
            GameState.day = 1;
            Sun.sun.globalTime = 12f;
            SaveLoadManager.savedModData.Clear();
            GameState.modData = new Dictionary<string, string>();
            PutAboard(World.Scene(StartLat, StartLon), false);
            LoadSlot(1);
            if (Directory.Exists(RecorderFolder)) Directory.Delete(RecorderFolder, true);
            readTo.Clear();
            seenFiles.Clear();
            lines.Clear();
            NotificationUi.instance.shown.Clear();
            Driver.OpenedUrls.Clear();
            Driver.Run(6f, Step);
            lastGui = string.Join(" | ", Driver.DrawnTexts);
            lastDot = DotState();
            lastNotice = NoticeState();
            Out.WriteLine("[host] reset");
        }

        // --- the player and the boat ---

        /// <summary>
        /// The boat, cast off, and the player aboard it at this scene position. After a sail the
        /// boat's velocity points along the move at CruiseSpeed.
        /// </summary>
        void PutAboard(Vector3 scene, bool sailed)
        {
            Transform boat = world.Boat.transform;
            Vector3 move = scene - boat.position;
            CastOff();
            boat.position = scene;
            Rigidbody body = world.Boat.GetComponent<Rigidbody>();
            body.velocity = sailed && move.magnitude > 0.01f ? move.normalized * CruiseSpeed : Vector3.zero;
            GameState.currentBoat = world.BoatDeck;
            GameState.lastBoat = boat;
            PlayerSwimming.swimming = false;
            PlayerSwimming.inShallowWater = false;
            world.Player.transform.position = scene + new Vector3(0f, 1f, 0f);
            Refs.charController.isGrounded = true;
            FootstepsAudio.currentGroundCol = world.DeckCollider;
        }

        void CastOff()
        {
            PickupableBoatMooringRope rope = world.Rope;
            if (rope.mooredTo == null) return;
            if (rope.mooredTo.spring != null) rope.mooredTo.spring.connectedBody = null;
            rope.mooredTo = null;
        }

        void LeaveBoat()
        {
            if (GameState.currentBoat == null) return;
            GameState.currentBoat = null;
            GameState.lastBoat = world.Boat.transform;
        }

        /// <summary>On foot here: grounded on the island whose ground is here, else in the water.</summary>
        void StandAt(Vector3 scene)
        {
            world.Player.transform.position = scene;
            IslandHorizon island = world.IslandAt(scene);
            bool dry = island != null;
            Refs.charController.isGrounded = dry;
            FootstepsAudio.currentGroundCol = dry ? world.Ground[island] : null;
            PlayerSwimming.swimming = !dry;
            PlayerSwimming.inShallowWater = false;
            if (!dry) Out.WriteLine("[host] no island ground there: swimming");
        }

        // Off the boat onto the island's ground, at its nearest point to where the player is.
        void Ashore(IslandHorizon island)
        {
            LeaveBoat();
            Bounds b = world.Ground[island].bounds;
            Vector3 p = world.Player.transform.position;
            const float inside = 2f;
            StandAt(new Vector3(
                Math.Min(Math.Max(p.x, b.min.x + inside), b.max.x - inside), 0f,
                Math.Min(Math.Max(p.z, b.min.z + inside), b.max.z - inside)));
        }

        void Swim()
        {
            bool aboard = GameState.currentBoat != null;
            LeaveBoat();
            if (aboard) world.Player.transform.position = world.Boat.transform.position + new Vector3(3f, 0f, 0f);
            Refs.charController.isGrounded = false;
            FootstepsAudio.currentGroundCol = null;
            PlayerSwimming.swimming = true;
            PlayerSwimming.inShallowWater = false;
        }

        // Sails up beside the island's dock and ties the boat's rope to its cleat.
        void Moor(IslandHorizon island)
        {
            if (!world.Cleats.TryGetValue(island.islandIndex, out GPButtonDockMooring cleat))
            {
                throw new ArgumentException(island.name + " has no port.");
            }
            PutAboard(cleat.transform.position + new Vector3(0f, 0f, -6f), true);
            world.Boat.GetComponent<Rigidbody>().velocity = Vector3.zero;
            world.Rope.MoorTo(cleat);
        }

        // In a tavern the player lies in a bed, off the island's ground, until waking.
        void FallAsleep(bool tavern)
        {
            if (tavern && !GameState.sleeping)
            {
                inTavernBed = true;
                groundedBeforeBed = Refs.charController.isGrounded;
                groundBeforeBed = FootstepsAudio.currentGroundCol;
                Refs.charController.isGrounded = false;
                FootstepsAudio.currentGroundCol = null;
            }
            Sleep.instance.FallAsleep(tavern);
        }

        void WakeUp()
        {
            Sleep.instance.WakeUp();
            if (!inTavernBed) return;
            inTavernBed = false;
            Refs.charController.isGrounded = groundedBeforeBed;
            FootstepsAudio.currentGroundCol = groundBeforeBed;
        }

        void ShowMissions(string[] islands)
        {
            if (islands.Length % 2 != 0) throw new ArgumentException("missions takes pairs of islands: from to [from to ...]");
            List<Mission> missions = new List<Mission>();
            for (int i = 0; i < islands.Length; i += 2)
            {
                missions.Add(new Mission(PortArg(islands[i]), PortArg(islands[i + 1])));
            }
            world.MissionList.DisplayMissions(missions.ToArray());
        }

        // Clicks the nearest live object of that name that has a GoPointerButton.
        void Activate(string name)
        {
            Vector3 me = world.Player.transform.position;
            GoPointerButton button = Driver.AllObjects
                .Where(go => go.name == name && go.activeInHierarchy)
                .Select(go => go.GetComponent<GoPointerButton>())
                .Where(b => b != null)
                .OrderBy(b => Vector3.Distance(b.transform.position, me))
                .FirstOrDefault();
            if (button == null) throw new ArgumentException("No object named " + name + " with a GoPointerButton.");
            button.OnActivate();
        }

        // --- the other mods ---

        // Scrambled Seas moves the catalogue islands (and their ports) by the offsets it draws from the seed.
        void Scramble(string seed)
        {
            world.PlaceIslandsHome();
            if (seed.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                global::ScrambledSeas.Main.pluginEnabled = false;
                global::ScrambledSeas.Main.saveContainer = null;
                return;
            }
            global::ScrambledSeas.Main.Scramble((int)Number(seed, "seed"));
            global::ScrambledSeas.Main.ApplyOffsets(Refs.islands);
            Out.WriteLine("[host] Scrambled Seas seed " + seed + ": " + string.Join(", ", world.Numbered.Values
                .Where(i => i.islandIndex == 1 || i.islandIndex == 9 || i.islandIndex == 15)
                .Select(i => "island " + i.islandIndex + " at " + Where(i.transform))));
        }

        // Terra Incognita generates islands around the player, which the player can then walk on.
        void Terra(int seed, int count)
        {
            List<IslandHorizon> made = global::TerraIncognita.TerraIncognitaPlugin.Generate(seed, world.Player.transform.position, count);
            world.AddIslands(made);
            foreach (IslandHorizon island in made)
            {
                Terrain terrain = island.GetComponentInChildren<Terrain>(true);
                Out.WriteLine("[host] Terra Incognita island " + island.name + " (" + terrain?.terrainData?.name + ") at " + Where(island.transform));
            }
        }

        void Fix(string method)
        {
            global::SailwindVirtualCrew.NavigationResult result = global::SailwindVirtualCrew.VirtualCrewManager.Instance.TakeSighting(method);
            Out.WriteLine("[host] navigator's " + result.Method + ": " + (result.IsFailure ? "failed" :
                (result.HasLatitude ? "lat " + result.Latitude.ToString("0.000", CultureInfo.InvariantCulture) + " " : "") +
                (result.HasLongitude ? "lon " + result.Longitude.ToString("0.000", CultureInfo.InvariantCulture) : "")));
        }

        // --- loading ---

        void LoadSlot(int slot)
        {
            SaveLoadManager.instance.LoadGame(slot);
            Settle();
        }

        // A new game: the menu starts it with fresh mod data, in the slot given or the current one.
        void NewGame(int? slot)
        {
            if (slot.HasValue) SaveSlots.currentSlot = slot.Value;
            GameState.modData = new Dictionary<string, string>();
            world.Managers.GetComponent<StartMenu>().StartNewGame();
            Settle();
        }

        // The first second of play counts as just started, as in the game; then a second more.
        void Settle()
        {
            GameState.justStarted = true;
            Driver.Run(1f, Step);
            GameState.justStarted = false;
            Driver.Run(1f, Step);
            Report();
        }

        // --- settings ---

        void Set(string text)
        {
            (string guid, ConfigDefinition definition, string value) = Setting(text, true);
            ConfigEntryBase entry = Entry(guid, definition);
            if (!changed.ContainsKey((guid, definition))) changed[(guid, definition)] = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
            Out.WriteLine("[config] " + Name(guid, definition) + " = " + entry.GetSerializedValue());
        }

        // Adds the setting to the plugin's .cfg file, for the plugin to read when it loads.
        void Cfg(string text)
        {
            if (Loaded) throw new ArgumentException("cfg comes before every other act: the plugins have loaded.");
            (string guid, ConfigDefinition definition, string value) = Setting(text, true);
            string path = Path.Combine(Chainloader.ConfigPath, guid + ".cfg");
            Directory.CreateDirectory(Chainloader.ConfigPath);
            File.AppendAllText(path, "[" + definition.Section + "]\n" + definition.Key + " = " + value + "\n\n");
            Out.WriteLine("[host] " + path + ": [" + definition.Section + "] " + definition.Key + " = " + value);
        }

        ConfigEntryBase Entry(string guid, ConfigDefinition definition)
        {
            ConfigFile config = ConfigOf(guid);
            if (!config.ContainsKey(definition)) throw new ArgumentException("No setting " + Name(guid, definition));
            return config[definition];
        }

        static string Name(string guid, ConfigDefinition definition) =>
            (guid == Plugin.Id ? "" : "@" + guid + " ") + definition.Section + "/" + definition.Key;

        // "[@guid] Section/Key[ = value]".
        static (string, ConfigDefinition, string) Setting(string text, bool withValue)
        {
            string guid = Plugin.Id;
            if (text.StartsWith("@", StringComparison.Ordinal))
            {
                int end = text.IndexOf(' ');
                if (end < 0) throw new ArgumentException("Expected @guid Section/Key");
                guid = text.Substring(1, end - 1);
                text = text.Substring(end + 1).Trim();
            }
            string value = null;
            int eq = text.IndexOf('=');
            if (withValue)
            {
                if (eq < 0) throw new ArgumentException("Expected Section/Key = value");
                value = text.Substring(eq + 1).Trim();
                text = text.Substring(0, eq).Trim();
            }
            int slash = text.IndexOf('/');
            if (slash < 0) throw new ArgumentException("Expected Section/Key");
            return (guid, new ConfigDefinition(text.Substring(0, slash).Trim(), text.Substring(slash + 1).Trim()), value);
        }

        // --- what the act left ---

        void Report()
        {
            ReadLogs();
            string gui = string.Join(" | ", Driver.DrawnTexts);
            if (gui != lastGui) Out.WriteLine("[gui] " + (gui.Length == 0 ? "(nothing)" : gui));
            lastGui = gui;
            string dot = DotState();
            if (dot != lastDot) Out.WriteLine("[dot] " + dot);
            lastDot = dot;
            string notice = NoticeState();
            if (notice != lastNotice) Out.WriteLine("[notice] " + notice);
            lastNotice = notice;
        }

        // Prints the complete lines newly written to the logs, and the paths of other files new there.
        void ReadLogs()
        {
            if (!Directory.Exists(RecorderFolder)) return;
            foreach (string path in Directory.GetFiles(RecorderFolder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string name = Path.GetRelativePath(RecorderFolder, path);
                bool isNew = seenFiles.Add(name);
                if (!name.EndsWith(".jsonl", StringComparison.Ordinal))
                {
                    if (isNew) Out.WriteLine("[saved] " + path);
                    continue;
                }
                using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                readTo.TryGetValue(name, out long from);
                if (stream.Length < from) from = 0;
                stream.Position = from;
                byte[] bytes = new byte[stream.Length - from];
                int got = 0;
                while (got < bytes.Length)
                {
                    int n = stream.Read(bytes, got, bytes.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // Only whole lines; a line still being written waits for the next look.
                int end = Array.LastIndexOf(bytes, (byte)'\n', got - 1);
                if (got == 0 || end < 0) continue;
                readTo[name] = from + end + 1;
                foreach (string text in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    LogLine line = new LogLine(name, text);
                    lines.Add(line);
                    Out.WriteLine(line);
                }
            }
        }

        // The recording dot: its corner and size while its object is there.
        static string DotState()
        {
            GameObject dot = Driver.AllObjects.FirstOrDefault(go => go.name == "Voyage Recorder dot");
            MonoBehaviour drawer = dot?.GetComponents<MonoBehaviour>().FirstOrDefault();
            if (drawer == null) return "hidden";
            object Field(string name) => drawer.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(drawer);
            return "shown " + Field("Corner") + " " + Field("Size");
        }

        // The game's notice: shown or hidden, and the scale of its parchment.
        static string NoticeState()
        {
            GameObject parchment = Driver.AllObjects.FirstOrDefault(go => go.name == "notification UI");
            if (parchment == null) return "hidden, parchment scale 1.00";
            return (parchment.activeInHierarchy ? "shown" : "hidden") + ", parchment scale " +
                parchment.transform.localScale.x.ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Where(Transform at = null)
        {
            Vector3 globe = FloatingOriginManager.instance.GetGlobeCoords(at ?? Refs.observerMirror);
            return globe.z.ToString("0.0000", CultureInfo.InvariantCulture) + " " + globe.x.ToString("0.0000", CultureInfo.InvariantCulture);
        }

        // --- arguments ---

        static string[] Words(string text, int least)
        {
            string[] words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < least) throw new ArgumentException("Expected at least " + least + " argument(s): " + text);
            return words;
        }

        static double Number(string text, string what)
        {
            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                throw new ArgumentException("Expected a number for " + what + ": " + text);
            }
            return value;
        }

        static KeyCode Key(string name)
        {
            if (!Enum.TryParse(name, true, out KeyCode key)) throw new ArgumentException("No key " + name);
            return key;
        }

        // Text as given, or inside double quotes to keep its spaces.
        static string Text(string text) =>
            text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"' ? text.Substring(1, text.Length - 2) : text;

        IslandHorizon IslandArg(string text)
        {
            int number = (int)Number(text, "island");
            if (!world.Numbered.TryGetValue(number, out IslandHorizon island)) throw new ArgumentException("No island " + number + " in this world.");
            return island;
        }

        // A numbered island, or an unnumbered or generated one by its name (without "terra incognita ").
        IslandHorizon AnyIslandArg(string text)
        {
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) return IslandArg(text);
            IslandHorizon island = world.All.FirstOrDefault(i => i != null &&
                (i.name.Equals(text, StringComparison.OrdinalIgnoreCase) ||
                 i.name.Equals("terra incognita " + text, StringComparison.OrdinalIgnoreCase)));
            if (island == null) throw new ArgumentException("No island " + text + " in this world.");
            return island;
        }

        Port PortArg(string text)
        {
            IslandHorizon island = IslandArg(text);
            if (!world.Ports.TryGetValue(island.islandIndex, out Port port)) throw new ArgumentException(island.name + " has no port.");
            return port;
        }
    }
}
