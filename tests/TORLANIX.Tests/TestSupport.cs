using Microsoft.Extensions.Options;
using TORLANIX.Config;
using TORLANIX.Services;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TORLANIX.Tests;

/// <summary>Points the user's data folders at a fresh temp folder, so the program's database lives there.</summary>
public sealed class TempHome : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "torlanix-tests", Guid.NewGuid().ToString("N"));

    public TempHome()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public string DbPath => Path.Combine(Root, "data", "PRIDAVIO", "Pridavio.db");

    public DatabaseService Database(string password = "test-key") =>
        new(Options.Create(new DatabaseSettingsOptions { Password = password }));

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, true); } catch { }
    }
}
