/*
 * Gives synchronous static access to IErrorRepository, which clears, upserts, lists and deletes
 * scan error records kept per exam and school. Each method passes its arguments to the async
 * service and blocks until that call finishes, so the service's exceptions reach the caller
 * unwrapped.
 */
using System.Data;
using Dapper;
using TORLANIX.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories
{
    public static class ErrorRepository
    {
        private static IErrorRepository _service = null!;
        /// <summary>
        /// Looked up from App.AppHost on first use and reused after that; the host must be built
        /// before any call here.
        /// </summary>
        private static IErrorRepository Service => _service ??= App.AppHost.Services.GetRequiredService<IErrorRepository>();

        /// <summary>
        /// The table name chooses which error table is cleared and is passed on to the service
        /// unchanged.
        /// </summary>
        public static void ClearErrors(string table, int examId, int schoolId)
        {
            Service.ClearErrorsAsync(table, examId, schoolId).GetAwaiter().GetResult();
        }

        public static void UpsertTraditionalError(int examId, int schoolId, string filePath, string? studentId, string? rollNo, string? setCode, string remarks, string rawAnswersJson)
        {
            Service.UpsertTraditionalErrorAsync(examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson).GetAwaiter().GetResult();
        }

        public static void UpsertTopicError(int examId, int schoolId, string filePath, string? studentId, string? rollNo, string? setCode, string remarks, string rawAnswersJson)
        {
            Service.UpsertTopicErrorAsync(examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Takes the same arguments as the other upserts, plus the count of filled bubbles.
        /// </summary>
        public static void UpsertSubscriptionError(int examId, int schoolId, string filePath, string? studentId, string? rollNo, string? setCode, string remarks, string rawAnswersJson, int totalBubbleFillup)
        {
            Service.UpsertSubscriptionErrorAsync(examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson, totalBubbleFillup).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the service's rows for one exam and school as a DataTable.
        /// </summary>
        public static DataTable GetErrorsByExam(string table, int examId, int schoolId)
        {
            return Service.GetErrorsByExamAsync(table, examId, schoolId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Removes one row; the caller names both the table and its key column.
        /// </summary>
        public static void DeleteErrorById(string table, string idColumn, int dbId)
        {
            Service.DeleteErrorByIdAsync(table, idColumn, dbId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Deletes by file path within one exam and school, for callers that hold the scanned file
        /// rather than the database id.
        /// </summary>
        public static void DeleteErrorByPath(string table, string pathColumn, int examId, int schoolId, string filePath)
        {
            Service.DeleteErrorByPathAsync(table, pathColumn, examId, schoolId, filePath).GetAwaiter().GetResult();
        }
    }
}
