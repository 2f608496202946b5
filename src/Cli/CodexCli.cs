using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoRhino.Panel;

namespace CoRhino.Cli;

/// Codex CLI adapter.
internal sealed class CodexCli : IAgentCli
{
    public AgentCliKind Kind => AgentCliKind.Codex;

    public string DisplayName => "Codex";

    public string BinaryName => "codex";

    public string NativeInstallCommand => "npm install -g @openai/codex";

    public IReadOnlyList<string> WellKnownBinaryPaths => Array.Empty<string>();

    public bool SupportsSkillsDrawer => true;

    public bool SupportsSkillsReload => false;

    /// Codex reads skills from the workspace mounts Workspace.EnsureCodexSkillsLinks makes.
    public bool LoadsSkillsViaWorkspaceMount => true;

    /// Sessions a tab has already taken: two Codex tabs started close together each get their own.
    private static readonly HashSet<string> Claimed = new();

    /// When each discovery still waiting began: a session goes to the latest one it started after.
    private static readonly List<DateTime> Waiting = new();

    public string? LayerTokenFor(string? sessionId) => AgentCliRegistry.Claude.LayerTokenFor(sessionId);

    public IReadOnlyList<string> BuildArgs(SpawnContext ctx)
    {
        // The rhino server per instance and agent, as -c config overrides.
        var args = new List<string>
        {
            "-c", $"mcp_servers.rhino.url=\"http://localhost:{ctx.HostPort}/\"",
            "-c", $"mcp_servers.rhino.http_headers={{\"X-CoRhino-Agent\"=\"{ctx.AgentId}\"}}",
        };
        if (ctx.SandboxEnabled) { args.Add("--sandbox"); args.Add("workspace-write"); }
        // Resume is only added when there is an id to pass after it.
        if (ctx.Resume && ctx.SessionId != null) { args.Add("resume"); args.Add(ctx.SessionId); }
        return args;
    }

    /// Codex picks its own session id: poll the workspace's sessions until one that
    /// started at or after this call, and not after a later tab's call, and that no other tab has taken,
    /// shows up (the earliest first).
    public async Task<string?> DiscoverSessionIdAsync(SpawnContext ctx, CancellationToken ct)
    {
        // A resumed tab already knows its id; polling here could hand it a newer session from
        // another tab.
        if (ctx.Resume) return ctx.SessionId;
        var since = DateTime.UtcNow;
        // Registered before the first scan so that tabs started later can see this wait's start
        // time and leave sessions that begin before it to this tab.
        lock (Claimed) Waiting.Add(since);
        try
        {
            while (true)
            {
                var sessions = CodexSessionsCatalog.Scan();
                lock (Claimed)
                {
                    // Example: tab A waits from 10:00:00 and tab B from 10:00:01. A session that
                    // starts at 10:00:02 is skipped by A, because B's wait falls between, and is
                    // taken by B.
                    var found = sessions.OrderBy(s => s.StartedAtUtc)
                        .FirstOrDefault(s => s.StartedAtUtc >= since && !Claimed.Contains(s.SessionId)
                            && !Waiting.Any(w => w > since && w <= s.StartedAtUtc));
                    if (found != null && Claimed.Add(found.SessionId)) return found.SessionId;
                }
                // Cancellation throws here, and the catch turns it into a null id.
                await Task.Delay(1000, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        finally
        {
            // Runs on success and on cancellation alike, so a finished wait no longer narrows
            // other tabs' windows.
            lock (Claimed) Waiting.Remove(since);
        }
    }
}
