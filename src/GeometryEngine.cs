/*
 * Finds hole centers where a panel or a guide curve meets a frame brep, and cuts circular holes
 * into panels at those centers. AutomaticCenters intersects the panel with the frame, flattens the
 * contacts onto the panel plane, groups touching contacts, and passes the averaged outermost point
 * of each group, along panel.Up, to the panel as a seed. CurveFrameCenters returns the midpoints
 * of guide-curve runs inside a solid frame, or isolated crossings with an open frame. The gap
 * variant also slides each frame part that misses the guide onto it. BuildCut subtracts one cutter
 * per center from CreateCutter, using CutCurvedSurface for curved sheets, and checks every step
 * before handing the result to plan.Results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace TopNotch
{
    internal static class GeometryEngine
    {
        internal const double Tolerance = 0.001;

        /// <summary>
        /// Axis-aligned overlap test with each box grown by t on every side, so touching boxes
        /// count as meeting; e.g. a.Max.X = 1 and b.Min.X = 1.0005 meet when t = 0.001.
        /// </summary>
        internal static bool BoxesMeet(BoundingBox a, BoundingBox b, double t)
        {
            return a.Min.X <= b.Max.X + t && a.Max.X >= b.Min.X - t &&
                   a.Min.Y <= b.Max.Y + t && a.Max.Y >= b.Min.Y - t &&
                   a.Min.Z <= b.Max.Z + t && a.Max.Z >= b.Min.Z - t;
        }

        /// <summary>
        /// Linear scan: the first point kept in a cluster wins, and later points within tolerance
        /// of any kept point, or invalid points, are dropped.
        /// </summary>
        internal static void AddUnique(List<Point3d> points, Point3d p, double tolerance)
        {
            if (p.IsValid && !points.Any(q => p.DistanceTo(q) <= tolerance)) points.Add(p);
        }

        /// <summary>
        /// Gives the point's plane parameters as X and Y with Z = 0, which is the same frame as
        /// PlaneToPlane(plane, WorldXY), so these boxes can be compared with the curve boxes built
        /// from that transform.
        /// </summary>
        private static Point3d ProjectCoordinates(Plane plane, Point3d point)
        {
            plane.ClosestParameter(point, out double u, out double v);
            return new Point3d(u, v, 0.0);
        }

        /// <summary>
        /// Holds one flattened contact: either an owned projected Curve, or only a Point when Curve
        /// is null. Box is in plane-local coordinates and is used only for grouping.
        /// </summary>
        private sealed class ContactPiece : IDisposable
        {
            public Curve Curve;
            public Point3d Point;
            public BoundingBox Box;
            public void Dispose() { if (Curve != null) Curve.Dispose(); }
        }

        internal static List<Point3d> AutomaticCenters(PanelSpec panel, Brep frame, double radius, double tolerance)
        {
            var result = new List<Point3d>();
            // A tiny Up vector cannot order the points or give curve extremes, so the method
            // returns no centers; boxes that do not meet skip the costly intersection.
            if (panel.Up.IsTiny() || !BoxesMeet(panel.Original.GetBoundingBox(true), frame.GetBoundingBox(true), tolerance)) return result;

            Curve[] curves;
            Point3d[] points;
            bool intersected = Intersection.BrepBrep(panel.Original, frame, tolerance, out curves, out points);
            if (!intersected)
            {
                // Curves returned by a failed intersection are still disposed.
                if (curves != null) foreach (Curve curve in curves) curve.Dispose();
                return result;
            }
            List<ContactPiece> pieces = new List<ContactPiece>();
            try
            {
            if (curves != null)
            {
                foreach (Curve contact in curves)
                {
                    // Projecting onto the panel plane lets contacts at different depths in the
                    // panel compare in 2D. The projected curve stays in world coordinates for the
                    // candidate points, and the local copy exists only to get its box.
                    Curve projected = Curve.ProjectToPlane(contact, panel.Plane);
                    if (projected == null) continue;
                    Curve local = projected.DuplicateCurve();
                    local.Transform(Transform.PlaneToPlane(panel.Plane, Plane.WorldXY));
                    BoundingBox box = local.GetBoundingBox(true);
                    local.Dispose();
                    pieces.Add(new ContactPiece { Curve = projected, Box = box });
                }
            }
            if (points != null)
            {
                foreach (Point3d contact in points)
                {
                    Point3d local = ProjectCoordinates(panel.Plane, contact);
                    // Point contacts keep their world position on the plane plus a zero-size box
                    // at their local coordinates.
                    pieces.Add(new ContactPiece { Point = panel.Plane.ClosestPoint(contact), Box = new BoundingBox(local, local) });
                }
            }

            // Breadth-first grouping: group grows while it is walked, so a piece joins when its
            // box is within 2 × tolerance of any member's box, and chains of touching pieces form
            // one group.
            bool[] used = new bool[pieces.Count];
            for (int seed = 0; seed < pieces.Count; seed++)
            {
                if (used[seed]) continue;
                var group = new List<int> { seed };
                used[seed] = true;
                for (int g = 0; g < group.Count; g++)
                {
                    for (int i = 0; i < pieces.Count; i++)
                    {
                        if (!used[i] && BoxesMeet(pieces[group[g]].Box, pieces[i].Box, tolerance * 2.0))
                        {
                            used[i] = true;
                            group.Add(i);
                        }
                    }
                }

                var candidates = new List<Point3d>();
                foreach (int i in group)
                {
                    ContactPiece piece = pieces[i];
                    if (piece.Curve == null) { candidates.Add(piece.Point); continue; }
                    candidates.Add(piece.Curve.PointAtStart);
                    candidates.Add(piece.Curve.PointAtEnd);
                    // Local extremes along Up add bulges in the middle of a curve, not only its
                    // endpoints, as candidates for the outermost edge.
                    double[] extremes = piece.Curve.ExtremeParameters(panel.Up);
                    if (extremes != null) foreach (double t in extremes) candidates.Add(piece.Curve.PointAt(t));
                }
                if (candidates.Count == 0) continue;
                // Largest projection onto Up. For example, with Up = (0,0,1), tolerance 0.001 and
                // candidate Z values 5, 5.0015 and 3, outermost is 5.0015, so the points at 5 and
                // 5.0015 (within 0.002) are kept and the point at 3 is dropped.
                double outermost = candidates.Max(p => (p - Point3d.Origin) * panel.Up);
                var edgePoints = new List<Point3d>();
                foreach (Point3d p in candidates)
                {
                    double distance = outermost - (p - Point3d.Origin) * panel.Up;
                    // Merging near-duplicates keeps shared endpoints of adjacent curves from
                    // counting twice in the average.
                    if (distance <= tolerance * 2.0) AddUnique(edgePoints, p, tolerance * 2.0);
                }
                var seedCenter = new Point3d(
                    edgePoints.Average(p => p.X),
                    edgePoints.Average(p => p.Y),
                    edgePoints.Average(p => p.Z));
                // A center is kept only when the panel accepts the seed, and it is dropped if it
                // lies within 3 × tolerance of a center already found.
                if (panel.TryBoundaryCenter(seedCenter, true, radius, tolerance, out Point3d center)) AddUnique(result, center, tolerance * 3.0);
            }
            }
            finally
            {
                // Disposing the pieces frees the projected copies; the raw intersection curves are
                // freed on the next line.
                foreach (ContactPiece piece in pieces) piece.Dispose();
                if (curves != null) foreach (Curve curve in curves) curve.Dispose();
            }
            return result;
        }

        internal static List<Point3d> CurveFrameCenters(Curve guide, Brep frame, double tolerance)
        {
            var centers = new List<Point3d>();
            if (!BoxesMeet(guide.GetBoundingBox(true), frame.GetBoundingBox(true), tolerance)) return centers;
            Curve[] curves;
            Point3d[] points;
            bool intersected = Intersection.CurveBrep(guide, frame, tolerance, out curves, out points);
            try
            {
            if (!intersected) return centers;
            // An open frame has no inside, so only crossing points that lie away from every
            // overlap curve are returned.
            if (!frame.IsSolid)
            {
                if (points != null)
                {
                    foreach (Point3d point in points)
                    {
                        bool onInputCurve = false;
                        if (curves != null)
                        foreach (Curve contact in curves)
                        if (contact.ClosestPoint(point, out double contactT) &&
                            contact.PointAt(contactT).DistanceTo(point) <= tolerance * 2.0) onInputCurve = true;
                        if (!onInputCurve) AddUnique(centers, point, tolerance * 3.0);
                    }
                }
                return centers;
            }
            // Domain ends plus the guide parameters of every crossing and overlap-curve endpoint.
            // Once sorted, they split the guide into spans that each lie wholly inside or wholly
            // outside the frame.
            var parameters = new List<double> { guide.Domain.T0, guide.Domain.T1 };
            if (points != null) foreach (Point3d point in points) if (guide.ClosestPoint(point, out double t)) parameters.Add(t);
            if (curves != null) foreach (Curve curve in curves)
            {
                if (guide.ClosestPoint(curve.PointAtStart, out double t)) parameters.Add(t);
                if (guide.ClosestPoint(curve.PointAtEnd, out t)) parameters.Add(t);
            }
            parameters.Sort();
            var inside = new List<Interval>();
            for (int i = 0; i + 1 < parameters.Count; i++)
            {
                // Duplicate parameters would form zero-length spans, so those are skipped.
                if (parameters[i + 1] - parameters[i] <= 1e-12) continue;
                double mid = (parameters[i] + parameters[i + 1]) * 0.5;
                Point3d probe = guide.PointAt(mid);
                Point3d closest = frame.ClosestPoint(probe);
                // The span midpoint counts as inside when it is strictly inside or within
                // tolerance of the surface, which covers spans that run along the frame boundary.
                bool isInside = frame.IsPointInside(probe, tolerance, false) ||
                                (closest.IsValid && closest.DistanceTo(probe) <= tolerance);
                if (isInside)
                {
                    // A span that starts where the last inside run ends extends that run; e.g.
                    // [0,2] and [2,5] become [0,5].
                    if (inside.Count > 0 && Math.Abs(inside[inside.Count - 1].T1 - parameters[i]) <= 1e-12)
                        inside[inside.Count - 1] = new Interval(inside[inside.Count - 1].T0, parameters[i + 1]);
                    else
                        inside.Add(new Interval(parameters[i], parameters[i + 1]));
                }
            }
            foreach (Interval parameter in inside)
            {
                Curve trimmed = guide.Trim(parameter);
                // The center is the arc-length midpoint of each run longer than tolerance, which
                // can differ from the parameter midpoint.
                try { if (trimmed != null && trimmed.GetLength() > tolerance) AddUnique(centers, trimmed.PointAtNormalizedLength(0.5), tolerance * 3.0); }
                finally { if (trimmed != null) trimmed.Dispose(); }
            }
            return centers;
            }
            finally
            {
                if (curves != null) foreach (Curve curve in curves) curve.Dispose();
            }
        }

        internal static List<Point3d> CurveFrameCentersWithinGap(Curve guide, Brep frame, double maximumGap, double tolerance)
        {
            // A gap no wider than tolerance is the same as direct contact, so the plain search is
            // used.
            if (maximumGap <= tolerance) return CurveFrameCenters(guide, frame, tolerance);
            var centers = new List<Point3d>();
            if (!BoxesMeet(guide.GetBoundingBox(true), frame.GetBoundingBox(true), maximumGap + tolerance)) return centers;
            // Each connected part is handled on its own, so a part touching the guide does not
            // hide gap matches on other parts.
            Brep[] parts = frame.GetConnectedComponents();
            // A copy is used here so the finally block never disposes the caller's frame.
            if (parts == null || parts.Length == 0) parts = new[] { frame.DuplicateBrep() };
            try
            {
                foreach (Brep part in parts)
                {
                    var direct = CurveFrameCenters(guide, part, tolerance);
                    if (direct.Count > 0) { foreach (var c in direct) AddUnique(centers, c, tolerance * 3.0); continue; }
                    // Only a closest pair within maximumGap + tolerance is considered; otherwise
                    // the part is skipped.
                    if (!guide.ClosestPoints(new GeometryBase[] { part }, out Point3d guidePoint, out Point3d partPoint, out _,
                        maximumGap + tolerance)) continue;
                    double gap = guidePoint.DistanceTo(partPoint);
                    if (gap <= tolerance || gap > maximumGap + tolerance) continue;
                    Brep shifted = part.DuplicateBrep();
                    try
                    {
                        // The copy is moved by the gap vector so its nearest point lands on the
                        // guide; e.g. a part 3 units below the guide with maximumGap 5 is lifted 3
                        // units and then searched as if it touched.
                        shifted.Transform(Transform.Translation(guidePoint - partPoint));
                        foreach (Point3d center in CurveFrameCenters(guide, shifted, tolerance))
                        {
                            Point3d source = part.ClosestPoint(center);
                            // Centers found on the moved copy are kept only if the unmoved part
                            // lies within the allowed gap of them.
                            if (source.IsValid && source.DistanceTo(center) <= maximumGap + tolerance) AddUnique(centers, center, tolerance * 3.0);
                        }
                    }
                    finally { if (shifted != null) shifted.Dispose(); }
                }
            }
            finally { foreach (Brep part in parts) part.Dispose(); }
            return centers;
        }

        /// <summary>
        /// Volume for solids and area otherwise, NaN when mass properties fail; Abs keeps
        /// inward-oriented solids positive.
        /// </summary>
        internal static double Measure(Brep brep)
        {
            if (brep.IsSolid)
            {
                using (VolumeMassProperties v = VolumeMassProperties.Compute(brep)) return v == null ? double.NaN : Math.Abs(v.Volume);
            }
            using (AreaMassProperties a = AreaMassProperties.Compute(brep)) return a == null ? double.NaN : a.Area;
        }

        internal static void BuildCut(CutPlan plan, double radius, double tolerance)
        {
            List<Brep> pieces = new List<Brep> { plan.Panel.Original.DuplicateBrep() };
            try
            {
            // An inward-facing solid is flipped so the boolean difference treats its inside as
            // material.
            if (pieces[0].IsSolid && pieces[0].SolidOrientation == BrepSolidOrientation.Inward) pieces[0].Flip();
            foreach (Point3d center in plan.Centers)
            {
                // Measured before every hole so each hole on its own must remove material.
                double before = pieces.Sum(b => Measure(b));
                var next = new List<Brep>();
                Brep cutter = CreateCutter(plan.Panel, center, radius, tolerance);
                try
                {
                    foreach (Brep piece in pieces)
                    {
                        // Solids use a boolean difference with a cylinder, curved sheets split and
                        // keep the outside pieces, and flat sheets take a planar difference with a
                        // disk.
                        Brep[] parts = plan.Panel.IsSolid ? Brep.CreateBooleanDifference(piece, cutter, tolerance) :
                                        plan.Panel.IsCurved ? CutCurvedSurface(piece, cutter, tolerance) :
                                        Brep.CreatePlanarDifference(piece, cutter, plan.Panel.Plane, tolerance);
                        if (parts == null || parts.Length == 0) throw new InvalidOperationException(
                            "切割失败或孔会移除整张板；该侧板保持原样。");
                        next.AddRange(parts);
                    }
                    if (next.Any(b => !b.IsValid || (plan.Panel.IsSolid && !b.IsSolid)))
                        throw new InvalidOperationException("切割结果无效；该侧板保持原样。");
                    double after = next.Sum(b => Measure(b));
                    // Smallest removal that counts. With tolerance 0.001 on a sheet of area 10000:
                    // max(1e-7, 1e-6) = 1e-6.
                    double minimum = Math.Max(Math.Abs(before) * 1e-11, Math.Pow(tolerance, plan.Panel.IsSolid ? 3 : 2));
                    // A NaN on either side makes the comparison fail, so a measurement failure is
                    // rejected too.
                    if (double.IsNaN(after) || !(after < before - minimum))
                        throw new InvalidOperationException("孔没有实际切到板材；该侧板保持原样。");
                }
                catch { foreach (Brep b in next) b.Dispose(); throw; }
                finally { if (cutter != null) cutter.Dispose(); }
                // The old pieces are freed only after the hole succeeds; if it fails, the
                // exception leaves them for the outer finally.
                foreach (Brep old in pieces) old.Dispose();
                pieces = next;
            }
            // Checked after all holes, so a panel split into several parts is rejected as a whole.
            if (pieces.Count > 1) throw new InvalidOperationException("孔将板材切成多个独立部分；请减小半径或调整孔位。");
            plan.Results.AddRange(pieces);
            // Clearing hands ownership to plan.Results so the finally block does not dispose the
            // results.
            pieces.Clear();
            }
            finally { foreach (Brep p in pieces) p.Dispose(); }
        }

        /// <summary>Returns a planar disk for flat surface panels; otherwise a capped
        /// cylinder that passes through the whole panel.</summary>
        internal static Brep CreateCutter(PanelSpec panel, Point3d center, double radius, double tolerance, bool cylinderOnly = false)
        {
            Plane axisPlane = panel.HolePlane(center);
            // A flat surface panel gets a planar disk in the hole plane for
            // CreatePlanarDifference.
            if (!cylinderOnly && !panel.IsSolid && !panel.IsCurved)
            {
                var disc = new Circle(axisPlane, radius).ToNurbsCurve();
                try
                {
                    Brep[] caps = Brep.CreatePlanarBreps(disc, tolerance);
                    if (caps == null || caps.Length != 1) throw new InvalidOperationException("无法创建切割圆。");
                    return caps[0];
                }
                finally { if (disc != null) disc.Dispose(); }
            }
            // Projects the panel's bounding-box corners onto the hole axis to find how far the
            // panel reaches on each side of the center.
            double minimumAlongAxis = double.MaxValue;
            double maximumAlongAxis = double.MinValue;
            BoundingBox bounds = panel.Original.GetBoundingBox(true);
            foreach (Point3d corner in bounds.GetCorners())
            {
                double value = (corner - center) * axisPlane.Normal;
                minimumAlongAxis = Math.Min(minimumAlongAxis, value);
                maximumAlongAxis = Math.Max(maximumAlongAxis, value);
            }
            // Each end extends past the panel by max(2 × radius, 20 × tolerance); e.g. radius 5
            // gives 10 at each end, so the height is the panel span plus 20.
            double extension = Math.Max(radius * 2.0, tolerance * 20.0);
            // Moves the base circle below the lowest corner so the capped cylinder passes through
            // the whole panel.
            axisPlane.Origin = center + axisPlane.Normal * (minimumAlongAxis - extension);
            Brep cylinder = new Cylinder(new Circle(axisPlane, radius),
                maximumAlongAxis - minimumAlongAxis + extension * 2.0).ToBrep(true, true);
            if (cylinder == null) throw new InvalidOperationException("无法创建贯穿切割柱体。");
            return cylinder;
        }

        /// <summary>Returns only the split surface pieces that lie outside the cutter.
        /// Split side order is not trusted; sample points on each piece decide.</summary>
        internal static Brep[] CutCurvedSurface(Brep surface, Brep cutter, double tolerance, bool fragment = false)
        {
            Brep[] split = surface.Split(cutter, tolerance);
            if (split == null || split.Length < 2)
            {
                // In fragment mode an unsplit surface, or a single piece, is still classified
                // instead of rejected.
                if (fragment)
                {
                    if (split == null || split.Length == 0) split = new[] { surface.DuplicateBrep() };
                }
                else
                {
                    if (split != null) foreach (Brep b in split) b.Dispose();
                    throw new InvalidOperationException("曲面与切割圆柱未形成有效分割；原板保持原样。");
                }
            }
            var kept = new List<Brep>();
            try
            {
                foreach (Brep part in split)
                {
                    if (!ClassifySurfacePiece(part, cutter, tolerance)) kept.Add(part);
                }
            }
            catch { foreach (Brep b in split) b.Dispose(); throw; }
            // Pieces inside the cutter are freed; the caller owns the returned pieces.
            foreach (Brep b in split) if (!kept.Contains(b)) b.Dispose();
            return kept.ToArray();
        }

        /// <summary>
        /// Returns true when the piece lies inside the cutter. It samples a 17 × 17 grid of cell
        /// centers over each face's outer-loop parameter bounds, and the first sample on the face
        /// interior farther than 4 × tolerance from the cutter surface decides, since samples near
        /// the cut edge are ambiguous. It throws when no sample qualifies.
        /// </summary>
        private static bool ClassifySurfacePiece(Brep piece, Brep cutter, double tolerance)
        {
            foreach (BrepFace face in piece.Faces)
            {
                BoundingBox bounds = BoundingBox.Empty;
                // Trim boxes are in the face's parameter space, so X and Y here are u and v.
                foreach (BrepTrim trim in face.OuterLoop.Trims) bounds.Union(trim.GetBoundingBox(true));
                if (!bounds.IsValid) continue;
                for (int i = 0; i < 17; i++)
                {
                    for (int j = 0; j < 17; j++)
                    {
                        double u = bounds.Min.X + (bounds.Max.X - bounds.Min.X) * ((i + 0.5) / 17.0);
                        double v = bounds.Min.Y + (bounds.Max.Y - bounds.Min.Y) * ((j + 0.5) / 17.0);
                        if (face.IsPointOnFace(u, v, tolerance) != PointFaceRelation.Interior) continue;
                        Point3d p = face.PointAt(u, v);
                        Point3d closest = cutter.ClosestPoint(p);
                        if (closest.IsValid && !(closest.DistanceTo(p) <= tolerance * 4.0))
                            return cutter.IsPointInside(p, tolerance, true);
                    }
                }
            }
            throw new InvalidOperationException("不能可靠判断曲面切割片；原板保持原样。");
        }
    }
}
