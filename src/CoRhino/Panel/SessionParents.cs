using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CoRhino.Panel;

/// <summary>
/// Plugin-owned child→parent mapping for panel-hosted forks, persisted as
/// session-parents.json alongside the other plugin-owned state — not Rhino
/// Document User Text.
/// </summary>
internal static class SessionParents
{
    // Same atomic-rewrite + internal-lock pattern SessionNames uses:
    // rename-over (not open-for-write truncation) keeps a concurrent reader
    // from seeing a half-written file; the lock keeps two concurrent
    // rewrites from clobbering each other's read-modify-write.
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static Dictionary<string, string> LoadAll()
    {
        lock (Gate)
        {
            try
            {
                var path = Workspace.SessionParentsPath;
                if (!File.Exists(path)) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                // Because an unreadable file reads as empty, the next Set rewrites it with only
                // the new pair.
                Log.Write("[CoRhino] session-parents.json unreadable (treating as empty): " + e.GetType().Name + ": " + e.Message);
                return new Dictionary<string, string>();
            }
        }
    }

    public static void Set(string childSessionId, string parentSessionId)
    {
        lock (Gate)
        {
            // LoadAll takes Gate again on this thread. That is fine because the lock is reentrant.
            var all = LoadAll();
            // Each child keeps one parent, and setting it again replaces the earlier parent.
            all[childSessionId] = parentSessionId;
            try
            {
                var path = Workspace.SessionParentsPath;
                var tmpPath = path + ".tmp";
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(all, JsonOptions));
                // Renaming over the old file means readers see either the old map or the new one,
                // never a partial write.
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the fork's parent link is lost without
                // the caller knowing.
                Log.Write("[CoRhino] session-parents.json write failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
