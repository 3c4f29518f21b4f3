// Stand-in for the CAD host's API: plug-ins, commands and the host's command line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
    /// <summary>The host's part: loads a plug-in assembly, keeps its commands and reads the command line.</summary>
    public static class HostUtils
    {
        static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        internal static Form MainWindow;
        internal static readonly List<PlugIn> PlugIns = new List<PlugIn>();

        /// <summary>Loads the plug-in at path: its PlugIn subclass, one instance of each command, then its OnLoad.</summary>
        public static PlugIn LoadPlugIn(string path)
        {
            if (MainWindow == null) { MainWindow = new Form { Text = "RhinoHost", ShowInTaskbar = false, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.WorkingArea }; MainWindow.CreateControl(); var unused = MainWindow.Handle; }
            if (RhinoDoc.ActiveDoc == null) RhinoDoc.ActiveDoc = new RhinoDoc(true);
            Assembly assembly = Assembly.LoadFrom(path);
            // Code compiled against the plug-in (its tests) finds the loaded assembly by name.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => new AssemblyName(e.Name).Name == assembly.GetName().Name ? assembly : null;
            Type type = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            plugIn.Id = type.GetCustomAttribute<GuidAttribute>() is GuidAttribute g ? new Guid(g.Value) : Guid.Empty;
            PlugIns.Add(plugIn);
            foreach (Type t in assembly.GetTypes().Where(t => t.IsPublic && !t.IsAbstract && typeof(Command).IsAssignableFrom(t)))
            { var command = (Command)Activator.CreateInstance(t); commands[command.EnglishName] = command; }
            string message = "";
            if (plugIn.LoadTime == PlugInLoadTime.AtStartup && plugIn.Load(ref message) != LoadReturnCode.Success) RhinoApp.WriteLine("Plug-in failed to load: {0}", message);
            return plugIn;
        }

        /// <summary>Runs one command line; any '!', '_' and spaces before the name are ignored.</summary>
        public static Result RunCommand(string line)
        {
            string name = line.TrimStart('!', '_', ' ').Trim();
            if (name.Length == 0) return Result.Nothing;
            if (!commands.TryGetValue(name, out Command command)) { RhinoApp.WriteLine("Unknown command: {0}", name); return Result.Failure; }
            return command.Run(RhinoDoc.ActiveDoc);
        }

        public static void AddCommand(Command command) { commands[command.EnglishName] = command; }

        /// <summary>Before each prompt WinForms handles its pending messages and the host raises Idle once.</summary>
        public static void Idle() { Application.DoEvents(); RhinoApp.RaiseIdle(); Application.DoEvents(); }

        /// <summary>Reads one line of the command line, or null at the end of input.</summary>
        internal static string ReadLine() { string line = Console.In.ReadLine(); return line?.Trim(); }

        /// <summary>The command loop: idle, prompt, run, until the end of input.</summary>
        public static void CommandLoop()
        {
            while (true)
            {
                Idle();
                Console.Out.Write("Command: "); Console.Out.Flush();
                string line = ReadLine();
                if (line == null) break;
                Console.Out.WriteLine();
                RunCommand(line);
            }
        }
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { AtStartup = 1, WhenNeeded = 2 }
    public enum LoadReturnCode { Success = 0 }

    public abstract class PlugIn
    {
        public Guid Id { get; internal set; }
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public PersistentSettings Settings { get; } = new PersistentSettings();
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
        public static PlugIn Find(Guid pluginId) => Runtime.HostUtils.PlugIns.FirstOrDefault(p => p.Id == pluginId);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }
    public enum RunMode { Interactive = 0 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}
