/*
 * Saves and loads a UI language choice as JSON in a directory. Reading accepts only a positive
 * revision and a locale that Normalize maps to en or de, and it returns null on I/O, access or
 * JSON errors. Writing serializes to a uniquely named temporary file and moves it over the target.
 * CatalogHash is cleared on both read and write, so it is never stored or returned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanlaRia.Shared;

/// <summary>
/// Transfers only the product language between manager wizard pages.
/// </summary>
public sealed record UiLanguagePreference(
    [property: JsonPropertyName("locale")] string Locale,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("catalogHash")] string CatalogHash = null);

internal static class UiLanguageFile
{
    private const string FileName = "ui-language.json";

    internal static string Normalize(string locale)
    {
        // Trimmed and lowercased, so " DE " becomes "de"; anything else, including null, gives
        // null.
        return locale?.Trim().ToLowerInvariant() switch
        {
            "en" => "en",
            "de" => "de",
            _ => null
        };
    }

    internal static UiLanguagePreference Read(string directory)
    {
        try
        {
            // The sharing flags let another process write, replace or delete the file while it is
            // being read.
            using var file = new FileStream(
                Path.Combine(directory, FileName),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            var preference = JsonSerializer.Deserialize<UiLanguagePreference>(file);
            var locale = Normalize(preference?.Locale);
            // The returned record carries the normalized locale, so callers never see raw casing
            // or whitespace.
            return preference is null || preference.Revision <= 0 || locale is null
                ? null
                : preference with { Locale = locale, CatalogHash = null };
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    internal static void Write(string directory, UiLanguagePreference preference)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // A unique name in the same directory keeps concurrent writers apart and keeps the move
        // within one directory.
        var transient = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var file = new FileStream(transient, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(file, preference with { CatalogHash = null });
                // Flush(true) forces the bytes to disk before the move makes them visible under
                // the real name.
                file.Flush(true);
            }

            File.Move(transient, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary name is gone and File.Delete does nothing;
            // after a failure it removes the leftover file, ignoring I/O and access errors.
            try { File.Delete(transient); }
            catch (Exception error) when (
                error is IOException or UnauthorizedAccessException) { }
        }
    }
}
