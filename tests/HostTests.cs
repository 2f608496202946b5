/*
 * Runs the built RhinoHost program as its own process with a fresh HOME and a Japanese LANG. The
 * test types prompt words on its standard input, then checks what it printed and the files it left
 * behind.
 */
using System.Diagnostics;
using System.Text;

namespace CoRhino.Tests;

public class HostTests
{
    [Fact]
    public void Host_loads_the_plugin_installs_rhino_mcp_and_opens_a_claude_tab_in_japanese()
    {
        var home = Directory.CreateTempSubdirectory("corhino-host-").FullName;
        File.WriteAllText(Path.Combine(home, ".profile"), $"export PATH=\"{Harness.Root}/stubs/bin:$PATH\"\n");
        var start = new ProcessStartInfo(Path.Combine(Harness.Root, "stubs/RhinoHost/bin/Debug/net10.0/RhinoHost"),
            Path.Combine(Harness.Root, "src/bin/Debug/net8.0/CoRhino.dll"))
        { RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["HOME"] = home, ["LANG"] = "ja_JP.UTF-8" } };
        using var host = Process.Start(start)!;
        var output = new StringBuilder();
        // Output lines arrive on a reader thread, so the buffer is locked on every access.
        host.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        host.BeginOutputReadLine();
        string Seen() { lock (output) return output.ToString(); }

        host.StandardInput.WriteLine("CoRhino");
        // Sends ui every 200 ms, at most 100 times, until the listing shows the tab's output
        // reporting a size of 80x24.
        for (var i = 0; i < 100 && !Seen().Contains("size: 80x24"); i++)
        {
            host.StandardInput.WriteLine("ui");
            Thread.Sleep(200);
        }
        // Exit closes the panels before the host ends.
        host.StandardInput.WriteLine("Exit");
        Assert.True(host.WaitForExit(20000));

        var seen = Seen();
        Assert.Contains("Registered panel 'CoRhino'", seen);
        Assert.Contains("[CoRhino] Rhino を Claude で操作するには Rhino-MCP-Platform が必要です。", seen);
        Assert.Contains("Rhino-MCP-Platform のインストールが完了しました。", seen);
        Assert.Equal("Rhino-MCP-Platform\n", File.ReadAllText(Path.Combine(home, ".yak", "installed.txt")));
        Assert.Contains("Button \"新規 Claude タブ\"", seen);
        // The ui listing prints a text area's last lines, each prefixed with "| ".
        Assert.Contains("| mcp: rhino -> http://localhost:", seen);
        Assert.Contains("| layer: このセッションの担当 Rhino レイヤは `s-", seen);
        Assert.Empty(Directory.GetFiles(Path.Combine(home, ".corhino", "runtime"), "tabs-*.json")); // closed with the host
    }
}
