using System;
using CoRhino.Cli;

namespace CoRhino.Panel;

/// <summary>
/// Immutable once built: the required members must be set at construction, and none can change
/// afterwards.
/// </summary>
internal sealed class SessionInfo
{
    public required string SessionId { get; init; }
    public required string Title { get; init; }
    /// <summary>Plugin-owned rename; null when never renamed.</summary>
    public string? CustomName { get; init; }
    public required DateTime StartedAtUtc { get; init; }
    public required DateTime LastActivityUtc { get; init; }
    /// <summary>Which agent CLI this session runs on.</summary>
    public AgentCliKind Cli { get; init; }
}
