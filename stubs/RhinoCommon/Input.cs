// Stand-in for the CAD host's API: prompts that read the typed command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Rhino.Input
{
    public enum GetResult { Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 5, Object = 7 }
}

namespace Rhino.Input.Custom
{
    public enum GeometryAttributeFilter { None = 0, OpenCurve = 1, EdgeCurve = 4 }
    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public abstract class GetBaseClass : IDisposable
    {
        protected string Prompt = "";
        protected bool Nothing;
        public void SetCommandPrompt(string prompt) { Prompt = prompt; }
        public void AcceptNothing(bool enable) { Nothing = enable; }
        /// <summary>Prints the prompt and reads a line; null means Esc or the end of input.</summary>
        protected string Ask(string extra = "")
        {
            Console.Out.Write(Prompt + extra + ": "); Console.Out.Flush();
            string line = HostUtils.ReadLine(); Console.Out.WriteLine();
            return line == null || line.Equals("Esc", StringComparison.OrdinalIgnoreCase) ? null : line;
        }
        internal static bool TryPoint(string text, out Point3d point)
        {
            var parts = text.Split(','); double[] v = new double[3]; point = Point3d.Unset;
            if (parts.Length != 3) return false;
            for (int i = 0; i < 3; i++) if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
            point = new Point3d(v[0], v[1], v[2]); return true;
        }
        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's getters release a native object
        /// here.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class GetPoint : GetBaseClass
    {
        Point3d point;
        public GetResult Get()
        {
            while (true)
            {
                string line = Ask();
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0) { if (Nothing) return GetResult.Nothing; continue; }
                if (TryPoint(line, out point)) return GetResult.Point;
                RhinoApp.WriteLine("Type a point as x,y,z.");
            }
        }
        public Point3d Point() => point;
    }

    public sealed class GetNumber : GetBaseClass
    {
        double number, defaultNumber, lower = double.NegativeInfinity; bool strict;
        public void SetDefaultNumber(double defaultNumber) { this.defaultNumber = defaultNumber; }
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; strict = strictlyGreaterThan; }
        public GetResult Get()
        {
            while (true)
            {
                string line = Ask(string.Format(CultureInfo.InvariantCulture, " <{0}>", defaultNumber));
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0) { number = defaultNumber; return GetResult.Number; }
                if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) { RhinoApp.WriteLine("Type a number."); continue; }
                if (value < lower || (strict && value == lower)) { RhinoApp.WriteLine("The number must be {0} {1}.", strict ? "greater than" : "at least", lower); continue; }
                number = value; return GetResult.Number;
            }
        }
        public double Number() => number;
    }

    public sealed class GetOption : GetBaseClass
    {
        readonly List<string> options = new List<string>(); int index = -1;
        /// <summary>Adds an option and returns its index.</summary>
        public int AddOption(string englishOption, string englishOptionValue) { options.Add(englishOption); return options.Count; }
        public GetResult Get()
        {
            while (true)
            {
                string line = Ask(" (" + string.Join(" ", options) + ")");
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0 && Nothing) return GetResult.Nothing;
                int i = options.FindIndex(o => o.Equals(line, StringComparison.OrdinalIgnoreCase));
                if (i >= 0) { index = i + 1; return GetResult.Option; }
            }
        }
        public int OptionIndex() => index;
    }

    /// <summary>Reads picks until an empty line: all, a name, an id or its first 8 characters, x,y,z, or name@x,y,z.</summary>
    public sealed class GetObject : GetBaseClass
    {
        GetObjectGeometryFilter custom; readonly List<ObjRef> picked = new List<ObjRef>();
        public ObjectType GeometryFilter { get; set; } = ObjectType.AnyObject;
        public GeometryAttributeFilter GeometryAttributeFilter { get; set; }
        public bool SubObjectSelect { get; set; }
        public bool GroupSelect { get; set; }
        /// <summary>
        /// Both arguments are ignored in this stub, so objects selected before the command never
        /// count as picks; in Rhino enabling pre-selection lets them be taken without prompting.
        /// </summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) { custom = filter; }
        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => picked[index];

        /// <summary>The picks on offer: brep edges and curves for a curve pick with sub-objects, else whole objects.</summary>
        List<ObjRef> Candidates()
        {
            var result = new List<ObjRef>(); bool edges = SubObjectSelect && (GeometryFilter & ObjectType.Curve) != 0;
            foreach (var o in RhinoDoc.ActiveDoc.Objects.GetObjectList(ObjectType.AnyObject))
            {
                if (o.Geometry is Brep brep)
                {
                    if (edges) { foreach (BrepEdge e in brep.Edges) result.Add(new ObjRef(o, e)); }
                    else if ((GeometryFilter & (ObjectType.Surface | ObjectType.Brep | ObjectType.PolysrfFilter)) != 0) result.Add(new ObjRef(o, null));
                }
                else if (o.Geometry is Curve c && (GeometryFilter & ObjectType.Curve) != 0 && GeometryAttributeFilter != GeometryAttributeFilter.EdgeCurve &&
                    !(GeometryAttributeFilter == GeometryAttributeFilter.OpenCurve && c.IsClosed)) result.Add(new ObjRef(o, null));
            }
            return result;
        }
        bool Passes(ObjRef r) => custom == null || custom(r.Object(), r.Geometry(), r.Edge() == null ? ComponentIndex.Unset : r.Edge().ComponentIndex());

        /// <summary>
        /// The maximum is ignored in this stub, so any number of picks is kept, while in
        /// RhinoCommon a positive maximum caps how many objects can be picked.
        /// </summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            var all = Candidates();
            while (true)
            {
                string line = Ask(" (picks, then an empty line)");
                if (line == null) { picked.Clear(); return GetResult.Cancel; }
                if (line.Length == 0) break;
                foreach (string pick in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var found = Find(all, pick);
                    if (found.Count == 0) { RhinoApp.WriteLine("Nothing to pick at {0}.", pick); continue; }
                    foreach (var r in found)
                    {
                        if (!Passes(r)) { RhinoApp.WriteLine("{0} cannot be picked here.", pick); continue; }
                        if (!picked.Any(p => p.Object() == r.Object() && p.Edge() == r.Edge())) picked.Add(r);
                    }
                }
            }
            if (picked.Count < Math.Max(1, minimumNumber)) return GetResult.Cancel;
            if (GroupSelect)
                foreach (var r in picked.ToList()) foreach (int g in r.Object().Attributes.GetGroupList())
                    foreach (var o in all.Where(x => x.Object().Attributes.GetGroupList().Contains(g) && Passes(x))) if (!picked.Any(p => p.Object() == o.Object())) picked.Add(o);
            return GetResult.Object;
        }

        List<ObjRef> Find(List<ObjRef> all, string pick)
        {
            if (pick.Equals("all", StringComparison.OrdinalIgnoreCase)) return all.Where(Passes).ToList();
            string name = pick; string at = null; int sign = pick.IndexOf('@');
            if (sign >= 0) { name = pick.Substring(0, sign); at = pick.Substring(sign + 1); }
            else if (TryPoint(pick, out _)) { name = null; at = pick; }
            var pool = name == null ? all : all.Where(r => r.Object().Attributes.Name == name || r.ObjectId.ToString().Equals(name, StringComparison.OrdinalIgnoreCase) ||
                (name.Length == 8 && r.ObjectId.ToString().StartsWith(name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (at == null) return pool.Where(r => r.Edge() == null).ToList();
            if (!TryPoint(at, out Point3d p) || pool.Count == 0) return new List<ObjRef>();
            return new List<ObjRef> { pool.OrderBy(r => Distance(r, p)).First() };
        }

        static double Distance(ObjRef r, Point3d p)
        {
            if (r.Curve() is Curve c) return c.ClosestPoint(p, out double t) ? c.PointAt(t).DistanceTo(p) : double.MaxValue;
            var q = r.Brep().ClosestPoint(p); return q.IsValid ? q.DistanceTo(p) : double.MaxValue;
        }
    }
}
