/*
 * What the recorder does, one test each, played through the plugin as the
 * stand-in loader created it: the example host's acts drive the game, and each test reads what the
 * player and a reader of the log would see - the lines written with their key fields, the game's
 * notices, the GUI's texts, the recording dot and the notice's parchment.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExampleHost;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using static VoyageRecorder.Tests.RecorderTestLog;

namespace VoyageRecorder.Tests
{
    /// <summary>Reading the recorder's log in these tests.</summary>
    internal static class RecorderTestLog
    {
        public static string Str(Dictionary<string, object> line, string key) => SimpleJson.Str(line, key);
        public static double Num(Dictionary<string, object> line, string key) => SimpleJson.Num(line, key).Value;

        /// <summary>The event of each position line, in order (null for a timed reading).</summary>
        public static List<string> Events(Host host) => host.Typed("position").Select(p => Str(p, "event")).ToList();

        /// <summary>The type of each line written, in order.</summary>
        public static List<string> Types(Host host) =>
            host.Lines.Select(line => Str(SimpleJson.ParseObject(line.Text), "type")).ToList();
    }

    public class RecorderTests
    {
        [Fact]
        public void RecordKeyStartsAndStopsARecordingWithTimedReadings()
        {
            Host host = TestWorld.Fresh();
            host.Play("press J");
            Assert.Equal(new[] { "header", "session", "position" }, Types(host));
            Dictionary<string, object> header = host.Typed("header")[0];
            Assert.Equal("voyage-recorder", Str(header, "format"));
            Assert.Equal(1, Num(header, "slot"));
            Assert.Equal("Recording", host.Notices.Last());

            // One timed reading after the interval where the boat went; none while it lies still.
            host.PlayAll("sail 31.00 -4.90\nwait 61\nwait 60\npress J");
            Assert.Equal(new[] { "start", null, "stop" }, Events(host));
            Dictionary<string, object> timed = host.Typed("position")[1];
            Assert.Equal(31.0, Num(timed, "lat"), 4);
            Assert.Equal(-4.9, Num(timed, "lon"), 4);
            Assert.Equal("Dhow", Str(timed, "boat"));
            Assert.Equal(5, Num(timed, "windSpeed"));
            Assert.Equal("Stopped recording", host.Notices.Last());
        }

        [Fact]
        public void LocationKeyMarksThePlaceWhetherOrNotRecording()
        {
            Host host = TestWorld.Fresh();
            host.Play("press V");
            Dictionary<string, object> mark = Assert.Single(host.Typed("position"));
            Assert.Equal("mark", Str(mark, "event"));
            Assert.Equal(12, Str(mark, "id").Length);
            Assert.Equal("Location recorded", host.Notices.Last());
            Assert.Empty(host.Typed("landfall"));

            // On an island the key also asks for a landfall at once.
            host.PlayAll("ashore 1\npress V");
            Dictionary<string, object> landfall = Assert.Single(host.Typed("landfall"));
            Assert.Equal("1", Str(landfall, "islandId"));
            Assert.Equal("Gold Rock City", Str(landfall, "name"));
        }

        [Fact]
        public void MarkerMenuMarksRaceStopsAndUndoesTheLastMark()
        {
            Host host = TestWorld.Fresh();
            host.Play("press LeftShift V");
            Assert.Equal(new[] { "Mark this location", "Race start", "Race checkpoint", "Race finish", "Write a note", "Cancel" },
                Driver.DrawnTexts);
            host.PlayAll("click Race start\npress LeftShift V");
            Assert.Contains("Undo race start", Driver.DrawnTexts);
            host.Play("click Undo race start");
            Assert.Equal(Str(host.Typed("position")[0], "id"), Str(Assert.Single(host.Typed("undo")), "id"));
            Assert.Equal("Race start removed", host.Notices.Last());

            host.PlayAll("press LeftShift V\nclick Race checkpoint\npress LeftShift V\nclick Race finish\npress LeftShift V\nclick Cancel");
            Assert.Equal(new[] { "race-start", "race-checkpoint", "race-finish" }, Events(host));
            Assert.Equal("Race finish recorded", host.Notices.Last());
            Assert.Empty(Driver.DrawnTexts);
        }

        [Fact]
        public void NoteBoxSavesANoteLineAndBlankTextWritesNothing()
        {
            Host host = TestWorld.Fresh();
            host.PlayAll("press LeftShift V\nclick Write a note");
            Assert.Equal(new[] { "Note", "Cancel", "Save" }, Driver.DrawnTexts);
            host.PlayAll("type Reef to the west.\nclick Save");
            Dictionary<string, object> note = Assert.Single(host.Typed("note"));
            Assert.Equal("Reef to the west.", Str(note, "text"));
            Assert.Equal(12, Str(note, "id").Length);
            Assert.Equal(31.02, Num(note, "lat"), 4);
            Assert.Equal("Note saved", host.Notices.Last());

            host.PlayAll("press LeftShift V\nclick Write a note\nclick Save");
            Assert.Single(host.Typed("note"));
            Assert.Empty(Driver.DrawnTexts);
        }

        [Fact]
        public void RecordingAreaGatesMarksAndReadings()
        {
            Host host = TestWorld.Fresh();
            // AshoreOnly refuses marks and notes aboard, and takes them ashore.
            host.PlayAll("set Recording/Recording area = AshoreOnly\npress V\npress LeftShift V\nclick Write a note");
            Assert.Empty(host.Lines);
            Assert.Equal(new[] { "Only available ashore", "Only available ashore" }, host.Notices);
            host.PlayAll("ashore 1\npress V");
            Assert.Equal(new[] { "mark" }, Events(host));

            // AboardOnly takes no start or timed reading ashore, and still takes a mark.
            host.PlayAll("set Recording/Recording area = AboardOnly\npress J\nwait 61\npress V");
            Assert.Equal(new[] { "mark", "mark" }, Events(host));
            Assert.Equal("Recording", host.Notices[3]);
        }

        [Fact]
        public void TyingUpAtADockWritesAPortAndLeavingItADeparture()
        {
            Host host = TestWorld.Fresh();
            host.PlayAll("press J\nmoor 1\nmoor 1");
            Dictionary<string, object> port = Assert.Single(host.Typed("port"));
            Assert.Equal("Gold Rock City", Str(port, "port"));
            Assert.Equal(1, Num(port, "island"));

            // 200 m off is not away yet; 1800 m off, the next reading departs.
            host.PlayAll("sail 31.035 -4.87\nwait 60");
            Assert.Empty(host.Typed("depart"));
            host.PlayAll("sail 30.85 -4.87\nwait 60");
            Assert.Equal(1, Num(Assert.Single(host.Typed("depart")), "island"));
        }

        // {0} stands for the first island Terra Incognita generated.
        [Theory]
        [InlineData("sail 31.25 4.782|ashore 9", "native", "9")]
        [InlineData("sail 28.05 2.9434", "native", "27")]
        [InlineData("walk 28.14 3.08", "unnumbered", "Lagoon Central Island")]
        [InlineData("terra 5|ashore {0}", "terra-incognita", null)]
        public void ReachingAnotherIslandWritesOneLandfallOnceSeenTwice(string acts, string source, string islandId)
        {
            Host host = TestWorld.Fresh();
            host.Play("press J");
            foreach (string act in acts.Split('|')) host.Play(string.Format(act, GeneratedIsland()?.Substring(16)));
            host.Play("wait 3.5");
            Assert.Empty(host.Typed("landfall"));
            host.PlayAll("wait 3\nwait 6");
            Dictionary<string, object> landfall = Assert.Single(host.Typed("landfall"));
            Assert.Equal(source, Str(landfall, "source"));
            Assert.Equal(islandId ?? GeneratedIsland(), Str(landfall, "islandId"));
        }

        static string GeneratedIsland() =>
            Driver.AllObjects.Select(go => go.name).FirstOrDefault(name => name.StartsWith("terra incognita "));

        [Fact]
        public void SleepAndWakeAreReadAndTimedReadingsWaitForWaking()
        {
            Host host = TestWorld.Fresh();
            host.PlayAll("press J\nsleep\nsail 31.00 -4.90\nwait 61\nwake");
            Assert.Equal(new[] { "start", "sleep", "wake" }, Events(host));
            host.PlayAll("set Recording/Record during sleep = true\nsleep\nsail 31.00 -4.95\nwait 61\nwake");
            Assert.Equal(new[] { "start", "sleep", "wake", "sleep", null, "wake" }, Events(host));

            // Under AshoreOnly a sleep aboard is not read, a sleep in a tavern bed is.
            host.PlayAll("set Recording/Recording area = AshoreOnly\nsleep\nwake\nashore 1\nsleep tavern\nwake");
            Assert.Equal(new[] { "sleep", "wake" }, Events(host).Skip(6));
        }

        [Theory]
        [InlineData("load 1", true)]
        [InlineData("newgame", false)]
        public void StartRecordingOnLoadStartsANewSession(string act, bool message)
        {
            Host host = TestWorld.Fresh();
            host.Play("press J");
            host.PlayAll("set Recording/Start recording on load = true\nset Recording/Recording message on load = " +
                (message ? "true" : "false") + "\n" + act);
            // No stop line at the load; a new session line, then the start.
            Assert.Equal(new[] { "header", "session", "position", "session", "position" }, Types(host));
            Assert.Equal(new[] { "start", "start" }, Events(host));
            List<Dictionary<string, object>> sessions = host.Typed("session");
            Assert.Equal(act == "load 1", Str(sessions[0], "game") == Str(sessions[1], "game"));
            Assert.Equal(message ? 2 : 1, host.Notices.Count(notice => notice == "Recording"));
        }

        [Fact]
        public void RecordingDotShowsInItsCornerAndSizeWhileRecording()
        {
            Host host = TestWorld.Fresh();
            host.PlayAll("set Recording dot/Show = true\npress J");
            Assert.Equal("TopRight Small", Dot(host));
            // It flashes: drawn in some frames of a second, not in others.
            int lit = Enumerable.Range(0, 10).Count(_ => { Driver.Frame(0.1f); return Driver.DrawnTextures.Count > 0; });
            Assert.InRange(lit, 1, 9);
            host.PlayAll("set Recording dot/Corner = BottomLeft\nset Recording dot/Size = Large");
            Assert.Equal("BottomLeft Large", Dot(host));
            host.Play("press J");
            Assert.Null(Dot(host));
        }

        // The dot's corner and size, read off its drawer under the plugin's object; null when none.
        static string Dot(Host host)
        {
            Transform child = host.Plugin.transform.Find("Voyage Recorder dot");
            if (child == null) return null;
            MonoBehaviour drawer = child.GetComponents<MonoBehaviour>().Single();
            object Field(string name) => drawer.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public).GetValue(drawer);
            return Field("Corner") + " " + Field("Size");
        }

        [Fact]
        public void KeysAreWrittenInTheSessionLineAndWhenChanged()
        {
            Host host = TestWorld.Fresh();
            // Before the session's first line a change writes nothing: the session line carries it.
            host.PlayAll("set Controls/Location key = L\nterra 5\npress J");
            Dictionary<string, object> session = Assert.Single(host.Typed("session"));
            Dictionary<string, object> keys = SimpleJson.Obj(session, "keys");
            Assert.Equal(new[] { "J", "L", "V + LeftShift" }, new[] { Str(keys, "record"), Str(keys, "location"), Str(keys, "marker") });
            Assert.Equal("vanilla", Str(SimpleJson.Obj(session, "world"), "kind"));
            Assert.Contains(SimpleJson.Arr(session, "plugins"), p => Str((Dictionary<string, object>)p, "guid") == Plugin.Id);
            Assert.Equal(120, Num(SimpleJson.Obj(session, "climate"), "yearLength"));
            Assert.Equal(3, SimpleJson.Arr(SimpleJson.Obj(session, "terraIncognita"), "islands").Count);
            Assert.Empty(host.Typed("keys"));

            host.PlayAll("set Controls/Record key = K\npress J");
            Assert.Equal("K", Str(SimpleJson.Obj(Assert.Single(host.Typed("keys")), "keys"), "record"));
            Assert.Equal(new[] { "start" }, Events(host));
            host.Play("press K");
            Assert.Equal(new[] { "start", "stop" }, Events(host));
        }

        [Fact]
        public void NoticesGoThroughTheGameWithTheirParchmentEnlarged()
        {
            Host host = TestWorld.Fresh();
            GameObject parchment = Driver.AllObjects.Single(go => go.name == "notification UI");
            host.Play("press V");
            Assert.Equal("Location recorded", host.Notices.Last());
            Assert.True(parchment.activeInHierarchy);
            Assert.Equal(1.5f, parchment.transform.localScale.x, 3);

            // Once the notice has gone the parchment is back to size, and the game's own notices
            // keep their size, also right after one of the recorder's.
            host.Play("wait 6");
            Assert.False(parchment.activeInHierarchy);
            Assert.Equal(1f, parchment.transform.localScale.x, 3);
            host.PlayAll("press V\nnotice The tide is turning");
            Assert.Equal("The tide is turning", host.Notices.Last());
            Assert.Equal(1f, parchment.transform.localScale.x, 3);
        }
    }
}
