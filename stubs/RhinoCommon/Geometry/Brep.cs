// Stand-in for the CAD host's API: breps. A brep is a list of faces, each a surface
// and a region of its (u,v) domain held as one NetTopologySuite polygon; loops, trims and edges follow the rings.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Algorithm;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Distance;

namespace Rhino.Geometry
{
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2 }
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }

    public partial class Brep : GeometryBase
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();
        internal readonly List<BrepFace> FaceList = new List<BrepFace>();
        internal double Tolerance = 0.001;
        Topology topology;
        internal Topology Topo => topology ?? (topology = new Topology(this));
        internal void Changed() { topology = null; }

        public Brep() { }
        public BrepFaceList Faces => new BrepFaceList(this);
        public BrepEdgeList Edges => new BrepEdgeList(Topo.Edges);
        public BrepTrimList Trims => new BrepTrimList(Topo.Trims);
        public override bool IsValid => FaceList.Count > 0 && FaceList.All(f => f.Region.IsValid && f.Region.Area > 0);
        public bool IsSolid => FaceList.Count > 0 && Topo.Edges.All(e => e.Valence == EdgeAdjacency.Interior);
        public bool IsManifold => Topo.Edges.All(e => e.Valence != EdgeAdjacency.NonManifold);
        public bool IsSurface => FaceList.Count == 1 && FaceList[0].IsWhole;
        public BrepSolidOrientation SolidOrientation
        { get { if (!IsSolid) return BrepSolidOrientation.None; double v = MassIntegrals.SignedVolume(this); return v > 0 ? BrepSolidOrientation.Outward : v < 0 ? BrepSolidOrientation.Inward : BrepSolidOrientation.Unknown; } }
        public void Flip() { foreach (var f in FaceList) f.Reversed = !f.Reversed; }

        internal BrepFace AddFace(Surface surface, Polygon region, bool reversed = false)
        { var f = new BrepFace(this, surface, region) { Reversed = reversed }; FaceList.Add(f); Changed(); return f; }
        internal static Polygon Rectangle(Interval u, Interval v) => Factory.CreatePolygon(new[] { new Coordinate(u.Min, v.Min), new Coordinate(u.Max, v.Min), new Coordinate(u.Max, v.Max), new Coordinate(u.Min, v.Max), new Coordinate(u.Min, v.Min) });
        internal static Brep FromSurface(Surface surface) { var b = new Brep(); b.AddFace(surface, Rectangle(surface.Domain(0), surface.Domain(1))); return b; }

        /// <summary>One degree-1 face through four corners, u along the first side, v along the last.</summary>
        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            double lu = (corner1.DistanceTo(corner2) + corner4.DistanceTo(corner3)) / 2, lv = (corner1.DistanceTo(corner4) + corner2.DistanceTo(corner3)) / 2;
            if (!(lu > tolerance) || !(lv > tolerance)) return null;
            var s = NurbsSurface.Create(new[] { 0, 0, lu, lu }, new[] { 0, 0, lv, lv }, 1, 1, new[,] { { corner1, corner4 }, { corner2, corner3 } });
            var b = FromSurface(s); b.Tolerance = tolerance; return b;
        }

        /// <summary>Six planar faces whose normals point out of the box.</summary>
        internal static Brep CreateBox(Plane plane, Interval x, Interval y, Interval z)
        {
            Point3d C(int i, int j, int k) => plane.PointAt(i == 0 ? x.Min : x.Max, j == 0 ? y.Min : y.Max, k == 0 ? z.Min : z.Max);
            var center = plane.PointAt(x.Mid, y.Mid, z.Mid); var b = new Brep();
            int[][] quads = { new[] { 0, 2, 6, 4 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 } };
            foreach (var q in quads)
            {
                var p = q.Select(n => C(n & 1, (n >> 1) & 1, (n >> 2) & 1)).ToArray();
                if (Vector3d.CrossProduct(p[1] - p[0], p[3] - p[0]) * (p[0] - center) < 0) p = new[] { p[0], p[3], p[2], p[1] };
                var face = CreateFromCornerPoints(p[0], p[1], p[2], p[3], 0.001);
                b.AddFace(face.FaceList[0].Surface, face.FaceList[0].Region);
            }
            return b;
        }

        public Brep DuplicateBrep()
        {
            var b = new Brep { Tolerance = Tolerance };
            foreach (var f in FaceList) b.AddFace((Surface)f.Surface.Duplicate(), (Polygon)f.Region.Copy(), f.Reversed);
            return b;
        }
        public override GeometryBase Duplicate() => DuplicateBrep();
        public override bool Transform(Transform xform) { foreach (var f in FaceList) f.Surface.Transform(xform); Changed(); return true; }
        /// <summary>
        /// `accurate` is ignored in this stub, so both calls give the same box; in Rhino, false may
        /// give a quicker, larger box.
        /// </summary>
        public override BoundingBox GetBoundingBox(bool accurate) { var box = BoundingBox.Empty; foreach (var f in FaceList) box.Union(f.GetBoundingBox(accurate)); return box; }

        /// <summary>The nearest point of any face: its surface's when that lies on the face, else its nearest edge's.</summary>
        static double BoxDistance(BoundingBox b, Point3d p) => new Vector3d(Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X)), Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y)), Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z))).Length;
        public Point3d ClosestPoint(Point3d testPoint)
        {
            Point3d best = Point3d.Unset; double d = double.MaxValue;
            foreach (var f in FaceList)
            {
                if (f.Surface.ClosestPoint(testPoint, out double u, out double v) && f.IsPointOnFace(u, v) != PointFaceRelation.Exterior)
                { var p = f.PointAt(u, v); if (p.DistanceTo(testPoint) < d) { d = p.DistanceTo(testPoint); best = p; } }
            }
            // An edge whose box is farther than the best point so far cannot hold a nearer one.
            foreach (var e in Topo.Edges) if (BoxDistance(e.Box, testPoint) < d && e.ClosestPoint(testPoint, out double t)) { var p = e.PointAt(t); if (p.DistanceTo(testPoint) < d) { d = p.DistanceTo(testPoint); best = p; } }
            return best;
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
    }

    public partial class BrepFace : Surface
    {
        internal BrepFace(Brep brep, Surface surface, Polygon region) { Brep = brep; Surface = surface; Region = Orient(region); }
        internal Surface Surface; internal Polygon Region; internal bool Reversed;
        public Brep Brep { get; }
        public int FaceIndex => Brep.FaceList.IndexOf(this);
        /// <summary>The outer ring counter-clockwise in (u,v), the holes clockwise.</summary>
        static Polygon Orient(Polygon p)
        {
            LinearRing Ring(LinearRing r, bool ccw) => Orientation.IsCCW(r.CoordinateSequence) == ccw ? r : (LinearRing)r.Reverse();
            return Brep.Factory.CreatePolygon(Ring((LinearRing)p.ExteriorRing, true), p.InteriorRings.Select(r => Ring((LinearRing)r, false)).ToArray());
        }
        internal IEnumerable<LinearRing> Rings => new[] { (LinearRing)Region.ExteriorRing }.Concat(Region.InteriorRings.Cast<LinearRing>());
        internal bool IsWhole => Math.Abs(Region.Area - Domain(0).Length * Domain(1).Length) <= 1e-12 * Region.Area && Region.NumInteriorRings == 0 && Region.ExteriorRing.NumPoints == 5;
        public Surface UnderlyingSurface() => Surface;
        public override Interval Domain(int direction) => Surface.Domain(direction);
        public override Point3d PointAt(double u, double v) => Surface.PointAt(u, v);
        internal override void Evaluate(double u, double v, out Point3d p, out Vector3d du, out Vector3d dv) => Surface.Evaluate(u, v, out p, out du, out dv);
        internal override IEnumerable<Point3d> ShapePoints() => Surface.ShapePoints();
        public override Vector3d NormalAt(double u, double v) { var n = Surface.NormalAt(u, v); return Reversed ? -n : n; }
        public override bool ClosestPoint(Point3d testPoint, out double u, out double v) => Surface.ClosestPoint(testPoint, out u, out v);
        public override bool Transform(Transform xform) { Surface.Transform(xform); Brep.Changed(); return true; }
        public override GeometryBase Duplicate() => DuplicateFace(false);
        public override NurbsSurface ToNurbsSurface() => Surface.ToNurbsSurface();
        public override Curve IsoCurve(int direction, double constantParameter) => Surface.IsoCurve(direction, constantParameter);
        /// <summary>
        /// `duplicateMeshes` is ignored because faces here carry no render meshes; in Rhino, true
        /// also copies the face's meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) { var b = new Brep { Tolerance = Brep.Tolerance }; b.AddFace((Surface)Surface.Duplicate(), (Polygon)Region.Copy(), Reversed); return b; }
        public BrepLoop OuterLoop => Brep.Topo.Loops.First(l => l.Face == this && l.LoopType == BrepLoopType.Outer);

        /// <summary>The (u,v) tolerance that matches a 3-D tolerance at (u,v).</summary>
        internal double UvTolerance(double u, double v, double tolerance)
        { Evaluate(u, v, out _, out var du, out var dv); double scale = Math.Max(1e-12, (du.Length + dv.Length) / 2); return tolerance / scale; }
        public PointFaceRelation IsPointOnFace(double u, double v) => IsPointOnFace(u, v, 1e-6);
        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance)
        {
            var point = Brep.Factory.CreatePoint(new Coordinate(u, v));
            if (Region.Boundary.Distance(point) <= UvTolerance(u, v, tolerance)) return PointFaceRelation.Boundary;
            return Region.Contains(point) ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }

        /// <summary>The images of the region's rings and of a grid of its inner points.</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            // `accurate` is ignored here too, unlike Rhino, where false may give a looser box.
            var box = BoundingBox.Empty; bool planar = Surface is PlaneSurface || Surface.TryGetPlane(out _, 1e-12);
            foreach (var ring in Rings) { var c = ring.Coordinates; for (int i = 0; i + 1 < c.Length; i++) for (int k = 0; k < (planar ? 1 : 16); k++) box.Union(PointAt(c[i].X + (c[i + 1].X - c[i].X) * k / 16, c[i].Y + (c[i + 1].Y - c[i].Y) * k / 16)); }
            if (!planar)
            {
                var env = Region.EnvelopeInternal;
                for (int i = 1; i < 32; i++) for (int j = 1; j < 32; j++)
                    {
                        double u = env.MinX + env.Width * i / 32, v = env.MinY + env.Height * j / 32;
                        if (Region.Contains(Brep.Factory.CreatePoint(new Coordinate(u, v)))) box.Union(PointAt(u, v));
                    }
            }
            return box;
        }
    }

    public sealed class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly Brep brep; internal BrepFaceList(Brep brep) { this.brep = brep; }
        public int Count => brep.FaceList.Count;
        public BrepFace this[int index] => brep.FaceList[index];
        public IEnumerator<BrepFace> GetEnumerator() => brep.FaceList.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class BrepEdgeList : IEnumerable<BrepEdge>
    {
        readonly List<BrepEdge> edges; internal BrepEdgeList(List<BrepEdge> edges) { this.edges = edges; }
        public int Count => edges.Count;
        public BrepEdge this[int index] => edges[index];
        public IEnumerator<BrepEdge> GetEnumerator() => edges.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public sealed class BrepTrimList
    {
        readonly List<BrepTrim> trims; internal BrepTrimList(List<BrepTrim> trims) { this.trims = trims; }
        public BrepTrim this[int index] => trims[index];
    }

    /// <summary>Ring vertices in (u,v) between two of the ring's cuts.</summary>
    public sealed class BrepTrim
    {
        internal BrepTrim(BrepLoop loop, List<Coordinate> uv) { Loop = loop; Uv = uv; }
        internal List<Coordinate> Uv; internal BrepEdge EdgeOf;
        public BrepLoop Loop { get; }
        public BrepFace Face => Loop.Face;
        public int TrimIndex { get; internal set; }
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Uv.Select(c => new Point3d(c.X, c.Y, 0)));
    }

    public sealed class BrepLoop
    {
        internal BrepLoop(BrepFace face, BrepLoopType type) { Face = face; LoopType = type; }
        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        internal readonly List<BrepTrim> TrimList = new List<BrepTrim>();
        public IList<BrepTrim> Trims => TrimList;
        public Curve To3dCurve() => Face.LoopCurve(this);
    }

    /// <summary>An edge: the image on its first trim's face of that trim's (u,v) polyline.</summary>
    public sealed class BrepEdge : Curve
    {
        internal readonly List<BrepTrim> TrimList = new List<BrepTrim>();
        readonly PolylineOnSurface shape;
        internal BrepEdge(BrepTrim first) { TrimList.Add(first); shape = new PolylineOnSurface(first.Face.Surface, first.Uv); }
        public int EdgeIndex { get; internal set; }
        BoundingBox? box; internal BoundingBox Box => box ?? (box = GetBoundingBox(true)).Value;
        public EdgeAdjacency Valence => TrimList.Count == 1 ? EdgeAdjacency.Naked : TrimList.Count == 2 ? EdgeAdjacency.Interior : EdgeAdjacency.NonManifold;
        public int[] TrimIndices() => TrimList.Select(t => t.TrimIndex).ToArray();
        public int[] AdjacentFaces() => TrimList.Select(t => t.Face.FaceIndex).ToArray();
        public override ComponentIndex ComponentIndex() => new ComponentIndex(ComponentIndexType.BrepEdge, EdgeIndex);
        public override Interval Domain => shape.Domain;
        internal override double[] Breaks() => shape.Breaks();
        internal override int SpanSamples => shape.SpanSamples;
        internal override bool ByLength => shape.ByLength;
        public override Point3d PointAt(double t) => shape.PointAt(t);
        public override bool Transform(Transform xform) => throw new NotSupportedException("Transform a duplicate of the edge.");
        public override GeometryBase Duplicate() => shape.Duplicate();
    }

    /// <summary>The image on a surface of a polyline in its (u,v) domain, parameterised by 3-D chord length.</summary>
    sealed class PolylineOnSurface : Curve
    {
        readonly Surface surface; readonly List<Coordinate> uv; readonly Point3d[] points; readonly double[] cumulative; readonly bool flat;
        internal PolylineOnSurface(Surface surface, List<Coordinate> uv)
        {
            this.surface = surface; this.uv = uv; points = uv.Select(c => surface.PointAt(c.X, c.Y)).ToArray(); flat = surface is PlaneSurface || surface.TryGetPlane(out _, 1e-12);
            cumulative = new double[points.Length]; for (int i = 1; i < points.Length; i++) cumulative[i] = cumulative[i - 1] + points[i].DistanceTo(points[i - 1]);
        }
        public override Interval Domain => new Interval(0, cumulative[cumulative.Length - 1]);
        internal override double[] Breaks() => cumulative;
        internal override int SpanSamples => flat ? 1 : 16;
        internal override bool ByLength => flat;
        public override Point3d PointAt(double t)
        {
            int i = Array.BinarySearch(cumulative, t); if (i >= 0) return points[Math.Min(i, points.Length - 1)];
            i = Math.Max(1, Math.Min(points.Length - 1, ~i)); double len = cumulative[i] - cumulative[i - 1], s = len == 0 ? 0 : (t - cumulative[i - 1]) / len;
            if (flat) return points[i - 1] + (points[i] - points[i - 1]) * s;
            return surface.PointAt(uv[i - 1].X + (uv[i].X - uv[i - 1].X) * s, uv[i - 1].Y + (uv[i].Y - uv[i - 1].Y) * s);
        }
        public override bool Transform(Transform xform) { surface.Transform(xform); for (int i = 0; i < points.Length; i++) points[i].Transform(xform); return true; }
        public override GeometryBase Duplicate() => new PolylineOnSurface((Surface)surface.Duplicate(), uv);
    }

    /// <summary>The host never makes extrusions here; the type exists for the project's check of a pick.</summary>
    public sealed class Extrusion : GeometryBase
    {
        Extrusion() { }
        /// <summary>
        /// Throws in this stub; RhinoCommon's Extrusion.ToBrep returns the extrusion converted to a
        /// brep.
        /// </summary>
        public Brep ToBrep() => throw new NotSupportedException();
        public override bool Transform(Transform xform) => throw new NotSupportedException();
        public override BoundingBox GetBoundingBox(bool accurate) => throw new NotSupportedException();
        public override GeometryBase Duplicate() => throw new NotSupportedException();
    }
}
