/*
 * Turns one open, manifold multi-face brep into a single-face brep that matches the original
 * within a very small precision, or fits one patch surface over several open breps. Rebuild tries
 * these strategies in order: copying a one-face input, merging coplanar faces, reusing a shared
 * underlying surface trimmed by the naked edges, and merging faces in pairs. Every merged
 * candidate must pass Verify, which compares bounding boxes, area, naked edges in both directions
 * and sampled face points in both directions. Fit samples the sources, tries a grid of patch
 * settings and keeps the lowest-deviation patch that CheckFit accepts. Rebuild and Fit report
 * failure by throwing InvalidOperationException rather than returning null.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.Commands;
using System;
using System.Linq;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TopNotch
{
    internal static class SingleSheet
    {
        /// <summary>
        /// Takes the smaller of one percent of the tolerance and 1e-11 times the bounding-box
        /// diagonal, with that size term floored at 1e-9. For tolerance 0.01 and diagonal 1000 this
        /// gives min(1e-4, max(1e-9, 1e-8)) = 1e-8, so at ordinary sizes the size term decides.
        /// </summary>
        internal static double Precision(Brep source, double tolerance) { return Math.Min(tolerance * .01, Math.Max(1e-9, source.GetBoundingBox(true).Diagonal.Length * 1e-11)); }
        internal static Brep Rebuild(Brep source, double tolerance, out double checkedDeviation)
        {
            checkedDeviation = 0;
            // Input must be valid, open and manifold before any work starts.
            if (source == null || !source.IsValid || source.IsSolid || !source.IsManifold) throw new InvalidOperationException("保形重建只接受连续、无厚度的有效曲面板。");
            var precision = Precision(source, tolerance);
            // A single face already meets the goal, so it is copied without verification and
            // checkedDeviation stays 0.
            if (source.Faces.Count == 1) return source.DuplicateBrep();
            // Runs before any merging, so a crease sharper than 45 degrees on any interior edge
            // aborts the whole rebuild.
            RejectObviousCorners(source);
            using (var repaired = source.DuplicateBrep())
            {
                // Works on a disposable copy so the source is never modified. The result is
                // returned as a duplicate because the using block disposes repaired.
                repaired.MergeCoplanarFaces(precision, 1e-10);
                if (repaired.Faces.Count == 1 && Verify(source, repaired, precision, out checkedDeviation)) return repaired.DuplicateBrep();
            }
            // Succeeds only when every face shares one underlying surface; null falls through to
            // pairwise merging.
            var merged = CommonSurface(source, precision, out checkedDeviation);
            if (merged != null) return merged;
            // Each face becomes its own single-face brep; the list owns these and the finally
            // block disposes whatever is left in it.
            var pieces = source.Faces.Select(f => f.DuplicateFace(false)).ToList();
            try
            {
                var changed = true;
                // Passes repeat until one piece remains or a full pass merges nothing. Setting
                // changed stops both inner loops, so after each merge the search restarts from the
                // first pair.
                while (pieces.Count > 1 && changed)
                {
                    changed = false;
                    for (var i = 0; i < pieces.Count && !changed; i++)
                        for (var j = i + 1; j < pieces.Count && !changed; j++)
                        {
                            // Pairs that are not single surfaces, or whose boxes
                            // GeometryEngine.BoxesMeet rejects at this precision, are skipped.
                            if (!pieces[i].IsSurface || !pieces[j].IsSurface || !GeometryEngine.BoxesMeet(pieces[i].GetBoundingBox(true), pieces[j].GetBoundingBox(true), precision)) continue;
                            var candidate = Brep.MergeSurfaces(pieces[i], pieces[j], precision, 1e-10, Point2d.Unset, Point2d.Unset, 0, false);
                            if (candidate == null) continue;
                            // A merge is kept only if the two pieces join into exactly one brep
                            // and the candidate verifies against that join, so each step is
                            // checked locally.
                            var joined = Brep.JoinBreps(new[] { pieces[i], pieces[j] }, precision);
                            try
                            {
                                if (joined == null || joined.Length != 1 || !Verify(joined[0], candidate, precision, out _)) { candidate.Dispose(); continue; }
                            }
                            finally { if (joined != null) foreach (var b in joined) b.Dispose(); }
                            // Since j is greater than i, removing j leaves the merged piece at
                            // index i valid.
                            pieces[i].Dispose(); pieces[j].Dispose(); pieces[i] = candidate; pieces.RemoveAt(j); changed = true;
                        }
                }
                // The last piece is verified against the original source as well. Clearing the
                // list hands ownership to the caller so the finally block does not dispose the
                // returned brep.
                if (pieces.Count == 1 && Verify(source, pieces[0], precision, out checkedDeviation)) { var result = pieces[0]; pieces.Clear(); return result; }
            }
            finally { foreach (var piece in pieces) piece.Dispose(); }
            throw new InvalidOperationException("这些碎面不能通过保形合面得到单张曲面。为保持尺寸，未拟合、未平滑，原板保持原样。");
        }
        internal static Brep Fit(Brep[] sources, double tolerance, out double checkedDeviation)
        {
            checkedDeviation = 0;
            // Unlike Rebuild, manifold input is not required.
            if (sources == null || sources.Length == 0 || sources.Any(b => b == null || !b.IsValid || b.IsSolid)) throw new InvalidOperationException("拟合只接受有效的开放曲面或开放多重曲面。");
            // keep holds every object passed to CreatePatch and is disposed at the end; samples
            // holds the points that CheckFit measures.
            var keep = new List<GeometryBase>();
            var samples = new List<Point3d>();
            var edges = new List<Curve>();
            try
            {
                foreach (var source in sources)
                {
                    foreach (var face in source.Faces)
                    {
                        var du = face.Domain(0); var dv = face.Domain(1);
                        // Samples a 33 by 33 parameter grid per face. Only Exterior points are
                        // dropped, so points on the trim boundary are kept, each both as a check
                        // sample and as a patch input point.
                        for (var i = 0; i <= 32; i++)
                            for (var j = 0; j <= 32; j++)
                            {
                                var u = du.ParameterAt(i / 32.0); var v = dv.ParameterAt(j / 32.0);
                                if (face.IsPointOnFace(u, v) == PointFaceRelation.Exterior) continue;
                                var p = face.PointAt(u, v); samples.Add(p); keep.Add(new Rhino.Geometry.Point(p));
                            }
                    }
                    var nakedEdges = source.DuplicateNakedEdgeCurves(true, true);
                    if (nakedEdges != null)
                        foreach (var edge in nakedEdges)
                        {
                            edges.Add(edge);
                            // Each naked edge adds 201 points spaced by arc length, used only as
                            // check samples.
                            for (var i = 0; i <= 200; i++) samples.Add(edge.PointAtNormalizedLength(i / 200.0));
                        }
                }
                if (samples.Count < 20) throw new InvalidOperationException("有效曲面采样点不足，无法拟合。");
                var joinedEdges = edges.Count == 0 ? new Curve[0] : Curve.JoinCurves(edges, tolerance);
                // The edges go to the patch as one curve only when they join into exactly one
                // closed curve. The same flag is passed as CreatePatch's fifth argument.
                var closed = joinedEdges != null && joinedEdges.Length == 1 && joinedEdges[0].IsClosed;
                if (closed)
                {
                    keep.AddRange(joinedEdges);
                    // The joined curve replaces the separate edges, so they are disposed here.
                    foreach (var edge in edges) edge.Dispose();
                    edges.Clear();
                }
                else keep.AddRange(edges);
                if (joinedEdges != null && !closed) foreach (var edge in joinedEdges) edge.Dispose();
                var fitBox = BoundingBox.Empty;
                foreach (var source in sources) fitBox.Union(source.GetBoundingBox(true));
                // Uses the larger of five times the tolerance and one hundredth of the combined
                // box diagonal. For tolerance 0.01 and diagonal 500 this is max(0.05, 5) = 5.
                var boundaryTolerance = Math.Max(tolerance * 5, fitBox.Diagonal.Length / 100);
                double bestError = double.MaxValue; Brep best = null;
                // Tries up to 16 smoothing and division combinations and keeps the passing fit
                // with the smallest maximum deviation. Both loops stop early once that deviation
                // is at most half the tolerance, for example 0.05 when the tolerance is 0.1.
                foreach (var smoothing in new[] { .1, 1, 10, 100 })
                {
                    foreach (var divisions in new[] { 8, 16, 24, 32 })
                    {
                        var fit = Brep.CreatePatch(keep, null, divisions, divisions, closed, false, boundaryTolerance, smoothing, 0.0, null, tolerance);
                        if (fit == null) continue;
                        double error = 0; var pass = fit.IsValid && !fit.IsSolid && fit.Faces.Count == 1 && CheckFit(fit, sources, samples, tolerance, out error);
                        // The previous best is disposed when replaced, and rejected fits are
                        // disposed in the else branch, so only the returned brep survives.
                        if (pass && error < bestError) { if (best != null) best.Dispose(); best = fit; bestError = error; if (bestError <= tolerance * .5) break; }
                        else fit.Dispose();
                    }
                    if (best != null && bestError <= tolerance * .5) break;
                }
                if (best == null) throw new InvalidOperationException("拟合结果超过 0.1 mm 偏差或无法保持单面拓扑，原对象保持不变。");
                checkedDeviation = bestError;
                return best;
            }
            finally { foreach (var item in keep) item.Dispose(); foreach (var edge in edges) edge.Dispose(); }
        }
        /// <summary>
        /// Fails at the first sample farther than the tolerance, leaving maximum at that distance.
        /// It then requires each coordinate of the fit's box to lie within the tolerance of the
        /// sources' combined box; that check does not change maximum.
        /// </summary>
        private static bool CheckFit(Brep fit, Brep[] sources, List<Point3d> samples, double tolerance, out double maximum)
        {
            maximum = 0;
            foreach (var p in samples)
            {
                var point = fit.ClosestPoint(p);
                if (!point.IsValid) return false;
                var distance = p.DistanceTo(point);
                maximum = Math.Max(maximum, distance);
                if (distance > tolerance) return false;
            }
            var sourceBox = BoundingBox.Empty;
            foreach (var source in sources) sourceBox.Union(source.GetBoundingBox(true));
            var box = fit.GetBoundingBox(true);
            return Math.Abs(sourceBox.Min.X - box.Min.X) <= tolerance && Math.Abs(sourceBox.Min.Y - box.Min.Y) <= tolerance && Math.Abs(sourceBox.Min.Z - box.Min.Z) <= tolerance && Math.Abs(sourceBox.Max.X - box.Max.X) <= tolerance && Math.Abs(sourceBox.Max.Y - box.Max.Y) <= tolerance && Math.Abs(sourceBox.Max.Z - box.Max.Z) <= tolerance;
        }
        /// <summary>
        /// Only interior edges shared by two distinct faces are checked, at 1/4, 1/2 and 3/4 of
        /// their length. Because the absolute dot product is used, the angle lies between 0 and 90
        /// degrees and flipped normals count as parallel. For normals (0,0,1) and (0,0.8,0.6) the
        /// dot is 0.6, the angle is about 53.13 degrees, and the method throws. Face indices appear
        /// 1-based in the message.
        /// </summary>
        private static void RejectObviousCorners(Brep source)
        {
            foreach (var edge in source.Edges)
            {
                var faces = edge.AdjacentFaces(); if (faces.Length != 2 || faces[0] == faces[1]) continue;
                for (var parameter = 1; parameter <= 3; parameter++)
                {
                    var point = edge.PointAtNormalizedLength(parameter / 4.0);
                    var normals = new Vector3d[2];
                    for (var i = 0; i < 2; i++)
                    {
                        var face = source.Faces[faces[i]]; double u, v;
                        if (!face.ClosestPoint(point, out u, out v)) throw new InvalidOperationException("不能验证拼缝法线，原板保持原样。");
                        normals[i] = face.NormalAt(u, v);
                        if (!normals[i].Unitize()) throw new InvalidOperationException("接缝处法线无效，原板保持原样。");
                    }
                    var angle = Math.Acos(Math.Min(1, Math.Abs(normals[0] * normals[1]))) * 180 / Math.PI;
                    if (angle > 45) throw new InvalidOperationException($"面 {faces[0] + 1} 与面 {faces[1] + 1} 的接缝夹角约 {angle:0.###}°，超过自动重建的 45° 选择保护值；这不代表一定选错板。原板未改动，请检查是否属于同一块板。仅开孔可用碎面开孔并选 KeepPieces。");
                }
            }
        }
        /// <summary>
        /// Every face's underlying surface, including face 0's own, must equal the first one as
        /// NURBS with zero epsilon. The untrimmed surface is tried first; otherwise it is split by
        /// the source's naked edges, and the first piece that verifies is returned. Even when null
        /// is returned, deviation keeps the last value Verify wrote.
        /// </summary>
        private static Brep CommonSurface(Brep source, double precision, out double deviation)
        {
            deviation = 0;
            using (var first = (Surface)source.Faces[0].UnderlyingSurface().Duplicate())
            using (var surface = first.ToNurbsSurface())
            {
                foreach (var face in source.Faces)
                    using (var other = face.UnderlyingSurface().ToNurbsSurface()) if (!surface.EpsilonEquals(other, 0)) return null;
                var merged = first.ToBrep();
                try
                {
                    if (Verify(source, merged, precision, out deviation)) return merged.DuplicateBrep();
                    var trimCurves = source.DuplicateNakedEdgeCurves(true, true);
                    try
                    {
                        using (var replacement = merged.Faces[0].Split(trimCurves, precision))
                        {
                            if (replacement == null) return null;
                            foreach (var face in replacement.Faces)
                                using (var piece = face.DuplicateFace(false))
                                    if (Verify(source, piece, precision, out deviation)) return piece.DuplicateBrep();
                        }
                    }
                    finally { foreach (var curve in trimCurves) curve.Dispose(); }
                }
                finally { if (merged != null) merged.Dispose(); }
            }
            return null;
        }
        internal static bool Verify(Brep source, Brep result, double precision, out double maximum)
        {
            // The result must be one open face whose edges are all naked, so any remaining
            // internal seam fails.
            maximum = 0; if (result == null || !result.IsValid || result.IsSolid || result.Faces.Count != 1 || result.Edges.Any(e => e.Valence != EdgeAdjacency.Naked)) return false;
            var box = source.GetBoundingBox(true); var resultBox = result.GetBoundingBox(true);
            if (box.Min.DistanceTo(resultBox.Min) > precision || box.Max.DistanceTo(resultBox.Max) > precision) return false;
            var sourceArea = Area(source); var resultArea = Area(result);
            var sourceEdges = source.DuplicateNakedEdgeCurves(true, true); var resultEdges = result.DuplicateNakedEdgeCurves(true, true);
            try
            {
                if (sourceEdges.Length == 0 || resultEdges.Length == 0) return false;
                var edgeLength = sourceEdges.Sum(c => c.GetLength());
                // The area may differ by the larger of 1e-10 times the area and edge length times
                // precision. For area 10000, edge length 400 and precision 1e-8, this is max(1e-6,
                // 4e-6) = 4e-6.
                if (Math.Abs(sourceArea - resultArea) > Math.Max(sourceArea * .0000000001, edgeLength * precision)) return false;
                // Checking edges and faces in both directions catches extra as well as missing
                // boundary or surface; maximum collects the largest distance seen.
                if (!CheckEdges(sourceEdges, resultEdges, precision, ref maximum) || !CheckEdges(resultEdges, sourceEdges, precision, ref maximum)) return false;
                return CheckFaces(source, result, precision, ref maximum) && CheckFaces(result, source, precision, ref maximum);
            }
            finally { foreach (var c in sourceEdges) c.Dispose(); foreach (var c in resultEdges) c.Dispose(); }
        }
        private static bool CheckEdges(Curve[] from, Curve[] to, double precision, ref double maximum)
        {
            foreach (var source in from)
            {
                // Splitting into segments makes each segment's ends and 31 interior points
                // sampled. A point for which no target's ClosestPoint succeeds keeps distance at
                // MaxValue and fails.
                var segments = source.DuplicateSegments(); if (segments == null || segments.Length == 0) segments = new[] { source.DuplicateCurve() };
                try
                {
                    foreach (var segment in segments)
                        for (var i = 0; i <= 32; i++)
                        {
                            var p = segment.PointAtNormalizedLength(i / 32.0);
                            var distance = double.MaxValue;
                            foreach (var target in to) { double t; if (target.ClosestPoint(p, out t)) distance = Math.Min(distance, p.DistanceTo(target.PointAt(t))); }
                            maximum = Math.Max(maximum, distance); if (distance > precision) return false;
                        }
                }
                finally { foreach (var c in segments) c.Dispose(); }
            }
            return true;
        }
        /// <summary>
        /// Computes area only, with 1e-12 error bounds, and throws if the computation fails.
        /// </summary>
        internal static double Area(Brep brep) { using (var mass = AreaMassProperties.Compute(brep, true, false, false, false, 1e-12, 1e-12)) { if (mass == null) throw new InvalidOperationException("不能验证板面面积，原板保持原样。"); return mass.Area; } }
        private static bool CheckFaces(Brep from, Brep to, double precision, ref double maximum)
        {
            foreach (var face in from.Faces)
            {
                // The trim curves lie in parameter space, so their box's X and Y give the face's u
                // and v range.
                var box = BoundingBox.Empty; foreach (var trim in face.OuterLoop.Trims) box.Union(trim.GetBoundingBox(true));
                var inside = 0;
                for (var i = 0; i < 25; i++)
                    for (var j = 0; j < 25; j++)
                    {
                        // Samples 25 by 25 cell centres; for i = 0 the point sits 2 percent of the
                        // width in from the minimum.
                        var u = box.Min.X + (box.Max.X - box.Min.X) * ((i + .5) / 25);
                        var v = box.Min.Y + (box.Max.Y - box.Min.Y) * ((j + .5) / 25);
                        if (face.IsPointOnFace(u, v) != PointFaceRelation.Interior) continue;
                        var p = face.PointAt(u, v); var point = to.ClosestPoint(p); if (!point.IsValid) return false;
                        var distance = p.DistanceTo(point); maximum = Math.Max(maximum, distance); inside++; if (distance > precision) return false;
                    }
                // A face with no interior sample fails rather than passing unchecked.
                if (inside == 0) return false;
            }
            return true;
        }
    }
}
