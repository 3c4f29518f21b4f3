// Stand-in for the CAD host's API: what single sheets are made with. Faces merge when
// coplanar, or when two untrimmed B-splines share a whole edge; faces split along curves mapped into (u,v).
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Polygonize;
using NetTopologySuite.Precision;

namespace Rhino.Geometry
{
    public partial class Brep
    {
        /// <summary>Replaces faces that lie in one plane and together make one region by a single plane face.</summary>
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance)
        {
            bool merged = false;
            for (bool again = true; again;)
            {
                again = false;
                for (int i = 0; i < FaceList.Count && !again; i++)
                    for (int j = i + 1; j < FaceList.Count && !again; j++)
                    {
                        BrepFace a = FaceList[i], b = FaceList[j];
                        if (!a.TryGetPlane(out var pa, tolerance) || !b.TryGetPlane(out var pb, tolerance) || 1 - Math.Abs(pa.Normal * pb.Normal) > Math.Max(angleTolerance, 1e-12) || Math.Abs(pa.DistanceTo(pb.Origin)) > tolerance) continue;
                        // Both regions in a's plane, on a fine grid so that a shared side coincides exactly.
                        var reducer = new GeometryPrecisionReducer(new PrecisionModel(1e9));
                        Polygon InPlane(BrepFace f) => (Polygon)reducer.Reduce(Factory.CreatePolygon(Ring(f, (LinearRing)f.Region.ExteriorRing, pa), f.Region.InteriorRings.Select(r => Ring(f, (LinearRing)r, pa)).ToArray()));
                        var union = InPlane(a).Union(InPlane(b)) as Polygon; if (union == null) continue;
                        var e = union.EnvelopeInternal; bool reversed = a.Reversed;
                        FaceList.Remove(b); FaceList.Remove(a); Changed();
                        AddFace(new PlaneSurface(pa, new Interval(e.MinX, e.MaxX), new Interval(e.MinY, e.MaxY)), union, reversed);
                        merged = again = true;
                    }
            }
            return merged;
        }
        static LinearRing Ring(BrepFace f, LinearRing ring, Plane plane) => Factory.CreateLinearRing(ring.Coordinates.Select(c => { plane.ClosestParameter(f.PointAt(c.X, c.Y), out double u, out double v); return new Coordinate(u, v); }).ToArray());

        public Curve[] DuplicateNakedEdgeCurves(bool outer, bool inner) =>
            Topo.Edges.Where(e => e.Valence == EdgeAdjacency.Naked && (e.TrimList[0].Loop.LoopType == BrepLoopType.Outer ? outer : inner)).Select(e => e.DuplicateCurve()).ToArray();

        /// <summary>Two untrimmed B-spline faces that share a whole edge: one B-spline with a knot at the seam that reproduces both.</summary>
        public static Brep MergeSurfaces(Brep brep0, Brep brep1, double tolerance, double angleToleranceRadians, Point2d point0, Point2d point1, double roundness, bool smooth)
        {
            if (!brep0.IsSurface || !brep1.IsSurface) return null;
            NurbsSurface a0, b0;
            try { a0 = brep0.FaceList[0].Surface.ToNurbsSurface(); b0 = brep1.FaceList[0].Surface.ToNurbsSurface(); } catch (NotSupportedException) { return null; }
            foreach (var a in a0.Orientations()) foreach (var b in b0.Orientations())
                {
                    var merged = NurbsSurface.Concatenate(a, b, tolerance);
                    if (merged != null) { var r = FromSurface(merged); r.Tolerance = brep0.Tolerance; return r; }
                }
            return null;
        }

        /// <summary>A least-squares plane through the points and curves, trimmed by the closed outline when one is given, else covering them.</summary>
        public static Brep CreatePatch(IEnumerable<GeometryBase> geometry, Surface startingSurface, int uSpans, int vSpans, bool trim, bool tangency, double pointSpacing, double flexibility, double surfacePull, bool[] fixEdges, double tolerance)
        {
            var items = geometry.ToList(); var points = new List<Point3d>();
            foreach (var g in items) { if (g is Point p) points.Add(p.Location); else if (g is Curve c) points.AddRange(c.Polygon(tolerance)); }
            if (points.Count < 3) return null;
            var plane = LeastSquaresPlane(points); if (!plane.IsValid) return null;
            var outline = trim ? items.OfType<Curve>().FirstOrDefault(c => c.IsClosed) : null;
            Polygon region;
            if (outline != null) region = Factory.CreatePolygon(outline.Polygon(tolerance).Select(q => { plane.ClosestParameter(q, out double u, out double v); return new Coordinate(u, v); }).ToArray());
            else
            {
                var uv = points.Select(q => { plane.ClosestParameter(q, out double u, out double v); return (u, v); }).ToList();
                region = Rectangle(new Interval(uv.Min(x => x.u), uv.Max(x => x.u)), new Interval(uv.Min(x => x.v), uv.Max(x => x.v)));
            }
            if (!region.IsValid) region = Polygons(region.Buffer(0)).OrderBy(x => -x.Area).FirstOrDefault(); if (region == null) return null;
            var e = region.EnvelopeInternal; var b = new Brep { Tolerance = tolerance };
            b.AddFace(new PlaneSurface(plane, new Interval(e.MinX, e.MaxX), new Interval(e.MinY, e.MaxY)), region); return b;
        }
        /// <summary>The plane through the centroid normal to the direction in which the points spread least (Jacobi on their covariance).</summary>
        static Plane LeastSquaresPlane(List<Point3d> pts)
        {
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z)); var m = new double[3, 3]; var v = new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            foreach (var p in pts) { double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) m[i, j] += d[i] * d[j]; }
            for (int sweep = 0; sweep < 50; sweep++)
                for (int p = 0; p < 2; p++) for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(m[p, q]) < 1e-300) continue;
                        double theta = (m[q, q] - m[p, p]) / (2 * m[p, q]), t = Math.Sign(theta == 0 ? 1 : theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1)), cs = 1 / Math.Sqrt(t * t + 1), sn = t * cs;
                        for (int k = 0; k < 3; k++) { double mkp = m[k, p], mkq = m[k, q]; m[k, p] = cs * mkp - sn * mkq; m[k, q] = sn * mkp + cs * mkq; }
                        for (int k = 0; k < 3; k++) { double mpk = m[p, k], mqk = m[q, k]; m[p, k] = cs * mpk - sn * mqk; m[q, k] = sn * mpk + cs * mqk; }
                        for (int k = 0; k < 3; k++) { double vkp = v[k, p], vkq = v[k, q]; v[k, p] = cs * vkp - sn * vkq; v[k, q] = sn * vkp + cs * vkq; }
                    }
            int least = Enumerable.Range(0, 3).OrderBy(i => m[i, i]).First();
            return new Plane(c, new Vector3d(v[0, least], v[1, least], v[2, least]));
        }
    }

    public partial class BrepFace
    {
        /// <summary>Splits the face along curves mapped into its (u,v): a closed curve cuts out its inside, an open one cuts as a chord. Null when nothing is split.</summary>
        public Brep Split(IEnumerable<Curve> curves, double tolerance)
        {
            double reach = UvTolerance(Domain(0).Mid, Domain(1).Mid, tolerance) * 10; var lines = new List<NetTopologySuite.Geometries.Geometry> { Region.Boundary };
            foreach (var c in curves)
            {
                var pts = c.Polygon(tolerance); if (pts.Count < 2) continue;
                var uv = new List<Coordinate> { Uv(pts[0]) }; for (int i = 1; i < pts.Count; i++) ToUv(pts[i - 1], uv[uv.Count - 1], pts[i], Uv(pts[i]), tolerance, uv, 0);
                // An open curve is lengthened a little at both ends, so that a chord that ends on the boundary crosses it.
                if (!c.IsClosed) { uv.Insert(0, Along(uv[1], uv[0], reach)); uv.Add(Along(uv[uv.Count - 2], uv[uv.Count - 1], reach)); }
                lines.Add(Brep.Factory.CreateLineString(uv.ToArray()));
            }
            var polygonizer = new Polygonizer(); polygonizer.Add(Brep.Factory.BuildGeometry(lines).Union());
            var pieces = polygonizer.GetPolygons().OfType<Polygon>().Where(p => p.Area > 0 && Region.Contains(p.InteriorPoint)).ToList();
            if (pieces.Count < 2) return null;
            var b = new Brep { Tolerance = Brep.Tolerance }; foreach (var p in pieces) b.AddFace((Surface)Surface.Duplicate(), p, Reversed); return b;
        }
        Coordinate Uv(Point3d p) { Surface.Invert(p, out double u, out double v); return new Coordinate(u, v); }
        /// <summary>Adds the segment a-b in (u,v) after ua, halved until the surface at each piece's (u,v) middle lies within tolerance of the 3-D middle's image.</summary>
        void ToUv(Point3d a, Coordinate ua, Point3d b, Coordinate ub, double tolerance, List<Coordinate> uv, int depth)
        {
            var m = a + (b - a) / 2; var um = Uv(m);
            if (depth < 12 && PointAt((ua.X + ub.X) / 2, (ua.Y + ub.Y) / 2).DistanceTo(PointAt(um.X, um.Y)) > tolerance) { ToUv(a, ua, m, um, tolerance, uv, depth + 1); ToUv(m, um, b, ub, tolerance, uv, depth + 1); }
            else uv.Add(ub);
        }
        static Coordinate Along(Coordinate from, Coordinate to, double reach) { double dx = to.X - from.X, dy = to.Y - from.Y, l = Math.Sqrt(dx * dx + dy * dy); return l == 0 ? to.Copy() : new Coordinate(to.X + dx / l * reach, to.Y + dy / l * reach); }
    }

    public abstract partial class Curve
    {
        /// <summary>The curve moved across a face by distance, at right angles to it within the surface (positive: the surface normal × the tangent).</summary>
        public Curve[] OffsetOnSurface(BrepFace face, double distance, double fittingTolerance)
        {
            var points = new List<Point3d>();
            foreach (var t in Samples())
            {
                var p = PointAt(t); face.Surface.ClosestPoint(p, out double u, out double v); var dir = Vector3d.CrossProduct(face.NormalAt(u, v), TangentAt(t));
                if (!dir.Unitize()) return null;
                var q = p + dir * distance; face.Surface.Invert(q, out u, out v); points.Add(face.PointAt(u, v));
            }
            return new Curve[] { NurbsCurve.FromPolyline(points) };
        }
        /// <summary>The curve's points carried to their nearest points on the face; null when one falls off it.</summary>
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance)
        {
            bool off = false;
            Point3d Pull(double t) { face.Surface.ClosestPoint(curve.PointAt(t), out double u, out double v); off |= face.IsPointOnFace(u, v, tolerance) == PointFaceRelation.Exterior; return face.PointAt(u, v); }
            // Each span is halved until the pulled point at its middle lies within tolerance of the chord.
            void Span(double t0, Point3d a, double t1, Point3d b, List<Point3d> to, int depth)
            {
                double tm = (t0 + t1) / 2; var m = Pull(tm);
                if (depth < 12 && m.DistanceTo(a + (b - a) / 2) > tolerance) { Span(t0, a, tm, m, to, depth + 1); Span(tm, m, t1, b, to, depth + 1); }
                else to.Add(b);
            }
            var ts = curve.Samples().ToList(); var points = new List<Point3d> { Pull(ts[0]) };
            for (int i = 1; i < ts.Count; i++) Span(ts[i - 1], points[points.Count - 1], ts[i], Pull(ts[i]), points, 0);
            return off ? null : new Curve[] { NurbsCurve.FromPolyline(points) };
        }
    }

    public sealed partial class NurbsSurface
    {
        public bool EpsilonEquals(NurbsSurface other, double epsilon)
        {
            if (other == null || pu != other.pu || pv != other.pv || ku.Length != other.ku.Length || kv.Length != other.kv.Length || cv.GetLength(0) != other.cv.GetLength(0) || cv.GetLength(1) != other.cv.GetLength(1)) return false;
            return ku.Zip(other.ku, (x, y) => Math.Abs(x - y) <= epsilon).All(b => b) && kv.Zip(other.kv, (x, y) => Math.Abs(x - y) <= epsilon).All(b => b) &&
                cv.Cast<Point3d>().Zip(other.cv.Cast<Point3d>(), (x, y) => x.DistanceTo(y) <= epsilon).All(b => b);
        }
        /// <summary>The same surface with its directions swapped or reversed: the eight ways to lay out its grid.</summary>
        internal IEnumerable<NurbsSurface> Orientations()
        {
            foreach (bool swap in new[] { false, true }) foreach (bool ru in new[] { false, true }) foreach (bool rv in new[] { false, true })
                    {
                        var s = swap ? Create(kv, ku, pv, pu, Transpose(cv)) : this;
                        int n = s.cv.GetLength(0), m = s.cv.GetLength(1); var g = new Point3d[n, m];
                        for (int i = 0; i < n; i++) for (int j = 0; j < m; j++) g[i, j] = s.cv[ru ? n - 1 - i : i, rv ? m - 1 - j : j];
                        yield return Create(ru ? Flip(s.ku) : s.ku, rv ? Flip(s.kv) : s.kv, s.pu, s.pv, g);
                    }
        }
        static Point3d[,] Transpose(Point3d[,] a) { var t = new Point3d[a.GetLength(1), a.GetLength(0)]; for (int i = 0; i < a.GetLength(0); i++) for (int j = 0; j < a.GetLength(1); j++) t[j, i] = a[i, j]; return t; }
        static double[] Flip(double[] k) => Enumerable.Reverse(k).Select(x => k[0] + k[k.Length - 1] - x).ToArray();
        /// <summary>a then b along u, when a's last row of control points is b's first and their v knots agree up to scale.</summary>
        internal static NurbsSurface Concatenate(NurbsSurface a, NurbsSurface b, double tolerance)
        {
            int na = a.cv.GetLength(0), nb = b.cv.GetLength(0), m = a.cv.GetLength(1), p = a.pu;
            if (a.pu != b.pu || a.pv != b.pv || m != b.cv.GetLength(1) || a.kv.Length != b.kv.Length) return null;
            for (int j = 0; j < m; j++) if (a.cv[na - 1, j].DistanceTo(b.cv[0, j]) > tolerance) return null;
            double Norm(double[] k, int i) => (k[i] - k[0]) / (k[k.Length - 1] - k[0]);
            for (int i = 0; i < a.kv.Length; i++) if (Math.Abs(Norm(a.kv, i) - Norm(b.kv, i)) > 1e-9) return null;
            double end = a.ku[a.ku.Length - 1], shift = end - b.ku[0];
            var ku = a.ku.Take(a.ku.Length - 1).Concat(b.ku.Skip(p + 1).Select(x => x + shift)).ToArray();
            var g = new Point3d[na + nb - 1, m];
            for (int j = 0; j < m; j++) { for (int i = 0; i < na; i++) g[i, j] = a.cv[i, j]; for (int i = 1; i < nb; i++) g[na - 1 + i, j] = b.cv[i, j]; }
            return Create(ku, (double[])a.kv.Clone(), p, a.pv, g);
        }
    }
}
