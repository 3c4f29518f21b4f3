// Stand-in for the CAD host's API (see ../shared/STANDIN.md): intersections, and the extrusion type that picks may hold.
using System;

namespace Rhino.Geometry
{
    /// <summary>The host never makes extrusions here; the type exists for the project's check of a pick.</summary>
    public sealed class Extrusion : Surface
    {
        Extrusion() { }
        public override Interval Domain(int direction) => throw new NotSupportedException();
        public override Point3d PointAt(double u, double v) => throw new NotSupportedException();
        public override bool Transform(Transform xform) => throw new NotSupportedException();
        public override GeometryBase Duplicate() => throw new NotSupportedException();
        public new Brep ToBrep() => throw new NotSupportedException();
    }
}

namespace Rhino.Geometry.Intersect
{
    public static class Intersection
    {
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
            => throw new NotImplementedException("Intersection.CurveBrep");
        public static bool BrepBrep(Brep brepA, Brep brepB, double tolerance, out Curve[] intersectionCurves, out Point3d[] intersectionPoints)
            => throw new NotImplementedException("Intersection.BrepBrep");
    }
}
