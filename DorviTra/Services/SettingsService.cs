using System.Text.Json;

namespace DorviTra.Services;

public class AppSettings
{
    public string BusinessName { get; set; } = "Security Consulting Business";
    public string ReportFooter { get; set; } = "";
    public bool SecurityEnabled { get; set; }
    /// <summary>
    /// One of 0, 5, 10, 15, 30 or 60; 0 turns auto-lock off.
    /// </summary>
    public int AutoLockMinutes { get; set; } = 15;
    public string PasswordHash { get; set; } = "";
    public string PasswordSalt { get; set; } = "";
    public string RecoveryKeyHash { get; set; } = "";
    public string RecoveryKeySalt { get; set; } = "";
    public bool SampleDataInstalled { get; set; }
}

public static class SettingsService
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    /// <summary>
    /// A missing file gives the defaults; a damaged one throws rather than silently turning the
    /// application password off.
    /// </summary>
    public static AppSettings Load()
    {
        if (!File.Exists(AppPaths.Settings)) return new AppSettings();
        return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(AppPaths.Settings), Options) ?? new AppSettings();
    }

    public static void Save(AppSettings settings)
    {
        AppPaths.EnsureDirectories();
        File.WriteAllText(AppPaths.Settings, JsonSerializer.Serialize(settings, Options));
    }
}
