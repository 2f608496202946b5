using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using CoRhino.Cli;

namespace CoRhino.Panel;

// Just-in-time discovery of the Codex agent's own on-disk session store
// (~/.codex/sessions/). Every rollout is enumerated and kept only when its
// session_meta.cwd equals the pinned Rhino Workspace.WorkspaceRoot
// (normalized compare). Titles come from ~/.codex/session_index.jsonl when
// a thread name is recorded there, else from the first user prompt.
//
// Rhino custom session labels come from CoRhino's own hash-keyed store
// (SessionNames).
internal static class CodexSessionsCatalog
{
	// ── known rollouts: ONLY Scan() populates; TryGetKnown reads, never scans ──
	private static volatile Dictionary<string, KnownSession>? _known;

	// Only the head of each rollout is read; the head parse is cached by file
	// identity, so the read happens once per rollout, not per poll.
	private const int HeadChunk = 256 << 10; // 256 KiB

	private static string CodexHome =>
		Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

	private static string SessionsRoot => Path.Combine(CodexHome, "sessions");

	private static string SessionIndexPath => Path.Combine(CodexHome, "session_index.jsonl");

	// ── public API used by the panel ─────────────────────────────────────────

	public static IReadOnlyList<SessionInfo> Scan()
	{
		var sessions = new List<SessionInfo>();
		var known = new Dictionary<string, KnownSession>(StringComparer.Ordinal);
		try
		{
			var names = SessionNames.LoadAll();
			ScanRollouts(names, LoadIndexTitles(), into: sessions, known: known);
		}
		catch (Exception ex)
		{
			Log.Write("[CoRhino] Codex sessions scan failed: " + ex.GetType().Name + ": " + ex.Message);
		}

		// Readers only ever see a whole dictionary: the old one or the new one, never one still
		// being filled. If the scan throws partway, it holds the sessions added before the throw.
		_known = known; // the only writer: one explicit, post-scan assignment
		return sessions.OrderByDescending(s => s.LastActivityUtc).ToList();
	}

	// Path of a session Scan() already found this poll — no disk work.
	public static bool TryGetKnown(string sessionId, out string rolloutPath)
	{
		rolloutPath = string.Empty;
		// Returns false before the first Scan, and for sessions that Scan skipped.
		if (_known is null || !_known.TryGetValue(sessionId, out var known)) return false;
		rolloutPath = known.RolloutPath;
		return true;
	}

	// Title of a session Scan() already found this poll — no disk work.
	public static bool TryGetKnownTitle(string sessionId, out string title)
	{
		title = string.Empty;
		if (_known is null || !_known.TryGetValue(sessionId, out var known)) return false;
		title = known.Title;
		return true;
	}

	// Deletes a Codex session by spawning the CLI: `"{launch}" {base-flags}
	// delete --force {id}`. The CLI owns all store invariants, so CoRhino never
	// touches files directly. Blocking, max ~10 s; false on any failure; never
	// touches _known.
	public static bool Delete(string sessionId)
	{
		// Uses the same resolution as tab spawning; baseFlags holds the JS entry script when Codex
		// runs through node.
		var (launch, baseFlags, _) = Pty.CliResolver.Resolve(AgentCliRegistry.Codex);
		if (launch is null) { Log.Write("[CoRhino] codex delete skipped: codex CLI not found on PATH."); return false; }

		try
		{
			var psi = new ProcessStartInfo
			{
				FileName = launch,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,   // ArgumentList needs no quoting
				CreateNoWindow = true,
			};
			foreach (var a in baseFlags) psi.ArgumentList.Add(a);
			psi.ArgumentList.Add("delete");
			psi.ArgumentList.Add("--force");
			psi.ArgumentList.Add(sessionId);

			using var process = Process.Start(psi);
			if (process is null) return false;
			// Caps the wait at 10 s, then kills the whole tree so no child keeps running.
			if (!process.WaitForExit(10000))
			{
				try { process.Kill(entireProcessTree: true); } catch { }
				Log.Write("[CoRhino] codex delete timed out (" + sessionId + ").");
				return false;
			}
			if (process.ExitCode != 0)
			{
				var stderr = process.StandardError.ReadToEnd().Trim();
				Log.Write($"[CoRhino] codex delete failed ({sessionId}, exit {process.ExitCode}): {stderr}");
				return false;
			}
			Log.Write("[CoRhino] Deleted codex session " + sessionId + ".");
			return true;
		}
		catch (Exception ex)
		{
			Log.Write($"[CoRhino] codex delete threw ({sessionId}): {ex.GetType().Name}: {ex.Message}");
			return false;
		}
	}

	// ── discovery ────────────────────────────────────────────────────────────

	// Thread names recorded in session_index.jsonl (id → thread_name). A missing
	// or unreadable index just means titles fall back to prompts.
	private static Dictionary<string, string> LoadIndexTitles()
	{
		var titles = new Dictionary<string, string>(StringComparer.Ordinal);
		try
		{
			if (!File.Exists(SessionIndexPath)) return titles;
			foreach (var line in File.ReadLines(SessionIndexPath))
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				try
				{
					using var doc = JsonDocument.Parse(line);
					var root = doc.RootElement;
					// Lines without a string id or thread_name are ignored. A later line for the
					// same id overwrites an earlier one.
					if (!root.TryGetProperty("id", out var idProp) || idProp.ValueKind != JsonValueKind.String) continue;
					if (!root.TryGetProperty("thread_name", out var nameProp) || nameProp.ValueKind != JsonValueKind.String) continue;
					var id = idProp.GetString();
					var name = nameProp.GetString();
					if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name)) titles[id] = name;
				}
				catch (JsonException) { }
			}
		}
		catch (Exception ex)
		{
			Log.Write("[CoRhino] session_index.jsonl unreadable (titles degrade to prompts): " + ex.GetType().Name + ": " + ex.Message);
		}
		return titles;
	}

	// Enumerates every rollout under ~/.codex/sessions, reads only each file's
	// head (cached by file identity), and keeps the ones whose session_meta.cwd
	// equals the pinned Rhino Workspace.WorkspaceRoot.
	private static void ScanRollouts(Dictionary<string, string> names, Dictionary<string, string> indexTitles,
		List<SessionInfo> into, Dictionary<string, KnownSession> known)
	{
		if (!Directory.Exists(SessionsRoot)) return;
		foreach (var file in Directory.EnumerateFiles(SessionsRoot, "rollout-*.jsonl", SearchOption.AllDirectories))
		{
			try
			{
				var facts = GetHeadFacts(file);
				if (facts.SessionId is null || facts.Cwd is null) continue;
				// Compares normalised paths, so a trailing separator or a different case on
				// Windows still matches.
				if (!PathsEqual(facts.Cwd, Workspace.WorkspaceRoot)) continue;      // only the pinned Rhino Workspace

				// HasContent is also true when the head was cut off; see ExtractHead.
				if (!facts.HasContent) continue;                                    // no prompt yet — nothing to resume

				var id = facts.SessionId;
				// The title is the index name, else the first prompt, else the first 8 chars of
				// the id. An id "abc" gives "abc".
				string title = CleanTitle(indexTitles.TryGetValue(id, out var indexed) ? indexed : facts.FirstPrompt)
					?? id[..Math.Min(8, id.Length)];

				into.Add(new SessionInfo
				{
					SessionId = id,
					Title = title,
					CustomName = names.TryGetValue(id, out var cn) ? cn : null,
					StartedAtUtc = facts.StartedAtUtc ?? File.GetCreationTimeUtc(file),
					LastActivityUtc = facts.MtimeUtc,
					Cli = AgentCliKind.Codex,
				});
				// Only sessions that were also listed get here, so TryGetKnown agrees with the
				// returned list.
				known[id] = new KnownSession(file, title);
			}
			catch (Exception ex)
			{
				Log.Write($"[CoRhino] Codex session read failed ({file}): {ex.GetType().Name}: {ex.Message}");
			}
		}
	}

	private sealed record KnownSession(string RolloutPath, string Title);

	// Head of a rollout: the first line is session_meta (id+cwd+timestamp), and
	// the first user_message event follows within a few lines.
	private sealed record HeadFacts(
		DateTime MtimeUtc, string? SessionId, string? Cwd,
		DateTime? StartedAtUtc, string? FirstPrompt, bool HasContent);

	/// <summary>
	/// Keyed by full path; an entry is only reused while the file's write time is unchanged.
	/// </summary>
	private static readonly Dictionary<string, HeadFacts> HeadCache = new(StringComparer.Ordinal);

	private static readonly object CacheGate = new();

	private static HeadFacts GetHeadFacts(string file)
	{
		var mtimeUtc = File.GetLastWriteTimeUtc(file);
		lock (CacheGate)
		{
			if (HeadCache.TryGetValue(file, out var cached) && cached.MtimeUtc == mtimeUtc)
				return cached; // unchanged file — nothing re-parses
		}

		// Parsed outside the lock so slow reads don't block other callers. Two overlapping scans
		// may both parse the same file, and the later store wins with the same facts.
		var facts = ExtractHead(file, mtimeUtc);
		lock (CacheGate) HeadCache[file] = facts;
		return facts;
	}

	private static HeadFacts ExtractHead(string file, DateTime mtimeUtc)
	{
		using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		// An empty file gives a zero-length buffer and the single line "", which fails to parse,
		// so SessionId stays null.
		var buf = new byte[Math.Min(fs.Length, HeadChunk)];
		int read = ReadFully(fs, buf);

		var text = Encoding.UTF8.GetString(buf, 0, read);
		var lines = text.Split('\n');
		bool truncated = read < fs.Length;
		// When the head was cut, its last line may end mid-JSON, so it is dropped.
		int usable = truncated ? lines.Length - 1 : lines.Length;

		string? sessionId = null, cwd = null, firstPrompt = null;
		DateTime? startedAtUtc = null;
		bool hasContent = false;
		for (int i = 0; i < usable; i++)
		{
			var line = lines[i];
			if (i == 0)
			{
				try
				{
					using var doc = JsonDocument.Parse(line);
					var root = doc.RootElement;
					if (root.TryGetProperty("type", out var t) && t.GetString() == "session_meta"
						&& root.TryGetProperty("payload", out var meta))
					{
						if (meta.TryGetProperty("id", out var idProp) && idProp.ValueKind == JsonValueKind.String)
							sessionId = idProp.GetString();
						if (meta.TryGetProperty("cwd", out var workProp) && workProp.ValueKind == JsonValueKind.String)
							cwd = workProp.GetString();
						if (meta.TryGetProperty("timestamp", out var tsProp) && tsProp.ValueKind == JsonValueKind.String
							&& DateTimeOffset.TryParse(tsProp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var ts))
							startedAtUtc = ts.UtcDateTime;
					}
				}
				catch (JsonException) { }
				// A first line that is not session_meta with both id and cwd ends the parse;
				// ScanRollouts then skips the file.
				if (sessionId is null) break;
				if (cwd is null) break;
				continue;
			}

			// first user_message in the head window is the title fallback
			if (!line.Contains("\"user_message\"")) continue;
			try
			{
				using var doc = JsonDocument.Parse(line);
				var root = doc.RootElement;
				if (!root.TryGetProperty("payload", out var payload)
					|| !payload.TryGetProperty("type", out var kind)
					|| kind.GetString() != "user_message") continue;
				// Set even when the message is missing or blank; the title then falls back to the
				// id prefix.
				hasContent = true;
				if (payload.TryGetProperty("message", out var message)
					&& message.ValueKind == JsonValueKind.String)
				{
					var prompt = message.GetString();
					if (!string.IsNullOrWhiteSpace(prompt)) firstPrompt = prompt;
				}
				break;
			}
			catch (JsonException) { }
		}
		// A head that fills 256 KiB without a user_message still counts as content, so the large
		// rollout stays listed.
		return new HeadFacts(mtimeUtc, sessionId, cwd, startedAtUtc, firstPrompt, hasContent || truncated);
	}

	/// <summary>
	/// GetFullPath also resolves relative and "." segments before the compare.
	/// </summary>
	private static bool PathsEqual(string a, string b) =>
		string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
			Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
			OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

	// first user prompt, whitespace-normalized and bounded
	private static string? CleanTitle(string? raw)
	{
		if (string.IsNullOrWhiteSpace(raw)) return null;
		var collapsed = raw.Replace('\r', ' ').Replace('\n', ' ').Trim();
		while (collapsed.Contains("  ")) collapsed = collapsed.Replace("  ", " ");
		// Example: a 150-char prompt becomes its first 120 chars plus "…", 121 chars in all.
		return collapsed.Length <= 120 ? collapsed : collapsed[..120] + "…";
	}

	private static int ReadFully(Stream s, byte[] buf)
	{
		int total = 0;
		while (total < buf.Length)
		{
			int n = s.Read(buf, total, buf.Length - total);
			// Read returns 0 at end of file, so a file that shrank after Length was taken yields a
			// shorter count.
			if (n == 0) break;
			total += n;
		}
		return total;
	}
}
