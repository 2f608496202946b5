/*
 * Checks the rules below the panel directly: each adapter's launch arguments, the Claude status
 * settings file, workspace guide seeding, and CLI lookup with its fallback path. It also checks
 * how the Claude, Codex and skill catalogs read files under the scratch HOME, which PanelTest
 * clears before each test.
 */
using System.Text.Json;
using CoRhino.Cli;
using CoRhino.Panel;
using CoRhino.Pty;
using static CoRhino.Tests.Harness;

namespace CoRhino.Tests;

public class AdapterAndWorkspaceRulesTests : PanelTest
{
    /// <summary>
    /// Its first eight characters give the layer token s-0d5e7c4a used in Ctx.
    /// </summary>
    private const string Id = "0d5e7c4a-1111-2222-3333-444455556666";

    private static SpawnContext Ctx(bool resume, bool sandbox, string? sessionId = Id) => new()
    {
        HostPort = 10777, AgentId = "agent1", SessionId = sessionId, Resume = resume, SandboxEnabled = sandbox, LayerToken = "s-0d5e7c4a",
    };

    private static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    [Fact]
    public void Claude_args_pin_a_new_session_or_resume_one()
    {
        // A new session is pinned with --session-id and a resumed one is named with --resume; the
        // two never appear together.
        var fresh = AgentCliRegistry.Claude.BuildArgs(Ctx(resume: false, sandbox: false)).ToList();
        var resumed = AgentCliRegistry.Claude.BuildArgs(Ctx(resume: true, sandbox: false)).ToList();
        Assert.Equal(Id, fresh[fresh.IndexOf("--session-id") + 1]);
        Assert.DoesNotContain("--resume", fresh);
        Assert.Equal(Id, resumed[resumed.IndexOf("--resume") + 1]);
        Assert.DoesNotContain("--session-id", resumed);
        // --mcp-config names a JSON file whose rhino server holds this port's URL and the agent id
        // header.
        var rhino = Json(fresh[fresh.IndexOf("--mcp-config") + 1]).GetProperty("mcpServers").GetProperty("rhino");
        Assert.Equal(("http://localhost:10777/", "agent1"), (rhino.Str("url"), rhino.GetProperty("headers").Str("X-CoRhino-Agent")));
        Assert.Contains("`s-0d5e7c4a`", fresh[fresh.IndexOf("--append-system-prompt") + 1]);
    }

    [Fact]
    public void Codex_args_wire_rhino_and_add_sandbox_and_resume_only_when_asked()
    {
        // With neither sandbox nor resume, Codex gets only the two -c overrides, and a null
        // session id adds nothing.
        Assert.Equal(new[] { "-c", "mcp_servers.rhino.url=\"http://localhost:10777/\"", "-c", "mcp_servers.rhino.http_headers={\"X-CoRhino-Agent\"=\"agent1\"}" },
            AgentCliRegistry.Codex.BuildArgs(Ctx(resume: false, sandbox: false, sessionId: null)));
        // With both set, --sandbox workspace-write comes before resume and its id, all after the
        // four config words.
        Assert.Equal(new[] { "--sandbox", "workspace-write", "resume", Id }, AgentCliRegistry.Codex.BuildArgs(Ctx(resume: true, sandbox: true)).Skip(4));
    }

    [Fact]
    public void Status_settings_hold_the_hooks_and_a_sandbox_block_only_when_asked()
    {
        var plain = Json(Workspace.EnsureClaudeStatusSettings(10777, "agent1", sandbox: false));
        // Without sandbox the file has no sandbox key at all.
        Assert.False(plain.TryGetProperty("sandbox", out _));
        var start = plain.GetProperty("hooks").GetProperty("SessionStart")[0].GetProperty("hooks")[0];
        // The SessionStart hook writes ready into the agent's status file for this port and agent
        // id.
        Assert.Equal($"echo ready>\"{Workspace.AgentStatusFilePath(10777, "agent1")}\"", start.Str("command"));
        var sandbox = Json(Workspace.EnsureClaudeStatusSettings(10777, "agent1", sandbox: true)).GetProperty("sandbox");
        Assert.True(sandbox.GetProperty("enabled").GetBoolean());
        // Sandboxed agents may write under HOME/.corhino.
        Assert.Equal(Path.Combine(Home, ".corhino"), sandbox.GetProperty("filesystem").GetProperty("allowWrite")[0].GetString());
    }

    [Fact]
    public void Workspace_guides_are_seeded_once_and_never_overwritten()
    {
        var root = Workspace.EnsureWorkspace();
        Assert.StartsWith("# CoRhino Workspace", File.ReadAllText(Path.Combine(root, "AGENTS.md")));
        File.WriteAllText(Path.Combine(root, "CLAUDE.md"), "my own guide");
        Workspace.EnsureWorkspace();
        // A second call leaves an existing guide untouched.
        Assert.Equal("my own guide", File.ReadAllText(Path.Combine(root, "CLAUDE.md")));
    }

    [Fact]
    public void CliResolver_falls_back_to_the_well_known_path_when_the_login_path_lacks_the_cli()
    {
        var local = Path.Combine(Home, ".local", "bin", "claude");
        StubsOnPath(false);
        try
        {
            // With an empty .profile the login PATH lacks claude, and ~/.local/bin/claude does not
            // exist yet.
            Assert.Null(CliResolver.Resolve(AgentCliRegistry.Claude).Binary);
            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
            File.Copy(Path.Combine(Root, "stubs", "bin", "claude"), local);
            // Once a copy sits in ~/.local/bin, Claude's well-known path finds it. Codex has no
            // well-known paths, so it stays unresolved.
            Assert.Equal(local, CliResolver.Resolve(AgentCliRegistry.Claude).Binary);
            Assert.Null(CliResolver.Resolve(AgentCliRegistry.Codex).Binary);
        }
        finally
        {
            StubsOnPath(true);
            // Removing .local keeps later tests from finding the copy.
            Directory.Delete(Path.Combine(Home, ".local"), true);
        }
    }
}

public class CatalogRulesTests : PanelTest
{
    [Fact]
    public void Claude_session_titles_prefer_ai_title_then_last_prompt_then_first_genuine_prompt()
    {
        static string Session(params string[] lines)
        {
            var id = Guid.NewGuid().ToString();
            Directory.CreateDirectory(Path.GetDirectoryName(SessionsCatalog.TranscriptPathFor(id))!);
            // Writes each line to the transcript path the catalog derives from the id.
            File.WriteAllLines(SessionsCatalog.TranscriptPathFor(id), lines);
            return id;
        }
        const string meta = "{\"type\":\"user\",\"isMeta\":true,\"message\":{\"content\":\"caveat\"}}";
        const string command = "{\"type\":\"user\",\"message\":{\"content\":\"<command-name>/clear</command-name>\"}}";
        const string genuine = "{\"type\":\"user\",\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"draw a  stair\"}]}}";
        const string lastPrompt = "{\"type\":\"last-prompt\",\"lastPrompt\":\"add rails\"}";
        // A session whose only entry is a meta message is not listed.
        Session(meta);
        var first = Session(meta, command, genuine);
        var last = Session(genuine, lastPrompt);
        var ai = Session(genuine, "{\"type\":\"ai-title\",\"aiTitle\":\"Stair study\"}", lastPrompt);
        // A file in the transcript folder whose name is not a session id is ignored, so three of
        // the five files count.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(SessionsCatalog.TranscriptPathFor(first))!, "notes.jsonl"), genuine);

        var titles = SessionsCatalog.Scan().ToDictionary(s => s.SessionId, s => s.Title);
        Assert.Equal(3, titles.Count);
        // The command line is skipped and the double space collapses. A last-prompt beats the
        // genuine prompt, and an ai-title beats both.
        Assert.Equal(("draw a stair", "add rails", "Stair study"), (titles[first], titles[last], titles[ai]));
    }

    [Fact]
    public void Codex_sessions_are_the_workspace_ones_with_a_prompt_titled_by_the_index()
    {
        static string Rollout(string cwd, params string[] prompts)
        {
            var id = Guid.NewGuid().ToString();
            var path = Path.Combine(Home, ".codex", "sessions", "2026", "01", "02", $"rollout-2026-01-02T03-04-05-{id}.jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The first line is session_meta with the id and cwd, and each prompt follows as a
            // user_message event.
            File.WriteAllLines(path, prompts.Select(p => $"{{\"type\":\"event_msg\",\"payload\":{{\"type\":\"user_message\",\"message\":\"{p}\"}}}}")
                .Prepend($"{{\"type\":\"session_meta\",\"payload\":{{\"id\":\"{id}\",\"cwd\":\"{cwd}\",\"timestamp\":\"2026-01-02T03:04:05Z\"}}}}"));
            return id;
        }
        var indexed = Rollout(Workspace.WorkspaceRoot, "first ask");
        // A trailing slash on the cwd still matches the workspace.
        var prompted = Rollout(Workspace.WorkspaceRoot + "/", "loft it");
        Rollout("/elsewhere", "not ours");
        // A workspace session with no prompt is left out.
        Rollout(Workspace.WorkspaceRoot);
        File.WriteAllText(Path.Combine(Home, ".codex", "session_index.jsonl"), $"{{\"id\":\"{indexed}\",\"thread_name\":\"Roof framing\"}}\n");

        var titles = CodexSessionsCatalog.Scan().ToDictionary(s => s.SessionId, s => s.Title);
        Assert.Equal(2, titles.Count);
        // The index's thread_name wins over the first prompt.
        Assert.Equal(("Roof framing", "loft it"), (titles[indexed], titles[prompted]));
    }

    [Fact]
    public void Skill_frontmatter_reads_plain_and_quoted_one_line_values_only()
    {
        // CRLF line ends are read, and double quotes are stripped.
        Assert.Equal(("louver", "When 'x'"), SkillsCatalog.ParseFrontmatter("---\r\nname: louver\r\ndescription: \"When 'x'\"\r\n---\r\nbody"));
        // Single quotes are stripped too, and a folded multi-line description gives null.
        Assert.Equal(("louver", null), SkillsCatalog.ParseFrontmatter("---\nname: 'louver'\ndescription: >\n  folded\n---\n"));
        // An unclosed block, or a missing opening ---, gives no values.
        Assert.Equal((null, null), SkillsCatalog.ParseFrontmatter("---\nname: louver\n"));
        Assert.Equal((null, null), SkillsCatalog.ParseFrontmatter("name: louver\n"));
    }
}
