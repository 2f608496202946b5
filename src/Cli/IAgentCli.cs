using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CoRhino.Cli;

/// Which agent CLI a tab or a session runs on.
internal enum AgentCliKind
{
    Claude,
    Codex,
}

/// One agent CLI the panel can host in a PTY tab: how to find it, how to launch it,
/// and what the panel offers for it.
internal interface IAgentCli
{
    AgentCliKind Kind { get; }

    string DisplayName { get; }

    /// Name looked up on the login shell's PATH.
    string BinaryName { get; }

    /// Shown in the tab when the binary can't be found.
    string NativeInstallCommand { get; }

    /// Probed when the login shell's PATH doesn't have the binary.
    IReadOnlyList<string> WellKnownBinaryPaths { get; }

    bool SupportsSkillsDrawer { get; }

    bool SupportsSkillsReload { get; }

    bool LoadsSkillsViaWorkspaceMount { get; }

    string? LayerTokenFor(string? sessionId);

    IReadOnlyList<string> BuildArgs(SpawnContext ctx);

    /// The CLI's session id for this spawn; null when it can't be known (or on cancel).
    Task<string?> DiscoverSessionIdAsync(SpawnContext ctx, CancellationToken ct);
}

/// What one spawn of an agent CLI is wired to.
internal sealed class SpawnContext
{
    public required int HostPort { get; init; }
    public required string AgentId { get; init; }
    public bool SandboxEnabled { get; init; }
    public string? PermissionMode { get; init; }
    public string? SessionId { get; init; }
    public bool Resume { get; init; }
    public string? LayerToken { get; init; }
}
