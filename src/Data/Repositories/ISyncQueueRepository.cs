/*
 * Declares a queue of records awaiting sync: add an entry, list pending ones, mark one done.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface ISyncQueueRepository
{
    Task EnqueueSyncAsync(int recordId, string tableType, string actionType, string rowVersion);
    Task<IEnumerable<SyncItem>> GetPendingSyncsAsync();
    Task MarkAsSyncedAsync(int id);
}
