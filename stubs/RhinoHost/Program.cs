// Stand-in for the Rhino host program (Rhino is a CAD system that no registry serves). It does the host's
// part only: loads the plug-in assembly, calls OnLoad, reads commands at a "Command:" prompt and runs them,
// and runs the UI loop (queued AsyncInvoke calls, UITimer ticks, RhinoApp.Idle).
// Nothing is drawn, so a few prompt words stand for what a person does on screen:
//   ui              list the open panels' controls, numbered (only the selected tab page's content)
//   click N         click button N
//   type N text     type text into control N and press Enter
//   check N         toggle check box N
//   select N i      select item or page i of list or tab control N
//   size N w h      resize control N to w x h pixels
//   Exit            close the panels and end (so does the end of input)
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: RhinoHost <plug-in assembly>");
    return 2;
}

var app = new Application();
var pluginPath = Path.GetFullPath(args[0]);
var resolver = new AssemblyDependencyResolver(pluginPath);
AssemblyLoadContext.Default.Resolving += (context, name) =>
    resolver.ResolveAssemblyToPath(name) is { } path ? context.LoadFromAssemblyPath(path) : null;
AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
    resolver.ResolveUnmanagedDllToPath(name) is { } path ? NativeLibrary.Load(path) : IntPtr.Zero;
var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(pluginPath);

var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
foreach (var type in types.Where(t => t.IsSubclassOf(typeof(PlugIn))))
{
    var plugin = (PlugIn)Activator.CreateInstance(type)!;
    if (plugin.Load(out var error) != LoadReturnCode.Success) Console.WriteLine($"{type.Name} failed to load: {error}");
}
var commands = types.Where(t => t.IsSubclassOf(typeof(Command)))
    .Select(t => (Command)Activator.CreateInstance(t)!)
    .ToDictionary(c => c.EnglishName, StringComparer.OrdinalIgnoreCase);

var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) lines.Add(line);
    lines.Add(null);
}) { IsBackground = true }.Start();

Console.Write("Command: ");
while (true)
{
    app.RunIteration();
    RhinoApp.RaiseIdle();
    if (!lines.TryTake(out var line, 20)) continue;
    if (line == null || line.Trim().Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
    try { Run(line.Trim()); }
    catch (Exception ex) { Console.WriteLine($"{ex.GetType().Name}: {ex.Message}"); }
    Console.Write("Command: ");
}
Panels.CloseAll();
return 0;

void Run(string line)
{
    var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) return;
    var controls = Controls();
    Control At(int i) => controls[int.Parse(words[1])].Control;
    switch (words[0].ToLowerInvariant())
    {
        case "ui":
            for (var i = 0; i < controls.Count; i++) Console.WriteLine($"{i,3} {new string(' ', controls[i].Depth * 2)}{Describe(controls[i].Control)}");
            break;
        case "click": ((Button)At(1)).PerformClick(); break;
        case "type":
            var box = (TextControl)At(1);
            box.Text = words.Length > 2 ? words[2] : "";
            box.PressKey(Keys.Enter);
            break;
        case "check": ((CheckBox)At(1)).Checked = ((CheckBox)At(1)).Checked != true; break;
        case "select":
            var index = int.Parse(words[2]);
            if (At(1) is TabControl tabs) tabs.SelectedIndex = index; else ((ListBox)At(1)).SelectedIndex = index;
            break;
        case "size":
            var wh = words[2].Split(' ');
            At(1).Size = new Size(int.Parse(wh[0]), int.Parse(wh[1]));
            break;
        default:
            if (!commands.TryGetValue(words[0], out var command)) { Console.WriteLine($"Unknown command: {words[0]}"); return; }
            command.Run(RhinoDoc.ActiveDoc);
            break;
    }
}

static List<(Control Control, int Depth)> Controls()
{
    var list = new List<(Control, int)>();
    void Walk(Control control, int depth)
    {
        if (!control.Visible) return;
        list.Add((control, depth));
        var children = control is Container container ? container.Controls : Enumerable.Empty<Control>();
        foreach (var child in children)
            if (control is not TabControl tabs || child == tabs.SelectedPage) Walk(child, depth + 1);
            else list.Add((child, depth + 1));
    }
    foreach (var panel in Panels.OpenPanels.OfType<Control>()) Walk(panel, 0);
    return list;
}

static string Describe(Control control) => control switch
{
    TabPage page => $"TabPage \"{page.Text}\"",
    TabControl tabs => $"TabControl (page {tabs.SelectedIndex} selected)",
    TextArea area => "TextArea\n" + string.Join("\n", area.Text.Split('\n').TakeLast(20).Select(l => "      | " + l)),
    CheckBox box => $"CheckBox [{(box.Checked == true ? "x" : " ")}] {box.Text}",
    TextControl text => $"{control.GetType().Name} \"{text.Text}\"",
    ListBox list => "ListBox" + string.Concat(list.Items.Select((item, i) => $"\n      {(i == list.SelectedIndex ? ">" : " ")}{i}: {item.Text}")),
    _ => control.GetType().Name,
};
