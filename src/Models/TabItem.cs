/*
 * Plain data classes for lists of set tabs, matched and unmatched scanned sheets, students,
 * absentees and attendance rosters. Only SetTabItem notifies bindings of changes: the toolkit's
 * source generator turns each [ObservableProperty] field into a public property (Name,
 * DisplayName, IsChecked) that raises PropertyChanged. The other classes are simple get/set
 * holders. Their string properties default to empty rather than null, and two of them compute
 * Status from their other data.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace TORLANIX.Models
{
    public partial class SetTabItem : ObservableObject
    {
        /// <summary>
        /// Assign the generated Name property rather than _name; writing the field directly raises
        /// no change notification.
        /// </summary>
        [ObservableProperty]
        private string _name = string.Empty;

        [ObservableProperty]
        private string _displayName = string.Empty;

        [ObservableProperty]
        private bool _isChecked;
    }

    /// <summary>
    /// Carries the registration and roll numbers as scanned, and has no StudentId field.
    /// </summary>
    public class UnmatchedOmrItem
    {
        public int Sl { get; set; }
        public int ResultId { get; set; }
        public string ScannedRegNo { get; set; } = string.Empty;
        public string ScannedRollNo { get; set; } = string.Empty;
        public string SetCode { get; set; } = string.Empty;
        public double FullMark { get; set; }
        public double ObtainedMark { get; set; }
        public int TotalBubbleFillup { get; set; }
        public int CorrectAnswers { get; set; }
        public int WrongAnswers { get; set; }
        public double NegativeMarks { get; set; }
        public string ImagePath { get; set; } = string.Empty;
        public string Remarks { get; set; } = string.Empty;
    }

    public class MatchedStudentItem
    {
        public int Sl { get; set; }
        public int ResultId { get; set; }
        public string StudentId { get; set; } = string.Empty;
        public string ScannedRegNo { get; set; } = string.Empty;
        public string RollNo { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string SetCode { get; set; } = string.Empty;
        public double FullMark { get; set; }
        public double ObtainedMark { get; set; }
        public int CorrectAnswers { get; set; }
        public int WrongAnswers { get; set; }
        /// <summary>
        /// Always returns "Present"; this type has no field for absence.
        /// </summary>
        public string Status => "Present";
    }

    public class StudentItem
    {
        public int Id { get; set; }
        public int Sl { get; set; }
        public string StudentId { get; set; } = string.Empty;
        public string RollNo { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string AcademicYear { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string MobileNo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has the same fields as StudentItem, except Id.
    /// </summary>
    public class AbsentStudentItem
    {
        public int Sl { get; set; }
        public string StudentId { get; set; } = string.Empty;
        public string RollNo { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string AcademicYear { get; set; } = string.Empty;
        public string ClassName { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string MobileNo { get; set; } = string.Empty;
    }

    public class AttendanceRosterItem
    {
        public int Sl { get; set; }
        public string StudentId { get; set; } = string.Empty;
        public string RollNo { get; set; } = string.Empty;
        public string StudentName { get; set; } = string.Empty;
        public string SectionName { get; set; } = string.Empty;
        public string MobileNo { get; set; } = string.Empty;
        public string SetCode { get; set; } = string.Empty;
        /// <summary>
        /// The mark is held as display text rather than as a number.
        /// </summary>
        public string ObtainedMarkText { get; set; } = string.Empty;
        public bool IsPresent { get; set; }
        /// <summary>
        /// Recomputed from IsPresent on every read. Nothing here raises a change notification when
        /// IsPresent changes.
        /// </summary>
        public string Status => IsPresent ? "Present" : "Absent";
    }
}
