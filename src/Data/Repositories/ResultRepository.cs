/*
 * Static, synchronous entry points over the IResultRepository service for callers that do not
 * await. Each method blocks on the matching async call with GetAwaiter().GetResult() and returns
 * its result.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Data.Repositories
{
    public static class ResultRepository
    {
        private static IResultRepository _service;
        /// <summary>
        /// Resolved from the App.AppHost container on first use and cached afterwards, so the host
        /// must be built before any method here runs.
        /// </summary>
        private static IResultRepository Service => _service ?? (_service = App.AppHost.Services.GetRequiredService<IResultRepository>());

        public static void UpsertResult(int examId, int schoolId, string studentId, string rollNo, string name, string setCode, 
            double totalMark, double obtainedMark, int correctAnswers, int wrongAnswers, double negativeMarks, int totalBubbleFillup, 
            string status, string remarks, bool identifyByRoll = false)
        {
            // identifyByRoll is forwarded as given; the trailing 0 and three empty strings fill
            // the further UpsertResultAsync parameters that this wrapper does not expose.
            Service.UpsertResultAsync(examId, schoolId, studentId, rollNo, name, setCode, totalMark, obtainedMark,
                correctAnswers, wrongAnswers, negativeMarks, totalBubbleFillup, status, remarks, identifyByRoll,
                0, "", "", "").GetAwaiter().GetResult();
        }

        public static System.Data.DataTable GetSavedResults(int examId, int schoolId)
        {
            return Service.GetSavedResultsAsync(examId, schoolId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Returns the count that DeleteResultsByExamAsync reports for that exam and school.
        /// </summary>
        public static int DeleteResultsByExam(int examId, int schoolId)
        {
            return Service.DeleteResultsByExamAsync(examId, schoolId).GetAwaiter().GetResult();
        }
    }
}
