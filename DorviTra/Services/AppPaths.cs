namespace DorviTra.Services;

/// <summary>
/// Every file the program keeps lives under one per-user folder. Each path is read anew, so it
/// follows the user's local application data folder.
/// </summary>
public static class AppPaths
{
    public static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FieldFindingsProfessional",
        "Data");

    public static string LocationSource => "This folder is inside your Windows user profile's local application data folder";

    public static string Database => Path.Combine(Root, "fieldfindings.db");
    public static string Settings => Path.Combine(Root, "settings.json");
    private static string Logs => Path.Combine(Root, "Logs");
    public static string SecurityLog => Path.Combine(Logs, "security.log");
    public static string DiagnosticsLog => Path.Combine(Logs, "diagnostics.log");
    public static string StartupErrorLog => Path.Combine(Logs, "startup-error.txt");

    /// <summary>
    /// Outside Root, so a startup error can still be written when Root itself cannot be.
    /// </summary>
    public static string FallbackStartupErrorLog => Path.Combine(Path.GetTempPath(), "FieldFindingsProfessional", "startup-error.txt");

    public static string Evidence => Path.Combine(Root, "Evidence");
    public static string FloorPlans => Path.Combine(Root, "FloorPlans");
    public static string Backups => Path.Combine(Root, "Backups");

    public static void EnsureDirectories()
    {
        foreach (var folder in new[] { Root, Logs, Evidence, FloorPlans, Backups })
            Directory.CreateDirectory(folder);
    }
}
