/*
 * Plain data records for a voyage log: timed readings of position, course, speed, wind and hull,
 * along with landfalls, port calls and departures, navigation fixes and mission hints. Each record
 * holds its time as an integer day plus a double hour, and most also hold a latitude and
 * longitude.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoyageRecorder
{
    internal enum DotCorner
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight
    }

    internal enum DotSize
    {
        Small,
        Large
    }

    /// <summary>
    /// Holds three string values, one for each of Record, Location and Marker.
    /// </summary>
    internal struct RecorderKeys
    {
        public string Record;
        public string Location;
        public string Marker;
    }

    internal struct LoadedPlugin
    {
        public string Guid;
        public string Name;
        public string Version;
    }

    internal struct Reading
    {
        public int Day;
        public double Hour;
        public double Lat;
        public double Lon;
        public string Event;
        public string Id;
        public string Boat;
        /// <summary>
        /// These nullable fields can be left without a value when a reading has no such data.
        /// </summary>
        public double? Course;
        public double? Knots;
        public double? WindFrom;
        public double? WindKnots;
        public double? WindSpeed;
        public int? Hull;
    }

    internal struct LandfallVisit
    {
        public int Day;
        public double Hour;
        public string Source;
        public string IslandId;
        public string Name;
        public double Lat;
        public double Lon;
        public double IslandLat;
        public double IslandLon;
        /// <summary>
        /// The offsets are nullable and can be left unset, while the visit position and island
        /// position are always present.
        /// </summary>
        public double? OffsetLat;
        public double? OffsetLon;
        public string Prefab;
        public int? Yaw;
    }

    internal struct MissionHint
    {
        public int Day;
        public double Hour;
        public string Origin;
        public int OriginIsland;
        public double OriginLat;
        public double OriginLon;
        public string Destination;
        public int DestinationIsland;
        public double? Heading;
        public int? Points;
        public double? ApproxLat;
        public double? ApproxLon;
        public int? Decimals;
        public int? Miles;
        public string Source;
    }

    internal struct NavigatorFix
    {
        public int Day;
        public double Hour;
        public string Tool;
        /// <summary>
        /// The fix position is nullable and can be left unset, while Error always holds a number.
        /// </summary>
        public double? Lat;
        public double? Lon;
        public double Error;
        public string Navigator;
        public string Sky;
        /// <summary>
        /// Holds a complete Reading inside the fix.
        /// </summary>
        public Reading Details;
    }

    internal struct PortDeparture
    {
        public int Day;
        public double Hour;
        public string Port;
        public int Island;
    }

    internal struct PortVisit
    {
        public int Day;
        public double Hour;
        public string Port;
        public int Island;
        public double Lat;
        public double Lon;
        public double PortLat;
        public double PortLon;
        /// <summary>
        /// The offsets are nullable, like those in LandfallVisit.
        /// </summary>
        public double? OffsetLat;
        public double? OffsetLon;
    }

    /// <summary>
    /// The Climate mod's settings that bear on a voyage, as Discoveries.Climate reads them. Each
    /// setting is null when it could not be read; Version is null when the mod gives none.
    /// </summary>
    internal sealed class ClimateInfo
    {
        public string Version;
        public int? YearLength;
        public bool? CustomWinds;
        public int? MaxWindSpeed;
    }

    /// <summary>
    /// The islands Terra Incognita generated for this game, with its version and seed; the seed is
    /// null when the save does not hold one.
    /// </summary>
    internal sealed class TerraInfo
    {
        public string Version;
        public int? Seed;
        public List<TerraIsland> Islands = new List<TerraIsland>();
    }

    /// <summary>
    /// One generated island: its object name as Id, the name without the mod's prefix, the prefab
    /// and yaw its outline came from (null when unknown), and its globe position.
    /// </summary>
    internal sealed class TerraIsland
    {
        public string Id;
        public string Name;
        public string Prefab;
        public int? Yaw;
        public double Lat;
        public double Lon;
    }

}
