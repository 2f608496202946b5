using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace CoRhino.Panel;

/// <summary>
/// Plugin-owned one-to-one mapping from session id to the Rhino layer token
/// that session's build runs went to, persisted as session-layers.json
/// alongside session-names.json/session-parents.json.
/// </summary>
internal static class SessionLayers
{
    // Same atomic-rewrite + internal-lock pattern SessionNames uses:
    // rename-over (not open-for-write truncation) keeps a concurrent reader
    // from seeing a half-written file; the lock keeps two concurrent
    // rewrites from clobbering each other's read-modify-write.
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static bool TryGet(string sessionId, out string layerToken)
    {
        lock (Gate)
        {
            var all = LoadAll();
            var found = all.TryGetValue(sessionId, out var token);
            // The out value is never null. An unknown id, or a null stored in the file, yields an
            // empty token.
            layerToken = token ?? string.Empty;
            return found;
        }
    }

    public static void Set(string sessionId, string layerToken)
    {
        lock (Gate)
        {
            var all = LoadAll();
            // Setting a session again replaces its previous token, so each session keeps exactly
            // one.
            all[sessionId] = layerToken;
            try
            {
                var path = Workspace.SessionLayersPath;
                var tmpPath = path + ".tmp";
                // The temp file sits beside the target, so the Move is a rename within one
                // directory.
                File.WriteAllText(tmpPath, JsonSerializer.Serialize(all, JsonOptions));
                File.Move(tmpPath, path, overwrite: true);
            }
            catch (Exception e)
            {
                Log.Write("[CoRhino] session-layers.json write failed: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    private static Dictionary<string, string> LoadAll()
    {
        // Set calls this while already holding Gate. C# lock is reentrant on the same thread, so
        // this does not deadlock.
        lock (Gate)
        {
            try
            {
                var path = Workspace.SessionLayersPath;
                if (!File.Exists(path)) return new Dictionary<string, string>();
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
            }
            catch (Exception e)
            {
                // Because an unreadable file reads as empty, the next Set rewrites it with only
                // the new entry.
                Log.Write("[CoRhino] session-layers.json unreadable (treating as empty): " + e.GetType().Name + ": " + e.Message);
                return new Dictionary<string, string>();
            }
        }
    }
}
