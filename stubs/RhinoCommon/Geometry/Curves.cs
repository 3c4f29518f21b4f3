// Stand-in for the CAD host's API: geometry objects and curves. A curve is what
// PointAt gives over its Domain; length, closest points and the rest are computed from that.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum ComponentIndexType { InvalidType = 0, BrepEdge = 2 }
    public struct ComponentIndex
    {
        public ComponentIndexType ComponentIndexType; public int Index;
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }

    public abstract class GeometryBase : IDisposable
    {
        /// <summary>
        /// IsValid is always true here, while RhinoCommon checks the geometry and can report it as
        /// invalid.
        /// </summary>
        public virtual bool IsValid => true;
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
        public virtual ComponentIndex ComponentIndex() => Geometry.ComponentIndex.Unset;
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's Dispose frees the native object
        /// behind the geometry.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Point : GeometryBase
    {
        public Point3d Location;
        public Point(Point3d location) { Location = location; }
        public override bool Transform(Transform xform) { Location.Transform(xform); return true; }
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Location, Location);
        public override GeometryBase Duplicate() => new Point(Location);
    }

    public abstract partial class Curve : GeometryBase
    {
        public abstract Interval Domain { get; }
        public abstract Point3d PointAt(double t);
        /// <summary>Parameters where the curve may turn sharply (polyline vertices, joins); smooth between them.</summary>
        internal virtual double[] Breaks() => new[] { Domain.T0, Domain.T1 };
        internal virtual int SpanSamples => 16;
        public Point3d PointAtStart => PointAt(Domain.T0);
        public Point3d PointAtEnd => PointAt(Domain.T1);
        public virtual bool IsClosed => PointAtStart.DistanceTo(PointAtEnd) < 1e-9;
        public Curve DuplicateCurve() => (Curve)Duplicate();
        /// <summary>
        /// The accurate flag is ignored. The box holds only the sampled points, so it can miss a
        /// bulge between two samples, where RhinoCommon's accurate box fits the curve tightly.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Samples().Select(PointAt));

        internal IEnumerable<double> Samples()
        {
            var b = Breaks();
            for (int i = 0; i + 1 < b.Length; i++) for (int k = 0; k < SpanSamples; k++) yield return b[i] + (b[i + 1] - b[i]) * k / SpanSamples;
            yield return b[b.Length - 1];
        }

        public virtual Vector3d TangentAt(double t)
        {
            var d = Domain; double h = Math.Max(Math.Abs(d.Length), 1e-12) * 1e-7;
            double a = Math.Max(d.Min, t - h), b = Math.Min(d.Max, t + h);
            var v = PointAt(b) - PointAt(a); v.Unitize(); return v;
        }

        /// <summary>Length by Gauss-Legendre quadrature of the speed between samples of each smooth span.</summary>
        public virtual double GetLength() { var ts = Samples().ToList(); double sum = 0; for (int i = 0; i + 1 < ts.Count; i++) sum += LengthBetween(ts[i], ts[i + 1]); return sum; }
        /// <summary>True where the parameter is proportional to arc length.</summary>
        internal virtual bool ByLength => false;
        internal double LengthBetween(double t0, double t1)
        {
            double sum = 0; var b = Breaks().Where(x => x > Math.Min(t0, t1) && x < Math.Max(t0, t1)).ToList(); b.Insert(0, Math.Min(t0, t1)); b.Add(Math.Max(t0, t1));
            for (int i = 0; i + 1 < b.Count; i++) sum += Quadrature.Integrate(b[i], b[i + 1], Speed);
            return sum;
        }
        double Speed(double t) { var d = Domain; double h = Math.Max(Math.Abs(d.Length), 1e-9) * 1e-6; return (PointAt(Math.Min(d.Max, t + h)) - PointAt(Math.Max(d.Min, t - h))).Length / (Math.Min(d.Max, t + h) - Math.Max(d.Min, t - h)); }

        public Point3d PointAtNormalizedLength(double length)
        {
            if (length <= 0) return PointAtStart; if (length >= 1) return PointAtEnd;
            if (ByLength) return PointAt(Domain.ParameterAt(length));
            var ts = Samples().ToList(); var cum = new double[ts.Count];
            for (int i = 1; i < ts.Count; i++) cum[i] = cum[i - 1] + LengthBetween(ts[i - 1], ts[i]);
            double target = cum[cum.Length - 1] * length; int k = Math.Max(1, Array.FindIndex(cum, c => c >= target)); double lo = ts[k - 1], hi = ts[k], rest = target - cum[k - 1];
            for (int i = 0; i < 60 && hi - lo > 1e-15 * (1 + Math.Abs(hi)); i++) { double mid = (lo + hi) / 2; if (LengthBetween(ts[k - 1], mid) < rest) lo = mid; else hi = mid; }
            return PointAt((lo + hi) / 2);
        }

        /// <summary>Samples each smooth span, refines the two best samples by golden-section search, then polishes with secant steps.</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            var b = Breaks(); var ts = new List<double>();
            for (int i = 0; i + 1 < b.Length; i++) for (int k = 0; k < SpanSamples * 4; k++) ts.Add(b[i] + (b[i + 1] - b[i]) * k / (SpanSamples * 4));
            ts.Add(b[b.Length - 1]);
            var d = ts.Select(x => PointAt(x).DistanceTo(testPoint)).ToList(); double best = double.MaxValue; t = Domain.T0;
            foreach (int k in Enumerable.Range(0, ts.Count).OrderBy(i => d[i]).Take(2))
            {
                double lo = ts[Math.Max(0, k - 1)], hi = ts[Math.Min(ts.Count - 1, k + 1)], m = Refine(x => PointAt(x).DistanceTo(testPoint), lo, hi);
                if (SpanSamples > 1) m = Polish(testPoint, m, lo, hi);
                double dm = PointAt(m).DistanceTo(testPoint); if (dm > d[k]) { dm = d[k]; m = ts[k]; }
                if (dm < best) { best = dm; t = m; }
            }
            // This always returns true, however far the point is from the curve, while
            // RhinoCommon's ClosestPoint can return false on failure.
            return true;
        }
        /// <summary>Golden-section search for the minimum of f on [lo, hi].</summary>
        internal static double Refine(Func<double, double> f, double lo, double hi)
        {
            double g = (Math.Sqrt(5) - 1) / 2, x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), f1 = f(x1), f2 = f(x2);
            for (int k = 0; k < 200 && hi - lo > 1e-15 * (1 + Math.Abs(hi)); k++)
            {
                if (f1 < f2) { hi = x2; x2 = x1; f2 = f1; x1 = hi - g * (hi - lo); f1 = f(x1); }
                else { lo = x1; x1 = x2; f1 = f2; x2 = lo + g * (hi - lo); f2 = f(x2); }
            }
            return (lo + hi) / 2;
        }
        /// <summary>Secant steps on (C(t) - P)·C'(t) = 0 inside [lo, hi], kept only while they bring C(t) nearer.</summary>
        double Polish(Point3d p, double t, double lo, double hi)
        {
            double h = Math.Max(hi - lo, 1e-12) * 1e-6;
            double G(double x) { double a = Math.Max(lo, x - h), c = Math.Min(hi, x + h); return (PointAt(x) - p) * (PointAt(c) - PointAt(a)); }
            double t0 = t, t1 = Math.Min(hi, t + h), g0 = G(t0), g1 = G(t1);
            for (int k = 0; k < 20 && g1 != g0; k++)
            {
                double t2 = Math.Max(lo, Math.Min(hi, t1 - g1 * (t1 - t0) / (g1 - g0)));
                if (PointAt(t2).DistanceTo(p) > PointAt(t).DistanceTo(p) + 1e-15) break;
                t = t2; t0 = t1; g0 = g1; t1 = t2; g1 = G(t2); if (Math.Abs(t1 - t0) < 1e-15 * (1 + Math.Abs(t1))) break;
            }
            return t;
        }

        public virtual Curve Trim(Interval domain) => new TrimmedCurve(this, domain);
        /// <summary>The pieces of a joined curve; a single curve has none.</summary>
        public virtual Curve[] DuplicateSegments() => new Curve[0];
        /// <summary>Points along the curve no farther than tolerance/10 from it (by its smooth spans' samples).</summary>
        internal virtual List<Point3d> Polygon(double tolerance) => Samples().Select(PointAt).ToList();

        /// <summary>A circle fitted to the curve's samples in their plane, true when every sample lies within tolerance of it and the curve is not straight.</summary>
        public bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = new Arc(); var pts = Samples().Select(PointAt).ToList(); if (IsClosed) pts.RemoveAt(pts.Count - 1);
            var a = PointAtStart; var far = pts.OrderBy(p => -p.DistanceTo(a)).First(); var axis = far - a; axis.Unitize();
            Vector3d Off(Point3d p) { var d = p - a; return d - axis * (d * axis); }
            var side = pts.Select(Off).OrderBy(v => -v.Length).First();
            // A straight curve is no arc.
            if (side.Length <= tolerance) return false;
            var normal = Vector3d.CrossProduct(axis, side); normal.Unitize();
            var plane = new Plane(a, normal); if (pts.Any(p => Math.Abs(plane.DistanceTo(p)) > tolerance)) return false;
            // Least squares on x² + y² + Dx + Ey + F = 0 in the plane.
            double[,] m = new double[3, 4];
            foreach (var p in pts) { plane.ClosestParameter(p, out double x, out double y); double[] r = { x, y, 1, -(x * x + y * y) }; for (int i = 0; i < 3; i++) for (int j = 0; j < 4; j++) m[i, j] += r[i] * r[j]; }
            for (int c = 0; c < 3; c++)
            {
                int piv = c; for (int r = c + 1; r < 3; r++) if (Math.Abs(m[r, c]) > Math.Abs(m[piv, c])) piv = r;
                if (Math.Abs(m[piv, c]) < 1e-300) return false;
                for (int j = 0; j < 4; j++) { double tmp = m[c, j]; m[c, j] = m[piv, j]; m[piv, j] = tmp; }
                for (int r = 0; r < 3; r++) if (r != c) { double f = m[r, c] / m[c, c]; for (int j = 0; j < 4; j++) m[r, j] -= f * m[c, j]; }
            }
            double D = m[0, 3] / m[0, 0], E = m[1, 3] / m[1, 1], F = m[2, 3] / m[2, 2], cx = -D / 2, cy = -E / 2, rr = cx * cx + cy * cy - F;
            if (!(rr > 0)) return false;
            double radius = Math.Sqrt(rr); var center = plane.PointAt(cx, cy);
            if (pts.Any(p => Math.Abs(p.DistanceTo(center) - radius) > tolerance)) return false;
            var mid = PointAt(Domain.Mid);
            var x0 = a - center; x0.Unitize(); var cp = new Plane(center, x0, Vector3d.CrossProduct(normal, x0));
            double Angle(Point3d p) { cp.ClosestParameter(p, out double u, out double v); double t = Math.Atan2(v, u); return t < 0 ? t + 2 * Math.PI : t; }
            double angle = IsClosed ? 2 * Math.PI : Angle(PointAtEnd);
            if (!IsClosed && Angle(mid) > angle) { cp = new Plane(center, x0, -cp.YAxis); angle = Angle(PointAtEnd); }
            arc = new Arc { Plane = cp, Radius = radius, Angle = angle }; return true;
        }

        /// <summary>The inner parameters where C(t)·direction is largest or smallest nearby.</summary>
        public double[] ExtremeParameters(Vector3d direction)
        {
            var ts = Samples().ToList(); var f = ts.Select(t => (Vector3d)PointAt(t) * direction).ToList(); var result = new List<double>();
            for (int i = 1; i + 1 < ts.Count; i++)
            {
                if (f[i] > f[i - 1] && f[i] >= f[i + 1]) result.Add(Refine(t => -((Vector3d)PointAt(t) * direction), ts[i - 1], ts[i + 1]));
                else if (f[i] < f[i - 1] && f[i] <= f[i + 1]) result.Add(Refine(t => (Vector3d)PointAt(t) * direction, ts[i - 1], ts[i + 1]));
            }
            return result.ToArray();
        }

        /// <summary>The nearest pair between the curve and breps, when within maximumDistance.</summary>
        public bool ClosestPoints(IEnumerable<GeometryBase> geometry, out Point3d pointOnCurve, out Point3d pointOnObject, out int whichGeometry, double maximumDistance)
        {
            pointOnCurve = pointOnObject = Point3d.Unset; whichGeometry = -1; double best = double.MaxValue; int index = 0;
            foreach (var g in geometry)
            {
                // Only Brep entries are searched here, and every other kind of geometry is
                // skipped. RhinoCommon's ClosestPoints also measures to points, point clouds,
                // curves, surfaces and meshes.
                if (g is Brep b)
                {
                    double D(double t) { var q = b.ClosestPoint(PointAt(t)); return q.IsValid ? q.DistanceTo(PointAt(t)) : double.MaxValue; }
                    var ts = Samples().ToList(); int k = Enumerable.Range(0, ts.Count).OrderBy(i => D(ts[i])).First();
                    double t = Refine(D, ts[Math.Max(0, k - 1)], ts[Math.Min(ts.Count - 1, k + 1)]); if (D(ts[k]) < D(t)) t = ts[k];
                    if (D(t) < best) { best = D(t); pointOnCurve = PointAt(t); pointOnObject = b.ClosestPoint(pointOnCurve); whichGeometry = index; }
                }
                index++;
            }
            return best <= maximumDistance;
        }

        /// <summary>Chains curves end to end within the tolerance, reversing pieces as needed.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance)
        {
            var left = inputCurves.Where(c => c != null).Select(c => c.DuplicateCurve()).ToList(); var result = new List<Curve>();
            while (left.Count > 0)
            {
                var chain = new List<Curve> { left[0] }; left.RemoveAt(0);
                for (bool grew = true; grew && !(chain.Count > 1 && chain[0].PointAtStart.DistanceTo(chain[chain.Count - 1].PointAtEnd) <= joinTolerance);)
                {
                    grew = false;
                    for (int i = 0; i < left.Count && !grew; i++)
                    {
                        var c = left[i]; Point3d s = chain[0].PointAtStart, e = chain[chain.Count - 1].PointAtEnd;
                        if (c.PointAtStart.DistanceTo(e) <= joinTolerance) chain.Add(c);
                        else if (c.PointAtEnd.DistanceTo(e) <= joinTolerance) chain.Add(new ReversedCurve(c));
                        else if (c.PointAtEnd.DistanceTo(s) <= joinTolerance) chain.Insert(0, c);
                        else if (c.PointAtStart.DistanceTo(s) <= joinTolerance) chain.Insert(0, new ReversedCurve(c));
                        else continue;
                        left.RemoveAt(i); grew = true;
                    }
                }
                result.Add(chain.Count == 1 ? chain[0] : new PolyCurve(chain));
            }
            return result.ToArray();
        }
        public static Curve ProjectToPlane(Curve curve, Plane plane) => new ProjectedCurve(curve.DuplicateCurve(), plane);
    }

    /// <summary>Curves made from other curves: a part, the reverse, a projection onto a plane, and a chain.</summary>
    sealed class TrimmedCurve : Curve
    {
        readonly Curve inner; readonly Interval domain;
        internal TrimmedCurve(Curve inner, Interval domain) { this.inner = inner.DuplicateCurve(); this.domain = domain; }
        public override Interval Domain => domain;
        public override Point3d PointAt(double t) => inner.PointAt(t);
        internal override double[] Breaks() => new[] { domain.T0 }.Concat(inner.Breaks().Where(x => x > domain.T0 && x < domain.T1)).Concat(new[] { domain.T1 }).ToArray();
        internal override int SpanSamples => inner.SpanSamples;
        public override bool Transform(Transform xform) => inner.Transform(xform);
        public override GeometryBase Duplicate() => new TrimmedCurve(inner, domain);
    }
    sealed class ReversedCurve : Curve
    {
        readonly Curve inner;
        internal ReversedCurve(Curve inner) { this.inner = inner; }
        public override Interval Domain => inner.Domain;
        public override Point3d PointAt(double t) => inner.PointAt(inner.Domain.T0 + inner.Domain.T1 - t);
        internal override double[] Breaks() => inner.Breaks().Select(x => inner.Domain.T0 + inner.Domain.T1 - x).Reverse().ToArray();
        internal override int SpanSamples => inner.SpanSamples;
        internal override List<Point3d> Polygon(double tolerance) { var p = inner.Polygon(tolerance); p.Reverse(); return p; }
        public override bool Transform(Transform xform) => inner.Transform(xform);
        public override GeometryBase Duplicate() => new ReversedCurve(inner.DuplicateCurve());
    }
    sealed class ProjectedCurve : Curve
    {
        readonly Curve inner; Plane plane;
        internal ProjectedCurve(Curve inner, Plane plane) { this.inner = inner; this.plane = plane; }
        public override Interval Domain => inner.Domain;
        public override Point3d PointAt(double t) => plane.ClosestPoint(inner.PointAt(t));
        internal override double[] Breaks() => inner.Breaks();
        internal override int SpanSamples => inner.SpanSamples;
        public override bool Transform(Transform xform) { inner.Transform(xform); plane.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new ProjectedCurve(inner.DuplicateCurve(), plane);
    }
    sealed class PolyCurve : Curve
    {
        readonly List<Curve> segments; readonly double[] starts;
        internal PolyCurve(IEnumerable<Curve> segments)
        {
            this.segments = segments.ToList(); starts = new double[this.segments.Count + 1];
            for (int i = 0; i < this.segments.Count; i++) starts[i + 1] = starts[i] + this.segments[i].Domain.Length;
        }
        public override Interval Domain => new Interval(0, starts[starts.Length - 1]);
        int Segment(double t) { int i = Array.BinarySearch(starts, t); if (i < 0) i = ~i - 1; return Math.Max(0, Math.Min(segments.Count - 1, i)); }
        public override Point3d PointAt(double t) { int i = Segment(t); return segments[i].PointAt(segments[i].Domain.T0 + t - starts[i]); }
        internal override double[] Breaks() => segments.SelectMany((c, i) => c.Breaks().Select(x => starts[i] + x - c.Domain.T0)).Distinct().OrderBy(x => x).ToArray();
        internal override int SpanSamples => segments.Max(c => c.SpanSamples);
        internal override List<Point3d> Polygon(double tolerance) { var r = new List<Point3d>(); foreach (var c in segments) { var p = c.Polygon(tolerance); if (r.Count > 0) p.RemoveAt(0); r.AddRange(p); } return r; }
        public override Curve[] DuplicateSegments() => segments.Select(c => c.DuplicateCurve()).ToArray();
        public override bool Transform(Transform xform) { foreach (var c in segments) c.Transform(xform); return true; }
        public override GeometryBase Duplicate() => new PolyCurve(segments.Select(c => c.DuplicateCurve()));
    }

    public class LineCurve : Curve
    {
        Point3d from, to; Interval domain;
        public LineCurve(Point3d from, Point3d to) { this.from = from; this.to = to; domain = new Interval(0, from.DistanceTo(to)); }
        public override Interval Domain => domain;
        public override Point3d PointAt(double t) { double s = domain.NormalizedParameterAt(t); return from + (to - from) * s; }
        internal override int SpanSamples => 1;
        public override double GetLength() => from.DistanceTo(to);
        internal override bool ByLength => true;
        public override bool ClosestPoint(Point3d p, out double t)
        {
            var d = to - from; double l = d * d; double s = l == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - from) * d) / l)); t = domain.ParameterAt(s); return true;
        }
        public override Vector3d TangentAt(double t) { var v = to - from; v.Unitize(); return v; }
        /// <summary>
        /// The domain is reset to run from zero to the new length, so a domain set by Trim or
        /// Duplicate is lost. RhinoCommon keeps a curve's domain when it transforms it.
        /// </summary>
        public override bool Transform(Transform xform) { from.Transform(xform); to.Transform(xform); domain = new Interval(0, from.DistanceTo(to)); return true; }
        public override GeometryBase Duplicate() => new LineCurve(from, to) { domain = domain };
        public override Curve Trim(Interval d) => new LineCurve(PointAt(d.T0), PointAt(d.T1)) { domain = d };
    }

    /// <summary>A circle or a polyline: the curves that the project makes from circles and rectangles.</summary>
    public class NurbsCurve : Curve
    {
        Circle? circle; List<Point3d> points; Interval domain;
        internal static NurbsCurve FromCircle(Circle c) => new NurbsCurve { circle = c, domain = new Interval(0, 2 * Math.PI) };
        internal static NurbsCurve FromPolyline(IEnumerable<Point3d> pts) { var p = pts.ToList(); return new NurbsCurve { points = p, domain = new Interval(0, p.Count - 1) }; }
        internal Circle? Circle => circle;
        internal IReadOnlyList<Point3d> Points => points;
        public override Interval Domain => domain;
        internal override double[] Breaks() => circle != null ? new[] { domain.T0, domain.T1 } : Enumerable.Range(0, points.Count).Select(i => (double)i).ToArray();
        internal override int SpanSamples => circle != null ? 256 : 1;
        public override bool IsClosed => circle != null || base.IsClosed;
        internal override bool ByLength => circle != null;
        /// <summary>A circle as a polygon whose sagitta is at most a tenth of the tolerance.</summary>
        internal override List<Point3d> Polygon(double tolerance)
        {
            if (circle == null) return points.ToList();
            double r = circle.Value.Radius; int n = Math.Max(8, (int)Math.Ceiling(Math.PI / Math.Acos(Math.Max(-1, 1 - tolerance / 10 / r))));
            return Enumerable.Range(0, n + 1).Select(i => PointAt(domain.ParameterAt((double)(i % n) / n))).ToList();
        }
        public override Point3d PointAt(double t)
        {
            if (circle != null) return circle.Value.PointAt(t);
            int i = Math.Max(0, Math.Min(points.Count - 2, (int)Math.Floor(t))); double s = t - i;
            return points[i] + (points[i + 1] - points[i]) * s;
        }
        public override bool Transform(Transform xform)
        {
            // Under a non-uniform scale or a shear the result stays a circle, sized by where one
            // point on the plane's X axis lands. In RhinoCommon a NURBS circle transformed this
            // way becomes an ellipse.
            if (circle != null) { var c = circle.Value; var r = c.Plane.Origin + c.Plane.XAxis * c.Radius; r.Transform(xform); c.Plane.Transform(xform); c.Radius = r.DistanceTo(c.Plane.Origin); circle = c; }
            else for (int i = 0; i < points.Count; i++) { var p = points[i]; p.Transform(xform); points[i] = p; }
            return true;
        }
        public override GeometryBase Duplicate() => new NurbsCurve { circle = circle, points = points?.ToList(), domain = domain };
    }

    static class Quadrature
    {
        // 8-point Gauss-Legendre nodes and weights on [-1, 1].
        internal static readonly double[] X = { -0.9602898564975363, -0.7966664774136267, -0.5255324099163290, -0.1834346424956498, 0.1834346424956498, 0.5255324099163290, 0.7966664774136267, 0.9602898564975363 };
        internal static readonly double[] W = { 0.1012285362903763, 0.2223810344533745, 0.3137066458778873, 0.3626837833783620, 0.3626837833783620, 0.3137066458778873, 0.2223810344533745, 0.1012285362903763 };
        internal static double Integrate(double a, double b, Func<double, double> f)
        {
            double h = (b - a) / 2, m = (a + b) / 2, s = 0;
            for (int i = 0; i < 8; i++) s += W[i] * f(m + h * X[i]);
            return s * h;
        }
    }
}
