/*
 * Reads, writes and deletes per-student error rows in SQLite error tables through Dapper, with
 * every row scoped by exam id and school id. Each public method opens its own connection from the
 * injected database service and disposes it before returning, so calls share no state except the
 * database itself. The three single-row upserts and the single-path delete all pass through the
 * batch methods, so the update-or-insert rule and the path-list delete each live in one place.
 * Table and column names are written into the SQL text, while every value is sent as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using TORLANIX.Services;
using TableNames = TORLANIX.Data.Constants.AppConstants.TableNames;

namespace TORLANIX.Data.Repositories
{
    /// <summary>
    /// The table name passed to each method chooses which error table is used, and the two column
    /// helpers adapt the SQL to that table's columns.
    /// </summary>
    public class ErrorRepositoryService : IErrorRepository
    {
        /// <summary>
        /// Every method casts this service's connection to SqliteConnection, so a service that
        /// returns any other connection type makes each call throw InvalidCastException.
        /// </summary>
        private readonly IDatabaseService _databaseService;

        public ErrorRepositoryService(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// StudentResultError keys its rows by FilePath and keeps its text in Remarks. Every other
        /// table name gets ImagePath and ErrorDetail, which are the columns of
        /// TopicStudentResultError and SubscriptionStudentResultError.
        /// </summary>
        private static string PathColumn(string table) => table == TableNames.StudentResultError ? "FilePath" : "ImagePath";
        private static string RemarksColumn(string table) => table == TableNames.StudentResultError ? "Remarks" : "ErrorDetail";

        /// <summary>
        /// Removes every error row of one exam in one school, whatever its path. Rows of other
        /// exams or schools are left alone.
        /// </summary>
        public async System.Threading.Tasks.Task ClearErrorsAsync(string table, int examId, int schoolId)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            await connection.ExecuteAsync($"DELETE FROM {table} WHERE ExamId = @ExamId AND SchoolId = @SchoolId",
                new { ExamId = examId, SchoolId = schoolId });
        }

        /// <summary>
        /// idColumn is the table's key column as the caller names it: Id for StudentResultError and
        /// DbId for the other two in the tests. An id with no row deletes nothing and raises no
        /// error.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteErrorByIdAsync(string table, string idColumn, int dbId)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            await connection.ExecuteAsync($"DELETE FROM {table} WHERE {idColumn} = @Id", new { Id = dbId });
        }

        /// <summary>
        /// This uses the caller's pathColumn instead of PathColumn, so the caller must pass the
        /// path column that matches the table.
        /// </summary>
        public System.Threading.Tasks.Task DeleteErrorByPathAsync(string table, string pathColumn, int examId, int schoolId, string filePath)
        {
            return DeleteErrorsByPathBatchAsync(table, pathColumn, examId, schoolId, new List<string> { filePath });
        }

        public async System.Threading.Tasks.Task<DataTable> GetErrorsByExamAsync(string table, int examId, int schoolId)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            using var reader = await connection.ExecuteReaderAsync($"SELECT * FROM {table} WHERE ExamId = @ExamId AND SchoolId = @SchoolId",
                new { ExamId = examId, SchoolId = schoolId });
            // DataTable.Load reads every row before the reader and connection are disposed, so the
            // returned table stays usable after the connection closes. Integer columns come back
            // as Int64.
            var dt = new DataTable();
            dt.Load(reader);
            return dt;
        }

        /// <summary>
        /// The 0 passed here for TotalBubbleFillup, in both the traditional and topic wrappers, is
        /// never stored, because only the subscription table gets that column in the SQL.
        /// </summary>
        public System.Threading.Tasks.Task UpsertTraditionalErrorAsync(int examId, int schoolId, string filePath, string studentId,
            string rollNo, string setCode, string remarks, string rawAnswersJson)
            => UpsertOneAsync(TableNames.StudentResultError, examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson, 0);

        public System.Threading.Tasks.Task UpsertTopicErrorAsync(int examId, int schoolId, string filePath, string studentId,
            string rollNo, string setCode, string remarks, string rawAnswersJson)
            => UpsertOneAsync(TableNames.TopicStudentResultError, examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson, 0);

        public System.Threading.Tasks.Task UpsertSubscriptionErrorAsync(int examId, int schoolId, string filePath, string studentId,
            string rollNo, string setCode, string remarks, string rawAnswersJson, int totalBubbleFillup)
            => UpsertOneAsync(TableNames.SubscriptionStudentResultError, examId, schoolId, filePath, studentId, rollNo, setCode, remarks, rawAnswersJson, totalBubbleFillup);

        private System.Threading.Tasks.Task UpsertOneAsync(string table, int examId, int schoolId, string filePath, string studentId,
            string rollNo, string setCode, string remarks, string rawAnswersJson, int totalBubbleFillup)
        {
            // A null StudentId, RollNo or SetCode becomes an empty string, while a null remarks or
            // raw-answers value is passed on unchanged. The single item then goes through the
            // batch path in its own transaction.
            return UpsertErrorsBatchAsync(table, examId, schoolId, new List<StudentErrorBatchItem> { new StudentErrorBatchItem
            {
                FilePath = filePath, StudentId = studentId ?? "", RollNo = rollNo ?? "", SetCode = setCode ?? "", Remarks = remarks,
                RawAnswersJson = rawAnswersJson, TotalBubbleFillup = totalBubbleFillup
            } });
        }

        /// <summary>
        /// This is an update-then-insert keyed on exam, school and path. Example: a first batch
        /// holding one.png and two.png finds no rows, so both updates touch 0 rows and both items
        /// are inserted. A later batch holding one.png updates that row in place, and the table
        /// still has two rows. Two items with the same path in one batch end as one row holding the
        /// later item's values.
        /// </summary>
        public async System.Threading.Tasks.Task UpsertErrorsBatchAsync(string table, int examId, int schoolId, List<StudentErrorBatchItem> errors)
        {
            string pathCol = PathColumn(table);
            string remarksCol = RemarksColumn(table);
            // TotalBubbleFillup is written only when table is exactly the subscription error
            // table. For any other table it is left out of both statements.
            bool withFillup = table == TableNames.SubscriptionStudentResultError;
            string fillupSet = withFillup ? ", TotalBubbleFillup = @TotalBubbleFillup" : "";

            // Status is set back to ERROR on every update, so a row whose status was changed
            // elsewhere becomes ERROR again when its path is upserted.
            string updateSql = $@"UPDATE {table} SET StudentId = @StudentId, RollNo = @RollNo, SetCode = @SetCode, {remarksCol} = @Remarks,
                                  RawAnswers = @RawAnswers, Status = 'ERROR', HasWarning = @HasWarning, WarningDetails = @WarningDetails{fillupSet}
                                  WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {pathCol} = @FilePath";
            string insertSql = $@"INSERT INTO {table} (ExamId, SchoolId, {pathCol}, StudentId, RollNo, SetCode, {remarksCol}, RawAnswers, Status, HasWarning, WarningDetails{(withFillup ? ", TotalBubbleFillup" : "")})
                                  VALUES (@ExamId, @SchoolId, @FilePath, @StudentId, @RollNo, @SetCode, @Remarks, @RawAnswers, 'ERROR', @HasWarning, @WarningDetails{(withFillup ? ", @TotalBubbleFillup" : "")})";

            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            // All items share one transaction. If any statement throws, every update and insert of
            // this batch is rolled back and the exception is rethrown. An empty list commits an
            // empty transaction.
            using var transaction = connection.BeginTransaction();
            try
            {
                foreach (var item in errors)
                {
                    var p = new
                    {
                        ExamId = examId, SchoolId = schoolId, item.FilePath, item.StudentId, item.RollNo, item.SetCode, item.Remarks,
                        RawAnswers = item.RawAnswersJson, item.HasWarning, item.WarningDetails, item.TotalBubbleFillup
                    };
                    // ExecuteAsync returns the number of rows it changed. A result of 0 means no
                    // row exists yet for this exam, school and path, so the insert runs.
                    if (await connection.ExecuteAsync(updateSql, p, transaction) == 0)
                        await connection.ExecuteAsync(insertSql, p, transaction);
                }
                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        public async System.Threading.Tasks.Task DeleteErrorsByPathBatchAsync(string table, string pathColumn, int examId, int schoolId, List<string> filePaths)
        {
            // A null or empty list returns before a connection is opened, so no IN clause is ever
            // built from an empty list.
            if (filePaths == null || filePaths.Count == 0) return;
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            // Dapper expands IN @Paths into one parameter per list element. Paths that have no
            // matching row are ignored.
            await connection.ExecuteAsync($"DELETE FROM {table} WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {pathColumn} IN @Paths",
                new { ExamId = examId, SchoolId = schoolId, Paths = filePaths });
        }
    }
}
