/*
 * Rhino command that places a demo set in the active document: a vertical side panel, a horizontal
 * top panel, a guide curve and six frame planes, each group on its own child layer under a new
 * root layer. The mm-based geometry from SampleGeometry is scaled to model units and moved to a
 * picked point, or to the world origin when the user presses Enter.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TopNotch
{
/// <summary>
/// Rhino identifies the command by this Guid, so it has to stay stable and unique.
/// </summary>
[Guid("751fbdc0-dd87-46cb-905c-24ea1649e1bc")]
public sealed class DemoCommand : Command
{
  public override string EnglishName { get { return "TNDemo"; } }

  protected override Result RunCommand(RhinoDoc doc,RunMode mode)
  {
    double mmFactor;
    try
    {
      // This call sits inside the try, so any exception it throws ends the command with its
      // message.
      Options.Load().ModelRadius(doc);
      // Gives the number of model units per millimetre; in a metre model, for example, this is
      // 0.001.
      mmFactor=RhinoMath.UnitScale(UnitSystem.Millimeters,doc.ModelUnitSystem);
    }
    catch(Exception ex){RhinoApp.WriteLine(ex.Message);return Result.Failure;}

    Point3d origin;
    using(GetPoint gp=new GetPoint())
    {
      gp.SetCommandPrompt("点选示例放置位置，回车放在世界原点（示例宽 200 mm）");gp.AcceptNothing(true);
      GetResult rc=gp.Get();
      if(rc==GetResult.Nothing) origin=Point3d.Origin;
      else if(rc==GetResult.Point) origin=gp.Point();
      else return Result.Cancel;
    }

    // The time and four hex characters of a new Guid make the root layer name differ between runs.
    string root="上口开孔_示例_"+DateTime.Now.ToString("HHmmss")+"_"+Guid.NewGuid().ToString("N").Substring(0,4);
    // Layers.Add returns a negative index when the layer cannot be added, and the command stops
    // there.
    int rootIndex=doc.Layers.Add(root,System.Drawing.Color.Teal); if(rootIndex<0)return Result.Failure;
    Guid parent=doc.Layers[rootIndex].Id;
    int sideLayer=doc.Layers.Add(new Layer{Name="侧板_选上沿",ParentLayerId=parent,Color=System.Drawing.Color.FromArgb(38,180,178)});
    int frameLayer=doc.Layers.Add(new Layer{Name="骨架_仅定位",ParentLayerId=parent,Color=System.Drawing.Color.FromArgb(25,145,152)});
    int topLayer=doc.Layers.Add(new Layer{Name="顶板_选前沿",ParentLayerId=parent,Color=System.Drawing.Color.LightGray});
    int guideLayer=doc.Layers.Add(new Layer{Name="定位曲线_可选",ParentLayerId=parent,Color=System.Drawing.Color.Goldenrod});
    if(sideLayer<0||frameLayer<0||topLayer<0||guideLayer<0)return Result.Failure;

    // The transform applies the scale first and the translation second, so the picked origin,
    // already in model units, is not scaled again.
    Transform xform=Transform.Translation((Vector3d)origin)*Transform.Scale(Point3d.Origin,mmFactor);
    using(Brep side=SampleGeometry.Side(GeometryEngine.Tolerance))
    using(Brep top=SampleGeometry.Top(GeometryEngine.Tolerance))
    using(Curve guide=SampleGeometry.Guide())
    {
      side.Transform(xform); top.Transform(xform); guide.Transform(xform);
      doc.Objects.AddBrep(side,new ObjectAttributes{LayerIndex=sideLayer,Name="示例侧板"});
      doc.Objects.AddBrep(top,new ObjectAttributes{LayerIndex=topLayer,Name="示例顶板"});
      doc.Objects.AddCurve(guide,new ObjectAttributes{LayerIndex=guideLayer,Name="示例上口定位曲线"});
    }
    // The six frames sit at x = 25, 55, …, 175, which matches the six notches per panel that the
    // closing message mentions.
    for(int i=0;i<6;i++)
    using(Brep frame=SampleGeometry.Frame(25+i*30,GeometryEngine.Tolerance,0))
    {
      frame.Transform(xform);
      doc.Objects.AddBrep(frame,new ObjectAttributes{LayerIndex=frameLayer,Name="示例骨架_"+(i+1)});
    }
    doc.Objects.UnselectAll();
    if(doc.Views.ActiveView!=null)doc.Views.ActiveView.ActiveViewport.ZoomExtents();
    doc.Views.Redraw();
    RhinoApp.WriteLine("示例已创建。点击框选开孔，框选整组，再选侧板上沿或顶板前沿；默认每张目标板应有 6 处 R5 缺口。");
    return Result.Success;
  }
}
}
