/*
 * Validates and answers file-based agent commands. IsCommandForPort selects a port's command
 * files, ReadRequest loads one, and TryParse turns its JSON into an AgentCommand or an error code.
 * WriteResponse and WriteError publish a result named after the request id, while SweepStale
 * clears leftovers. Parse failures return false and file failures are logged rather than thrown,
 * except a repeated read failure in ReadRequest.
 */
using System;
using System.IO;
using System.Text.Json;

namespace CoRhino.Panel
{
    /// <summary>One parsed command; which fields apply depends on <see cref="Action"/>.</summary>
    internal sealed class AgentCommand
    {
        public string Prompt, PermissionMode;        // spawnTab
        public string Name;                          // spawnTab, optional label
        public string Target;                        // sendPrompt / closeTab
        public string Text;                          // sendPrompt
        /// <summary>
        /// Id, From and Action start as empty strings; TryParse fills them only after the id, from,
        /// action and cli checks pass.
        /// </summary>
        public string Id = "", From = "", Action = "";
    }

    // Command files are cmd-<port>-<uuid>.json; responses are written as <id>.json. spawnTab,
    // sendPrompt and closeTab are the valid actions; anything else is rejected as an invalid request.
    internal static class AgentCommands
    {
        public const string ErrInvalidRequest = "invalid-request";
        public const string ErrUnsupportedCli = "unsupported-cli";
        public const string ErrNotYourChild = "not-your-child";
        public const string ErrTargetNotRunning = "target-not-running";
        public const string ErrTabLimitReached = "tab-limit-reached";

        public static readonly string[] KnownActions = { "spawnTab", "sendPrompt", "closeTab" };

        /// <summary>
        /// The prefix includes the trailing dash, so for port 5000 "cmd-5000-x.json" matches but
        /// "cmd-50001-x.json" does not.
        /// </summary>
        public static bool IsCommandForPort(string fileName, int port) => fileName.StartsWith($"cmd-{port}-", StringComparison.Ordinal) && fileName.EndsWith(".json", StringComparison.Ordinal);

        public static bool TryParse(string json, out AgentCommand cmd, out string error, out string? id)
        {
            // Every false return reports invalid-request except an unsupported cli value.
            cmd = new AgentCommand(); error = ErrInvalidRequest; id = null;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json); } catch (JsonException) { return false; }
            using (doc)
            {
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                id = StringField(root, "id");
                // A present but non-GUID id is reset to null, so the caller has no id to answer;
                // once it passes, later failures keep id set for an error response.
                if (id is null || !Guid.TryParse(id, out _)) { id = null; return false; }
                string from = StringField(root, "from"), action = StringField(root, "action");
                if (from is null || action is null || Array.IndexOf(KnownActions, action) < 0) return false;

                string cli = StringField(root, "cli");
                // A missing cli is accepted; any string other than "claude" fails with
                // unsupported-cli.
                if (cli is not null && cli != "claude") { error = ErrUnsupportedCli; return false; }

                cmd.Id = id; cmd.From = from; cmd.Action = action;
                cmd.Prompt = StringField(root, "prompt");
                cmd.PermissionMode = StringField(root, "permissionMode");
                cmd.Name = StringField(root, "name");
                cmd.Target = StringField(root, "target");
                cmd.Text = StringField(root, "text");
                // Each action has its own required fields: spawnTab needs a non-blank prompt,
                // sendPrompt needs a target and non-blank text, and closeTab needs a target.
                switch (action)
                {
                    case "spawnTab":
                        if (string.IsNullOrWhiteSpace(cmd.Prompt)) return false;
                        // permissionMode may be absent or one of the four listed values; anything
                        // else fails.
                        if (cmd.PermissionMode is not (null or "default" or "plan" or "acceptEdits" or "bypassPermissions")) return false;
                        break;
                    case "sendPrompt":
                        if (string.IsNullOrEmpty(cmd.Target) || string.IsNullOrWhiteSpace(cmd.Text)) return false;
                        break;
                    case "closeTab":
                        if (string.IsNullOrEmpty(cmd.Target)) return false;
                        break;
                }
                return true;
            }
        }

        /// <summary>
        /// A property of any non-string kind counts as absent, so {"id": 5} yields a null id.
        /// </summary>
        private static string StringField(JsonElement root, string name)
            => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>Retries once: the atomic rename keeps most partials invisible, but editors/AV can still open it.</summary>
        public static string ReadRequest(string path)
        {
            // Only IOException is retried, once after 30 ms; a second failure propagates to the
            // caller.
            try { return File.ReadAllText(path); }
            catch (IOException) { System.Threading.Thread.Sleep(30); return File.ReadAllText(path); }
        }

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public static void WriteResponse(string id, object payload)
        {
            try
            {
                Directory.CreateDirectory(Workspace.ResponsesDir);
                string path = Path.Combine(Workspace.ResponsesDir, id + ".json");
                string tmp = path + ".tmp";
                // Writing to .tmp and then moving it over the target means readers never see a
                // partial response, and an earlier response with the same id is replaced.
                File.WriteAllText(tmp, JsonSerializer.Serialize(payload, JsonOptions));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller gets no signal that the response is
                // missing.
                Log.Write($"[CoRhino] command response write failed ({id}): {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Produces an indented object such as {"ok": false, "action": "closeTab", "error":
        /// "target-not-running"}.
        /// </summary>
        public static void WriteError(string id, string action, string error)
            => WriteResponse(id, new { ok = false, action, error });

        /// <summary>Deletes this port's leftover commands and any response older than an hour:
        /// a crash or plugin unload can orphan them.</summary>
        public static void SweepStale(int port)
        {
            try
            {
                Directory.CreateDirectory(Workspace.CommandsDir);
                Directory.CreateDirectory(Workspace.ResponsesDir);
                // This port's command files are deleted regardless of age, while other ports'
                // files are left alone.
                foreach (var f in Directory.GetFiles(Workspace.CommandsDir))
                    if (IsCommandForPort(Path.GetFileName(f), port)) TryDelete(f);
                // Both the cutoff and the file times are UTC. A response last written two hours
                // ago is older than the cutoff and gets deleted, while one written ten minutes ago
                // stays.
                var cutoff = DateTime.UtcNow - TimeSpan.FromHours(1);
                foreach (var f in Directory.GetFiles(Workspace.ResponsesDir))
                {
                    // The per-file catch keeps one vanished file from stopping the rest of the
                    // sweep.
                    try { if (File.GetLastWriteTimeUtc(f) < cutoff) TryDelete(f); } catch (Exception) { /* raced with deletion */ }
                }
            }
            catch (Exception ex)
            {
                Log.Write("[CoRhino] command sweep failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void TryDelete(string path)
        {
            // Deletion failures are logged and swallowed, so sweeping never throws.
            try { File.Delete(path); } catch (Exception ex) { Log.Write("[CoRhino] command file delete failed: " + ex.Message); }
        }
    }
}
