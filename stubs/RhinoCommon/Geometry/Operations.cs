// Stand-in for the CAD host's API: making and cutting breps. Regions are cut in a face's
// (u,v) domain with NetTopologySuite; what a cutter covers is mapped into that domain point by point.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace Rhino.Geometry
{
    /// <summary>A profile curve swept along a vector: the side of a cylinder, or a wall of a prism.</summary>
    sealed class ExtrusionSurface : Surface
    {
        readonly Curve profile; Vector3d direction; readonly double height;
        internal ExtrusionSurface(Curve profile, Vector3d direction) { this.profile = profile; this.direction = direction; height = direction.Length; this.direction.Unitize(); }
        internal Curve Profile => profile;
        internal Vector3d Direction => direction;
        public override Interval Domain(int d) => d == 0 ? profile.Domain : new Interval(0, height);
        public override Point3d PointAt(double u, double v) => profile.PointAt(u) + direction * v;
        internal override void Evaluate(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv)
        {
            p = PointAt(u, v); var d = profile.Domain; double h = d.Length * 1e-7, a = Math.Max(d.Min, u - h), b = Math.Min(d.Max, u + h);
            du = (profile.PointAt(b) - profile.PointAt(a)) / (b - a); dv = direction;
        }
        internal override double[] Breaks(int d) => d == 0 ? profile.Breaks() : new[] { 0, height };
        internal override IEnumerable<Point3d> ShapePoints() => profile.Samples().Select(profile.PointAt).SelectMany(p => new[] { p, p + direction * height });
        public override bool Transform(Transform xform) { var o = profile.PointAtStart; var e = o + direction * height; o.Transform(xform); e.Transform(xform); profile.Transform(xform); direction = e - o; direction.Unitize(); return true; }
        public override GeometryBase Duplicate() => new ExtrusionSurface(profile.DuplicateCurve(), direction * height);
    }

    public partial class Brep
    {
        /// <summary>Closed planar curves: nested ones make faces with holes (even-odd nesting).</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops.Select(c => c.Polygon(tolerance)).Where(p => p.Count > 3).ToList(); if (loops.Count == 0) return null;
            var all = loops.SelectMany(p => p).ToList(); var c0 = inputLoops.First() as NurbsCurve;
            Plane plane = c0?.Circle?.Plane ?? FitPlane(all); if (!plane.IsValid || all.Any(p => Math.Abs(plane.DistanceTo(p)) > tolerance)) return null;
            var rings = loops.Select(p => Factory.CreatePolygon(p.Select(q => { plane.ClosestParameter(q, out double u, out double v); return new Coordinate(u, v); }).ToArray())).OrderByDescending(r => r.Area).ToList();
            var faces = new List<Polygon>();
            foreach (var r in rings)
            {
                int depth = rings.Count(o => o != r && o.Area > r.Area && o.Contains(r.InteriorPoint));
                if (depth % 2 == 0) faces.Add(r);
                else { int i = faces.FindLastIndex(f => f.Contains(r.InteriorPoint)); if (i >= 0) faces[i] = (Polygon)faces[i].Difference(r); }
            }
            return faces.Select(f => { var b = new Brep { Tolerance = tolerance }; var e = f.EnvelopeInternal; b.AddFace(new PlaneSurface(plane, new Interval(e.MinX, e.MaxX), new Interval(e.MinY, e.MaxY)), f); return b; }).ToArray();
        }
        static Plane FitPlane(List<Point3d> pts)
        {
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z)); var n = Vector3d.Zero;
            for (int i = 0; i + 1 < pts.Count; i++) n += Vector3d.CrossProduct(pts[i] - c, pts[i + 1] - c);
            return n.Unitize() ? new Plane(c, n) : Plane.Unset;
        }

        /// <summary>The part of each face of b0 that b1 does not cover, mapped into the face's (u,v); one brep a connected piece.</summary>
        public static Brep[] CreatePlanarDifference(Brep b0, Brep b1, Plane plane, double tolerance)
        {
            var result = new List<Brep>();
            foreach (var f in b0.FaceList)
            {
                var left = f.Region.Difference(Cover(f, b1));
                foreach (var piece in Polygons(left)) { var b = new Brep { Tolerance = b0.Tolerance }; b.AddFace((Surface)f.Surface.Duplicate(), piece, f.Reversed); result.Add(b); }
            }
            return result.ToArray();
        }
        /// <summary>The faces of a cutter mapped into face f's (u,v), as one geometry.</summary>
        internal static NetTopologySuite.Geometries.Geometry Cover(BrepFace f, Brep cutter)
        {
            NetTopologySuite.Geometries.Geometry cover = Factory.CreatePolygon();
            foreach (var c in cutter.FaceList)
            {
                LinearRing Map(LinearRing ring) => Factory.CreateLinearRing(ring.Coordinates.Select(q => { f.Surface.Invert(c.PointAt(q.X, q.Y), out double u, out double v); return new Coordinate(u, v); }).ToArray());
                var mapped = Factory.CreatePolygon(Map((LinearRing)c.Region.ExteriorRing), c.Region.InteriorRings.Select(r => Map((LinearRing)r)).ToArray());
                cover = cover.Union(mapped.IsValid ? mapped : mapped.Buffer(0));
            }
            return cover;
        }
        internal static IEnumerable<Polygon> Polygons(NetTopologySuite.Geometries.Geometry g) =>
            Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).OfType<Polygon>().Where(p => !p.IsEmpty && p.Area > 0);

        /// <summary>A prism cut along its axis by a cylinder (the slab panels): the profile loses the circle, caps and walls are made again. Null otherwise.</summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance)
        {
            var side = secondBrep.FaceList.Select(f => f.Surface).OfType<ExtrusionSurface>().FirstOrDefault(s => s.Profile is NurbsCurve n && n.Circle != null);
            if (side == null || !firstBrep.IsSolid) return null;
            var axis = side.Direction; var caps = new List<BrepFace>();
            foreach (var f in firstBrep.FaceList)
            {
                if (f.Surface is ExtrusionSurface wall && Math.Abs(wall.Direction * axis) > 0.99999) continue;
                if (!f.TryGetPlane(out var p, tolerance)) return null;
                if (Math.Abs(p.Normal * axis) > 0.99999) caps.Add(f); else if (Math.Abs(p.Normal * axis) > 1e-5) return null;
            }
            if (caps.Count != 2) return null;
            BrepFace a = caps[0], b = caps[1]; a.TryGetPlane(out var pa, tolerance); b.TryGetPlane(out var pb, tolerance);
            var depth = axis * ((pb.Origin - pa.Origin) * axis);
            var circle = ((NurbsCurve)side.Profile).Polygon(tolerance).Select(q => { a.Surface.Invert(pa.ClosestPoint(q - axis * ((q - pa.Origin) * axis)), out double u, out double v); return new Coordinate(u, v); }).ToArray();
            var profile = Polygons(a.Region.Difference(Factory.CreatePolygon(circle))).ToList();
            if (profile.Count != 1) return profile.Count == 0 ? null : new Brep[0];
            return new[] { Prism(a, b, profile[0], depth, firstBrep.Tolerance) };
        }
        /// <summary>Caps a and b with the profile (given in a's (u,v)), and a wall along each run of the profile's rings between corners.</summary>
        static Brep Prism(BrepFace a, BrepFace b, Polygon profile, Vector3d depth, double tolerance)
        {
            var brep = new Brep { Tolerance = tolerance };
            LinearRing Moved(LinearRing r) => Factory.CreateLinearRing(r.Coordinates.Select(q => { b.Surface.Invert(a.PointAt(q.X, q.Y) + depth, out double u, out double v); return new Coordinate(u, v); }).ToArray());
            brep.AddFace((Surface)a.Surface.Duplicate(), profile, a.Reversed);
            brep.AddFace((Surface)b.Surface.Duplicate(), Factory.CreatePolygon(Moved((LinearRing)profile.ExteriorRing), profile.InteriorRings.Select(r => Moved((LinearRing)r)).ToArray()), b.Reversed);
            foreach (LinearRing ring in new[] { profile.ExteriorRing }.Concat(profile.InteriorRings))
            {
                var pts = ring.Coordinates.Take(ring.NumPoints - 1).Select(q => a.PointAt(q.X, q.Y)).ToList(); int n = pts.Count;
                bool Corner(int i) { var u = pts[i] - pts[(i + n - 1) % n]; var w = pts[(i + 1) % n] - pts[i]; return u.Unitize() && w.Unitize() && u * w < Math.Cos(Math.PI / 6); }
                int start = Enumerable.Range(0, n).FirstOrDefault(Corner);
                for (int i = start, done = 0; done < n;)
                {
                    var run = new List<Point3d> { pts[i] };
                    do { i = (i + 1) % n; done++; run.Add(pts[i]); } while (done < n && !Corner(i));
                    var wall = new ExtrusionSurface(NurbsCurve.FromPolyline(run), depth);
                    var face = brep.AddFace(wall, Rectangle(wall.Domain(0), wall.Domain(1)));
                    // A wall faces away from the profile.
                    double um = wall.Domain(0).Mid; var m = wall.PointAt(um, depth.Length / 2) + face.NormalAt(um, depth.Length / 2) * (tolerance * 10);
                    a.Surface.Invert(m - depth / 2, out double mu, out double mv);
                    if (profile.Contains(Factory.CreatePoint(new Coordinate(mu, mv)))) face.Reversed = true;
                }
            }
            return brep;
        }

        /// <summary>
        /// Splits the faces by a cylinder: points of its circle are carried along its axis onto each face's surface, the
        /// region inside that outline and the region outside it become pieces, and the pieces come back as connected
        /// breps (the inside ones apart from the outside ones). None when nothing is split.
        /// </summary>
        public Brep[] Split(Brep cutter, double intersectionTolerance)
        {
            var side = cutter.FaceList.Select(f => f.Surface).OfType<ExtrusionSurface>().FirstOrDefault(x => x.Profile is NurbsCurve n && n.Circle != null);
            if (side == null) return new Brep[0];
            var circle = ((NurbsCurve)side.Profile).Polygon(intersectionTolerance);
            Brep inside = new Brep { Tolerance = Tolerance }, outside = new Brep { Tolerance = Tolerance }; bool split = false;
            foreach (var f in FaceList)
            {
                // A face that the cylinder's lines never meet (one parallel to the axis) is left whole.
                var shadow = Shadow(f.Surface, circle, side.Direction);
                var a = shadow == null ? new List<Polygon>() : Polygons(f.Region.Intersection(shadow)).ToList(); var b = shadow == null ? new List<Polygon> { f.Region } : Polygons(f.Region.Difference(shadow)).ToList();
                if (a.Count == 0 || b.Count == 0) { (a.Count == 0 ? outside : inside).AddFace((Surface)f.Surface.Duplicate(), (Polygon)f.Region.Copy(), f.Reversed); continue; }
                split = true;
                foreach (var p in a) inside.AddFace((Surface)f.Surface.Duplicate(), p, f.Reversed);
                foreach (var p in b) outside.AddFace((Surface)f.Surface.Duplicate(), p, f.Reversed);
            }
            if (!split) return new Brep[0];
            return inside.GetConnectedComponents().Concat(outside.GetConnectedComponents()).ToArray();
        }
        /// <summary>The outline in (u,v) where lines through the points along the axis meet the surface (Newton on S(u,v) = p + s·axis, the surface extended past its domain).</summary>
        static Polygon Shadow(Surface surface, List<Point3d> points, Vector3d axis)
        {
            var uv = new List<Coordinate>(); surface.ClosestPoint(points[0], out double u, out double v);
            foreach (var p in points)
            {
                bool done = false;
                for (int k = 0; k < 60 && !done; k++)
                {
                    surface.Evaluate(u, v, out var q, out var su, out var sv); var r = p - q; var n = Vector3d.CrossProduct(su, sv);
                    double det = n * axis; if (Math.Abs(det) < 1e-300) return null;
                    // Cramer's rule on su·du + sv·dv - axis·ds = r.
                    double du = Vector3d.CrossProduct(r, sv) * axis / det, dv = Vector3d.CrossProduct(su, r) * axis / det;
                    u += du; v += dv; done = Math.Abs(du) + Math.Abs(dv) <= 1e-13 * (1 + Math.Abs(u) + Math.Abs(v));
                }
                if (!done) return null;
                uv.Add(new Coordinate(u, v));
            }
            uv[uv.Count - 1] = uv[0].Copy();
            var shadow = Factory.CreatePolygon(uv.ToArray());
            return shadow.IsValid ? shadow : Polygons(shadow.Buffer(0)).OrderBy(x => -x.Area).FirstOrDefault();
        }

        /// <summary>Flood fill over interior edges: one brep for each set of faces that meet.</summary>
        public Brep[] GetConnectedComponents()
        {
            var set = Enumerable.Range(0, FaceList.Count).ToArray();
            int Root(int x) { while (set[x] != x) x = set[x] = set[set[x]]; return x; }
            foreach (var e in Topo.Edges) { var f = e.AdjacentFaces(); for (int i = 1; i < f.Length; i++) set[Root(f[i])] = Root(f[0]); }
            return Enumerable.Range(0, FaceList.Count).GroupBy(Root).Select(g => { var b = new Brep { Tolerance = Tolerance }; foreach (int i in g) b.AddFace((Surface)FaceList[i].Surface.Duplicate(), (Polygon)FaceList[i].Region.Copy(), FaceList[i].Reversed); return b; }).ToArray();
        }
        public void Append(Brep other) { foreach (var f in other.FaceList) AddFace((Surface)f.Surface.Duplicate(), (Polygon)f.Region.Copy(), f.Reversed); }
        /// <summary>Puts all the faces together and returns the connected pieces.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var all = new Brep { Tolerance = tolerance }; foreach (var b in brepsToJoin) all.Append(b);
            return all.FaceList.Count == 0 ? null : all.GetConnectedComponents();
        }

        /// <summary>Ray crossings, for closed breps of planar and extruded faces.</summary>
        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            var q = ClosestPoint(point); if (q.IsValid && q.DistanceTo(point) <= tolerance) return !strictlyIn;
            var ray = new Vector3d(0.5477, 0.6193, 0.5627); ray.Unitize(); int crossings = 0;
            foreach (var f in FaceList)
            {
                var hits = new List<(double u, double v)>();
                if (f.Surface is ExtrusionSurface s) hits.AddRange(RayExtrusion(point, ray, s));
                else if (f.TryGetPlane(out var p, 1e-9)) { double dn = ray * p.Normal; if (Math.Abs(dn) > 1e-12) { double t = (p.Origin - point) * p.Normal / dn; if (t > 0 && f.Surface.Invert(point + ray * t, out double u, out double v)) hits.Add((u, v)); } }
                crossings += hits.Count(h => f.IsPointOnFace(h.u, h.v, tolerance) != PointFaceRelation.Exterior);
            }
            return crossings % 2 == 1;
        }
        /// <summary>Where a ray meets a swept surface, as (u,v): crossings of its profile's polygon, seen along the sweep.</summary>
        static IEnumerable<(double, double)> RayExtrusion(Point3d o, Vector3d d, ExtrusionSurface s)
        {
            var n = s.Direction; var pl = new Plane(s.Profile.PointAtStart, n); var ts = s.Profile.Samples().ToList();
            pl.ClosestParameter(o, out double ox, out double oy); var dd = d - n * (d * n); var x = dd * pl.XAxis; var y = dd * pl.YAxis;
            for (int i = 0; i + 1 < ts.Count; i++)
            {
                pl.ClosestParameter(s.Profile.PointAt(ts[i]), out double ax, out double ay); pl.ClosestParameter(s.Profile.PointAt(ts[i + 1]), out double bx, out double by);
                double det = x * (ay - by) - y * (ax - bx); if (Math.Abs(det) < 1e-300) continue;
                double t = ((ax - ox) * (ay - by) - (ay - oy) * (ax - bx)) / det, w = (x * (ay - oy) - y * (ax - ox)) / det;
                if (t > 0 && w >= 0 && w < 1) { double u = ts[i] + (ts[i + 1] - ts[i]) * w; yield return (u, (o + d * t - s.Profile.PointAt(u)) * n); }
            }
        }
    }

    public partial class BrepFace
    {
        /// <summary>The outer loop's trims, chained: one edge curve, or a joined curve of several.</summary>
        internal Curve LoopCurve(BrepLoop loop) { var c = loop.Trims.Select(t => (Curve)new PolylineOnSurface(Surface, t.Uv)).ToList(); return c.Count == 1 ? c[0] : new PolyCurve(c); }
    }

    public abstract partial class Surface
    {
        /// <summary>(u,v) whose point is p, extending the surface past its domain where needed (Gauss-Newton, unclamped).</summary>
        internal virtual bool Invert(Point3d p, out double u, out double v) { ClosestPoint(p, out u, out v); return Newton(p, ref u, ref v, false); }
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        /// <summary>Points where the curve meets a face, and the parts of the curve that run on a face (as overlap curves).</summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            var overlaps = new List<Interval>(); var points = new List<double>();
            foreach (var f in brep.FaceList)
            {
                bool On(double t) { var p = curve.PointAt(t); return f.Surface.ClosestPoint(p, out double u, out double v) && f.PointAt(u, v).DistanceTo(p) <= tolerance && f.IsPointOnFace(u, v, tolerance) != PointFaceRelation.Exterior; }
                double Dist(double t) { var p = curve.PointAt(t); f.Surface.ClosestPoint(p, out double u, out double v); return f.PointAt(u, v).DistanceTo(p); }
                var ts = Dense(curve); var on = ts.Select(On).ToList(); bool flat = f.TryGetPlane(out var plane, 1e-9);
                for (int i = 0; i < ts.Count; i++)
                {
                    if (!on[i]) continue; int j = i; while (j + 1 < ts.Count && on[j + 1]) j++;
                    double t0 = Edge(On, i > 0 ? ts[i - 1] : ts[i], ts[i]), t1 = Edge(On, j + 1 < ts.Count ? ts[j + 1] : ts[j], ts[j]);
                    // A run is an overlap where the curve stays on the face, not a crossing that is near it for a tolerance either side.
                    if (curve.PointAt(t0).DistanceTo(curve.PointAt(t1)) > tolerance && Enumerable.Range(1, 5).All(k => Dist(t0 + (t1 - t0) * k / 6) <= tolerance / 10)) overlaps.Add(new Interval(t0, t1));
                    else points.Add(Curve.Refine(Dist, t0, t1));
                    i = j;
                }
                // A crossing between two samples, found by the sign of the distance to the plane.
                if (flat) for (int i = 0; i + 1 < ts.Count; i++)
                    {
                        double d0 = plane.DistanceTo(curve.PointAt(ts[i])), d1 = plane.DistanceTo(curve.PointAt(ts[i + 1]));
                        if (d0 * d1 >= 0) continue;
                        double lo = ts[i], hi = ts[i + 1]; for (int k = 0; k < 100; k++) { double m = (lo + hi) / 2; if (plane.DistanceTo(curve.PointAt(m)) * d0 > 0) lo = m; else hi = m; }
                        double t = (lo + hi) / 2; if (On(t) && !points.Any(x => curve.PointAt(x).DistanceTo(curve.PointAt(t)) <= tolerance)) points.Add(t);
                    }
            }
            // A point inside an overlap is part of it.
            points = points.Where(t => !overlaps.Any(o => t >= o.T0 - 1e-12 && t <= o.T1 + 1e-12)).ToList();
            overlapCurves = overlaps.Select(o => curve.Trim(o)).ToArray(); intersectionPoints = points.Select(curve.PointAt).ToArray();
            return true;
        }
        static List<double> Dense(Curve c) { var s = c.Samples().ToList(); var r = new List<double>(); for (int i = 0; i + 1 < s.Count; i++) for (int k = 0; k < 8; k++) r.Add(s[i] + (s[i + 1] - s[i]) * k / 8); r.Add(s[s.Count - 1]); return r; }
        /// <summary>Bisection for where a predicate turns true between 'outside' (false or equal to 'inside') and 'inside' (true).</summary>
        static double Edge(Func<double, bool> on, double outside, double inside)
        {
            if (outside == inside || on(outside)) return inside;
            for (int k = 0; k < 60; k++) { double m = (outside + inside) / 2; if (on(m)) inside = m; else outside = m; }
            return inside;
        }

        /// <summary>Planar faces only: the line where two face planes meet, clipped by both regions.</summary>
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
        {
            var curves = new List<Curve>();
            foreach (var fa in brepA.FaceList) foreach (var fb in brepB.FaceList)
                {
                    if (!fa.TryGetPlane(out var pa, tolerance) || !fb.TryGetPlane(out var pb, tolerance)) continue;
                    var dir = Vector3d.CrossProduct(pa.Normal, pb.Normal); if (!dir.Unitize() || dir.Length < 1e-9) continue;
                    // A point on both planes, nearest the origin of a.
                    var n1 = pa.Normal; var n2 = pb.Normal; double d1 = n1 * (Vector3d)pa.Origin, d2 = n2 * (Vector3d)pb.Origin;
                    var o = (Point3d)((Vector3d.CrossProduct(n2, dir) * d1 + Vector3d.CrossProduct(dir, n1) * d2) / (Vector3d.CrossProduct(n1, n2) * dir));
                    var span = fa.GetBoundingBox(true); span.Union(fb.GetBoundingBox(true)); double reach = span.Diagonal.Length + (o - span.Center).Length;
                    var parts = Clip(fa, o, dir, reach, tolerance).SelectMany(x => Clip(fb, o, dir, reach, tolerance).Select(y => new Interval(Math.Max(x.T0, y.T0), Math.Min(x.T1, y.T1)))).Where(i => i.T1 - i.T0 > tolerance);
                    curves.AddRange(parts.Select(i => new LineCurve(o + dir * i.T0, o + dir * i.T1)));
                }
            intersectionCurves = curves.ToArray(); intersectionPoints = new Point3d[0];
            return true;
        }
        /// <summary>The parts of the line o + t·dir (|t| ≤ reach) on face f, within the tolerance, as intervals of t.</summary>
        static IEnumerable<Interval> Clip(BrepFace f, Point3d o, Vector3d dir, double reach, double tolerance)
        {
            var a = o - dir * reach; var b = o + dir * reach; f.Surface.Invert(a, out double ua, out double va); f.Surface.Invert(b, out double ub, out double vb);
            var line = Brep.Factory.CreateLineString(new[] { new Coordinate(ua, va), new Coordinate(ub, vb) });
            var on = line.Intersection(f.Region.Buffer(f.UvTolerance(f.Domain(0).Mid, f.Domain(1).Mid, tolerance)));
            for (int i = 0; i < on.NumGeometries; i++)
            {
                var cs = on.GetGeometryN(i).Coordinates; if (cs.Length < 2) continue;
                var ts = cs.Select(c => (f.PointAt(c.X, c.Y) - o) * dir).ToList();
                yield return new Interval(ts.Min(), ts.Max());
            }
        }
    }
}
