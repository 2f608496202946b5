/*
 * Builds two panel inventories from disk. The first lists session transcripts, stored as JSONL
 * files in the current workspace's folder under the user profile's .claude/projects directory. The
 * second lists skills defined by SKILL.md files under two plugin roots. Each Scan builds a fresh
 * list and then publishes a volatile lookup that the TryGetKnown, TryGetKnownTitle and
 * IsKnownSkillPath methods read; until the first Scan runs, those lookups answer false. Session
 * metadata comes from two bounded reads per file, a head scan and a tail scan, which ExtractMeta
 * combines. A failure on one file is logged and skipped, so the remaining files are still scanned.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CoRhino.Panel;

internal static class SessionsCatalog
{
    /// <summary>
    /// Replaced as a whole by each Scan and never mutated afterwards, so a reader sees either the
    /// previous complete dictionary or the new one. Null until the first Scan.
    /// </summary>
    private static volatile Dictionary<string, KnownSession>? _known;
    private record KnownSession(string JsonlPath, string Title);

    private const int HeadChunk = 64 * 1024;
    private const int TailChunk = 256 * 1024;
    private static string ClaudeProjectsRoot =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                     ".claude", "projects");

    /// <summary>
    /// Builds a fresh dictionary and list, then sorts by last activity, newest first. If the scan
    /// throws midway, whatever was collected so far is still published and returned.
    /// </summary>
    public static IReadOnlyList<SessionInfo> Scan()
    {
        var list = new List<SessionInfo>();
        var known = new Dictionary<string, KnownSession>(StringComparer.Ordinal);
        try { ScanProjectDir(SessionNames.LoadAll(), list, known); }
        catch (Exception ex) { Log.Write($"[CoRhino] Sessions scan failed: {ex.GetType().Name}: {ex.Message}"); }
        // Published after the scan so lookups match exactly the sessions in the returned list.
        // Entries are added only alongside list entries.
        _known = known;
        return list.OrderByDescending(s => s.LastActivityUtc).ToList();
    }

    /// <summary>
    /// True for session ids the most recent Scan returned, plus that session's JSONL path.
    /// </summary>
    public static bool TryGetKnown(string sessionId, out string jsonlPath)
    {
        // On a miss the out value is left empty, not null.
        jsonlPath = string.Empty;
        if (_known == null || !_known.TryGetValue(sessionId, out var known)) return false;

        jsonlPath = known.JsonlPath;
        return true;
    }

    /// <summary>
    /// Same lookup as TryGetKnown, but returns the cleaned title that was stored during the scan.
    /// </summary>
    public static bool TryGetKnownTitle(string sessionId, out string title)
    {
        title = string.Empty;
        if (_known == null || !_known.TryGetValue(sessionId, out var known)) return false;

        title = known.Title;
        return true;
    }

    /// <summary>
    /// Path of a session's JSONL: ~/.claude/projects/&lt;slug&gt;/&lt;id&gt;.jsonl.
    /// </summary>
    internal static string TranscriptPathFor(string sessionId)
        => Path.Combine(ClaudeProjectsRoot, ProjectSlug(Workspace.WorkspaceRoot), $"{sessionId}.jsonl");

    /// <summary>
    /// Every character that is not an ASCII letter or digit becomes '-', so the output has the same
    /// length as the input. For example, "C:\Work\a.b" becomes "C--Work-a-b". Non-ASCII letters are
    /// replaced too.
    /// </summary>
    internal static string ProjectSlug(string cwd)
    {
        var sb = new StringBuilder(cwd.Length);
        foreach (var ch in cwd)
            sb.Append(ch is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' ? ch : '-');
        return sb.ToString();
    }

    private static void ScanProjectDir(Dictionary<string, string> names,
        List<SessionInfo> into, Dictionary<string, KnownSession> known)
    {
        var dir = Path.Combine(ClaudeProjectsRoot, ProjectSlug(Workspace.WorkspaceRoot));
        string[] files;
        try
        {
            // A missing directory means there are no sessions; this returns quietly without
            // logging.
            if (!Directory.Exists(dir)) return;
            files = Directory.GetFiles(dir, "*.jsonl", SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex) { Log.Write($"[CoRhino] Sessions scan failed ({dir}): {ex.GetType().Name}: {ex.Message}"); return; }

        foreach (var file in files)
        {
            try
            {
                var sessionId = Path.GetFileNameWithoutExtension(file);
                // Only GUID-named files count. A GUID name is at least 32 characters, so the
                // sessionId[..8] fallback below cannot go out of range.
                if (!Guid.TryParse(sessionId, out _)) continue;
                var meta = ExtractMeta(file);
                // Files with no genuine user entry and no title record are left out of both the
                // list and the lookup.
                if (!meta.HasContent) continue;
                var title = CleanTitle(meta.Title) ?? sessionId[..8];
                into.Add(new SessionInfo
                {
                    SessionId = sessionId,
                    Title = title,
                    CustomName = names.TryGetValue(sessionId, out var cn) ? cn : null,
                    StartedAtUtc = meta.StartedAtUtc ?? File.GetCreationTimeUtc(file),
                    LastActivityUtc = File.GetLastWriteTimeUtc(file),
                });
                known[sessionId] = new KnownSession(file, title);
            }
            catch (Exception ex) { Log.Write($"[CoRhino] Session read failed ({file}): {ex.GetType().Name}: {ex.Message}"); }
        }
    }

    /// <summary>
    /// Metadata for a session JSONL: first genuine user-entry timestamp, the best title, and whether the
    /// conversation has any content. Title precedence: aiTitle &gt; lastPrompt &gt; the first genuine user
    /// message text. The head scan reads the first 64KB, the tail scan the last 256KB, dropping partial lines.
    /// </summary>
    internal sealed record JsonlMeta(DateTime? StartedAtUtc, string? Title, bool HasContent);

    internal static JsonlMeta ExtractMeta(string path)
    {
        // The file is opened twice, once for the head and once for the tail. For files under 256KB
        // the two regions overlap or coincide.
        var (startedAtUtc, firstGoodUserTitle, anyGenuineUser) = ParseHead(path);
        var (aiTitle, lastPromptTitle) = ParseTail(path);

        var title = aiTitle ?? lastPromptTitle ?? firstGoodUserTitle;
        // A session counts as having content if it has a genuine user entry or either kind of
        // title record.
        var hasContent = anyGenuineUser || aiTitle != null || lastPromptTitle != null;
        return new JsonlMeta(startedAtUtc, title, hasContent);
    }

    private static (DateTime? startedAtUtc, string? firstUserTitle, bool anyGenuine) ParseHead(string path)
    {
        // FileShare.ReadWrite lets the file be read while another process still holds it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var total = fs.Length;
        var headBuf = new byte[HeadChunk];
        var headRead = ReadFully(fs, headBuf);
        // The 64KB cut can fall mid-line or even mid-character; any fragment this produces lies in
        // the last split piece.
        var lines = Encoding.UTF8.GetString(headBuf, 0, headRead).Split('\n');
        // drop the trailing partial line (when the file is larger than HeadChunk)
        var end = headRead < total ? lines.Length - 1 : lines.Length;

        DateTime? ts = null;
        string? firstUserTitle = null;
        bool anyGenuine = false;
        for (int i = 0; i < end; i++)
        {
            var line = lines[i];
            // A cheap substring pre-filter before JSON parsing. Because it matches the exact text
            // with no spaces, a line written as "type": "user" is skipped.
            if (!line.Contains("\"type\":\"user\"")) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var el = doc.RootElement;
                if (!el.TryGetProperty("type", out var typeEl) || typeEl.GetString() != "user") continue;
                // Entries with isMeta set to true are excluded from both the content check and the
                // title search.
                if (el.TryGetProperty("isMeta", out var meta) && meta.ValueKind == JsonValueKind.True) continue;

                anyGenuine = true;

                // The timestamp comes from the first genuine user entry, even if that entry has no
                // usable text.
                if (!ts.HasValue
                    && el.TryGetProperty("timestamp", out var tsEl) && tsEl.ValueKind == JsonValueKind.String
                    && DateTimeOffset.TryParse(tsEl.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
                    ts = dto.UtcDateTime;

                var text = ExtractUserText(el);
                // Text that starts with '<' is not taken as a title, and the scan moves on to
                // later entries.
                if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("<", StringComparison.Ordinal))
                {
                    firstUserTitle = text;
                    break; // first genuine title found; skip the rest of the head scan
                }
            }
            catch (JsonException) { /* malformed line, skip */ }
        }

        return (ts, firstUserTitle, anyGenuine);
    }

    private static (string? aiTitle, string? lastPromptTitle) ParseTail(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var total = fs.Length;
        // For example, a 1,000,000-byte file gives tailStart 737,856 (1,000,000 minus 262,144).
        // Any file of 262,144 bytes or less gives 0 and is read whole.
        var tailStart = Math.Max(0, total - TailChunk);
        fs.Seek(tailStart, SeekOrigin.Begin);
        // The buffer is sized to the remaining bytes, so it never exceeds TailChunk.
        var buf = new byte[total - tailStart];
        var read = ReadFully(fs, buf);
        var tail = Encoding.UTF8.GetString(buf, 0, read);

        // When the read starts mid-file, text up to the first newline is discarded. If there is no
        // newline at all, the tail is treated as empty.
        if (tailStart > 0)
        {
            var nl = tail.IndexOf('\n');
            tail = nl >= 0 ? tail[(nl + 1)..] : string.Empty;
        }

        string? aiTitle = null;
        string? lastPromptTitle = null;
        var lines = tail.Split('\n');
        // Walks backwards so the most recent records win. An incomplete final line fails to parse
        // and is ignored by the JsonException handlers.
        for (int i = lines.Length - 1; i >= 0; i--)
        {
            var line = lines[i];
            // The first non-blank ai-title found from the end stops the loop, since it outranks
            // last-prompt anyway.
            if (line.Contains("\"type\":\"ai-title\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var el = doc.RootElement;
                    if (el.TryGetProperty("type", out var t) && t.GetString() == "ai-title"
                        && el.TryGetProperty("aiTitle", out var ai) && ai.ValueKind == JsonValueKind.String)
                    {
                        var s = ai.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) { aiTitle = s; break; }
                    }
                }
                catch (JsonException) { }
            }
            else if (lastPromptTitle == null && line.Contains("\"type\":\"last-prompt\""))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var el = doc.RootElement;
                    if (el.TryGetProperty("type", out var t) && t.GetString() == "last-prompt"
                        && el.TryGetProperty("lastPrompt", out var lp) && lp.ValueKind == JsonValueKind.String)
                    {
                        var s = lp.GetString();
                        if (!string.IsNullOrWhiteSpace(s)) lastPromptTitle = s;
                    }
                }
                catch (JsonException) { }
            }
        }

        return (aiTitle, lastPromptTitle);
    }

    /// <summary>
    /// Returns the content field when it is a string. When it is an array, returns the first block
    /// whose type is "text". Otherwise returns null.
    /// </summary>
    private static string? ExtractUserText(JsonElement root)
    {
        if (!root.TryGetProperty("message", out var msg) || !msg.TryGetProperty("content", out var content))
            return null;
        if (content.ValueKind == JsonValueKind.String) return content.GetString();
        if (content.ValueKind == JsonValueKind.Array)
        {
            foreach (var block in content.EnumerateArray())
            {
                if (block.ValueKind == JsonValueKind.Object
                    && block.TryGetProperty("type", out var bt) && bt.GetString() == "text"
                    && block.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
                    return txt.GetString();
            }
        }
        return null;
    }

    /// <summary>
    /// Turns CR and LF into spaces, trims, and collapses runs of spaces; tabs are left as they are.
    /// A 130-character result is cut to 120 characters plus "…", giving 121.
    /// </summary>
    private static string? CleanTitle(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
        while (s.Contains("  ")) s = s.Replace("  ", " ");
        return s.Length <= 120 ? s : s[..120] + "\u2026";
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. The result is smaller than
    /// buf.Length only when end of stream is reached first.
    /// </summary>
    private static int ReadFully(Stream s, byte[] buf)
    {
        int total = 0;
        while (total < buf.Length)
        {
            int r = s.Read(buf, total, buf.Length - total);
            if (r == 0) break;
            total += r;
        }
        return total;
    }
}

// NeedsReload = the SKILL.md is newer than when this process loaded its skills. Claude Code keeps
// only the skill list from process start, so any change to the file requires a conversation reload
// to take effect.
internal sealed class SkillInfo
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Source { get; init; } // "user" | "bundled"
    /// <summary>
    /// Full path to the SKILL.md file. This same string is what IsKnownSkillPath matches against,
    /// using ordinal comparison.
    /// </summary>
    public required string Path { get; init; }
    public required bool NeedsReload { get; init; }
}

/// <summary>
/// Skill inventory for the Skills panel tab. Scans the two plugin roots the panel serves:
/// the user skills root and the skills bundled with the add-in.
/// Name and description come from the SKILL.md frontmatter.
/// </summary>
internal static class SkillsCatalog
{
    /// <summary>
    /// Rebuilt as a whole by each Scan. Null before the first Scan, so IsKnownSkillPath returns
    /// false until then.
    /// </summary>
    private static volatile HashSet<string>? _knownPaths;

    private static readonly JsonSerializerOptions JsonOptions = new() // camelCase for skill records
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// If the assembly directory resolves to null, this becomes the relative path "cc-plugin".
    /// </summary>
    private static string BundledPluginRoot =>
        Path.Combine(Path.GetDirectoryName(typeof(SkillsCatalog).Assembly.Location) ?? string.Empty, "cc-plugin");

    public static IReadOnlyList<SkillInfo> Scan(DateTime skillsLoadedAtUtc)
    {
        var list = new List<SkillInfo>();
        // User skills come first, then bundled ones. Within each root, order follows ordinal
        // directory names. Duplicate names across the two sources are both kept.
        ScanPlugin(Workspace.UserSkillsRoot, "user", skillsLoadedAtUtc, list);
        ScanPlugin(BundledPluginRoot, "bundled", skillsLoadedAtUtc, list);
        _knownPaths = list.Select(s => s.Path).ToHashSet(StringComparer.Ordinal);
        return list;
    }

    /// <summary>True for SKILL.md paths the most recent Scan returned.</summary>
    public static bool IsKnownSkillPath(string path) => _knownPaths?.Contains(path) ?? false;

    /// <summary>
    /// Serializes as
    /// {"agentId":…,"skills":[{"name":…,"description":…,"source":…,"path":…,"needsReload":…}]} in
    /// camelCase.
    /// </summary>
    public static string ToJson(string agentId, IReadOnlyList<SkillInfo> skills)
        => JsonSerializer.Serialize(new { agentId, skills }, JsonOptions);

    private static void ScanPlugin(string pluginRoot, string source, DateTime loadedAtUtc, List<SkillInfo> into)
    {
        var skillsDir = Path.Combine(pluginRoot, "skills");
        string[] dirs;
        try
        {
            if (!Directory.Exists(skillsDir)) return;
            dirs = Directory.GetDirectories(skillsDir);
        }
        catch (Exception ex) { Log.Write($"[CoRhino] Skill scan failed ({skillsDir}): {ex.GetType().Name}: {ex.Message}"); return; }

        foreach (var dir in dirs.OrderBy(d => d, StringComparer.Ordinal))
        {
            var path = Path.Combine(dir, "SKILL.md");
            if (!File.Exists(path)) continue;
            string? name = null, description = null;
            // A read or parse failure still produces an entry, using the directory name as the
            // name and an empty description.
            try { (name, description) = ParseFrontmatter(File.ReadAllText(path)); }
            catch (Exception ex) { Log.Write($"[CoRhino] Skill read failed ({path}): {ex.GetType().Name}: {ex.Message}"); }
            var needsReload = false;
            // If the file was written after the caller's load time, it needs a reload. If the
            // mtime cannot be read, the flag stays false.
            try { needsReload = File.GetLastWriteTimeUtc(path) > loadedAtUtc; }
            catch (Exception ex) { Log.Write($"[CoRhino] Skill mtime read failed ({path}): {ex.Message}"); }
            into.Add(new SkillInfo
            {
                Name = string.IsNullOrWhiteSpace(name) ? System.IO.Path.GetFileName(dir) : name!,
                Description = description ?? string.Empty,
                Source = source,
                Path = path,
                NeedsReload = needsReload,
            });
        }
    }

    /// <summary>
    /// Extract name and description from the SKILL.md YAML frontmatter (--- block at file start).
    /// Line-based; plain and quoted single-line values are supported -- a block-scalar
    /// description (>/| next line) is skipped since directory name is the safe fallback.
    /// An unclosed frontmatter block yields no values.
    /// </summary>
    internal static (string? name, string? description) ParseFrontmatter(string text)
    {
        string? name = null, description = null;
        var lines = text.TrimStart('\uFEFF').Split('\n');
        // The BOM is removed first, then the first line must be exactly "---" after trimming;
        // otherwise no values are returned.
        if (lines.Length == 0 || lines[0].TrimEnd('\r').Trim() != "---") return (name, description);

        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i].TrimEnd('\r');
            // The closing delimiter ends parsing. For each key, the first line that yields a value
            // wins.
            if (line.Trim() == "---") return (name, description);
            if (name == null && TryGetValue(line, "name", out var n)) name = n;
            else if (description == null && TryGetValue(line, "description", out var d)) description = d;
        }
        // Reached only when no closing "---" was found, so any values collected along the way are
        // discarded.
        return (null, null);
    }

    private static bool TryGetValue(string line, string key, out string? value)
    {
        value = null;
        var prefix = key + ":";
        // The key must start at column 0 and match case exactly, so indented or differently cased
        // keys are ignored.
        if (!line.StartsWith(prefix, StringComparison.Ordinal)) return false;
        var raw = line[prefix.Length..].Trim();
        if (raw == ">" || raw == "|" || raw == ">-" || raw == ">+" || raw == "|-" || raw == "|+")
            return false; // block scalar; value continues on following lines, unsupported
        // Strips quotes only when both ends use the same quote character. For example, "My Skill"
        // becomes My Skill, but 'x" is kept as written.
        if (raw.Length >= 2 && (raw[0] == '"' || raw[0] == '\'') && raw[^1] == raw[0])
            raw = raw[1..^1];
        // An empty value returns false, which leaves the key unset so a later line can still
        // supply it.
        if (raw.Length == 0) return false;
        value = raw;
        return true;
    }
}
