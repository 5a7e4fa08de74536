/*
 * The outlines ChartPreview draws for the islands of the unscrambled world. The real coastlines
 * are art that this code does not hold, so this is a blank placeholder: one plain square at each
 * ChartroomCatalog.VanillaIslands entry, reaching its ReachDeg either way from the island's
 * position, and secret when the entry is. Each ring holds (lon, lat) offsets from the shape's
 * position, as DrawIslandPolygon reads them.
 */
using System.Collections.Generic;

namespace VoyageRecorder
{
    internal static class VanillaIslandShapes
    {
        internal sealed class Shape
        {
            public readonly double Lat;
            public readonly double Lon;
            /// <summary>Left off a chart unless spoilers are shown.</summary>
            public readonly bool Secret;
            /// <summary>Interleaved (lon, lat) offsets in degrees from Lat and Lon, one pair a
            /// corner.</summary>
            public readonly float[] Ring;

            public Shape(double lat, double lon, bool secret, float[] ring)
            {
                Lat = lat;
                Lon = lon;
                Secret = secret;
                Ring = ring;
            }
        }

        /// <summary>Every shape, one per catalogue entry, in the catalogue's order.</summary>
        public static readonly IReadOnlyList<Shape> All = Build();

        static List<Shape> Build()
        {
            var shapes = new List<Shape>(ChartroomCatalog.VanillaIslands.Length);
            foreach (var spec in ChartroomCatalog.VanillaIslands)
            {
                float r = (float)spec.ReachDeg;
                // Corners in turn: south-west, south-east, north-east, north-west.
                shapes.Add(new Shape(spec.Lat, spec.Lon, spec.Secret, new[] { -r, -r, r, -r, r, r, -r, r }));
            }
            return shapes;
        }
    }
}
