/*
 * Cuts round notches of a configured radius into panel surfaces wherever picked edge curves come
 * within a gap distance of separate frame surfaces, and can also merge loose pieces into one
 * surface. Pieces groups loose pieces into sheets, finds hole centres per sheet, previews the
 * result, then writes it through CommitPieces, which backs up, adds and deletes as one rolled-back
 * unit. WindowAndEdge and SeparateSelections collect panels, frames and guide curves and hand them
 * to Process, which builds one CutPlan per panel, previews, then calls Commit or AddCircles.
 * RebuildPieces joins or fits pieces into one surface and also commits through CommitPieces.
 * Selected geometry is duplicated into memory and disposed in each command's finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TopNotch
{
    internal static class Workflow
    {
        /// <summary>
        /// Geometry filter for SelectBreps; extrusions that pass it are converted to breps there,
        /// and objects yielding neither are dropped.
        /// </summary>
        private const ObjectType BrepTypes = ObjectType.Surface | ObjectType.Brep | ObjectType.Extrusion;

    /// <summary>
    /// Locals are declared outside the try so the finally block can dispose whatever was created
    /// before any early return or exception.
    /// </summary>
    internal static Result Pieces(RhinoDoc doc)
    {
    var plans=new List<CutPlan>();
    Dictionary<Guid,Brep> targets=null, frames=null;
    var edges=new Dictionary<Guid,List<Curve>>();
    var groups=new List<SheetGroup>();
    try
    {
      var opt=Options.Load();
      double radius=opt.ModelRadius(doc), tol=doc.ModelAbsoluteTolerance;
      // The gap option is in millimetres and is scaled to model units, e.g. 2 mm in a metre model
      // gives 2 × 0.001 = 0.002.
      double maximumGap=opt.MaximumGapMm*RhinoMath.UnitScale(UnitSystem.Millimeters,doc.ModelUnitSystem);
      RhinoApp.WriteLine("碎面开孔：先选同一块板的全部碎面，再选骨架；默认保形重建单面后开孔，也可保留碎面。");
      targets=SelectBreps(doc,"框选组成同一板材的全部小曲面（不选骨架或另一块板），回车",null,true,false);
      if(targets==null) return Result.Cancel;
      // Groups are built from the targets before frames are chosen; each SheetGroup keeps its
      // Sources keyed by object id, which is how picked edges are matched back to groups below.
      groups=PieceEngine.Group(targets,opt.Up(doc),tol);
      // Already chosen pieces are excluded, so one object cannot be both a piece and a frame.
      frames=SelectBreps(doc,"选择骨架，回车",new HashSet<Guid>(targets.Keys),false);
      if(frames==null) return Result.Cancel;
      using(var go=new GetObject())
      {
        go.SetCommandPrompt("点选需要开孔的整体外沿，可多选各段；内部拼缝不作开孔边，回车");
        go.GeometryFilter=ObjectType.Curve;
        go.GeometryAttributeFilter=GeometryAttributeFilter.OpenCurve;
        go.SubObjectSelect=true; go.GroupSelect=false; go.EnablePreSelect(false,true);
        // Only edges of the selected pieces can be picked, so each picked curve is keyed by an id
        // that exists in targets and therefore in some group's Sources.
        go.SetCustomGeometryFilter((obj,geo,com)=>targets.ContainsKey(obj.Id));
        if(go.GetMultiple(1,0)!=GetResult.Object) return Result.Cancel;
        for(int i=0;i<go.ObjectCount;i++)
        {
          var r=go.Object(i); var c=r.Curve();
          if(c==null) continue;
          // Curves are duplicated so they outlive the GetObject, and are grouped per owning
          // object; they are disposed in the outer finally.
          if(!edges.ContainsKey(r.ObjectId)) edges.Add(r.ObjectId,new List<Curve>());
          edges[r.ObjectId].Add(c.DuplicateCurve());
        }
      }
      doc.Objects.UnselectAll();
      var usable=new List<SheetGroup>();
      foreach(var group in groups)
      {
        // Collects every picked edge belonging to any piece of this group; a group with no picked
        // edges gets no holes and is skipped.
        var picked=group.Sources.Keys.Where(id=>edges.ContainsKey(id))
          .SelectMany(id=>edges[id]).ToList();
        if(picked.Count==0) continue;
        // Only curves accepted by IsOuterGuide against the group's combined panel are used; any
        // rejected curve triggers one console notice but does not stop the group.
        var guides=picked.Where(c=>PieceEngine.IsOuterGuide(group.Plan.Panel,c,radius,tol)).ToList();
        if(guides.Count!=picked.Count)
          RhinoApp.WriteLine("已忽略内部拼缝或已有缺口边，请选择整板外沿。");
        if(guides.Count==0) continue;
        // Joining lets an outer edge split across several pieces act as one continuous curve; the
        // joined curves are owned here and the finally disposes them even if the centre search
        // throws.
        var joined=Curve.JoinCurves(guides,tol);
        try
        {
          // Every joined curve is tested against every frame; each candidate point is snapped onto
          // the panel boundary, and AddUnique merges centres closer than 3 × tol, e.g. tol 0.01
          // merges points within 0.03.
          foreach(var c in joined)
          foreach(var frame in frames.Values)
          foreach(var q in GeometryEngine.CurveFrameCentersWithinGap(c,frame,maximumGap,tol))
            if(group.Plan.Panel.TryBoundaryCenter(q,false,radius,tol,out Point3d center))
              GeometryEngine.AddUnique(group.Plan.Centers,center,tol*3);
        }
        finally { foreach(var c in joined) c.Dispose(); }
        if(group.Plan.Centers.Count==0) continue;
        // A group reaches Build only when it has centres; BuildSingleCut then tries a single
        // rebuilt surface, and a failure leaves SingleCut null with the reason in SingleFailure
        // while the group stays usable for KeepPieces.
        PieceEngine.Build(group,radius,tol);
        // default path: reform the whole board shape from boundaries before cutting
        PieceEngine.BuildSingleCut(group,radius,tol);
        if(group.SingleCut==null)
          RhinoApp.WriteLine("该组不能保形重建单面：{0} 可选 KeepPieces 仅切独立碎面。",group.SingleFailure);
        usable.Add(group);
      }
      if(usable.Count==0)
      {
        RhinoApp.WriteLine("没有可用孔位。请选择外沿，并检查骨架距离；若开孔边由多段组成，请多选这些边段。");
        return Result.Nothing;
      }
      // visible references the groups' own plans for counting and circle output; the preview gets
      // separate copies built below.
      var visible=usable.Select(g=>g.Plan).ToList();
      RhinoApp.WriteLine("预览：{0} 组板材，{1} 个孔位，影响 {2} 个独立板片。",
        usable.Count,visible.Sum(p=>p.Centers.Count),usable.Sum(g=>g.Changes.Count));
      foreach(var group in usable)
      {
        // Each preview plan copies the centres and duplicates either the single rebuilt surface or
        // every per-piece result, so disposing these copies in the finally does not touch the
        // groups' geometry.
        var c=new CutPlan {Panel=group.Plan.Panel}; c.Centers.AddRange(group.Plan.Centers);
        if(group.SingleCut!=null) c.Results.Add(group.SingleCut.DuplicateBrep());
        else foreach(var r in group.Plan.Results) c.Results.Add(r.DuplicateBrep());
        plans.Add(c);
      }
      var preview=new Preview(plans,radius);
      bool keepPieces=false;
      // The finally below turns the preview off and redraws on every exit, including the early
      // returns inside the option prompt.
      preview.Enabled=true; doc.Views.Redraw();
      try
      {
        using(var g=new GetOption())
        {
          g.SetCommandPrompt("回车重建单面并开孔；KeepPieces 保留碎面开孔；Circles 仅定位圆；Esc 取消");
          int keepIndex=g.AddOption("KeepPieces","保留碎面");
          int circles=g.AddOption("Circles","仅定位圆");
          g.AcceptNothing(true);
          var r=g.Get();
          // Circles writes only locating circles from the groups' plans and returns without
          // touching any panel.
          if(r==GetResult.Option && g.OptionIndex()==circles) return AddCircles(doc,visible,radius);
          keepPieces=r==GetResult.Option && g.OptionIndex()==keepIndex;
          // Enter (Nothing) keeps the single-surface path, KeepPieces sets the flag, and any other
          // result such as Esc cancels before anything is written.
          if(r!=GetResult.Nothing && !keepPieces) return Result.Cancel;
        }
      }
      finally { preview.Enabled=false; doc.Views.Redraw(); }
      if(!keepPieces)
      {
        // The single-surface path is all-or-nothing: if any group failed to rebuild, the exception
        // is thrown before any document change and the outer catch reports it as a failure.
        if(usable.Any(g=>g.SingleCut==null))
          throw new InvalidOperationException("本次未切割：有板材无法保形重建单面。可重新运行并选 KeepPieces，仅对独立碎面开孔。");
        // Each group's output is switched to its SingleCut before CommitPieces reads the groups'
        // Changes.
        foreach(var group in usable)
          PieceEngine.UseSingleOutput(group,group.SingleCut);
      }
      CommitPieces(doc,usable,opt);
      RhinoApp.WriteLine("完成：{0} 处 R{1:0.##} mm 缺口；{2}，骨架未改动。Ctrl+Z 可撤销。",
        visible.Sum(p=>p.Centers.Count),opt.RadiusMm,keepPieces?"保留独立板片":"已生成无拼缝的单张曲面");
      return Result.Success;
    }
    catch(Exception ex){RhinoApp.WriteLine("碎面开孔：{0}",ex.Message);return Result.Failure;}
    finally
    {
      // Preview copies, groups, duplicated edges and duplicated selections are each owned
      // separately, so each is disposed here regardless of how the command ended.
      foreach(var c in plans) c.Dispose();
      foreach(var g in groups) g.Dispose();
      foreach(var g in edges.Values) foreach(var c in g) c.Dispose();
      if(targets!=null) foreach(var b in targets.Values) b.Dispose();
      if(frames!=null) foreach(var b in frames.Values) b.Dispose();
      doc.Objects.UnselectAll(); doc.Views.Redraw();
    }
    }

    /// <summary>
    /// Validates every source object first, then adds backups and results, and deletes sources only
    /// after all additions succeeded; any exception undoes what was done by undeleting removed
    /// objects, deleting created ones and the backup layer, then rethrows.
    /// </summary>
    internal static void CommitPieces(RhinoDoc doc,IList<SheetGroup> groups,Options options)
    {
      var changes=groups.SelectMany(g=>g.Changes).ToList();
      // ToDictionary throws if two changes carry the same id, which also stops the commit before
      // any edit.
      var sources=changes.ToDictionary(c=>c.Id,c=>doc.Objects.FindId(c.Id));
      // Any missing, locked, reference, hidden or block-definition source aborts the whole commit
      // before anything is written.
      if(sources.Values.Any(o=>o==null || o.IsLocked || o.IsReference || o.IsHidden || o.IsInstanceDefinitionGeometry))
        throw new InvalidOperationException("板片中有不可编辑的对象，本次未执行切割。");
      int layer=-1; var created=new List<Guid>(); var removed=new List<uint>();
      try
      {
        if(options.Backup)
        {
          // The time stamp plus four hex characters of a fresh Guid keep repeated runs from
          // colliding on the layer name; the layer is hidden and grey.
          var backupLayer=new Layer{Name="上口开孔_备份_"+DateTime.Now.ToString("HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,4),Color=Color.Gray,IsVisible=false};
          layer=doc.Layers.Add(backupLayer);
          if(layer<0) throw new InvalidOperationException("备份图层创建失败。");
        }
        foreach(var change in changes)
        {
          var source=sources[change.Id];
          if(options.Backup)
          {
            // Clearing ObjectId makes the document assign a new id instead of reusing the
            // source's, and the backup is removed from all groups so it is not picked with the
            // original.
            var original=source.Attributes.Duplicate(); original.ObjectId=Guid.Empty;
            original.LayerIndex=layer; original.RemoveFromAllGroups();
            original.Name="原板备份 "+(original.Name??"");
            var backupId=doc.Objects.AddBrep(change.Original,original);
            if(backupId==Guid.Empty) throw new InvalidOperationException("板片备份失败。");
            created.Add(backupId);
          }
          foreach(var cut in change.Results)
          {
            var attrs=source.Attributes.Duplicate(); attrs.ObjectId=Guid.Empty;
            // A wire density of -1 hides isocurves on the written result.
            if(change.HideIsocurves) attrs.WireDensity=-1;
            var id=doc.Objects.AddBrep(cut,attrs);
            if(id==Guid.Empty) throw new InvalidOperationException("写入切后板片失败。");
            created.Add(id);
          }
        }
        foreach(var source in sources.Values)
        {
          // The runtime serial number is recorded before deleting because Undelete in the rollback
          // takes that serial, not the id.
          var serial=source.RuntimeSerialNumber;
          if(!doc.Objects.Delete(source.Id,true))
            throw new InvalidOperationException("不能移除原板片。");
          removed.Add(serial);
        }
      }
      catch
      {
        // If every undo step succeeds the original exception is rethrown; otherwise a different
        // exception asks the user to undo manually.
        bool restored=true;
        foreach(var serial in removed)
          if(!doc.Objects.Undelete(serial)) restored=false;
        foreach(var id in created)
          if(!doc.Objects.Delete(id,true)) restored=false;
        if(layer>=0) doc.Layers.Delete(layer,true);
        if(!restored) throw new InvalidOperationException("写入失败且回滚未完成，请立即 Ctrl+Z 撤销本次操作。");
        throw;
      }
    }

    /// <summary>
    /// Tries a tolerance join first and rebuilds the joined result only when it is one open
    /// manifold brep; otherwise it fits all sources at 0.1 mm. The single result is written through
    /// CommitPieces, replacing all selected pieces at once.
    /// </summary>
    internal static Result RebuildPieces(RhinoDoc doc)
    {
      Dictionary<Guid,Brep> pieces=null;
      var groups=new List<SheetGroup>(); var extra=new List<Brep>();
      try
      {
        pieces=SelectBreps(doc,"选择同一块板的全部开放多重曲面或碎面，回车；不要同时选不同板",null,true,false);
        if(pieces==null) return Result.Cancel;
        var options=Options.Load();
        var sources=pieces.Values.ToArray();
        // A single object that already has one face needs no work and returns Nothing.
        if(sources.Length==1 && sources[0].Faces.Count==1)
        { RhinoApp.WriteLine("所选对象已经是单张曲面。"); return Result.Nothing; }
        // 只有合并不出净的流形体时，才退回到约 0.1 毫米的严格采样拟合。
        Brep joined=null;
        var joinedBreps=Brep.JoinBreps(sources,doc.ModelAbsoluteTolerance);
        if(joinedBreps!=null)
        {
          // Every joined brep goes into extra for disposal; only a join yielding exactly one brep
          // is used.
          extra.AddRange(joinedBreps);
          if(joinedBreps.Length==1) joined=joinedBreps[0];
        }
        // When joining gives nothing usable but only one object was chosen, that object is used
        // directly; it has several faces, since the one-face case returned above.
        if(joined==null && sources.Length==1) joined=sources[0];
        Brep single=null; double error=0; string method="保形合并";
        if(joined!=null && !joined.IsSolid && joined.IsManifold)
        {
          // Any exception from Rebuild is treated as a failed rebuild, so control falls through to
          // the fitting path.
          try { single=SingleSheet.Rebuild(joined,doc.ModelAbsoluteTolerance,out error); }
          catch { single=null; }
        }
        if(single==null)
        {
          // 0.1 mm in model units, e.g. 0.0001 in a metre model.
          double fitTol=0.1*RhinoMath.UnitScale(UnitSystem.Millimeters,doc.ModelUnitSystem);
          single=SingleSheet.Fit(sources,fitTol,out error);
          method="拟合";
        }
        // The single surface is disposed through extra; each change receives its own duplicate.
        extra.Add(single);
        var group=new SheetGroup(); groups.Add(group);
        int i=0;
        foreach(var original in pieces)
        {
          var change=new PieceChange{Id=original.Key,Original=original.Value,HideIsocurves=true};
          // Only the first piece's change carries the new surface, so it is added once with that
          // piece's attributes while every other piece is simply deleted by CommitPieces.
          if(i++==0) change.Results.Add(single.DuplicateBrep());
          group.Changes.Add(change);
        }
        CommitPieces(doc,groups,options);
        RhinoApp.WriteLine("完成：{0}为 1 张单面曲面，内部拼缝已去除；最大采样偏差 {1:G5} 文档单位（拟合上限 0.1 mm）。Ctrl+Z 可撤销。",
          method,error);
        return Result.Success;
      }
      catch(Exception ex)
      {
        RhinoApp.WriteLine("单面曲面生成失败，原对象保持不变：{0}",ex.Message);
        return Result.Failure;
      }
      finally
      {
        foreach(var b in extra) b.Dispose();
        foreach(var g in groups) g.Dispose();
        if(pieces!=null) foreach(var b in pieces.Values) b.Dispose();
        doc.Objects.UnselectAll(); doc.Views.Redraw();
      }
    }

        /// <summary>
        /// Returns null when the user cancels, otherwise a map from object id to a duplicated brep
        /// that the caller must dispose; repeated picks of the same object are skipped.
        /// </summary>
        private static Dictionary<Guid,Brep> SelectBreps(RhinoDoc doc,string prompt,
          HashSet<Guid> exclude,bool allowPreselect,bool selectGroups=true)
        {
            var result=new Dictionary<Guid,Brep>();
            using(var get=new GetObject())
            {
                get.SetCommandPrompt(prompt);
                get.GeometryFilter=BrepTypes;
                get.SubObjectSelect=false; get.GroupSelect=selectGroups;
                get.EnablePreSelect(allowPreselect,true);
                if(exclude!=null) get.SetCustomGeometryFilter(
                  (obj,geo,com)=>!exclude.Contains(obj.Id));
                if(get.GetMultiple(1,0)!=GetResult.Object) return null;
                for(int i=0;i<get.ObjectCount;i++)
                {
                    var r=get.Object(i);
                    if(result.ContainsKey(r.ObjectId)) continue;
                    var brep=r.Brep();
                    if(brep!=null) result.Add(r.ObjectId,brep.DuplicateBrep());
                    else if(r.Geometry() is Extrusion ex) result.Add(r.ObjectId,ex.ToBrep());
                }
            }
            doc.Objects.UnselectAll(); doc.Views.Redraw();
            return result;
        }

    /// <summary>
    /// Panels and frames come from one selection: an object counts as a panel if one of its edges
    /// was picked, and every other selected object serves as a frame.
    /// </summary>
    internal static Result WindowAndEdge(RhinoDoc doc)
    {
      var opt=Options.Load();
      Dictionary<Guid,Brep> all=null; var edges=new Dictionary<Guid,List<Curve>>();
      try
      {
        double radius=opt.ModelRadius(doc);
        RhinoApp.WriteLine("框选开孔：R{0:0.##} mm，允许间隙 {1:0.##} mm。参数命令 TNGapSettings。",
          opt.RadiusMm,opt.MaximumGapMm);
        all=SelectBreps(doc,"框选骨架和板材，回车确认",null,true);
        if(all==null) return Result.Cancel;
        if(all.Count<2) { RhinoApp.WriteLine("至少选择一张板材和一个骨架。块实例请先在副本上炸开。"); return Result.Nothing; }
        using(var get=new GetObject())
        {
          get.SetCommandPrompt("点选要开孔的板材边线，可多选；这条边所属的板会被切（选不到时 Ctrl+Shift 点选）");
          get.GeometryFilter=ObjectType.Curve; get.GeometryAttributeFilter=GeometryAttributeFilter.OpenCurve;
          get.SubObjectSelect=true; get.GroupSelect=false; get.EnablePreSelect(false,true);
          get.SetCustomGeometryFilter((obj,geo,com)=>all.ContainsKey(obj.Id));
          if(get.GetMultiple(1,0)!=GetResult.Object) return Result.Cancel;
          for(int i=0;i<get.ObjectCount;i++)
          {
            var r=get.Object(i); var c=r.Curve();
            if(c==null) continue;
            if(!edges.ContainsKey(r.ObjectId)) edges.Add(r.ObjectId,new List<Curve>());
            edges[r.ObjectId].Add(c.DuplicateCurve());
          }
        }
        doc.Objects.UnselectAll();
        var frames=all.Where(pair=>!edges.ContainsKey(pair.Key)).Select(pair=>pair.Value).ToList();
        if(frames.Count==0 || edges.Count==0)
        {
          RhinoApp.WriteLine("请保留至少一个未点选边线的骨架，作为求交对象。");
          return Result.Nothing;
        }
        var targets=all.Where(pair=>edges.ContainsKey(pair.Key)).ToDictionary(p=>p.Key,p=>p.Value);
        // Process receives the same brep instances held in all; they are disposed in this method's
        // finally, not by Process.
        return Process(doc,targets,frames,edges,false,opt,radius);
      }
      catch(Exception ex){RhinoApp.WriteLine("打孔插件：{0}",ex.Message);return Result.Failure;}
      finally
      {
        if(all!=null) foreach(var b in all.Values) b.Dispose();
        foreach(var list in edges.Values) foreach(var c in list) c.Dispose();
        doc.Objects.UnselectAll(); doc.Views.Redraw();
      }
    }

        /// <summary>
        /// In automatic mode no guide curves are asked for and centres come from the frames alone;
        /// otherwise the picked curves may belong to any object.
        /// </summary>
        internal static Result SeparateSelections(RhinoDoc doc,bool automatic)
        {
            var opt=Options.Load(); Dictionary<Guid,Brep> targets=null,frames=null;
            var guides=new List<Curve>();
            try
            {
                double radius=opt.ModelRadius(doc);
                targets=SelectBreps(doc,"选择需要开孔的板材（独立碎面请用 DKPieces），回车",
                  null,true);
                if(targets==null) return Result.Cancel;
                frames=SelectBreps(doc,"选择作为定位对象的骨架，回车",
                  new HashSet<Guid>(targets.Keys),false);
                if(frames==null) return Result.Cancel;
                if(!automatic)
                {
                    using(var get=new GetObject())
                    {
                        get.SetCommandPrompt("选择位于板材边缘的定位曲线或边线，可多选，回车");
                        get.GeometryFilter=ObjectType.Curve;
                        get.SubObjectSelect=true; get.EnablePreSelect(false,true);
                        if(get.GetMultiple(1,0)!=GetResult.Object) return Result.Cancel;
                        for(int i=0;i<get.ObjectCount;i++)
                        {
                            var c=get.Object(i).Curve();
                            if(c!=null) guides.Add(c.DuplicateCurve());
                        }
                    }
                }
                doc.Objects.UnselectAll();
                // Every target maps to the same guide list instance; in automatic mode that list
                // is empty and Process never reads it.
                var perTarget=targets.Keys.ToDictionary(id=>id,id=>guides);
                return Process(doc,targets,frames.Values.ToList(),perTarget,automatic,opt,radius);
            }
            catch(Exception ex){RhinoApp.WriteLine("打孔插件：{0}",ex.Message);return Result.Failure;}
            finally
            {
                if(targets!=null) foreach(var b in targets.Values) b.Dispose();
                if(frames!=null) foreach(var b in frames.Values) b.Dispose();
                foreach(var c in guides) c.Dispose();
                doc.Objects.UnselectAll(); doc.Views.Redraw();
            }
        }

    /// <summary>
    /// Builds one CutPlan per target; an exception for one target is counted in skipped and
    /// reported, and the remaining targets still run.
    /// </summary>
    private static Result Process(RhinoDoc doc,IDictionary<Guid,Brep> targets,IList<Brep> frames,
      IDictionary<Guid,List<Curve>> guides,bool automatic,Options options,double radius)
    {
      double tol=doc.ModelAbsoluteTolerance;
      double maximumGap=options.MaximumGapMm*RhinoMath.UnitScale(UnitSystem.Millimeters,doc.ModelUnitSystem);
      var specs=new List<PanelSpec>(); var plans=new List<CutPlan>(); int skipped=0;
      try
      {
        RhinoApp.WriteLine("计算孔位与切割预览，共 {0} 张目标板、{1} 个求交对象…",targets.Count,frames.Count);
        foreach(var target in targets)
        {
          CutPlan plan=null;
          try
          {
            var spec=PanelSpec.Create(target.Key,target.Value,options.Up(doc),tol); specs.Add(spec);
            plan=new CutPlan {Panel=spec};
            // Automatic placement rejects curved panels and panels whose Up vector is tiny,
            // sending those to the curve-guided commands.
            if(automatic && spec.IsCurved)
              throw new InvalidOperationException("双曲板请使用框选开孔，点选实际板边定位。");
            if(automatic && spec.Up.IsTiny())
              throw new InvalidOperationException("该板平行于向上方向，请使用框选开孔或曲线定位模式。");
            foreach(var frame in frames)
            {
              if(automatic)
              {
                foreach(var p in GeometryEngine.AutomaticCenters(spec,frame,radius,tol))
                  GeometryEngine.AddUnique(plan.Centers,p,tol*3);
                // The automatic branch skips the guide-curve search for this frame.
                continue;
              }
              foreach(var edge in guides[target.Key])
              foreach(var p in GeometryEngine.CurveFrameCentersWithinGap(edge,frame,maximumGap,tol))
                if(spec.TryBoundaryCenter(p,false,radius,tol,out Point3d center))
                  GeometryEngine.AddUnique(plan.Centers,center,tol*3);
            }
            // A plan without centres is disposed here because it never joins plans, which the
            // finally disposes.
            if(plan.Centers.Count==0) { plan.Dispose(); continue; }
            GeometryEngine.BuildCut(plan,radius,tol); plans.Add(plan);
          }
          catch(Exception ex)
          {
            skipped++;
            // The plan is disposed here since it was not added to plans before the exception.
            if(plan!=null) plan.Dispose();
            // Only the first eight characters of the id are shown to keep the console line short.
            RhinoApp.WriteLine("跳过板材 {0}：{1}",target.Key.ToString().Substring(0,8),ex.Message);
          }
        }
        if(plans.Count==0)
        {
          RhinoApp.WriteLine("没有可生成的缺口。请检查外边线、骨架距离及孔半径；独立碎面拼成的板请使用 DKPieces。");
          return Result.Nothing;
        }
        int totalHoles=plans.Sum(p=>p.Centers.Count);
        RhinoApp.WriteLine("预览：{0} 张板，共 {1} 处板面切口，R{2:0.##} mm。橙色是孔位，绿色是切后轮廓。",
          plans.Count,totalHoles,options.RadiusMm);
        var preview=new Preview(plans,radius);
        int mode=0; // 0 cut, 1 circles
        preview.Enabled=true; doc.Views.Redraw();
        try
        {
          using(var get=new GetOption())
          {
            get.SetCommandPrompt("回车执行切割，Esc 取消；也可选 Circles 仅生成定位圆");
            int cutIndex=get.AddOption("Cut","切割");
            int circleIndex=get.AddOption("Circles","仅定位圆");
            get.AcceptNothing(true);
            var r=get.Get(); 
            // Enter and the Cut option both choose cutting; Esc or any other result cancels with
            // nothing written.
            if(r==GetResult.Nothing) mode=0;
            else if(r==GetResult.Option && get.OptionIndex()==cutIndex) mode=0;
            else if(r==GetResult.Option && get.OptionIndex()==circleIndex) mode=1;
            else return Result.Cancel;
          }
        }
        finally { preview.Enabled=false; doc.Views.Redraw(); }
        if(mode==1) return AddCircles(doc,plans,radius);
        // The skipped count from planning is passed on so the final message totals both stages.
        return Commit(doc,plans,options,skipped);
      }
      finally
      {
        foreach(var p in plans) p.Dispose();
        foreach(var s in specs) s.Dispose();
      }
    }

    /// <summary>
    /// Creates one circle per centre on a shared layer, found by full path or created; a circle is
    /// skipped when an earlier one lies within 3 × tol and its normal is parallel or anti-parallel
    /// (|dot| above 0.99999). Circles written before a failure remain in the document.
    /// </summary>
    private static Result AddCircles(RhinoDoc doc,IList<CutPlan> plans,double radius)
    {
      int layer=doc.Layers.FindByFullPath("上口开孔_定位圆",-1);
      if(layer<0) layer=doc.Layers.Add("上口开孔_定位圆",Color.DarkOrange);
      if(layer<0) throw new InvalidOperationException("无法创建定位圆图层。");
      int count=0;
      var added=new List<Circle>();
      foreach(var plan in plans)
      foreach(var p in plan.Centers)
      {
        var c=new Circle(plan.Panel.HolePlane(p),radius);
        if(added.Any(q=>q.Center.DistanceTo(c.Center)<=doc.ModelAbsoluteTolerance*3 &&
          Math.Abs(q.Plane.Normal*c.Plane.Normal)>0.99999)) continue;
        if(doc.Objects.AddCircle(c,new ObjectAttributes{LayerIndex=layer})==Guid.Empty)
          throw new InvalidOperationException("无法写入定位圆；已生成的圆可用 Ctrl+Z 撤销。");
        added.Add(c); count++;
      }
      RhinoApp.WriteLine("已生成 {0} 个定位圆，板材未切割。",count);
      return Result.Success;
    }

    /// <summary>
    /// Commits each plan on its own, so a failure skips only that panel; only the first result brep
    /// of a plan replaces the source object.
    /// </summary>
    private static Result Commit(RhinoDoc doc,IList<CutPlan> plans,Options options,int skipped)
    {
      int layer=-1;
      if(options.Backup)
      {
        string name="上口开孔_备份_"+DateTime.Now.ToString("HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,4);
        var backup=new Layer{Name=name,Color=Color.Gray,IsVisible=false};
        layer=doc.Layers.Add(backup);
        if(layer<0) throw new InvalidOperationException("备份图层创建失败，未执行切割。");
      }
      int panels=0,holes=0;
      foreach(var plan in plans)
      {
        var obj=doc.Objects.FindId(plan.Panel.Id);
        // Only missing, locked or reference objects are skipped here; unlike CommitPieces, hidden
        // objects are not checked.
        if(obj==null || obj.IsLocked || obj.IsReference)
        { skipped++; RhinoApp.WriteLine("源对象不可编辑，跳过 {0}。",plan.Panel.Id); continue; }
        Guid backupId=Guid.Empty;
        if(options.Backup)
        {
          var attrs=obj.Attributes.Duplicate(); attrs.LayerIndex=layer;
          attrs.Name="原板备份 "+(obj.Attributes.Name??"");
          attrs.RemoveFromAllGroups();
          backupId=doc.Objects.AddBrep(plan.Panel.Original,attrs);
          if(backupId==Guid.Empty)
          {
            skipped++; RhinoApp.WriteLine("备份失败，原板未改动：{0}",obj.Id); continue;
          }
        }
        if(!doc.Objects.Replace(obj.Id,plan.Results[0]))
        {
          // A backup is removed when its replace fails, leaving that panel as it was.
          if(backupId!=Guid.Empty) doc.Objects.Delete(backupId,true);
          skipped++; RhinoApp.WriteLine("替换失败，原板未改动：{0}",obj.Id); continue;
        }
        panels++; holes+=plan.Centers.Count;
      }
      RhinoApp.WriteLine("完成：{0} 张板，{1} 处板面缺口，半径 R{2:0.##} mm；跳过 {3} 张。Ctrl+Z 可撤销。",
        panels,holes,options.RadiusMm,skipped);
      // Returns Failure when no panel was replaced, even if some plans were skipped rather than
      // failed.
      return panels>0?Result.Success:Result.Failure;
    }
  }
}
