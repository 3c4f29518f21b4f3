// Stand-in for the CAD host's API: the application, the document and settings.
using System;
using System.Collections.Generic;
using Rhino.DocObjects.Tables;
using Rhino.Runtime;
using Rhino.UI;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Custom = 11 }

    public static class RhinoMath
    {
        public const double UnsetValue = -1.23432101234321e+308;
        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
        static double Metres(UnitSystem u)
        {
            switch (u)
            {
                case UnitSystem.Millimeters: return 1e-3; case UnitSystem.Centimeters: return 1e-2;
                default: return 1;
            }
        }
        /// <summary>The factor that turns a length in 'from' units into 'to' units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);
    }

    public static class RhinoApp
    {
        public static event EventHandler Idle;
        internal static void RaiseIdle() { Idle?.Invoke(null, EventArgs.Empty); }
        public static ToolbarFileCollection ToolbarFiles { get; } = new ToolbarFileCollection();
        /// <summary>
        /// ExeVersion is fixed at 7 in this stub, unlike Rhino, which reports the major version of
        /// the running application.
        /// </summary>
        public static int ExeVersion => 7;
        public static IntPtr MainWindowHandle() => HostUtils.MainWindow == null ? IntPtr.Zero : HostUtils.MainWindow.Handle;
        public static void WriteLine(string message) { Console.Out.WriteLine(message); }
        public static void WriteLine(string format, params object[] args) { Console.Out.WriteLine(format, args); }
        /// <summary>Runs the named command the way a typed command line does.</summary>
        public static bool RunScript(string script, bool echo) => HostUtils.RunCommand(script) != Commands.Result.Failure;
    }

    public sealed class RhinoDoc : IDisposable
    {
        public static RhinoDoc ActiveDoc { get; internal set; }
        /// <summary>
        /// The template path is ignored here and the document always starts empty, unlike Rhino,
        /// which builds the headless document from the given template file.
        /// </summary>
        public static RhinoDoc CreateHeadless(string file3dmTemplatePath) => new RhinoDoc(false);
        internal RhinoDoc(bool views) { Objects = new ObjectTable(this); Layers = new LayerTable(); Groups = new GroupTable(); Views = new ViewTable(views); }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public GroupTable Groups { get; }
        public ViewTable Views { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public void Dispose() { }
    }

    /// <summary>Plug-in settings, held in memory for the session.</summary>
    public sealed class PersistentSettings
    {
        /// <summary>
        /// Values live only in this dictionary and are gone when the process ends, unlike Rhino,
        /// which saves plug-in settings between sessions.
        /// </summary>
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public int GetInteger(string key, int defaultValue) => Get(key, defaultValue);
        public void SetDouble(string key, double value) { values[key] = value; }
        public void SetBool(string key, bool value) { values[key] = value; }
        public void SetInteger(string key, int value) { values[key] = value; }
    }
}
