/*
 * Drives the panel as a person would, through Harness: the command opens it, Pump runs the UI loop
 * until a condition holds, and the checks read the selected tab's output text and the runtime tabs
 * manifest JSON. The Codex test relies on the claim rules in DiscoverSessionIdAsync. The other
 * tests rely on what the launched CLI prints about how it was wired.
 */
using System.Text.Json;
using CoRhino.Commands;
using CoRhino.Panel;
using Eto.Drawing;
using Rhino;
using static CoRhino.Tests.Harness;

namespace CoRhino.Tests;

public class AgentTabTests : PanelTest
{
    [Fact]
    public void Command_opens_the_panel_with_a_claude_tab_wired_to_this_instance()
    {
        var panel = OpenPanel();
        Pump(() => Tabs(panel).SelectedPage!.Text == "Claude Code [ready]");
        var manifest = Manifest();
        var tab = Assert.Single(manifest.GetProperty("tabs").EnumerateArray());
        var (agentId, sessionId) = (tab.Str("agentId"), tab.Str("sessionId"));
        // The layer token is "s-" plus the first eight characters of the session id, so an id
        // starting 0d5e7c4a gives s-0d5e7c4a.
        Assert.Equal(("claude", "ready", "s-" + sessionId[..8]), (tab.Str("cli"), tab.Str("status"), tab.Str("layer")));
        var text = Output(panel).Text;
        // The port comes from the manifest and the agent id from the tab entry, so this shows both
        // reached the CLI's rhino server config.
        Assert.Contains($"mcp: rhino -> http://localhost:{manifest.GetProperty("port").GetInt32()}/ {{\"X-CoRhino-Agent\": \"{agentId}\"}}", text);
        Assert.Contains("/cc-plugin", text);
        Assert.Contains("session: " + sessionId, text);
        Assert.Contains($"layer is `s-{sessionId[..8]}`", text);

        Type(panel, "make a box");
        Pump(() => Output(panel).Text.Contains("> make a box"));
        Assert.Contains("\"content\":\"make a box\"", File.ReadAllText(SessionsCatalog.TranscriptPathFor(sessionId)));
        Output(panel).Size = new Size(800, 480);
        // An output resized to 800x480 pixels must reach the PTY as 100 columns by 30 rows.
        Pump(() => Output(panel).Text.Contains("size: 100x30"));

        new OpenCoRhinoPanelCommand().Run(RhinoDoc.ActiveDoc); // a session is alive: no second tab
        Assert.Single(Tabs(panel).Pages);
    }

    [Fact]
    public void Codex_tabs_opened_together_take_their_own_sessions_close_and_a_missing_cli_shows_its_install_command()
    {
        var panel = OpenPanel();
        // Both tabs are opened before either has a session, so two discoveries wait at once: the
        // first since time t1 and the second since a later t2.
        Click(panel, "New Codex tab");
        var first = Tabs(panel).SelectedPage!;
        Click(panel, "New Codex tab");
        Pump(() => Output(panel).Text.Contains("session: "));
        Assert.Contains("config: mcp_servers.rhino.url=\"http://localhost:", Output(panel).Text);
        Type(panel, "loft the curves");
        static bool Found(JsonElement t) => t.Str("cli") == "codex" && t.GetProperty("sessionId").GetString() != null;
        Pump(() => ManifestTabs().Any(Found));
        // Discovery polls once a second. For the first tab, a session started at or after t2 is
        // skipped, because t2 is after t1 and not after the session's start; it is also already
        // claimed.
        var settled = DateTime.UtcNow.AddSeconds(2);
        Pump(() => DateTime.UtcNow > settled); // the other tab polls again: the one session is not taken twice
        Assert.Single(ManifestTabs(), Found);
        var printed = Output(panel).Text;
        Tabs(panel).SelectedPage = first;
        Type(panel, "cap the ends");
        // Typing in the first tab starts a later session, and only that tab is still waiting for
        // one.
        Pump(() => ManifestTabs().Count(Found) == 2);
        printed += Output(panel).Text;
        var codex = ManifestTabs().Where(Found).ToList();
        Assert.NotEqual(codex[0].Str("sessionId"), codex[1].Str("sessionId"));
        Assert.All(codex, t => Assert.Contains("session: " + t.Str("sessionId"), printed));
        Assert.All(codex, t => Assert.Equal("s-" + t.Str("sessionId")[..8], t.Str("layer")));

        Click(panel, "Close tab");
        Assert.DoesNotContain(ManifestTabs(), t => t.Str("agentId") == codex[0].Str("agentId"));
        // Closing the tab also removes its status file, which is named port-agentId under
        // runtime/status.
        Assert.False(File.Exists(Path.Combine(RuntimeDir, "status", $"{Manifest().GetProperty("port")}-{codex[0].Str("agentId")}")));

        // With stubs/bin off the login PATH and no well-known paths for Codex, the new tab can
        // only print the install command. The finally block puts PATH back for later tests.
        StubsOnPath(false);
        try
        {
            Click(panel, "New Codex tab");
            Assert.Equal("Codex not found. Install it with:\n  npm install -g @openai/codex\n", Output(panel).Text);
        }
        finally { StubsOnPath(true); }
    }

    [Fact]
    public void Sandbox_setting_persists_and_reaches_the_next_claude_tab()
    {
        var panel = OpenPanel();
        Find<Eto.Forms.CheckBox>(panel, "Sandbox").Checked = true;
        // Checking the box saves the setting at once, before any tab uses it.
        Assert.True(PanelSettings.Load().SandboxEnabled);
        Click(panel, "New Claude tab");
        Pump(() => Output(panel).Text.Contains("settings: "));
        // The new tab prints the path of the settings file it was launched with, and that file
        // must carry the sandbox block.
        var settings = Output(panel).Text.Split('\n').First(l => l.StartsWith("settings: "))["settings: ".Length..].Trim();
        Assert.Contains("\"sandbox\"", File.ReadAllText(settings));
    }
}
