/*
 * Keeps a queue of records to sync in the SyncQueue table, using Dapper. EnqueueSyncAsync adds a
 * row with IsSynced 0, GetPendingSyncsAsync returns every such row, and MarkAsSyncedAsync sets the
 * flag to 1. Rows move only from pending to done and are not deleted here. The static
 * SyncQueueRepository wraps these calls for synchronous callers, resolving the service once from
 * the app host.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using TORLANIX.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories;

public static class SyncQueueRepository
{
    private static ISyncQueueRepository? _service;
    private static ISyncQueueRepository Service => _service ??= App.AppHost.Services.GetRequiredService<ISyncQueueRepository>();

    public static void EnqueueSync(int recordId, string tableType, string actionType, string rowVersion)
    {
        Service.EnqueueSyncAsync(recordId, tableType, actionType, rowVersion).GetAwaiter().GetResult();
    }

    public static IEnumerable<SyncItem> GetPendingSyncs()
    {
        return Service.GetPendingSyncsAsync().GetAwaiter().GetResult();
    }

    public static void MarkAsSynced(int id)
    {
        Service.MarkAsSyncedAsync(id).GetAwaiter().GetResult();
    }
}

public class SyncQueueRepositoryService : ISyncQueueRepository
{
    private readonly IDatabaseService _databaseService;

    public SyncQueueRepositoryService(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    public async Task EnqueueSyncAsync(int recordId, string tableType, string actionType, string rowVersion)
    {
        // Each call opens and disposes its own connection. The cast requires CreateConnection to
        // return a SqliteConnection and throws InvalidCastException otherwise.
        using var conn = (SqliteConnection)_databaseService.CreateConnection();
        await conn.OpenAsync();
        
        var query = @"
                INSERT INTO SyncQueue (RecordId, TableType, ActionType, RowVersion, IsSynced)
                VALUES (@RecordId, @TableType, @ActionType, @RowVersion, 0)";
        
        // There is no duplicate check, so enqueuing the same record and action twice adds two
        // pending rows.
        await conn.ExecuteAsync(query, new { RecordId = recordId, TableType = tableType, ActionType = actionType, RowVersion = rowVersion });
    }

    public async Task<IEnumerable<SyncItem>> GetPendingSyncsAsync()
    {
        using var conn = (SqliteConnection)_databaseService.CreateConnection();
        await conn.OpenAsync();
        
        var query = "SELECT Id, RecordId, TableType, ActionType, RowVersion FROM SyncQueue WHERE IsSynced = 0";
        // Dapper maps the selected columns onto SyncItem by name. Each item carries Id, the queue
        // row key that MarkAsSyncedAsync expects, as well as RecordId.
        return await conn.QueryAsync<SyncItem>(query);
    }

    public async Task MarkAsSyncedAsync(int id)
    {
        using var conn = (SqliteConnection)_databaseService.CreateConnection();
        await conn.OpenAsync();
        
        var query = "UPDATE SyncQueue SET IsSynced = 1 WHERE Id = @Id";
        await conn.ExecuteAsync(query, new { Id = id });
    }
}
