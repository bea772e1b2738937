using Microsoft.Data.Sqlite;

// The program keeps its paths in static classes, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviTra.Tests;

/// <summary>
/// Gives each test its own per-user folder (on Linux the local application data folder follows
/// XDG_DATA_HOME) and LicenseService's own test-mode licence folder, so nothing touches the real
/// profile.
/// </summary>
public abstract class IsolatedTest : IDisposable
{
    protected string Home { get; } = Directory.CreateTempSubdirectory("fieldfindings-tests-").FullName;

    protected IsolatedTest()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("FIELDFINDINGS_LOCAL_TEST_MODE", "1");
        Environment.SetEnvironmentVariable("FIELDFINDINGS_LICENSE_ROOT", Path.Combine(Home, "Licensing"));
        Environment.SetEnvironmentVariable("FIELDFINDINGS_ACTIVATION_URL", null);
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Home, recursive: true);
    }
}
