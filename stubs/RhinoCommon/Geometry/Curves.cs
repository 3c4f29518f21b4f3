// Stand-in for the CAD host's API (see ../shared/STANDIN.md): geometry objects and curves. A curve is what
// PointAt gives over its Domain; length, closest points and the rest are computed from that.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public enum ComponentIndexType { InvalidType = 0, BrepEdge = 2, BrepFace = 3 }
    public struct ComponentIndex
    {
        public ComponentIndexType ComponentIndexType; public int Index;
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }

    public abstract class GeometryBase : IDisposable
    {
        public virtual bool IsValid => true;
        public abstract bool Transform(Transform xform);
        public abstract BoundingBox GetBoundingBox(bool accurate);
        public abstract GeometryBase Duplicate();
        public virtual ComponentIndex ComponentIndex() => Geometry.ComponentIndex.Unset;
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

    public abstract class Curve : GeometryBase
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

        /// <summary>Length by Gauss-Legendre quadrature of the speed over each smooth span.</summary>
        public virtual double GetLength() => LengthBetween(Domain.T0, Domain.T1);
        internal double LengthBetween(double t0, double t1)
        {
            double sum = 0; var b = Breaks().Where(x => x > Math.Min(t0, t1) && x < Math.Max(t0, t1)).ToList(); b.Insert(0, Math.Min(t0, t1)); b.Add(Math.Max(t0, t1));
            for (int i = 0; i + 1 < b.Count; i++) for (int k = 0; k < 8; k++)
                {
                    double a = b[i] + (b[i + 1] - b[i]) * k / 8, c = b[i] + (b[i + 1] - b[i]) * (k + 1) / 8;
                    sum += Quadrature.Integrate(a, c, t => Speed(t));
                }
            return sum;
        }
        double Speed(double t) { var d = Domain; double h = Math.Max(Math.Abs(d.Length), 1e-9) * 1e-6; return (PointAt(Math.Min(d.Max, t + h)) - PointAt(Math.Max(d.Min, t - h))).Length / (Math.Min(d.Max, t + h) - Math.Max(d.Min, t - h)); }

        public Point3d PointAtNormalizedLength(double length)
        {
            double total = GetLength(), target = total * length; var d = Domain; double lo = d.T0, hi = d.T1;
            if (length <= 0) return PointAtStart; if (length >= 1) return PointAtEnd;
            for (int i = 0; i < 60; i++) { double mid = (lo + hi) / 2; if (LengthBetween(d.T0, mid) < target) lo = mid; else hi = mid; }
            return PointAt((lo + hi) / 2);
        }

        /// <summary>Samples each smooth span, then refines the best sample by golden-section search.</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double t)
        {
            var b = Breaks(); double best = double.MaxValue; t = Domain.T0;
            for (int i = 0; i + 1 < b.Length; i++)
            {
                int n = SpanSamples * 4; double step = (b[i + 1] - b[i]) / n;
                for (int k = 0; k <= n; k++)
                {
                    double s = b[i] + step * k, d = PointAt(s).DistanceTo(testPoint);
                    if (d < best) { best = d; t = s; }
                }
                double lo = Math.Max(b[i], t - step), hi = Math.Min(b[i + 1], t + step);
                if (t < b[i] - 1e-15 || t > b[i + 1] + 1e-15) continue;
                double g = (Math.Sqrt(5) - 1) / 2;
                for (int k = 0; k < 100 && hi - lo > 1e-15 * Math.Max(1, Math.Abs(hi)); k++)
                {
                    double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo);
                    if (PointAt(x1).DistanceTo(testPoint) < PointAt(x2).DistanceTo(testPoint)) hi = x2; else lo = x1;
                }
                double m = (lo + hi) / 2, dm = PointAt(m).DistanceTo(testPoint);
                if (dm <= best) { best = dm; t = m; }
            }
            return true;
        }

        public virtual Curve Trim(Interval domain) => throw new NotImplementedException("Curve.Trim");
        public virtual Curve[] DuplicateSegments() => new Curve[0];
        public bool TryGetArc(out Arc arc, double tolerance) => throw new NotImplementedException("Curve.TryGetArc");
        public double[] ExtremeParameters(Vector3d direction) => throw new NotImplementedException("Curve.ExtremeParameters");
        public bool ClosestPoints(IEnumerable<GeometryBase> geometry, out Point3d pointOnCurve, out Point3d pointOnObject, out int whichGeometry, double maximumDistance)
            => throw new NotImplementedException("Curve.ClosestPoints");
        public Curve[] OffsetOnSurface(BrepFace face, double distance, double fittingTolerance) => throw new NotImplementedException("Curve.OffsetOnSurface");
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => throw new NotImplementedException("Curve.JoinCurves");
        public static Curve ProjectToPlane(Curve curve, Plane plane) => throw new NotImplementedException("Curve.ProjectToPlane");
        public static Curve[] PullToBrepFace(Curve curve, BrepFace face, double tolerance) => throw new NotImplementedException("Curve.PullToBrepFace");
    }

    public class LineCurve : Curve
    {
        Point3d from, to; Interval domain;
        public LineCurve(Point3d from, Point3d to) { this.from = from; this.to = to; domain = new Interval(0, from.DistanceTo(to)); }
        public override Interval Domain => domain;
        public override Point3d PointAt(double t) { double s = domain.NormalizedParameterAt(t); return from + (to - from) * s; }
        internal override int SpanSamples => 1;
        public override double GetLength() => from.DistanceTo(to);
        public override bool ClosestPoint(Point3d p, out double t)
        {
            var d = to - from; double l = d * d; double s = l == 0 ? 0 : Math.Max(0, Math.Min(1, ((p - from) * d) / l)); t = domain.ParameterAt(s); return true;
        }
        public override Vector3d TangentAt(double t) { var v = to - from; v.Unitize(); return v; }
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
        public override Point3d PointAt(double t)
        {
            if (circle != null) return circle.Value.PointAt(t);
            int i = Math.Max(0, Math.Min(points.Count - 2, (int)Math.Floor(t))); double s = t - i;
            return points[i] + (points[i + 1] - points[i]) * s;
        }
        public override bool Transform(Transform xform)
        {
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
