/*
 * Plain data holders with no behaviour; string properties start as empty strings instead of null,
 * and numeric ones start at zero.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using TORLANIX.Services;

namespace TORLANIX.Data.Repositories
{
    /// <summary>
    /// One queued record change: the row is named by RecordId and TableType, with ActionType and
    /// RowVersion held as text.
    /// </summary>
    public class SyncItem
    {
        public int Id { get; set; }
        public int RecordId { get; set; }
        public string TableType { get; set; } = "";
        public string ActionType { get; set; } = "";
        public string RowVersion { get; set; } = "";
    }
    /// <summary>
    /// One student's graded sheet for a batch save; marks are doubles so fractional and negative
    /// marks fit, while answer counts are whole numbers.
    /// </summary>
    public class StudentResultBatchItem
    {
        public string StudentId { get; set; } = "";
        public string RollNo { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string SetCode { get; set; } = "";
        public double TotalMark { get; set; }
        public double ObtainedMark { get; set; }
        public int CorrectAnswers { get; set; }
        public int WrongAnswers { get; set; }
        public double NegativeMarks { get; set; }
        public int TotalBubbleFillup { get; set; }
        public string Status { get; set; } = "";
        public string Remarks { get; set; } = "";
        public string WarningDetails { get; set; } = "";
        public int HasWarning { get; set; }
        public string ImagePath { get; set; } = "";
        public string RawAnswers { get; set; } = "";
    }

    /// <summary>
    /// A sheet that produced an error instead of a result; its answers travel as text in
    /// RawAnswersJson, next to the source FilePath.
    /// </summary>
    public class StudentErrorBatchItem
    {
        public string StudentId { get; set; } = "";
        public string RollNo { get; set; } = "";
        public string SetCode { get; set; } = "";
        public string Remarks { get; set; } = "";
        public int TotalBubbleFillup { get; set; }
        public int HasWarning { get; set; }
        public string WarningDetails { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string RawAnswersJson { get; set; } = "";
    }
}
