/*
 * Declares the local SQLite access layer: a database path, connections, initialization, and query
 * helpers that take SqliteParameter lists. Most members come in both blocking and async forms. It
 * also covers looking up or creating master ids, checking that all of an exam's set codes exist,
 * and storing the active template per school for subscription and traditional exams. The
 * repositories above cast CreateConnection's IDbConnection to SqliteConnection.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace TORLANIX.Services;

public interface IDatabaseService
{
    string DatabasePath { get; }
    IDbConnection CreateConnection();
    void InitializeDatabase();
    DataTable ExecuteQuery(string query, IEnumerable<SqliteParameter>? parameters = null);
    int ExecuteNonQuery(string query, IEnumerable<SqliteParameter>? parameters = null);
    object? ExecuteScalar(string query, IEnumerable<SqliteParameter>? parameters = null);
    Task<DataTable> ExecuteQueryAsync(string query, IEnumerable<SqliteParameter>? parameters = null);
    Task<int> ExecuteNonQueryAsync(string query, IEnumerable<SqliteParameter>? parameters = null);
    Task<object?> ExecuteScalarAsync(string query, IEnumerable<SqliteParameter>? parameters = null);
    int GetOrCreateMasterId(string table, string columnName, string name, int schoolId);
    Task<int> GetOrCreateMasterIdAsync(string table, string columnName, string name, int schoolId);
    bool CheckAllSetCodesExist(int examId, int schoolId);
    Task<bool> CheckAllSetCodesExistAsync(int examId, int schoolId);
    void SetSubscriptionTemplate(int schoolId, string templateName);
    void SetTraditionalTemplate(int schoolId, string templateName);
    Task SetSubscriptionTemplateAsync(int schoolId, string templateName);
    Task SetTraditionalTemplateAsync(int schoolId, string templateName);
}
