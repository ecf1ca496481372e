using SelreLor.Desktop.Services;

// AppPaths is static, so tests that use a data folder run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreLor.Desktop.Tests;

/// <summary>Points the app's local application data at a fresh folder of its own.</summary>
public sealed class TestData : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "selrelor-tests", Guid.NewGuid().ToString("N"));

    public TestData(string? profile = null)
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppPaths.Initialize(profile);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch { }
    }
}
