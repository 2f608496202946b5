/*
 * Covers the history list and the skills drawer. Sessions are made through real tabs with
 * Prompted, and Refresh refills the history rows. Resume, Rename, Delete, Reload skills and Open
 * skill act on the current list selection. The onboarding test captures Console to count the
 * prompts written while idle.
 */
using CoRhino.Panel;
using Eto.Forms;
using static CoRhino.Tests.Harness;

namespace CoRhino.Tests;

public class HistoryAndSkillsTests : PanelTest
{
    /// <summary>
    /// The history list is the first ListBox in tree order, and the skills list is the last.
    /// </summary>
    private static ListBox Sessions(Control panel) => All(panel).OfType<ListBox>().First();

    private static ListBox Skills(Control panel) => All(panel).OfType<ListBox>().Last();

    /// <summary>
    /// Picks the first row whose text contains the given text. With no match FindIndex gives -1,
    /// which clears the selection.
    /// </summary>
    private static void Select(ListBox list, string text) => list.SelectedIndex = list.Items.ToList().FindIndex(i => i.Text.Contains(text));

    private static string Prompted(Control panel, string button, string prompt)
    {
        Click(panel, button);
        Pump(() => Output(panel).Text.Contains("session: "));
        Type(panel, prompt);
        Pump(() => Output(panel).Text.Contains("> " + prompt));
        // The session id is read back from the tab's "session: " line.
        return Output(panel).Text.Split('\n').First(l => l.StartsWith("session: "))["session: ".Length..].Trim();
    }

    [Fact]
    public void History_lists_children_under_parents_and_resumes_renames_and_deletes()
    {
        var panel = OpenPanel();
        // The tab the command opens is left without a prompt.
        Pump(() => Output(panel).Text.Contains("session: "));
        var parent = Prompted(panel, "New Claude tab", "plan the tower");
        var child = Prompted(panel, "New Claude tab", "model floor one");
        Prompted(panel, "New Codex tab", "check the codes");
        SessionParents.Set(child, parent);
        // The parent link and the layer are written straight to the stores, and Refresh rereads
        // them.
        SessionLayers.Set(parent, "s-kept0001");
        Click(panel, "Refresh");

        var items = Sessions(panel).Items.Select(i => i.Text).ToList();
        Assert.Equal(3, items.Count); // the first tab has no prompt yet: nothing to resume
        var at = items.FindIndex(t => t.StartsWith("plan the tower  ·  Claude Code"));
        // A child row comes right after its parent, indented by four spaces; each row reads title,
        // separator, CLI name.
        Assert.StartsWith("    model floor one", items[at + 1]);
        Assert.Contains(items, t => t.StartsWith("check the codes  ·  Codex"));

        Select(Sessions(panel), "plan the tower");
        Click(panel, "Resume");
        Pump(() => Output(panel).Text.Contains("> plan the tower"));
        Assert.Contains("resumed session: " + parent, Output(panel).Text);
        // The resumed tab shows the stored layer, not one derived from the session id.
        Assert.Contains("`s-kept0001`", Output(panel).Text);
        Assert.StartsWith("plan the tower [", Tabs(panel).SelectedPage!.Text);

        var name = All(panel).OfType<TextBox>().Single(b => b.PlaceholderText == "New name");
        name.Text = "Tower";
        Click(panel, "Rename");
        Assert.StartsWith("Tower  ·  ", Sessions(panel).Items[at].Text);
        Assert.StartsWith("Tower [", Tabs(panel).SelectedPage!.Text);
        // A whitespace-only name drops the custom name, and both the row and the tab fall back to
        // the first prompt.
        name.Text = " ";
        Click(panel, "Rename");
        Assert.StartsWith("plan the tower [", Tabs(panel).SelectedPage!.Text);
        Assert.StartsWith("plan the tower  ·  ", Sessions(panel).Items[at].Text);

        Select(Sessions(panel), "check the codes");
        Click(panel, "Delete");
        Select(Sessions(panel), "model floor one");
        Click(panel, "Delete");
        Assert.Single(Sessions(panel).Items);
        Assert.False(File.Exists(SessionsCatalog.TranscriptPathFor(child)));
        // Deleting the Codex session also removes its rollout files under .codex/sessions.
        Assert.Empty(Directory.GetFiles(Path.Combine(Home, ".codex", "sessions"), "*.jsonl", SearchOption.AllDirectories));
    }

    [Fact]
    public void A_refilled_history_keeps_only_a_selection_that_is_still_listed()
    {
        var panel = OpenPanel();
        Pump(() => Output(panel).Text.Contains("session: "));
        var kept = Prompted(panel, "New Claude tab", "keep the stairs");
        Prompted(panel, "New Codex tab", "drop the ramp");
        Click(panel, "Refresh");

        Select(Sessions(panel), "drop the ramp"); // the newest, on the first row
        Click(panel, "Delete");
        // Delete refills the list, and the deleted row's selection is not carried over.
        Assert.Equal(-1, Sessions(panel).SelectedIndex);
        Click(panel, "Delete");
        // A second Delete with nothing selected deletes nothing, so the kept session and its
        // transcript remain.
        Assert.Equal(kept, Sessions(panel).Items.Single().Key);
        Assert.True(File.Exists(SessionsCatalog.TranscriptPathFor(kept)));
    }

    [Fact]
    public void Skills_drawer_lists_user_and_bundled_skills_marks_edits_and_reloads()
    {
        var skill = Path.Combine(Workspace.UserSkillsRoot, "skills", "facade", "SKILL.md");
        Directory.CreateDirectory(Path.GetDirectoryName(skill)!);
        File.WriteAllText(skill, "---\nname: facade-louver\ndescription: \"When generating louvers\"\n---\nSteps.\n");
        // The file's write time is set five minutes back, so the append below gives a clearly
        // later write time.
        File.SetLastWriteTimeUtc(skill, DateTime.UtcNow.AddMinutes(-5));
        var panel = OpenPanel();
        Pump(() => Tabs(panel).SelectedPage!.Text.EndsWith("[ready]"));
        Click(panel, "Refresh");
        Assert.Equal(new[] { "facade-louver (user) — When generating louvers", "orchestrate-agents (bundled)", "save-rhino-skill (bundled)" },
            Skills(panel).Items.Select(i => i.Text.Split(" — ")[0] == "facade-louver (user)" ? i.Text : i.Text.Split(" — ")[0]));

        File.AppendAllText(skill, "More steps.\n");
        Click(panel, "Refresh");
        // An edited skill stays marked until Reload skills runs.
        Assert.StartsWith("[reload needed] facade-louver", Skills(panel).Items[0].Text);
        Click(panel, "Reload skills");
        Pump(() => Output(panel).Text.Contains("Reloaded plugins: " + Workspace.UserSkillsRoot));
        Assert.StartsWith("facade-louver", Skills(panel).Items[0].Text);

        var console = Console.Out;
        var seen = new StringWriter();
        // Open skill reports on Console. The original writer is restored in finally because
        // Console is shared by the whole process.
        Console.SetOut(seen);
        try { Select(Skills(panel), "facade-louver"); Click(panel, "Open skill"); }
        finally { Console.SetOut(console); }
        Assert.Contains("Open: " + skill, seen.ToString());

        Click(panel, "New Codex tab");
        // Codex loads skills through workspace mounts, so a Codex tab shows the mounts' state in
        // the last Label.
        Assert.Equal("Workspace skill mounts: user active, bundled active", All(panel).OfType<Label>().Last().Text);
    }

    [Fact]
    public void Onboarding_asks_once_on_idle_and_reports_a_missing_yak()
    {
        var console = Console.Out;
        var seen = new StringWriter();
        Console.SetOut(seen);
        try
        {
            OpenPanel();
            Pump(() => seen.ToString().Contains("yak CLI could not be found"));
            var later = DateTime.UtcNow.AddSeconds(0.3);
            // Pumps 0.3 seconds longer, so a repeated onboarding prompt on later idle ticks would
            // show up.
            Pump(() => DateTime.UtcNow > later);
        }
        finally { Console.SetOut(console); }
        // Splitting on the prompt yields one more part than the number of occurrences, so Single
        // after Skip(1) means it was written exactly once.
        Assert.Single(seen.ToString().Split("Rhino-MCP-Platform (required for operating Rhino) is not installed").Skip(1));
    }
}
