/*
 * Hosts agent CLI processes in PTY tabs for one Rhino instance, each spawned with a SpawnContext
 * tied to this panel's port and a fresh 12-character agent id. Spawn builds the tab, resolves the
 * binary, starts session-id discovery and launches the process; PTY output and exit callbacks
 * reach the controls through AsyncInvoke. A half-second timer polls each tab's status file, types
 * a queued prompt once its tab reports ready, and drains command files addressed to this port,
 * which let one agent spawn, prompt or close its own child tabs. Most tab changes rewrite the tabs
 * manifest through a temp file, and Dispose closes every tab and deletes the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using CoRhino.Cli;
using CoRhino.Pty;
using Eto.Forms;

namespace CoRhino.Panel;

/// <summary>
/// The dockable panel, one per Rhino instance: agent CLIs in PTY tabs wired to this
/// instance's port, the session history, the skills drawer and the sandbox setting.
/// A timer reads the tabs' status files, answers this port's orchestration commands
/// and keeps the live-tab manifest current.
/// </summary>
[Guid("5a0e6c1b-8f3d-4b27-a9e4-3c6d1f2b7e85")]
public class CoRhinoPanel : Eto.Forms.Panel
{
    /// <summary>
    /// Checked only for tabs asked for through the spawnTab command; the New tab buttons and Resume
    /// open tabs without looking at it.
    /// </summary>
    private const int MaxTabs = 8;
    /// <summary>
    /// Used by the SizeChanged handler in Spawn: a 640x400 output view gives 80 columns by 25 rows,
    /// while anything under 160x80 is clamped to 20x5.
    /// </summary>
    private const int CellWidth = 8, CellHeight = 16; // output view pixels per terminal cell

    // CSI / OSC / two-char escape sequences, and carriage returns that don't end a line.
    private static readonly Regex Escapes = new(@"\x1B(\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(\x07|\x1B\\)|[@-Z\\-_])|\r(?!\n)");
    /// <summary>
    /// Indented output for the tabs manifest written by WriteManifest.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Per-tab state: the PTY, the token source and the controls are created with the tab and
    /// released by CloseTab. Status holds the last text read from the tab's status file and starts
    /// as idle.
    /// </summary>
    private sealed class AgentTab
    {
        public required IAgentCli Cli;
        public required string AgentId;
        public string? SessionId, LayerToken, ParentAgentId, CustomName, Title, PendingPrompt;
        public string Status = "idle";
        public bool Running;
        /// <summary>
        /// Passed to SkillsCatalog.Scan as the reference time for each skill's reload flag;
        /// ReloadSkills moves it to the moment of the reload.
        /// </summary>
        public DateTime SkillsLoadedAtUtc = DateTime.UtcNow;
        public readonly PtySession Pty = new();
        public readonly CancellationTokenSource Cts = new();
        public readonly TabPage Page = new();
        public readonly TextArea Output = new() { ReadOnly = true };
        public readonly TextBox Input = new();
    }

    /// <summary>
    /// Picked once per panel; the status files, the tabs manifest and the command files this panel
    /// handles are all keyed by it.
    /// </summary>
    private readonly int _port = Workspace.ResolveFreePort();
    private readonly List<AgentTab> _tabs = new();
    private readonly TabControl _tabControl = new();
    private readonly UITimer _timer = new() { Interval = 0.5 };
    private readonly ListBox _sessions = new(), _skills = new();
    /// <summary>
    /// Rebuilt on every RefreshSessions; the session list stores only ids as keys, and this maps a
    /// selected key back to its SessionInfo.
    /// </summary>
    private readonly Dictionary<string, SessionInfo> _sessionById = new();
    private readonly TextBox _renameBox = new() { PlaceholderText = L10n.T("新しい名前", "New name") };
    private readonly Label _mounts = new();

    public CoRhinoPanel()
    {
        var sandbox = new CheckBox
        {
            Text = L10n.T("サンドボックス", "Sandbox"),
            Checked = PanelSettings.Load().SandboxEnabled,
            Visible = PanelSettings.SandboxSupported,
        };
        // Loads and saves the settings on each toggle so any other stored fields survive. The new
        // value is read by the next Spawn only, so running tabs keep the arguments they were
        // started with.
        sandbox.CheckedChanged += (_, _) =>
        {
            var settings = PanelSettings.Load();
            settings.SandboxEnabled = sandbox.Checked == true;
            settings.Save();
        };
        // The skills drawer follows the selected tab, because drawer support and SkillsLoadedAtUtc
        // are per tab.
        _tabControl.SelectedIndexChanged += (_, _) => RefreshSkills();

        Content = new StackLayout
        {
            Items =
            {
                Row(Button(L10n.T("新規 Claude タブ", "New Claude tab"), () => Spawn(AgentCliRegistry.Claude)),
                    Button(L10n.T("新規 Codex タブ", "New Codex tab"), () => Spawn(AgentCliRegistry.Codex)),
                    Button(L10n.T("タブを閉じる", "Close tab"), () => { if (SelectedTab is { } tab) CloseTab(tab); }),
                    sandbox),
                new StackLayoutItem(_tabControl, expand: true),
                new Label { Text = L10n.T("セッション履歴", "Sessions") },
                _sessions,
                Row(_renameBox,
                    Button(L10n.T("名前を変更", "Rename"), RenameSelectedSession),
                    Button(L10n.T("再開", "Resume"), ResumeSelectedSession),
                    Button(L10n.T("削除", "Delete"), DeleteSelectedSession),
                    Button(L10n.T("更新", "Refresh"), () => { RefreshSessions(); RefreshSkills(); })),
                new Label { Text = L10n.T("スキル", "Skills") },
                _skills,
                _mounts,
                Row(Button(L10n.T("スキルを再読み込み", "Reload skills"), ReloadSkills),
                    Button(L10n.T("スキルを開く", "Open skill"), OpenSelectedSkill)),
            },
        };

        // Runs before the timer starts, so it is done before the first ProcessCommands pass for
        // this port.
        AgentCommands.SweepStale(_port);
        _timer.Elapsed += (_, _) => Tick();
        _timer.Start();
        RefreshSessions();
    }

    /// <summary>Starts a Claude tab when no tab's CLI is running.</summary>
    public void EnsureSessionAlive()
    {
        // Running is false for tabs whose binary was not found, whose start failed or whose
        // process exited, so none of those count as alive.
        if (!_tabs.Any(t => t.Running)) Spawn(AgentCliRegistry.Claude);
    }

    private AgentTab? SelectedTab => _tabs.FirstOrDefault(t => t.Page == _tabControl.SelectedPage);

    private AgentTab Spawn(IAgentCli cli, string? sessionId = null, bool resume = false, string? permissionMode = null,
        string? name = null, string? parentAgentId = null, string? title = null)
    {
        var cwd = Workspace.EnsureWorkspace();
        // Claude pins its conversation to the id we hand it; Codex picks its own (DiscoverSessionIdAsync).
        if (cli.Kind == AgentCliKind.Claude && sessionId == null) sessionId = Guid.NewGuid().ToString();
        var tab = new AgentTab
        {
            Cli = cli,
            AgentId = Guid.NewGuid().ToString("N")[..12],
            SessionId = sessionId,
            ParentAgentId = parentAgentId,
            CustomName = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            Title = title,
            LayerToken = resume && sessionId != null && SessionLayers.TryGet(sessionId, out var kept) ? kept : cli.LayerTokenFor(sessionId),
        };
        tab.Page.Content = new StackLayout { Items = { new StackLayoutItem(tab.Output, expand: true), tab.Input } };
        // Enter sends the whole line followed by a carriage return and clears the box; other keys
        // are left to the control.
        tab.Input.KeyDown += (_, e) =>
        {
            if (e.Key != Keys.Enter) return;
            Type(tab, tab.Input.Text);
            tab.Input.Text = "";
            e.Handled = true;
        };
        tab.Output.SizeChanged += (_, _) =>
            tab.Pty.Resize(Math.Max(20, tab.Output.Width / CellWidth), Math.Max(5, tab.Output.Height / CellHeight));
        _tabs.Add(tab);
        _tabControl.Pages.Add(tab.Page);
        // Selecting the new page raises SelectedIndexChanged, so the skills drawer switches to
        // this tab.
        _tabControl.SelectedPage = tab.Page;

        // Created before the binary is resolved, so Tick can find a status file even for a tab
        // that never starts.
        Workspace.InitAgentStatusFile(_port, tab.AgentId);
        // For Claude the id is already known here, so its layer token and name are stored at once;
        // a Codex id arrives later through StartAsync.
        if (sessionId != null) RememberSession(tab, sessionId);
        var (binary, extraArgs, envPath) = CliResolver.Resolve(cli);
        // The tab stays in the list with Running false, shown as stopped, and no discovery or
        // process is started.
        if (binary == null)
        {
            tab.Output.Text = L10n.T($"{cli.DisplayName} が見つかりません。次のコマンドでインストールしてください:\n",
                $"{cli.DisplayName} not found. Install it with:\n") + "  " + cli.NativeInstallCommand + "\n";
            UpdateTitle(tab);
            WriteManifest();
            return tab;
        }

        var ctx = new SpawnContext
        {
            HostPort = _port,
            AgentId = tab.AgentId,
            SandboxEnabled = PanelSettings.SandboxSupported && PanelSettings.Load().SandboxEnabled,
            PermissionMode = permissionMode,
            SessionId = sessionId,
            Resume = resume,
            LayerToken = tab.LayerToken,
        };
        tab.Running = true;
        UpdateTitle(tab);
        // Control sequences are stripped from each chunk before it is appended, and the append is
        // posted through AsyncInvoke so the TextArea is only touched on the UI thread.
        tab.Pty.DataReceived += text => Application.Instance?.AsyncInvoke(() => tab.Output.Append(Escapes.Replace(text, ""), true));
        tab.Pty.Exited += code => Application.Instance?.AsyncInvoke(() =>
        {
            tab.Running = false;
            tab.Output.Append(L10n.T($"\n[終了しました (コード {code})]\n", $"\n[exited with code {code}]\n"), true);
            UpdateTitle(tab);
            WriteManifest();
        });
        // Discovery starts before the CLI does, so the session it makes is "at or after" the call.
        var discovery = cli.DiscoverSessionIdAsync(ctx, tab.Cts.Token);
        // The resolver's extra arguments go ahead of the CLI's own; the task is not awaited, and
        // StartAsync reports its own failures.
        _ = StartAsync(tab, binary, extraArgs.Concat(cli.BuildArgs(ctx)).ToList(), cwd, envPath, discovery);
        WriteManifest();
        return tab;
    }

    private async Task StartAsync(AgentTab tab, string binary, List<string> args, string cwd, string? envPath, Task<string?> discovery)
    {
        try
        {
            // Only PATH is passed, and only when the resolver returned one; otherwise env is null.
            var env = envPath == null ? null : new Dictionary<string, string> { ["PATH"] = envPath };
            await tab.Pty.StartAsync(binary, args, cwd, env).ConfigureAwait(false);
            // Awaited only after the process has started. The result is used only when the tab
            // still has no id, as for Codex; a Claude tab already holds the id it was spawned
            // with.
            var sessionId = await discovery.ConfigureAwait(false);
            if (sessionId != null && tab.SessionId == null)
                Application.Instance?.AsyncInvoke(() => { RememberSession(tab, sessionId); WriteManifest(); });
        }
        catch (Exception ex)
        {
            // A failed start is logged, then the tab is marked not running and the message is
            // shown in its output on the UI thread.
            Log.Write($"[CoRhino] {tab.Cli.DisplayName} start failed: {ex.GetType().Name}: {ex.Message}");
            Application.Instance?.AsyncInvoke(() =>
            {
                tab.Running = false;
                tab.Output.Append(L10n.T("起動に失敗しました: ", "Failed to start: ") + ex.Message + "\n");
                WriteManifest();
            });
        }
    }

    /// The session id is known: keep its layer token (and a given name) under it.
    private void RememberSession(AgentTab tab, string sessionId)
    {
        tab.SessionId = sessionId;
        // ??= keeps a token chosen at spawn or on resume; only a tab without one asks the CLI now
        // that the id is known.
        tab.LayerToken ??= tab.Cli.LayerTokenFor(sessionId);
        if (tab.LayerToken != null) SessionLayers.Set(sessionId, tab.LayerToken);
        if (tab.CustomName != null) SessionNames.Set(sessionId, tab.CustomName);
    }

    /// <summary>
    /// Writes nothing to a tab that is not running; otherwise sends the text as UTF-8, then a lone
    /// carriage return, as pressing Enter would.
    /// </summary>
    private static void Type(AgentTab tab, string text)
    {
        if (!tab.Running) return;
        tab.Pty.Write(Encoding.UTF8.GetBytes(text));
        tab.Pty.Write(new[] { (byte)'\r' });
    }

    private void CloseTab(AgentTab tab)
    {
        // Cancelling first stops a pending DiscoverSessionIdAsync before the PTY is disposed and
        // the tab is dropped from the list and manifest.
        tab.Cts.Cancel();
        tab.Pty.Dispose();
        tab.Running = false;
        Workspace.DeleteAgentStatusFile(_port, tab.AgentId);
        _tabs.Remove(tab);
        _tabControl.Pages.Remove(tab.Page);
        WriteManifest();
    }

    /// <summary>
    /// For example, a tab with no custom name but a resumed title shows that title; with neither,
    /// it shows the CLI's display name.
    /// </summary>
    private static string TitleOf(AgentTab tab) => tab.CustomName ?? tab.Title ?? tab.Cli.DisplayName;

    private void UpdateTitle(AgentTab tab)
        => tab.Page.Text = $"{TitleOf(tab)} [{(tab.Running ? tab.Status : L10n.T("停止", "stopped"))}]";

    /// <summary>
    /// A tab whose status file is missing or unreadable is skipped for this tick; empty or
    /// unchanged text does nothing. A pending prompt is typed on the tick the status first changes
    /// to ready, then cleared so it is sent once.
    /// </summary>
    private void Tick()
    {
        var changed = false;
        foreach (var tab in _tabs)
        {
            string status;
            try { status = File.ReadAllText(Workspace.AgentStatusFilePath(_port, tab.AgentId)).Trim(); }
            catch (Exception) { continue; }
            if (status.Length == 0 || status == tab.Status) continue;
            tab.Status = status;
            UpdateTitle(tab);
            changed = true;
            if (status == "ready" && tab.PendingPrompt != null)
            {
                Type(tab, tab.PendingPrompt);
                tab.PendingPrompt = null;
            }
        }
        // The non-short-circuit | makes ProcessCommands run even when a status already changed.
        if (ProcessCommands() | changed) WriteManifest();
    }

    private void WriteManifest()
    {
        try
        {
            var path = Workspace.TabsManifestPath(_port);
            // Tabs that are not running are listed as exited, including tabs whose binary was
            // never found.
            var tabs = _tabs.Select(t => new
            {
                agentId = t.AgentId,
                sessionId = t.SessionId,
                cli = t.Cli.Kind.ToString().ToLowerInvariant(),
                name = TitleOf(t),
                status = t.Running ? t.Status : "exited",
                parent = t.ParentAgentId,
                layer = t.LayerToken,
            });
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Written to a .tmp file and moved over the old one, so a reader gets either the
            // previous manifest or the new one, not a partial file.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(new { port = _port, tabs }, JsonOptions));
            File.Move(path + ".tmp", path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Write("[CoRhino] tabs manifest write failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ── agent orchestration drop-box ─────────────────────────────────────────

    private bool ProcessCommands()
    {
        string[] files;
        // A missing or unreadable commands folder means nothing was handled this tick.
        try { files = Directory.GetFiles(Workspace.CommandsDir); }
        catch (Exception) { return false; }
        var any = false;
        // Only files addressed to this port, handled oldest first by last write time.
        foreach (var file in files.Where(f => AgentCommands.IsCommandForPort(Path.GetFileName(f), _port)).OrderBy(File.GetLastWriteTimeUtc))
        {
            string json;
            try
            {
                // The file is deleted right after it is read, so it is consumed even if it then
                // fails to parse; a file that cannot be read is left in place and tried again on
                // the next tick.
                json = AgentCommands.ReadRequest(file);
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Log.Write($"[CoRhino] command file unreadable ({file}): {ex.Message}");
                continue;
            }
            // Set for every consumed file, even a rejected one, so Tick rewrites the manifest.
            any = true;
            if (!AgentCommands.TryParse(json, out var cmd, out var error, out var id))
            {
                if (id != null)
                {
                    using var doc = JsonDocument.Parse(json); // parsed once already: an id was read from it
                    // The action is echoed in the error only when it is a JSON string; otherwise
                    // an empty string is sent.
                    var action = doc.RootElement.TryGetProperty("action", out var a) && a.ValueKind == JsonValueKind.String ? a.GetString() : null;
                    AgentCommands.WriteError(id, action ?? "", error);
                }
                else Log.Write($"[CoRhino] command without a valid id dropped ({Path.GetFileName(file)}).");
                continue;
            }
            Execute(cmd);
        }
        return any;
    }

    private void Execute(AgentCommand cmd)
    {
        // The child is always a Claude tab; the sender may not be one of this panel's tabs, and
        // then the child still gets From as its parent id.
        if (cmd.Action == "spawnTab")
        {
            if (_tabs.Count >= MaxTabs) { AgentCommands.WriteError(cmd.Id, cmd.Action, AgentCommands.ErrTabLimitReached); return; }
            var sender = _tabs.FirstOrDefault(t => t.AgentId == cmd.From);
            var child = Spawn(AgentCliRegistry.Claude, permissionMode: cmd.PermissionMode, name: cmd.Name, parentAgentId: cmd.From);
            child.PendingPrompt = cmd.Prompt; // typed once its SessionStart hook reports ready
            // Claude children always have an id at this point, so the link is recorded whenever
            // the sender's session id is known.
            if (sender?.SessionId != null && child.SessionId != null) SessionParents.Set(child.SessionId, sender.SessionId);
            AgentCommands.WriteResponse(cmd.Id, new { ok = true, action = cmd.Action, agentId = child.AgentId, sessionId = child.SessionId });
            return;
        }

        // Other actions need a listed target whose parent is the sender and which is still
        // running, checked in that order; a missing target is reported as not running. Any action
        // other than sendPrompt that got past TryParse closes the target.
        var target = _tabs.FirstOrDefault(t => t.AgentId == cmd.Target);
        var error = target == null ? AgentCommands.ErrTargetNotRunning
            : target.ParentAgentId != cmd.From ? AgentCommands.ErrNotYourChild
            : !target.Running ? AgentCommands.ErrTargetNotRunning
            : null;
        if (error != null) { AgentCommands.WriteError(cmd.Id, cmd.Action, error); return; }
        if (cmd.Action == "sendPrompt") Type(target!, cmd.Text);
        else CloseTab(target!);
        AgentCommands.WriteResponse(cmd.Id, new { ok = true, action = cmd.Action, target = cmd.Target });
    }

    // ── session history ──────────────────────────────────────────────────────

    private void RefreshSessions()
    {
        // Claude and Codex sessions are merged and sorted newest first, so siblings appear in that
        // order as well.
        var all = SessionsCatalog.Scan().Concat(CodexSessionsCatalog.Scan()).OrderByDescending(s => s.LastActivityUtc).ToList();
        var parents = SessionParents.LoadAll();
        _sessionById.Clear();
        foreach (var s in all) _sessionById[s.SessionId] = s;
        var selected = _sessions.SelectedKey;
        _sessions.Items.Clear();
        // Roots are sessions with no parent, or whose parent is not listed. For example, if B's
        // parent A is listed, B appears under A; once A is deleted, B becomes a root.
        foreach (var s in all.Where(s => !(parents.TryGetValue(s.SessionId, out var p) && _sessionById.ContainsKey(p))))
            AddSession(s, 0, all, parents);
        _sessions.SelectedKey = selected; // the same session when it is still listed, else none
    }

    // A session, then its children right under it, indented.
    private void AddSession(SessionInfo s, int depth, List<SessionInfo> all, Dictionary<string, string> parents)
    {
        // Each level adds four spaces; the custom name wins over the title.
        _sessions.Items.Add($"{new string(' ', depth * 4)}{s.CustomName ?? s.Title}  ·  {AgentCliRegistry.For(s.Cli).DisplayName}  ·  {s.LastActivityUtc.ToLocalTime():g}", s.SessionId);
        foreach (var child in all.Where(c => parents.TryGetValue(c.SessionId, out var p) && p == s.SessionId))
            AddSession(child, depth + 1, all, parents);
    }

    private SessionInfo? SelectedSession
        => _sessions.SelectedKey is { } id && _sessionById.TryGetValue(id, out var s) ? s : null;

    private void ResumeSelectedSession()
    {
        if (SelectedSession is not { } s) return;
        // Only sessions the matching catalog still knows are resumed; the known title becomes the
        // tab's title until a custom name is set.
        var known = s.Cli == AgentCliKind.Codex
            ? CodexSessionsCatalog.TryGetKnownTitle(s.SessionId, out var title)
            : SessionsCatalog.TryGetKnownTitle(s.SessionId, out title);
        if (!known) return;
        Spawn(AgentCliRegistry.For(s.Cli), s.SessionId, resume: true, name: s.CustomName, title: title);
    }

    private void RenameSelectedSession()
    {
        if (SelectedSession is not { } s) return;
        // The name is read back from the store instead of the box, so open tabs show exactly what
        // was stored.
        SessionNames.Set(s.SessionId, _renameBox.Text);
        var customName = SessionNames.LoadAll().GetValueOrDefault(s.SessionId);
        foreach (var tab in _tabs.Where(t => t.SessionId == s.SessionId))
        {
            tab.CustomName = customName;
            UpdateTitle(tab);
        }
        RefreshSessions();
        WriteManifest();
    }

    private void DeleteSelectedSession()
    {
        if (SelectedSession is not { } s) return;
        // Codex sessions are removed through their catalog; Claude sessions by deleting the JSONL
        // file the catalog resolved. Ids unknown to the catalog are left alone.
        if (s.Cli == AgentCliKind.Codex)
        {
            if (CodexSessionsCatalog.TryGetKnown(s.SessionId, out _)) CodexSessionsCatalog.Delete(s.SessionId);
        }
        else if (SessionsCatalog.TryGetKnown(s.SessionId, out var jsonlPath))
        {
            try { File.Delete(jsonlPath); }
            catch (Exception ex) { Log.Write($"[CoRhino] session delete failed ({s.SessionId}): {ex.Message}"); }
        }
        RefreshSessions();
    }

    // ── skills drawer ────────────────────────────────────────────────────────

    private void RefreshSkills()
    {
        var selected = _skills.SelectedKey;
        _skills.Items.Clear();
        _skills.SelectedIndex = -1;
        _mounts.Text = "";
        // The list, selection and mount line are cleared first, so with no selected tab or no
        // drawer support the drawer shows empty.
        if (SelectedTab is not { } tab || !tab.Cli.SupportsSkillsDrawer) return;
        foreach (var skill in SkillsCatalog.Scan(tab.SkillsLoadedAtUtc))
            _skills.Items.Add($"{(skill.NeedsReload ? L10n.T("[要再読み込み] ", "[reload needed] ") : "")}{skill.Name} ({skill.Source}) — {skill.Description}", skill.Path);
        // Restores the previous selection when that skill path is still listed.
        _skills.SelectedKey = selected;
        if (tab.Cli.LoadsSkillsViaWorkspaceMount)
            _mounts.Text = L10n.T("ワークスペースのスキル: ユーザー ", "Workspace skill mounts: user ") + OnOff(Workspace.CodexUserSkillsLinkActive())
                + L10n.T("、同梱 ", ", bundled ") + OnOff(Workspace.CodexBundledSkillsLinkActive());
    }

    private static string OnOff(bool active) => active ? L10n.T("有効", "active") : L10n.T("無効", "inactive");

    private void ReloadSkills()
    {
        // Only a running tab whose CLI supports it; the reload command is typed and the timestamp
        // reset, so reload flags are measured from this moment.
        if (SelectedTab is not { Running: true } tab || !tab.Cli.SupportsSkillsReload) return;
        Type(tab, "/plugin reload-plugins");
        tab.SkillsLoadedAtUtc = DateTime.UtcNow;
        RefreshSkills();
    }

    private void OpenSelectedSkill()
    {
        // Opens only paths that SkillsCatalog recognises as skills.
        if (_skills.SelectedKey is { } path && SkillsCatalog.IsKnownSkillPath(path)) Application.Instance?.Open(path);
    }

    // ── layout helpers ───────────────────────────────────────────────────────

    private static Button Button(string text, Action click)
    {
        var button = new Button { Text = text };
        button.Click += (_, _) => click();
        return button;
    }

    private static StackLayout Row(params Control[] controls)
    {
        var row = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (var control in controls) row.Items.Add(control);
        return row;
    }

    /// <summary>
    /// The timer stops first so Tick can't run while tabs are closing; the list is copied because
    /// CloseTab removes entries from _tabs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Stop();
            foreach (var tab in _tabs.ToList()) CloseTab(tab);
            try { File.Delete(Workspace.TabsManifestPath(_port)); }
            catch (Exception ex) { Log.Write("[CoRhino] tabs manifest delete failed: " + ex.Message); }
        }
        base.Dispose(disposing);
    }
}
