/*
 * Rhino command that opens the CoRhino panel, then asks that document's panel instance, if one is
 * found, to keep its session alive.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using CoRhino.Panel;

namespace CoRhino.Commands;

public class OpenCoRhinoPanelCommand : Command
{
    public override string EnglishName => "CoRhino";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        Panels.OpenPanel(typeof(CoRhinoPanel).GUID);
        // Runs after OpenPanel so the panel instance exists to be looked up.
        Panels.GetPanel<CoRhinoPanel>(doc)?.EnsureSessionAlive();
        return Result.Success;
    }
}
