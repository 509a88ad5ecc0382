/*
 * Keeps one shared AppSettings instance loaded once through AppSettings.Load, and Save persists it
 * unless ReadOnly is set.
 */
using FenneNex.Models;

namespace FenneNex.Services;

public static class SettingsService
{
    public static AppSettings Current { get; private set; } = AppSettings.Load();

    /// <summary>When set, Save() writes nothing.</summary>
    public static bool ReadOnly { get; set; }
    public static void Save() { if (!ReadOnly) Current.Save(); }
}
