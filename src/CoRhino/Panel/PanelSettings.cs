using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CoRhino.Panel;

/// <summary>
/// Plugin-owned UI settings persisted as settings.json, kept off Rhino's own
/// settings stores.
/// </summary>
internal sealed class PanelSettings
{
    /// <summary>
    /// Whether the sandboxed launch is enabled. Defaults to off.
    /// </summary>
    [JsonPropertyName("sandboxEnabled")]
    public bool SandboxEnabled { get; set; }

    /// <summary>
    /// The sandboxed launch is offered on every platform except Windows.
    /// </summary>
    public static bool SandboxSupported => !RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static PanelSettings Load()
    {
        try
        {
            if (File.Exists(Workspace.SettingsPath))
            {
                // A file holding the JSON literal null deserializes to null, so defaults are used.
                return JsonSerializer.Deserialize<PanelSettings>(File.ReadAllText(Workspace.SettingsPath)) ?? new PanelSettings();
            }
        }
        catch (Exception e)
        {
            // A corrupt/missing settings file must not keep the panel from
            // opening — fall back to defaults.
            Log.Write("[CoRhino] settings.json unreadable, using defaults: " + e.Message);
        }

        return new PanelSettings();
    }

    public void Save()
    {
        // Unlike Load, Save does not catch errors, so IO failures reach the caller. The directory
        // is created first because a fresh machine may not have it yet.
        Directory.CreateDirectory(Path.GetDirectoryName(Workspace.SettingsPath)!);
        File.WriteAllText(Workspace.SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
