/*
 * Runs a fixed set of geometry checks from a Rhino command, reports each as PASS or FAIL and ends
 * with totals. It builds sample side and top panels, a guide curve and frame solids, finds centers
 * along the guide and cuts notches with BuildCut. The resulting areas or volumes are then compared
 * with hand-computed values. Check keeps the pass and fail counters that every test shares, and
 * the same Check is handed to the three regression suites. An exception in any block counts as one
 * failure and the next block still runs; the command succeeds only when nothing failed.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TopNotch
{
  [Guid("1C17F543-B41B-478E-B7BD-C32D8E4D23CD")]
  public sealed class SelfTestCommand : Command
  {
    public override string EnglishName => "TNSelfTest";
    /// <summary>
    /// The counters live on the command instance, so RunCommand resets them before each run.
    /// </summary>
    int passed;
    int failed;

    void Check(string name, bool condition)
    {
      if (condition)
      {
        passed++;
        RhinoApp.WriteLine($"PASS {name}");
      }
      else
      {
        failed++;
        RhinoApp.WriteLine($"FAIL {name}");
      }
    }

    /// <summary>
    /// Measured areas and volumes are compared with an absolute slack of 0.02.
    /// </summary>
    static bool Close(double a, double b) => Math.Abs(a - b) < 0.02;

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      passed = 0;
      failed = 0;

      // Each using declaration in this block disposes its geometry when the block ends, including
      // after an exception.
      try
      {
        using var side = SampleGeometry.Side(GeometryEngine.Tolerance);
        using var top = SampleGeometry.Top(GeometryEngine.Tolerance);
        using var guide = SampleGeometry.Guide();
        using var sidePanel = PanelSpec.Create(Guid.Empty, side, Vector3d.ZAxis, GeometryEngine.Tolerance);
        using var topPanel = PanelSpec.Create(Guid.Empty, top, Vector3d.ZAxis, GeometryEngine.Tolerance);
        using var sideCut = new CutPlan { Panel = sidePanel };
        using var topCut = new CutPlan { Panel = topPanel };
        var autoCenters = new List<Point3d>();
        // Six frames at x = 25, 55, …, 175 (25 + 30·index). Each supplies automatic centers for
        // the side panel and guide-based centers tested against both panels, with duplicates
        // merged within three tolerances.
        for (int index = 0; index < 6; index++)
        {
          using var frame = SampleGeometry.Frame(25 + index * 30, GeometryEngine.Tolerance);
          foreach (var center in GeometryEngine.AutomaticCenters(sidePanel, frame, 5, GeometryEngine.Tolerance))
            GeometryEngine.AddUnique(autoCenters, center, GeometryEngine.Tolerance * 3);
          foreach (var framePoint in GeometryEngine.CurveFrameCenters(guide, frame, GeometryEngine.Tolerance))
          {
            // requireUpper is false here, so any boundary point near a guide crossing is accepted.
            if (sidePanel.TryBoundaryCenter(framePoint, false, 5, GeometryEngine.Tolerance, out var boundaryCenter))
              GeometryEngine.AddUnique(sideCut.Centers, boundaryCenter, GeometryEngine.Tolerance * 3);
            if (topPanel.TryBoundaryCenter(framePoint, false, 5, GeometryEngine.Tolerance, out boundaryCenter))
              GeometryEngine.AddUnique(topCut.Centers, boundaryCenter, GeometryEngine.Tolerance * 3);
          }
        }
        Check("侧板自动交接生成 6 个孔位", autoCenters.Count == 6);
        Check("曲线定位生成 6 个侧板孔位", sideCut.Centers.Count == 6);
        Check("同一曲线定位生成 6 个顶板孔位", topCut.Centers.Count == 6);
        // The first side center must land on the side panel's top edge at (25, 0, 100).
        Check("孔心在上口且首孔 x=25", sideCut.Centers.Count > 0 && sideCut.Centers[0].DistanceTo(new Point3d(25, 0, 100)) < 0.003);
        GeometryEngine.BuildCut(sideCut, 5, GeometryEngine.Tolerance);
        GeometryEngine.BuildCut(topCut, 5, GeometryEngine.Tolerance);
        // Six R5 half-discs: 6 · (π·25/2) = 75π ≈ 235.6, removed from the 160×50 side and the
        // 160×150 top.
        double holeArea = 25 * Math.PI * 3;
        Check("侧板面积减少 6 个 R5 半圆", Close(GeometryEngine.Measure(sideCut.Results[0]), 160.0 * 50 - holeArea));
        Check("顶板面积减少 6 个 R5 半圆", Close(GeometryEngine.Measure(topCut.Results[0]), 160.0 * 150 - holeArea));
        // The source Brep must still measure 8000, because PanelSpec and the cut work on copies.
        Check("源模型未被计算过程改动", Close(GeometryEngine.Measure(side), 160.0 * 50));
        // A point 20 below the top edge is far beyond three tolerances from every boundary curve,
        // so it is refused.
        Check("板面内部点不能误当上口", !sidePanel.TryBoundaryCenter(new Point3d(25, 0, 80), false, 5, GeometryEngine.Tolerance, out _));
        int expectedCenters = sideCut.Centers.Count;
        // Re-adding the first center must not grow the list.
        GeometryEngine.AddUnique(sideCut.Centers, sideCut.Centers[0], GeometryEngine.Tolerance * 3);
        Check("重复孔位被合并", sideCut.Centers.Count == expectedCenters);

        // The third Frame argument offsets the frame from the guide; the closest-point check
        // further down shows that an offset of 2 puts the frame at Y = 2. Without a gap allowance,
        // a 0.5 offset yields no center.
        using (var gapFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 0.5))
          Check("不跨越 0.5mm 间隙补孔", GeometryEngine.CurveFrameCenters(guide, gapFrame, GeometryEngine.Tolerance).Count == 0);
        using (var gapFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 2))
        using (var gapCut = new CutPlan { Panel = sidePanel })
        {
          // With a gap allowance of 2, the frame offset by 2 still gives one center on the panel
          // edge; an allowance of 0 rejects it.
          var gapCenters = GeometryEngine.CurveFrameCentersWithinGap(guide, gapFrame, 2, GeometryEngine.Tolerance);
          Check("允许2mm间隙时接受2mm骨架且孔心仍在板边",
                gapCenters.Count == 1 && gapCenters[0].DistanceTo(new Point3d(25, 0, 100)) < 0.003);
          Check("允许间隙设为0时拒绝分离骨架",
                GeometryEngine.CurveFrameCentersWithinGap(guide, gapFrame, 0, GeometryEngine.Tolerance).Count == 0);
          foreach (var gapCenter in gapCenters)
            gapCut.Centers.Add(gapCenter);
          if (gapCenters.Count > 0)
          {
            GeometryEngine.BuildCut(gapCut, 5, GeometryEngine.Tolerance);
            // One half-disc is removed: 8000 − 12.5π ≈ 7960.7.
            Check("间隙定位实际切出R5半圆", Close(GeometryEngine.Measure(gapCut.Results[0]), 160.0 * 50 - Math.PI * 25 / 2));
          }
          // The gap search must leave the frame in place, still 2 away in Y.
          var closest = gapFrame.ClosestPoint(new Point3d(25, 0, 100));
          Check("间隙定位不移动源骨架", Math.Abs(closest.Y - 2) < 0.001);
        }
        // An offset of 2.1 exceeds the allowance of 2, so no center is produced.
        using (var tooWideFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 2.1))
          Check("超过2mm的2.1mm骨架不补孔",
                GeometryEngine.CurveFrameCentersWithinGap(guide, tooWideFrame, 2, GeometryEngine.Tolerance).Count == 0);
        using (var gapFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 0))
        {
          // Lowering the frame 2 below the top edge must still snap the center back to z = 100.
          gapFrame.Transform(Transform.Translation(0, 0, -2));
          var gapCenters = GeometryEngine.CurveFrameCentersWithinGap(guide, gapFrame, 2, GeometryEngine.Tolerance);
          Check("骨架低于上沿2mm仍定位在板边",
                gapCenters.Count == 1 && gapCenters[0].DistanceTo(new Point3d(25, 0, 100)) < 0.003);
        }
        // A box spanning x 24 to 26 and starting 2 away in Y; its two walls at x = 24 and 26 must
        // merge into one center at x = 25.
        using (var solidVirtualFrame = new Box(Plane.WorldXY, new Interval(24, 26), new Interval(2, 120), new Interval(0, 100)).ToBrep())
        {
          var virtualCenters = GeometryEngine.CurveFrameCentersWithinGap(guide, solidVirtualFrame, 2, GeometryEngine.Tolerance);
          Check("间隙实体骨架仍将两壁合为一个中心",
                virtualCenters.Count == 1 && virtualCenters[0].DistanceTo(new Point3d(25, 0, 100)) < 0.003);
        }
        using (var separatedSolidFrame = new Brep())
        {
          // Three pieces at x = 25, 55 and 85 with offsets 1, 2 and 3 in one Brep. With an
          // allowance of 2 only the first two pass, giving centers at x = 25 and 55.
          for (int index = 0; index < 3; index++)
          using (var solidPiece = SampleGeometry.Frame(25 + index * 30, GeometryEngine.Tolerance, 1 + index))
              separatedSolidFrame.Append(solidPiece);
          var separatedCenters = GeometryEngine.CurveFrameCentersWithinGap(guide, separatedSolidFrame, 2, GeometryEngine.Tolerance);
          Check("同一对象中分离骨架分别判断间隙",
                separatedCenters.Count == 2 &&
                separatedCenters.Any(p => p.DistanceTo(new Point3d(25, 0, 100)) < 0.003) &&
                separatedCenters.Any(p => p.DistanceTo(new Point3d(55, 0, 100)) < 0.003));
        }
        using (var rotatedFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 2))
        using (var rotatedGuide = SampleGeometry.Guide())
        {
          // Frame, guide and expected point get the same rotation, checking that gap detection
          // does not depend on orientation.
          var transform = Transform.Rotation(0.67, new Vector3d(1, 2, 3), Point3d.Origin);
          rotatedFrame.Transform(transform);
          rotatedGuide.Transform(transform);
          var expected = new Point3d(25, 0, 100);
          expected.Transform(transform);
          var rotatedCenters = GeometryEngine.CurveFrameCentersWithinGap(rotatedGuide, rotatedFrame, 2, GeometryEngine.Tolerance);
          Check("旋转模型的2mm间隙正确定位", rotatedCenters.Count == 1 && rotatedCenters[0].DistanceTo(expected) < 0.003);
        }
        using (var scaledFrame = SampleGeometry.Frame(25, GeometryEngine.Tolerance, 2))
        using (var scaledGuide = SampleGeometry.Guide())
        {
          // Scaling by 0.001 turns the millimeter sample into meters, so the allowance becomes
          // 0.002 and the tolerance 1e-6. The expected center (0.025, 0, 0.1) is then matched
          // within 3e-6.
          var transform = Transform.Scale(Point3d.Origin, 0.001);
          scaledFrame.Transform(transform);
          scaledGuide.Transform(transform);
          var scaledCenters = GeometryEngine.CurveFrameCentersWithinGap(scaledGuide, scaledFrame, 0.002, 1e-6);
          Check("米单位模型正确识别0.002m间隙",
                scaledCenters.Count == 1 && scaledCenters[0].DistanceTo(new Point3d(0.025, 0, 0.100)) < 0.000003);
        }

        // A panel built from the already-notched side result must refuse the old notch center
        // through the existing-arc rule in TryBoundaryCenter.
        using var sidePanelWithHole = PanelSpec.Create(Guid.Empty, sideCut.Results[0], Vector3d.ZAxis, GeometryEngine.Tolerance);
        Check("已有缺口圆心不会再次开孔", !sidePanelWithHole.TryBoundaryCenter(new Point3d(25, 0, 100), false, 5, GeometryEngine.Tolerance, out _));

        // A box touching Y = 0 with no gap must also merge its two walls into one center at x =
        // 25.
        using (var boxFrame = new Box(Plane.WorldXY, new Interval(24, 26), new Interval(0, 120), new Interval(0, 100)).ToBrep())
        {
          var centers = GeometryEngine.CurveFrameCenters(guide, boxFrame, GeometryEngine.Tolerance);
          Check("实体骨架两壁合为一个中心孔位", centers.Count == 1 && centers[0].DistanceTo(new Point3d(25, 0, 100)) < 0.003);
        }

        // A 200×2×40 solid plate whose top outer edge runs through (25, 0, 100).
        using (var solidBlank = new Box(Plane.WorldXY, new Interval(0, 200), new Interval(-2, 0), new Interval(60, 100)).ToBrep())
        using (var solidPanel = PanelSpec.Create(Guid.Empty, solidBlank, Vector3d.ZAxis, GeometryEngine.Tolerance))
        using (var solidCut = new CutPlan { Panel = solidPanel })
        {
          bool solidCandidateAccepted = solidPanel.TryBoundaryCenter(
            new Point3d(25, 0, 100), false, 5, GeometryEngine.Tolerance, out var solidCenter);
          Check("平板实体接受外侧上口孔位", solidCandidateAccepted);
          if (solidCandidateAccepted)
          {
            solidCut.Centers.Add(solidCenter);
            GeometryEngine.BuildCut(solidCut, 5, GeometryEngine.Tolerance);
            // Measure is compared with volume here. The R5 half-cylinder through the 2 thickness
            // removes π·25/2·2 = 25π, leaving 16000 − 25π ≈ 15921.5.
            Check("2mm实体板贯穿切掉R5半圆柱",
                  solidCut.Results[0].IsSolid && Close(GeometryEngine.Measure(solidCut.Results[0]), 200.0 * 2 * 40 - Math.PI * 25));
          }
        }

        // A flat quad in the Y = 0 plane whose top edge slopes from z = 100 at x = 0 to z = 120 at
        // x = 200, so at x = 25 it sits at 100 + 20·25/200 = 102.5. requireUpper is true, and the
        // projected up stays Z.
        using (var lippedTop = Brep.CreateFromCornerPoints(
          new Point3d(0, 0, 60), new Point3d(200, 0, 60), new Point3d(200, 0, 120), new Point3d(0, 0, 100),
          GeometryEngine.Tolerance))
        using (var lippedPanel = PanelSpec.Create(Guid.Empty, lippedTop, Vector3d.ZAxis, GeometryEngine.Tolerance))
          Check("倾斜上口支持边线孔位",
                lippedPanel.TryBoundaryCenter(new Point3d(25, 0, 102.5), true, 5, GeometryEngine.Tolerance, out _));

        // Checks the unit-scale factor from millimeters to meters.
        Check("5mm正确换算为0.005m", Math.Abs(5 * RhinoMath.UnitScale(UnitSystem.Millimeters, UnitSystem.Meters) - 0.005) < 1e-12);
      }
      catch (Exception exception)
      {
        // An exception in the main block counts as a single failure, however many checks it
        // skipped.
        failed++;
        RhinoApp.WriteLine($"FAIL 原生几何测试异常：{exception}");
      }

      // Each regression suite records its results through the same Check, and an exception in a
      // suite counts as one more failure.
      try { CurvedRegression.Run(Check); }
      catch (Exception exception) { failed++; RhinoApp.WriteLine($"FAIL 双曲面测试异常：{exception}"); }
      try { PieceRegression.Run(Check); }
      catch (Exception exception) { failed++; RhinoApp.WriteLine($"FAIL 碎面测试异常：{exception}"); }
      try { SingleSheetRegression.Run(Check); }
      catch (Exception exception) { failed++; RhinoApp.WriteLine($"FAIL 保形重建测试异常：{exception}"); }

      RhinoApp.WriteLine("TNSelfTest：{0} 通过，{1} 失败。", passed, failed);
      return failed == 0 ? Result.Success : Result.Failure;
    }
  }
}
