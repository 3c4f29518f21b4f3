// Stand-in for the CAD host's API: toolbar files and display conduits.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rhino.Geometry;

namespace Rhino.UI
{
    /// <summary>
    /// Setting Visible only stores the flag in this stub, unlike Rhino, which shows or hides the
    /// toolbar group on screen.
    /// </summary>
    public sealed class ToolbarGroup { public bool Visible { get; set; } }
    public sealed class Toolbar { public Guid Id { get; internal set; } }

    public sealed class ToolbarFile
    {
        internal List<ToolbarGroup> Groups = new List<ToolbarGroup>(); internal List<Toolbar> Toolbars = new List<Toolbar>();
        public Guid Id { get; internal set; }
        public string Path { get; internal set; }
        public int GroupCount => Groups.Count;
        public ToolbarGroup GetGroup(int index) => Groups[index];
        public int ToolbarCount => Toolbars.Count;
        public Toolbar GetToolbar(int index) => Toolbars[index];
    }

    /// <summary>The open toolbar files. Open reads a toolbar file's XML for its id, toolbars and groups.</summary>
    public sealed class ToolbarFileCollection : IEnumerable<ToolbarFile>
    {
        readonly List<ToolbarFile> files = new List<ToolbarFile>();
        public ToolbarFile FindByPath(string path) => files.FirstOrDefault(f => string.Equals(System.IO.Path.GetFullPath(f.Path), System.IO.Path.GetFullPath(path), StringComparison.Ordinal));
        public ToolbarFile Open(string path)
        {
            var root = XDocument.Load(path).Root;
            var file = new ToolbarFile { Id = new Guid((string)root.Attribute("guid")), Path = path };
            file.Toolbars.AddRange(root.Descendants("tool_bar").Select(t => new Toolbar { Id = new Guid((string)t.Attribute("guid")) }));
            file.Groups.AddRange(root.Descendants("tool_bar_group").Select(g => new ToolbarGroup()));
            files.Add(file); return file;
        }
        public IEnumerator<ToolbarFile> GetEnumerator() => files.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public enum PointStyle { ActivePoint = 3 }

    /// <summary>Draws nothing: the renderer is not rebuilt.</summary>
    public sealed class DisplayPipeline
    {
        public void DrawBrepWires(Brep brep, Color color, int wireDensity) { }
        public void DrawCircle(Circle circle, Color color, int thickness) { }
        public void DrawPoint(Point3d point, PointStyle style, int radius, Color color) { }
    }

    public sealed class CalculateBoundingBoxEventArgs : EventArgs
    {
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Empty;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public sealed class DrawEventArgs : EventArgs { public DisplayPipeline Display { get; } = new DisplayPipeline(); }

    public abstract class DisplayConduit
    {
        static readonly List<DisplayConduit> enabled = new List<DisplayConduit>();
        public bool Enabled
        {
            get => enabled.Contains(this);
            set { enabled.Remove(this); if (value) enabled.Add(this); }
        }
        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        /// <summary>
        /// The bounding box each conduit reports is built and then dropped, unlike Rhino, which
        /// uses it to widen the view's clipping range before drawing.
        /// </summary>
        internal static void DrawAll()
        {
            foreach (var c in enabled.ToList()) { c.CalculateBoundingBox(new CalculateBoundingBoxEventArgs()); c.PostDrawObjects(new DrawEventArgs()); }
        }
    }
}
