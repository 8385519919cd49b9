/*
 * Loads and saves AppSettings as JSON at AppPaths.SettingsFile through the source-generated
 * SettingsJsonContext; both methods catch and log every error instead of throwing.
 */
using System.Text.Json;

namespace PhotoConverter.Core;

public static class SettingsStore
{
    /// <summary>Total. Damaged or unreadable settings load as defaults.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                var loaded = JsonSerializer.Deserialize(
                    File.ReadAllText(AppPaths.SettingsFile), SettingsJsonContext.Default.AppSettings);
                // A file holding just the JSON literal null deserializes to null and falls through
                // to defaults.
                if (loaded is not null) return loaded;
            }
        }
        catch (Exception e) { AppPaths.Log($"Settings load failed: {e.Message}"); }
        return new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        try
        {
            // Writing a sibling .tmp file and then moving it over the real one means a failure
            // mid-write leaves the previous settings file whole.
            var tmp = AppPaths.SettingsFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, SettingsJsonContext.Default.AppSettings));
            File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
        }
        catch (Exception e) { AppPaths.Log($"Settings save failed: {e.Message}"); }
    }
}
