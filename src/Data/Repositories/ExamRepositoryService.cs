/*
 * Reads and writes exam records in the ExamInfo table of a SQLite database, scoped by school id,
 * through an injected database service that runs every statement. Each method builds its SQL with
 * a list of named SqliteParameter values and hands both to ExecuteQueryAsync, ExecuteNonQueryAsync
 * or ExecuteScalarAsync. No state is kept between calls beyond that service. Listing methods
 * return DataTables with an extra DisplayLastDate column, and CreateExamAsync returns the new row
 * id. ExistsAsync is a separate duplicate check a caller can run before creating or editing.
 * GetDistinctValuesAsync merges lookup tables with values already used in exams, and
 * DeleteExamAsync removes an exam together with its rows in five related tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using TORLANIX.Services;

namespace TORLANIX.Data.Repositories
{
    public class ExamRepositoryService : IExamRepository
    {
        /// <summary>
        /// Sole dependency; every query and update in this class runs through it.
        /// </summary>
        private readonly IDatabaseService _databaseService;

        public ExamRepositoryService(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// Gets the exams of a school, optionally filtered by exam type, for list display.
        /// </summary>
        public async Task<DataTable> GetExamsAsync(int schoolId, string? examType = null)
        {
            // DisplayLastDate is ResultDate when set and CreatedAt otherwise, so an exam with no
            // result date shows its creation time.
            string sql = @"SELECT *, COALESCE(ResultDate, CreatedAt) AS DisplayLastDate FROM ExamInfo WHERE SchoolId = @SchoolId";
            var parameters = new List<SqliteParameter> { new SqliteParameter("@SchoolId", schoolId) };
            
            // A null or empty examType leaves the type filter off, so exams of every type come
            // back.
            if (!string.IsNullOrEmpty(examType))
            {
                sql += " AND ExamType = @Type";
                parameters.Add(new SqliteParameter("@Type", examType));
            }
            
            // Newest first by CreatedAt, a column that UpdateExamStatusAsync overwrites when it is
            // given a time.
            sql += " ORDER BY CreatedAt DESC";
            return await _databaseService.ExecuteQueryAsync(sql, parameters);
        }

        /// <summary>
        /// Updates the exam status and, when given, sets a result date.
        /// </summary>
        public async Task UpdateStatusAsync(int examId, string status, DateTime? resultDate = null)
        {
            // The ResultDate assignment and its @Date parameter are added together, so with no
            // date only Status changes and any stored ResultDate stays. The row is matched on Id
            // alone, not SchoolId.
            string sql = "UPDATE ExamInfo SET Status = @Status" + (resultDate.HasValue ? ", ResultDate = @Date" : "") + " WHERE Id = @Id";
            var parameters = new List<SqliteParameter> 
            { 
                new SqliteParameter("@Status", status), 
                new SqliteParameter("@Id", examId) 
            };
            
            if(resultDate.HasValue) parameters.Add(new SqliteParameter("@Date", resultDate.Value));
            
            await _databaseService.ExecuteNonQueryAsync(sql, parameters);
        }

        public async Task<string> GetActiveTemplateAsync(int schoolId)
        {
            // Schools with id 5000 or above read the subscriptiontemp column and lower ids read
            // traditionaltemp; only these two fixed names are ever concatenated into the SQL.
            string col = schoolId >= 5000 ? "subscriptiontemp" : "traditionaltemp";
            string sql = "SELECT " + col + " FROM SubscriptionInfo WHERE SchoolId = @SchoolId";
            var result = await _databaseService.ExecuteScalarAsync(sql, new List<SqliteParameter> { new SqliteParameter("@SchoolId", schoolId) });
            // A missing row, a NULL or a blank value yields termOMRTemp1; otherwise the stored
            // name is returned trimmed.
            return string.IsNullOrWhiteSpace(result?.ToString()) ? "termOMRTemp1" : result.ToString()!.Trim();
        }

        /// <summary>
        /// No duplicate check happens here; ExistsAsync covers the same key fields. The three id
        /// parameters default to 0 when the caller has none.
        /// </summary>
        public async Task<int> CreateExamAsync(string year, string name, string className, string subject, double negativeMark, int schoolId, int totalQuestions, int totalSetCode, double defaultCorrectMarks, double specialCorrect, double specialIncorrect, string examType, int yearId = 0, int classId = 0, int subjectId = 0)
        {
            const string sql = @"INSERT INTO ExamInfo (AcademicYear, ExamName, ClassName, SubjectName, NegativeMark, SchoolId, TotalQuestions, TotalSetCode, DefaultCorrectMarks, SpecialCorrectMarks, SpecialIncorrectMarks, ExamType, YearId, ClassId, SubjectId) 
                             VALUES (@Year, @Name, @Class, @Subject, @Neg, @School, @TotalQ, @TotalSet, @DefaultC, @SpecialC, @SpecialI, @Type, @YearId, @ClassId, @SubjectId)";
            var parameters = new List<SqliteParameter> {
                new SqliteParameter("@Year", year),
                new SqliteParameter("@Name", name),
                new SqliteParameter("@Class", className),
                new SqliteParameter("@Subject", subject),
                new SqliteParameter("@Neg", negativeMark),
                new SqliteParameter("@School", schoolId),
                new SqliteParameter("@TotalQ", totalQuestions),
                new SqliteParameter("@TotalSet", totalSetCode),
                new SqliteParameter("@DefaultC", defaultCorrectMarks),
                new SqliteParameter("@SpecialC", specialCorrect),
                new SqliteParameter("@SpecialI", specialIncorrect),
                new SqliteParameter("@Type", examType),
                new SqliteParameter("@YearId", yearId),
                new SqliteParameter("@ClassId", classId),
                new SqliteParameter("@SubjectId", subjectId)
            };
            await _databaseService.ExecuteNonQueryAsync(sql, parameters);
            
            // Get the last inserted ID
            return Convert.ToInt32(await _databaseService.ExecuteScalarAsync("SELECT last_insert_rowid()", new List<SqliteParameter>()));
        }

        public async Task UpdateExamAsync(int id, string year, string name, string className, string subject, double negativeMark, int schoolId, int totalQuestions, int totalSetCode, double defaultCorrectMarks, double specialCorrect, double specialIncorrect, int yearId = 0, int classId = 0, int subjectId = 0, string? examType = null)
        {
            // SchoolId is only a match condition and never changes; if Id and SchoolId do not
            // match a row together, nothing is updated.
            const string sql = @"UPDATE ExamInfo SET 
                             AcademicYear=@Year, ExamName=@Name, ClassName=@Class, SubjectName=@Subject, 
                             NegativeMark=@Neg, TotalQuestions=@TotalQ, TotalSetCode=@TotalSet, 
                             DefaultCorrectMarks=@DefaultC, SpecialCorrectMarks=@SpecialC, SpecialIncorrectMarks=@SpecialI, 
                             YearId=@YearId, ClassId=@ClassId, SubjectId=@SubjectId, ExamType=COALESCE(@Type, ExamType) 
                             WHERE Id=@Id AND SchoolId=@SchoolId";
            // A null examType is sent as DBNull, and COALESCE(@Type, ExamType) then keeps the
            // stored type; a non-null value replaces it.
            var parameters = new List<SqliteParameter> {
                new SqliteParameter("@Id", id),
                new SqliteParameter("@Year", year),
                new SqliteParameter("@Name", name),
                new SqliteParameter("@Class", className),
                new SqliteParameter("@Subject", subject),
                new SqliteParameter("@Neg", negativeMark),
                new SqliteParameter("@SchoolId", schoolId),
                new SqliteParameter("@TotalQ", totalQuestions),
                new SqliteParameter("@TotalSet", totalSetCode),
                new SqliteParameter("@DefaultC", defaultCorrectMarks),
                new SqliteParameter("@SpecialC", specialCorrect),
                new SqliteParameter("@SpecialI", specialIncorrect),
                new SqliteParameter("@YearId", yearId),
                new SqliteParameter("@ClassId", classId),
                new SqliteParameter("@SubjectId", subjectId),
                new SqliteParameter("@Type", (object?)examType ?? DBNull.Value)
            };
            await _databaseService.ExecuteNonQueryAsync(sql, parameters);
        }

        public async Task<DataTable> GetExamsByTypeAsync(int schoolId, string examType)
        {
            // Unlike GetExamsAsync, the type filter is always applied, and rows sort by
            // AcademicYear descending and then ExamName, both compared as stored text.
            const string sql = "SELECT *, COALESCE(ResultDate, CreatedAt) AS DisplayLastDate FROM ExamInfo WHERE SchoolId = @Id AND ExamType = @Type ORDER BY AcademicYear DESC, ExamName";
            var parameters = new List<SqliteParameter> { new SqliteParameter("@Id", schoolId), new SqliteParameter("@Type", examType) };
            return await _databaseService.ExecuteQueryAsync(sql, parameters);
        }

        public async Task<List<string>> GetDistinctValuesAsync(string column, int schoolId, string examType)
        {
            // Only names in this set get past the check, matched case-insensitively; any other
            // column throws ArgumentException before SQL is built.
            var allowedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "AcademicYear", "ExamName", "ClassName", "SubjectName", "SectionName", "Section"
            };
            if (!allowedColumns.Contains(column))
                throw new ArgumentException("Invalid column specified for distinct selection.", nameof(column));

            string masterTable = "", masterCol = "", examCol = "";
            
            // Each allowed column maps to a lookup table, that table's name column and the
            // matching ExamInfo column; Section and SectionName both map to Sections.SectionName.
            switch (column.ToLowerInvariant())
            {
                case "academicyear": (masterTable, masterCol, examCol) = ("AcademicYears", "YearName", "AcademicYear"); break;
                case "examname": (masterTable, masterCol, examCol) = ("MasterExamNames", "ExamName", "ExamName"); break;
                case "classname": (masterTable, masterCol, examCol) = ("Classes", "ClassName", "ClassName"); break;
                case "subjectname": (masterTable, masterCol, examCol) = ("Subjects", "SubjectName", "SubjectName"); break;
                case "sectionname": case "section": (masterTable, masterCol, examCol) = ("Sections", "SectionName", "SectionName"); break;
            }

            var parameters = new List<SqliteParameter> { new SqliteParameter("@Id", schoolId) };

            string sql;
            // Classes get their own query so that the SortOrder in the Classes table, not the
            // alphabet, decides their order.
            if (column.Equals("classname", StringComparison.OrdinalIgnoreCase))
            {
                // Fetch from both Master table and ExamInfo to ensure all recorded classes are shown
                string typeFilter = !string.IsNullOrEmpty(examType) ? "AND ExamType = @Type" : "";
                if (!string.IsNullOrEmpty(examType)) parameters.Add(new SqliteParameter("@Type", examType));
                // UNION ALL tags Classes rows with SortOrder (NULL as 0) and exam rows with
                // 999999. Grouping case-insensitively and taking MIN gives a class listed in
                // Classes its SortOrder, while one seen only in ExamInfo sorts after classes with
                // smaller orders. Classes Six (order 6) and Seven (order 7) plus exam-only Nine
                // come back as Six, Seven, Nine.
                sql = $@"
                    SELECT val FROM (
                        SELECT DISTINCT val, MIN(sort_val) as min_sort FROM (
                            SELECT ClassName AS val, COALESCE(SortOrder, 0) AS sort_val FROM Classes WHERE (SchoolId = @Id OR SchoolId = 0) AND ClassName IS NOT NULL AND ClassName != ''
                            UNION ALL
                            SELECT ClassName AS val, 999999 AS sort_val FROM ExamInfo WHERE (SchoolId = @Id OR SchoolId = 0) {typeFilter} AND ClassName IS NOT NULL AND ClassName != ''
                        ) GROUP BY val COLLATE NOCASE
                    ) ORDER BY min_sort ASC, val COLLATE NOCASE";
            }
            else if (!string.IsNullOrEmpty(masterTable))
            {
                // Fetch from both Master table and ExamInfo to ensure all recorded exams are shown
                if (!string.IsNullOrEmpty(examType))
                {
                    parameters.Add(new SqliteParameter("@Type", examType));
                    // Rows with SchoolId 0 are read alongside the school's own in both tables.
                    // UNION drops exact duplicates only, so values that differ just by case both
                    // appear, next to each other under the NOCASE sort.
                    sql = $@"SELECT DISTINCT val FROM (
                                SELECT {masterCol} AS val FROM {masterTable} WHERE (SchoolId = @Id OR SchoolId = 0) AND {masterCol} IS NOT NULL AND {masterCol} != ''
                                UNION
                                SELECT {examCol} AS val FROM ExamInfo WHERE (SchoolId = @Id OR SchoolId = 0) AND ExamType = @Type AND {examCol} IS NOT NULL AND {examCol} != ''
                            ) ORDER BY val COLLATE NOCASE";
                }
                else
                {
                    // Same merge without the type filter, so values from exams of every type are
                    // included.
                    sql = $@"SELECT DISTINCT val FROM (
                                SELECT {masterCol} AS val FROM {masterTable} WHERE (SchoolId = @Id OR SchoolId = 0) AND {masterCol} IS NOT NULL AND {masterCol} != ''
                                UNION
                                SELECT {examCol} AS val FROM ExamInfo WHERE (SchoolId = @Id OR SchoolId = 0) AND {examCol} IS NOT NULL AND {examCol} != ''
                            ) ORDER BY val COLLATE NOCASE";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(examType))
                {
                    parameters.Add(new SqliteParameter("@Type", examType));
                    sql = $"SELECT DISTINCT {column} FROM ExamInfo WHERE (SchoolId = @Id OR SchoolId = 0) AND ExamType = @Type AND {column} IS NOT NULL AND {column} != '' ORDER BY {column} COLLATE NOCASE";
                }
                else
                {
                    sql = $"SELECT DISTINCT {column} FROM ExamInfo WHERE (SchoolId = @Id OR SchoolId = 0) AND {column} IS NOT NULL AND {column} != '' ORDER BY {column} COLLATE NOCASE";
                }
            }
            
            var dt = await _databaseService.ExecuteQueryAsync(sql, parameters);
            var list = new List<string>();
            // Only the first column is read. Whitespace-only values, which the SQL lets through,
            // are skipped here.
            foreach (DataRow row in dt.Rows)
            {
                var val = row[0]?.ToString();
                if(!string.IsNullOrWhiteSpace(val)) list.Add(val);
            }
            return list;
        }

        /// <summary>
        /// Every key field is compared with plain equality, so a name that differs only in case
        /// counts as new. Pass the edited exam's own Id as excludeId so it does not match itself;
        /// null checks against all rows.
        /// </summary>
        public async Task<bool> ExistsAsync(int schoolId, string year, string name, string className, string subject, int? excludeId, string examType)
        {
            string sql = "SELECT COUNT(*) FROM ExamInfo WHERE SchoolId=@Sid AND AcademicYear=@Year AND ExamName=@Name AND ClassName=@Class AND SubjectName=@Sub AND ExamType=@Type";
            var parameters = new List<SqliteParameter> {
                new SqliteParameter("@Sid", schoolId),
                new SqliteParameter("@Year", year),
                new SqliteParameter("@Name", name),
                new SqliteParameter("@Class", className),
                new SqliteParameter("@Sub", subject),
                new SqliteParameter("@Type", examType)
            };
            if (excludeId.HasValue)
            {
                sql += " AND Id != @ExId";
                parameters.Add(new SqliteParameter("@ExId", excludeId.Value));
            }
            return Convert.ToInt32(await _databaseService.ExecuteScalarAsync(sql, parameters)) > 0;
        }

        public async Task DeleteExamAsync(int id, int schoolId)
        {
            // Dependent rows are removed first and the ExamInfo row last. Each delete also matches
            // SchoolId, so an id belonging to another school removes nothing in any table.
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM StudentResult WHERE ExamId = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM StudentResultError WHERE ExamId = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM TopicStudentResultError WHERE ExamId = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM SubscriptionStudentResultError WHERE ExamId = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
            await _databaseService.ExecuteNonQueryAsync("DELETE FROM ExamInfo WHERE Id = @Id AND SchoolId = @SchoolId",
                new List<SqliteParameter> { new SqliteParameter("@Id", id), new SqliteParameter("@SchoolId", schoolId) });
        }

        public async Task UpdateExamStatusAsync(int examId, string status, DateTime? submittedAt = null)
        {
            // With a time given, CreatedAt is overwritten. That moves the exam in the newest-first
            // order of GetExamsAsync and changes DisplayLastDate when ResultDate is empty. Unlike
            // UpdateStatusAsync, this method never touches ResultDate.
            if (submittedAt.HasValue)
            {
                await _databaseService.ExecuteNonQueryAsync(
                    "UPDATE ExamInfo SET Status = @Status, CreatedAt = @Time WHERE Id = @Id",
                    new List<SqliteParameter> { new SqliteParameter("@Id", examId), new SqliteParameter("@Status", status), new SqliteParameter("@Time", submittedAt.Value) });
            }
            else
            {
                await _databaseService.ExecuteNonQueryAsync(
                    "UPDATE ExamInfo SET Status = @Status WHERE Id = @Id",
                    new List<SqliteParameter> { new SqliteParameter("@Id", examId), new SqliteParameter("@Status", status) });
            }
        }
    }
}
