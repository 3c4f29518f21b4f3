/*
 * Holds one panel's notch centers and the Breps cut from them. Dispose frees only Results, so
 * whoever owns Panel must dispose it separately.
 */
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace TopNotch
{
  sealed class CutPlan : IDisposable
  {
    public PanelSpec Panel;
    public readonly List<Point3d> Centers = new List<Point3d>();
    public readonly List<Brep> Results = new List<Brep>();

    public void Dispose()
    {
      foreach (var result in Results) result.Dispose();
    }
  }
}
