using DorviTra.Services;

namespace DorviTra.Tests;

public class DiagnosticServiceTests : IsolatedTest
{
    [Fact]
    public void LogAndStartupErrorAreWrittenUnderTheDataFolder()
    {
        DiagnosticService.StartSession();
        DiagnosticService.Log("DATABASE", "Startup integrity check passed.");
        var error = new InvalidOperationException("outer", new IOException("disk gone"));

        var path = DiagnosticService.WriteStartupError(error);

        var log = File.ReadAllLines(AppPaths.DiagnosticsLog);
        Assert.Contains("\tSESSION\tStarted FieldFindings Professional v", log[0]);
        Assert.EndsWith("\tDATABASE\tStartup integrity check passed.", log[1]);
        Assert.Equal(AppPaths.StartupErrorLog, path);
        Assert.Contains("disk gone", File.ReadAllText(path));
        // The innermost exception is found by following InnerException to its end, so here it is
        // the IOException.
        Assert.Equal("disk gone", DiagnosticService.GetInnermostException(error).Message);
    }

    [Fact]
    public void AStartupErrorGoesToTheFallbackWhenTheDataFolderCannotBeWritten()
    {
        // Root must exist so that a plain file can be written where the log folder belongs. Once
        // that file is there, the folder cannot be created and the write must fall back.
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(Path.GetDirectoryName(AppPaths.StartupErrorLog)!, "a file where the log folder belongs");

        var path = DiagnosticService.WriteStartupError(new InvalidOperationException("cannot start"));
        // Log runs while the folder is blocked, and it must not throw.
        DiagnosticService.Log("SESSION", "never throws");

        try
        {
            Assert.Equal(AppPaths.FallbackStartupErrorLog, path);
            Assert.Contains("cannot start", File.ReadAllText(path));
        }
        finally
        {
            // The fallback file is deleted here because its path may lie outside Home, which
            // Dispose removes.
            File.Delete(path);
        }
    }
}
