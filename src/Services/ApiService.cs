/*
 * Wraps one HttpClient that sends an API key header on every request, running JSON POSTs and GETs
 * through a Polly retry and circuit-breaker pipeline. Successful response bodies are kept in an
 * in-memory cache for ten minutes. PostAsync and GetAsync share one cache dictionary and lock it
 * around each lookup, removal and store, while the network call runs outside the lock. ClearCache
 * empties the cache for both methods.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using TORLANIX.Config;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using System.Net;
using Polly.CircuitBreaker;

namespace TORLANIX.Services;

public class ApiService : IApiService
{
    private readonly HttpClient _httpClient = new();
    private readonly ResiliencePipeline<HttpResponseMessage> _resiliencePipeline;
    /// <summary>
    /// Maps a key to a response body and its local-time expiry; an expired entry is removed only
    /// when a lookup finds it.
    /// </summary>
    private readonly Dictionary<string, (string Response, DateTime Expiration)> _cache = new();
    private readonly TimeSpan DefaultCacheDuration = TimeSpan.FromMinutes(10);

    public ApiService(IOptions<ApiSettingsOptions> apiSettingsOptions)
    {
        _httpClient.DefaultRequestHeaders.ConnectionClose = false;
        _httpClient.DefaultRequestHeaders.Add("X-API-Key", apiSettingsOptions.Value.OmrServiceApiKey);

        // Retry is added first, so it wraps the breaker and each attempt passes through it. Two
        // retries mean at most three attempts, about 1 s then 2 s apart with jitter, on
        // HttpRequestException or a 5xx or 408 result.
        var retryStrategyOptions = new RetryStrategyOptions<HttpResponseMessage>
        {
            MaxRetryAttempts = 2,
            Delay = TimeSpan.FromSeconds(1),
            BackoffType = DelayBackoffType.Exponential,
            UseJitter = true,
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .Handle<HttpRequestException>()
                .HandleResult(res => (int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.RequestTimeout)
        };

        // Opens once at least 5 calls in a 30-second window show 60% or more handled failures,
        // e.g. 3 of 5; for the next 10 seconds calls are rejected with BrokenCircuitException.
        var circuitBreakerOptions = new CircuitBreakerStrategyOptions<HttpResponseMessage>
        {
            FailureRatio = 0.6,
            SamplingDuration = TimeSpan.FromSeconds(30),
            MinimumThroughput = 5,
            BreakDuration = TimeSpan.FromSeconds(10),
            ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                .Handle<HttpRequestException>()
                .HandleResult(res => (int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.RequestTimeout)
        };

        _resiliencePipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRetry(retryStrategyOptions)
            .AddCircuitBreaker(circuitBreakerOptions)
            .Build();
    }

    public async Task<string> PostAsync(string url, object requestBody, bool useCache = true)
    {
        var serializedBody = JsonConvert.SerializeObject(requestBody);
        // Identical JSON sent to the same URL maps to the same entry; GetAsync keys by the URL
        // alone.
        var cacheKey = url + "|" + serializedBody;

        if (useCache)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(cacheKey, out var cachedItem))
                {
                    if (DateTime.Now < cachedItem.Expiration)
                        return cachedItem.Response;
                    _cache.Remove(cacheKey);
                }
            }
        }
        try
        {
            using var content = new StringContent(serializedBody, System.Text.Encoding.UTF8, "application/json");
            var response = await _resiliencePipeline.ExecuteAsync(async ct =>
                await _httpClient.PostAsync(url, content, ct));

            // The body is returned for any status, but only a success with caching on is stored.
            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode && useCache)
            {
                lock (_cache)
                {
                    _cache[cacheKey] = (responseContent, DateTime.Now.Add(DefaultCacheDuration));
                }
            }

            return responseContent;
        }
        catch (BrokenCircuitException)
        {
            // Reached when the breaker rejects the call: a fresh content object is sent once
            // directly on the client, without retry or caching.
            using var fallbackContent = new StringContent(serializedBody, System.Text.Encoding.UTF8, "application/json");
            var fallbackResponse = await _httpClient.PostAsync(url, fallbackContent);
            return await fallbackResponse.Content.ReadAsStringAsync();
        }
    }

    public async Task<string> GetAsync(string url, bool useCache = true)
    {
        if (useCache)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(url, out var cachedItem))
                {
                    if (DateTime.Now < cachedItem.Expiration) return cachedItem.Response;
                    _cache.Remove(url);
                }
            }
        }

        try
        {
            var response = await _resiliencePipeline.ExecuteAsync(async ct =>
                await _httpClient.GetAsync(url, ct));

            var responseContent = await response.Content.ReadAsStringAsync();

            if (response.IsSuccessStatusCode && useCache)
            {
                lock (_cache)
                {
                    _cache[url] = (responseContent, DateTime.Now.Add(DefaultCacheDuration));
                }
            }

            return responseContent;
        }
        catch (BrokenCircuitException)
        {
            // Same fallback as PostAsync: one direct GET whose body is returned uncached.
            var failResponse = await _httpClient.GetAsync(url);
            return await failResponse.Content.ReadAsStringAsync();
        }
    }

    public void ClearCache()
    {
        // Locks like the readers, so clearing cannot interleave with a lookup or store.
        lock (_cache) { _cache.Clear(); }
    }
}
