/*
 * Declares storage for sheets that failed checks. Table and column names arrive as strings, so
 * callers choose which error table a call touches. There is one upsert per exam type, and only the
 * subscription one also records the filled bubble count. The batch methods handle many sheets of
 * one exam and school in a single call.
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface IErrorRepository
{
    Task ClearErrorsAsync(string table, int examId, int schoolId);
    Task DeleteErrorByIdAsync(string table, string idColumn, int dbId);
    Task DeleteErrorByPathAsync(string table, string pathColumn, int examId, int schoolId, string filePath);
    Task<DataTable> GetErrorsByExamAsync(string table, int examId, int schoolId);
    Task UpsertTraditionalErrorAsync(int examId, int schoolId, string filePath, string studentId,
        string rollNo, string setCode, string remarks, string rawAnswersJson);
    Task UpsertTopicErrorAsync(int examId, int schoolId, string filePath, string studentId,
        string rollNo, string setCode, string remarks, string rawAnswersJson);
    Task UpsertSubscriptionErrorAsync(int examId, int schoolId, string filePath, string studentId,
        string rollNo, string setCode, string remarks, string rawAnswersJson, int totalBubbleFillup);
    Task UpsertErrorsBatchAsync(string table, int examId, int schoolId, List<StudentErrorBatchItem> errors);
    Task DeleteErrorsByPathBatchAsync(string table, string pathColumn, int examId, int schoolId, List<string> filePaths);
}
