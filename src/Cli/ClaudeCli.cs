using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CoRhino.Panel;

namespace CoRhino.Cli;

/// Claude Code CLI adapter.
internal sealed class ClaudeCli : IAgentCli
{
    public AgentCliKind Kind => AgentCliKind.Claude;

    public string DisplayName => "Claude Code";

    public string BinaryName => "claude";

    /// <summary>
    /// Windows gets the PowerShell one-liner and every other OS the curl-to-bash one; this string
    /// is shown or run as given, never parsed.
    /// </summary>
    public string NativeInstallCommand
        => RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "irm https://claude.ai/install.ps1 | iex"
            : "curl -fsSL https://claude.ai/install.sh | bash";

    /// Without this probe, GUI-launched Rhino may not find the binary even when the
    /// official installer landed it — the parent process PATH often lacks ~/.local/bin.
    public IReadOnlyList<string> WellKnownBinaryPaths
    {
        get
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only Windows needs the .exe suffix for the probe to match the installed file.
            var exe = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "claude.exe" : "claude";
            var selfInstall = Path.Combine(home, ".local", "bin", exe);
            return new[] { selfInstall };
        }
    }

    public bool SupportsSkillsDrawer => true;

    public bool SupportsSkillsReload => true;

    public bool LoadsSkillsViaWorkspaceMount => false;

    /// <summary>
    /// A null session yields no layer token. Otherwise it is "s-" plus at most the first eight
    /// characters, e.g. "abcdef0123" gives "s-abcdef01" and "abc" gives "s-abc". This is the
    /// `s-XXXXXXXX` form the workspace guide tells agents to expect.
    /// </summary>
    public string? LayerTokenFor(string? sessionId)
        => sessionId == null ? null : "s-" + sessionId[..Math.Min(8, sessionId.Length)];

    /// <summary>
    /// Each call rewrites the per-agent MCP config and status settings files, so spawn-time values
    /// such as port, agentId and sandbox always reflect this spawn.
    /// </summary>
    public IReadOnlyList<string> BuildArgs(SpawnContext ctx)
    {
        // --strict-mcp-config + --mcp-config: per-instance rhino wiring from a
        // dedicated config file; user skills and status hooks are mounted per spawn.
        var args = new List<string>
        {
            "--strict-mcp-config",
            "--mcp-config", Workspace.EnsureAgentMcpConfig(ctx.HostPort, ctx.AgentId),
            "--plugin-dir", Workspace.EnsureUserSkillsPlugin(),
            "--settings", Workspace.EnsureClaudeStatusSettings(ctx.HostPort, ctx.AgentId, ctx.SandboxEnabled),
        };
        if (ctx.PermissionMode != null) { args.Add("--permission-mode"); args.Add(ctx.PermissionMode); }
        // The appended system prompt, which carries the layer token, is only added when a session
        // id exists. Resume reuses an existing conversation, and otherwise --session-id pins a new
        // one to this id.
        if (ctx.SessionId != null)
        {
            args.Add(ctx.Resume ? "--resume" : "--session-id");
            args.Add(ctx.SessionId);
            args.Add("--append-system-prompt");
            args.Add(L10n.T(
                $"このセッションの担当 Rhino レイヤは `{ctx.LayerToken}` です。オブジェクトの作成・変更・削除はこのレイヤ配下のみで行ってください（詳細は CLAUDE.md の「並列エージェントのルール」）。" +
                $"\nあなたの agentId は `{ctx.AgentId}`、パネルポートは `{ctx.HostPort}` です。" +
                $"エージェントオーケストレーション（子エージェントのタブ作成・指示・回収）のコマンド置き場は " +
                $"`{Workspace.CommandsDir}`、タブ一覧マニフェストは `{Workspace.TabsManifestPath(ctx.HostPort)}` です。" +
                $"使い方は orchestrate-agents スキルを参照してください。",
                $"This session's assigned Rhino layer is `{ctx.LayerToken}`. Create, modify, and delete objects only under this layer (see the parallel-agent rules in CLAUDE.md)." +
                $"\nYour agentId is `{ctx.AgentId}` and your panel port is `{ctx.HostPort}`. " +
                $"The agent-orchestration command drop-box is `{Workspace.CommandsDir}` and the live-tab manifest is `{Workspace.TabsManifestPath(ctx.HostPort)}`; see the orchestrate-agents skill for usage."));
        }
        // Bundled plugin shipped next to the assembly; mounted when present.
        var pkgPlugin = Path.Combine(Path.GetDirectoryName(typeof(ClaudeCli).Assembly.Location) ?? string.Empty,
            "cc-plugin");
        // With no assembly directory the probe becomes the relative path "cc-plugin". If the
        // directory is missing, the second --plugin-dir is simply left out.
        if (Directory.Exists(pkgPlugin)) { args.Add("--plugin-dir"); args.Add(pkgPlugin); }
        return args;
    }

    /// Pre-generated session id rules — Claude pins its conversation 1:1 to the
    /// --session-id we hand it, so this is a no-op pass-through.
    public Task<string?> DiscoverSessionIdAsync(SpawnContext ctx, CancellationToken ct)
        => Task.FromResult(ctx.SessionId);
}
