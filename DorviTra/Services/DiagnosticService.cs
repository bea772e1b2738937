/*
 * Writes the app's diagnostic records to disk: timestamped, tab-separated lines appended to a
 * shared log, and full exception reports for startup failures. StartSession and LogException both
 * write through Log. BuildExceptionDetails gives logged exceptions and startup error files the
 * same version, OS and runtime header.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace DorviTra.Services;

public static class DiagnosticService
{
    /// <summary>
    /// Makes appends from different threads in this process take turns, so their lines do not
    /// interleave.
    /// </summary>
    private static readonly object Sync = new();

    public static void StartSession()
    {
        Log("SESSION", $"Started {AppInfo.DisplayName} v{AppInfo.Version}; Windows={RuntimeInformation.OSDescription}; .NET={RuntimeInformation.FrameworkDescription}; Process={Environment.ProcessId}; DataRoot={AppPaths.Root}");
    }

    public static void Log(string category, string message)
    {
        try
        {
            AppPaths.EnsureDirectories();
            // Local time to the millisecond, then category and message, separated by tabs; a
            // message containing newlines spans several lines.
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}\t{category}\t{message}{Environment.NewLine}";
            lock (Sync) File.AppendAllText(AppPaths.DiagnosticsLog, line, Encoding.UTF8);
        }
        catch
        {
            // Logging must never mask the original error.
        }
    }

    public static void LogException(string category, Exception exception)
    {
        Log(category, BuildExceptionDetails(exception));
    }

    public static string WriteStartupError(Exception exception)
    {
        string details = BuildExceptionDetails(exception);
        try
        {
            AppPaths.EnsureDirectories();
            File.WriteAllText(AppPaths.StartupErrorLog, details, Encoding.UTF8);
            return AppPaths.StartupErrorLog;
        }
        catch
        {
            // If the usual location cannot be written, a fallback path is tried; if that also
            // fails, the usual path is returned anyway.
            try
            {
                string fallback = AppPaths.FallbackStartupErrorLog;
                Directory.CreateDirectory(Path.GetDirectoryName(fallback)!);
                File.WriteAllText(fallback, details, Encoding.UTF8);
                return fallback;
            }
            catch { return AppPaths.StartupErrorLog; }
        }
    }

    public static string BuildExceptionDetails(Exception exception)
    {
        var builder = new StringBuilder();
        builder.AppendLine($"{AppInfo.DisplayName} v{AppInfo.Version}");
        builder.AppendLine($"Date: {DateTime.Now:O}");
        builder.AppendLine($"Operating system: {RuntimeInformation.OSDescription}");
        builder.AppendLine($".NET runtime: {RuntimeInformation.FrameworkDescription}");
        builder.AppendLine();
        // ToString includes the type, message, stack trace and inner exceptions.
        builder.AppendLine(exception.ToString());
        return builder.ToString();
    }

    public static Exception GetInnermostException(Exception exception)
    {
        while (exception.InnerException is not null) exception = exception.InnerException;
        return exception;
    }
}
