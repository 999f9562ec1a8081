/*
 * Declares POST and GET calls returning response text, each optionally cached, plus clearing that
 * cache.
 */
using System.Threading.Tasks;

namespace TORLANIX.Services;

public interface IApiService
{
    Task<string> PostAsync(string url, object requestBody, bool useCache = true);
    Task<string> GetAsync(string url, bool useCache = true);
    void ClearCache();
}
