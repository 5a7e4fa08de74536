/*
 * Renders small chart images into byte arrays of four bytes per pixel in row order, for a course
 * board, a recorded track selection, a draft course or a whole world. Each public renderer fills
 * the sea gradient and border, collects a latitude/longitude box from what it shows, widens it
 * with FitBounds, and builds linear gx/gy mappings into the padded inner area. Grid, island
 * polygons, the optional Gaussian heatmap and markers are then drawn in that order, each later
 * layer alpha-blended over the earlier ones by BlendPixel, which drops any pixel outside the
 * image. Secret islands, places and spoiler heatmap cells are left out unless showSpoilers is
 * true. A shape index built once at class load ties island shapes to catalogue island numbers, so
 * worlds other than vanilla can reuse those outlines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace VoyageRecorder
{
    internal static class ChartPreview
    {
        /// <summary>
        /// Smallest latitude or longitude span, in degrees, that course and draft charts are framed
        /// to before margin and aspect are applied, so one place or a tight cluster still shows its
        /// surroundings.
        /// </summary>
        private const double MinCourseSpanDeg = 0.45;
        /// <summary>
        /// The same floor for whole-world charts, kept larger so a world view never zooms in as
        /// tightly as a course view.
        /// </summary>
        private const double MinWorldSpanDeg = 2.4;
        /// <summary>
        /// Built once when the class is first used; DrawBaseIslands reads it to draw islands of
        /// worlds other than vanilla by their number.
        /// </summary>
        private static readonly Dictionary<int, List<VanillaIslandShapes.Shape>> ShapesByIslandNumber = BuildShapeIndex();

        /// <summary>One overworld island: map coordinate, footprint radius (degrees), secret flag.</summary>
        internal sealed class WorldIsland
        {
            /// <summary>
            /// Key into ShapesByIslandNumber; an island whose number has no entry there gets no
            /// outline.
            /// </summary>
            public int IslandNumber;
            public double Lat;
            public double Lon;
            public double ReachDeg;
            /// <summary>
            /// Islands with this set are left out of bounds and drawing unless showSpoilers is
            /// true.
            /// </summary>
            public bool Secret;
        }

        /// <summary>
        /// Gives each shape the numbered catalogue island nearest to it by |dLat| + |dLon|,
        /// accepting only matches under 0.01 degrees. Several shapes can share one number, so each
        /// number maps to a list.
        /// </summary>
        private static Dictionary<int, List<VanillaIslandShapes.Shape>> BuildShapeIndex()
        {
            var map = new Dictionary<int, List<VanillaIslandShapes.Shape>>();
            foreach (var shape in VanillaIslandShapes.All)
            {
                int number = -1;
                // Starting at the acceptance limit means a catalogue island must be strictly
                // closer than 0.01 to win; on a tie the first one found is kept.
                double best = 0.01;
                foreach (var spec in ChartroomCatalog.VanillaIslands)
                {
                    // Entries without a number cannot serve as index keys.
                    if (!spec.Number.HasValue) continue;
                    double d = Math.Abs(spec.Lat - shape.Lat) + Math.Abs(spec.Lon - shape.Lon);
                    if (d < best) { best = d; number = spec.Number.Value; }
                }
                // A shape without a catalogue entry at this spot belongs to island 26.
                if (number < 0 && Math.Abs(shape.Lat - 28.1501) + Math.Abs(shape.Lon - 3.0152) < 0.01)
                    number = 26;
                if (number < 0) continue; // shapes not tied to a numbered island
                // Creates the list the first time a number is seen.
                if (!map.TryGetValue(number, out var list)) map[number] = list = new List<VanillaIslandShapes.Shape>();
                list.Add(shape);
            }
            return map;
        }

        /// <summary>Course board: route, checkpoints, start, finish and the player's position.</summary>
        public static byte[] RenderCourse(ChartroomCatalog.CourseBoard board, int width, int height,
            double? playerLat = null, double? playerLon = null, bool showSpoilers = false,
            IList<WorldIsland> worldIslands = null)
        {
            // Every exit returns this buffer, so the early returns still give a sea-and-border
            // image.
            var pixels = new byte[width * height * 4];
            FillSeaGradient(pixels, width, height);
            DrawBorder(pixels, width, height, 2, 46, 74, 88, 255);
            if (board == null) return pixels;

            // Start, then checkpoints, then finish; the route line below follows this order.
            List<ChartroomCatalog.CoursePlace> routePlaces = CollectRoutePlaces(board);
            // Secret places stay hidden unless spoilers are shown.
            List<ChartroomCatalog.CoursePlace> visiblePlaces = showSpoilers ? routePlaces
                : routePlaces.FindAll((ChartroomCatalog.CoursePlace p) => !p.Secret);
            // When every place is secret, the full list is used instead, so the bounds and route
            // line are not empty. Markers are still filtered one by one further down.
            if (visiblePlaces.Count == 0) visiblePlaces = routePlaces;
            if (visiblePlaces.Count == 0) return pixels;

            double minLat = double.MaxValue, maxLat = double.MinValue;
            double minLon = double.MaxValue, maxLon = double.MinValue;
            foreach (var p in visiblePlaces)
            {
                // Each place adds its reach radius, at least 0.06 degrees. For example, Lat 10
                // with ReachDeg 0.02 spans 9.94 to 10.06.
                double span = Math.Max(p.ReachDeg, 0.06);
                minLat = Math.Min(minLat, p.Lat - span);
                maxLat = Math.Max(maxLat, p.Lat + span);
                minLon = Math.Min(minLon, p.Lon - span);
                maxLon = Math.Max(maxLon, p.Lon + span);
            }
            // The level is chosen from the places' extent alone. Its cell centres then widen the
            // box so all drawn traffic lies in view.
            var level = ChooseHeatmapLevel(board.HeatmapLevels, maxLat - minLat, maxLon - minLon);
            var cells = ActiveCells(level, showSpoilers);
            if (level != null)
            {
                foreach (var cell in cells)
                {
                    // Cell centre in degrees: (index + 0.5) × CellDegrees. Index 4 at 0.25 degrees
                    // gives 1.125.
                    double cLat = (cell.LatIndex + 0.5) * level.CellDegrees;
                    double cLon = (cell.LonIndex + 0.5) * level.CellDegrees;
                    minLat = Math.Min(minLat, cLat); maxLat = Math.Max(maxLat, cLat);
                    minLon = Math.Min(minLon, cLon); maxLon = Math.Max(maxLon, cLon);
                }
            }
            // Course framing uses a 0.45-degree floor, an 18% margin on each side, and the image's
            // width/height ratio.
            FitBounds(ref minLat, ref maxLat, ref minLon, ref maxLon, MinCourseSpanDeg, 0.18, (double)width / height);

            int padPx = 10;
            int innerW = width - padPx * 2, innerH = height - padPx * 2;
            double lonSpan = maxLon - minLon, latSpan = maxLat - minLat;
            // Linear maps from degrees to pixels inside a 10 px pad, with y growing with latitude.
            // For example, minLon 0, lonSpan 2 and innerW 180 put lon 1 at 10 + 90 = 100.
            Func<double, int> gx = lon => padPx + (int)Math.Round((lon - minLon) / lonSpan * innerW);
            Func<double, int> gy = lat => padPx + (int)Math.Round((lat - minLat) / latSpan * innerH);

            // Draw order matters: grid, then land, then heatmap, route and markers, each blended
            // over what is already there.
            DrawGrid(pixels, width, height, padPx, minLat, maxLat, minLon, maxLon, gx, gy);
            DrawBaseIslands(pixels, width, height, board.World, minLat, maxLat, minLon, maxLon, latSpan, innerH, gx, gy, showSpoilers, worldIslands);

            if (level != null && cells.Count > 0)
                DrawSmoothHeatmap(pixels, width, height, padPx, level.CellDegrees, cells, minLat, minLon, latSpan, lonSpan, innerW, innerH);

            // Route legs only for ordered boards, joining consecutive visible places. A hidden
            // checkpoint is therefore skipped, and the line runs straight past it.
            if (board.Ordered && visiblePlaces.Count >= 2)
            {
                for (int i = 0; i < visiblePlaces.Count - 1; i++)
                {
                    var a = visiblePlaces[i]; var b = visiblePlaces[i + 1];
                    DrawThickLine(pixels, width, height, gx(a.Lon), gy(a.Lat), gx(b.Lon), gy(b.Lat), 2, 168, 212, 236, 210);
                }
            }
            foreach (var cp in board.Checkpoints)
            {
                if (!showSpoilers && cp.Secret) continue;
                int cx = gx(cp.Lon), cy = gy(cp.Lat);
                // Reach ring radius is converted to pixels with the latitude scale and clamped to
                // 6–24 px. ReachDeg 0.1, latSpan 1.0 and innerH 180 give 18 px.
                int radiusPx = Math.Max(6, Math.Min(24, (int)Math.Round(cp.ReachDeg / latSpan * innerH)));
                DrawCircle(pixels, width, height, cx, cy, radiusPx, 130, 186, 214, 150);
                // The dot is filled before its dark outline so the outline stays visible on top.
                FillCircle(pixels, width, height, cx, cy, 4, 242, 198, 78, 255);
                DrawCircle(pixels, width, height, cx, cy, 4, 20, 28, 34, 255);
            }
            // Start and finish are drawn after the checkpoints, so they sit above a checkpoint at
            // the same spot.
            if (board.Start != null && (showSpoilers || !board.Start.Secret))
            {
                int sx = gx(board.Start.Lon), sy = gy(board.Start.Lat);
                FillCircle(pixels, width, height, sx, sy, 6, 76, 204, 108, 255);
                DrawCircle(pixels, width, height, sx, sy, 6, 14, 34, 22, 255);
            }
            if (board.Finish != null && (showSpoilers || !board.Finish.Secret))
            {
                int fx = gx(board.Finish.Lon), fy = gy(board.Finish.Lat);
                FillCircle(pixels, width, height, fx, fy, 6, 230, 74, 62, 255);
                DrawCircle(pixels, width, height, fx, fy, 6, 44, 14, 12, 255);
            }
            if (playerLat.HasValue && playerLon.HasValue)
            {
                int px = gx(playerLon.Value), py = gy(playerLat.Value);
                // The player does not affect the bounds, so the marker is drawn only when it lands
                // inside the padded area, edges included.
                if (px >= padPx && px <= width - padPx && py >= padPx && py <= height - padPx)
                {
                    FillCircle(pixels, width, height, px, py, 4, 255, 255, 255, 255);
                    DrawCircle(pixels, width, height, px, py, 5, 16, 24, 30, 255);
                }
            }
            return pixels;
        }

        /// <summary>Recorded track with the selected range highlighted.</summary>
        public static byte[] RenderTrackSelection(VoyageExport.ParsedLog log, int fromIndex, int toIndex,
            int width, int height, bool showSpoilers = false, IList<WorldIsland> worldIslands = null)
        {
            var pixels = new byte[width * height * 4];
            FillSeaGradient(pixels, width, height);
            DrawBorder(pixels, width, height, 2, 46, 74, 88, 255);
            // Fewer than two points leave no segment to draw.
            if (log == null || log.Points.Count < 2) return pixels;

            // Clamps the range into the track. With 50 points, fromIndex −3 and toIndex 80 become
            // 0..49. A reversed pair such as 30, 10 becomes 30..30.
            int fromIdx = Math.Max(0, Math.Min(log.Points.Count - 1, fromIndex));
            int toIdx = Math.Max(fromIdx, Math.Min(log.Points.Count - 1, toIndex));

            double minLat = double.MaxValue, maxLat = double.MinValue;
            double minLon = double.MaxValue, maxLon = double.MinValue;
            // Bounds come from the whole track, not just the selection, so the selection is shown
            // in context.
            foreach (var p in log.Points)
            {
                minLat = Math.Min(minLat, p.Lat); maxLat = Math.Max(maxLat, p.Lat);
                minLon = Math.Min(minLon, p.Lon); maxLon = Math.Max(maxLon, p.Lon);
            }
            // Tracks get a tighter floor of 0.08 degrees and a 22% margin.
            FitBounds(ref minLat, ref maxLat, ref minLon, ref maxLon, 0.08, 0.22, (double)width / height);

            int padPx = 10;
            int innerW = width - padPx * 2, innerH = height - padPx * 2;
            double lonSpan = maxLon - minLon, latSpan = maxLat - minLat;
            Func<double, int> gx = lon => padPx + (int)Math.Round((lon - minLon) / lonSpan * innerW);
            Func<double, int> gy = lat => padPx + (int)Math.Round((lat - minLat) / latSpan * innerH);

            DrawGrid(pixels, width, height, padPx, minLat, maxLat, minLon, maxLon, gx, gy);
            // The log's world is turned into the key form that DrawBaseIslands compares with
            // "vanilla".
            string worldKey = VoyageExport.WorldKey(log.World);
            DrawBaseIslands(pixels, width, height, worldKey, minLat, maxLat, minLon, maxLon, latSpan, innerH, gx, gy, showSpoilers, worldIslands);

            // Fainter: the whole recorded track underneath the selection.
            for (int i = 1; i < log.Points.Count; i++)
            {
                var p0 = log.Points[i - 1];
                var p1 = log.Points[i];
                // Steps of more than 5 degrees on either axis are not drawn, so a jump between
                // distant positions does not streak across the chart.
                if (Math.Abs(p1.Lat - p0.Lat) > 5 || Math.Abs(p1.Lon - p0.Lon) > 5) continue;
                // A segment that opens a new session (p1.NewSession) is drawn fainter, at alpha 85
                // instead of 150.
                DrawThickLine(pixels, width, height, gx(p0.Lon), gy(p0.Lat), gx(p1.Lon), gy(p1.Lat),
                    1, 104, 150, 174, p1.NewSession ? (byte)85 : (byte)150);
            }

            // Segment i joins points i−1 and i, so starting at fromIdx + 1 covers exactly the
            // points from fromIdx to toIdx. New-session segments stay thin and pale even inside
            // the selection.
            for (int i = fromIdx + 1; i <= toIdx; i++)
            {
                var p0 = log.Points[i - 1];
                var p1 = log.Points[i];
                if (Math.Abs(p1.Lat - p0.Lat) > 5 || Math.Abs(p1.Lon - p0.Lon) > 5) continue;
                if (p1.NewSession)
                    DrawThickLine(pixels, width, height, gx(p0.Lon), gy(p0.Lat), gx(p1.Lon), gy(p1.Lat), 1, 168, 212, 236, 175);
                else
                    DrawThickLine(pixels, width, height, gx(p0.Lon), gy(p0.Lat), gx(p1.Lon), gy(p1.Lat), 2, 246, 198, 84, 255);
            }

            // Interior points only, because the endpoints get their own markers. Dots appear on
            // "mark" events, or on every point when the selection has at most 20 segments.
            for (int i = fromIdx + 1; i < toIdx; i++)
            {
                var p = log.Points[i];
                if (p.Event == "mark" || toIdx - fromIdx <= 20)
                    FillCircle(pixels, width, height, gx(p.Lon), gy(p.Lat), 2, 246, 198, 84, 240);
            }

            // Endpoint markers come last so they sit on top. When fromIdx equals toIdx, the end
            // marker covers the start marker.
            var from = log.Points[fromIdx];
            FillCircle(pixels, width, height, gx(from.Lon), gy(from.Lat), 6, 76, 204, 108, 255);
            DrawCircle(pixels, width, height, gx(from.Lon), gy(from.Lat), 6, 14, 34, 22, 255);
            var to = log.Points[toIdx];
            FillCircle(pixels, width, height, gx(to.Lon), gy(to.Lat), 6, 230, 74, 62, 255);
            DrawCircle(pixels, width, height, gx(to.Lon), gy(to.Lat), 6, 44, 14, 12, 255);
            return pixels;
        }

        /// <summary>
        /// Frames the stops if there are any. Otherwise it uses the visible world islands, then the
        /// vanilla catalogue, then a 2-degree box around the player. With none of these it returns
        /// the bare background.
        /// </summary>
        public static byte[] RenderDraftCourse(IList<VoyageExport.CourseStopInput> stops, string worldKey, bool ordered,
            double? playerLat, double? playerLon, int width, int height, bool showSpoilers = false, IList<WorldIsland> worldIslands = null)
        {
            var pixels = new byte[width * height * 4];
            FillSeaGradient(pixels, width, height);
            DrawBorder(pixels, width, height, 2, 46, 74, 88, 255);

            bool vanilla = string.Equals(worldKey, "vanilla", StringComparison.OrdinalIgnoreCase);
            double minLat = double.MaxValue, minLon = double.MaxValue;
            double maxLat = double.MinValue, maxLon = double.MinValue;
            if (stops != null && stops.Count > 0)
            {
                foreach (var s in stops)
                {
                    minLat = Math.Min(minLat, s.Lat); maxLat = Math.Max(maxLat, s.Lat);
                    minLon = Math.Min(minLon, s.Lon); maxLon = Math.Max(maxLon, s.Lon);
                }
            }
            else if (worldIslands != null && worldIslands.Count > 0)
            {
                foreach (var isl in worldIslands)
                {
                    if (!showSpoilers && isl.Secret) continue;
                    minLat = Math.Min(minLat, isl.Lat); maxLat = Math.Max(maxLat, isl.Lat);
                    minLon = Math.Min(minLon, isl.Lon); maxLon = Math.Max(maxLon, isl.Lon);
                }
            }
            else if (vanilla)
            {
                foreach (var isl in ChartroomCatalog.VanillaIslands)
                {
                    if (!showSpoilers && isl.Secret) continue;
                    minLat = Math.Min(minLat, isl.Lat); maxLat = Math.Max(maxLat, isl.Lat);
                    minLon = Math.Min(minLon, isl.Lon); maxLon = Math.Max(maxLon, isl.Lon);
                }
            }
            else if (playerLat.HasValue && playerLon.HasValue)
            {
                // A box of ±1 degree around the player, 2 degrees on each side.
                minLat = playerLat.Value - 1.0; maxLat = playerLat.Value + 1.0;
                minLon = playerLon.Value - 1.0; maxLon = playerLon.Value + 1.0;
            }
            else
            {
                return pixels;
            }
            // The box stays inverted (MaxValue/MinValue) when every island was secret and skipped;
            // only the background is returned then.
            if (minLat > maxLat || minLon > maxLon) return pixels;

            // Same floor as course charts, but with a 22% margin.
            FitBounds(ref minLat, ref maxLat, ref minLon, ref maxLon, MinCourseSpanDeg, 0.22, (double)width / height);
            int padPx = 10;
            int innerW = width - padPx * 2, innerH = height - padPx * 2;
            double lonSpan = maxLon - minLon, latSpan = maxLat - minLat;
            Func<double, int> gx = lon => padPx + (int)Math.Round((lon - minLon) / lonSpan * innerW);
            Func<double, int> gy = lat => padPx + (int)Math.Round((lat - minLat) / latSpan * innerH);

            DrawGrid(pixels, width, height, padPx, minLat, maxLat, minLon, maxLon, gx, gy);
            DrawBaseIslands(pixels, width, height, worldKey, minLat, maxLat, minLon, maxLon, latSpan, innerH, gx, gy, showSpoilers, worldIslands);

            if (stops != null && stops.Count > 0)
            {
                if (ordered && stops.Count >= 2)
                    for (int i = 0; i < stops.Count - 1; i++)
                        DrawThickLine(pixels, width, height, gx(stops[i].Lon), gy(stops[i].Lat), gx(stops[i + 1].Lon), gy(stops[i + 1].Lat), 2, 168, 212, 236, 210);
                // The first stop is drawn as a start marker and the last as a finish marker, with
                // checkpoint dots between. A single stop gets only the start marker.
                for (int i = 0; i < stops.Count; i++)
                {
                    int x = gx(stops[i].Lon), y = gy(stops[i].Lat);
                    if (i == 0) { FillCircle(pixels, width, height, x, y, 6, 76, 204, 108, 255); DrawCircle(pixels, width, height, x, y, 6, 14, 34, 22, 255); }
                    else if (i == stops.Count - 1) { FillCircle(pixels, width, height, x, y, 6, 230, 74, 62, 255); DrawCircle(pixels, width, height, x, y, 6, 44, 14, 12, 255); }
                    else { FillCircle(pixels, width, height, x, y, 4, 242, 198, 78, 255); DrawCircle(pixels, width, height, x, y, 4, 20, 28, 34, 255); }
                }
            }
            if (playerLat.HasValue && playerLon.HasValue)
            {
                int px = gx(playerLon.Value), py = gy(playerLat.Value);
                if (px >= padPx && px <= width - padPx && py >= padPx && py <= height - padPx)
                {
                    FillCircle(pixels, width, height, px, py, 4, 255, 255, 255, 255);
                    DrawCircle(pixels, width, height, px, py, 5, 16, 24, 30, 255);
                }
            }
            return pixels;
        }

        /// <summary>
        /// Only the vanilla world takes bounds from the catalogue islands. Other worlds are framed
        /// by their heatmap cells alone. No player marker is drawn here.
        /// </summary>
        public static byte[] RenderWorld(ChartroomCatalog.WorldDetail world, int width, int height,
            bool showSpoilers = false, IList<WorldIsland> worldIslands = null)
        {
            var pixels = new byte[width * height * 4];
            FillSeaGradient(pixels, width, height);
            DrawBorder(pixels, width, height, 2, 46, 74, 88, 255);
            if (world == null) return pixels;

            bool vanilla = string.Equals(world.Key, "vanilla", StringComparison.OrdinalIgnoreCase);
            double minLat = double.MaxValue, minLon = double.MaxValue;
            double maxLat = double.MinValue, maxLon = double.MinValue;
            if (vanilla)
            {
                foreach (var isl in ChartroomCatalog.VanillaIslands)
                {
                    if (!showSpoilers && isl.Secret) continue;
                    minLat = Math.Min(minLat, isl.Lat); maxLat = Math.Max(maxLat, isl.Lat);
                    minLon = Math.Min(minLon, isl.Lon); maxLon = Math.Max(maxLon, isl.Lon);
                }
            }
            // With no island box yet, a span of 5.0 is passed, which is above ChooseHeatmapLevel's
            // 3.5 threshold, so the coarsest level is picked.
            var level = ChooseHeatmapLevel(world.HeatmapLevels,
                minLat == double.MaxValue ? 5.0 : maxLat - minLat,
                minLon == double.MaxValue ? 5.0 : maxLon - minLon);
            var cells = ActiveCells(level, showSpoilers);
            if (level != null)
            {
                foreach (var cell in cells)
                {
                    double cLat = (cell.LatIndex + 0.5) * level.CellDegrees;
                    double cLon = (cell.LonIndex + 0.5) * level.CellDegrees;
                    minLat = Math.Min(minLat, cLat); maxLat = Math.Max(maxLat, cLat);
                    minLon = Math.Min(minLon, cLon); maxLon = Math.Max(maxLon, cLon);
                }
            }
            // Still MaxValue means there were neither islands nor cells to frame.
            if (minLat == double.MaxValue) return pixels;

            // World framing uses a 2.4-degree floor and a 14% margin.
            FitBounds(ref minLat, ref maxLat, ref minLon, ref maxLon, MinWorldSpanDeg, 0.14, (double)width / height);
            int padPx = 10;
            int innerW = width - padPx * 2, innerH = height - padPx * 2;
            double lonSpan = maxLon - minLon, latSpan = maxLat - minLat;
            Func<double, int> gx = lon => padPx + (int)Math.Round((lon - minLon) / lonSpan * innerW);
            Func<double, int> gy = lat => padPx + (int)Math.Round((lat - minLat) / latSpan * innerH);

            DrawGrid(pixels, width, height, padPx, minLat, maxLat, minLon, maxLon, gx, gy);
            DrawBaseIslands(pixels, width, height, world.Key, minLat, maxLat, minLon, maxLon, latSpan, innerH, gx, gy, showSpoilers, worldIslands);

            if (level != null && cells.Count > 0)
                DrawSmoothHeatmap(pixels, width, height, padPx, level.CellDegrees, cells, minLat, minLon, latSpan, lonSpan, innerW, innerH);

            return pixels;
        }

        /// <summary>
        /// Cells to draw: the regular cells always; spoiler cells are added only when spoilers are shown.
        /// </summary>
        private static List<ChartroomCatalog.HeatmapCell> ActiveCells(ChartroomCatalog.HeatmapLevel level, bool showSpoilers)
        {
            // A missing level yields an empty list, so callers can enumerate without a null check.
            if (level == null) return new List<ChartroomCatalog.HeatmapCell>();
            // Returns the level's own list; callers here only read it.
            if (!showSpoilers || level.SpoilerCells.Count == 0) return level.Cells;
            // A new list is built so that the level's own lists are never changed.
            var all = new List<ChartroomCatalog.HeatmapCell>(level.Cells.Count + level.SpoilerCells.Count);
            all.AddRange(level.Cells);
            all.AddRange(level.SpoilerCells);
            return all;
        }

        /// <summary>
        /// Keeps the box centre and raises each span to minSpan. It then multiplies both spans by 1
        /// + 2 × margin and grows the narrower axis until lon/lat equals aspect, so bounds only
        /// ever get larger. For example, lat 10–10.2 and lon 5–6 with minSpan 0.45, margin 0.18 and
        /// aspect 2 give spans 0.612 and 1.36. The ratio 2.22 exceeds 2, so spanLat becomes 0.68,
        /// giving lat 9.76–10.44 and lon 4.82–6.18.
        /// </summary>
        private static void FitBounds(ref double minLat, ref double maxLat, ref double minLon, ref double maxLon,
            double minSpan, double margin, double aspect)
        {
            double centreLat = (minLat + maxLat) * 0.5;
            double centreLon = (minLon + maxLon) * 0.5;
            double spanLat = Math.Max(minSpan, maxLat - minLat);
            double spanLon = Math.Max(minSpan, maxLon - minLon);
            spanLat *= 1.0 + margin * 2.0;
            spanLon *= 1.0 + margin * 2.0;
            if (spanLon / spanLat < aspect) spanLon = spanLat * aspect;
            else spanLat = spanLon / aspect;
            minLat = centreLat - spanLat * 0.5;
            maxLat = centreLat + spanLat * 0.5;
            minLon = centreLon - spanLon * 0.5;
            maxLon = centreLon + spanLon * 0.5;
        }

        /// <summary>
        /// Overwrites every pixel with full alpha, so the buffer is opaque before any blending.
        /// Colour shifts linearly from the first row to the last.
        /// </summary>
        private static void FillSeaGradient(byte[] pixels, int w, int h)
        {
            for (int y = 0; y < h; y++)
            {
                // depth runs from 0 to 1 down the rows; Max(1, h − 1) avoids a zero divisor when h
                // is 1.
                double depth = y / (double)Math.Max(1, h - 1);
                byte br = (byte)Math.Round(9 + 6 * depth);
                byte bg = (byte)Math.Round(24 + 14 * depth);
                byte bb = (byte)Math.Round(34 + 16 * depth);
                int rowStart = y * w * 4;
                for (int x = 0; x < w; x++)
                {
                    int i = rowStart + x * 4;
                    pixels[i] = br;
                    pixels[i + 1] = bg;
                    pixels[i + 2] = bb;
                    pixels[i + 3] = 255;
                }
            }
        }

        private static void DrawGrid(byte[] pixels, int w, int h, int padPx, double minLat, double maxLat,
            double minLon, double maxLon, Func<double, int> toX, Func<double, int> toY)
        {
            // One step serves both axes, chosen from the larger span. Lines fall on multiples of
            // the step; with minLat 9.76 and step 0.5, the first is at 10.0.
            double step = ChooseGridStep(Math.Max(maxLat - minLat, maxLon - minLon));
            double firstLat = Math.Ceiling(minLat / step) * step;
            for (double v = firstLat; v <= maxLat; v += step)
                DrawLine(pixels, w, h, padPx, toY(v), w - padPx, toY(v), 56, 86, 102, 75);
            double firstLon = Math.Ceiling(minLon / step) * step;
            for (double v = firstLon; v <= maxLon; v += step)
                DrawLine(pixels, w, h, toX(v), padPx, toX(v), h - padPx, 56, 86, 102, 75);
        }

        /// <summary>Fixed landmass polygons for any world (vanilla uses the full shape table).</summary>
        private static void DrawBaseIslands(byte[] pixels, int w, int h, string worldKey,
            double minLat, double maxLat, double minLon, double maxLon, double latSpan, int innerH,
            Func<double, int> toX, Func<double, int> toY, bool showSpoilers, IList<WorldIsland> worldIslands)
        {
            var xs = new List<int>(32);
            var ys = new List<int>(32);
            var nodes = new List<int>(16);
            // For vanilla, every shape in the table is drawn at its own position and worldIslands
            // is ignored. The 0.6-degree slack lets shapes centred just off the chart still show
            // their edges.
            if (string.Equals(worldKey, "vanilla", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var shape in VanillaIslandShapes.All)
                {
                    if (!showSpoilers && shape.Secret) continue;
                    if (shape.Lat < minLat - 0.6 || shape.Lat > maxLat + 0.6 ||
                        shape.Lon < minLon - 0.6 || shape.Lon > maxLon + 0.6) continue;
                    DrawIslandPolygon(pixels, w, h, shape.Lat, shape.Lon, shape.Ring, toX, toY, xs, ys, nodes);
                }
                return;
            }

            // Other worlds draw only the supplied islands. Each one reuses the vanilla shapes
            // indexed under its number, placed at its own coordinates.
            if (worldIslands == null || worldIslands.Count == 0) return;
            foreach (var isl in worldIslands)
            {
                if (!showSpoilers && isl.Secret) continue;
                if (isl.Lat < minLat - 0.6 || isl.Lat > maxLat + 0.6 ||
                    isl.Lon < minLon - 0.6 || isl.Lon > maxLon + 0.6) continue;
                if (!ShapesByIslandNumber.TryGetValue(isl.IslandNumber, out var shapes)) continue;
                foreach (var shape in shapes)
                    DrawIslandPolygon(pixels, w, h, isl.Lat, isl.Lon, shape.Ring, toX, toY, xs, ys, nodes);
            }
        }

        /// <summary>
        /// Shorthand for DrawBaseIslands with the vanilla key and no world islands.
        /// </summary>
        private static void DrawVanillaIslands(byte[] pixels, int w, int h, double minLat, double maxLat,
            double minLon, double maxLon, double latSpan, int innerH,
            Func<double, int> toX, Func<double, int> toY, bool showSpoilers)
        {
            DrawBaseIslands(pixels, w, h, "vanilla", minLat, maxLat, minLon, maxLon, latSpan, innerH, toX, toY, showSpoilers, null);
        }

        /// <summary>
        /// Fills one island polygon (scanline, even–odd rule) and outlines its border.
        /// Boundary points are the centre plus the (lon, lat) offsets stored in the ring.
        /// </summary>
        private static void DrawIslandPolygon(byte[] pixels, int w, int h, double centerLat, double centerLon,
            float[] ring, Func<double, int> toX, Func<double, int> toY, List<int> xs, List<int> ys, List<int> nodes)
        {
            // The ring holds interleaved (lon, lat) offset pairs; fewer than three points make no
            // polygon.
            int n = ring.Length / 2;
            if (n < 3) return;

            // xs, ys and nodes are scratch lists owned by the caller and reused for every polygon,
            // so each call must clear them first.
            xs.Clear(); ys.Clear();
            int minY = h, maxY = -1, minX = w, maxX = -1;
            for (int i = 0; i < n; i++)
            {
                int x = toX(centerLon + ring[i * 2]);
                int y = toY(centerLat + ring[i * 2 + 1]);
                xs.Add(x); ys.Add(y);
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }
            // Skips polygons whose pixel bounding box lies entirely off the image.
            if (maxX < 0 || minX >= w || maxY < 0 || minY >= h) return;

            // A polygon spanning at most 2 px on both axes is drawn as a radius-1 dot instead of
            // being filled.
            if (maxX - minX <= 2 && maxY - minY <= 2)
            {
                FillCircle(pixels, w, h, (minX + maxX) / 2, (minY + maxY) / 2, 1, 170, 176, 144, 240);
                return;
            }

            int y0 = Math.Max(0, minY), y1 = Math.Min(h - 1, maxY);
            for (int y = y0; y <= y1; y++)
            {
                nodes.Clear();
                int prev = n - 1;
                for (int i = 0; i < n; i++)
                {
                    int yi = ys[i], yp = ys[prev];
                    // Half-open test: a vertex on the scanline counts once, and horizontal edges
                    // (yi == yp) never pass, so the division below never has a zero divisor.
                    if (yi < y && yp >= y || yp < y && yi >= y)
                    {
                        // X where the edge crosses row y, found by linear interpolation between
                        // the edge's two endpoints.
                        int x = xs[i] + (int)Math.Round((double)(y - yi) * (xs[prev] - xs[i]) / (yp - yi));
                        nodes.Add(x);
                    }
                    prev = i;
                }
                // Sorted crossings are filled in pairs (even–odd rule), clipped to the image
                // width.
                nodes.Sort();
                for (int k = 0; k + 1 < nodes.Count; k += 2)
                {
                    int xStart = Math.Max(0, nodes[k]);
                    int xEnd = Math.Min(w - 1, nodes[k + 1]);
                    for (int x = xStart; x <= xEnd; x++)
                        BlendPixel(pixels, w, h, x, y, 148, 154, 122, 245);
                }
            }

            // The outline is drawn after the fill. The modulo closes the ring from the last point
            // back to the first.
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % n;
                DrawLine(pixels, w, h, xs[i], ys[i], xs[j], ys[j], 204, 212, 180, 210);
            }
        }

        /// <summary>Full-world backdrop of the vanilla world.</summary>
        public static byte[] RenderDefaultBoardChart(int width, int height)
        {
            // With the vanilla key, bounds come from the visible catalogue islands and spoilers
            // stay hidden.
            return RenderWorld(new ChartroomCatalog.WorldDetail {Key = "vanilla", Name = "Vanilla Sailwind"},
                width, height);
        }

        // ---------------------------------------------------------------------------
        // Smooth heatmap (Gaussian density)
        // ---------------------------------------------------------------------------

        private static void DrawSmoothHeatmap(byte[] pixels, int w, int h, int padPx, double cellDegrees,
            List<ChartroomCatalog.HeatmapCell> cells, double minLat, double minLon,
            double latSpan, double lonSpan, int innerW, int innerH)
        {
            // Density is gathered at half resolution, one bucket per 2×2 pixels, with at least
            // 32×24 buckets.
            int bucketCols = Math.Max(32, w / 2);
            int bucketRows = Math.Max(24, h / 2);
            var density = new float[bucketCols * bucketRows];

            // A cell's height is converted to bucket units: cell degrees to pixels by the latitude
            // scale, then halved, with a floor of 1.
            double cellDegCanvasY = Math.Max(1.0, cellDegrees / latSpan * innerH * 0.5);
            // Sigma is 0.85 of the cell height in buckets, clamped to 2.2–7, and reach is ceil(2.8
            // × sigma) capped at 18. For example, 0.1-degree cells with latSpan 2 and innerH 180
            // span 4.5 buckets, giving sigma 3.825, reach 11 and a 23×23 kernel.
            double sigmaC = Math.Max(2.2, Math.Min(7.0, cellDegCanvasY * 0.85));
            int reach = Math.Min(18, (int)Math.Ceiling(sigmaC * 2.8));
            int kSize = reach * 2 + 1;
            // An unnormalised Gaussian kernel, 1 at the centre, precomputed once for all cells.
            var kernel = new float[kSize * kSize];
            double inv2s2 = 1.0 / (2.0 * sigmaC * sigmaC);
            for (int dy = -reach; dy <= reach; dy++)
                for (int dx = -reach; dx <= reach; dx++)
                    kernel[(dy + reach) * kSize + (dx + reach)] = (float)Math.Exp(-(dx * dx + dy * dy) * inv2s2);

            float maxDensity = 0f;
            foreach (var cell in cells)
            {
                double cLon = (cell.LonIndex + 0.5) * cellDegrees;
                double cLat = (cell.LatIndex + 0.5) * cellDegrees;
                // Uses the same mapping as gx/gy before rounding, then halves it into bucket
                // coordinates.
                int bucketX = (int)Math.Round((padPx + (cLon - minLon) / lonSpan * innerW) * 0.5);
                int bucketY = (int)Math.Round((padPx + (cLat - minLat) / latSpan * innerH) * 0.5);
                // Cells too far outside for their kernel to touch the grid are skipped.
                if (bucketX < -reach || bucketY < -reach || bucketX >= bucketCols + reach || bucketY >= bucketRows + reach)
                    continue;
                float count = cell.Count;
                for (int dy = -reach; dy <= reach; dy++)
                {
                    int y = bucketY + dy;
                    if (y < 0 || y >= bucketRows) continue;
                    int krow = (dy + reach) * kSize + reach;
                    int drow = y * bucketCols;
                    for (int dx = -reach; dx <= reach; dx++)
                    {
                        int x = bucketX + dx;
                        if (x < 0 || x >= bucketCols) continue;
                        // Each cell adds its count times the kernel weight; the running maximum is
                        // kept for normalising.
                        float v = density[drow + x] + count * kernel[krow + dx];
                        density[drow + x] = v;
                        if (v > maxDensity) maxDensity = v;
                    }
                }
            }
            // A near-zero maximum means there is nothing worth drawing.
            if (maxDensity <= 0.0001f) return;

            // Log scaling keeps busy cells from washing out quiet ones. With a maximum of 100, a
            // bucket of 9 gets heat log 10 / log 101 ≈ 0.50.
            double logMax = Math.Log(1.0 + maxDensity);
            for (int y = padPx; y < h - padPx; y++)
            {
                // Each pixel reads the bucket at half its coordinates, clamped to the grid.
                int sy = Math.Min(bucketRows - 1, y / 2);
                int rowBase = sy * bucketCols;
                for (int x = padPx; x < w - padPx; x++)
                {
                    int sx = Math.Min(bucketCols - 1, x / 2);
                    float raw = density[rowBase + sx];
                    // Buckets under 4% of the maximum are left transparent, so faint kernel tails
                    // do not tint the whole sea.
                    if (raw < maxDensity * 0.04f) continue;
                    double heat = Math.Min(1.0, Math.Log(1.0 + raw) / logMax);
                    HeatColor(heat, out byte r, out byte g, out byte b);
                    // Opacity rises from 70 at heat 0 to 215 at heat 1.
                    byte a = (byte)Math.Round(Math.Min(215.0, 70.0 + 145.0 * heat));
                    BlendPixel(pixels, w, h, x, y, r, g, b, a);
                }
            }
        }

        /// <summary>
        /// A three-segment piecewise linear ramp over [0, 0.35), [0.35, 0.72) and [0.72, 1]. Each
        /// segment rescales t to u in 0..1 and blends between its endpoint colours.
        /// </summary>
        private static void HeatColor(double t, out byte r, out byte g, out byte b)
        {
            if (t < 0.35)
            {
                double u = t / 0.35;
                r = Lerp(0x40, 0x9A, u); g = Lerp(0x74, 0x4E, u); b = Lerp(0xE8, 0xE0, u);
            }
            else if (t < 0.72)
            {
                double u = (t - 0.35) / 0.37;
                r = Lerp(0x9A, 0xF0, u); g = Lerp(0x4E, 0x9A, u); b = Lerp(0xE0, 0x3A, u);
            }
            else
            {
                double u = (t - 0.72) / 0.28;
                r = Lerp(0xF0, 0xEE, u); g = Lerp(0x9A, 0x3E, u); b = Lerp(0x3A, 0x30, u);
            }
        }

        private static byte Lerp(int a, int b, double u)
        {
            // Rounded linear blend from a to b; u is expected in 0..1.
            return (byte)Math.Round(a + (b - a) * u);
        }

        private static List<ChartroomCatalog.CoursePlace> CollectRoutePlaces(ChartroomCatalog.CourseBoard board)
        {
            var places = new List<ChartroomCatalog.CoursePlace>();
            if (board.Start != null) places.Add(board.Start);
            places.AddRange(board.Checkpoints);
            if (board.Finish != null) places.Add(board.Finish);
            return places;
        }

        /// <summary>
        /// When the larger span is at most 3.5 degrees, the finest level (smallest CellDegrees) is
        /// picked; otherwise the coarsest. On equal sizes the earlier level wins, and null or empty
        /// input returns null.
        /// </summary>
        private static ChartroomCatalog.HeatmapLevel ChooseHeatmapLevel(
            List<ChartroomCatalog.HeatmapLevel> levels, double latSpan, double lonSpan)
        {
            if (levels == null || levels.Count == 0) return null;
            double focusSpan = Math.Max(latSpan, lonSpan);
            var best = levels[0];
            foreach (var lvl in levels)
            {
                if (focusSpan <= 3.5 && lvl.CellDegrees < best.CellDegrees) best = lvl;
                else if (focusSpan > 3.5 && lvl.CellDegrees > best.CellDegrees) best = lvl;
            }
            return best;
        }

        /// <summary>
        /// Grid spacing in degrees by span. A span of 1.36, for example, gets 0.5-degree lines.
        /// </summary>
        private static double ChooseGridStep(double span)
        {
            if (span <= 0.8) return 0.1;
            if (span <= 2.5) return 0.5;
            if (span <= 8.0) return 1.0;
            return 2.0;
        }

        /// <summary>
        /// Visits every pixel but blends only those within thickness of an edge.
        /// </summary>
        private static void DrawBorder(byte[] pixels, int w, int h, int thickness, byte r, byte g, byte b, byte a)
        {
            for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (x < thickness || x >= w - thickness || y < thickness || y >= h - thickness)
                    BlendPixel(pixels, w, h, x, y, r, g, b, a);
            }
        }

        /// <summary>
        /// Fills the disc dx² + dy² ≤ r², each pixel blended and clipped.
        /// </summary>
        private static void FillCircle(byte[] pixels, int w, int h, int cx, int cy, int radius, byte r, byte g, byte b, byte a)
        {
            int rr = radius * radius;
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx * dx + dy * dy <= rr)
                    BlendPixel(pixels, w, h, cx + dx, cy + dy, r, g, b, a);
            }
        }

        /// <summary>
        /// Draws the ring between (r − 1)² and r², about one pixel wide.
        /// </summary>
        private static void DrawCircle(byte[] pixels, int w, int h, int cx, int cy, int radius, byte r, byte g, byte b, byte a)
        {
            int rrOuter = radius * radius;
            int rrInner = Math.Max(0, (radius - 1) * (radius - 1));
            for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                int d = dx * dx + dy * dy;
                if (d <= rrOuter && d >= rrInner)
                    BlendPixel(pixels, w, h, cx + dx, cy + dy, r, g, b, a);
            }
        }

        /// <summary>
        /// Steps along the longer axis with integer interpolation, stamping a square brush of side
        /// 2 × half + 1. Thickness 1 gives single pixels; thickness 2 gives a 3×3 brush.
        /// </summary>
        private static void DrawThickLine(byte[] pixels, int w, int h, int x0, int y0, int x1, int y1,
            int thickness, byte r, byte g, byte b, byte a)
        {
            int steps = Math.Max(1, Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0)));
            int half = Math.Max(0, thickness / 2);
            for (int i = 0; i <= steps; i++)
            {
                int x = x0 + (x1 - x0) * i / steps;
                int y = y0 + (y1 - y0) * i / steps;
                for (int oy = -half; oy <= half; oy++)
                for (int ox = -half; ox <= half; ox++)
                    BlendPixel(pixels, w, h, x + ox, y + oy, r, g, b, a);
            }
        }

        private static void DrawLine(byte[] pixels, int w, int h, int x0, int y0, int x1, int y1,
            byte r, byte g, byte b, byte a)
        {
            DrawThickLine(pixels, w, h, x0, y0, x1, y1, 1, r, g, b, a);
        }

        /// <summary>
        /// The bounds check here is the only clipping the drawing helpers rely on.
        /// </summary>
        private static void BlendPixel(byte[] pixels, int w, int h, int x, int y, byte r, byte g, byte b, byte a)
        {
            if (x < 0 || x >= w || y < 0 || y >= h) return;
            int p = (y * w + x) * 4;
            // Full alpha writes the colour directly.
            if (a == 255)
            {
                pixels[p] = r; pixels[p + 1] = g; pixels[p + 2] = b; pixels[p + 3] = 255;
                return;
            }
            // Integer source-over blend with a result that is always opaque. For example, dst 20,
            // src 220 and a 75 give (16500 + 3600) / 255 = 78.
            int inv = 255 - a;
            pixels[p] = (byte)((r * a + pixels[p] * inv) / 255);
            pixels[p + 1] = (byte)((g * a + pixels[p + 1] * inv) / 255);
            pixels[p + 2] = (byte)((b * a + pixels[p + 2] * inv) / 255);
            pixels[p + 3] = 255;
        }
    }
}
