/*
 * Keeps app settings as text rows in the AppSettings table, one row per key.
 * SettingsRepositoryService builds each key from a setting name plus school id and exam type, or
 * from the type alone for the processed count. Reads fall back to a fixed default when the row is
 * missing or does not parse. SettingsRepository wraps the service for synchronous callers and
 * blocks on each async call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using TORLANIX.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories;

public static class SettingsRepository
{
    private static ISettingsRepository? _service;
    /// <summary>
    /// The service is resolved on first access and then cached in _service. App.AppHost must
    /// therefore be built before any method here runs; a missing registration throws from
    /// GetRequiredService.
    /// </summary>
    private static ISettingsRepository Service => _service ??= App.AppHost.Services.GetRequiredService<ISettingsRepository>();

    public static int GetOmrThreshold(int schoolId, string examType)
    {
        // GetAwaiter().GetResult() blocks until the task ends and rethrows its exception directly,
        // rather than wrapped in an AggregateException.
        return Service.GetOmrThresholdAsync(schoolId, examType).GetAwaiter().GetResult();
    }

    public static void SetOmrThreshold(int schoolId, string examType, int value)
    {
        Service.SetOmrThresholdAsync(schoolId, examType, value).GetAwaiter().GetResult();
    }

    public static int GetProcessedOmrCount(string type)
    {
        return Service.GetProcessedOmrCountAsync(type).GetAwaiter().GetResult();
    }

    public static void IncrementProcessedOmrCount(string type, int count)
    {
        Service.IncrementProcessedOmrCountAsync(type, count).GetAwaiter().GetResult();
    }

    public static bool GetAllowMultipleFills(int schoolId, string examType)
    {
        return Service.GetAllowMultipleFillsAsync(schoolId, examType).GetAwaiter().GetResult();
    }

    public static void SetAllowMultipleFills(int schoolId, string examType, bool value)
    {
        Service.SetAllowMultipleFillsAsync(schoolId, examType, value).GetAwaiter().GetResult();
    }

    public static string GetMultipleFillsBehavior(int schoolId, string examType)
    {
        return Service.GetMultipleFillsBehaviorAsync(schoolId, examType).GetAwaiter().GetResult();
    }

    public static void SetMultipleFillsBehavior(int schoolId, string examType, string value)
    {
        Service.SetMultipleFillsBehaviorAsync(schoolId, examType, value).GetAwaiter().GetResult();
    }
}

public class SettingsRepositoryService : ISettingsRepository
{
    private readonly IDatabaseService _databaseService;

    public SettingsRepositoryService(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task<int> GetOmrThresholdAsync(int schoolId, string examType)
    {
        // For school 12 and exam type "Topic" the key is "OmrThreshold_12_Topic", so each school
        // and type pair keeps its own row.
        var key = $"OmrThreshold_{schoolId}_{examType}";
        var val = await _databaseService.ExecuteScalarAsync(
            "SELECT SettingValue FROM AppSettings WHERE SettingKey = @Key",
            new List<SqliteParameter> { new SqliteParameter("@Key", key) });
            
        // A missing row and text that int.TryParse rejects both yield 40, so callers cannot tell a
        // stored 40 from no setting.
        if (val != null && int.TryParse(val.ToString(), out int result))
            return result;
            
        return 40; // Default threshold
    }

    public async Task SetOmrThresholdAsync(int schoolId, string examType, int value)
    {
        var key = $"OmrThreshold_{schoolId}_{examType}";
        // INSERT OR REPLACE overwrites an existing row only when SettingKey has a unique or
        // primary key constraint in AppSettings. Every setter here relies on that to act as an
        // upsert.
        await _databaseService.ExecuteNonQueryAsync(
            "INSERT OR REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)",
            new List<SqliteParameter>
            {
                new SqliteParameter("@Key", key),
                new SqliteParameter("@Value", value.ToString())
            });
    }

    public async Task<int> GetProcessedOmrCountAsync(string type)
    {
        var key = $"ProcessedOmrCount_{type}";
        var val = await _databaseService.ExecuteScalarAsync(
            "SELECT SettingValue FROM AppSettings WHERE SettingKey = @Key",
            new List<SqliteParameter> { new SqliteParameter("@Key", key) });
            
        if (val != null && int.TryParse(val.ToString(), out int result))
            return result;
            
        return 0;
    }

    public async Task IncrementProcessedOmrCountAsync(string type, int count)
    {
        var key = $"ProcessedOmrCount_{type}";
        // This reads and then writes in two separate statements. With "5" stored and count 3 the
        // row becomes "8"; with no row the count starts from 0.
        var current = await GetProcessedOmrCountAsync(type);
        var updated = current + count;

        await _databaseService.ExecuteNonQueryAsync(
            "INSERT OR REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)",
            new List<SqliteParameter>
            {
                new SqliteParameter("@Key", key),
                new SqliteParameter("@Value", updated.ToString())
            });
    }

    public async Task<bool> GetAllowMultipleFillsAsync(int schoolId, string examType)
    {
        var key = $"AllowMultipleFills_{schoolId}_{examType}";
        var val = await _databaseService.ExecuteScalarAsync(
            "SELECT SettingValue FROM AppSettings WHERE SettingKey = @Key",
            new List<SqliteParameter> { new SqliteParameter("@Key", key) });
            
        // The setter stores bool.ToString() text, "True" or "False", which bool.TryParse accepts
        // regardless of case. Anything else, or no row, reads as false.
        if (val != null && bool.TryParse(val.ToString(), out bool result))
            return result;
            
        return false; // Default to false
    }

    public async Task SetAllowMultipleFillsAsync(int schoolId, string examType, bool value)
    {
        var key = $"AllowMultipleFills_{schoolId}_{examType}";
        await _databaseService.ExecuteNonQueryAsync(
            "INSERT OR REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)",
            new List<SqliteParameter>
            {
                new SqliteParameter("@Key", key),
                new SqliteParameter("@Value", value.ToString())
            });
    }

    public async Task<string> GetMultipleFillsBehaviorAsync(int schoolId, string examType)
    {
        var key = $"MultipleFillsBehavior_{schoolId}_{examType}";
        var val = await _databaseService.ExecuteScalarAsync(
            "SELECT SettingValue FROM AppSettings WHERE SettingKey = @Key",
            new List<SqliteParameter> { new SqliteParameter("@Key", key) });
            
        // A stored non-blank value is returned as is, without checking it against the two names
        // below.
        if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
            return val.ToString()!;
            
        // With no behavior saved, the AllowMultipleFills flag decides: true gives
        // "ShowInCorrection", while false or unset gives "IgnoreIncorrect".
        var allow = await GetAllowMultipleFillsAsync(schoolId, examType);
        return allow ? "ShowInCorrection" : "IgnoreIncorrect";
    }

    public async Task SetMultipleFillsBehaviorAsync(int schoolId, string examType, string value)
    {
        var key = $"MultipleFillsBehavior_{schoolId}_{examType}";
        
        // The value is written as given, so saving a blank string makes the getter fall back to
        // the AllowMultipleFills flag again. This setter leaves that flag unchanged.
        await _databaseService.ExecuteNonQueryAsync(
            "INSERT OR REPLACE INTO AppSettings (SettingKey, SettingValue) VALUES (@Key, @Value)",
            new List<SqliteParameter>
            {
                new SqliteParameter("@Key", key),
                new SqliteParameter("@Value", value)
            });
    }
}
