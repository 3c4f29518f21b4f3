// Stand-in for the CAD host's API: edges, trims and loops, derived from the faces' rings,
// and the measures of areas and volumes.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;

namespace Rhino.Geometry
{
    /// <summary>
    /// A ring is cut where another ring's vertex lies on it (a T-junction), at corners (a turn of more than 30
    /// degrees in 3-D) and where its neighbour changes. A run is interior where another ring runs along it within
    /// the tolerance, else naked; the two runs of an interior edge share one BrepEdge.
    /// </summary>
    sealed class Topology
    {
        internal readonly List<BrepEdge> Edges = new List<BrepEdge>();
        internal readonly List<BrepTrim> Trims = new List<BrepTrim>();
        internal readonly List<BrepLoop> Loops = new List<BrepLoop>();
        sealed class Ring { public BrepFace Face; public BrepLoopType Type; public List<Coordinate> Uv; public List<Point3d> Xyz; public int[] Cluster; public List<(int ring, int seg)>[] Match; public bool[] Break; }

        internal Topology(Brep brep)
        {
            double tol = brep.Tolerance;
            var rings = new List<Ring>();
            foreach (var f in brep.FaceList)
            {
                bool outer = true;
                foreach (var r in f.Rings)
                {
                    var uv = new List<Coordinate>(); var xyz = new List<Point3d>();
                    // Vertices that all but repeat the one before them (left by region cuts) would give noise for a direction.
                    bool Repeats(Coordinate a, Point3d pa, Coordinate b, Point3d pb) => pa.DistanceTo(pb) <= tol * 1e-3 && f.PointAt((a.X + b.X) / 2, (a.Y + b.Y) / 2).DistanceTo(pa) <= tol * 1e-3;
                    foreach (var c in r.Coordinates.Take(r.Coordinates.Length - 1)) { var p = f.PointAt(c.X, c.Y); if (xyz.Count == 0 || !Repeats(uv[uv.Count - 1], xyz[xyz.Count - 1], c, p)) { uv.Add(c.Copy()); xyz.Add(p); } }
                    if (xyz.Count > 1 && Repeats(uv[uv.Count - 1], xyz[xyz.Count - 1], uv[0], xyz[0])) { uv.RemoveAt(uv.Count - 1); xyz.RemoveAt(xyz.Count - 1); }
                    rings.Add(new Ring { Face = f, Type = outer ? BrepLoopType.Outer : BrepLoopType.Inner, Uv = uv, Xyz = xyz }); outer = false;
                }
            }
            SplitAtJunctions(rings, tol);
            Cluster(rings, tol);
            foreach (var r in rings) { r.Match = new List<(int, int)>[r.Uv.Count]; for (int i = 0; i < r.Uv.Count; i++) r.Match[i] = new List<(int, int)>(); }
            var bySegment = new Dictionary<(int, int), List<(int ring, int seg)>>();
            for (int k = 0; k < rings.Count; k++)
                for (int i = 0; i < rings[k].Uv.Count; i++)
                {
                    var key = SegmentKey(rings[k], i);
                    if (!bySegment.TryGetValue(key, out var list)) bySegment[key] = list = new List<(int, int)>();
                    foreach (var (ring, seg) in list)
                        if (Mid(rings[ring], seg).DistanceTo(Mid(rings[k], i)) <= tol * 2) { rings[k].Match[i].Add((ring, seg)); rings[ring].Match[seg].Add((k, i)); }
                    list.Add((k, i));
                }
            foreach (var r in rings)
            {
                int n = r.Uv.Count; r.Break = new bool[n];
                for (int i = 0; i < n; i++)
                {
                    int prev = (i + n - 1) % n;
                    var a = r.Xyz[i] - r.Xyz[prev]; var b = r.Xyz[(i + 1) % n] - r.Xyz[i];
                    bool corner = a.Unitize() && b.Unitize() && a * b < Math.Cos(Math.PI / 6);
                    r.Break[i] = corner || !r.Match[prev].Select(m => m.ring).OrderBy(x => x).SequenceEqual(r.Match[i].Select(m => m.ring).OrderBy(x => x));
                }
            }
            // A cut on one side of an interior run is a cut on the other side too.
            for (int pass = 0; pass < 2; pass++)
                for (int k = 0; k < rings.Count; k++)
                    for (int i = 0; i < rings[k].Uv.Count; i++)
                        foreach (var (ring, seg) in rings[k].Match[i])
                        {
                            var o = rings[ring]; int n = o.Uv.Count; bool same = rings[k].Cluster[i] == o.Cluster[seg];
                            if (rings[k].Break[i]) o.Break[same ? seg : (seg + 1) % n] = true;
                            if (rings[k].Break[(i + 1) % rings[k].Uv.Count]) o.Break[same ? (seg + 1) % n : seg] = true;
                        }
            var edgeOf = new Dictionary<(int, int), BrepEdge>();
            for (int k = 0; k < rings.Count; k++)
            {
                var r = rings[k]; var loop = new BrepLoop(r.Face, r.Type); Loops.Add(loop); int n = r.Uv.Count;
                int start = Array.IndexOf(r.Break, true); bool closed = start < 0; if (closed) start = 0;
                for (int i = start, done = 0; done < n;)
                {
                    var run = new List<int> { i }; int j = (i + 1) % n; done++;
                    while (done < n && !r.Break[j]) { run.Add(j); j = (j + 1) % n; done++; }
                    var uv = run.Select(s => r.Uv[s]).ToList(); uv.Add(r.Uv[j]);
                    var trim = new BrepTrim(loop, uv) { TrimIndex = Trims.Count }; Trims.Add(trim); loop.TrimList.Add(trim);
                    BrepEdge edge = null;
                    foreach (var m in r.Match[run[0]]) if (edgeOf.TryGetValue(m, out edge)) break;
                    if (edge == null) { edge = new BrepEdge(trim) { EdgeIndex = Edges.Count }; Edges.Add(edge); }
                    else edge.TrimList.Add(trim);
                    trim.EdgeOf = edge;
                    foreach (int s in run) edgeOf[(k, s)] = edge;
                    i = j;
                }
            }
        }

        static (int, int) SegmentKey(Ring r, int i) { int a = r.Cluster[i], b = r.Cluster[(i + 1) % r.Uv.Count]; return a < b ? (a, b) : (b, a); }
        static Point3d Mid(Ring r, int i) { var a = r.Uv[i]; var b = r.Uv[(i + 1) % r.Uv.Count]; return r.Face.PointAt((a.X + b.X) / 2, (a.Y + b.Y) / 2); }

        /// <summary>Gives vertices that lie within the tolerance of each other one cluster number.</summary>
        static void Cluster(List<Ring> rings, double tol)
        {
            var all = new List<(Point3d p, int ring, int index)>();
            for (int k = 0; k < rings.Count; k++) { rings[k].Cluster = new int[rings[k].Uv.Count]; for (int i = 0; i < rings[k].Uv.Count; i++) all.Add((rings[k].Xyz[i], k, i)); }
            all.Sort((a, b) => a.p.X.CompareTo(b.p.X));
            var parent = Enumerable.Range(0, all.Count).ToArray();
            int Root(int x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; }
            for (int i = 0; i < all.Count; i++)
                for (int j = i + 1; j < all.Count && all[j].p.X - all[i].p.X <= tol; j++)
                    if (all[i].p.DistanceTo(all[j].p) <= tol) parent[Root(i)] = Root(j);
            for (int i = 0; i < all.Count; i++) rings[all[i].ring].Cluster[all[i].index] = Root(i);
        }

        /// <summary>Inserts into each ring segment the vertices of other rings that lie on it.</summary>
        static void SplitAtJunctions(List<Ring> rings, double tol)
        {
            var vertices = rings.SelectMany(r => r.Xyz.Select(p => (p, r))).OrderBy(v => v.p.X).ToList();
            var xs = vertices.Select(v => v.p.X).ToArray();
            foreach (var r in rings)
            {
                bool flat = r.Face.Surface is PlaneSurface || r.Face.Surface.TryGetPlane(out _, 1e-12);
                for (int i = 0; i < r.Uv.Count; i++)
                {
                    var a = r.Xyz[i]; var b = r.Xyz[(i + 1) % r.Uv.Count]; var ua = r.Uv[i]; var ub = r.Uv[(i + 1) % r.Uv.Count];
                    double bulge = flat ? 0 : r.Face.PointAt((ua.X + ub.X) / 2, (ua.Y + ub.Y) / 2).DistanceTo(a + (b - a) * 0.5) * 2, pad = tol + bulge;
                    int lo = Array.BinarySearch(xs, Math.Min(a.X, b.X) - pad); if (lo < 0) lo = ~lo;
                    var inside = new List<(double s, Coordinate uv, Point3d p)>();
                    for (int j = lo; j < xs.Length && xs[j] <= Math.Max(a.X, b.X) + pad; j++)
                    {
                        var q = vertices[j].p; if (q.DistanceTo(a) <= tol || q.DistanceTo(b) <= tol) continue;
                        if (q.Y < Math.Min(a.Y, b.Y) - pad || q.Y > Math.Max(a.Y, b.Y) + pad || q.Z < Math.Min(a.Z, b.Z) - pad || q.Z > Math.Max(a.Z, b.Z) + pad) continue;
                        Point3d At(double s) => r.Face.PointAt(ua.X + (ub.X - ua.X) * s, ua.Y + (ub.Y - ua.Y) * s);
                        // A curved image may come near q more than once: the search starts from the nearest of some samples.
                        int n = flat ? 1 : 64;
                        double t = Enumerable.Range(0, n + 1).OrderBy(k => At((double)k / n).DistanceTo(q)).Take(2)
                            .Select(k => Curve.Refine(x => At(x).DistanceTo(q), Math.Max(0, (k - 1.0) / n), Math.Min(1, (k + 1.0) / n))).OrderBy(x => At(x).DistanceTo(q)).First();
                        if (At(t).DistanceTo(q) <= tol && t > 0 && t < 1 && !inside.Any(x => x.p.DistanceTo(q) <= tol)) inside.Add((t, new Coordinate(ua.X + (ub.X - ua.X) * t, ua.Y + (ub.Y - ua.Y) * t), At(t)));
                    }
                    if (inside.Count == 0) continue;
                    inside.Sort((x, y) => x.s.CompareTo(y.s));
                    r.Uv.InsertRange(i + 1, inside.Select(x => x.uv)); r.Xyz.InsertRange(i + 1, inside.Select(x => x.p)); i += inside.Count;
                }
            }
        }
    }

    /// <summary>Integrals over a face's (u,v) region by Gauss-Legendre quadrature through Green's theorem.</summary>
    static class MassIntegrals
    {
        /// <summary>Sums g(u,v) du dv over the region: the ring integral of G dv, G(u,v) being the integral of g from the domain's start to u.</summary>
        internal static double[] Integrate(BrepFace f, int count, Action<double, double, double[]> g)
        {
            var sum = new double[count]; var env = f.Region.EnvelopeInternal; double u0 = f.Domain(0).Min, diag = Math.Sqrt(env.Width * env.Width + env.Height * env.Height);
            bool flat = f.Surface is PlaneSurface || f.Surface.TryGetPlane(out _, 1e-12); int inner = flat ? 1 : 4;
            double[] bu = f.Surface.Breaks(0), bv = f.Surface.Breaks(1); var value = new double[count];
            // The integrand is smooth only between the surface's breaks, so each rule stays inside one span.
            IEnumerable<double> Cuts(double a, double b, int n) { var c = new List<double> { a }; for (int k = 1; k < n; k++) c.Add(a + (b - a) * k / n); c.Add(b); return c; }
            double[] G(double u, double v)
            {
                var r = new double[count]; var cuts = bu.Where(x => x > u0 && x < u).Prepend(u0).Append(u).ToList();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    var sub = Cuts(cuts[i], cuts[i + 1], inner).ToList();
                    for (int p = 0; p + 1 < sub.Count; p++)
                    {
                        double h = (sub[p + 1] - sub[p]) / 2, m = (sub[p] + sub[p + 1]) / 2;
                        for (int k = 0; k < 8; k++) { Array.Clear(value, 0, count); g(m + h * Quadrature.X[k], v, value); for (int c = 0; c < count; c++) r[c] += Quadrature.W[k] * h * value[c]; }
                    }
                }
                return r;
            }
            foreach (var ring in f.Rings)
            {
                var cs = ring.Coordinates;
                for (int i = 0; i + 1 < cs.Length; i++)
                {
                    double du = cs[i + 1].X - cs[i].X, dv = cs[i + 1].Y - cs[i].Y; if (dv == 0) continue;
                    var ts = new List<double> { 0, 1 };
                    if (du != 0) ts.AddRange(bu.Select(x => (x - cs[i].X) / du)); ts.AddRange(bv.Select(y => (y - cs[i].Y) / dv));
                    ts = ts.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();
                    int pieces = flat ? 1 : Math.Max(1, (int)Math.Ceiling(8 * Math.Sqrt(du * du + dv * dv) / diag));
                    for (int j = 0; j + 1 < ts.Count; j++)
                        foreach (var (a, b) in Cuts(ts[j], ts[j + 1], pieces).Zip(Cuts(ts[j], ts[j + 1], pieces).Skip(1), (a, b) => (a, b)))
                            for (int k = 0; k < 8; k++)
                            {
                                double t = (a + b) / 2 + (b - a) / 2 * Quadrature.X[k], w = Quadrature.W[k] * (b - a) / 2 * dv;
                                var r = G(cs[i].X + du * t, cs[i].Y + dv * t); for (int c = 0; c < count; c++) sum[c] += w * r[c];
                            }
                }
            }
            return sum;
        }
        /// <summary>Area and the first moments (x, y, z) of a face.</summary>
        internal static double[] Area(BrepFace f) => Integrate(f, 4, (u, v, r) =>
        {
            f.Evaluate(u, v, out var p, out var du, out var dv); double j = Vector3d.CrossProduct(du, dv).Length;
            r[0] = j; r[1] = p.X * j; r[2] = p.Y * j; r[3] = p.Z * j;
        });
        /// <summary>A third of the flux of the position through the faces, positive when they face out.</summary>
        internal static double SignedVolume(Brep b) => b.FaceList.Sum(f => (f.Reversed ? -1 : 1) * Integrate(f, 1, (u, v, r) =>
        {
            f.Evaluate(u, v, out var p, out var du, out var dv); r[0] = (Vector3d)p * Vector3d.CrossProduct(du, dv) / 3;
        })[0]);
    }

    public sealed class AreaMassProperties : IDisposable
    {
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        static AreaMassProperties From(IEnumerable<BrepFace> faces)
        {
            var s = new double[4]; foreach (var f in faces) { var r = MassIntegrals.Area(f); for (int i = 0; i < 4; i++) s[i] += r[i]; }
            return s[0] > 0 ? new AreaMassProperties { Area = s[0], Centroid = new Point3d(s[1] / s[0], s[2] / s[0], s[3] / s[0]) } : null;
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : From(brep.FaceList);
        /// <summary>
        /// All the flags and both tolerances are ignored in this stub, so it always computes the
        /// area and the centroid the same way; in RhinoCommon the flags choose which moments are
        /// computed and the tolerances set the accuracy.
        /// </summary>
        public static AreaMassProperties Compute(Brep brep, bool area, bool firstMoments, bool secondMoments, bool productMoments, double relativeTolerance, double absoluteTolerance) => Compute(brep);
        public static AreaMassProperties Compute(Surface surface) => surface is BrepFace f ? From(new[] { f }) : Compute(surface.ToBrep());
        /// <summary>
        /// Dispose does nothing in this stub, while in RhinoCommon it frees the native
        /// mass-properties object the class wraps.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class VolumeMassProperties : IDisposable
    {
        public double Volume { get; private set; }
        public static VolumeMassProperties Compute(Brep brep) => brep == null || !brep.IsSolid ? null : new VolumeMassProperties { Volume = MassIntegrals.SignedVolume(brep) };
        /// <summary>
        /// Dispose does nothing in this stub, while in RhinoCommon it frees the native
        /// mass-properties object.
        /// </summary>
        public void Dispose() { }
    }
}
