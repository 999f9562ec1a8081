/*
 * Declares exam storage scoped by school. The exam type travels as a plain string rather than the
 * ExamType enum. Create and update take the same mark and count fields, with year, class and
 * subject ids defaulting to 0. CreateExamAsync returns an int, ExistsAsync takes an optional
 * excludeId, and GetDistinctValuesAsync takes a column name as text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace TORLANIX.Data.Repositories;

public interface IExamRepository
{
    Task<DataTable> GetExamsAsync(int schoolId, string? examType = null);
    Task UpdateStatusAsync(int examId, string status, DateTime? resultDate = null);
    Task<string?> GetActiveTemplateAsync(int schoolId);
    Task<int> CreateExamAsync(string year, string name, string className, string subject,
        double negativeMark, int schoolId, int totalQuestions, int totalSetCode,
        double defaultCorrectMarks, double specialCorrect, double specialIncorrect,
        string examType, int yearId = 0, int classId = 0, int subjectId = 0);
    Task UpdateExamAsync(int id, string year, string name, string className, string subject,
        double negativeMark, int schoolId, int totalQuestions, int totalSetCode,
        double defaultCorrectMarks, double specialCorrect, double specialIncorrect,
        int yearId = 0, int classId = 0, int subjectId = 0, string? examType = null);
    Task<DataTable> GetExamsByTypeAsync(int schoolId, string examType);
    Task<List<string>> GetDistinctValuesAsync(string column, int schoolId, string examType);
    Task<bool> ExistsAsync(int schoolId, string year, string name, string className,
        string subject, int? excludeId, string examType);
    Task DeleteExamAsync(int id, int schoolId);
    Task UpdateExamStatusAsync(int examId, string status, DateTime? submittedAt = null);
}
