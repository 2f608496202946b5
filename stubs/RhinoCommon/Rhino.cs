// Stand-in for the RhinoCommon members CoRhino calls (Rhino is a CAD system that no registry serves).
// Names and signatures follow the real API; the bodies are a plain host-less replacement.
using System.Reflection;
using System.Runtime.InteropServices;

namespace Rhino
{
    public static class RhinoApp
    {
        public static event EventHandler? Idle;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>
        /// Idle fires only when the host calls RaiseIdle, unlike Rhino, which raises it on its own
        /// whenever the application goes idle.
        /// </summary>
        internal static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }

    public class RhinoDoc
    {
        internal RhinoDoc() { }

        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();
    }
}

namespace Rhino.ApplicationSettings
{
    public static class AppearanceSettings
    {
        /// <summary>The display language's LCID: Japanese (1041) when LANG starts with "ja", else English (1033).</summary>
        public static int LanguageIdentifier
            => (Environment.GetEnvironmentVariable("LANG") ?? "").StartsWith("ja", StringComparison.Ordinal) ? 1041 : 1033;
    }
}

namespace Rhino.PlugIns
{
    public enum PlugInLoadTime { Disabled, AtStartup, WhenNeeded }

    public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

    public abstract class PlugIn
    {
        static readonly HashSet<Guid> Loaded = new();

        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

        public Guid Id => Guid.Parse(GetType().Assembly.GetCustomAttribute<GuidAttribute>()!.Value);

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        /// <summary>True only for plug-ins this host has loaded.</summary>
        public static bool PlugInExists(Guid id, out bool loaded, out bool loadProtected)
        {
            loadProtected = false;
            loaded = Loaded.Contains(id);
            return loaded;
        }

        internal LoadReturnCode Load(out string errorMessage)
        {
            errorMessage = "";
            var result = OnLoad(ref errorMessage);
            if (result == LoadReturnCode.Success) Loaded.Add(Id);
            return result;
        }
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Nothing, Failure }

    public enum RunMode { Interactive, Scripted }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.UI
{
    public enum PanelType { PerDoc, System }

    public static class Panels
    {
        static readonly Dictionary<Guid, Type> Registered = new();
        static readonly Dictionary<Guid, object> Open = new();

        public static void RegisterPanel(PlugIns.PlugIn plugin, Type type, string caption, Assembly iconAssembly,
            string iconResourceId, PanelType panelType)
        {
            using var icon = iconAssembly.GetManifestResourceStream(iconResourceId)
                ?? throw new InvalidOperationException($"Panel icon resource '{iconResourceId}' not found in {iconAssembly.GetName().Name}.");
            Registered[type.GUID] = type;
            RhinoApp.WriteLine($"Registered panel '{caption}' ({icon.Length}-byte icon).");
        }

        public static void OpenPanel(Guid panelId)
        {
            if (Open.ContainsKey(panelId)) return;
            if (!Registered.TryGetValue(panelId, out var type)) throw new InvalidOperationException($"Panel {panelId} is not registered.");
            Open[panelId] = Activator.CreateInstance(type)!;
        }

        public static T? GetPanel<T>(RhinoDoc rhinoDoc) where T : class
            => Open.TryGetValue(typeof(T).GUID, out var panel) ? panel as T : null;

        /// <summary>Host shutdown: closes (disposes) every open panel.</summary>
        internal static void CloseAll()
        {
            foreach (var panel in Open.Values) (panel as IDisposable)?.Dispose();
            Open.Clear();
        }

        internal static IEnumerable<object> OpenPanels => Open.Values;
    }
}
