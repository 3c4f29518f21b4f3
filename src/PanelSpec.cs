/*
 * Turns a source Brep into a reference face, a frame plane, outer boundary curves and an up
 * direction, then uses them to test points and place notch centers. Create takes one of two paths.
 * A connected manifold surface that is not a single planar face becomes a curved panel. A single
 * planar face, or a solid with two parallel large faces and perpendicular sides, becomes a planar
 * panel. TryBoundaryCenter snaps a candidate onto the nearest boundary curve and relies on
 * IsInside for its upper-edge probe. HolePlane gives the cutting plane at an accepted center, and
 * Dispose frees the copies the panel holds.
 */
using Rhino.Geometry;
using System;
using System.Linq;

namespace TopNotch
{
  sealed class PanelSpec : IDisposable
  {
    public Guid Id;
    public Brep Original;
    public Brep Reference;
    public Plane Plane;
    public Curve[] Boundary;
    public Vector3d Up;
    public bool IsCurved;
    public bool IsSolid => Original.IsSolid;

    public static PanelSpec Create(Guid id, Brep source, Vector3d up, double tolerance)
    {
      if (source == null || !source.IsValid) throw new ArgumentException("板材几何无效。");
      // The curved path is taken for any non-solid input except a single face that is flat within
      // tolerance; solids always go to the planar path.
      if (!source.IsSolid && (source.Faces.Count != 1 || !source.Faces[0].TryGetPlane(out var plane, tolerance)))
      {
        // Components are only counted, so each one is disposed at once; a null result counts as
        // zero pieces.
        var components = source.GetConnectedComponents();
        int count = components?.Length ?? 0;
        if (components != null)
          foreach (var component in components)
            component.Dispose();
        if (count > 1 || !source.IsManifold)
          throw new ArgumentException("板材包含分离或非流形部分，请用碎面开孔选择连续板片。");

        var curvedReference = source.DuplicateBrep();
        var curvedFace = curvedReference.Faces[0];
        // The frame at the middle of the first face's parameter domain only orients a curved
        // panel; HolePlane finds the local frame at each center.
        if (!curvedFace.FrameAt(curvedFace.Domain(0).Mid, curvedFace.Domain(1).Mid, out var curveFrame))
        { curvedReference.Dispose(); throw new ArgumentException("不能确定曲面方向。"); }
        // Only naked edges used by an outer-loop trim are kept, so edges of inner holes never
        // become notch candidates.
        var curveEdges = curvedReference.Edges
          .Where(edge => edge.Valence == EdgeAdjacency.Naked && edge.TrimIndices().Any(index =>
            curvedReference.Trims[index].Loop.LoopType == BrepLoopType.Outer))
          .Select(edge => edge.DuplicateCurve()).ToArray();
        if (curveEdges.Length == 0) { curvedReference.Dispose(); throw new ArgumentException("板材没有可开缺口的外边线。"); }
        // Up is stored unprojected on this path; TryBoundaryCenter refuses requireUpper for curved
        // panels anyway.
        return new PanelSpec
        {
          Id = id,
          Original = source.DuplicateBrep(),
          Reference = curvedReference,
          Plane = curveFrame,
          Boundary = curveEdges,
          Up = up,
          IsCurved = true
        };
      }

      // The largest planar face by area becomes the reference; on a tie the first face wins
      // because the comparison is strict.
      int bestFace = -1;
      double best = -1;
      Plane bestPlane = Plane.Unset;
      for (int index = 0; index < source.Faces.Count; index++)
      {
        if (!source.Faces[index].TryGetPlane(out var candidate, tolerance))
        {
          // Curved faces of a solid are skipped in the area search.
          if (source.IsSolid) continue;
          throw new ArgumentException("当前版本支持平面板材，不支持弯曲板材。");
        }
        using var face = source.Faces[index].DuplicateFace(false);
        using var properties = AreaMassProperties.Compute(face);
        if (properties != null && properties.Area > best)
        {
          bestFace = index;
          best = properties.Area;
          bestPlane = candidate;
        }
      }
      if (bestFace < 0) throw new ArgumentException("不能确定板材平面。");
      if (source.IsSolid)
      {
        // Every planar face must be parallel to the chosen face (|cos| above 0.99999) or
        // perpendicular to it (|cos| at most 1e-5), and exactly two may be parallel, the chosen
        // one included; a box plate passes with 2 parallel and 4 side faces.
        int parallelFaces = 0;
        foreach (var face in source.Faces)
        {
          if (!face.TryGetPlane(out var facePlane, tolerance)) continue;
          if (Math.Abs(facePlane.Normal * bestPlane.Normal) > 0.99999) parallelFaces++;
          else if (Math.Abs(facePlane.Normal * bestPlane.Normal) > 1e-5)
            throw new ArgumentException("实体板材必须有平行的正反面及垂直侧面。");
        }
        if (parallelFaces != 2)
          throw new ArgumentException("实体板材必须有两个平行大面；复杂实体请用曲面板材。");
      }

      // The reference is a standalone copy of the chosen face, so IsInside and Boundary work on
      // that one face while Original keeps the full shape.
      var reference = source.Faces[bestFace].DuplicateFace(false);
      var outerLoop = reference.Faces[0].OuterLoop.To3dCurve();
      // Splitting the outer loop lets TryBoundaryCenter tell which line or arc is nearest; a loop
      // that cannot be split is kept whole.
      var segments = outerLoop.DuplicateSegments();
      var boundary = segments == null || segments.Length == 0
        ? new[] { outerLoop.DuplicateCurve() }
        : segments;
      outerLoop.Dispose();
      // Up is projected into the panel plane and unitized. With up = Z and normal = Y it stays Z;
      // with normal = Z it becomes zero, which later fails the IsTiny test when requireUpper is
      // set.
      var alignedUp = up - bestPlane.Normal * (up * bestPlane.Normal);
      alignedUp.Unitize();
      return new PanelSpec
      {
        Id = id,
        Original = source.DuplicateBrep(),
        Reference = reference,
        Plane = bestPlane,
        Boundary = boundary,
        Up = alignedUp
      };
    }

    /// <summary>
    /// A point counts as inside only if it lies within twice the tolerance of the reference face
    /// and falls on the face's interior or its edge.
    /// </summary>
    public bool IsInside(Point3d point, double tolerance)
    {
      var face = Reference.Faces[0];
      if (face.ClosestPoint(point, out double u, out double v) &&
          face.PointAt(u, v).DistanceTo(point) <= tolerance * 2)
        return face.IsPointOnFace(u, v, tolerance) != PointFaceRelation.Exterior;
      return false;
    }

    /// <summary>
    /// Planar panels use the panel normal at the center. Curved panels take the frame from
    /// whichever reference face has the nearest non-exterior closest point, then move its origin to
    /// the center; if no face qualifies, the call throws.
    /// </summary>
    public Plane HolePlane(Point3d center)
    {
      if (!IsCurved) return new Plane(center, Plane.Normal);
      Plane result = Plane.Unset;
      double closest = double.MaxValue;
      foreach (var face in Reference.Faces)
      {
        if (!face.ClosestPoint(center, out var u, out var v) ||
            face.IsPointOnFace(u, v) == PointFaceRelation.Exterior ||
            !face.FrameAt(u, v, out var frame)) continue;
        double distance = face.PointAt(u, v).DistanceTo(center);
        if (distance < closest) { closest = distance; result = frame; }
      }
      if (!result.IsValid) throw new InvalidOperationException("不能确定孔位处的曲面法线。");
      result.Origin = center;
      return result;
    }

    public bool TryBoundaryCenter(Point3d candidate, bool requireUpper, double radius,
                                  double tolerance, out Point3d center)
    {
      // A planar panel first projects the candidate onto its plane. A sheet rejects candidates
      // more than three tolerances off that plane, while a solid is tested against its own surface
      // and volume instead.
      center = IsCurved ? candidate : Plane.ClosestPoint(candidate);
      if (!IsCurved && !IsSolid && Math.Abs(Plane.DistanceTo(candidate)) > tolerance * 3) return false;
      // Curved panels have no projected up direction, so upper-edge placement is refused.
      if (IsCurved && requireUpper)
        return false;
      if (IsSolid)
      {
        // For a solid, the candidate must lie within three tolerances of its surface or inside it.
        var closestSurfacePoint = Original.ClosestPoint(candidate);
        if (!closestSurfacePoint.IsValid || closestSurfacePoint.DistanceTo(candidate) > tolerance * 3)
        {
          if (!Original.IsPointInside(candidate, tolerance, false)) return false;
        }
      }

      // The center snaps to the nearest point on any boundary curve, and candidates more than
      // three tolerances from every curve fail.
      double best = double.MaxValue;
      Curve selected = null;
      Point3d point = Point3d.Unset;
      foreach (var curve in Boundary)
      {
        if (!curve.ClosestPoint(center, out double parameter)) continue;
        var candidatePoint = curve.PointAt(parameter);
        double distance = candidatePoint.DistanceTo(center);
        if (distance < best) { best = distance; point = candidatePoint; selected = curve; }
      }
      if (best > tolerance * 3 || selected == null) return false;
      center = point;
      // If that nearest curve is already an arc of the requested radius (within three tolerances)
      // spanning less than the fixed angle limit, the spot is treated as an existing notch and
      // refused. This is why rerunning on a cut panel adds nothing.
      if (selected.TryGetArc(out var arc, tolerance) && Math.Abs(arc.Radius - radius) <= tolerance * 3 &&
          arc.Angle < 3.455751918948773) return false;
      if (requireUpper)
      {
        if (Up.IsTiny()) return false;
        // The probe steps along Up: with radius 5 and tolerance 0.01 it is max(0.12, 0.4) = 0.4.
        // The point above must be outside the face and the point below inside, so only edges with
        // the panel beneath them qualify.
        double probe = Math.Max(tolerance * 12, radius * 0.08);
        if (IsInside(center + Up * probe, tolerance) ||
            !IsInside(center - Up * probe, tolerance)) return false;
      }
      return true;
    }

    /// <summary>
    /// Frees the copies held in Original, Reference and every Boundary curve.
    /// </summary>
    public void Dispose()
    {
      Original.Dispose();
      Reference.Dispose();
      foreach (var curve in Boundary) curve.Dispose();
    }
  }
}
