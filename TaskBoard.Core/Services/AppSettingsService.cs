/*
 * Reads and writes app preferences as indented JSON in a TaskBoard folder under the user's
 * application-data folder. Load falls back to defaults on any failure, while Save lets errors
 * reach the caller.
 */
using System.Text.Json;

namespace TaskBoard.Services;

public sealed class AppSettings
{
    /// <summary>auto：回复自动朗读；off：不朗读。</summary>
    public string ReadAloudMode { get; set; } = "off";
    public bool AutoSaveDiary { get; set; }
    /// <summary>允许在周期中途新建任务。</summary>
    public bool AllowMidCycleTasks { get; set; } = true;
    public bool FollowSystemTheme { get; set; }
    /// <summary>weekly 或 monthly。</summary>
    public string TaskCycle { get; set; } = "weekly";
}

/// <summary>应用设置，保存在 AppData\Roaming\TaskBoard\settings.json。</summary>
public static class AppSettingsService
{
    /// <summary>
    /// Web defaults write camelCase names and read property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "TaskBoard", "settings.json");

    public static AppSettings Load()
    {
        try
        {
            // A file that holds only null deserializes to null, so ?? new() still yields the
            // defaults.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), Json) ?? new()
                : new();
        }
        catch (Exception ex)
        {
            LogService.Error("设置读取失败：" + ex.Message);
            return new();
        }
    }

    public static void Save(AppSettings settings)
    {
        // Creates the TaskBoard folder first, because WriteAllText does not create directories.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, Json));
    }
}
