/*
 * Lets static code reach the IApiService registered in the app's dependency-injection host by
 * forwarding every call to it.
 */
using System.Threading.Tasks;
using TORLANIX.Services;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Utils;

public static class ApiService
{
    private static IApiService? _service;

    /// <summary>
    /// Resolved on first use and then kept, so App.AppHost must already be built, and
    /// GetRequiredService throws if no IApiService is registered.
    /// </summary>
    private static IApiService Service => _service ??= App.AppHost.Services.GetRequiredService<IApiService>();

    public static Task<string> PostAsync(string url, object requestBody, bool useCache = true)
        => Service.PostAsync(url, requestBody, useCache);

    public static Task<string> GetAsync(string url, bool useCache = true)
        => Service.GetAsync(url, useCache);

    public static void ClearCache() => Service.ClearCache();
}
