// Stand-in for the CAD host's API: document objects, attributes, layers and tables.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint { None = 0, Curve = 4, Surface = 8, Brep = 16, PolysrfFilter = 0x200000, Extrusion = 0x40000000, AnyObject = 0xFFFFFFFF }
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1 }

    public sealed class ObjectAttributes
    {
        public Guid ObjectId { get; set; }
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectColorSource ColorSource { get; set; }
        public int WireDensity { get; set; } = 1;
        public bool Visible { get; set; } = true;
        List<int> groups = new List<int>();
        Dictionary<string, string> strings = new Dictionary<string, string>();
        public ObjectAttributes Duplicate()
        { var copy = (ObjectAttributes)MemberwiseClone(); copy.groups = new List<int>(groups); copy.strings = new Dictionary<string, string>(strings); return copy; }
        public void AddToGroup(int groupIndex) { if (!groups.Contains(groupIndex)) groups.Add(groupIndex); }
        public void RemoveFromAllGroups() { groups.Clear(); }
        public int[] GetGroupList() => groups.ToArray();
        public bool SetUserString(string key, string value) { strings[key] = value; return true; }
        public string GetUserString(string key) => strings.TryGetValue(key, out string v) ? v : null;
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes, uint serial) { Document = doc; Geometry = geometry; Attributes = attributes; RuntimeSerialNumber = serial; }
        internal RhinoDoc Document;
        internal bool IsDeleted;
        public Guid Id => Attributes.ObjectId;
        public ObjectAttributes Attributes { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        public bool IsLocked { get; internal set; }
        public bool IsHidden => !Attributes.Visible;
        /// <summary>
        /// Always false in this stub; in Rhino, objects that come from worksession reference files
        /// report true.
        /// </summary>
        public bool IsReference => false;
        public bool IsInstanceDefinitionGeometry => false;
        /// <summary>
        /// Only Curve or Brep here; Rhino also reports other kinds, such as Extrusion for extrusion
        /// geometry.
        /// </summary>
        public ObjectType ObjectType => Geometry is Curve ? ObjectType.Curve : ObjectType.Brep;
        internal bool IsShown => !IsHidden && Document.Layers.IsShown(Attributes.LayerIndex);
    }

    public sealed class Layer
    {
        public string Name { get; set; }
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public int Index { get; internal set; } = -1;
        public string FullPath { get; internal set; }
    }

    public sealed class ObjectEnumeratorSettings
    {
        public ObjectType ObjectTypeFilter { get; set; } = ObjectType.AnyObject;
        public bool NormalObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
    }

    /// <summary>A pick: a whole object, or one edge of a brep object.</summary>
    public sealed class ObjRef : IDisposable
    {
        readonly RhinoObject obj; readonly BrepEdge edge;
        internal ObjRef(RhinoObject obj, BrepEdge edge) { this.obj = obj; this.edge = edge; }
        public Guid ObjectId => obj.Id;
        public RhinoObject Object() => obj;
        public GeometryBase Geometry() => (GeometryBase)edge ?? obj.Geometry;
        public Brep Brep() => obj.Geometry as Brep;
        public Curve Curve() => (Curve)edge ?? obj.Geometry as Curve;
        public BrepEdge Edge() => edge;
        /// <summary>
        /// Does nothing in this stub; RhinoCommon's ObjRef.Dispose releases the native reference it
        /// wraps.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly RhinoDoc doc; readonly List<RhinoObject> objects = new List<RhinoObject>(); uint serial;
        internal ObjectTable(RhinoDoc doc) { this.doc = doc; }
        /// <summary>Keeps a copy of the geometry, taking attributes.ObjectId when it is set and free.</summary>
        Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var a = (attributes ?? new ObjectAttributes()).Duplicate();
            if (a.ObjectId == Guid.Empty || objects.Any(o => o.Id == a.ObjectId)) a.ObjectId = Guid.NewGuid();
            objects.Add(new RhinoObject(doc, geometry, a, ++serial)); return a.ObjectId;
        }
        public Guid AddBrep(Brep brep) => AddBrep(brep, null);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep == null ? Guid.Empty : Add(brep.DuplicateBrep(), attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => curve == null ? Guid.Empty : Add(curve.DuplicateCurve(), attributes);
        public Guid AddCircle(Circle circle, ObjectAttributes attributes) => Add(circle.ToNurbsCurve(), attributes);
        public RhinoObject FindId(Guid id) => objects.FirstOrDefault(o => !o.IsDeleted && o.Id == id);
        /// <summary>
        /// `quiet` is ignored here and no message is printed either way; in Rhino, false allows a
        /// warning when the object cannot be deleted.
        /// </summary>
        public bool Delete(Guid objectId, bool quiet) { var o = FindId(objectId); if (o == null || o.IsLocked) return false; o.IsDeleted = true; return true; }
        public bool Undelete(uint runtimeSerialNumber) { var o = objects.FirstOrDefault(x => x.RuntimeSerialNumber == runtimeSerialNumber && x.IsDeleted); if (o == null) return false; o.IsDeleted = false; return true; }
        public bool Replace(Guid objectId, Brep brep) { var o = FindId(objectId); if (o == null || o.IsLocked || brep == null) return false; o.Geometry = brep.DuplicateBrep(); return true; }
        public bool Lock(Guid objectId, bool ignoreLayerMode) { var o = FindId(objectId); if (o == null) return false; o.IsLocked = true; return true; }
        public bool Unlock(Guid objectId, bool ignoreLayerMode) { var o = FindId(objectId); if (o == null) return false; o.IsLocked = false; return true; }
        /// <summary>
        /// Always 0 in this stub, which keeps no selection; Rhino unselects every object and
        /// returns how many it unselected.
        /// </summary>
        public int UnselectAll() => 0;
        static bool OfType(RhinoObject o, ObjectType filter) => (o.ObjectType & filter) != 0 || (o.ObjectType == ObjectType.Brep && (filter & ObjectType.Surface) != 0);
        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter) => objects.Where(o => !o.IsDeleted && o.IsShown && OfType(o, typeFilter)).ToList();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => objects.Where(o => !o.IsDeleted && OfType(o, settings.ObjectTypeFilter) &&
            (o.IsShown || settings.HiddenObjects) && (settings.LockedObjects || !o.IsLocked)).ToList();
        public IEnumerator<RhinoObject> GetEnumerator() => objects.Where(o => !o.IsDeleted).ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable
    {
        readonly List<Layer> layers = new List<Layer> { new Layer { Name = "Default", Index = 0, FullPath = "Default" } };
        internal LayerTable() { }
        public Layer this[int index] => layers[index];
        /// <summary>Adds a layer; -1 when its name is already used under the same parent.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || layers.Any(l => l.ParentLayerId == layer.ParentLayerId && l.Name == layer.Name)) return -1;
            var parent = layers.FirstOrDefault(l => l.Id == layer.ParentLayerId);
            if (layer.ParentLayerId != Guid.Empty && parent == null) return -1;
            var copy = new Layer { Name = layer.Name, ParentLayerId = layer.ParentLayerId, Color = layer.Color, IsVisible = layer.IsVisible, Index = layers.Count, FullPath = parent == null ? layer.Name : parent.FullPath + "::" + layer.Name };
            layers.Add(copy); return copy.Index;
        }
        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });
        public int FindByFullPath(string layerPath, int notFoundReturnValue) { var l = layers.FirstOrDefault(x => x.FullPath == layerPath); return l == null ? notFoundReturnValue : l.Index; }
        public bool Delete(int layerIndex, bool quiet)
        {
            if (layerIndex <= 0 || layerIndex >= layers.Count || layers[layerIndex].FullPath == null) return false;
            layers[layerIndex].FullPath = null; layers[layerIndex].Name = null; return true;
        }
        internal bool IsShown(int index)
        {
            for (var l = index >= 0 && index < layers.Count ? layers[index] : null; l != null; l = layers.FirstOrDefault(x => x.Id == l.ParentLayerId))
                if (!l.IsVisible) return false;
            return true;
        }
    }

    public sealed class GroupTable
    {
        readonly List<string> names = new List<string>();
        internal GroupTable() { }
        public int Add(string groupName) { names.Add(groupName); return names.Count - 1; }
    }

    public sealed class ViewTable
    {
        internal ViewTable(bool withView) { if (withView) ActiveView = new RhinoView(); }
        public RhinoView ActiveView { get; }
        /// <summary>Asks each enabled conduit for its bounds and its drawing; nothing is rendered.</summary>
        public void Redraw() { DisplayConduit.DrawAll(); }
    }

    public sealed class RhinoView
    {
        internal RhinoView() { ActiveViewport = new RhinoViewport(); }
        public RhinoViewport ActiveViewport { get; }
    }

    public sealed class RhinoViewport
    {
        internal RhinoViewport() { }
        /// <summary>
        /// Always the world XY plane here; Rhino returns the viewport's current construction plane.
        /// </summary>
        public Plane ConstructionPlane() => Plane.WorldXY;
        /// <summary>
        /// Changes nothing and always returns true in this stub; Rhino zooms the viewport so that
        /// all visible objects fit.
        /// </summary>
        public bool ZoomExtents() => true;
    }
}
