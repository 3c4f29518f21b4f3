// Stand-in for the CAD host program: loads TopNotch.rhp into the stand-in API, runs typed
// commands from standard input, and offers SrfPt, Box, Line and List so that a user can make and read input.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace RhinoHost
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // Both the reader and the writer use UTF-8 with no byte-order mark, so names typed
            // with non-ASCII letters are printed back unchanged. AutoFlush makes each prompt
            // appear before the program waits on ReadLine.
            var utf8 = new UTF8Encoding(false);
            Console.SetIn(new StreamReader(Console.OpenStandardInput(), utf8));
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true });
            // A first argument overrides the plug-in path; with no arguments the file TopNotch.rhp
            // next to the executable is loaded.
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TopNotch.rhp");
            // The four commands are registered before the command loop starts, so they can be
            // typed alongside the plug-in's own commands.
            foreach (var command in new Command[] { new SrfPtCommand(), new BoxCommand(), new LineCommand(), new ListCommand() }) HostUtils.AddCommand(command);
            HostUtils.LoadPlugIn(path);
            HostUtils.CommandLoop();
        }

        /// <summary>
        /// Asks for one point per prompt, in order, and stops at the first answer that is not a
        /// point. `prompts` must hold at least `count` entries. On false, `points` keeps the
        /// earlier picks and the default value in every later slot.
        /// </summary>
        internal static bool Points(int count, string[] prompts, out Point3d[] points)
        {
            points = new Point3d[count];
            for (int i = 0; i < count; i++)
                using (var gp = new GetPoint())
                {
                    gp.SetCommandPrompt(prompts[i]);
                    if (gp.Get() != GetResult.Point) return false;
                    points[i] = gp.Point();
                }
            return true;
        }

        /// <summary>
        /// Ends the command with Cancel when input has ended and ReadLine gives null, and in that
        /// case nothing is added. A name that is blank after trimming becomes null, so the object
        /// gets no name. `add` returns Guid.Empty on failure. On success the message shows the
        /// first 8 hex digits of the id, for example "Added 3f2a9c1e.".
        /// </summary>
        internal static Result Add(RhinoDoc doc, Func<string, Guid> add)
        {
            Console.Out.Write("Name (Enter for none): "); Console.Out.Flush();
            // The WriteLine ends the prompt's line, so later output starts on a new line.
            string name = Console.In.ReadLine(); Console.Out.WriteLine();
            if (name == null) return Result.Cancel;
            Guid id = add(name.Trim().Length == 0 ? null : name.Trim());
            if (id == Guid.Empty) { RhinoApp.WriteLine("Nothing was added."); return Result.Failure; }
            RhinoApp.WriteLine("Added {0}.", id.ToString().Substring(0, 8)); return Result.Success;
        }
    }

    public sealed class SrfPtCommand : Command
    {
        public override string EnglishName => "SrfPt";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The four corners are taken in order around the quad. A non-point answer to any
            // prompt cancels the command.
            if (!Program.Points(4, new[] { "First corner", "Second corner", "Third corner", "Fourth corner" }, out var p)) return Result.Cancel;
            var brep = Brep.CreateFromCornerPoints(p[0], p[1], p[2], p[3], doc.ModelAbsoluteTolerance);
            // In this host the call gives null when the averaged length of either pair of opposite
            // sides is not greater than the tolerance, for example when four equal points are
            // picked.
            if (brep == null) { RhinoApp.WriteLine("The corners make no surface."); return Result.Failure; }
            return Program.Add(doc, name => doc.Objects.AddBrep(brep, new ObjectAttributes { Name = name }));
        }
    }

    public sealed class BoxCommand : Command
    {
        public override string EnglishName => "Box";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Program.Points(2, new[] { "First corner", "Opposite corner" }, out var p)) return Result.Cancel;
            // Min and Max on each axis keep every interval increasing whichever corner comes
            // first. For example, (5,0,0) and (1,2,3) give X 1..5, Y 0..2 and Z 0..3. Equal
            // coordinates on an axis give a zero-length interval.
            var box = new Box(Plane.WorldXY, new Interval(Math.Min(p[0].X, p[1].X), Math.Max(p[0].X, p[1].X)), new Interval(Math.Min(p[0].Y, p[1].Y), Math.Max(p[0].Y, p[1].Y)), new Interval(Math.Min(p[0].Z, p[1].Z), Math.Max(p[0].Z, p[1].Z)));
            return Program.Add(doc, name => doc.Objects.AddBrep(box.ToBrep(), new ObjectAttributes { Name = name }));
        }
    }

    public sealed class LineCommand : Command
    {
        public override string EnglishName => "Line";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!Program.Points(2, new[] { "Start of line", "End of line" }, out var p)) return Result.Cancel;
            return Program.Add(doc, name => doc.Objects.AddCurve(new LineCurve(p[0], p[1]), new ObjectAttributes { Name = name }));
        }
    }

    /// <summary>A line an object: id, type, name, layer and whether it shows, faces, and its area, volume or length.</summary>
    public sealed class ListCommand : Command
    {
        public override string EnglishName => "List";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            foreach (var o in doc.Objects)
            {
                // LayerIndex indexes the layer table directly, and FullPath shows parent layers
                // joined by "::".
                var layer = doc.Layers[o.Attributes.LayerIndex];
                // An object counts as shown only if it is not hidden and its type's object list
                // includes it. In this host that list also drops objects on a hidden layer or
                // under a hidden parent layer.
                bool shown = !o.IsHidden && doc.Objects.GetObjectList(o.ObjectType).Contains(o);
                string measure;
                // Only solids get volume properties, and area properties are computed only when
                // there is no volume. `using` on a null value is allowed. Any geometry that is not
                // a brep is cast to Curve. Math.Abs keeps the printed volume non-negative whatever
                // the sign Compute gives. A failed area computation prints 0.
                if (o.Geometry is Brep b)
                {
                    using (var v = b.IsSolid ? VolumeMassProperties.Compute(b) : null)
                    using (var a = v == null ? AreaMassProperties.Compute(b) : null)
                        measure = v != null ? $"solid faces={b.Faces.Count} volume={Math.Abs(v.Volume):0.###}" : $"faces={b.Faces.Count} area={a?.Area ?? 0:0.###}";
                }
                else measure = $"length={((Curve)o.Geometry).GetLength():0.###}";
                // An example output line is "3f2a9c1e brep name=Lid layer=Default shown solid
                // faces=6 volume=24". An unnamed object prints an empty name.
                RhinoApp.WriteLine("{0} {1} name={2} layer={3} {4} {5}", o.Id.ToString().Substring(0, 8), o.Geometry is Brep ? "brep" : "curve", o.Attributes.Name ?? "", layer.FullPath, shown ? "shown" : "hidden", measure);
            }
            // The command returns Success even when the document is empty and nothing is printed.
            return Result.Success;
        }
    }
}
