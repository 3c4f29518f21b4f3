// Stand-in for the CAD host's API: geometry values, written from their callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point2d
    {
        public double X, Y;
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d Unset => new Point2d(RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    }

    public struct Vector3d
    {
        public double X, Y, Z;
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsTiny() => Math.Abs(X) <= 1e-12 && Math.Abs(Y) <= 1e-12 && Math.Abs(Z) <= 1e-12;
        public bool Unitize() { double l = Length; if (!(l > 1e-300) || !IsValid) return false; X /= l; Y /= l; Z /= l; return true; }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Point3d
    {
        public double X, Y, Z;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
        public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
        public double DistanceTo(Point3d o) => (this - o).Length;
        /// <summary>
        /// Only the top three rows are applied, so no division by w happens in this stub;
        /// RhinoCommon's Point3d.Transform divides by the transformed w, which matters for a
        /// projective matrix.
        /// </summary>
        public void Transform(Transform t) { this = t.Apply(X, Y, Z, 1); }
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public override string ToString() => $"{X},{Y},{Z}";
    }

    public struct Interval
    {
        public double T0, T1;
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double Mid => (T0 + T1) / 2;
        public double Length => T1 - T0;
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double ParameterAt(double normalized) => T0 + (T1 - T0) * normalized;
        public double NormalizedParameterAt(double t) => T1 == T0 ? 0 : (t - T0) / (T1 - T0);
    }

    public struct Plane
    {
        public Point3d Origin; public Vector3d XAxis, YAxis, ZAxis;
        public Vector3d Normal => ZAxis;
        public Plane(Point3d origin, Vector3d normal)
        {
            Origin = origin; ZAxis = normal; ZAxis.Unitize();
            // Any in-plane X will do; this one is the world axis least aligned with the normal, made perpendicular.
            Vector3d seed = Math.Abs(ZAxis.X) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
            XAxis = seed - ZAxis * (seed * ZAxis); XAxis.Unitize(); YAxis = Vector3d.CrossProduct(ZAxis, XAxis);
        }
        public Plane(Point3d origin, Vector3d x, Vector3d y)
        {
            Origin = origin; XAxis = x; XAxis.Unitize(); YAxis = y - XAxis * (y * XAxis); YAxis.Unitize(); ZAxis = Vector3d.CrossProduct(XAxis, YAxis);
        }
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        /// <summary>
        /// Only the origin and the normal's length are checked in this stub; RhinoCommon also
        /// requires the X and Y axes to be unit length and perpendicular to each other and to the
        /// normal.
        /// </summary>
        public bool IsValid => Origin.IsValid && ZAxis.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6;
        public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
        public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
        public bool ClosestParameter(Point3d p, out double u, out double v) { var d = p - Origin; u = d * XAxis; v = d * YAxis; return true; }
        public Point3d ClosestPoint(Point3d p) { ClosestParameter(p, out double u, out double v); return PointAt(u, v); }
        public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
        public bool Transform(Transform t)
        {
            var o = Origin; o.Transform(t); var x = Origin + XAxis; x.Transform(t); var y = Origin + YAxis; y.Transform(t);
            this = new Plane(o, x - o, y - o); return true;
        }
    }

    /// <summary>A 4 × 4 affine matrix, applied to column vectors.</summary>
    public struct Transform
    {
        double[,] m;
        /// <summary>
        /// A default Transform, such as new Transform(), reads as the identity in this stub because
        /// the matrix starts null and is filled lazily; in RhinoCommon the struct's fields default
        /// to zero, so new Transform() is the zero matrix and only Transform.Identity gives the
        /// identity.
        /// </summary>
        double[,] M => m ?? (m = new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } });
        public double this[int r, int c] { get => M[r, c]; set => M[r, c] = value; }
        public static Transform Identity => new Transform();
        internal Point3d Apply(double x, double y, double z, double w)
        {
            var a = M; return new Point3d(a[0, 0] * x + a[0, 1] * y + a[0, 2] * z + a[0, 3] * w, a[1, 0] * x + a[1, 1] * y + a[1, 2] * z + a[1, 3] * w, a[2, 0] * x + a[2, 1] * y + a[2, 2] * z + a[2, 3] * w);
        }
        public static Transform Translation(Vector3d v) { var t = Identity; t[0, 3] = v.X; t[1, 3] = v.Y; t[2, 3] = v.Z; return t; }
        public static Transform Translation(double x, double y, double z) => Translation(new Vector3d(x, y, z));
        public static Transform Scale(Point3d center, double s)
        { var t = Identity; for (int i = 0; i < 3; i++) t[i, i] = s; t[0, 3] = center.X * (1 - s); t[1, 3] = center.Y * (1 - s); t[2, 3] = center.Z * (1 - s); return t; }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            axis.Unitize(); double c = Math.Cos(angle), s = Math.Sin(angle), k = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r[0, 0] = c + x * x * k; r[0, 1] = x * y * k - z * s; r[0, 2] = x * z * k + y * s;
            r[1, 0] = y * x * k + z * s; r[1, 1] = c + y * y * k; r[1, 2] = y * z * k - x * s;
            r[2, 0] = z * x * k - y * s; r[2, 1] = z * y * k + x * s; r[2, 2] = c + z * z * k;
            return Translation((Vector3d)center) * r * Translation(-(Vector3d)center);
        }
        public static Transform PlaneToPlane(Plane from, Plane to)
        {
            // Coordinates in 'from' become the same coordinates in 'to'.
            var a = Identity; var b = Identity; Vector3d[] f = { from.XAxis, from.YAxis, from.ZAxis }, g = { to.XAxis, to.YAxis, to.ZAxis };
            for (int i = 0; i < 3; i++) { a[i, 0] = f[i].X; a[i, 1] = f[i].Y; a[i, 2] = f[i].Z; }
            for (int j = 0; j < 3; j++) { b[0, j] = g[j].X; b[1, j] = g[j].Y; b[2, j] = g[j].Z; }
            return Translation((Vector3d)to.Origin) * b * a * Translation(-(Vector3d)from.Origin);
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new Transform(); var x = a.M; var y = b.M; var z = new double[4, 4];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) z[i, j] += x[i, k] * y[k, j];
            r.m = z; return r;
        }
    }

    public struct BoundingBox
    {
        public Point3d Min, Max;
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(IEnumerable<Point3d> points) { this = Empty; foreach (var p in points) Union(p); }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;
        public Point3d Center => new Point3d((Min.X + Max.X) / 2, (Min.Y + Max.Y) / 2, (Min.Z + Max.Z) / 2);
        public void Union(Point3d p)
        {
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z)); Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (b.IsValid) { Union(b.Min); Union(b.Max); } }
        public Point3d[] GetCorners()
        {
            var r = new Point3d[8]; for (int i = 0; i < 8; i++) r[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z); return r;
        }
    }

    public struct Circle
    {
        public Plane Plane; public double Radius;
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.XAxis, Vector3d.YAxis), radius) { }
        public Point3d Center => Plane.Origin;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromCircle(this);
    }

    public struct Arc
    {
        public Plane Plane; public double Radius; public double Angle;
        public Point3d Center => Plane.Origin;
    }

    public struct Rectangle3d
    {
        public Plane Plane; public Interval X, Y;
        public Rectangle3d(Plane plane, Interval x, Interval y) { Plane = plane; X = x; Y = y; }
        public NurbsCurve ToNurbsCurve() => NurbsCurve.FromPolyline(new[] { Plane.PointAt(X.T0, Y.T0), Plane.PointAt(X.T1, Y.T0), Plane.PointAt(X.T1, Y.T1), Plane.PointAt(X.T0, Y.T1), Plane.PointAt(X.T0, Y.T0) });
    }

    public struct Box
    {
        public Plane Plane; public Interval X, Y, Z;
        public Box(Plane plane, Interval x, Interval y, Interval z) { Plane = plane; X = x; Y = y; Z = z; }
        public Brep ToBrep() => Brep.CreateBox(Plane, X, Y, Z);
    }

    public struct Cylinder
    {
        public Circle BaseCircle; public double TotalHeight;
        public Cylinder(Circle baseCircle, double height) { BaseCircle = baseCircle; TotalHeight = height; }
        /// <summary>The side swept from the base circle, and caps facing out.</summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            var axis = BaseCircle.Plane.Normal * TotalHeight; var side = new ExtrusionSurface(BaseCircle.ToNurbsCurve(), axis); var b = new Brep();
            b.AddFace(side, Brep.Rectangle(side.Domain(0), side.Domain(1))); double tolerance = Math.Min(0.001, BaseCircle.Radius * 1e-4);
            if (capBottom) { var cap = Brep.CreatePlanarBreps(new[] { BaseCircle.ToNurbsCurve() }, tolerance)[0].FaceList[0]; b.AddFace(cap.Surface, cap.Region, true); }
            if (capTop) { var c = BaseCircle; c.Plane.Origin += axis; var cap = Brep.CreatePlanarBreps(new[] { c.ToNurbsCurve() }, tolerance)[0].FaceList[0]; b.AddFace(cap.Surface, cap.Region); }
            return b;
        }
    }
}
