namespace CoRhino.Cli;

/// Static lookup from AgentCliKind to the matching adapter singleton.
/// Stays explicit rather than DI-wired — adapters are stateless.
internal static class AgentCliRegistry
{
    public static readonly IAgentCli Claude = new ClaudeCli();
    public static readonly IAgentCli Codex = new CodexCli();

    /// <summary>
    /// Any kind without a case here throws ArgumentOutOfRangeException, so a new AgentCliKind also
    /// needs its adapter added to this switch.
    /// </summary>
    public static IAgentCli For(AgentCliKind kind) => kind switch
    {
        AgentCliKind.Claude => Claude,
        AgentCliKind.Codex => Codex,
        _ => throw new System.ArgumentOutOfRangeException(nameof(kind), kind, "No adapter registered."),
    };
}
