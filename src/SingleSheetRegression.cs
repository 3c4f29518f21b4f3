/*
 * Runs regression checks for edge inset, single-face rebuild, notch cutting and document commit.
 * Each result goes to the supplied callback as a label and a pass flag. Test inputs are flat
 * rectangles or twisted patches on z = 0.0025·x·y, and many are split or joined so that a seam
 * runs through them. CheckRebuild passes each seamed input to SingleSheet.Rebuild, then compares
 * area, bounds and Verify against the source, including a nudged copy that Verify must reject. The
 * edge finders depend on the fixed sizes of these inputs, and every brep created is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace TopNotch
{
  internal static class SingleSheetRegression
  {
    /// <summary>
    /// A height of 0.0025·x·y gives a doubly curved patch that stays flat along x = 0 and y = 0;
    /// for example P(100,80) has z = 20 and P(200,80) has z = 40.
    /// </summary>
    private static Point3d P(double x, double y) { return new Point3d(x, y, 0.0025 * x * y); }
    /// <summary>
    /// Returns the first naked edge whose two ends both lie on x = 0, and throws when none matches.
    /// TopEdgeIndex and RightEdgeIndex repeat this for y = 100 and x = 200, so they only work on
    /// the 100-high, 200-wide test sheets.
    /// </summary>
    private static int LeftEdgeIndex(Brep brep)
    {
      for (int index = 0; index < brep.Edges.Count; index++)
      {
        if (brep.Edges[index].Valence == EdgeAdjacency.Naked && Math.Abs(brep.Edges[index].PointAtStart.X) < 1e-8 && Math.Abs(brep.Edges[index].PointAtEnd.X) < 1e-8) return index;
      }
      throw new InvalidOperationException("Left boundary edge was not found.");
    }
    private static int TopEdgeIndex(Brep brep)
    {
      for (int index = 0; index < brep.Edges.Count; index++)
      {
        if (brep.Edges[index].Valence == EdgeAdjacency.Naked && Math.Abs(brep.Edges[index].PointAtStart.Y - 100) < 1e-8 && Math.Abs(brep.Edges[index].PointAtEnd.Y - 100) < 1e-8) return index;
      }
      throw new InvalidOperationException("Top boundary edge was not found.");
    }
    private static int RightEdgeIndex(Brep brep)
    {
      for (int index = 0; index < brep.Edges.Count; index++)
      {
        if (brep.Edges[index].Valence == EdgeAdjacency.Naked && Math.Abs(brep.Edges[index].PointAtStart.X - 200) < 1e-8 && Math.Abs(brep.Edges[index].PointAtEnd.X - 200) < 1e-8) return index;
      }
      throw new InvalidOperationException("Right boundary edge was not found.");
    }
    /// <summary>
    /// Builds one four-corner surface over x0..x1 by 0..80 on the twisted height field, so adjacent
    /// patches share the exact seam points at their common x.
    /// </summary>
    private static Brep Patch(double x0, double x1)
    { return Brep.CreateFromCornerPoints(P(x0, 0), P(x1, 0), P(x1, 80), P(x0, 80), GeometryEngine.Tolerance); }
    /// <summary>
    /// Rebuild throws on input it rejects, and nothing here catches the exception, so such a
    /// failure ends Run. Each call overwrites the gap out value and it is never checked.
    /// </summary>
    private static void CheckRebuild(Brep source, Action<string,bool> check, string name)
    {
      double gap; using (Brep rebuilt = SingleSheet.Rebuild(source, GeometryEngine.Tolerance, out gap))
      {
        check(name+"生成真正单面且无内部边", rebuilt.Faces.Count == 1 && rebuilt.Edges.All(e => e.Valence == EdgeAdjacency.Naked));
        // Area must match within 1e-6 and both bounding-box corners within 1e-7, so the rebuilt
        // face can neither grow nor shift.
        check(name+"面积及包围尺寸保持", Math.Abs(SingleSheet.Area(rebuilt) - SingleSheet.Area(source)) < 1e-6
          && rebuilt.GetBoundingBox(true).Min.DistanceTo(source.GetBoundingBox(true).Min) < 1e-7
          && rebuilt.GetBoundingBox(true).Max.DistanceTo(source.GetBoundingBox(true).Max) < 1e-7);
        check(name+"双向边界及曲面检查", SingleSheet.Verify(source, rebuilt, SingleSheet.Precision(source,GeometryEngine.Tolerance), out gap));
        using (Brep moved = rebuilt.DuplicateBrep())
        {
          // The check expects the precision from Precision to be finer than this 0.001 lift, so
          // Verify must fail on the moved copy.
          moved.Transform(Transform.Translation(0,0,.001));
          check(name+"尺寸检查拒绝位移", !SingleSheet.Verify(source, moved, SingleSheet.Precision(source,GeometryEngine.Tolerance), out gap));
        }
      }
    }

    internal static void Run(Action<string,bool> check)
    {
      using (Brep surface=new PlaneSurface(Plane.WorldXY,new Interval(0,200),new Interval(0,100)).ToBrep())
      using (Brep inset=InsetSurface9.CreateInset(surface,new[] {LeftEdgeIndex(surface)},9,GeometryEngine.Tolerance))
      {
        // Insetting the left edge of the 200 by 100 sheet by 9 leaves 191 × 100 = 19100 and moves
        // only the minimum corner, to (9,0,0).
        check("只沿所选整条边向内缩9mm，其余三边不动", inset.IsValid && Math.Abs(SingleSheet.Area(inset) - 19100) < .01
          && inset.GetBoundingBox(true).Min.DistanceTo(new Point3d(9,0,0)) < .01 && inset.GetBoundingBox(true).Max.DistanceTo(new Point3d(200,100,0)) < .01);
      }
      using (Brep two=new PlaneSurface(Plane.WorldXY,new Interval(0,200),new Interval(0,100)).ToBrep())
      using (Brep twoInset=InsetSurface9.CreateInset(two,new[] {LeftEdgeIndex(two),RightEdgeIndex(two)},9,GeometryEngine.Tolerance))
      {
        // With both left and right inset, 182 × 100 = 18200 and the box spans x from 9 to 191.
        check("一次多选两条单边并分别内缩", twoInset.IsValid && Math.Abs(SingleSheet.Area(twoInset) - 18200) < .01
          && twoInset.GetBoundingBox(true).Min.DistanceTo(new Point3d(9,0,0)) < .01 && twoInset.GetBoundingBox(true).Max.DistanceTo(new Point3d(191,100,0)) < .01);
      }
      using (Brep left=new PlaneSurface(Plane.WorldXY,new Interval(0,100),new Interval(0,100)).ToBrep())
      using (Brep right=new PlaneSurface(Plane.WorldXY,new Interval(100,200),new Interval(0,100)).ToBrep())
      {
        // Joining two 100 by 100 plates at x = 100 gives a two-face brep whose top boundary may be
        // split at the seam. Only joinedStrips[0] is used, but every returned brep is disposed.
        Brep[] joinedStrips=Brep.JoinBreps(new[] {left,right},GeometryEngine.Tolerance);
        try
        {
          // TopEdgeIndex returns a single naked top segment, yet 200 × 91 = 18200 needs the inset
          // along the full 200 width. The whole side must therefore be offset across the seam
          // while both faces remain.
          using (Brep joinedInset=InsetSurface9.CreateInset(joinedStrips[0],new[] {TopEdgeIndex(joinedStrips[0])},9,GeometryEngine.Tolerance))
          {
            double joinedInsetArea=SingleSheet.Area(joinedInset); BoundingBox joinedInsetBox=joinedInset.GetBoundingBox(true);
            check("组合双片沿碎段组成的整条侧边内缩并保留转角及其他边", joinedInset.IsValid && joinedInset.Faces.Count == 2 && Math.Abs(joinedInsetArea - 18200) < .01
              && joinedInsetBox.Min.DistanceTo(new Point3d(0,0,0)) < .01 && joinedInsetBox.Max.DistanceTo(new Point3d(200,91,0)) < .01);
          }
          // The bottom edge is picked inline by the same rule at y = 0. Insetting top and bottom
          // leaves 200 × 82 = 16400, with y from 9 to 91.
          using (Brep joinedStripInset=InsetSurface9.CreateInset(joinedStrips[0],new[] {TopEdgeIndex(joinedStrips[0]),joinedStrips[0].Edges.First(e => e.Valence == EdgeAdjacency.Naked && Math.Abs(e.PointAtStart.Y) < 1e-8 && Math.Abs(e.PointAtEnd.Y) < 1e-8).EdgeIndex},9,GeometryEngine.Tolerance))
          {
            check("组合碎面一次选择多条单边并跨缝内缩", joinedStripInset.IsValid && Math.Abs(SingleSheet.Area(joinedStripInset) - 16400) < .01
              && joinedStripInset.GetBoundingBox(true).Min.DistanceTo(new Point3d(0,9,0)) < .01 && joinedStripInset.GetBoundingBox(true).Max.DistanceTo(new Point3d(200,91,0)) < .01);
          }
        }
        finally { foreach (Brep item in joinedStrips) item.Dispose(); }
      }
      using (Brep flatLeft=new PlaneSurface(Plane.WorldXY,new Interval(0,100),new Interval(0,80)).ToBrep())
      using (Brep flatRight=new PlaneSurface(Plane.WorldXY,new Interval(100,200),new Interval(0,80)).ToBrep())
      {
        Brep[] straight=Brep.JoinBreps(new[] {flatLeft,flatRight},GeometryEngine.Tolerance);
        try { CheckRebuild(straight[0],check,"平面碎板"); }
        finally { foreach (Brep item in straight) item.Dispose(); }
      }
      using (Brep twisted=Patch(0,200))
      {
        // The v-direction isocurve at the middle of the u domain splits the single patch into two
        // faces that share one base surface.
        Interval d=twisted.Faces[0].Domain(0); double mid=d.Mid;
        using (Curve c=twisted.Faces[0].IsoCurve(1,mid)) using (Brep sameTwisted=twisted.Faces[0].Split(new[] {c},GeometryEngine.Tolerance))
        {
          check("同基面双曲碎面测试输入有两面", sameTwisted!=null && sameTwisted.Faces.Count==2);
          CheckRebuild(sameTwisted,check,"同基面双曲板");
        }
      }
      using (Brep left=Patch(0,100)) using (Brep right=Patch(100,200))
      {
        Brep[] joined=Brep.JoinBreps(new[] {left,right},GeometryEngine.Tolerance);
        try
        {
          CheckRebuild(joined[0],check,"独立双曲片");
          // Fresh Guids key the two original patches. The same keys later become ObjectId values,
          // so the commit can find these objects in the document.
          Dictionary<Guid,Brep> source=new Dictionary<Guid,Brep> { {Guid.NewGuid(),left},{Guid.NewGuid(),right} };
          List<SheetGroup> groups=PieceEngine.Group(source,Vector3d.ZAxis,GeometryEngine.Tolerance);
          try
          {
            // Assumes grouping returned at least one group. The notch centre P(100,80) sits on the
            // top edge at the seam, at z = 20.
            SheetGroup group=groups[0]; group.Plan.Centers.Add(P(100,80));
            // Build runs before BuildSingleCut, and both use radius 5.
            PieceEngine.Build(group,5,GeometryEngine.Tolerance); PieceEngine.BuildSingleCut(group,5,GeometryEngine.Tolerance);
            check("重建后R5切口仍为有效单面", group.SingleCut != null && group.SingleCut.Faces.Count == 1 && group.SingleCut.IsValid);
            if (group.SingleCut != null)
            {
              // The 38 to 43 window brackets 39.27, which is half of π·5², the area a radius-5
              // circle centred on the boundary would cover on a flat sheet.
              check("R5缺口面积正确", GeometryEngine.Measure(joined[0])-GeometryEngine.Measure(group.SingleCut) > 38 && GeometryEngine.Measure(joined[0])-GeometryEngine.Measure(group.SingleCut) < 43);
              PieceEngine.UseSingleOutput(group,group.SingleCut);
              using (RhinoDoc doc=RhinoDoc.CreateHeadless(null))
              {
                // WireDensity starts at 2 so the check below can see the commit change it to -1.
                foreach (KeyValuePair<Guid,Brep> item in source) doc.Objects.AddBrep(item.Value,new ObjectAttributes { ObjectId=item.Key, Name="原板", WireDensity=2 });
                Workflow.CommitPieces(doc,groups,new Options { Backup=true });
                List<RhinoObject> objects=doc.Objects.GetObjectList(ObjectType.Brep).ToList();
                check("提交单面且关闭等参线保留名称",objects.Count==1&&((Brep)objects[0].Geometry).Faces.Count==1&&objects[0].Attributes.WireDensity==-1&&objects[0].Attributes.Name=="原板");
                ObjectEnumeratorSettings hidden=new ObjectEnumeratorSettings { ObjectTypeFilter=ObjectType.Brep|ObjectType.Surface,NormalObjects=true,HiddenObjects=true };
                // Counting both normal and hidden breps, one committed sheet plus one hidden
                // backup per source plate gives 3.
                check("两片原板都有隐藏备份",doc.Objects.GetObjectList(hidden).Count()==3);
              }
            }
          }
          finally { foreach (SheetGroup group in groups) group.Dispose(); }
          // Rotating 0.72 radians about (1,2,3) after the group work checks that rebuild and its
          // comparisons do not rely on world-aligned geometry.
          Transform oblique=Transform.Rotation(0.72,new Vector3d(1,2,3),Point3d.Origin); joined[0].Transform(oblique); CheckRebuild(joined[0],check,"旋转双曲板");
        }
        finally { foreach (Brep item in joined) item.Dispose(); }
      }
      // The right patch turns about the seam line from P(100,0) to P(100,80) by 0.2 and then 5
      // degrees. Both slight folds are still expected to rebuild into one face, unlike the right
      // angle tested later.
      foreach(double degree in new double[] {0.2,5.0})using(Brep left=Patch(0,100))using(Brep right=Patch(100,200)){Transform bend=Transform.Rotation(degree*Math.PI/180,P(100,80)-P(100,0),P(100,0));right.Transform(bend);Brep[] bent=Brep.JoinBreps(new[] {left,right},GeometryEngine.Tolerance);try{CheckRebuild(bent[0],check,"双曲碎片接缝微折"+degree+"度");}finally{foreach(Brep item in bent)item.Dispose();}}
      using (Brep thirds=Patch(-100,300))
      {
        Interval d=thirds.Faces[0].Domain(0);
        // The cuts sit at 1/4, 1/2 and 3/4 of the u domain. The centroid filter below relies on
        // this to give seams near x = 0, 100 and 200, so the two middle pieces are trimmed parts of
        // one base surface.
        using (Curve c1=thirds.Faces[0].IsoCurve(1,d.ParameterAt(0.25))) using (Curve c2=thirds.Faces[0].IsoCurve(1,d.ParameterAt(0.50))) using (Curve c3=thirds.Faces[0].IsoCurve(1,d.ParameterAt(0.75))) using (Brep multi=thirds.Faces[0].Split(new[] { c1,c2,c3 },GeometryEngine.Tolerance))
        {
          List<Brep> kept=new List<Brep>();
          // Piece centroids near x = -50, 50, 150 and 250 mean only the two middle pieces pass the
          // 0 < x < 200 filter. Each kept piece is copied into its own brep before rejoining.
          foreach(BrepFace face in multi.Faces){using(AreaMassProperties mass=AreaMassProperties.Compute(face)) if(mass.Centroid.X>0&&mass.Centroid.X<200)kept.Add(face.DuplicateFace(false));}
          Brep[] rejoined=Brep.JoinBreps(kept,GeometryEngine.Tolerance);
          try{CheckRebuild(rejoined[0],check,"裁剪后的同基双曲板");}
          finally{foreach(Brep item in rejoined)item.Dispose();foreach(Brep item in kept)item.Dispose();}
        }
      }
      // A horizontal plate and a vertical side meet at a right angle along y = 80.
      using (Brep top=Brep.CreateFromCornerPoints(new Point3d(0,0,0),new Point3d(100,0,0),new Point3d(100,80,0),new Point3d(0,80,0),GeometryEngine.Tolerance))
      using (Brep side=Brep.CreateFromCornerPoints(new Point3d(0,80,0),new Point3d(100,80,0),new Point3d(100,80,50),new Point3d(0,80,50),GeometryEngine.Tolerance))
      {
        Brep[] joint=Brep.JoinBreps(new[] {top,side},GeometryEngine.Tolerance);
        try
        {
          bool rejected=false;
          // Rebuild must throw InvalidOperationException here, and the joined input and both parts
          // must keep their original face counts.
          try { using(Brep rebuilt=SingleSheet.Rebuild(joint[0],GeometryEngine.Tolerance,out _)) { } }
          catch(InvalidOperationException) { rejected=true; }
          check("顶板侧板折角拒绝且原件不变",rejected&&joint[0].Faces.Count==2&&top.Faces.Count==1&&side.Faces.Count==1);
        }
        finally { foreach(Brep item in joint) item.Dispose(); }
      }
      // A 200 by 80 outline with a radius-8 hole at (60,40) makes a planar face with an inner
      // loop. Splitting at x = 100 leaves the hole, which spans x 52 to 68, wholly in the left
      // piece, so the rebuild must keep it.
      using (Curve outer=new Rectangle3d(Plane.WorldXY,new Interval(0,200),new Interval(0,80)).ToNurbsCurve())
      using (Curve inner=new Circle(new Point3d(60,40,0),8).ToNurbsCurve())
      {
        Brep[] planarBreps=Brep.CreatePlanarBreps(new[] { outer,inner },GeometryEngine.Tolerance);
        using (Curve split=new LineCurve(new Point3d(100,0,0),new Point3d(100,80,0)))
        using (Brep planarInner=planarBreps[0].Faces[0].Split(new[] {split},GeometryEngine.Tolerance)) CheckRebuild(planarInner,check,"原有内孔的裁剪板");
        foreach(Brep item in planarBreps) item.Dispose();
      }
    }
  }
}
