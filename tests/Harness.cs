/*
 * Gives every test the same process-wide setup. A module initializer points HOME at a new temp
 * directory before any path is read and writes its .profile. Pump runs the UI loop the way
 * RhinoHost's loop does, and small helpers find controls by type or text and read the runtime tabs
 * manifest. Parallel test runs are off because HOME, .profile and Console are shared by the whole
 * process.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using CoRhino.Commands;
using CoRhino.Panel;
using Eto.Forms;
using Rhino;
using Rhino.UI;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CoRhino.Tests;

/// A scratch HOME (set before any path is read) whose .profile puts the stand-in CLIs on PATH,
/// the UI loop the host runs, and a person's hands on the panel's controls.
internal static class Harness
{
    /// <summary>
    /// Walks up from the test binaries' directory to the first directory that holds a stubs folder.
    /// </summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static string Home = "";

    /// <summary>
    /// Runs before any other code in the test assembly, so no path is ever computed from the real
    /// HOME.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Home = Directory.CreateTempSubdirectory("corhino-home-").FullName;
        Environment.SetEnvironmentVariable("HOME", Home);
        // Panel texts follow LANG: these tests compare English strings, while HostTests sets ja_JP
        // and expects Japanese.
        Environment.SetEnvironmentVariable("LANG", "en_US.UTF-8");
        StubsOnPath(true);
        // Pump reaches this instance through Application.Instance.
        _ = new Application();
    }

    private static string FindRoot(string dir)
        => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(dir))!);

    /// <summary>
    /// Turning it off writes an empty .profile, so CLIs looked up on the login shell's PATH are no
    /// longer found there.
    /// </summary>
    public static void StubsOnPath(bool on)
        => File.WriteAllText(Path.Combine(Home, ".profile"), on ? $"export PATH=\"{Root}/stubs/bin:$PATH\"\n" : "");

    public static void Pump(Func<bool> done, double seconds = 20)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before each pass, so a condition that already holds returns at
        // once. Otherwise one UI iteration and one Idle run every 20 ms until the deadline.
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The UI never got there.");
            Application.Instance!.RunIteration();
            RhinoApp.RaiseIdle();
            Thread.Sleep(20);
        }
    }

    /// Loads the plug-in and runs the CoRhino command, as the host does.
    public static CoRhinoPanel OpenPanel()
    {
        new CoRhinoPlugin().Load(out _);
        new OpenCoRhinoPanelCommand().Run(RhinoDoc.ActiveDoc);
        return Panels.GetPanel<CoRhinoPanel>(RhinoDoc.ActiveDoc)!;
    }

    /// <summary>
    /// Pre-order walk: each container comes first, then its children depth first, and hidden
    /// controls are included.
    /// </summary>
    public static IEnumerable<Control> All(Control control)
        => control is Container container ? container.Controls.SelectMany(All).Prepend(control) : new[] { control };

    public static T Find<T>(Control root, string text) where T : TextControl => All(root).OfType<T>().First(c => c.Text == text);

    public static void Click(Control root, string text) => Find<Button>(root, text).PerformClick();

    public static TabControl Tabs(Control root) => All(root).OfType<TabControl>().Single();

    /// <summary>
    /// Output and Type search only the selected page, because the panel holds one page per tab and
    /// Single would fail across several.
    /// </summary>
    public static TextArea Output(Control root) => All(Tabs(root).SelectedPage!).OfType<TextArea>().Single();

    public static void Type(Control root, string text)
    {
        var box = All(Tabs(root).SelectedPage!).OfType<TextBox>().Single();
        box.Text = text;
        box.PressKey(Keys.Enter);
    }

    public static string RuntimeDir => Path.Combine(Home, ".corhino", "runtime");

    public static JsonElement Manifest()
    {
        // Expects exactly one tabs-*.json under runtime; Single throws if there is none or more
        // than one.
        var path = Directory.GetFiles(RuntimeDir, "tabs-*.json").Single();
        return JsonDocument.Parse(File.ReadAllText(path)).RootElement;
    }

    public static List<JsonElement> ManifestTabs() => Manifest().GetProperty("tabs").EnumerateArray().ToList();

    public static string Str(this JsonElement element, string name) => element.GetProperty(name).GetString()!;
}

/// Each panel test starts from empty stores and closes the panel when done.
public abstract class PanelTest : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts without the .corhino,
    /// .claude and .codex stores.
    /// </summary>
    protected PanelTest()
    {
        foreach (var dir in new[] { ".corhino", ".claude", ".codex" })
            if (Directory.Exists(Path.Combine(Harness.Home, dir))) Directory.Delete(Path.Combine(Harness.Home, dir), true);
    }

    public void Dispose() => Panels.CloseAll();
}
