/*
 * Boots the WPF application. Before anything else it rewrites plaintext secrets in
 * appsettings.json into protected form. It then sets up a daily rolling Serilog file log and
 * builds a generic host that binds option classes (unprotecting their secrets after binding),
 * registers repositories as singletons and registers view models and windows as transients. At
 * startup it selects the SQLite provider, starts the host, installs global exception logging,
 * loads an embedded OMR license and shows the institute check window from the container, while an
 * update check runs in the background. On exit it stops and disposes the host and flushes the log.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using Aspose.OMR;
using TORLANIX.Config;
using TORLANIX.Data.Constants;
using TORLANIX.Data.Repositories;
using TORLANIX.Infrastructure.Security;
using TORLANIX.Utils;
using TORLANIX.Services;
using TORLANIX.ViewModels.Common;
using TORLANIX.ViewModels.Subscription;
using TORLANIX.ViewModels.Traditional;
using TORLANIX.Views;
using TORLANIX.Views.Common;
using TORLANIX.Views.Subscription;
using TORLANIX.Views.Subscription.Settings;
using TORLANIX.Views.Traditional;
using SQLitePCL;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Events;

namespace TORLANIX
{
    public partial class App : Application
    {
        /// <summary>
        /// Built once in the constructor and stopped and disposed in OnExit; it stays null only if
        /// the constructor failed before Build.
        /// </summary>
        public static IHost? AppHost { get; private set; }

        /// <summary>
        /// The steps run in order: first protect the secrets file, then set up logging, then build
        /// the host.
        /// </summary>
        public App()
        {
            // Runs before the host is built, because the host's configuration reads
            // appsettings.json during Build. The options therefore see the protected values, which
            // the PostConfigure steps below turn back into plain values.
            EncryptAppSettingsSecretsIfPlaintext();

            // 1. Setup Logging
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.Async(w => w.File(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIDAVIO", "Logs", "log_.txt"),
                    outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz}] [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31))
                .CreateLogger();

            // 2. Setup Dependency Injection
            AppHost = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureAppConfiguration((context, config) =>
                {
                    // The file is required, so a missing appsettings.json makes Build throw. The
                    // protection step returns early in that case and never creates the file.
                    config.SetBasePath(AppContext.BaseDirectory)
                          .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);
                })
                .ConfigureServices((hostContext, services) =>
                {
                    // OMR Service Base URL
                    var omrServiceUrlFromConfig = hostContext.Configuration["ApiSettings:OmrServiceUrl"]?.Trim();
                    // A blank or missing setting leaves OmrServiceBase at whatever value it
                    // already had. A trimmed value is stored with every trailing slash removed, so
                    // "svc/" and "svc//" both become "svc".
                    if (!string.IsNullOrEmpty(omrServiceUrlFromConfig))
                    {
                        ApiEndpoints.OmrServiceBase = omrServiceUrlFromConfig.TrimEnd('/');
                    }

                    // Configuration Options
                    services.Configure<ApiSettingsOptions>(hostContext.Configuration.GetSection("ApiSettings"));
                    // PostConfigure runs after the section is bound, when the options are first
                    // resolved. It sets OmrServiceBase again, so the bound options value wins over
                    // the raw read above, and a blank value restores DefaultOmrServiceBase.
                    services.PostConfigure<ApiSettingsOptions>(options =>
                    {
                        // Secrets stay protected in the file and in configuration. Only the bound
                        // options object holds the unprotected values.
                        options.PrilevexApiSecret = DataProtectionHelper.Unprotect(options.PrilevexApiSecret);
                        options.OmrServiceApiKey = DataProtectionHelper.Unprotect(options.OmrServiceApiKey);
                        if (!string.IsNullOrWhiteSpace(options.OmrServiceUrl))
                            ApiEndpoints.OmrServiceBase = options.OmrServiceUrl.Trim().TrimEnd('/');
                        else
                            ApiEndpoints.OmrServiceBase = ApiEndpoints.DefaultOmrServiceBase;
                    });

                    services.Configure<DatabaseSettingsOptions>(hostContext.Configuration.GetSection("DatabaseSettings"));
                    // Same pattern as ApiSettings: the password is bound in protected form and
                    // replaced with its unprotected value after binding.
                    services.PostConfigure<DatabaseSettingsOptions>(options =>
                    {
                        options.Password = DataProtectionHelper.Unprotect(options.Password);
                    });

                    // Infrastructure/Core Repositories & Services
                    services.AddSingleton<DatabaseService>();
                    // Resolving the interface through a factory returns the same DatabaseService
                    // singleton. Registering the interface with its own type mapping would create
                    // a second, separate instance.
                    services.AddSingleton<IDatabaseService>(sp => sp.GetRequiredService<DatabaseService>());
                    services.AddSingleton<IApiService, Services.ApiService>();
                    services.AddSingleton<IAnswerRepository, AnswerRepositoryService>();
                    services.AddSingleton<IErrorRepository, ErrorRepositoryService>();
                    services.AddSingleton<IExamRepository, ExamRepositoryService>();
                    services.AddSingleton<IResultRepository, ResultRepositoryService>();
                    services.AddSingleton<ISettingsRepository, SettingsRepositoryService>();
                    services.AddSingleton<ISyncQueueRepository, SyncQueueRepositoryService>();

                    // ViewModels
                    services.AddTransient<CheckInstituteViewModel>();

                    services.AddTransient<TraditionalLoginViewModel>();
                    services.AddTransient<SubscriptionCheckViewModel>();
                    // Traditional and Subscription both define classes with these short names, so
                    // each pair is registered by its namespace-qualified name.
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

                    // Views
                    services.AddTransient<CheckInstituteWindow>();

                    // Windows and pages are transient, so every GetRequiredService call builds a
                    // new instance with freshly resolved transient view models.
                    services.AddTransient<Views.Traditional.Core.TraditionalLoginWindow>();

                    services.AddTransient<Views.Subscription.Core.SubscriptionCheckWindow>();
                    services.AddTransient<AcademicManagementPage>();
                    services.AddTransient<Views.Traditional.AnswerSheet.AnswerSheetPage>();
                    services.AddTransient<Views.Subscription.AnswerSheet.AnswerSheetPage>();
                    services.AddTransient<Views.Traditional.ExamManagement.AddExamPage>();
                    services.AddTransient<Views.Subscription.ExamManagement.AddExamPage>();
                    services.AddTransient<Views.Traditional.TestOmr.TestOmrPage>();
                    services.AddTransient<Views.Traditional.Settings.DropdownSettingsPage>();
                    services.AddTransient<Views.Traditional.StudentManagement.TraditionalStudentListPage>();
                })
                .Build();
        }

        /// <summary>
        /// Reads appsettings.json and encrypts any plain-text secrets using DPAPI.
        /// Secrets already carrying the "DPAPI:" prefix are left untouched.
        /// </summary>
        private static void EncryptAppSettingsSecretsIfPlaintext()
        {
            // Any failure here (unreadable file, invalid JSON, a protection error) is swallowed,
            // and the host later reads the file unchanged.
            try
            {
                var appSettingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                if (!File.Exists(appSettingsPath)) return;

                var json = File.ReadAllText(appSettingsPath);
                var root = JObject.Parse(json);
                // The file is rewritten only when at least one value changed, so a run where
                // everything is already protected never touches the file.
                bool modified = false;

                // ApiSettings secrets
                var apiSection = root["ApiSettings"] as JObject;
                if (apiSection != null)
                {
                    // A key that is missing or has an empty value is skipped. Each non-empty value
                    // is stored as a string, because ToString turns the token into text before it
                    // is protected.
                    foreach (var key in new[] { "PrilevexApiSecret", "OmrServiceApiKey" })
                    {
                        var token = apiSection[key];
                        if (token == null) continue;
                        var val = token.ToString();
                        if (!string.IsNullOrEmpty(val) && !val.StartsWith("DPAPI:", StringComparison.Ordinal))
                        {
                            apiSection[key] = DataProtectionHelper.Protect(val);
                            modified = true;
                        }
                    }
                }

                // DatabaseSettings password
                var dbSection = root["DatabaseSettings"] as JObject;
                if (dbSection != null)
                {
                    var pwdToken = dbSection["Password"];
                    if (pwdToken != null)
                    {
                        var val = pwdToken.ToString();
                        if (!string.IsNullOrEmpty(val) && !val.StartsWith("DPAPI:", StringComparison.Ordinal))
                        {
                            dbSection["Password"] = DataProtectionHelper.Protect(val);
                            modified = true;
                        }
                    }
                }

                // The whole JObject is written back indented, so other sections are kept but the
                // original formatting is replaced.
                if (modified)
                {
                    File.WriteAllText(appSettingsPath, root.ToString(Formatting.Indented));
                }
            }
            catch (Exception)
            {
                // Silently ignore — encryption is best-effort.
            }
        }

        /// <summary>
        /// async void lets the host start without blocking. The code after the await, including
        /// showing the first window, resumes on the UI thread.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // The sqlite3mc provider is chosen here, before the host starts, so database services
            // created later use it.
            raw.SetProvider(new SQLite3Provider_sqlite3mc());
            Batteries_V2.Init();

            // The |= keeps any protocols already enabled and adds TLS 1.2 and 1.3. If the runtime
            // rejects this, the error is logged and startup continues.
            try
            {
                // Enforce TLS 1.2 and 1.3 for external REST API communication security
                System.Net.ServicePointManager.SecurityProtocol |=
                    System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Failed to set SecurityProtocol");
            }

            if (AppHost is not null)
                await AppHost.StartAsync();

            // The global handlers are attached only after the host has started.
            base.OnStartup(e);

            // Global Exception Handling
            this.DispatcherUnhandledException += (s, args) =>
            {
                // Handled = true keeps the application running after a UI-thread exception, once
                // the user has seen the message box.
                Logger.LogError(args.Exception, "Dispatcher Unhandled Exception");
                MessageBox.Show($"An unexpected error occurred: {args.Exception.Message}\n\nPlease contact support with log files.", "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };

            // This handler only logs. An exception that reaches this point, on a non-UI thread,
            // still ends the process.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                var ex = args.ExceptionObject as Exception;
                if (ex != null) Logger.LogError(ex, "AppDomain Unhandled Exception");

            };

            // The process ends when its last open window closes, so the check window can open
            // another window and then close itself without exiting.
            this.ShutdownMode = ShutdownMode.OnLastWindowClose;
            LoadLicense();

            // The check window comes from the container, so its constructor dependencies are
            // injected.
            var checkWindow = AppHost.Services.GetRequiredService<CheckInstituteWindow>();
            checkWindow.Show();

            // Fire and forget an async update check in the background
            _ = CheckForUpdatesAsync(checkWindow);
        }

        /// <summary>
        /// OnExit is synchronous, so the host stop is awaited by blocking, with a five-second
        /// limit.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (AppHost is not null)
            {
                using (AppHost)
                {
                    // The using disposes the host after StopAsync returns or times out.
                    AppHost.StopAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();
                }
            }
            // Flushed last so the async file sink writes the events logged while the host was
            // stopping.
            Log.CloseAndFlush();
            base.OnExit(e);
        }

        /// <summary>
        /// Returns true only when a newer version was found and its dialog was shown. Every failure
        /// is caught and logged, so the discarded task in OnStartup never carries an exception.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> CheckForUpdatesAsync(Window owner)
        {
            Logger.Log("Starting automated update check...");
            try
            {
                const string manifestUrl = AppConstants.Update.ManifestUrl;

                if (!manifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.Security.SecurityException("Update manifest URL must use a secure HTTPS scheme.");
                }

                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);

                // GetStringAsync throws on a non-success status. The 10-second timeout throws
                // TaskCanceledException. Both end in the catch below.
                var responseJson = await client.GetStringAsync(manifestUrl);

                var manifest = JsonConvert.DeserializeObject<UpdateManifest>(responseJson);
                if (manifest != null && IsNewerVersion(manifest.Version, AppConstants.Update.CurrentVersion))
                {
                    var updateUrl = manifest.Url;

                    // A URL that does not start with http is joined to the manifest's folder. For
                    // a manifest at .../updates/manifest.json and Url "setup.exe", the result is
                    // .../updates/setup.exe.
                    if (!updateUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // Relative path handling
                        updateUrl = manifestUrl.Substring(0, manifestUrl.LastIndexOf('/') + 1) + updateUrl;
                    }

                    if (!updateUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.Security.SecurityException("Update download URL must use a secure HTTPS scheme.");
                    }

                    Logger.Log($"New update version {manifest.Version} found. Prompting user to update.");
                    var updateWin = new UpdateWindow(manifest.Version, updateUrl)
                    {
                        Owner = owner
                    };
                    // ShowDialog blocks this method until the dialog closes. Because the check
                    // window is the owner, the dialog stays in front of it.
                    updateWin.ShowDialog();
                    return true;
                }
                else
                {
                    Logger.Log("Application is up-to-date.");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Update check failed");
            }
            return false;
        }

        /// <summary>
        /// Compares the parts numerically rather than as text. "1.2.10" vs "1.2.9" gives true,
        /// where a string comparison would say false. Input that Version cannot parse, such as
        /// "v1.2" or a lone "2", gives false.
        /// </summary>
        private bool IsNewerVersion(string serverVersion, string localVersion)
        {
            try
            {
                var serverVer = new Version(serverVersion);
                var localVer = new Version(localVersion);
                return serverVer > localVer;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shape of the JSON the update server returns. Properties missing from the response keep
        /// their "" defaults.
        /// </summary>
        private class UpdateManifest
        {
            public string Version { get; set; } = "";
            public string Url { get; set; } = "";
            public bool IsCritical { get; set; }
        }

        /// <summary>
        /// The resource name is the root namespace, the license folder and the file name, joined by
        /// dots. If no such resource exists, the stream is null and no license is set. Any error
        /// from SetLicense is swallowed, and startup continues.
        /// </summary>
        private static void LoadLicense()
        {
            try
            {
                var assembly = typeof(App).Assembly;

                // Resource path: TORLANIX + license + Aspose.OMR.NET.lic.xml
                var resourceName = $"TORLANIX.license.Aspose.OMR.NET.lic.xml";

                using var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream != null)
                {
                    var license = new Aspose.OMR.License();
                    license.SetLicense(stream);
                }
            }
            catch
            {
            }
        }
    }
}
