/*
 * Replaces an open panel, given as one surface or as several surface fragments, with a copy whose
 * chosen outer sides are pulled inward by a distance typed in millimetres. Run asks for the
 * distance, then the fragments, then one or more edges on them. It joins the fragments into one
 * panel, matches each picked edge to a naked edge of that panel, and passes those edge indexes to
 * CreateInset. CreateInset extends each edge along smoothly connected naked edges, cuts a strip
 * off each affected face, and rejoins the faces. Run deletes the originals only after the new brep
 * has been added, and it puts back fragments already deleted if a later delete fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TopNotch {
    internal static class InsetSurface9 {
        /// <summary>
        /// Returns Cancel when any prompt is abandoned and Failure, with the message printed, for
        /// any exception thrown on the way. Success means the new brep was added and every selected
        /// fragment was deleted.
        /// </summary>
        internal static Result Run(RhinoDoc doc) {
            var breps = new List<Brep>();
            var attributes = new List<ObjectAttributes>();
            var ids = new List<Guid>();
            Brep[] joined = null;
            Brep inset = null;
            Guid newId = Guid.Empty;

            var selectedEdges = new List<ObjRef>();
            double distance = 9.0;
            try {
                using (var input = new GetNumber()) {
                    input.SetCommandPrompt("输入侧边向内缩的尺寸（毫米，默认 9）");
                    input.SetDefaultNumber(distance);
                    // The flag makes the limit strict, so zero and negative distances are refused
                    // at the prompt.
                    input.SetLowerLimit(0.001, true);
                    if (input.Get() != GetResult.Number) return Result.Cancel;
                    distance = input.Number();
                }
                using (var picker = new GetObject()) {
                    picker.SetCommandPrompt("框选组成同一块板的全部曲面碎片（或选择一张曲面板），回车");
                    picker.GeometryFilter = ObjectType.Surface | ObjectType.PolysrfFilter;
                    picker.SubObjectSelect = false;
                    picker.GroupSelect = false;
                    picker.EnablePreSelect(true, true);
                    // At least one object must be picked, with no upper bound.
                    if (picker.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
                    for (int i = 0; i < picker.ObjectCount; i++) {
                        var r = picker.Object(i);
                        var brep = r.Brep();
                        if (brep == null) throw new InvalidOperationException("选择里包含非曲面对象。");
                        // Copies of the geometry and attributes are kept so the output can inherit
                        // attributes and so deleted fragments can be re-added if the replacement
                        // fails partway.
                        breps.Add(brep.DuplicateBrep());
                        attributes.Add(r.Object().Attributes.Duplicate());
                        ids.Add(r.ObjectId);
                    }
                }
                using (var picker = new GetObject()) {
                    picker.SetCommandPrompt("点选一条或多条外边；每条选中边沿侧边连续扩展，内部拼缝不能选，回车完成");
                    picker.GeometryFilter = ObjectType.Curve;
                    picker.GeometryAttributeFilter = GeometryAttributeFilter.EdgeCurve;
                    picker.SubObjectSelect = true;
                    picker.GroupSelect = false;
                    picker.EnablePreSelect(false, true);
                    var selectedIds = new HashSet<Guid>(ids);
                    // Edge picks are limited to the objects chosen in the previous step, compared
                    // by object id.
                    picker.SetCustomGeometryFilter((obj, geometry, component) => selectedIds.Contains(obj.Id));
                    if (picker.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
                    for (int i = 0; i < picker.ObjectCount; i++) selectedEdges.Add(picker.Object(i));
                }
                double tolerance = doc.ModelAbsoluteTolerance;
                // 输入的距离是毫米，需要换算为当前文档单位。
                double insetDistance = distance * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
                // Nothing in the document has changed yet, so a join that yields zero or several
                // breps aborts with the originals untouched.
                joined = Brep.JoinBreps(breps, tolerance);
                if (joined == null || joined.Length != 1)
                    throw new InvalidOperationException("所选碎面没有在文档公差内拼成一块连续曲面；原对象未改动。");
                var panel = joined[0];
                // A closed solid has no naked edges to inset, so only open panels go on.
                if (panel.IsSolid || panel.Faces.Count < 1)
                    throw new InvalidOperationException("只支持开放曲面板或开放碎面组合。");
                var edgeIndexes = new List<int>();
                foreach (var selectedEdge in selectedEdges) {
                    var picked = selectedEdge.Curve();
                    // The picked curve belongs to a fragment, not to the joined panel, so it is
                    // matched by geometry. A seam between fragments becomes an interior edge after
                    // the join and finds no naked match, which raises the error below.
                    var outer = picked == null ? null : FindOuterEdge(panel, picked, tolerance);
                    if (selectedEdge.Edge() == null || outer == null)
                        throw new InvalidOperationException("选择中包含非外边；请避开碎片内部拼缝。");
                    // Two picks that resolve to the same panel edge are kept only once.
                    if (!edgeIndexes.Contains(outer.EdgeIndex))
                        edgeIndexes.Add(outer.EdgeIndex);
                }
                inset = CreateInset(panel, edgeIndexes, insetDistance, tolerance);
                if (inset == null || !inset.IsValid || inset.IsSolid || inset.Faces.Count < 1)
                    throw new InvalidOperationException("内缩结果无效；原对象未改动。");
                // Attributes come from the object that owns the first picked edge. The copied
                // ObjectId is cleared so the document gives the new object its own id.
                ObjectAttributes outputAttributes = attributes[ids.IndexOf(selectedEdges[0].ObjectId)].Duplicate();
                outputAttributes.ObjectId = Guid.Empty;
                newId = doc.Objects.AddBrep(inset, outputAttributes);
                if (newId == Guid.Empty)
                    throw new InvalidOperationException("新曲面写入失败，原对象未改动。");
                // Holds the indexes of fragments removed so far, because on failure only those are
                // re-added from the saved copies, after the new output is deleted.
                var deleted = new List<int>();
                for (int i = 0; i < ids.Count; i++) {
                    if (!doc.Objects.Delete(ids[i], true)) {
                        doc.Objects.Delete(newId, true);
                        newId = Guid.Empty;
                        for (int j = 0; j < deleted.Count; j++)
                            doc.Objects.AddBrep(breps[deleted[j]], attributes[deleted[j]]);
                        throw new InvalidOperationException("无法替换全部原碎面；已撤销输出并恢复可恢复的原片。");
                    }
                    deleted.Add(i);
                }
                RhinoApp.WriteLine("已沿 {0} 条所选边所在侧边的连续全长向板内缩 {1:0.###} mm；新曲面已替换所选碎面。可 Ctrl+Z 撤销。", selectedEdges.Count, distance);
                doc.Views.Redraw();
                return Result.Success;
            } catch (Exception err) {
                RhinoApp.WriteLine("曲面内缩 9 mm：{0}", err.Message);
                return Result.Failure;
            } finally {
                foreach (var edge in selectedEdges) edge?.Dispose();
                foreach (var part in breps) part.Dispose();
                if (joined != null) foreach (var part in joined) part.Dispose();
                inset?.Dispose();
            }
        }

        /// <summary>
        /// Checks each index, expands it to its whole smooth side, and merges all sides into one
        /// set keyed by edge index so shared edges appear once. Each face is then trimmed by
        /// cutters built from the side edges that lie on it. Faces with no such edge are copied
        /// unchanged. The pieces must rejoin into exactly one brep. A duplicate is returned because
        /// the joined array is disposed in the finally block.
        /// </summary>
        internal static Brep CreateInset(Brep source, IList<int> edgeIndexes, double distance, double tolerance) {
            var output = new List<Brep>();
            Brep[] joined = null;
            try {
                if (edgeIndexes == null || edgeIndexes.Count == 0)
                    throw new InvalidOperationException("请至少选择一条外边。");
                var selectedEdges = new Dictionary<int, BrepEdge>();
                foreach (int edgeIndex in edgeIndexes) {
                    if (edgeIndex < 0 || edgeIndex >= source.Edges.Count)
                        throw new InvalidOperationException("所选外边索引无效。");
                    var selected = source.Edges[edgeIndex];
                    // Only naked edges have a free side to pull inward, so an interior seam is
                    // refused here as well.
                    if (selected.Valence != EdgeAdjacency.Naked)
                        throw new InvalidOperationException("请选择组合板的外边，不要选内部拼缝。");
                    foreach (var connected in CollectSideEdges(source, selected, tolerance))
                        selectedEdges[connected.EdgeIndex] = connected;
                }
                var sideEdges = selectedEdges.Values.ToList();
                for (int faceIndex = 0; faceIndex < source.Faces.Count; faceIndex++) {
                    var cutters = new List<Curve>();
                    try {
                        foreach (var outer in sideEdges) {
                            // A naked edge has exactly one adjacent face, and that face is the one
                            // the cutter is built on.
                            int[] faces = outer.AdjacentFaces();
                            if (faces.Length == 1 && faces[0] == faceIndex)
                                cutters.Add(BuildEdgeCutter(outer, source.Faces[faceIndex], distance, tolerance));
                        }
                        output.Add(TrimFace(source.Faces[faceIndex], cutters, tolerance));
                    } finally {
                        DisposeCurves(cutters);
                    }
                }
                joined = Brep.JoinBreps(output, tolerance);
                if (joined == null || joined.Length != 1)
                    throw new InvalidOperationException("内缩后的曲面片未能重新拼成一块；原对象未改动。");
                return joined[0].DuplicateBrep();
            } finally {
                foreach (var piece in output) piece.Dispose();
                if (joined != null) foreach (var piece in joined) piece.Dispose();
            }
        }

        /// <summary>
        /// Breadth-first walk from the selected edge over the panel's naked edges. A candidate
        /// joins the side when it shares an endpoint with an edge already dequeued and the join
        /// there is smooth. The result always starts with the selected edge.
        /// </summary>
        private static List<BrepEdge> CollectSideEdges(Brep source, BrepEdge selected, double tolerance) {
            var nakedEdges = source.Edges.Where(edge => edge.Valence == EdgeAdjacency.Naked).ToList();
            var sideEdges = new List<BrepEdge> { selected };
            var pending = new Queue<BrepEdge>();
            pending.Enqueue(selected);
            // 连接边只能跨平滑连接（转折不超过 45°），不能跨 L/U/T/十字等真正的大转角。
            // 这里只看曲线在共享端点处的切向。
            const double smoothJoinCos = -0.70710678118654752; // 两条外向切线夹角至少 135°。
            while (pending.Count > 0) {
                var edge = pending.Dequeue();
                foreach (var candidate in nakedEdges) {
                    if (sideEdges.Contains(candidate)) continue;
                    if (!ShareEndpoint(edge, candidate, tolerance, out bool edgeAtStart, out bool candidateAtStart))
                        continue;
                    // 连接点的两条外向切线必须几乎反向。
                    var outAtEdge = TangentAway(edge, edgeAtStart);
                    var outAtCandidate = TangentAway(candidate, candidateAtStart);
                    // When a tangent cannot be unitized at a joint, that candidate is skipped
                    // rather than accepted.
                    if (!outAtEdge.IsValid || !outAtCandidate.IsValid || outAtEdge * outAtCandidate > smoothJoinCos)
                        continue;
                    sideEdges.Add(candidate);
                    pending.Enqueue(candidate);
                }
            }
            return sideEdges;
        }

        /// <summary>
        /// Tries the pairs in the order start–start, start–end, end–start, end–end with twice the
        /// tolerance and reports the first match. For a closed curve, whose ends coincide, the
        /// start is the one reported.
        /// </summary>
        private static bool ShareEndpoint(Curve a, Curve b, double tolerance, out bool aAtStart, out bool bAtStart) {
            var aPoints = new[] { a.PointAtStart, a.PointAtEnd };
            var bPoints = new[] { b.PointAtStart, b.PointAtEnd };
            for (int i = 0; i < 2; i++) for (int j = 0; j < 2; j++) {
                if (aPoints[i].DistanceTo(bPoints[j]) <= tolerance * 2.0) {
                    aAtStart = i == 0; bAtStart = j == 0; return true;
                }
            }
            aAtStart = bAtStart = false; return false;
        }

        /// <summary>
        /// Returns the unit direction leaving the shared endpoint into the edge. At the end of the
        /// curve the tangent is reversed so that it points back along the curve, and a zero tangent
        /// gives Unset.
        /// </summary>
        private static Vector3d TangentAway(Curve edge, bool atStart) {
            var tangent = edge.TangentAt(edge.Domain.ParameterAt(atStart ? 0.0 : 1.0));
            if (!atStart) tangent.Reverse();
            return tangent.Unitize() ? tangent : Vector3d.Unset;
        }

        /// <summary>
        /// Returns the first naked edge that either matches the picked curve exactly or contains
        /// it, and returns null when none does. Containment needs the picked curve's five
        /// quarter-parameter points to lie on the edge and the edge's midpoint to lie on the picked
        /// curve, all within twice the tolerance.
        /// </summary>
        private static BrepEdge FindOuterEdge(Brep source, Curve picked, double tolerance) {
            foreach (var edge in source.Edges) {
                if (edge.Valence != EdgeAdjacency.Naked) continue;
                if (SameEdge(edge, picked, tolerance)) return edge;
                // Otherwise accept an edge whose sampled points of the picked curve
                // lie on it and whose midpoint lies on the picked curve.
                bool containsPicked = true;
                for (int i = 0; i <= 4; i++) {
                    var p = picked.PointAt(picked.Domain.ParameterAt(i / 4.0));
                    if (!edge.ClosestPoint(p, out double t) || edge.PointAt(t).DistanceTo(p) > tolerance * 2.0) { containsPicked = false; break; }
                }
                if (!containsPicked) continue;
                double mid = edge.Domain.Mid;
                var midpoint = edge.PointAt(mid);
                if (picked.ClosestPoint(midpoint, out double pickedT) && picked.PointAt(pickedT).DistanceTo(midpoint) <= tolerance * 2.0)
                    return edge;
            }
            return null;
        }

        /// <summary>
        /// Offsets the edge both ways on the face and keeps the side that Inside accepts. It then
        /// closes a loop from the edge, a connector to the offset's start, the offset, and a
        /// connector from the offset's end back to the edge. The caller owns the returned closed
        /// curve. An offset that splits into several pieces is rejected.
        /// </summary>
        private static Curve BuildEdgeCutter(BrepEdge edge, BrepFace face, double distance, double tolerance) {
            using (var selected = edge.DuplicateCurve()) {
                var positive = selected.OffsetOnSurface(face, distance, tolerance);
                var negative = selected.OffsetOnSurface(face, -distance, tolerance);
                // 取落在面内的那条偏移线，再与两个端点在曲面上回连成一条闭合裁切线。
                Curve[] inward = Inside(face, positive, tolerance) ? positive
                    : Inside(face, negative, tolerance) ? negative : null;
                // Whichever offset result was not chosen is disposed here.
                Curve[] reject = ReferenceEquals(inward, positive) ? negative : positive;
                DisposeCurves(reject);
                if (inward == null || inward.Length != 1) {
                    DisposeCurves(inward);
                    throw new InvalidOperationException("所选外边无法向板内偏移输入距离；原碎面未改动。");
                }
                using (var offset = inward[0]) using (var start = PullConnector(selected.PointAtStart, offset.PointAtStart, face, tolerance))
                using (var end = PullConnector(offset.PointAtEnd, selected.PointAtEnd, face, tolerance)) {
                    if (start == null || end == null) throw new InvalidOperationException("无法在曲面上闭合所选边的内缩线；原碎面未改动。");
                    // Duplicates are passed in because the using blocks dispose offset and both
                    // connectors when this scope ends.
                    var joined = Curve.JoinCurves(new[] { selected.DuplicateCurve(), start.DuplicateCurve(), offset.DuplicateCurve(), end.DuplicateCurve() }, tolerance);
                    if (joined == null || joined.Length != 1 || !joined[0].IsClosed) {
                        DisposeCurves(joined);
                        throw new InvalidOperationException("所选边的内缩裁切线未能闭合；原碎面未改动。");
                    }
                    return joined[0];
                }
            }
        }

        /// <summary>
        /// Endpoints must match in either direction within twice the tolerance. Five points at
        /// quarter parameters on each curve must then lie on the other curve, so curves that share
        /// ends but bulge apart are not equal.
        /// </summary>
        private static bool SameEdge(Curve a, Curve b, double tolerance) {
            var aStart = a.PointAtStart; var aEnd = a.PointAtEnd;
            var bStart = b.PointAtStart; var bEnd = b.PointAtEnd;
            bool sameEndpoints = (aStart.DistanceTo(bStart) <= tolerance * 2.0 && aEnd.DistanceTo(bEnd) <= tolerance * 2.0)
                || (aStart.DistanceTo(bEnd) <= tolerance * 2.0 && aEnd.DistanceTo(bStart) <= tolerance * 2.0);
            if (!sameEndpoints) return false;
            // 端点相同还不够；再双向比较两条曲线上的若干采样点。
            for (int i = 0; i <= 4; i++) {
                double ta = a.Domain.ParameterAt(i / 4.0), tb = b.Domain.ParameterAt(i / 4.0);
                var pa = a.PointAt(ta); var pb = b.PointAt(tb);
                if (!b.ClosestPoint(pa, out double foundB) || b.PointAt(foundB).DistanceTo(pa) > tolerance * 2.0) return false;
                if (!a.ClosestPoint(pb, out double foundA) || a.PointAt(foundA).DistanceTo(pb) > tolerance * 2.0) return false;
            }
            return true;
        }

        /// <summary>
        /// Splits a single-face copy by each cutter in turn and keeps the largest piece after every
        /// split. The cut-off strip is therefore discarded only while its area is smaller than the
        /// rest of the face. A split that yields fewer than two faces throws.
        /// </summary>
        private static Brep TrimFace(BrepFace face, IList<Curve> cutters, double tolerance) {
            if (cutters.Count == 0) return face.DuplicateFace(false);
            // 依次用每条裁切线分割复制出的单面。
            var current = face.DuplicateFace(false);
            try {
                foreach (var boundary in cutters) {
                    var split = current.Faces[0].Split(new[] { boundary }, tolerance);
                    try {
                        if (split == null || split.Faces.Count < 2)
                            throw new InvalidOperationException("曲面片未能沿所选侧边连续内缩；原对象未改动。");
                        int keepIndex = -1;
                        double bestArea = double.NegativeInfinity;
                        // 只保留面积最大的区域，其余分割碎片丢弃。
                        for (int i = 0; i < split.Faces.Count; i++) {
                            using (var half = split.Faces[i].DuplicateFace(false))
                            using (var area = AreaMassProperties.Compute(half))
                                if (area != null && area.Area > bestArea) { bestArea = area.Area; keepIndex = i; }
                        }
                        if (keepIndex < 0) throw new InvalidOperationException("无法识别内缩后保留的曲面区域。");
                        var next = split.Faces[keepIndex].DuplicateFace(false);
                        current.Dispose(); current = next;
                    } finally { split?.Dispose(); }
                }
                // Ownership passes to the caller, and clearing current keeps the finally block
                // from disposing the result.
                var result = current;
                current = null;
                return result;
            } finally { current?.Dispose(); }
        }

        /// <summary>
        /// Needs exactly one curve. It samples 21 points at length fractions 0, 0.05, … 1, and any
        /// point that projects outside the trimmed face or lies more than twice the tolerance from
        /// it means failure. Points on the trim boundary still count as inside.
        /// </summary>
        private static bool Inside(BrepFace face, Curve[] curves, double tolerance) {
            if (curves == null || curves.Length != 1) return false;
            for (int i = 0; i <= 20; i++) {
                var p = curves[0].PointAtNormalizedLength(i / 20.0);
                if (!face.ClosestPoint(p, out double u, out double v) || face.IsPointOnFace(u, v) == PointFaceRelation.Exterior || face.PointAt(u, v).DistanceTo(p) > tolerance * 2.0) return false;
            }
            return true;
        }

        /// <summary>
        /// Projects the straight segment between two points onto the face. It returns null unless
        /// the projection gives exactly one curve, which the caller then owns.
        /// </summary>
        private static Curve PullConnector(Point3d a, Point3d b, BrepFace face, double tolerance) {
            using (var line = new LineCurve(a, b)) {
                var pulled = Curve.PullToBrepFace(line, face, tolerance);
                if (pulled == null || pulled.Length != 1) { DisposeCurves(pulled); return null; }
                return pulled[0];
            }
        }

        /// <summary>
        /// Skips a null collection and any null entries in it.
        /// </summary>
        private static void DisposeCurves(IEnumerable<Curve> curves) { if (curves != null) foreach (var curve in curves) curve?.Dispose(); }
    }

    /// <summary>
    /// The fixed GUID gives the command a stable identity in Rhino.
    /// </summary>
    [System.Runtime.InteropServices.Guid("77c87c99-f3ca-402f-ae26-c628066d3eba")]
    public sealed class InsetSurface9Command : Command {
        public override string EnglishName => "DKInset9";
        /// <summary>
        /// The command entry point passes straight to the static Run.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => InsetSurface9.Run(doc);
    }
}
