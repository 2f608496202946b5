using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using CoRhino.Cli;

namespace CoRhino.Panel;

/// Shared working directory and per-user runtime paths for every agent CLI session.
/// Everything lives under one dotted home directory (~/.corhino).
internal static class Workspace
{
    /// First HTTP-MCP port a Rhino instance will bind to. Each instance takes the
    /// first free port from here upward (see ResolveFreePort), so the user never picks a port.
    public const int BasePort = 10500;

    const string WorkspaceGuideTemplateJa = """
        # CoRhino Workspace

        この文書は CoRhino が起動するすべてのエージェントセッション（Claude Code / Codex）が共有する
        作業ディレクトリのガイドです。セッションはアクティブな .3dm の場所ではなく常にこのディレクトリで
        起動します。Rhino の操作は
        `rhino` MCP サーバ（RhinoMCP）のツール経由で行ってください。接続先はパネルの Rhino インスタンス
        専用ポートのホストなので、ツール呼び出しは必ずそのパネルの Rhino に反映されます。

        ## 並列エージェントのルール（重要）

        同じ Rhino ドキュメントに **複数のエージェントが同時接続**していることがあります。互いの作業を
        壊さないため:

        - あなたの担当レイヤは **システムプロンプトで `s-XXXXXXXX` の形式で指示**されます。
          新規作成・移動・変更・削除は**担当レイヤ配下のオブジェクトのみ**に行うこと。
        - オブジェクト作成時は必ず現在レイヤを担当レイヤ（または `担当レイヤ/<用途>`）に
          設定してから作る。
        - 他レイヤは **読み取りは自由**だが、**書き込み・削除はしない**。
        - 他エージェントの変更はリアルタイムには通知されない。最新状態が要るときは
          `list_objects` 等で都度問い合わせること。

        ## 主要ツール（RhinoMCP）

        - `run_command` — Rhino のコマンドを実行（コマンドライン操作のエントリ）
        - `run_python` — RhinoCommon を Python で実行。汎用エスケープハッチ
        - `run_csharp` — RhinoCommon を C# で実行
        - `list_objects` — ドキュメント内オブジェクトの列挙
        - `get_viewport_image` — ビューポートを画像取得して確認
        - `open_doc` / `save_doc` — モデルを開く / 保存する
        - `spawn_slot` / `list_slots` / `close_slot` — メイン UI を汚さない headless スロットで一括処理

        ## 進め方

        - 形状追加・編集・問い合わせは原則 `run_python` で書く。専用ラッパーがある操作だけ専用ツールを使う
        - 大量ファイル処理は `spawn_slot` でスロットを起こし、その中で open/run/save/close する
        - 変更後は `get_viewport_image` か `list_objects` で結果を必ず確認する

        ## メモ

        - 生成物・スクラッチはこのディレクトリ配下に置く（全セッション共有なので、まとまった作業は
          サブディレクトリを切ると衝突しない）
        """;

    // Rendered when L10n.Japanese is false.
    const string WorkspaceGuideTemplateEn = """
        # CoRhino Workspace

        This guide belongs to the working directory shared by every agent
        session CoRhino starts (Claude Code / Codex). Sessions always launch
        here, not next to the active .3dm. Operate Rhino through the tools of the `rhino` MCP server
        (RhinoMCP); it points at the panel's Rhino instance on its dedicated
        port, so every tool call lands in that panel's Rhino.

        ## Parallel-agent rules (important)

        Multiple agent sessions may be connected to the SAME Rhino document at
        once. To keep from clobbering each other:

        - Your assigned layer is given in the system prompt in the form
          `s-XXXXXXXX`. Create, move, modify, and delete ONLY objects under
          your assigned layer.
        - Before creating objects, set the current layer to your assigned layer
          (or `assigned-layer/<purpose>`).
        - Other layers are free to READ, but never write to or delete from them.
        - Other agents' changes are not pushed to you. When you need fresh
          state, query it (e.g. `list_objects`).

        ## Key tools (RhinoMCP)

        - `run_command` — run a Rhino command (the command-line entry point)
        - `run_python` — run RhinoCommon via Python; the general escape hatch
        - `run_csharp` — run RhinoCommon via C#
        - `list_objects` — enumerate objects in the document
        - `get_viewport_image` — capture the viewport to verify results
        - `open_doc` / `save_doc` — open / save models
        - `spawn_slot` / `list_slots` / `close_slot` — batch work in headless slots that don't touch the main UI

        ## How to work

        - Prefer `run_python` for creating/editing/querying geometry; use the dedicated wrappers only where they exist
        - For bulk file processing, spawn a slot and open/run/save/close inside it
        - After changes, always verify with `get_viewport_image` or `list_objects`

        ## Notes

        - Put generated files and scratch under this directory (it is shared by
          all sessions — use a subdirectory for larger jobs to avoid collisions)
        """;

    const string UserSkillsManifestTemplateJa = """
        {
          "name": "my-rhino-skills",
          "description": "CoRhino の全セッションに読み込まれる自作スキル集",
          "version": "0.1.0"
        }

        """;

    const string UserSkillsManifestTemplateEn = """
        {
          "name": "my-rhino-skills",
          "description": "Personal skills loaded into every CoRhino session",
          "version": "0.1.0"
        }

        """;

    const string UserSkillsReadmeTemplateJa = """
        # My Rhino Skills

        CoRhino が起動するすべての Claude セッション（全パネル・全タブ）に読み込まれる、
        あなた専用のスキル置き場。ここに置いたスキルは `~/.claude` に触れずに CoRhino の
        セッションだけへ届く。

        ## スキルの追加

        `skills/<skill-name>/SKILL.md` を作る:

        ```markdown
        ---
        name: facade-louver
        description: ファサードのルーバーを生成するとき。ピッチ・角度・基準サーフェスを確認してから run_python で生成する
        ---

        ここに手順・ノウハウ・コード断片を書く。
        ```

        - `description` が発動条件。Claude はこれを見てスキルを使うか判断するので、
          「いつ使うか」を具体的に書く。
        - 手で書かなくても、パネル内の Claude に「今の手順をスキルにして」と頼めば、
          同梱の `save-rhino-skill` メタスキルがこの規約どおりに書き出してくれる。

        ## 反映タイミング

        - 新しいタブ / セッションには自動で載る。
        - 実行中のセッションには `/plugin reload-plugins` で反映する。
        """;

    const string UserSkillsReadmeTemplateEn = """
        # My Rhino Skills

        Your personal skill collection, loaded into every Claude session CoRhino
        starts (all panels, all tabs). Skills placed here reach CoRhino sessions
        only — nothing under `~/.claude` is touched.

        ## Adding a skill

        Create `skills/<skill-name>/SKILL.md`:

        ```markdown
        ---
        name: facade-louver
        description: When generating facade louvers. Confirm pitch, angle, and the base surface, then generate with run_python
        ---

        Write the steps, know-how, and code snippets here.
        ```

        - `description` is the trigger. Claude reads it to decide whether to use
          the skill, so state concretely WHEN it applies.
        - You don't have to write these by hand: ask the Claude in the panel to
          "turn this workflow into a skill" and the bundled `save-rhino-skill`
          meta-skill writes it out in this format.

        ## When skills take effect

        - New tabs / sessions pick them up automatically.
        - Running sessions need `/plugin reload-plugins`.
        """;

    static string BaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".corhino");

    /// Shared OS-visible working directory. Sessions are launched with this as their CWD
    /// and read CLAUDE.md / AGENTS.md from it.
    public static string WorkspaceRoot => Path.Combine(BaseDir, "workspace");

    static string RuntimeRoot => Path.Combine(BaseDir, "runtime");

    /// Per-instance status files written by the status hooks. Kept under ~/.corhino
    /// rather than the workspace, so it stays hidden from the user's project folder.
    public static string StatusDir => Path.Combine(RuntimeRoot, "status");

    /// Drop-box for agent-orchestration command files. Lives under ~/.corhino
    /// (per-user, not OS temp) so every process agrees on the same absolute path.
    public static string CommandsDir => Path.Combine(RuntimeRoot, "agent-commands");

    /// Per-request mailbox: replies to orchestration commands are written to
    /// `responses/<id>.json`.
    public static string ResponsesDir => Path.Combine(CommandsDir, "responses");

    /// Per-port manifest of the panel's live tabs. Lives under ~/.corhino
    /// (per-user, not OS temp) so other processes can read it.
    public static string TabsManifestPath(int port) => Path.Combine(RuntimeRoot, $"tabs-{port}.json");

    /// User-wide settings shared by every CoRhino instance/panel.
    public static string SettingsPath => Path.Combine(BaseDir, "settings.json");

    /// Last-known display names for sessions (session id keyed), so a released (closed)
    /// tab can still show its session's name.
    public static string SessionNamesPath => Path.Combine(BaseDir, "session-names.json");

    /// Last-known layer information per session.
    public static string SessionLayersPath => Path.Combine(BaseDir, "session-layers.json");

    /// Conversation tree: immediate parent per session id.
    public static string SessionParentsPath => Path.Combine(BaseDir, "session-parents.json");

    /// The user's own skills, mounted into EVERY session as a plugin — the escape
    /// hatch for personal workflows: an agent writes `skills/<name>/SKILL.md` here
    /// with its file tools only (never ~/.claude).
    public static string UserSkillsRoot => Path.Combine(BaseDir, "skills");

    /// Return the first free HTTP-MCP port in [BasePort, BasePort + count). The probe
    /// releases the port right away, so another process may still take it — callers
    /// must retry their own bind on failure.
    public static int ResolveFreePort(int count = 100)
    {
        // With the default count of 100, ports 10500 through 10599 are tried in order.
        for (var p = BasePort; p < BasePort + count; p++)
            if (IsPortFree(p)) return p;
        // When every port is taken, the returned BasePort is itself busy; the caller's own bind is
        // what surfaces the failure.
        return BasePort; // saturated — let the binder decide if this is wrong
    }

    static bool IsPortFree(int port)
    {
        try
        {
            // The probe binds loopback only. Start throws SocketException when the port is already
            // bound there.
            var probe = new TcpListener(IPAddress.Loopback, port);
            probe.Start();
            // Stopping at once frees the port for the real binder; nothing reserves it in between.
            probe.Stop();
            return true;
        }
        catch (SocketException)
        {
            // Only SocketException counts as busy; any other exception propagates to the caller.
            return false;
        }
    }

    /// Workspace identity comes from the fixed per-user workspace directory itself.
    /// Seed CLAUDE.md / AGENTS.md guides here once each (never overwritten, so a user
    /// can edit their instance's guide).
    public static string EnsureWorkspace()
    {
        var root = WorkspaceRoot;
        Directory.CreateDirectory(root);
        foreach (var guideName in new[] { "CLAUDE.md", "AGENTS.md" })
        {
            var guide = Path.Combine(root, guideName);
            // Existing guides are never replaced, so user edits survive and a later language
            // switch does not re-seed them.
            if (File.Exists(guide)) continue;
            File.WriteAllText(guide, WorkspaceGuideTemplate);
            Log.Write($"[CoRhino] Seeded {guideName} at {guide}");
        }
        // Runs on every call; EnsureLink leaves any existing path alone, so repeats are cheap.
        EnsureCodexSkillsLinks();
        return root;
    }

    // Codex picks up skills from the workspace, so the user-skill and bundled-skill
    // mounts are two fixed directory symlinks inside the workspace.
    static readonly object CodexSkillsLinkGate = new();
    /// <summary>
    /// Link paths whose creation already failed and was logged, so each failure is logged once per
    /// process.
    /// </summary>
    static readonly HashSet<string> FailedLinks = new(StringComparer.Ordinal);

    static string CodexUserSkillsLinkPath => Path.Combine(WorkspaceRoot, ".agents", "skills");
    static string CodexBundledSkillsLinkPath => Path.Combine(WorkspaceRoot, ".codex", "skills");

    /// bundled skills ship next to the assembly (cc-plugin/skills/*) — the same
    /// directories ClaudeCli mounts via --plugin-dir for Claude tabs.
    static string BundledSkillsDir => Path.Combine(
        Path.GetDirectoryName(typeof(Workspace).Assembly.Location) ?? string.Empty, "cc-plugin", "skills");

    static void EnsureCodexSkillsLinks()
    {
        // EnsureUserSkillsPlugin creates the skills directory first, so the symlink target exists
        // when the link is made.
        EnsureLink(CodexUserSkillsLinkPath, Path.Combine(EnsureUserSkillsPlugin(), "skills"), "codex user skills");
        // The bundled link is only created when the bundled skills actually ship next to the
        // assembly.
        if (Directory.Exists(BundledSkillsDir))
            EnsureLink(CodexBundledSkillsLinkPath, BundledSkillsDir, "codex bundled skills");
    }

    /// Silent no-op when something already occupies the path; the first failure for a
    /// given link is logged once, later failures stay silent.
    static void EnsureLink(string link, string target, string label)
    {
        // Serializes callers within this process. A race with another process is handled by the
        // filtered catch below.
        lock (CodexSkillsLinkGate)
        {
            try
            {
                // Anything already at the path, ours or not, is left untouched.
                if (Directory.Exists(link) || File.Exists(link)) return;
                // The parent .agents or .codex directory may not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(link)!);
                Directory.CreateSymbolicLink(link, target);
                Log.Write($"[CoRhino] Linked {link} -> {target} ({label}).");
            }
            catch (Exception) when (Directory.Exists(link) || File.Exists(link))
            {
                // The filter runs before unwinding: if the path exists by now, the failure is
                // treated as a lost race and stays silent.
                return; // a concurrent caller created it first
            }
            catch (Exception ex)
            {
                // Add returns false for a link already recorded, which keeps repeat failures out
                // of the log.
                if (!FailedLinks.Add(link)) return;
                Log.Write($"[CoRhino] {label} link failed (codex tabs run without them): {ex.GetType().Name}: {ex.Message}");
            }
        }
    }

    /// Ours = a symlink whose target equals the expected mount; anything else (a real
    /// directory, a dangling link, someone else's path) is not ours and must not be touched.
    public static bool CodexUserSkillsLinkActive()
        => IsOurLink(CodexUserSkillsLinkPath, Path.Combine(UserSkillsRoot, "skills"));

    public static bool CodexBundledSkillsLinkActive()
        => IsOurLink(CodexBundledSkillsLinkPath, BundledSkillsDir);

    static bool IsOurLink(string link, string expectedTarget)
    {
        try
        {
            var info = new DirectoryInfo(link);
            // A missing path, or a real directory with no LinkTarget, is not ours.
            if (!info.Exists || info.LinkTarget == null) return false;
            // Both sides are made absolute and trailing separators trimmed, so "x/skills/" and
            // "x/skills" compare equal.
            var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(info.LinkTarget));
            var expected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(expectedTarget));
            // Windows paths compare case-insensitively here and all others case-sensitively.
            return string.Equals(target, expected,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// Per-instance MCP wiring: a config pointing the `rhino` server at this instance's
    /// port with the per-spawn X-CoRhino-Agent header, passed via --mcp-config.
    public static string EnsureAgentMcpConfig(int port, string agentId)
    {
        Directory.CreateDirectory(RuntimeRoot);
        // Port and agentId in the file name keep concurrent instances and agents from sharing one
        // config. The file is rewritten on every spawn.
        var path = Path.Combine(RuntimeRoot, $"mcp-{port}-{agentId}.json");
        File.WriteAllText(path, McpConfigTemplate(port, agentId));
        Log.Write($"[CoRhino] Wrote MCP config at {path} (port {port}, agent {agentId})");
        return path;
    }

    /// <summary>
    /// The $$ raw string keeps single braces literal for the JSON; only {{...}} interpolates.
    /// </summary>
    static string McpConfigTemplate(int port, string agentId) =>
        $$"""
        {
          "mcpServers": {
            "rhino": {
              "type": "http",
              "url": "http://localhost:{{port}}/",
              "headers": {
                "X-CoRhino-Agent": "{{agentId}}"
              }
            }
          }
        }

        """;

    /// Forward-slash absolute path for the per-agent status file, so it can be
    /// embedded in hook command strings.
    public static string AgentStatusFilePath(int port, string agentId)
        => Path.Combine(StatusDir, $"{port}-{agentId}").Replace('\\', '/');

    /// `echo <state>>"file"` — the hook command that records the agent's state.
    public static string StatusEchoCommand(string state, int port, string agentId)
        => $"echo {state}>\"{AgentStatusFilePath(port, agentId)}\"";

    /// Drop any stale status from a previous run and seed "idle" so there is
    /// something to read before the first hook fires.
    public static void InitAgentStatusFile(int port, string agentId)
    {
        // WriteAllText does not create directories, so StatusDir must exist first.
        Directory.CreateDirectory(StatusDir);
        // Overwrites rather than appends, so readers see exactly "idle" until the first hook
        // fires.
        File.WriteAllText(AgentStatusFilePath(port, agentId), "idle");
    }

    public static void DeleteAgentStatusFile(int port, string agentId)
    {
        // A missing file is not an error for File.Delete. Other failures, such as a locked file,
        // are logged and never thrown.
        try { File.Delete(AgentStatusFilePath(port, agentId)); }
        catch (Exception ex) { Log.Write($"[CoRhino] status file delete failed ({agentId}): {ex.Message}"); }
    }

    /// Per-session Claude Code settings.json carrying this session's status-hook
    /// commands (and, when asked, the Bash sandbox settings); passed via --settings.
    public static string EnsureClaudeStatusSettings(int port, string agentId, bool sandbox)
    {
        // StatusDir sits under RuntimeRoot, so this also creates the directory the settings file
        // is written to.
        Directory.CreateDirectory(StatusDir);
        var path = Path.Combine(RuntimeRoot, $"status-hooks-{port}-{agentId}.json");
        // Maps events to states. Session start is ready; prompts and tool calls are busy; only
        // permission-prompt notifications are waiting; Stop and SessionEnd are idle.
        var hooks = new Dictionary<string, object?>
        {
            ["SessionStart"] = Hook("ready", port, agentId),
            ["UserPromptSubmit"] = Hook("busy", port, agentId),
            ["PreToolUse"] = Hook("busy", port, agentId),
            ["PostToolUse"] = Hook("busy", port, agentId),
            ["Notification"] = Hook("waiting", port, agentId, matcher: "permission_prompt"),
            ["Stop"] = Hook("idle", port, agentId),
            ["SessionEnd"] = Hook("idle", port, agentId),
        };
        var cfg = new Dictionary<string, object?> { ["hooks"] = hooks };
        // With sandbox off the file holds only hooks. failIfUnavailable false lets a session start
        // unsandboxed instead of failing where the OS sandbox is unavailable.
        if (sandbox)
        {
            // OS-level sandbox around Bash tool calls. allowUnsandboxedCommands keeps
            // the escape hatch available behind the normal permission gates.
            cfg["sandbox"] = new Dictionary<string, object?>
            {
                ["enabled"] = true,
                ["failIfUnavailable"] = false,
                ["allowUnsandboxedCommands"] = true,
                // Re-allow writes under ~/.corhino (workspace, skills, runtime files).
                ["filesystem"] = new Dictionary<string, object?> { ["allowWrite"] = new[] { BaseDir } },
            };
        }
        // Rewritten on every spawn, so toggling sandbox takes effect for the next session.
        File.WriteAllText(path, JsonSerializer.Serialize(cfg, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    public static string EnsureUserSkillsPlugin()
    {
        var root = UserSkillsRoot;
        // Creating skills/ also creates the root; this subdirectory is the Codex user-skills link
        // target.
        Directory.CreateDirectory(Path.Combine(root, "skills"));
        var manifest = Path.Combine(root, ".claude-plugin", "plugin.json");
        // The manifest and README are checked separately, so deleting one re-seeds only that file
        // and never overwrites edits.
        if (!File.Exists(manifest))
        {
            Directory.CreateDirectory(Path.Combine(root, ".claude-plugin"));
            File.WriteAllText(manifest, UserSkillsManifestTemplate);
            Log.Write("[CoRhino] Seeded user skills plugin manifest at " + manifest);
        }
        var readme = Path.Combine(root, "README.md");
        if (!File.Exists(readme)) File.WriteAllText(readme, UserSkillsReadmeTemplate);
        return root;
    }

    /// localized accessors over the Ja/En template constants above.
    static string WorkspaceGuideTemplate => L10n.Japanese ? WorkspaceGuideTemplateJa : WorkspaceGuideTemplateEn;
    /// <summary>
    /// Language is only consulted when a file is first seeded; existing files keep their language.
    /// </summary>
    static string UserSkillsManifestTemplate => L10n.Japanese ? UserSkillsManifestTemplateJa : UserSkillsManifestTemplateEn;
    static string UserSkillsReadmeTemplate => L10n.Japanese ? UserSkillsReadmeTemplateJa : UserSkillsReadmeTemplateEn;
    /// <summary>
    /// Produces [{ "matcher"?, "hooks": [{ "type": "command", "command", "timeout": 10 }] }]. A
    /// null matcher omits the key, so the hook applies to every event of that type.
    /// </summary>
    static object[] Hook(string state, int port, string agentId, string? matcher = null)
    {
        var entry = new Dictionary<string, object?>();
        if (matcher != null) entry["matcher"] = matcher;
        entry["hooks"] = new object[]
        {
            new Dictionary<string, object?>
            {
                ["type"] = "command",
                ["command"] = StatusEchoCommand(state, port, agentId),
                ["timeout"] = 10,
            },
        };
        return new object[] { entry };
    }
}
