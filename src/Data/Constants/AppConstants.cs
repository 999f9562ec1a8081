/*
 * Gathers fixed strings shared across the app: its name and tagline, database table and key column
 * names, marker texts from OMR reading, update settings and the remarks shown on rejected sheets.
 * The nested classes only group the constants, and nothing here holds state.
 */
namespace TORLANIX.Data.Constants;

/// <summary>
/// Application-wide constants for table names, column names, and other configuration values.
/// </summary>
public static class AppConstants
{
    public const string AppName = "OMR Solution";
    public const string AppSubtitle = "Scan • Analyze • Generate Result Instantly";

    /// <summary>Table name constants</summary>
    public static class TableNames
    {
        public const string ExamInfo = "ExamInfo";
        public const string AnswerSheet = "AnswerSheet";
        public const string StudentResult = "StudentResult";
        public const string StudentResultError = "StudentResultError";
        public const string TopicStudentResultError = "TopicStudentResultError";
        public const string SubscriptionStudentResultError = "SubscriptionStudentResultError";
        public const string SubscriptionInfo = "SubscriptionInfo";
    }

    /// <summary>Column name constants</summary>
    public static class ColumnNames
    {
        /// <summary>
        /// The key column differs by error table: the topic and subscription tables use DbId while
        /// StudentResultError uses Id. Pick the column that matches the table passed to a delete.
        /// </summary>
        public const string TopicStudentResultErrorPk = "DbId";
        public const string SubscriptionStudentResultErrorPk = "DbId";
        public const string StudentResultErrorPk = "Id";
    }

    /// <summary>OMR processing error strings</summary>
    public static class OmrErrors
    {
        public const string Empty = "EMPTY";
        public const string None = "NONE";
        public const string Multi = "";
        public const string AsposeMultiple = "ERROR: Multiple marks per symbol";
        public const string ErrorMultiple = "";
    }

    /// <summary>Application update configuration</summary>
    public static class Update
    {
        /// <summary>
        /// Version string of the running build; ManifestUrl locates the JSON update manifest.
        /// </summary>
        public const string CurrentVersion = "1.0.56";
        public const string ManifestUrl = "https://omrservice.example/desktop-app/update_manifest.json";
    }

    /// <summary>Error remark messages visible to Reviewers</summary>
    public static class ErrorRemarks
    {
        public const string NoAnswers = "No answers found in the scanned OMR.";
        public const string SetCodeError = "Invalid or unreadable Set Code.";
        public const string RegNoMissing = "Registration Number is missing or unreadable.";
        public const string RollNoMissing = "Roll Number is missing or unreadable.";
        public const string IdMissing = "Registration/Roll Number is missing.";
        /// <summary>
        /// A composite format string: string.Format(NoAnswerKey, "B") yields "No answer key found
        /// for Set B." The other remarks are plain text.
        /// </summary>
        public const string NoAnswerKey = "No answer key found for Set {0}.";
        public const string TemplateMismatch = "Template Mismatch: The uploaded OMR sheet does not match the active template.";
    }
}
