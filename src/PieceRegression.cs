/*
 * Runs a regression suite over piece grouping, hole building and committing, reporting each
 * outcome to the check callback as a label and a pass flag. It runs three scenarios in turn. The
 * first is a three-patch strip plus a copy of one patch lifted 1 mm. The second is a two-row grid
 * of six patches with a 2 mm middle column. The third is two stacked strips, where a hole splits
 * the thin upper one. Each scenario groups the patches, adds a hole center at (100,80) to the
 * plan, builds, then commits into headless documents. Sources and groups are disposed in finally
 * blocks before the variables are reused.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopNotch {
  internal static class PieceRegression {
    /// <summary>
    /// Lifts a plan point onto the saddle z = 0.0025xy, so patches are curved and neighbouring
    /// faces have different normals; for example, P(100,80) has z = 20.
    /// </summary>
    private static Point3d P(double x, double y) { return new Point3d(x, y, .0025 * x * y); }
    /// <summary>
    /// The saddle is bilinear in x and y, so a corner-point patch lies on it exactly, and adjacent
    /// patches share identical edges.
    /// </summary>
    private static Brep Patch(double x0, double x1, double y0, double y1) { return Brep.CreateFromCornerPoints(P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1), GeometryEngine.Tolerance); }
    private static void Dispose(Dictionary<Guid, Brep> pieces, List<SheetGroup> groups) {
      foreach (SheetGroup g in groups) g.Dispose();
      foreach (Brep b in pieces.Values) b.Dispose();
    }
    internal static void Run(Action<string, bool> check) {
      Dictionary<Guid, Brep> pieces = new Dictionary<Guid, Brep>();
      // nearby gets the same footprint as a but is lifted 1 mm in z, so it must not join the
      // strip's group.
      Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid(), nearby = Guid.NewGuid();
      pieces.Add(a, Patch(0, 100, 0, 80));
      pieces.Add(b, Patch(100, 200, 0, 80));
      pieces.Add(c, Patch(200, 300, 0, 80));
      Brep other = Patch(0, 100, 0, 80); other.Transform(Transform.Translation(0, 0, 1)); pieces.Add(nearby, other);
      // Expected result is two groups: the three edge-sharing patches together, and the lifted
      // copy alone.
      List<SheetGroup> groups = PieceEngine.Group(pieces, Vector3d.ZAxis, GeometryEngine.Tolerance);
      try {
        check("独立相邻碎面组成连续板组，1mm外的另一板不误合并", groups.Count == 2 && groups.Any(g => g.Sources.Count == 3));
        SheetGroup g0 = groups.First(g => g.Sources.ContainsKey(a));
        PanelSpec panel = g0.Plan.Panel;
        check("已Join的开放多面板可识别", panel.IsCurved && panel.Original.Faces.Count == 3 && !panel.IsSolid);
        // (100,40) lies on the shared seam between a and b, in the middle of the joined panel, so
        // it is not an outer boundary point.
        check("内部拼缝不当成开孔边", !panel.TryBoundaryCenter(P(100, 40), false, 5, GeometryEngine.Tolerance, out Point3d _));
        using (Curve innerSeam = new LineCurve(P(100, 0), P(100, 80)))
          check("选择内部拼缝时整段拒绝", !PieceEngine.IsOuterGuide(panel, innerSeam, 5, GeometryEngine.Tolerance));
        // (100,80) is where the a|b seam meets the top outer edge.
        check("外沿与拼缝交点可作为一个孔心", panel.TryBoundaryCenter(P(100, 80), false, 5, GeometryEngine.Tolerance, out _));
        // The surface normal is (-ky,-kx,1) with k = 0.0025. At (25,80) that gives
        // (-0.2,-0.0625,1), and at (275,80) it gives (-0.2,-0.6875,1). The cosine between them is
        // about 0.86, below the 0.95 bound.
        Plane local = panel.HolePlane(P(25, 80)), far = panel.HolePlane(P(275, 80));
        check("多面板远端孔位用对应面法线", Math.Abs(local.Normal * far.Normal) < .95);
        using (Curve sideLeft = new LineCurve(P(0, 80), P(100, 80)))
        using (Curve sideRight = new LineCurve(P(100, 80), P(200, 80)))
        using (Brep narrowGap = new Box(Plane.WorldXY, new Interval(99, 101), new Interval(2, 78), new Interval(-50, 150)).ToBrep()) {
          // A one-edge hole on a joined edge is defined by the whole outer
          // guide, not by the short edge on one end of a rectangle.
          Curve[] outerEdges = Curve.JoinCurves(new[] { sideLeft, sideRight }, GeometryEngine.Tolerance);
          try {
            // The box spans x 99..101 and y 2..78, a 2 mm slab straddling the seam. The check
            // expects one center, at the seam end (100,80).
            List<Point3d> bridgedHoles = GeometryEngine.CurveFrameCentersWithinGap(
              outerEdges[0], narrowGap, 2, GeometryEngine.Tolerance);
            check("跨缝边段接成定位线，2mm间隙实体骨架只定位一个孔",
              outerEdges.Length == 1 && bridgedHoles.Count == 1 &&
              bridgedHoles[0].DistanceTo(P(100, 80)) < .01);
          }
          finally { foreach (Curve outer in outerEdges) outer.Dispose(); }
        }
        // Placing the center on the seam makes the hole cut both a and b.
        g0.Plan.Centers.Add(P(100, 80));
        // Total area of all four sources, taken before Build, so a later check can confirm the
        // sources were left unchanged.
        double before = pieces.Values.Sum(x => GeometryEngine.Measure(x));
        PieceEngine.Build(g0, 5, GeometryEngine.Tolerance);
        check("一个孔跨拼缝时自动切两侧板片", g0.Changes.Count == 2 && g0.Changes.All(x => x.Id == a || x.Id == b));
        check("未受影响的第三片保持原对象", !g0.Changes.Any(x => x.Id == c));
        check("附近未连通板不会跨组误切", !g0.Changes.Any(x => x.Id == nearby));
        check("跨缝结果仍为各自独立有效曲面", g0.Changes.All(x => x.Results.Count == 1 && x.Results[0].IsValid && x.Results[0].Faces.Count == 1));
        double originalArea = g0.Changes.Sum(x => GeometryEngine.Measure(x.Original));
        double kept = g0.Changes.Sum(x => x.Results.Sum(y => GeometryEngine.Measure(y)));
        // A radius-5 half disk has area π·25/2 ≈ 39.27. The 38–43 window allows for the curvature
        // of the surface.
        check("跨缝缺口总面积约为R5半圆", originalArea - kept > 38 && originalArea - kept < 43);
        check("全部源曲面在计算后未改动", Math.Abs(before - pieces.Values.Sum(x => GeometryEngine.Measure(x))) < .001);
        // The whole-panel result should equal the trimmed a and b plus the untouched c.
        check("整板与逐片修剪面积一致", Math.Abs(g0.Plan.Results.Sum(x => GeometryEngine.Measure(x)) - (kept + GeometryEngine.Measure(pieces[c]))) < .01);

        // Existing piece names and attributes are the user's workflow data.
        // Do not merely count them: property survival is part of the contract.
        Func<RhinoObject, bool> layerHidden = null;
        using (RhinoDoc testDoc = RhinoDoc.CreateHeadless(null)) {
          // The closure captures testDoc, so it may only be called inside this using block.
          layerHidden = o => !testDoc.Layers[o.Attributes.LayerIndex].IsVisible;
          int layer = testDoc.Layers.Add("片材测试", System.Drawing.Color.CadetBlue);
          int objectGroup = testDoc.Groups.Add("片材分组");
          foreach (KeyValuePair<Guid, Brep> source in pieces) {
            // ObjectId reuses the dictionary key, so document ids match the source Guids that
            // FindId and the commit rely on.
            ObjectAttributes attr = new ObjectAttributes {
              ObjectId = source.Key, Name = "板片_" + source.Key, LayerIndex = layer,
              ObjectColor = System.Drawing.Color.Orange, ColorSource = ObjectColorSource.ColorFromObject
            };
            attr.SetUserString("材料", "铝板");
            attr.AddToGroup(objectGroup);
            testDoc.Objects.AddBrep(source.Value, attr);
          }
          Workflow.CommitPieces(testDoc, new List<SheetGroup> { g0 }, new Options { Backup = true });
          List<RhinoObject> results = testDoc.Objects
            .GetObjectList(ObjectType.Brep).Where(o => o.Attributes.LayerIndex == layer).ToList();
          // The expected 4 objects are the two trimmed results plus c and nearby, all on the test
          // layer.
          check("碎片提交保留独立数量且未触及未切片ID",
            results.Count == 4 && testDoc.Objects.FindId(c) != null && testDoc.Objects.FindId(nearby) != null);
          check("碎片提交保留名称图层颜色用户属性和组", results.All(o =>
            o.Attributes.Name.StartsWith("板片_") && o.Attributes.ObjectColor.ToArgb() == System.Drawing.Color.Orange.ToArgb() &&
            o.Attributes.GetUserString("材料") == "铝板" && o.Attributes.GetGroupList().Contains(objectGroup)));
          ObjectEnumeratorSettings allSource = new ObjectEnumeratorSettings {
            ObjectTypeFilter = ObjectType.Brep | ObjectType.Surface, NormalObjects = true, HiddenObjects = true, LockedObjects = true
          };
          // Backups are found as objects off the test layer. Two are expected, both hidden, with
          // total area equal to the two originals.
          List<RhinoObject> hiddenSources = testDoc.Objects.GetObjectList(allSource)
            .Where(o => o.Attributes.LayerIndex != layer).ToList();
          check("受影响的两片各有隐藏原件备份",
            hiddenSources.Count == 2 && hiddenSources.All(layerHidden) &&
            Math.Abs(hiddenSources.Sum(o => GeometryEngine.Measure((Brep)o.Geometry)) - originalArea) < .01);
        }

        PieceEngine.UseJoinedOutput(g0, true);
        using (RhinoDoc joinedDoc = RhinoDoc.CreateHeadless(null)) {
          foreach (KeyValuePair<Guid, Brep> source in pieces)
            joinedDoc.Objects.AddBrep(source.Value, new ObjectAttributes { ObjectId = source.Key, Name = "完整板" });
          Workflow.CommitPieces(joinedDoc, new List<SheetGroup> { g0 }, new Options { Backup = true });
          List<RhinoObject> joined = joinedDoc.Objects.GetObjectList(ObjectType.Brep).ToList();
          check("开孔后可将三片合成一个完整板对象，附近另一板保留", joined.Count == 2 &&
            joined.Any(o => ((Brep)o.Geometry).Faces.Count == 3 && o.Attributes.Name == "完整板") &&
            joinedDoc.Objects.FindId(nearby) != null);
          ObjectEnumeratorSettings joinedSource = new ObjectEnumeratorSettings {
            ObjectTypeFilter = ObjectType.Brep | ObjectType.Surface, NormalObjects = true, HiddenObjects = true
          };
          // The expected 5 are the joined panel and nearby (visible), plus backups of all three
          // strip patches.
          check("合板模式为全部三片原件创建备份", joinedDoc.Objects.GetObjectList(joinedSource).Count() == 5);
        }
        PieceEngine.UseJoinedOutput(g0, false);
        // After switching back, the check expects three changes holding a single result in total,
        // whose area matches all sources.
        check("独立合板命令输出一个保持原形的开放多面对象", g0.Changes.Count == 3 &&
          g0.Changes.Sum(x => x.Results.Count) == 1 &&
          Math.Abs(g0.Changes[0].Results.Sum(x => GeometryEngine.Measure(x)) -
            g0.Sources.Values.Sum(x => GeometryEngine.Measure(x))) < .01);
      } finally { Dispose(pieces, groups); }

      pieces = new Dictionary<Guid, Brep>();
      Guid tiny = Guid.Empty;
      // Column bounds 0,99,101,200 and row bounds 0,79,80 give six patches. The middle-top one is
      // 2 × 1 mm at x 99..101, y 79..80, entirely inside the R5 hole at (100,80).
      double[] x0 = { 0, 99, 101, 200 }, y0 = { 0, 79, 80 };
      for (int ix = 0; ix < 3; ix++) for (int iy = 0; iy < 2; iy++) {
        Guid g = Guid.NewGuid(); pieces.Add(g, Patch(x0[ix], x0[ix + 1], y0[iy], y0[iy + 1]));
        // Records that middle-top patch, which Build is expected to remove entirely.
        if (ix == 1 && iy == 1) tiny = g;
      }
      groups = PieceEngine.Group(pieces, Vector3d.ZAxis, GeometryEngine.Tolerance);
      try {
        SheetGroup g = groups[0]; g.Plan.Centers.Add(P(100, 80));
        PieceEngine.Build(g, 5, GeometryEngine.Tolerance);
        check("孔内的微小碎面允许完全移除", g.Changes.Any(x => x.Id == tiny && x.Results.Count == 0));
        check("多排六片曲面跨缝开孔后整板仍连续", g.Plan.Results.Count == 1 && g.Plan.Results[0].IsValid);
      } finally { Dispose(pieces, groups); }

      pieces = new Dictionary<Guid, Brep>();
      Guid upper = Guid.NewGuid();
      // The upper strip is only 3 mm tall (y 77..80). The R5 hole at (100,80) cuts right through
      // it, leaving a left and a right segment, and also notches the lower strip.
      pieces.Add(upper, Patch(0, 200, 77, 80)); pieces.Add(Guid.NewGuid(), Patch(0, 200, 0, 77));
      groups = PieceEngine.Group(pieces, Vector3d.ZAxis, GeometryEngine.Tolerance);
      try {
        SheetGroup g = groups[0]; g.Plan.Centers.Add(P(100, 80));
        PieceEngine.Build(g, 5, GeometryEngine.Tolerance);
        check("单片被孔分成两段时保留两段，整体板面仍连续", g.Changes.First(x => x.Id == upper).Results.Count == 2 && g.Plan.Results.Count == 1);
        using (RhinoDoc lockedDoc = RhinoDoc.CreateHeadless(null)) {
          foreach (KeyValuePair<Guid, Brep> source in pieces)
            lockedDoc.Objects.AddBrep(source.Value, new ObjectAttributes { ObjectId = source.Key });
          // With upper locked, the commit is expected to throw InvalidOperationException and leave
          // the document with only its two original breps.
          lockedDoc.Objects.Lock(upper, true);
          bool sawLockedError = false;
          try {
            Workflow.CommitPieces(lockedDoc, groups, new Options { Backup = true });
          } catch (InvalidOperationException) { sawLockedError = true; }
          check("锁定板片提交前整组拒绝且不产生残留物",
            sawLockedError && lockedDoc.Objects.GetObjectList(ObjectType.Brep).Count() == 2);
          lockedDoc.Objects.Unlock(upper, true);
          // Without backup, the expected 3 breps are the two upper segments plus the notched lower
          // strip.
          Workflow.CommitPieces(lockedDoc, groups, new Options { Backup = false });
          check("一片切成两段提交时两个结果都保留", lockedDoc.Objects.GetObjectList(ObjectType.Brep).Count() == 3);
        }
      } finally { Dispose(pieces, groups); }
    }
  }
}
