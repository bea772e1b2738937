namespace DorviTra.Services;

public static class AppInfo
{
    /// <summary>
    /// Product name; AppPaths uses the same words without spaces for its data folder.
    /// </summary>
    public const string DisplayName = "FieldFindings Professional";
    public const string Version = "1.0.0";
}
