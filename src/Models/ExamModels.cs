/*
 * Plain data shapes for the exam workflow, with no logic beyond ToString overrides and property
 * aliases. ExamChoice carries one exam's identity and marking parameters, ProcessedResult one
 * scanned sheet's outcome, and AnswerRow one key entry per question and set code.
 * ResultSyncRequest and its ResultSyncEntry list form an outgoing score upload. The dropdown
 * response classes receive lookup lists of id and name pairs. Every string starts non-null and
 * every list or dictionary starts empty, so a fresh instance needs no null checks.
 */
using System.Collections.Generic;
using TORLANIX.Data.Enums;

namespace TORLANIX.Models
{
    /// <summary>
    /// ToString returns DisplayText, so a list control that renders items through ToString shows
    /// that text. ExamType starts as "Term" until it is assigned.
    /// </summary>
    public class ExamChoice
    {
        public int Id { get; set; }
        public string DisplayText { get; set; } = "";
        public string ExamType { get; set; } = "Term";
        public string AcademicYear { get; set; } = "";
        public string ClassName { get; set; } = "";
        public string SubjectName { get; set; } = "";
        public string ExamName { get; set; } = "";
        /// <summary>
        /// The negative and special marks are plain numbers stored beside the AllowSpecialMarking
        /// flag, and nothing in this class links them or checks their range.
        /// </summary>
        public double NegativeMark { get; set; }
        public int TotalSetCode { get; set; }
        public int TotalQuestions { get; set; }
        public double DefaultCorrectMarks { get; set; }
        public double SpecialCorrectMarks { get; set; }
        public double SpecialIncorrectMarks { get; set; }
        public bool AllowSpecialMarking { get; set; }
        public override string ToString() => DisplayText;
    }

    public class ProcessedResult
    {
        public int DbId { get; set; }
        public string ImagePath { get; set; } = "";
        public int Sl { get; set; }
        public string StudentId { get; set; } = "";
        public string RollNo { get; set; } = "";
        public string StudentName { get; set; } = "";
        public string SetCode { get; set; } = "";
        public ResultStatus Status { get; set; }
        public string Remarks { get; set; } = "";
        public double FullMarks { get; set; }
        public double ObtainedMarks { get; set; }
        public int CorrectCount { get; set; }
        public int WrongCount { get; set; }
        public double NegMarks { get; set; }
        /// <summary>
        /// Answers starts as an empty dictionary, so entries can be added without first creating
        /// it.
        /// </summary>
        public Dictionary<string, string> Answers { get; set; } = new();
        public int TotalBubbleFillup { get; set; }
        public int HasWarning { get; set; }
        public string WarningDetails { get; set; } = "";
        
        // Legacy mapping
        public int CorrectAnswers { get => CorrectCount; set => CorrectCount = value; }
        /// <summary>
        /// Each alias reads and writes the same backing property, so setting WrongAnswers changes
        /// WrongCount and the reverse.
        /// </summary>
        public int WrongAnswers { get => WrongCount; set => WrongCount = value; }
        public double NegativeMarks { get => NegMarks; set => NegMarks = value; }
        public double ObtainedMark { get => ObtainedMarks; set => ObtainedMarks = value; }
        public double TotalMark { get => FullMarks; set => FullMarks = value; }
        /// <summary>
        /// TotalMark and FullMark both write FullMarks, so whichever of the three is set last holds
        /// for all of them.
        /// </summary>
        public double FullMark { get => FullMarks; set => FullMarks = value; }
    }

    public class AnswerRow
    {
        public int QuestionNumber { get; set; }
        public string SetCode { get; set; } = "";
        public string CorrectAnswer { get; set; } = "";
    }
    /// <summary>
    /// Property names stay lower-case and underscored as written, so a serializer that uses member
    /// names emits exactly those keys. markType starts as "MCQ".
    /// </summary>
    public class ResultSyncRequest
    {
        public string appSecret { get; set; } = "";
        public string schoolId { get; set; } = "";
        public string class_name_id { get; set; } = "";
        public string exam_id { get; set; } = "";
        public string subject_Id { get; set; } = "";
        public string academic_year { get; set; } = "";
        public string topicNo { get; set; } = "";
        public string objectType { get; set; } = "";
        public string objectId { get; set; } = "";
        public string userNo { get; set; } = "";
        public string markType { get; set; } = "MCQ";
        public List<ResultSyncEntry> entries { get; set; } = new();
    }

    public class ResultSyncEntry
    {
        public string reg_no { get; set; } = "";
        public double score { get; set; }
        public double total_q { get; set; }
    }
    /// <summary>
    /// A payload that omits one of the lists leaves it as the empty default rather than null.
    /// </summary>
    public class DropdownApiResponse
    {
        public int success { get; set; }
        public List<ApiDropdownItem> itemList { get; set; } = new();
        public List<ApiDropdownItem> subjectList { get; set; } = new();
    }

    public class ApiDropdownItem
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        /// <summary>
        /// numberOfCt is nullable, so an absent value stays null instead of reading as 0.
        /// </summary>
        public int? numberOfCt { get; set; }
        public override string ToString() => name;
    }

    public class TopicDropdownApiResponse
    {
        public int success { get; set; }
        public List<TopicDropdownItem> topicNoList { get; set; } = new();
    }

    /// <summary>
    /// ToString returns name for display, while topicNo and subjectId travel with each entry.
    /// </summary>
    public class TopicDropdownItem
    {
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public string topicNo { get; set; } = "";
        public string subjectId { get; set; } = "";
        public override string ToString() => name;
    }
}
