/*
 * Groups selected open surface pieces into sheets that join into one continuous surface. It then
 * notches each piece with the same cutters as the whole sheet and checks that the pieces' cut
 * areas agree with the whole-sheet cut. Group links pieces by union-find when their boxes meet and
 * they join into one valid open Brep, and it builds a PanelSpec from each group's joined surface.
 * After Build, UseJoinedOutput or UseSingleOutput can replace the per-piece changes with
 * whole-sheet output, and BuildSingleCut records either a one-face cut or a failure message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;

namespace TopNotch
{
    /// <summary>
    /// Outcome for one source object: its Id, its original Brep, and the replacement Breps in
    /// Results. Dispose frees only Results, never Original. HideIsocurves is set only by
    /// UseSingleOutput.
    /// </summary>
    internal sealed class PieceChange:IDisposable
    {
        internal Guid Id;
        internal Brep Original;
        internal readonly List<Brep> Results=new List<Brep>();
        internal bool HideIsocurves;
        public void Dispose(){foreach(Brep b in Results)b.Dispose();}
    }
    /// <summary>
    /// One sheet of joined pieces. Sources maps object ids to the caller's Breps, which are never
    /// disposed here. Plan, its Panel, SingleCut and every change's Results are disposed with the
    /// group.
    /// </summary>
    internal sealed class SheetGroup:IDisposable
    {
        internal readonly Dictionary<Guid,Brep> Sources=new Dictionary<Guid,Brep>();
        internal readonly List<PieceChange> Changes=new List<PieceChange>();
        internal CutPlan Plan;
        internal Brep SingleCut;
        internal string SingleFailure;
        public void Dispose()
        {
            foreach(PieceChange c in Changes)c.Dispose();
            if(SingleCut!=null)SingleCut.Dispose();
            if(Plan!=null){Plan.Dispose();Plan.Panel.Dispose();}
        }
    }
    internal static class PieceEngine
    {
        /// <summary>
        /// Validates every piece, links pieces into sheets, and returns one SheetGroup per sheet.
        /// Links are pairwise, so A, B and C form one group when A joins B and B joins C, even if A
        /// and C never meet. If building any group fails, the groups already made are disposed
        /// before the exception is rethrown.
        /// </summary>
        internal static List<SheetGroup> Group(IDictionary<Guid,Brep> sources,Vector3d up,double tolerance)
        {
            List<KeyValuePair<Guid,Brep>> items=sources.ToList();int[] parent=Enumerable.Range(0,items.Count).ToArray();
            // root follows parent links until it reaches an index that is its own parent, which is
            // the representative of the set.
            Func<int,int> root=null;root=i=>{while(parent[i]!=i)i=parent[i];return i;};
            foreach(KeyValuePair<Guid,Brep> item in items)
            {
                if(!item.Value.IsValid||item.Value.IsSolid)throw new InvalidOperationException("碎面开孔请选择无厚度的曲面板片，骨架请在下一步选择。");
                // More than one connected component means the object holds several surfaces, so it
                // is rejected. The component copies are only counted, then disposed.
                Brep[] seam=item.Value.GetConnectedComponents();int n=seam==null?0:seam.Length;if(seam!=null)foreach(Brep b in seam)b.Dispose();
                if(n>1||!item.Value.IsManifold)throw new InvalidOperationException("一个对象包含分离或非流形曲面，请先在副本中拆开该对象。");
            }
            for(int i=0;i<items.Count;i++)for(int j=i+1;j<items.Count;j++)
            {
                // Pairs already in one set are skipped. The box test also skips JoinBreps for
                // pieces that BoxesMeet reports as apart.
                if(root(i)==root(j))continue;if(!GeometryEngine.BoxesMeet(items[i].Value.GetBoundingBox(true),items[j].Value.GetBoundingBox(true),tolerance))continue;
                Brep[] joined=Brep.JoinBreps(new[]{items[i].Value,items[j].Value},tolerance);
                // A pair is linked only when it joins into exactly one valid open Brep. The joined
                // copies are discarded because each whole group is joined again below.
                if(joined!=null){if(joined.Length==1&&joined[0].IsValid&&!joined[0].IsSolid)parent[root(j)]=root(i);foreach(Brep b in joined)b.Dispose();}
            }
            List<SheetGroup> result=new List<SheetGroup>();
            try
            {
                foreach(IGrouping<int,int> g in Enumerable.Range(0,items.Count).GroupBy(i=>root(i)))
                {
                    SheetGroup group=new SheetGroup();result.Add(group);
                    foreach(int i in g)group.Sources.Add(items[i].Key,items[i].Value);
                    Brep[] joined=Brep.JoinBreps(group.Sources.Values,tolerance);
                    if(joined==null)throw new InvalidOperationException("板片临时拼接失败。");
                    try
                    {
                        // A group whose sources do not join into exactly one Brep aborts the whole
                        // call. The finally block still disposes the joined copies.
                        if(joined.Length!=1)throw new InvalidOperationException("板片不能组成连续板面，请检查接缝。");
                        group.Plan=new CutPlan{Panel=PanelSpec.Create(Guid.Empty,joined[0],up,tolerance)};
                    }
                    finally{foreach(Brep b in joined)b.Dispose();}
                }
                return result;
            }
            catch{foreach(SheetGroup g in result)g.Dispose();throw;}
        }
        /// <summary>
        /// Returns true only if the points at 1/4, 1/2 and 3/4 of the guide's length all give a
        /// boundary center from TryBoundaryCenter. The first miss returns false at once.
        /// </summary>
        internal static bool IsOuterGuide(PanelSpec panel,Curve guide,double radius,double tolerance)
        {
            for(int i=1;i<=3;i++)
            {
                Point3d unused;
                if(!panel.TryBoundaryCenter(guide.PointAtNormalizedLength(i/4.0),false,radius,tolerance,out unused))return false;
            }
            return true;
        }
        /// <summary>
        /// Cuts the sheet as a whole, applies the same cutters to each source piece, and keeps a
        /// PieceChange only for pieces whose area changed. A group can be built only once. On any
        /// failure, all changes are disposed and cleared, and the cutters are always disposed.
        /// </summary>
        internal static void Build(SheetGroup group,double radius,double tolerance)
        {
            if(group.Changes.Count!=0||group.Plan.Results.Count!=0)throw new InvalidOperationException("该板片组已经计算过。");
            GeometryEngine.BuildCut(group.Plan,radius,tolerance);
            List<Brep> cutters=new List<Brep>();double area=0;
            try
            {
                // 所有板片共享完全相同的切口 cutter。
                foreach(Point3d c in group.Plan.Centers)cutters.Add(GeometryEngine.CreateCutter(group.Plan.Panel,c,radius,tolerance,true));
                foreach(KeyValuePair<Guid,Brep> source in group.Sources)
                {
                    List<Brep> parts=new List<Brep>{source.Value.DuplicateBrep()};
                    try
                    {
                        // Each cutter is applied in turn to every current fragment. A fragment
                        // whose box misses the cutter is copied unchanged, and the rest are cut.
                        // The previous fragment list is disposed only after the new one is
                        // complete; if cutting throws, the partial new list is disposed instead.
                        foreach(Brep cutter in cutters){List<Brep> next=new List<Brep>();try
                        {
                            foreach(Brep part in parts)
                            {
                                if(!GeometryEngine.BoxesMeet(part.GetBoundingBox(true),cutter.GetBoundingBox(true),tolerance))
                                    next.Add(part.DuplicateBrep());
                                else next.AddRange(GeometryEngine.CutCurvedSurface(part,cutter,tolerance,true));
                            }
                        }catch{foreach(Brep b in next)b.Dispose();throw;}
                        foreach(Brep b in parts)b.Dispose();parts=next;}
                        if(parts.Any(b=>!b.IsValid||b.IsSolid))throw new InvalidOperationException("碎面切割结果无效，整组板材保持原样。");
                        double sourceArea=GeometryEngine.Measure(source.Value),kept=parts.Sum(b=>GeometryEngine.Measure(b));
                        // Kept area is added for every piece, changed or not, so it can be
                        // compared with the whole-sheet result below.
                        area+=kept;
                        // A piece counts as changed when its area moves by more than tolerance
                        // squared or 1e-11 of its area, whichever is larger. For example, with
                        // tolerance 0.01 and area 100, the threshold is max(1e-4, 1e-9) = 1e-4.
                        if(Math.Abs(sourceArea-kept)>Math.Max(tolerance*tolerance,sourceArea*1e-11))
                        {
                            PieceChange change=new PieceChange{Id=source.Key,Original=source.Value};
                            // PieceChange 现在拥有这些孔心件的所有权。不要留下一个仍能释放它们的
                            // parts 列表（会双重释放）。
                            change.Results.AddRange(parts);
                            parts.Clear();
                            group.Changes.Add(change);
                        }
                    }
                    finally{foreach(Brep b in parts)b.Dispose();}
                }
                double planArea=group.Plan.Results.Sum(b=>GeometryEngine.Measure(b));
                // The pieces' total kept area must match the whole-sheet cut within
                // tolerance*radius*10 or 1e-7 of the sheet area, whichever is larger. For example,
                // tolerance 0.01 and radius 5 allow 0.5, unless the sheet area exceeds 5,000,000.
                if(Math.Abs(area-planArea)>Math.Max(tolerance*radius*10,planArea*1e-7))
                    throw new InvalidOperationException("碎片切口与整板切口不一致，整组板材保持原样，请检查接缝或公差。");
                // Zero changes means no cutter reached any piece, and this is treated as an error.
                if(group.Changes.Count==0)throw new InvalidOperationException("缺口未切到板片。");
            }
            catch{foreach(PieceChange c in group.Changes)c.Dispose();group.Changes.Clear();throw;}
            finally{foreach(Brep b in cutters)b.Dispose();}
        }
        /// <summary>
        /// Replaces the per-piece changes with one entry per source. Only the first entry in
        /// Sources order gets output: copies of every whole-sheet cut result, or a copy of the
        /// uncut joined panel. The other entries keep empty Results.
        /// </summary>
        internal static void UseJoinedOutput(SheetGroup group,bool cut)
        {
            foreach(PieceChange c in group.Changes)c.Dispose();group.Changes.Clear();
            foreach(KeyValuePair<Guid,Brep> s in group.Sources)group.Changes.Add(new PieceChange{Id=s.Key,Original=s.Value});
            if(cut)foreach(Brep b in group.Plan.Results)group.Changes[0].Results.Add(b.DuplicateBrep());
            else group.Changes[0].Results.Add(group.Plan.Panel.Original.DuplicateBrep());
        }
        /// <summary>
        /// Same layout as UseJoinedOutput, except that the first entry gets a copy of single and
        /// every entry is flagged HideIsocurves.
        /// </summary>
        internal static void UseSingleOutput(SheetGroup group,Brep single)
        {
            foreach(PieceChange c in group.Changes)c.Dispose();group.Changes.Clear();
            foreach(KeyValuePair<Guid,Brep> s in group.Sources)group.Changes.Add(new PieceChange{Id=s.Key,Original=s.Value,HideIsocurves=true});
            group.Changes[0].Results.Add(single.DuplicateBrep());
        }
        /// <summary>
        /// Rebuilds the joined panel as a single surface and cuts it at the centers already in
        /// group.Plan. A copy of the one-face result is stored in SingleCut. Any exception,
        /// including a result that is not exactly one Brep with one face, is stored in
        /// SingleFailure instead of being thrown.
        /// </summary>
        internal static void BuildSingleCut(SheetGroup group,double radius,double tolerance)
        {
            try
            {
                double scale;
                using(Brep single=SingleSheet.Rebuild(group.Plan.Panel.Original,tolerance,out scale))
                using(PanelSpec panel=PanelSpec.Create(Guid.Empty,single,group.Plan.Panel.Up,tolerance))
                using(CutPlan singlePlan=new CutPlan{Panel=panel})
                {
                    // Copying the centers puts the notches at the same positions as the
                    // whole-sheet and piece-by-piece cuts.
                    singlePlan.Centers.AddRange(group.Plan.Centers);
                    GeometryEngine.BuildCut(singlePlan,radius,tolerance);
                    if(singlePlan.Results.Count!=1||singlePlan.Results[0].Faces.Count!=1)
                        throw new InvalidOperationException("单面切口生成失败。");
                    // A duplicate is kept because singlePlan is disposed when the using block
                    // ends.
                    group.SingleCut=singlePlan.Results[0].DuplicateBrep();
                }
            }
            catch(Exception ex){group.SingleFailure=ex.Message;}
        }
    }
}
