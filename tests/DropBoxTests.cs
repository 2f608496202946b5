/*
 * Exercises the file drop box through which an agent asks the panel to spawn, prompt and close
 * child tabs. A command is a JSON file named cmd-{port}-{id}.json in Workspace.CommandsDir. The
 * panel answers in ResponsesDir as {id}.json, with ok, action and target fields or an error code.
 * The tests check child bookkeeping in the session stores and the manifest, each refusal code, and
 * which malformed files can still get an answer.
 */
using System.Text.Json;
using CoRhino.Panel;
using static CoRhino.Tests.Harness;

namespace CoRhino.Tests;

public class DropBoxTests : PanelTest
{
    private static JsonElement Send(int port, object command)
    {
        // A fresh GUID names both the command file and the response the test waits for.
        var id = Guid.NewGuid().ToString();
        var json = JsonSerializer.SerializeToNode(command)!.AsObject();
        json["id"] = id;
        var path = Path.Combine(Workspace.CommandsDir, $"cmd-{port}-{id}.json");
        // Writing to .tmp and then moving the file means it appears under its cmd- name only after
        // its content is complete.
        File.WriteAllText(path + ".tmp", json.ToJsonString());
        File.Move(path + ".tmp", path);
        var response = Path.Combine(Workspace.ResponsesDir, id + ".json");
        // Pump throws TimeoutException if no answer comes within 20 seconds.
        Pump(() => File.Exists(response));
        return JsonDocument.Parse(File.ReadAllText(response)).RootElement;
    }

    private static (CoRhinoPanel Panel, int Port, JsonElement Parent) ParentTab()
    {
        var panel = OpenPanel();
        // The panel opens with one tab, and that tab's agentId becomes the from field of every
        // command.
        Pump(() => ManifestTabs().Single().Str("status") == "ready");
        return (panel, Manifest().GetProperty("port").GetInt32(), ManifestTabs().Single());
    }

    private static string Transcript(string sessionId) => SessionsCatalog.TranscriptPathFor(sessionId);

    [Fact]
    public void SpawnTab_sendPrompt_and_closeTab_drive_a_child_tab()
    {
        var (_, port, parent) = ParentTab();
        var spawned = Send(port, new { from = parent.Str("agentId"), action = "spawnTab", prompt = "build the stairs", name = "Stairs", permissionMode = "plan" });
        Assert.True(spawned.GetProperty("ok").GetBoolean());
        var (child, childSession) = (spawned.Str("agentId"), spawned.Str("sessionId"));
        Pump(() => File.Exists(Transcript(childSession)) && File.ReadAllText(Transcript(childSession)).Contains("build the stairs"));
        // The child's session is stored with the parent's session as its parent and with the
        // requested name.
        Assert.Equal(parent.Str("sessionId"), SessionParents.LoadAll()[childSession]);
        Assert.Equal("Stairs", SessionNames.LoadAll()[childSession]);
        var listed = ManifestTabs().Single(t => t.Str("agentId") == child);
        Assert.Equal((parent.Str("agentId"), "Stairs", childSession), (listed.Str("parent"), listed.Str("name"), listed.Str("sessionId")));

        var sent = Send(port, new { from = parent.Str("agentId"), action = "sendPrompt", target = child, text = "add railings" });
        Assert.Equal("sendPrompt", sent.Str("action"));
        // sendPrompt is answered first and the text reaches the child's transcript later, so the
        // test pumps until it appears.
        Pump(() => File.ReadAllText(Transcript(childSession)).Contains("add railings"));

        var closed = Send(port, new { from = parent.Str("agentId"), action = "closeTab", target = child });
        Assert.Equal((true, child), (closed.GetProperty("ok").GetBoolean(), closed.Str("target")));
        Assert.DoesNotContain(ManifestTabs(), t => t.Str("agentId") == child);
    }

    [Fact]
    public void Commands_are_refused_with_their_error_codes()
    {
        var (_, port, parent) = ParentTab();
        var from = parent.Str("agentId");
        string Error(object command) => Send(port, command).Str("error");

        // Each refusal comes back as an error code: an unknown permissionMode gives
        // invalid-request, a codex spawn gives unsupported-cli, and an unknown target gives
        // target-not-running.
        Assert.Equal("invalid-request", Error(new { from, action = "spawnTab", prompt = "x", permissionMode = "yolo" }));
        var unsupported = Send(port, new { from, action = "spawnTab", prompt = "x", cli = "codex" });
        Assert.Equal(("spawnTab", "unsupported-cli"), (unsupported.Str("action"), unsupported.Str("error")));
        Assert.Equal("target-not-running", Error(new { from, action = "closeTab", target = "nobody" }));

        var child = Send(port, new { from, action = "spawnTab", prompt = "wait" }).Str("agentId");
        // Only the tab that spawned a child may prompt it; any other sender gets not-your-child.
        Assert.Equal("not-your-child", Error(new { from = "someone-else", action = "sendPrompt", target = child, text = "hi" }));
        Send(port, new { from, action = "sendPrompt", target = child, text = "/exit" });
        Pump(() => ManifestTabs().Single(t => t.Str("agentId") == child).Str("status") == "exited");
        // After /exit the child is still listed with status exited, yet a prompt to it is refused
        // as not running.
        Assert.Equal("target-not-running", Error(new { from, action = "sendPrompt", target = child, text = "hi" }));

        while (ManifestTabs().Count < 8) Send(port, new { from, action = "spawnTab", prompt = "fill" });
        // Once the manifest lists eight tabs, one more spawn is refused with tab-limit-reached.
        Assert.Equal("tab-limit-reached", Error(new { from, action = "spawnTab", prompt = "one more" }));

        // Without a valid id there is no one to answer: the file is dropped.
        var stray = Path.Combine(Workspace.CommandsDir, $"cmd-{port}-stray.json");
        File.WriteAllText(stray, "{\"from\":\"x\",\"action\":\"closeTab\",\"target\":\"y\"}");
        // The file name holds no GUID and the body has no id, so no response can be written, but
        // the panel still removes the file.
        Pump(() => !File.Exists(stray));
    }

    /// <summary>
    /// Rows without a readable GUID id (not JSON, not an object, a bad id) parse with a null id.
    /// Rows that have one (unknown action, no from, blank prompt, sendPrompt without text, closeTab
    /// without target) return the id, so the refusal can still be answered.
    /// </summary>
    [Theory]
    [InlineData("not json", false)]
    [InlineData("[1]", false)]
    [InlineData("{\"id\":\"not-a-guid\",\"from\":\"a\",\"action\":\"closeTab\",\"target\":\"b\"}", false)]
    [InlineData("{\"id\":\"{ID}\",\"from\":\"a\",\"action\":\"launch\"}", true)]
    [InlineData("{\"id\":\"{ID}\",\"action\":\"closeTab\",\"target\":\"b\"}", true)]
    [InlineData("{\"id\":\"{ID}\",\"from\":\"a\",\"action\":\"spawnTab\",\"prompt\":\" \"}", true)]
    [InlineData("{\"id\":\"{ID}\",\"from\":\"a\",\"action\":\"sendPrompt\",\"target\":\"b\"}", true)]
    [InlineData("{\"id\":\"{ID}\",\"from\":\"a\",\"action\":\"closeTab\"}", true)]
    public void TryParse_rejects_malformed_commands_as_invalid_requests(string json, bool answerable)
    {
        var id = Guid.NewGuid().ToString();
        // {ID} becomes a fresh GUID, and every row must fail with invalid-request.
        Assert.False(AgentCommands.TryParse(json.Replace("{ID}", id), out _, out var error, out var parsedId));
        Assert.Equal(("invalid-request", answerable ? id : null), (error, parsedId));
    }
}
