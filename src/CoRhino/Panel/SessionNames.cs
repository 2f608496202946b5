using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CoRhino.Panel;

/// <summary>
/// Plugin-owned session renames, persisted as session-names.json alongside
/// the other plugin-owned state — not Rhino Document User Text.
/// </summary>
internal static class SessionNames
{
    // Multiple plugin-internal threads can call Set/LoadAll concurrently.
    // The atomic temp+rename below only prevents a reader from seeing a
    // half-written file; the lock keeps two concurrent read-modify-write
    // cycles from clobbering each other. A single process-wide lock is
    // enough: all callers live in one Rhino process.
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Each call reads a fresh dictionary from disk, so mutating the result does not persist
    /// anything.
    /// </summary>
    public static Dictionary<string, string> LoadAll()
    {
        lock (Gate)
        {
            try
            {
                var path = Workspace.SessionNamesPath;
                if (!File.Exists(path)) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                // Because an unreadable file reads as empty, the next Set overwrites it with only
                // the entries added since.
                Log.Write("[CoRhino] session-names.json unreadable (treating as empty): " + e.GetType().Name + ": " + e.Message);
                return new Dictionary<string, string>();
            }
        }
    }

    public static void Set(string sessionId, string? name)
    {
        lock (Gate)
        {
            // LoadAll takes Gate again on this same thread. The lock is reentrant, so this nests
            // rather than deadlocks.
            var all = LoadAll();
            // A null, empty or whitespace-only name clears the rename instead of storing a blank
            // one.
            if (string.IsNullOrWhiteSpace(name))
            {
                all.Remove(sessionId);
            }
            else
            {
                // Names are stored trimmed, for example "  Roof " becomes "Roof".
                all[sessionId] = name.Trim();
            }

            try
            {
                var path = Workspace.SessionNamesPath;
                var tmpPath = path + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(all, JsonOptions));
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, and the in-memory change is discarded with
                // the local dictionary.
                Log.Write("[CoRhino] session-names.json write failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
