/*
 * Live race tracking (the tracked race itself is BoardTests'): an any-start
 * race picked while not recording starts on the next reading. Then RaceTracker's own rules: the
 * start, checkpoints in order or in any order, an island reached by its port, the finish at the
 * last checkpoint, and None when nothing is new.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace VoyageRecorder.Tests
{
    public class RaceTests
    {
        [Fact]
        public void AnyStartRacePickedWhileNotRecordingStartsOnTheNextReading()
        {
            var host = TestWorld.Fresh();
            var course = ChartroomCatalog.ParseCourseBoard(@"{""course"":{""name"":""Free"",""start"":""any"",
                ""checkpoints"":[{""name"":""Reef Buoy"",""lat"":30.95,""lon"":-5.02,""radiusNm"":3}]}}");

            host.Plugin.StartTrackingRace(course);
            host.PlayAll("sail 31.00 -4.95\nwait 61");

            Assert.Contains("Race start: Free, checkpoints 0/1", host.Notices);
            Assert.Contains(host.Typed("position"), p => SimpleJson.Str(p, "event") == "race-start");
        }

        // --- RaceTracker's rules, on a course of marks along latitude 30, 0.05 degrees (7 nm) wide ---

        static string Mark(string name, int lon) =>
            @"{""name"":""" + name + @""",""lat"":30,""lon"":" + lon + @",""radiusNm"":7}";

        static ChartroomCatalog.CourseBoard Course(string order = "ordered", string start = null, string finish = null) =>
            ChartroomCatalog.ParseCourseBoard(@"{""course"":{""name"":""Test Run"",""order"":""" + order +
                @""",""start"":" + (start ?? Mark("Quay", 0)) + @",""checkpoints"":[" + Mark("A", 1) + "," + Mark("B", 2) +
                @"],""finish"":" + (finish ?? Mark("Harbour", 3)) + "}}");

        // One Update at each longitude on latitude 30, an hour apart from hour 1: each one's
        // message, or "None".
        static List<string> Sail(RaceTracker race, params double[] lons)
        {
            var seen = new List<string>();
            double hours = 0;
            foreach (double lon in lons)
            {
                var update = race.Update(30, lon, ++hours, null, null);
                seen.Add(update.Kind == RaceTracker.RaceUpdateKind.None ? "None" : update.Message);
            }
            return seen;
        }

        static RaceTracker Tracking(ChartroomCatalog.CourseBoard course)
        {
            var race = new RaceTracker();
            race.Select(course);
            return race;
        }

        // Sailed: the start, leaving it, the finish too early, B, A, B again, the finish.
        [Theory]
        [InlineData("ordered", "None|Race start: Quay, checkpoints 0/2|None|None|Checkpoint 1/2: A|Checkpoint 2/2: B|Finish: Harbour (2/2) in 5 game hours")]
        [InlineData("any", "None|Race start: Quay, checkpoints 0/2|None|Checkpoint 1/2: B|Checkpoint 2/2: A|None|Finish: Harbour (2/2) in 5 game hours")]
        public void CheckpointsCountInOrderOrInAnyOrderAndTheFinishComesLast(string order, string expected)
        {
            var race = Tracking(Course(order));
            Assert.Equal(expected.Split('|'), Sail(race, 0, 0.5, 3, 2, 1, 2, 3));
            Assert.False(race.Active);
        }

        [Fact]
        public void RaceStartsOnlyOnLeavingTheStartHavingBeenInIt()
        {
            // Placed outside, sailing in slowly: nothing until the last reading inside the start.
            var race = Tracking(Course());
            Assert.Equal(new[] { "None", "None", "None", "None", "Race start: Quay, checkpoints 0/2" },
                Sail(race, -0.2, -0.1, -0.04, 0, 0.04));
        }

        [Fact]
        public void AnyStartStartsAtOnceAndClearForgetsTheCourse()
        {
            var race = Tracking(Course(start: @"{""any"":true}"));
            Assert.Equal(new[] { "None", "Race start: Test Run, checkpoints 0/2" }, Sail(race, 7, 7));

            race.Clear();
            Assert.Null(race.Course);
            Assert.False(race.Active);
            Assert.Equal(new[] { "None", "None" }, Sail(race, 1, 1));
        }

        [Fact]
        public void FinishAtLastCheckpointEndsTheRaceThere()
        {
            var race = Tracking(Course(finish: @"{""lastCheckpoint"":true}"));
            Assert.Equal(new[] { "None", "Race start: Quay, checkpoints 0/2", "Checkpoint 1/2: A", "Finish: B (2/2) in 2 game hours", "None" },
                Sail(race, 0, 0.5, 1, 2, 3));
            Assert.False(race.Active);
            Assert.NotNull(race.Course);
        }

        [Fact]
        public void PortEventsStartTheRaceAndReachAnIsland()
        {
            // Tied up at the start island's port, the race waits for the departure however far the
            // readings go; an island checkpoint counts on arriving at its port.
            var race = Tracking(ChartroomCatalog.ParseCourseBoard(@"{""course"":{""name"":""Fang Run"",
                ""start"":{""island"":""alankh/gold_rock_city""},""checkpoints"":[{""island"":""alankh/lions_fang""}],
                ""finish"":{""island"":""alankh/gold_rock_city""}}}"));
            var updates = new[]
            {
                race.Update(31.1055, -4.8672, 1, null, null),
                race.Update(31.1055, -4.8672, 2, 1, null),
                race.Update(31.5, -4.8672, 3, null, null),
                race.Update(31.5, -4.8672, 4, null, 1),
                race.Update(30.0, -5.0, 5, 6, null),
                race.Update(31.1055, -4.8672, 8, null, null),
            };
            Assert.Equal(new[] { "", "", "", "race-start", "race-checkpoint", "race-finish" },
                updates.Select(u => u.MarkerEvent ?? ""));
            Assert.Equal("Checkpoint 1/1: Lion's Fang", updates[4].Message);
            Assert.Equal("Finish: Gold Rock City (1/1) in 4 game hours", updates[5].Message);
        }
    }
}
