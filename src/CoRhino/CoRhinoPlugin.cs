/*
 * Rhino plug-in entry point that loads at Rhino startup, keeps the created instance in a static
 * property, registers a dockable system panel from an embedded icon, and starts onboarding when
 * the installer check reports nothing installed.
 */
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using CoRhino.Panel;

namespace CoRhino
{
    public class CoRhinoPlugin : PlugIn
    {
        public static CoRhinoPlugin Instance { get; private set; }

        public CoRhinoPlugin()
        {
            // Each construction overwrites Instance, so it points at the most recently created
            // plug-in object.
            Instance = this;
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Register the dockable panel.
            Panels.RegisterPanel(
                this,
                typeof(CoRhinoPanel),
                "CoRhino",
                typeof(CoRhinoPlugin).Assembly,
                "CoRhino.icon.png",
                PanelType.System);

            // Onboarding runs on every load where IsInstalled is false, and OnLoad still returns
            // Success either way.
            if (!RhinoMcpInstaller.IsInstalled())
                RhinoMcpInstaller.RunOnboarding();

            return LoadReturnCode.Success;
        }
    }
}
