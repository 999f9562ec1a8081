/*
 * Gives synchronous static access to the registered IExamRepository. The service is fetched from
 * the application host's container on first use and cached in a static field; each method then
 * blocks on the matching async call and returns its result. Because GetAwaiter().GetResult() is
 * used, a failing call throws its original exception rather than an AggregateException. The first
 * call needs App.AppHost to be built already, because that call is where the service is resolved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories
{
    public static class ExamRepository
    {
        private static IExamRepository? _service;
        /// <summary>
        /// The container is asked only while _service is null. GetRequiredService throws if
        /// IExamRepository is not registered.
        /// </summary>
        private static IExamRepository Service => _service ??= App.AppHost.Services.GetRequiredService<IExamRepository>();

        public static List<string> GetDistinctValues(string column, int schoolId, string examType)
        {
            return Service.GetDistinctValuesAsync(column, schoolId, examType).GetAwaiter().GetResult();
        }

        public static DataTable GetExamsByType(int schoolId, string examType)
        {
            return Service.GetExamsByTypeAsync(schoolId, examType).GetAwaiter().GetResult();
        }

        public static void DeleteExam(int id, int schoolId)
        {
            Service.DeleteExamAsync(id, schoolId).GetAwaiter().GetResult();
        }

        public static bool Exists(int schoolId, string year, string name, string className, string subject, int? excludeId, string examType)
        {
            return Service.ExistsAsync(schoolId, year, name, className, subject, excludeId, examType).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the id the service assigns to the new exam. yearId, classId and subjectId
        /// default to 0 when the caller has no ids.
        /// </summary>
        public static int CreateExam(string year, string name, string className, string subject,
            double negativeMark, int schoolId, int totalQuestions, int totalSetCode,
            double defaultCorrectMarks, double specialCorrect, double specialIncorrect,
            string examType, int yearId = 0, int classId = 0, int subjectId = 0)
        {
            return Service.CreateExamAsync(year, name, className, subject, negativeMark, schoolId, totalQuestions, totalSetCode,
                defaultCorrectMarks, specialCorrect, specialIncorrect, examType, yearId, classId, subjectId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Unlike CreateExam, this method takes no exam type, so an update made through it cannot
        /// change the type.
        /// </summary>
        public static void UpdateExam(int id, string year, string name, string className, string subject,
            double negativeMark, int schoolId, int totalQuestions, int totalSetCode,
            double defaultCorrectMarks, double specialCorrect, double specialIncorrect,
            int yearId = 0, int classId = 0, int subjectId = 0)
        {
            Service.UpdateExamAsync(id, year, name, className, subject, negativeMark, schoolId, totalQuestions, totalSetCode,
                defaultCorrectMarks, specialCorrect, specialIncorrect, yearId, classId, subjectId).GetAwaiter().GetResult();
        }

        public static void UpdateExamStatus(int examId, string status, DateTime? submittedAt = null)
        {
            Service.UpdateExamStatusAsync(examId, status, submittedAt).GetAwaiter().GetResult();
        }

        public static string GetActiveTemplate(int schoolId)
        {
            // A null template from the service becomes an empty string, so callers of this method
            // never receive null.
            return Service.GetActiveTemplateAsync(schoolId).GetAwaiter().GetResult() ?? "";
        }
    }
}
