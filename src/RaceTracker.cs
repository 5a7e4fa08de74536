/*
 * Follows one selected Chartroom course live while the player sails it. Plugin calls Update on
 * every reading and on port arrivals and departures, and each call answers with at most one
 * change: the start, a checkpoint or the finish, with the event name Plugin writes as a mark and
 * the notice it shows. Whether the player is at a place is decided by VoyageExport.PointAtPlace,
 * the rule the race checks later apply to the exported log, with an arrival passed as a port visit
 * at that moment. The start is fired while its mark still lies at the start, because the exported
 * stretch begins at that mark and ValidateRaceRun looks for the start from there. The first Update
 * after Select only places the player on the course; its answer is always None.
 */
using System.Collections.Generic;
using System.Globalization;

namespace VoyageRecorder
{
    internal sealed class RaceTracker
    {
        internal enum RaceUpdateKind { None, Start, Checkpoint, Finish }

        // What one Update found; the default value is Kind None with no mark and no message.
        internal struct RaceUpdate
        {
            public RaceUpdateKind Kind;
            public string MarkerEvent;
            public string Message;
        }

        /// <summary>
        /// The selected course, kept after the finish so that stopping still names it; only Clear
        /// or another Select replaces it.
        /// </summary>
        public ChartroomCatalog.CourseBoard Course { get; private set; }

        // True from Select until the finish or Clear.
        public bool Active => Course != null && !finished;

        bool placed, started, finished;
        // Set once the player has been inside the start, or tied up in its island's port.
        bool beenAtStart, inStartPort;
        double startHours, lastLat, lastLon;
        // Checkpoint indices in the order they were reached.
        readonly List<int> reached = new List<int>();

        public void Select(ChartroomCatalog.CourseBoard course)
        {
            Clear();
            Course = course;
        }

        public void Clear()
        {
            Course = null;
            placed = started = finished = beenAtStart = inStartPort = false;
            reached.Clear();
        }

        public RaceUpdate Update(double lat, double lon, double gameHours, int? arrivedIsland, int? departedIsland)
        {
            if (!Active) return default(RaceUpdate);
            var point = new VoyageExport.ParsedPoint { Lat = lat, Lon = lon, T = gameHours };
            // An arrival is a port visit at this moment, as the port line in the log will be.
            var visits = new List<VoyageExport.ParsedVisit>();
            if (arrivedIsland.HasValue)
                visits.Add(new VoyageExport.ParsedVisit { Kind = "arrive", Island = arrivedIsland.Value, T = gameHours });
            // The next reading is guessed one more step of the same length and heading ahead.
            var ahead = new VoyageExport.ParsedPoint { Lat = 2 * lat - lastLat, Lon = 2 * lon - lastLon, T = gameHours };
            lastLat = lat;
            lastLon = lon;
            ChartroomCatalog.CoursePlace start = Course.AnyStart ? null : Course.Start;
            int n = Course.Checkpoints.Count;

            if (!placed)
            {
                placed = true;
                beenAtStart = start != null && VoyageExport.PointAtPlace(point, start, visits);
                return default(RaceUpdate);
            }
            if (!started)
            {
                if (start != null && !LeavesStart(start, point, ahead, visits, arrivedIsland, departedIsland))
                    return default(RaceUpdate);
                started = true;
                startHours = gameHours;
                return Change(RaceUpdateKind.Start, "race-start", "Race start: " +
                    (start != null ? start.Name : Course.Name) + ", checkpoints 0/" + n);
            }

            // The finish is the course's Finish, or else the checkpoint that completes the set.
            ChartroomCatalog.CoursePlace finish = Course.FinishAtLastCheckpoint ? null : Course.Finish;
            if (reached.Count < n)
            {
                // In order only the next checkpoint counts; in any order, any one not yet reached.
                int hit = -1;
                if (Course.Ordered)
                {
                    if (VoyageExport.PointAtPlace(point, Course.Checkpoints[reached.Count], visits)) hit = reached.Count;
                }
                else
                {
                    for (int i = 0; i < n && hit < 0; i++)
                        if (!reached.Contains(i) && VoyageExport.PointAtPlace(point, Course.Checkpoints[i], visits)) hit = i;
                }
                if (hit < 0) return default(RaceUpdate);
                reached.Add(hit);
                if (reached.Count < n || finish != null)
                    return Change(RaceUpdateKind.Checkpoint, "race-checkpoint",
                        "Checkpoint " + reached.Count + "/" + n + ": " + Course.Checkpoints[hit].Name);
                return Finished(Course.Checkpoints[hit].Name, gameHours);
            }
            if (finish != null && !VoyageExport.PointAtPlace(point, finish, visits)) return default(RaceUpdate);
            return Finished(finish != null ? finish.Name : Course.Name, gameHours);
        }

        /// <summary>
        /// Tied up in the start island's port, the race starts on departing it: the log's depart
        /// line, at the same moment, puts the start mark at the start. Elsewhere it starts on the
        /// last reading inside the start, when the next one would be outside it, or failing that on
        /// the first reading outside after having been in it.
        /// </summary>
        bool LeavesStart(ChartroomCatalog.CoursePlace start, VoyageExport.ParsedPoint point,
            VoyageExport.ParsedPoint ahead, List<VoyageExport.ParsedVisit> visits, int? arrivedIsland, int? departedIsland)
        {
            bool startIsIsland = start.IsIsland && start.IslandNumber.HasValue;
            if (startIsIsland && departedIsland == start.IslandNumber) return true;
            if (startIsIsland && arrivedIsland == start.IslandNumber) inStartPort = beenAtStart = true;
            if (departedIsland.HasValue) inStartPort = false;
            if (inStartPort) return false;
            if (!VoyageExport.PointAtPlace(point, start, visits)) return beenAtStart;
            beenAtStart = true;
            return !VoyageExport.PointAtPlace(ahead, start, null);
        }

        RaceUpdate Finished(string place, double gameHours)
        {
            finished = true;
            string hours = (gameHours - startHours).ToString("0.##", CultureInfo.InvariantCulture);
            return Change(RaceUpdateKind.Finish, "race-finish",
                "Finish: " + place + " (" + reached.Count + "/" + Course.Checkpoints.Count + ") in " + hours + " game hours");
        }

        static RaceUpdate Change(RaceUpdateKind kind, string markerEvent, string message) =>
            new RaceUpdate { Kind = kind, MarkerEvent = markerEvent, Message = message };
    }
}
