using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using CoRhino.Cli;

namespace CoRhino.Pty
{
    /// <summary>
    /// Resolves real binaries so the PTY can spawn them directly, without a shell wrapper.
    /// </summary>
    internal static class CliResolver
    {
        public static (string? Binary, string[] ExtraArgs, string? EnvPath) Resolve(IAgentCli cli)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return ResolveUnix(cli);

            return ResolveWindows(cli);
        }

        private static (string? Binary, string[] ExtraArgs, string? EnvPath) ResolveUnix(IAgentCli cli)
        {
            // Login-shell PATH only — run binaries directly from here, no shell wrapper.
            string quotedName = ShellQuote(cli.BinaryName);
            // A login shell picks up PATH entries added only in profile scripts. ShellQuote keeps
            // the name one literal word.
            string? loginPath = RunLoginShell($"command -v {quotedName} || which {quotedName}");
            // This PATH is handed back for the child's environment; echo -n and the trim in
            // RunLoginShell keep it free of a newline.
            string? loginEnvPath = RunLoginShell("echo -n \"$PATH\"");

            string? binary = loginPath;
            if (binary == null)
                binary = cli.WellKnownBinaryPaths.FirstOrDefault(File.Exists);
            return (binary, System.Array.Empty<string>(), loginEnvPath);
        }

        private static (string? Binary, string[] ExtraArgs, string? EnvPath) ResolveWindows(IAgentCli cli)
        {
            string[] extraArgs = System.Array.Empty<string>();

            var whereLines = WhereExe(cli.BinaryName);
            // Prefer a real .exe — Process.Start can't run a .cmd/.bat (console launches it and exits
            // 0-byte). Only fall back to a shim when no .exe exists.
            string? binary = whereLines.FirstOrDefault(l => l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                             ?? whereLines.FirstOrDefault(l => l.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
                             ?? whereLines.FirstOrDefault(l => l.EndsWith(".bat", StringComparison.OrdinalIgnoreCase))
                             ?? whereLines.FirstOrDefault();

            if (binary is not null && binary.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
            {
                // Unwrap npm shims: spawn the native .exe, or node on the JS entry, directly (no cmd).
                var unwrapped = ResolveCmdShim(binary);
                if (unwrapped is not null)
                    (binary, extraArgs) = unwrapped.Value;
            }

            if (binary is null)
                binary = cli.WellKnownBinaryPaths.FirstOrDefault(File.Exists);

            string? envPath = Environment.GetEnvironmentVariable("PATH");
            return (binary, extraArgs, envPath);
        }

        private static List<string> WhereExe(string name)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "where.exe",
                    Arguments = name,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return new List<string>();
                string output = p.StandardOutput.ReadToEnd();
                // stdout is read to the end before waiting, so where.exe cannot block on a full
                // pipe; the wait is capped at 3 s.
                p.WaitForExit(3000);
                // where.exe prints one match per line, in PATH order.
                return output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Parse an npm CMD shim (claude.cmd) into the real native binary (.exe), or node plus the JS
        /// entry script. Spawning the .exe directly avoids ConPTY failing to attach to a cmd.exe wrapper
        /// (exit 0, zero-byte log), so we resolve through the shim rather than run it.
        /// </summary>
        private static (string Binary, string[] ExtraArgs)? ResolveCmdShim(string cmdPath)
        {
            try
            {
                string content = File.ReadAllText(cmdPath);
                // node.exe is skipped here because it is the interpreter, not the tool; the JS
                // branch below handles that case.
                foreach (Match m in Regex.Matches(content, @"""([^""]+\.exe)""", RegexOptions.IgnoreCase))
                {
                    string abs = ExpandDp0(m.Groups[1].Value, cmdPath);
                    if (!Path.GetFileName(abs).Equals("node.exe", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(abs))
                        return (abs, System.Array.Empty<string>());
                }
                // Matches .js, .cjs and .mjs entry scripts.
                var js = Regex.Match(content, @"""([^""]+\.[cm]?js)""", RegexOptions.IgnoreCase);
                if (js.Success)
                {
                    string jsAbs = ExpandDp0(js.Groups[1].Value, cmdPath);
                    if (File.Exists(jsAbs))
                    {
                        string? node = FindNodeFor(cmdPath);
                        if (node is not null)
                            return (node, new[] { jsAbs });
                    }
                }
            }
            catch { }
            // Null makes the caller keep the .cmd path as is.
            return null;
        }

        private static string? FindNodeFor(string cmdPath)
        {
            string dir = Path.GetDirectoryName(cmdPath) ?? "";
            string adjacent = Path.Combine(dir, "node.exe");
            if (File.Exists(adjacent))
                return adjacent;
            // A node.exe beside the shim wins over one found on PATH.
            return WhereExe("node").FirstOrDefault(l => l.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>npm shims reference <c>"%~dp0\node_modules\x.exe"</c>; %~dp0 already ends with a
        /// backslash, so expand it to the shim's directory and collapse the doubled separators.</summary>
        private static string ExpandDp0(string raw, string cmdPath)
        {
            string dir = Path.GetDirectoryName(cmdPath) ?? "";
            if (!dir.EndsWith("\\"))
                dir += "\\";
            string expanded = raw.Replace("%~dp0", dir, StringComparison.OrdinalIgnoreCase)
                                 .Replace("%dp0%", dir, StringComparison.OrdinalIgnoreCase);
            // Example: for C:\npm\x.cmd, "%~dp0\node_modules\x.exe" expands to
            // C:\npm\\node_modules\x.exe and collapses to C:\npm\node_modules\x.exe.
            while (expanded.Contains(@"\\"))
                expanded = expanded.Replace(@"\\", @"\");
            return expanded;
        }

        private static string ShellQuote(string value)
            => "'" + (value ?? "").Replace("'", "'\\''") + "'";

        private static string? RunLoginShell(string command)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "/bin/bash",
                    Arguments = "-lc \"" + command.Replace("\"", "\\\"") + "\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return null;
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit(3000);
                // Empty output reads as not found, so a failed command -v gives null.
                return string.IsNullOrEmpty(output) ? null : output;
            }
            catch { return null; }
        }
    }
}
