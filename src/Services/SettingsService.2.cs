using FenneNex.Models;

namespace FenneNex.Services;

/// <summary>
/// Holds the active settings. <see cref="Save"/> does nothing while <see cref="ReadOnly"/> is set.
/// </summary>
public static class SettingsService
{
    public static AppSettings Current { get; private set; } = AppSettings.Load();
    public static bool ReadOnly { get; set; }

    public static void Save() { if (!ReadOnly) Current.Save(); }
}
