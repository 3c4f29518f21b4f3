/*
 * Builds the demo geometry in millimetres. The side panel stands in the plane y=0 and the top
 * panel lies at z=100, so they share the edge from (0,0,100) to (200,0,100), which is where the
 * guide curve runs.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace TopNotch
{
internal static class SampleGeometry
{
  internal static Brep Side(double tolerance)
  { return Brep.CreateFromCornerPoints(new Point3d(0,0,60),new Point3d(200,0,60),new Point3d(200,0,100),new Point3d(0,0,100),tolerance); }
  internal static Brep Top(double tolerance)
  { return Brep.CreateFromCornerPoints(new Point3d(0,0,100),new Point3d(200,0,100),new Point3d(200,120,100),new Point3d(0,120,100),tolerance); }
  /// <summary>
  /// Makes a vertical plane at the given x; gap shifts its near edge to y = gap, short of the
  /// panels' shared edge at y = 0.
  /// </summary>
  internal static Brep Frame(double x,double tolerance,double gap=0)
  { return Brep.CreateFromCornerPoints(new Point3d(x,gap,0),new Point3d(x,120,0),new Point3d(x,120,100),new Point3d(x,gap,100),tolerance); }
  internal static Curve Guide()
  { return new LineCurve(new Point3d(0,0,100),new Point3d(200,0,100)); }
}
}
