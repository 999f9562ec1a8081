/*
 * Supplies the test setup. TempHome points HOME and XDG_DATA_HOME at a unique temp folder so the
 * database is created there. Services builds a provider with the same registrations the app uses.
 * Environment variables are process-wide, so the assembly attribute turns off parallel tests.
 * Tests declare the home before the provider, so the provider is disposed first; the home then
 * clears SQLite pools, restores the variables and deletes the folder.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TORLANIX.Config;
using TORLANIX.Data.Repositories;
using TORLANIX.Services;
using TORLANIX.ViewModels.Common;
using TORLANIX.ViewModels.Subscription;
using TORLANIX.ViewModels.Traditional;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TORLANIX.Tests;

/// <summary>Points the user's data folders at a fresh temp folder, so the program's database lives there.</summary>
public sealed class TempHome : IDisposable
{
    /// <summary>
    /// A "N"-format GUID gives each instance its own folder name, so no test sees another test's
    /// database.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "torlanix-tests", Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Field initializers run before the constructor body, so these hold the values from before the
    /// constructor overwrites them; Dispose puts them back.
    /// </summary>
    private readonly string? _home = Environment.GetEnvironmentVariable("HOME");
    private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public TempHome()
    {
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public string DbPath => Path.Combine(Root, "data", "PRIDAVIO", "Pridavio.db");

    /// <summary>
    /// Builds a standalone DatabaseService outside any provider, with the given password and the
    /// folder's current environment.
    /// </summary>
    public DatabaseService Database(string password = "test-key") =>
        new(Options.Create(new DatabaseSettingsOptions { Password = password }));

    /// <summary>The services and view models as App registers them, over this folder's database.</summary>
    public ServiceProvider Services(string localServerUrl = "http://127.0.0.1:9", string password = "test-key")
    {
        var services = new ServiceCollection();
        services.Configure<ApiSettingsOptions>(o => { o.LocalServerUrl = localServerUrl; o.OmrServiceApiKey = "test-api-key"; });
        services.Configure<DatabaseSettingsOptions>(o => o.Password = password);
        services.AddSingleton<DatabaseService>();
        // The interface resolves to the same singleton, so data seeded through DatabaseService is
        // what view models see through IDatabaseService.
        services.AddSingleton<IDatabaseService>(sp => sp.GetRequiredService<DatabaseService>());
        services.AddSingleton<IApiService, Services.ApiService>();
        services.AddSingleton<IAnswerRepository, AnswerRepositoryService>();
        services.AddSingleton<IErrorRepository, ErrorRepositoryService>();
        services.AddSingleton<IExamRepository, ExamRepositoryService>();
        services.AddSingleton<IResultRepository, ResultRepositoryService>();
        services.AddSingleton<ISettingsRepository, SettingsRepositoryService>();
        services.AddSingleton<ISyncQueueRepository, SyncQueueRepositoryService>();
        // View models are transient, so each request returns a new one, while the database and
        // repositories are shared within one provider.
        services.AddTransient<CheckInstituteViewModel>();
        services.AddTransient<TraditionalLoginViewModel>();
        services.AddTransient<SubscriptionCheckViewModel>();
        services.AddTransient<ViewModels.Traditional.ResultProcessViewModel>();
        services.AddTransient<TopicResultProcessViewModel>();
        services.AddTransient<ViewModels.Subscription.ResultProcessViewModel>();
        services.AddTransient<AcademicManagementViewModel>();
        services.AddTransient<ViewModels.Traditional.AnswerSheetViewModel>();
        services.AddTransient<ViewModels.Subscription.AnswerSheetViewModel>();
        services.AddTransient<ViewModels.Traditional.AddExamViewModel>();
        services.AddTransient<ViewModels.Subscription.AddExamViewModel>();
        services.AddTransient<TestOmrViewModel>();
        services.AddTransient<DropdownSettingsViewModel>();
        services.AddTransient<TraditionalStudentListViewModel>();
        return services.BuildServiceProvider();
    }

    public void Dispose()
    {
        // Clearing the pools stops pooled connections from keeping the database file open when the
        // folder is deleted below.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable("HOME", _home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        // Cleanup errors are ignored so a leftover file never fails a test.
        try { Directory.Delete(Root, true); } catch { }
    }
}
