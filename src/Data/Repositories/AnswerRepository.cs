/*
 * Reads and writes per-set answer keys for an exam and school in the AnswerSheet table, using
 * Dapper over SQLite. The static AnswerRepository lets synchronous callers use
 * AnswerRepositoryService: it resolves the service from the application host on first use and
 * blocks on each async call. Keys come back as set code, then question number, then correct
 * answer. Saving a set replaces all of that set's rows inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using TORLANIX.Services;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories
{
    public static class AnswerRepository
    {
        private static IAnswerRepository _service = null!;
        /// <summary>
        /// The service is resolved once, on first access, and then cached. App.AppHost must already
        /// be built by then, and GetRequiredService throws if no IAnswerRepository is registered.
        /// </summary>
        private static IAnswerRepository Service => _service ??= App.AppHost.Services.GetRequiredService<IAnswerRepository>();

        public static Dictionary<string, Dictionary<int, string>> GetAnswerKeys(int examId, int schoolId)
        {
            return Service.GetAnswerKeysAsync(examId, schoolId).GetAwaiter().GetResult();
        }

        public static void SaveAnswerKeys(int examId, int schoolId, string setCode, Dictionary<int, string> answers)
        {
            Service.SaveAnswerKeysAsync(examId, schoolId, setCode, answers).GetAwaiter().GetResult();
        }
    }

    public class AnswerRepositoryService : IAnswerRepository
    {
        private readonly IDatabaseService _databaseService;

        public AnswerRepositoryService(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        public async System.Threading.Tasks.Task<Dictionary<string, Dictionary<int, string>>> GetAnswerKeysAsync(int examId, int schoolId)
        {
            // The cast gives access to OpenAsync and BeginTransaction on the SQLite type; a
            // connection of any other type throws InvalidCastException here.
            using var connection = (Microsoft.Data.Sqlite.SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();

            const string sql = @"SELECT SetCode, QuestionNumber, CorrectAnswer 
                            FROM AnswerSheet 
                            WHERE ExamId = @ExamId AND SchoolId = @SchoolId 
                            ORDER BY SetCode, QuestionNumber";

            var rows = await connection.QueryAsync(sql, new { ExamId = examId, SchoolId = schoolId });

            var keys = new Dictionary<string, Dictionary<int, string>>();
            foreach (var row in rows)
            {
                // Rows with a null SetCode are filed under "A". The ORDER BY fills each inner
                // dictionary in question order, and a repeated question number within one set
                // keeps the last row's answer.
                string setCode = row.SetCode ?? "A";
                if (!keys.ContainsKey(setCode))
                {
                    keys[setCode] = new Dictionary<int, string>();
                }
                keys[setCode][(int)row.QuestionNumber] = row.CorrectAnswer;
            }

            return keys;
        }

        /// <summary>
        /// setCode is stored exactly as given. GradeEntry upper-cases the set code before its
        /// lookup, so a key saved under a lower-case code is not found there.
        /// </summary>
        public async System.Threading.Tasks.Task SaveAnswerKeysAsync(int examId, int schoolId, string setCode, Dictionary<int, string> answers)
        {
            using var connection = (Microsoft.Data.Sqlite.SqliteConnection)_databaseService.CreateConnection();
            await connection.OpenAsync();
            // The delete and the inserts share one transaction, so a failed insert leaves this
            // set's old key in place.
            using var transaction = connection.BeginTransaction();

            try
            {
                // Delete existing answers for this exam + school + set
                await connection.ExecuteAsync(
                    "DELETE FROM AnswerSheet WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND SetCode = @Set",
                    new { ExamId = examId, SchoolId = schoolId, Set = setCode },
                    transaction: transaction);

                // Insert new answers
                var items = answers
                    .Select(kv => new { ExamId = examId, SchoolId = schoolId, SetCode = setCode, QuestionNumber = kv.Key, CorrectAnswer = kv.Value })
                    .ToList();

                const string sql = @"INSERT INTO AnswerSheet (ExamId, SchoolId, SetCode, QuestionNumber, CorrectAnswer) 
                                      VALUES (@ExamId, @SchoolId, @SetCode, @QuestionNumber, @CorrectAnswer)";

                // Given a list, Dapper runs the INSERT once per item. An empty answers dictionary
                // inserts nothing, which leaves the set with no key rows.
                await connection.ExecuteAsync(sql, items, transaction: transaction);
                transaction.Commit();
            }
            catch
            {
                // Rolling back undoes the delete as well; the original exception then reaches the
                // caller.
                transaction.Rollback();
                throw;
            }
        }
    }
}
