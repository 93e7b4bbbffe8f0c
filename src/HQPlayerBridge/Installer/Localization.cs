/*
 * Resolves the installer's UI language by checking the data directory's language file first and
 * the per-user registry value second. The chosen language is saved back to that registry value.
 */
using System.Text.Json;

namespace LanlaRia.HQPlayerBridge.Installer;

internal sealed record LocalizedText(string De, string En);

internal static class LanguagePreference
{
    private const string KeyPath = @"Software\LanlaRia Solutions\HQPlayer Bridge";

    internal static string? LoadExplicit()
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(KeyPath);
            // A missing key or value passes null to Normalize, and any registry exception yields
            // null.
            return Shared.UiLanguageFile.Normalize(key?.GetValue("Language") as string);
        }
        catch { return null; }
    }

    /// <summary>
    /// The registry is read only when the file or its locale is null, and any result other than
    /// "en", including null, selects German.
    /// </summary>
    internal static UiLanguage Load() =>
        (Shared.UiLanguageFile.Read(Program.DataDir)?.Locale ?? LoadExplicit()) == "en"
            ? UiLanguage.En : UiLanguage.De;

    internal static void Save(UiLanguage language)
    {
        try
        {
            using Microsoft.Win32.RegistryKey? key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(KeyPath);
            // Any registry error is ignored and leaves the stored value unchanged.
            key?.SetValue("Language", language == UiLanguage.En ? "EN" : "DE");
        }
        catch { }
    }
}
