// Stand-in for the CAD host's API: surfaces. A surface is what PointAt gives over
// its (u,v) domain; NurbsSurface is a tensor-product B-spline, PlaneSurface a rectangle of a plane.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public abstract partial class Surface : GeometryBase
    {
        public abstract Interval Domain(int direction);
        public abstract Point3d PointAt(double u, double v);
        /// <summary>The point and its first derivatives; central differences unless a surface knows better.</summary>
        internal virtual void Evaluate(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv)
        {
            p = PointAt(u, v); var a = Domain(0); var b = Domain(1); double hu = a.Length * 1e-6, hv = b.Length * 1e-6;
            double u0 = Math.Max(a.Min, u - hu), u1 = Math.Min(a.Max, u + hu), v0 = Math.Max(b.Min, v - hv), v1 = Math.Min(b.Max, v + hv);
            du = (PointAt(u1, v) - PointAt(u0, v)) / (u1 - u0); dv = (PointAt(u, v1) - PointAt(u, v0)) / (v1 - v0);
        }
        public virtual Vector3d NormalAt(double u, double v) { Evaluate(u, v, out _, out var du, out var dv); var n = Vector3d.CrossProduct(du, dv); n.Unitize(); return n; }
        public bool FrameAt(double u, double v, out Plane frame)
        {
            Evaluate(u, v, out var p, out var du, out var dv); var n = NormalAt(u, v);
            if (!n.IsValid || n.IsTiny()) { frame = Plane.Unset; return false; }
            var x = du - n * (du * n); if (!x.Unitize()) { frame = Plane.Unset; return false; }
            frame = new Plane(p, x, Vector3d.CrossProduct(n, x)); return true;
        }

        /// <summary>A grid search, then Gauss-Newton steps kept inside the domain.</summary>
        public virtual bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            var a = Domain(0); var b = Domain(1); const int n = 8; double best = double.MaxValue; u = a.T0; v = b.T0;
            for (int i = 0; i <= n; i++) for (int j = 0; j <= n; j++)
                {
                    double s = a.ParameterAt((double)i / n), t = b.ParameterAt((double)j / n), d = PointAt(s, t).DistanceTo(testPoint);
                    if (d < best) { best = d; u = s; v = t; }
                }
            // This always returns true, even when the Newton steps fail, while RhinoCommon's
            // ClosestPoint can return false on failure.
            Newton(testPoint, ref u, ref v, true); return true;
        }
        /// <summary>Gauss-Newton steps toward the point; clamped steps stay inside the domain and stop when they no longer bring the surface nearer.</summary>
        internal bool Newton(Point3d testPoint, ref double u, ref double v, bool clamp)
        {
            var a = Domain(0); var b = Domain(1);
            for (int k = 0; k < 100; k++)
            {
                Evaluate(u, v, out var p, out var su, out var sv); var r = testPoint - p;
                double a11 = su * su, a12 = su * sv, a22 = sv * sv, b1 = su * r, b2 = sv * r, det = a11 * a22 - a12 * a12;
                if (Math.Abs(det) < 1e-300) return false;
                double du = (b1 * a22 - b2 * a12) / det, dv = (a11 * b2 - a12 * b1) / det, nu = u + du, nv = v + dv;
                if (clamp)
                {
                    nu = Math.Max(a.Min, Math.Min(a.Max, nu)); nv = Math.Max(b.Min, Math.Min(b.Max, nv));
                    // Along a domain edge the clamped step is retried in the free direction alone.
                    if (nu != u + du && a22 > 0) nv = Math.Max(b.Min, Math.Min(b.Max, v + b2 / a22));
                    if (nv != v + dv && a11 > 0) nu = Math.Max(a.Min, Math.Min(a.Max, u + b1 / a11));
                    if (PointAt(nu, nv).DistanceTo(testPoint) > PointAt(u, v).DistanceTo(testPoint)) break;
                }
                bool done = Math.Abs(nu - u) <= 1e-15 * (1 + Math.Abs(u)) && Math.Abs(nv - v) <= 1e-15 * (1 + Math.Abs(v));
                u = nu; v = nv; if (done) break;
            }
            return true;
        }

        /// <summary>Parameters between which the surface is smooth.</summary>
        internal virtual double[] Breaks(int direction) => new[] { Domain(direction).T0, Domain(direction).T1 };
        public virtual Curve IsoCurve(int direction, double constantParameter) => new SurfaceCurve(this, direction, constantParameter);
        public virtual bool TryGetPlane(out Plane plane, double tolerance)
        {
            var a = Domain(0); var b = Domain(1); plane = Plane.Unset;
            if (!FrameAt(a.Mid, b.Mid, out var frame)) return false;
            foreach (var p in ShapePoints()) if (Math.Abs(frame.DistanceTo(p)) > tolerance) return false;
            plane = frame; return true;
        }
        /// <summary>Points whose flatness shows the surface's: control points for a B-spline.</summary>
        internal virtual IEnumerable<Point3d> ShapePoints()
        {
            var a = Domain(0); var b = Domain(1);
            for (int i = 0; i <= 8; i++) for (int j = 0; j <= 8; j++) yield return PointAt(a.ParameterAt(i / 8.0), b.ParameterAt(j / 8.0));
        }
        /// <summary>
        /// Here this throws for every surface type that does not override it. RhinoCommon converts
        /// any surface, and returns null if the conversion fails.
        /// </summary>
        public virtual NurbsSurface ToNurbsSurface() => throw new NotSupportedException("This surface has no NURBS form here.");
        public Brep ToBrep() => Brep.FromSurface((Surface)Duplicate());
        /// <summary>
        /// The accurate flag is ignored. For surfaces other than NurbsSurface and PlaneSurface the
        /// box holds only a 9 by 9 grid of sampled points, so it can miss a bulge between samples,
        /// where RhinoCommon's accurate box fits the surface tightly.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(ShapePoints());
    }

    /// <summary>The curve of a surface with one parameter held: direction 0 lets u vary.</summary>
    sealed class SurfaceCurve : Curve
    {
        readonly Surface surface; readonly int direction; readonly double c;
        internal SurfaceCurve(Surface surface, int direction, double c) { this.surface = (Surface)surface.Duplicate(); this.direction = direction; this.c = c; }
        public override Interval Domain => surface.Domain(direction);
        public override Point3d PointAt(double t) => direction == 0 ? surface.PointAt(t, c) : surface.PointAt(c, t);
        public override bool Transform(Transform xform) => surface.Transform(xform);
        public override GeometryBase Duplicate() => new SurfaceCurve(surface, direction, c);
    }

    public sealed class PlaneSurface : Surface
    {
        Plane plane; readonly Interval x, y;
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { this.plane = plane; x = xExtents; y = yExtents; }
        public override Interval Domain(int direction) => direction == 0 ? x : y;
        public override Point3d PointAt(double u, double v) => plane.PointAt(u, v);
        internal override void Evaluate(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv) { p = plane.PointAt(u, v); du = plane.XAxis; dv = plane.YAxis; }
        internal override IEnumerable<Point3d> ShapePoints() => new[] { PointAt(x.T0, y.T0), PointAt(x.T1, y.T0), PointAt(x.T1, y.T1), PointAt(x.T0, y.T1) };
        public override bool ClosestPoint(Point3d p, out double u, out double v)
        { plane.ClosestParameter(p, out u, out v); u = Math.Max(x.Min, Math.Min(x.Max, u)); v = Math.Max(y.Min, Math.Min(y.Max, v)); return true; }
        internal override bool Invert(Point3d p, out double u, out double v) => plane.ClosestParameter(p, out u, out v);
        public override bool Transform(Transform xform) => plane.Transform(xform);
        public override GeometryBase Duplicate() => new PlaneSurface(plane, x, y);
        public override NurbsSurface ToNurbsSurface() => NurbsSurface.Create(new[] { x.T0, x.T0, x.T1, x.T1 }, new[] { y.T0, y.T0, y.T1, y.T1 }, 1, 1, new[,] { { PointAt(x.T0, y.T0), PointAt(x.T0, y.T1) }, { PointAt(x.T1, y.T0), PointAt(x.T1, y.T1) } });
    }

    /// <summary>A non-rational tensor-product B-spline surface with clamped knots.</summary>
    public sealed partial class NurbsSurface : Surface
    {
        double[] ku, kv; int pu, pv; Point3d[,] cv;
        internal static NurbsSurface Create(double[] knotsU, double[] knotsV, int degreeU, int degreeV, Point3d[,] points)
            => new NurbsSurface { ku = knotsU, kv = knotsV, pu = degreeU, pv = degreeV, cv = points };
        internal int DegreeU => pu; internal int DegreeV => pv; internal double[] KnotsU => ku; internal double[] KnotsV => kv; internal Point3d[,] Points => cv;

        /// <summary>points run along v first (point index = i·vCount + j); uniform clamped knots over a domain as long as the control polygon.</summary>
        public static NurbsSurface CreateFromPoints(IEnumerable<Point3d> points, int uCount, int vCount, int uDegree, int vDegree)
        {
            var list = points.ToList(); var grid = new Point3d[uCount, vCount];
            for (int i = 0; i < uCount; i++) for (int j = 0; j < vCount; j++) grid[i, j] = list[i * vCount + j];
            double lu = 0, lv = 0;
            for (int i = 0; i + 1 < uCount; i++) for (int j = 0; j < vCount; j++) lu += grid[i + 1, j].DistanceTo(grid[i, j]) / vCount;
            for (int j = 0; j + 1 < vCount; j++) for (int i = 0; i < uCount; i++) lv += grid[i, j + 1].DistanceTo(grid[i, j]) / uCount;
            return Create(Knots(uCount, uDegree, lu), Knots(vCount, vDegree, lv), uDegree, vDegree, grid);
        }
        static double[] Knots(int count, int degree, double length)
        {
            var k = new double[count + degree + 1]; int spans = count - degree;
            for (int i = 0; i < k.Length; i++) k[i] = length * Math.Max(0, Math.Min(spans, i - degree)) / spans;
            return k;
        }

        public override Interval Domain(int direction) => direction == 0 ? new Interval(ku[pu], ku[ku.Length - pu - 1]) : new Interval(kv[pv], kv[kv.Length - pv - 1]);
        static int Span(double[] k, int p, int n, double t)
        {
            if (t >= k[n]) return n - 1; if (t <= k[p]) return p;
            int lo = p, hi = n; while (hi - lo > 1) { int mid = (lo + hi) / 2; if (t < k[mid]) hi = mid; else lo = mid; }
            return lo;
        }
        /// <summary>The p+1 basis functions that are not zero at t, and their derivatives.</summary>
        static void Basis(double[] k, int p, int span, double t, double[] n, double[] d)
        {
            var left = new double[p + 1]; var right = new double[p + 1]; var lower = new double[p + 1]; n[0] = 1;
            for (int j = 1; j <= p; j++)
            {
                if (j == p) Array.Copy(n, lower, p);
                left[j] = t - k[span + 1 - j]; right[j] = k[span + j] - t; double saved = 0;
                for (int r = 0; r < j; r++) { double temp = n[r] / (right[r + 1] + left[j - r]); n[r] = saved + right[r + 1] * temp; saved = left[j - r] * temp; }
                n[j] = saved;
            }
            if (p == 0) { d[0] = 0; return; }
            for (int i = 0; i <= p; i++)
            {
                int j = span - p + i; double a = i >= 1 ? lower[i - 1] / (k[j + p] - k[j]) : 0, b = i < p ? lower[i] / (k[j + p + 1] - k[j + 1]) : 0;
                d[i] = p * (a - b);
            }
        }
        internal override void Evaluate(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv)
        {
            int nu = cv.GetLength(0), nv = cv.GetLength(1), su = Span(ku, pu, nu, u), sv = Span(kv, pv, nv, v);
            if (pu == 1 && pv == 1)
            {
                // Bilinear within the span: the common case of corner-point faces, without the general basis.
                double lu = ku[su + 1] - ku[su], lv = kv[sv + 1] - kv[sv], s = (u - ku[su]) / lu, t = (v - kv[sv]) / lv;
                Vector3d c00 = (Vector3d)cv[su - 1, sv - 1], c10 = (Vector3d)cv[su, sv - 1], c01 = (Vector3d)cv[su - 1, sv], c11 = (Vector3d)cv[su, sv];
                p = (Point3d)(c00 * ((1 - s) * (1 - t)) + c10 * (s * (1 - t)) + c01 * ((1 - s) * t) + c11 * (s * t));
                du = ((c10 - c00) * (1 - t) + (c11 - c01) * t) / lu; dv = ((c01 - c00) * (1 - s) + (c11 - c10) * s) / lv; return;
            }
            double[] bu = new double[pu + 1], du1 = new double[pu + 1], bv = new double[pv + 1], dv1 = new double[pv + 1];
            Basis(ku, pu, su, u, bu, du1); Basis(kv, pv, sv, v, bv, dv1);
            double x = 0, y = 0, z = 0; du = Vector3d.Zero; dv = Vector3d.Zero;
            for (int i = 0; i <= pu; i++) for (int j = 0; j <= pv; j++)
                {
                    var c = cv[su - pu + i, sv - pv + j]; double w = bu[i] * bv[j];
                    x += w * c.X; y += w * c.Y; z += w * c.Z; du += (Vector3d)c * (du1[i] * bv[j]); dv += (Vector3d)c * (bu[i] * dv1[j]);
                }
            p = new Point3d(x, y, z);
        }
        public override Point3d PointAt(double u, double v) { Evaluate(u, v, out var p, out _, out _); return p; }
        internal override IEnumerable<Point3d> ShapePoints() => cv.Cast<Point3d>();
        internal override double[] Breaks(int direction) { var d = Domain(direction); return (direction == 0 ? ku : kv).Where(k => k >= d.Min && k <= d.Max).Distinct().ToArray(); }
        public override bool Transform(Transform xform) { for (int i = 0; i < cv.GetLength(0); i++) for (int j = 0; j < cv.GetLength(1); j++) cv[i, j].Transform(xform); return true; }
        public override GeometryBase Duplicate() => Create((double[])ku.Clone(), (double[])kv.Clone(), pu, pv, (Point3d[,])cv.Clone());
        public override NurbsSurface ToNurbsSurface() => (NurbsSurface)Duplicate();
    }
}
