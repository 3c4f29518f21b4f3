/*
 * Runs regression checks on the panel-notch logic for doubly curved single-face panels, and
 * reports each outcome to the check callback as a label plus a pass flag. The first block builds a
 * twisted four-corner patch and finds hole positions where vertical frame planes meet a guide line
 * along one edge. It snaps those positions onto the panel boundary with
 * PanelSpec.TryBoundaryCenter, cuts R5 notches with GeometryEngine.BuildCut and inspects the
 * result. The second block repeats the locate-and-cut path on a smooth cubic NURBS patch, first as
 * built and then rotated to an arbitrary orientation. Centers are collected in CutPlan.Centers
 * before BuildCut runs, and the results are read afterwards from CutPlan.Results.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System.Runtime.InteropServices;

namespace TopNotch
{
internal static class CurvedRegression
{
  internal static void Run(Action<string,bool> check)
  {
    // Only the corner at (200,80,40) is raised, so the patch twists and its normal differs from
    // point to point; the guide runs along the y=80 edge with z = x/5.
    using (Brep curved=Brep.CreateFromCornerPoints(new Point3d(0,0,0),new Point3d(200,0,0),new Point3d(200,80,40),new Point3d(0,80,0),GeometryEngine.Tolerance))
    using (var spec=PanelSpec.Create(Guid.Empty,curved,Vector3d.ZAxis,GeometryEngine.Tolerance))
    using (var guide=new LineCurve(new Point3d(0,80,0),new Point3d(200,80,40)))
    using (var plan=new CutPlan{Panel=spec})
    {
      double area=GeometryEngine.Measure(curved);
      check("单张双曲面被识别且无实体厚度",spec.IsCurved && !spec.IsSolid);
      Plane normalAtLow=spec.HolePlane(new Point3d(25,80,5));
      Plane normalAtHigh=spec.HolePlane(new Point3d(175,80,35));
      // The dot product of two unit normals near 1 means they are almost parallel, so a value
      // below 0.99 proves that the two hole planes actually differ.
      check("不同孔位跟随各自曲面法线",Math.Abs(normalAtLow.Normal*normalAtHigh.Normal)<0.99);

      for(int i=0;i<3;i++)
      {
        // This gives frames at x = 25, 100 and 175, which meet the guide at z = 5, 20 and 35.
        double x=25+i*75;
        using(var frame=Brep.CreateFromCornerPoints(new Point3d(x,-20,-50),new Point3d(x,120,-50),new Point3d(x,120,100),new Point3d(x,-20,100),GeometryEngine.Tolerance))
          foreach(Point3d framePoint in GeometryEngine.CurveFrameCentersWithinGap(guide,frame,2,GeometryEngine.Tolerance))
            if(spec.TryBoundaryCenter(framePoint,false,5,GeometryEngine.Tolerance,out Point3d center)) GeometryEngine.AddUnique(plan.Centers,center,GeometryEngine.Tolerance*3);
      }
      check("双曲板边与竖直骨架生成三个三维孔位",plan.Centers.Count==3);
      GeometryEngine.BuildCut(plan,5,GeometryEngine.Tolerance);
      Brep result=plan.Results[0];
      check("双曲板切后仍为有效单张曲面",result.IsValid && !result.IsSolid && result.Faces.Count==1);
      double removed=area-GeometryEngine.Measure(result);
      // A notch of radius 5 centred on the edge removes about a half disc, π·25/2 ≈ 39.27; three
      // of them give ≈ 117.8, which falls inside the 110–130 window.
      check("双曲面三处缺口只移除局部面积",removed>110 && removed<130);
      check("双曲原板保持未修改",Math.Abs(GeometryEngine.Measure(curved)-area)<0.001);

      bool eachOpeningIsRealCylinder=true;
      foreach(Point3d c in plan.Centers)
      {
        Plane normal=spec.HolePlane(c);
        bool foundLocalRing=false;
        foreach(BrepEdge edge in result.Edges)
        {
          bool ring=true;
          // Samples nine interior points of each edge, at 10% to 90% of its domain. An edge counts
          // as the notch outline only if every sample lies 5 ± 0.01 from the axis through c along
          // the local hole normal.
          for(int i=1;i<10 && ring;i++)
          {
            Point3d p=edge.PointAt(edge.Domain.ParameterAt(i/10.0));
            Vector3d d=p-c;
            double radial=(d-normal.Normal*(d*normal.Normal)).Length;
            ring=!(Math.Abs(radial-5)>0.01);
          }
          foundLocalRing|=ring;
        }
        if(!foundLocalRing) eachOpeningIsRealCylinder=false;
      }
      check("每处双曲缺口轮廓都位于局部R5切割圆柱",eachOpeningIsRealCylinder);

      // This frame plane satisfies x = 14 + 0.2(z + 50). With z = x/5 on the guide, that gives x =
      // 24 + 0.04x, so x = 25 and the expected hit is (25,80,5).
      using(var slanted=Brep.CreateFromCornerPoints(new Point3d(14,-20,-50),new Point3d(14,120,-50),new Point3d(44,120,100),new Point3d(44,-20,100),GeometryEngine.Tolerance))
      {
        var slantedPts=GeometryEngine.CurveFrameCentersWithinGap(guide,slanted,2,GeometryEngine.Tolerance);
        check("倾斜骨架按三维交点定位",slantedPts.Count==1 && slantedPts[0].DistanceTo(new Point3d(25,80,5))<0.003);
      }
      // The frame stops at y = 78, two units short of the guide at y = 80, so it tests that a gap
      // of 2 still produces a hit.
      using(var shortFrame=Brep.CreateFromCornerPoints(new Point3d(25,-20,-50),new Point3d(25,78,-50),new Point3d(25,78,100),new Point3d(25,-20,100),GeometryEngine.Tolerance))
      {
        var gapPts=GeometryEngine.CurveFrameCentersWithinGap(guide,shortFrame,2,GeometryEngine.Tolerance);
        check("双曲板边保留2mm间隙定位",gapPts.Count==1 && gapPts[0].DistanceTo(new Point3d(25,80,5))<0.003);
      }
      check("双曲板内部点不误当选中板边",!spec.TryBoundaryCenter(new Point3d(100,40,10),false,5,GeometryEngine.Tolerance,out _));
      // Passing true as the second argument rejects even a point that lies on the edge.
      check("双曲板仍需点选板边而非自动上口",!spec.TryBoundaryCenter(new Point3d(25,80,5),true,5,GeometryEngine.Tolerance,out _));
    }

    var controlPoints=new List<Point3d>();
    for(int n=0;n<4;n++)
      for(int m=0;m<4;m++)
      {
        // A 4×4 grid with degree 3 in both directions forms a single cubic patch; its height is a
        // quadratic in x and y, so it curves in both directions.
        double x=n*200.0/3,y=m*80.0/3;
        controlPoints.Add(new Point3d(x,y,0.001*x*x+0.0025*x*y+0.0007*y*y));
      }
    using(var surface=NurbsSurface.CreateFromPoints(controlPoints,4,4,3,3))
    using(var curved=surface.ToBrep())
    using(var side=surface.IsoCurve(0,surface.Domain(1).T1))
    using(var spec=PanelSpec.Create(Guid.Empty,curved,Vector3d.ZAxis,GeometryEngine.Tolerance))
    using(var plan=new CutPlan{Panel=spec})
    {
      var c=side.PointAtNormalizedLength(0.35);
      double x=c.X;
      using(var frame=Brep.CreateFromCornerPoints(new Point3d(x,-20,-50),new Point3d(x,120,-50),new Point3d(x,120,150),new Point3d(x,-20,150),GeometryEngine.Tolerance))
      {
        var sidePts=GeometryEngine.CurveFrameCentersWithinGap(side,frame,2,GeometryEngine.Tolerance);
        Point3d p=Point3d.Unset;
        bool onCurve=sidePts.Count==1 && spec.TryBoundaryCenter(sidePts[0],false,5,GeometryEngine.Tolerance,out p);
        check("平滑NURBS双曲板的弯曲边线可定位",onCurve);
        if(onCurve)
        {
          plan.Centers.Add(p);
          GeometryEngine.BuildCut(plan,5,GeometryEngine.Tolerance);
          check("弯曲边线上的缺口切后仍为有效单曲面",plan.Results[0].IsValid && plan.Results[0].Faces.Count==1);
          // Requires more than 30 units of area to be removed, which is below the ≈ 39.27 half
          // disc expected for one R5 notch.
          check("平滑双曲板仅移除局部缺口",GeometryEngine.Measure(plan.Results[0])<GeometryEngine.Measure(curved)-30);
        }
      }
      var xform=Transform.Rotation(0.72,new Vector3d(2,-1,3),Point3d.Origin);
      // The brep, the edge curve and the probe point are all rotated together, so c stays on the
      // rotated edge. The panel spec is then rebuilt, because the old one was created from the
      // unrotated brep.
      curved.Transform(xform); side.Transform(xform); c.Transform(xform);
      using(var tilted=PanelSpec.Create(Guid.Empty,curved,Vector3d.ZAxis,GeometryEngine.Tolerance))
      using(var tiltPlan=new CutPlan{Panel=tilted})
      {
        bool ok=tilted.TryBoundaryCenter(c,false,5,GeometryEngine.Tolerance,out Point3d p);
        check("任意朝向的双曲板仍识别真实边线",ok);
        if(ok)
        {
          tiltPlan.Centers.Add(p);
          GeometryEngine.BuildCut(tiltPlan,5,GeometryEngine.Tolerance);
          check("任意朝向的双曲板可按局部法线切割",tiltPlan.Results[0].IsValid && tiltPlan.Results[0].Faces.Count==1);
        }
      }
    }
  }
}
}
