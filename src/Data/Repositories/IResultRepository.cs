/*
 * Declares storage of graded results for an exam and school. The single and batch upserts share
 * the identifyByRoll flag, which is false by default, and the warning, image and raw-answer fields
 * default to zero or empty text. Results can be read as a DataTable, removed per exam or by row
 * id, and one row updated by id, where status defaults to "VALID".
 */
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface IResultRepository
{
    Task UpsertResultAsync(int examId, int schoolId, string studentId, string rollNo,
        string name, string setCode, double totalMark, double obtainedMark,
        int correctAnswers, int wrongAnswers, double negativeMarks,
        int totalBubbleFillup, string status, string remarks, bool identifyByRoll = false,
        int hasWarning = 0, string warningDetails = "", string imagePath = "", string rawAnswers = "");
    Task UpsertResultsBatchAsync(int examId, int schoolId, List<StudentResultBatchItem> results, bool identifyByRoll = false);
    Task<DataTable> GetSavedResultsAsync(int examId, int schoolId);
    Task<int> DeleteResultsByExamAsync(int examId, int schoolId);
    Task<int> DeleteSingleResultByIdAsync(int id);
    Task UpdateSingleResultByIdAsync(int id, string studentId, string rollNo, string setCode,
        double totalMark = 0, double obtainedMark = 0, int correctAnswers = 0, int wrongAnswers = 0,
        double negativeMarks = 0, string status = "VALID", string remarks = "",
        int hasWarning = 0, string warningDetails = "", string rawAnswers = "");
}
