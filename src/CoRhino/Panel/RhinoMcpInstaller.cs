using System;
using System.Diagnostics;
using System.IO;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;

namespace CoRhino.Panel;

/// <summary>
/// CoRhino's Rhino operations are delegated to the Rhino-MCP-Platform plugin;
/// a machine without it cannot operate Rhino until it's installed.
///
/// Installation: ask once, then run the Rhino Package Manager's own CLI
/// (yak) for the exact package. The work is deferred to Idle so no dialog
/// runs synchronously from the caller. Every success message asks for a
/// Rhino restart.
/// </summary>
internal static class RhinoMcpInstaller
{
    // Rhino-MCP-Platform plugin id.
    private static readonly Guid PluginId = new("2668d7ed-f507-4a68-8295-8172147a0e39");
    private const string PackageName = "Rhino-MCP-Platform";
    private const string DialogCaption = "CoRhino";

    /// <summary>True if the Rhino-MCP-Platform plugin is installed and loadable.</summary>
    public static bool IsInstalled() => PlugIn.PlugInExists(PluginId, out _, out _);

    /// <summary>
    /// First-open onboarding: when Rhino-MCP-Platform is missing, ask once and
    /// (on yes) install it through the package manager CLI. Deferred to
    /// Idle so no dialog work runs during plugin OnLoad.
    /// </summary>
    public static void RunOnboarding()
    {
        // The handler is declared before it is assigned so the lambda can unsubscribe itself. Idle
        // fires repeatedly, and without the removal onboarding would run on every idle tick.
        EventHandler? handler = null;
        handler = (_, _) =>
        {
            RhinoApp.Idle -= handler;
            // Exceptions are caught so nothing escapes into Rhino's Idle event.
            try { StartOnboarding(); }
            catch (Exception ex) { Log.Write("[CoRhino] Onboarding threw: " + ex.GetType().Name + ": " + ex.Message); }
        };
        RhinoApp.Idle += handler;
    }

    private static void StartOnboarding()
    {
        var yak = ResolveYak();
        if (yak == null)
        {
            Log.Write("[CoRhino] yak CLI not found; cannot auto-install " + PackageName + ".");
            ShowError(L10n.T(
                "Rhino 操作に必要な Rhino-MCP-Platform が未導入ですが、yak CLI が見つからず自動インストールできませんでした。\n\nRhino の PackageManager から \"" + PackageName + "\" を手動でインストールし、Rhino を再起動してください。",
                "Rhino-MCP-Platform (required for operating Rhino) is not installed, and the yak CLI could not be found for automatic installation.\n\nPlease install \"" + PackageName + "\" manually from Rhino's PackageManager and restart Rhino."));
            return;
        }

        // Any answer other than Yes counts as declining, including closing the dialog.
        if (MessageBox.Show(
                L10n.T(
                    "Rhino を Claude で操作するには Rhino-MCP-Platform が必要です。\n\n今すぐインストールしますか？（完了後に Rhino の再起動が必要です）",
                    "Operating Rhino with Claude requires Rhino-MCP-Platform.\n\nInstall it now? (Rhino must be restarted afterwards)"),
                DialogCaption,
                MessageBoxButtons.YesNo,
                MessageBoxType.Question,
                MessageBoxDefaultButton.Default) != DialogResult.Yes)
        {
            Log.Write("[CoRhino] User declined " + PackageName + " install.");
            return;
        }

        Log.Write($"[CoRhino] Installing {PackageName} via {yak} ...");
        Log.User(L10n.T("Rhino-MCP-Platform をインストールしています...", "Installing Rhino-MCP-Platform..."));
        // The install runs off the UI thread. The dialog showing the result is marshalled back
        // through AsyncInvoke, which does not block the worker.
        System.Threading.Tasks.Task.Run(() =>
        {
            var (ok, output) = RunYakInstall(yak);
            // With no Eto application instance, no dialog appears and the outcome is only in the
            // log.
            Application.Instance?.AsyncInvoke(() =>
            {
                if (ok)
                {
                    ShowInfo(L10n.T(
                        "Rhino-MCP-Platform のインストールが完了しました。\n\nRhino を再起動すると、このパネルから Rhino を操作できるようになります。",
                        "Rhino-MCP-Platform was installed successfully.\n\nRestart Rhino to start operating it from this panel."));
                }
                else
                {
                    ShowError(L10n.T("Rhino-MCP-Platform のインストールに失敗しました。\n\n", "Failed to install Rhino-MCP-Platform.\n\n") + (string.IsNullOrEmpty(output) ? L10n.T("詳細はログを確認してください。", "See the log for details.") : output));
                }
            });
        });
    }

    private static (bool ok, string output) RunYakInstall(string yak)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = yak,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "install", PackageName },
            });
            // Process.Start returns null when no new process was started.
            if (process == null) return (false, L10n.T("yak プロセスを起動できませんでした。", "Could not start the yak process."));

            // Both streams are read to the end before the exit wait below.
            var stdoutText = process.StandardOutput.ReadToEnd();
            var stderrText = process.StandardError.ReadToEnd();
            // Package downloads can be slow on first install; bounded so a
            // hung CLI can't wedge the panel.
            if (!process.WaitForExit(120_000))
            {
                // A failed kill is ignored because the timeout is reported either way.
                try { process.Kill(entireProcessTree: true); } catch { }
                return (false, L10n.T("yak install がタイムアウトしました（120s）。", "yak install timed out (120s)."));
            }

            // An install with no output at all trims to "", which the error dialog replaces with a
            // pointer to the log.
            var combined = (stdoutText + "\n" + stderrText).Trim();
            Log.Write($"[CoRhino] yak install exit={process.ExitCode}: {combined}");
            // Only exit code 0 counts as success. The output is returned in both cases so the
            // error dialog can show it.
            return (process.ExitCode == 0, combined);
        }
        catch (Exception e)
        {
            Log.Write("[CoRhino] yak install threw: " + e.GetType().Name + ": " + e.Message);
            return (false, e.Message);
        }
    }

    /// <summary>
    /// The CLI Rhino bundles: yak.exe beside RhinoCommon (Windows) or
    /// Rhino.app/Contents/Resources/bin/yak (macOS).
    /// </summary>
    private static string? ResolveYak()
    {
        try
        {
            // Every non-Windows platform is assumed to use the macOS bundle layout.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                var dir = Path.GetDirectoryName(typeof(RhinoApp).Assembly.Location);
                if (dir == null) return null;
                var candidate = Path.Combine(dir, "yak.exe");
                return File.Exists(candidate) ? candidate : null;
            }
            // macOS: the host executable lives in Rhino.app/Contents/MacOS.
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            var exeDir = exe != null ? Path.GetDirectoryName(exe) : null;
            // The parent of Contents/MacOS is Contents. For example,
            // .../Rhino.app/Contents/MacOS/Rhino resolves to
            // .../Rhino.app/Contents/Resources/bin/yak.
            var contents = exeDir != null ? Directory.GetParent(exeDir) : null;
            if (contents == null) return null;
            var candidateMac = Path.Combine(contents.FullName, "Resources", "bin", "yak");
            return File.Exists(candidateMac) ? candidateMac : null;
        }
        catch (Exception e)
        {
            Log.Write("[CoRhino] ResolveYak threw: " + e.GetType().Name + ": " + e.Message);
            return null;
        }
    }

    private static void ShowInfo(string text)
    {
        MessageBox.Show(text, DialogCaption, MessageBoxButtons.OK, MessageBoxType.Information);
    }

    private static void ShowError(string text)
    {
        MessageBox.Show(text, DialogCaption, MessageBoxButtons.OK, MessageBoxType.Error);
    }
}
