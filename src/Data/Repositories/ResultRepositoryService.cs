/*
 * Stores scored answer-sheet results in a SQLite table and records each change as a row in a sync
 * queue. A result row is found by exam, school and either roll number or student id. Writes give
 * the row a fresh GUID RowVersion, and the matching queue entry carries the same value. Every
 * method opens its own connection from the database service, so calls share no state besides the
 * database. Only the batch upsert uses a transaction; the other writes run as separate statements.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using TORLANIX.Services;

namespace TORLANIX.Data.Repositories
{
    /// <summary>
    /// Result repository over StudentResult. Score writes, edits and single-row deletes each add a
    /// queue entry through ISyncQueueRepository or a direct SyncQueue insert.
    /// </summary>
    public class ResultRepositoryService : IResultRepository
    {
        /// <summary>
        /// Supplies a new connection per call. Each connection is cast to SqliteConnection, so the
        /// service must hand back SQLite connections.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Used by the single upsert and the single update to queue their change. The batch and
        /// delete paths write SyncQueue rows directly with SQL instead.
        /// </summary>
        private readonly ISyncQueueRepository _syncQueueRepository;

        public ResultRepositoryService(IDatabaseService databaseService, ISyncQueueRepository syncQueueRepository)
        {
            _databaseService = databaseService;
            _syncQueueRepository = syncQueueRepository;
        }
        /// <summary>
        /// Updates the row matching exam, school and key, or inserts one, then queues the change.
        /// With identifyByRoll the match is on RollNo, otherwise on StudentId. The optional
        /// warning, image and raw-answer arguments default to 0 or empty.
        /// </summary>
        public async Task UpsertResultAsync(
            int examId, int schoolId, string studentId, string rollNo, string name, string setCode, 
            double totalMark, double obtainedMark, int correctAnswers, int wrongAnswers, 
            double negativeMarks, int totalBubbleFillup, string status, string remarks,
            bool identifyByRoll = false, int hasWarning = 0, string warningDetails = "", string imagePath = "", string rawAnswers = "")
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            // De-duplication check
            string keyField = identifyByRoll ? "RollNo" : "StudentId";
            // The key column name comes from two fixed literals, never from input, so only the
            // value is passed as a parameter.
            string keyValue = identifyByRoll ? rollNo : studentId;
            string checkSql = $"SELECT COUNT(*) FROM {SchemaContract.StudentResultTable} WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {keyField} = @Key";
            bool exists = await connection.ExecuteScalarAsync<int>(checkSql, new { ExamId = examId, SchoolId = schoolId, Key = keyValue }) > 0;

            int recordId = 0;
            // One GUID per write goes both into the row and into its queue entry, so the two can
            // be paired later.
            string newRowVersion = Guid.NewGuid().ToString();

            if (exists)
            {
                // If several rows share the key, the scalar takes the Id from the first row
                // returned, and only that row is updated.
                string selectIdSql = $"SELECT Id FROM {SchemaContract.StudentResultTable} WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {keyField} = @Key";
                recordId = await connection.ExecuteScalarAsync<int>(selectIdSql, new { ExamId = examId, SchoolId = schoolId, Key = keyValue });
            }

            // The UPDATE resets CreatedAt to the current time. It keeps the stored RawAnswers when
            // the new value is empty; a null also keeps it, because the SQL comparison yields
            // NULL. The INSERT writes whatever value is given.
            string sql = exists ? @"UPDATE StudentResult SET 
                        StudentId=@StudentId, RollNo=@RollNo, StudentName=@Name, SetCode=@SetCode, 
                        TotalMark=@TotalMark, ObtainedMark=@ObtainedMark, CorrectAnswers=@CorrectAnswers, 
                        WrongAnswers=@WrongAnswers, NegativeMarks=@NegativeMarks, 
                        TotalBubbleFillup=@TotalBubbleFillup, Status=@Status, Remarks=@Remarks,
                        HasWarning=@HasWarning, WarningDetails=@WarningDetails, ImagePath=@ImagePath,
                        RawAnswers=CASE WHEN @RawAnswers != '' THEN @RawAnswers ELSE RawAnswers END,
                        RowVersion=@RowVersion, CreatedAt=CURRENT_TIMESTAMP
                    WHERE Id=@Id" 
                : @"INSERT INTO StudentResult (ExamId, SchoolId, StudentId, RollNo, StudentName, SetCode, TotalMark, ObtainedMark, CorrectAnswers, WrongAnswers, NegativeMarks, TotalBubbleFillup, Status, Remarks, HasWarning, WarningDetails, ImagePath, RawAnswers, RowVersion)
                    VALUES (@ExamId, @SchoolId, @StudentId, @RollNo, @Name, @SetCode, @TotalMark, @ObtainedMark, @CorrectAnswers, @WrongAnswers, @NegativeMarks, @TotalBubbleFillup, @Status, @Remarks, @HasWarning, @WarningDetails, @ImagePath, @RawAnswers, @RowVersion)";

            await connection.ExecuteAsync(sql, new { Id = recordId, ExamId = examId, SchoolId = schoolId, StudentId = studentId, RollNo = rollNo, Name = name, SetCode = setCode,
                TotalMark = totalMark, ObtainedMark = obtainedMark, CorrectAnswers = correctAnswers, WrongAnswers = wrongAnswers, NegativeMarks = negativeMarks,
                TotalBubbleFillup = totalBubbleFillup, Status = status, Remarks = remarks, HasWarning = hasWarning, WarningDetails = warningDetails, ImagePath = imagePath,
                RawAnswers = rawAnswers,
                RowVersion = newRowVersion, Key = keyValue });

            // Get last insert id if inserted
            if (!exists) 
            {
                // last_insert_rowid is tracked per connection. It must be read on this same
                // connection right after the INSERT, or the queue entry would get the wrong record
                // id.
                recordId = await connection.ExecuteScalarAsync<int>("SELECT last_insert_rowid()");
            }

            // This call runs after the row write has finished and outside any transaction.
            // ActionType follows the same exists flag that chose the SQL.
            await _syncQueueRepository.EnqueueSyncAsync(recordId, SchemaContract.StudentResultTable, exists ? "UPDATE" : "INSERT", newRowVersion);
        }
        /// <summary>
        /// Does the same per-item upsert as UpsertResultAsync, with every row write and queue
        /// insert inside one transaction. An empty or null list returns before a connection is
        /// opened.
        /// </summary>
        public async Task UpsertResultsBatchAsync(int examId, int schoolId, List<StudentResultBatchItem> results, bool identifyByRoll = false)
        {
            if (results == null || results.Count == 0) return;

            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            // The transaction makes the batch all-or-nothing. If any item fails, no row and no
            // queue entry from the batch is kept.
            using var transaction = await connection.BeginTransactionAsync();
            try
            {
                string keyField = identifyByRoll ? "RollNo" : "StudentId";

                // Items are processed in list order. Two items with the same key are handled one
                // after the other: the second sees the row the first inserted in this transaction
                // and updates it. That gives one INSERT and one UPDATE queue entry.
                foreach (var item in results)
                {
                    string keyValue = identifyByRoll ? item.RollNo : item.StudentId;
                    string checkSql = $"SELECT COUNT(*) FROM {SchemaContract.StudentResultTable} WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {keyField} = @Key";
                    // Each command is given the transaction explicitly, which it must be while the
                    // connection has a transaction open.
                    bool exists = await connection.ExecuteScalarAsync<int>(checkSql, new { ExamId = examId, SchoolId = schoolId, Key = keyValue }, transaction: transaction) > 0;
                    
                    int recordId = 0;
                    string newRowVersion = Guid.NewGuid().ToString();
                    
                    if (exists)
                    {
                        string selectIdSql = $"SELECT Id FROM {SchemaContract.StudentResultTable} WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {keyField} = @Key";
                        recordId = await connection.ExecuteScalarAsync<int>(selectIdSql, new { ExamId = examId, SchoolId = schoolId, Key = keyValue }, transaction: transaction);

                        // Like the single upsert, this UPDATE keeps stored RawAnswers when the
                        // item's value is empty or null. It also refreshes CreatedAt.
                        string sql = @"UPDATE StudentResult SET 
                                StudentId=@StudentId, RollNo=@RollNo, StudentName=@Name, SetCode=@SetCode, 
                                TotalMark=@TotalMark, ObtainedMark=@ObtainedMark, CorrectAnswers=@CorrectAnswers, 
                                WrongAnswers=@WrongAnswers, NegativeMarks=@NegativeMarks, 
                                TotalBubbleFillup=@TotalBubbleFillup, Status=@Status, Remarks=@Remarks,
                                HasWarning=@HasWarning, WarningDetails=@WarningDetails, ImagePath=@ImagePath,
                                RawAnswers=CASE WHEN @RawAnswers != '' THEN @RawAnswers ELSE RawAnswers END,
                                RowVersion=@RowVersion, CreatedAt=CURRENT_TIMESTAMP
                            WHERE Id=@Id";
                        await connection.ExecuteAsync(sql, new { 
                            Id = recordId,
                            StudentId = item.StudentId, RollNo = item.RollNo, Name = item.StudentName, SetCode = item.SetCode,
                            TotalMark = item.TotalMark, ObtainedMark = item.ObtainedMark, CorrectAnswers = item.CorrectAnswers,
                            WrongAnswers = item.WrongAnswers, NegativeMarks = item.NegativeMarks, TotalBubbleFillup = item.TotalBubbleFillup,
                            Status = item.Status, Remarks = item.Remarks, HasWarning = item.HasWarning, WarningDetails = item.WarningDetails,
                            ImagePath = item.ImagePath, RawAnswers = item.RawAnswers, RowVersion = newRowVersion
                        }, transaction: transaction);
                    }
                    else
                    {
                        string sql = @"INSERT INTO StudentResult (ExamId, SchoolId, StudentId, RollNo, StudentName, SetCode, TotalMark, ObtainedMark, CorrectAnswers, WrongAnswers, NegativeMarks, TotalBubbleFillup, Status, Remarks, HasWarning, WarningDetails, ImagePath, RawAnswers, RowVersion)
                            VALUES (@ExamId, @SchoolId, @StudentId, @RollNo, @Name, @SetCode, @TotalMark, @ObtainedMark, @CorrectAnswers, @WrongAnswers, @NegativeMarks, @TotalBubbleFillup, @Status, @Remarks, @HasWarning, @WarningDetails, @ImagePath, @RawAnswers, @RowVersion)";
                        await connection.ExecuteAsync(sql, new { ExamId = examId, SchoolId = schoolId, StudentId = item.StudentId, RollNo = item.RollNo, Name = item.StudentName, SetCode = item.SetCode,
                            TotalMark = item.TotalMark, ObtainedMark = item.ObtainedMark, CorrectAnswers = item.CorrectAnswers,
                            WrongAnswers = item.WrongAnswers, NegativeMarks = item.NegativeMarks, TotalBubbleFillup = item.TotalBubbleFillup,
                            Status = item.Status, Remarks = item.Remarks, HasWarning = item.HasWarning, WarningDetails = item.WarningDetails,
                            ImagePath = item.ImagePath, RawAnswers = item.RawAnswers, RowVersion = newRowVersion
                        }, transaction: transaction);

                        // Read inside the transaction on the same connection, so the id belongs to
                        // the insert just above.
                        recordId = await connection.ExecuteScalarAsync<int>("SELECT last_insert_rowid()", transaction: transaction);
                    }

                    // The queue row is written with SQL on this transaction rather than through
                    // the sync repository. That keeps it in the same commit or rollback as the
                    // result row, with IsSynced starting at 0.
                    await connection.ExecuteAsync(@"
                        INSERT INTO SyncQueue (RecordId, TableType, ActionType, RowVersion, IsSynced)
                        VALUES (@RecordId, @TableType, @ActionType, @RowVersion, 0)",
                        new 
                        {
                            RecordId = recordId,
                            TableType = SchemaContract.StudentResultTable,
                            ActionType = exists ? "UPDATE" : "INSERT",
                            RowVersion = newRowVersion
                        }, transaction: transaction);
                }

                await transaction.CommitAsync();
            }
            catch
            {
                // Undoes every item written so far. The rethrow then passes the original exception
                // on to the caller.
                await transaction.RollbackAsync();
                throw;
            }
        }


        /// <summary>
        /// Returns one exam and school's results as a DataTable with a fixed column set, even when
        /// optional columns are absent from the table.
        /// </summary>
        public async Task<DataTable> GetSavedResultsAsync(int examId, int schoolId)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            // Introspect available columns so we tolerate DBs where the optional
            // warning / scan columns haven't been migrated in yet.
            var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = $"PRAGMA table_info({SchemaContract.StudentResultTable})";
                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    columns.Add(reader["name"].ToString()!);
                }
            }

            // Each optional column is read if present. Otherwise a constant of the same name is
            // selected, so the result set and the DataTable columns always match.
            string imgSel     = columns.Contains("ImagePath")     ? "sr.ImagePath"     : "'' AS ImagePath";
            string warnSel    = columns.Contains("HasWarning")    ? "sr.HasWarning"    : "0 AS HasWarning";
            string warnMsgSel = columns.Contains("WarningDetails")? "sr.WarningDetails": "'' AS WarningDetails";
            string rawAnsSel  = columns.Contains("RawAnswers")    ? "sr.RawAnswers"    : "'' AS RawAnswers";

            // Rows with a blank or null RollNo sort last. The rest sort by RollNo's SQLite integer
            // value, then as text, then by StudentId. Example: "10", "9", "" come out as "9",
            // "10", "". "12A" casts to 12 and a non-numeric roll casts to 0, so the text sort
            // settles ties.
            string sql = $@"
                SELECT sr.Id, sr.StudentId, sr.RollNo, sr.StudentName, sr.SetCode, 
                       sr.TotalMark as FullMark,
                       sr.ObtainedMark, sr.TotalBubbleFillup, sr.CorrectAnswers, 
                       sr.WrongAnswers, sr.NegativeMarks, sr.Remarks, {imgSel},
                       {warnSel}, {warnMsgSel}, {rawAnsSel}
                FROM {SchemaContract.StudentResultTable} sr
                WHERE sr.ExamId = @Id AND sr.SchoolId = @SchoolId
                ORDER BY 
                  CASE WHEN sr.RollNo IS NULL OR sr.RollNo = '' THEN 1 ELSE 0 END,
                  CAST(sr.RollNo AS INTEGER) ASC,
                  sr.RollNo ASC,
                  sr.StudentId ASC";

            // Dapper returns dynamic rows, which are read by column name when filling the table
            // below.
            var results = await connection.QueryAsync(sql, new { Id = examId, SchoolId = schoolId });

            DataTable dt = new DataTable();
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("StudentId", typeof(string));
            dt.Columns.Add("RollNo", typeof(string));
            dt.Columns.Add("StudentName", typeof(string));
            dt.Columns.Add("SetCode", typeof(string));
            dt.Columns.Add("FullMark", typeof(double));
            dt.Columns.Add("ObtainedMark", typeof(double));
            dt.Columns.Add("TotalBubbleFillup", typeof(int));
            dt.Columns.Add("CorrectAnswers", typeof(int));
            dt.Columns.Add("WrongAnswers", typeof(int));
            dt.Columns.Add("NegativeMarks", typeof(double));
            dt.Columns.Add("Remarks", typeof(string));
            dt.Columns.Add("ImagePath", typeof(string));
            dt.Columns.Add("HasWarning", typeof(int));
            dt.Columns.Add("WarningDetails", typeof(string));
            dt.Columns.Add("RawAnswers", typeof(string));
            // Sl has no value in the query. Rows are added with 16 values, so this 17th column
            // stays null here.
            dt.Columns.Add("Sl", typeof(int));

            foreach (var row in results)
            {
                // Values are passed by position, so their order must match the column order added
                // above.
                dt.Rows.Add(
                    row.Id, row.StudentId, row.RollNo, row.StudentName, row.SetCode,
                    row.FullMark, row.ObtainedMark, row.TotalBubbleFillup,
                    row.CorrectAnswers, row.WrongAnswers, row.NegativeMarks, row.Remarks,
                    row.ImagePath, row.HasWarning, row.WarningDetails, row.RawAnswers
                );
            }

            return dt;
        }

        /// <summary>
        /// Removes every result for the exam and school and returns the number of rows deleted. No
        /// SyncQueue entry is written here.
        /// </summary>
        public async Task<int> DeleteResultsByExamAsync(int examId, int schoolId)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            string sql = $"DELETE FROM {SchemaContract.StudentResultTable} WHERE ExamId = @ExamId AND SchoolId = @SchoolId";
            return await connection.ExecuteAsync(sql, new { ExamId = examId, SchoolId = schoolId });
        }

        /// <summary>
        /// Deletes one row by Id and queues a DELETE for that id. The queue entry is written even
        /// when no row matched and affected is 0.
        /// </summary>
        public async Task<int> DeleteSingleResultByIdAsync(int id)
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            string sql = $"DELETE FROM {SchemaContract.StudentResultTable} WHERE Id = @Id";
            int affected = await connection.ExecuteAsync(sql, new { Id = id });

            // Enqueue Sync for Deletion
            string newRowVersion = Guid.NewGuid().ToString();
            // The delete and the queue insert run as separate statements with no transaction. The
            // queue entry's RowVersion is a new GUID, since the deleted row has no version left to
            // share.
            await connection.ExecuteAsync(@"
                INSERT INTO SyncQueue (RecordId, TableType, ActionType, RowVersion, IsSynced)
                VALUES (@RecordId, @TableType, 'DELETE', @RowVersion, 0)",
                new { RecordId = id, TableType = SchemaContract.StudentResultTable, RowVersion = newRowVersion });

            return affected;
        }

        /// <summary>
        /// Edits an existing row by Id. StudentId, RollNo, SetCode, Status, Remarks and the warning
        /// fields are always overwritten. The five score columns change only when totalMark is
        /// above 0.
        /// </summary>
        public async Task UpdateSingleResultByIdAsync(int id, string studentId, string rollNo, string setCode, double totalMark = 0, double obtainedMark = 0, int correctAnswers = 0, int wrongAnswers = 0, double negativeMarks = 0, string status = "VALID", string remarks = "", int hasWarning = 0, string warningDetails = "", string rawAnswers = "")
        {
            using var connection = (SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            
            string newRowVersion = Guid.NewGuid().ToString();
            
            // Every score column is gated by @TotalMark, including ObtainedMark, which is not
            // checked against its own value. Example: totalMark 0 with obtainedMark 45 keeps the
            // stored marks and counts unchanged. totalMark 100 with obtainedMark 0 writes 0.
            // RawAnswers is kept when the value is empty.
            string sql = @"UPDATE StudentResult SET 
                                StudentId = @StudentId, RollNo = @RollNo, SetCode = @SetCode,
                                TotalMark = CASE WHEN @TotalMark > 0 THEN @TotalMark ELSE TotalMark END,
                                ObtainedMark = CASE WHEN @TotalMark > 0 THEN @ObtainedMark ELSE ObtainedMark END,
                                CorrectAnswers = CASE WHEN @TotalMark > 0 THEN @CorrectAnswers ELSE CorrectAnswers END,
                                WrongAnswers = CASE WHEN @TotalMark > 0 THEN @WrongAnswers ELSE WrongAnswers END,
                                NegativeMarks = CASE WHEN @TotalMark > 0 THEN @NegativeMarks ELSE NegativeMarks END,
                                Status = @Status, Remarks = @Remarks, HasWarning = @HasWarning, WarningDetails = @WarningDetails,
                                RawAnswers = CASE WHEN @RawAnswers != '' THEN @RawAnswers ELSE RawAnswers END,
                                RowVersion = @RowVersion, CreatedAt = CURRENT_TIMESTAMP
                            WHERE Id = @Id";

            await connection.ExecuteAsync(sql, new { Id = id, StudentId = studentId, RollNo = rollNo, SetCode = setCode, 
                TotalMark = totalMark, ObtainedMark = obtainedMark, CorrectAnswers = correctAnswers, WrongAnswers = wrongAnswers, NegativeMarks = negativeMarks,
                Status = status, Remarks = remarks, HasWarning = hasWarning, WarningDetails = warningDetails, RawAnswers = rawAnswers, RowVersion = newRowVersion
            });

            // Enqueue Sync for Update
            await _syncQueueRepository.EnqueueSyncAsync(id, SchemaContract.StudentResultTable, "UPDATE", newRowVersion);
        }
    }
}

namespace TORLANIX.Data.Repositories
{
    /// <summary>
    /// Gives this repository a single name for the result table's constant, used in its built SQL
    /// strings.
    /// </summary>
    public static class SchemaContract
    {
        public const string StudentResultTable = Constants.AppConstants.TableNames.StudentResult;
    }
}
