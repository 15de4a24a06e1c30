// Stand-in for RhinoCommon's plug-in and command types (no registry serves RhinoCommon), with the
// host-side call that loads a plug-in as Rhino does.
using System.Reflection;

namespace Rhino.PlugIns
{
    using Rhino.Commands;

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        static readonly List<PlugIn> Loaded = new();
        readonly List<Command> _commands = new();
        bool _shipsWithRhino;

        /// <summary>Rhino names a plug-in after its assembly.</summary>
        public string Name => GetType().Assembly.GetName().Name ?? "";
        public Guid Id => GetType().GUID;
        public string Version => GetType().Assembly.GetName().Version?.ToString() ?? "";

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        public virtual object? GetPlugInObject() => null;

        /// <summary>
        /// Host side: loads the plug-in class of an assembly as Rhino does. It creates the plug-in,
        /// calls OnLoad and registers the assembly's commands; loading it again replaces it.
        /// </summary>
        public static LoadReturnCode LoadPlugIn(Assembly assembly, bool shipsWithRhino = false)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.Single(t => t.IsSubclassOf(typeof(PlugIn))))!;
            plugIn._shipsWithRhino = shipsWithRhino;
            var errorMessage = "";
            var code = plugIn.OnLoad(ref errorMessage);
            if (code != LoadReturnCode.Success) return code;
            plugIn._commands.AddRange(types.Where(t => t.IsSubclassOf(typeof(Command)))
                                           .Select(t => (Command)Activator.CreateInstance(t)!));
            Loaded.RemoveAll(p => p.Id == plugIn.Id);
            Loaded.Add(plugIn);
            return code;
        }

        public static Dictionary<Guid, string> GetInstalledPlugIns() => Loaded.ToDictionary(p => p.Id, p => p.Name);

        public static PlugInInfo? GetPlugInInfo(Guid pluginId) => Loaded.Find(p => p.Id == pluginId) is { } p
            ? new PlugInInfo(p.Name, p.Version, p._shipsWithRhino, p._commands.Select(c => c.EnglishName).ToArray())
            : null;

        internal static PlugIn? Find(string name)
            => Loaded.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

        internal static Command? FindCommand(string englishName) => Loaded.SelectMany(p => p._commands)
            .FirstOrDefault(c => string.Equals(c.EnglishName, englishName, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class PlugInInfo
    {
        internal PlugInInfo(string name, string version, bool shipsWithRhino, string[] commandNames)
        {
            Name = name;
            Version = version;
            ShipsWithRhino = shipsWithRhino;
            CommandNames = commandNames;
        }

        public string Name { get; }
        public string Version { get; }
        /// <summary>Every plug-in Rhino knows of here was loaded by the host.</summary>
        public bool IsLoaded => true;
        public bool ShipsWithRhino { get; }
        public string[] CommandNames { get; }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Failure }

    public enum RunMode { Interactive, Scripted }

    public class CustomUndoEventArgs : EventArgs { }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
