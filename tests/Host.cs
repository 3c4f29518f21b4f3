using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Rhino;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TopNotch.Tests
{
    /// <summary>The stand-in host as the program starts it: the plug-in beside the tests, loaded once, then typed commands.</summary>
    static class Host
    {
        internal static readonly string Dir = Path.GetDirectoryName(new Uri(typeof(Host).Assembly.CodeBase).LocalPath);
        internal static readonly string StartOutput;
        static Host()
        {
            foreach (var c in new Rhino.Commands.Command[] { new RhinoHost.SrfPtCommand(), new RhinoHost.BoxCommand(), new RhinoHost.LineCommand(), new RhinoHost.ListCommand() }) HostUtils.AddCommand(c);
            StartOutput = Capture(() => { HostUtils.LoadPlugIn(Path.Combine(Dir, "TopNotch.rhp")); HostUtils.Idle(); });
        }
        internal static void Start() { }
        internal static string Capture(Action action)
        {
            var old = Console.Out; var w = new StringWriter(); Console.SetOut(w);
            try { action(); } finally { Console.SetOut(old); }
            return w.ToString();
        }
        /// <summary>Runs a command line with the given lines typed at its prompts; returns what it printed.</summary>
        internal static string Run(string command, params string[] typed)
        {
            Console.SetIn(new StringReader(string.Join("\n", typed) + "\n"));
            return Capture(() => { HostUtils.Idle(); RhinoApp.RunScript(command, false); });
        }
        internal static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        /// <summary>Empties the document, so that each test picks only what it made.</summary>
        internal static void Clear() { foreach (var o in Doc.Objects.ToList()) { Doc.Objects.Unlock(o.Id, true); Doc.Objects.Delete(o.Id, true); } }
        internal static Rhino.DocObjects.RhinoObject Named(string name) => Doc.Objects.Single(o => o.Attributes.Name == name);
        internal static double Area(string name) => Rhino.Geometry.AreaMassProperties.Compute((Rhino.Geometry.Brep)Named(name).Geometry).Area;
        /// <summary>Acts on the first open window with this caption once it shows, the way a user would.</summary>
        internal static void WhenShown(string caption, Action<Form> act)
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == caption && f.Visible);
                if (form == null) return;
                timer.Stop(); timer.Dispose(); act(form);
            };
            timer.Start();
        }
        internal static void Click(Control parent, string text) => parent.Controls.OfType<Button>().First(b => text == null || b.Text == text).PerformClick();
    }
}
