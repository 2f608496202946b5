namespace CoRhino.Panel;

/// <summary>
/// ja/en UI strings. Best-effort: the Japanese UI is switched on when Rhino's
/// own display language is Japanese; everything else is English.
/// </summary>
internal static class L10n
{
    private const int RhinoDotNetLcidJapanese = 1041;

    /// <summary>
    /// Read once at type initialization, so a change to Rhino's display language shows only after
    /// Rhino restarts.
    /// </summary>
    public static readonly bool Japanese = DetectJapanese();

    /// <summary>"ja" / "en".</summary>
    public static string Tag => Japanese ? "ja" : "en";

    public static string T(string ja, string en) => Japanese ? ja : en;

    private static bool DetectJapanese()
    {
        try
        {
            return Rhino.ApplicationSettings.AppearanceSettings.LanguageIdentifier == RhinoDotNetLcidJapanese;
        }
        catch
        {
            // Any failure reading the setting falls back to English.
            return false;
        }
    }
}
