/*
 * Supports a result-processing page for one school: it loads the school's exams into a selectable
 * list, then for a chosen exam loads answer keys and saved result rows and queries the school's
 * registered students for comparison. The school id set by Initialize drives every choice: ids at
 * or above 5000 switch the mode to Subscription, pick the subscription error table and columns,
 * and add subscription exams to the list. Initialize must run first, because every loader reads
 * _schoolId. For a selected exam, LoadExamDataAsync awaits the answer keys, then the saved
 * results, then the error entries, one after another. The observable fields back the page's SMS
 * overlay, progress card, correction panel, summary view and comparison modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using TORLANIX.Views;
using Microsoft.Data.Sqlite;

namespace TORLANIX.ViewModels.Traditional
{
    /// <summary>
    /// ViewModel for the Result Processing page.
    /// </summary>
    public partial class ResultProcessViewModel : ObservableObject
    {
        /// <summary>
        /// Each dependency is assigned once in the constructor and never replaced, so the view
        /// model talks to the same services for its whole lifetime.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;
        private readonly IAnswerRepository _answerRepository;
        private readonly IResultRepository _resultRepository;
        private readonly IErrorRepository _errorRepository;
        private readonly ISettingsRepository _settingsRepository;
        /// <summary>
        /// Nullable because the constructor falls back to the application host, and that lookup can
        /// also come up empty.
        /// </summary>
        private readonly IApiService? _apiService;

        /// <summary>
        /// Visibility of the SMS sending overlay.
        /// </summary>
        [ObservableProperty]
        private bool _isSmsOverlayVisible = false;

        /// <summary>
        /// SMS progress as a number, shown alongside the text form in _smsPercentText.
        /// </summary>
        [ObservableProperty]
        private double _smsProgress = 0;

        /// <summary>
        /// Whether the SMS button can be pressed.
        /// </summary>
        [ObservableProperty]
        private bool _isSmsEnabled = true;

        [ObservableProperty]
        private string _smsButtonText = "✉  Send SMS";

        [ObservableProperty]
        private string _smsPercentText = "0%";

        [ObservableProperty]
        private string _smsStatusText = string.Empty;

        /// <summary>
        /// Zero until Initialize is called; the 5000 threshold on this value separates traditional
        /// schools from subscription schools throughout the class.
        /// </summary>
        private int _schoolId;

        // Answer keys: Dictionary of SetCode -> Dictionary of QuestionNo -> CorrectAnswer
        private Dictionary<string, Dictionary<int, string>> _answerKeys = new Dictionary<string, Dictionary<int, string>>();

        /// <summary>Exam list data.</summary>
        [ObservableProperty]
        private ObservableCollection<ExamChoice> _exams = new ObservableCollection<ExamChoice>();

        /// <summary>Currently selected exam.</summary>
        [ObservableProperty]
        private ExamChoice _selectedExam;

        /// <summary>Search query text.</summary>
        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>Saved results DataView (for binding to DataGrid).</summary>
        [ObservableProperty]
        private DataView _savedResults;

        /// <summary>Invalid entries list (binding to DataGrid).</summary>
        [ObservableProperty]
        private ObservableCollection<ProcessedResult> _invalidEntries = new ObservableCollection<ProcessedResult>();

        /// <summary>Count of total processed rows text.</summary>
        [ObservableProperty]
        private string _totalCountText = "0";

        /// <summary>Totals processed items in session.</summary>
        [ObservableProperty]
        private int _totalOmrCount = 0;

        /// <summary>Count of errors text.</summary>
        [ObservableProperty]
        private string _errorCountText = "0";

        /// <summary>Text display for processing progress.</summary>
        [ObservableProperty]
        private string _progressText = "";

        /// <summary>
        /// Numeric progress for processing, paired with the text in _progressText.
        /// </summary>
        [ObservableProperty]
        private double _progressValue = 0;

        /// <summary>
        /// Controls whether the progress indicator is shown.
        /// </summary>
        [ObservableProperty]
        private bool _isProgressVisible = false;

        /// <summary>
        /// Controls whether the surrounding progress card is shown.
        /// </summary>
        [ObservableProperty]
        private bool _isProgressCardVisible = false;

        /// <summary>
        /// Shows or hides the correction panel whose inputs follow.
        /// </summary>
        [ObservableProperty]
        private bool _isFixPanelVisible = false;

        /// <summary>
        /// Student id entered in the correction panel.
        /// </summary>
        [ObservableProperty]
        private string _fixStudentId = string.Empty;

        /// <summary>
        /// Roll number entered in the correction panel.
        /// </summary>
        [ObservableProperty]
        private string _fixRollNo = string.Empty;

        /// <summary>
        /// Set code entered in the correction panel.
        /// </summary>
        [ObservableProperty]
        private string _fixSetCode = string.Empty;

        /// <summary>
        /// Whether browsing for input is allowed.
        /// </summary>
        [ObservableProperty]
        private bool _isBrowseEnabled = true;

        /// <summary>
        /// Row currently selected in the saved results grid; it is a view over a row of the table
        /// behind SavedResults.
        /// </summary>
        [ObservableProperty]
        private DataRowView _selectedSavedResult;

        [ObservableProperty]
        private int _identityType = 1;

        /// <summary>
        /// Per-question answers shown for editing in the correction panel.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AnswerEditRow> _fixAnswersList = new ObservableCollection<AnswerEditRow>();

        /// <summary>
        /// Invalid entry picked in the errors grid; null when nothing is selected.
        /// </summary>
        [ObservableProperty]
        private ProcessedResult? _selectedInvalidEntry;

        /// <summary>
        /// Image shown for the selected entry; null when there is none.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _selectedImageSource;

        [ObservableProperty]
        private string _correctionToolTitle = "CORRECTION TOOL";

        // ==========================================
        // COMPARISON MODAL PROPERTIES & COMMANDS
        // ==========================================

        [ObservableProperty]
        private bool _isComparisonModalOpen = false;

        /// <summary>
        /// Title shown at the top of the comparison modal.
        /// </summary>
        [ObservableProperty]
        private string _comparisonExamTitle = "";

        /// <summary>
        /// Switches the modal between its summary view and other content.
        /// </summary>
        [ObservableProperty]
        private bool _isSummaryViewVisible;

        /// <summary>
        /// Summary counts: total processed, valid and errored sheets.
        /// </summary>
        [ObservableProperty]
        private int _summaryTotalProcessed = 0;

        [ObservableProperty]
        private int _summaryValidCount = 0;

        [ObservableProperty]
        private int _summaryErrorCount = 0;

        /// <summary>
        /// Highest, lowest and average marks are held as text so they can be shown directly.
        /// </summary>
        [ObservableProperty]
        private string _summaryHighestMark = "0";

        [ObservableProperty]
        private string _summaryLowestMark = "0";

        [ObservableProperty]
        private string _summaryAverageMark = "0";

        [ObservableProperty]
        private string _summaryExamInfoText = "";

        /// <summary>
        /// Per-set sheet counts, held as display text such as "0 sheets".
        /// </summary>
        [ObservableProperty]
        private string _summarySetACountText = "0 sheets";

        [ObservableProperty]
        private string _summarySetBCountText = "0 sheets";

        [ObservableProperty]
        private string _summarySetCCountText = "0 sheets";

        [ObservableProperty]
        private string _summarySetDCountText = "0 sheets";

        /// <summary>
        /// Comparison totals: registered students, scanned sheets, and how many matched, were
        /// absent or stayed unmatched.
        /// </summary>
        [ObservableProperty]
        private int _compareTotalRegistered = 0;

        [ObservableProperty]
        private int _compareTotalScanned = 0;

        [ObservableProperty]
        private int _compareTotalMatched = 0;

        [ObservableProperty]
        private int _compareTotalAbsent = 0;

        [ObservableProperty]
        private int _compareTotalUnmatched = 0;

        /// <summary>
        /// Starts with "All" so the section filter always has a choice that applies no restriction.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _compareSections = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private string _selectedCompareSection = "All";

        /// <summary>
        /// Free-text search applied within the comparison lists.
        /// </summary>
        [ObservableProperty]
        private string _compareSearchText = string.Empty;

        /// <summary>
        /// Index of the active tab in the comparison modal.
        /// </summary>
        [ObservableProperty]
        private int _selectedComparisonTabIndex = 0;

        /// <summary>
        /// The full comparison lists are readonly references, so refreshing them means clearing and
        /// refilling rather than assigning new lists; the Displayed collections below are the ones
        /// bound to the view.
        /// </summary>
        private readonly List<AbsentStudentItem> _allAbsentStudents = new List<AbsentStudentItem>();
        private readonly List<UnmatchedOmrItem> _allUnmatchedOmrs = new List<UnmatchedOmrItem>();
        private readonly List<MatchedStudentItem> _allMatchedStudents = new List<MatchedStudentItem>();
        private readonly List<AttendanceRosterItem> _allAttendanceRoster = new List<AttendanceRosterItem>();
        /// <summary>
        /// Students table from the most recent comparison; null until a comparison has stored one.
        /// </summary>
        private DataTable? _lastComparisonStudentsDt;

        /// <summary>
        /// Bound collections for the absent, unmatched, matched and roster tabs.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AbsentStudentItem> _displayedAbsentStudents = new ObservableCollection<AbsentStudentItem>();

        [ObservableProperty]
        private ObservableCollection<UnmatchedOmrItem> _displayedUnmatchedOmrs = new ObservableCollection<UnmatchedOmrItem>();

        [ObservableProperty]
        private ObservableCollection<MatchedStudentItem> _displayedMatchedStudents = new ObservableCollection<MatchedStudentItem>();

        [ObservableProperty]
        private ObservableCollection<AttendanceRosterItem> _displayedAttendanceRoster = new ObservableCollection<AttendanceRosterItem>();

        public ResultProcessViewModel(
            IDatabaseService databaseService,
            IExamRepository examRepository,
            IAnswerRepository answerRepository,
            IResultRepository resultRepository,
            IErrorRepository errorRepository,
            ISettingsRepository settingsRepository,
            IApiService? apiService = null)
        {
            // Stores each injected dependency unchanged.
            _databaseService = databaseService;
            _examRepository = examRepository;
            _answerRepository = answerRepository;
            _resultRepository = resultRepository;
            _errorRepository = errorRepository;
            _settingsRepository = settingsRepository;
            // When no API service is passed, it is resolved from the application host; if the host
            // or its services are null, or the resolved object is not an IApiService, the field
            // stays null.
            _apiService = apiService ?? App.AppHost?.Services?.GetService(typeof(IApiService)) as IApiService;
        }

        /// <summary>
        /// Example: school id 4999 gives "Traditional" and 5000 gives "Subscription".
        /// </summary>
        private string Mode => _schoolId < 5000 ? "Traditional" : "Subscription";

        /// <summary>
        /// Gets the database table name of the result errors based on selected exam type and school type.
        /// </summary>
        private string GetErrorTableName()
        {
            // Topic is checked first, so a Topic exam at subscription school 6000 still uses
            // TopicStudentResultError.
            if (SelectedExam != null && SelectedExam.ExamType == "Topic")
                return "TopicStudentResultError";
            // Any subscription school, or a Subscription exam at any school, uses the subscription
            // error table.
            if (_schoolId >= 5000 || (SelectedExam != null && SelectedExam.ExamType == "Subscription"))
                return "SubscriptionStudentResultError";
            // Reached only for non-Topic exams at schools below 5000, including when no exam is
            // selected.
            return "StudentResultError";
        }

        /// <summary>
        /// Gets the primary key column within the errors table.
        /// </summary>
        private string GetErrorPkColumn()
        {
            // Topic and subscription error tables both key on DbId; only the fallback table uses
            // Id.
            if (SelectedExam != null && SelectedExam.ExamType == "Topic")
                return "DbId";
            if (_schoolId >= 5000 || (SelectedExam != null && SelectedExam.ExamType == "Subscription"))
                return "DbId";
            return "Id";
        }

        /// <summary>
        /// Gets the file path column name within the errors table.
        /// </summary>
        private string GetErrorFilePathColumn()
        {
            // Topic and Subscription exams store the sheet image under ImagePath at any school.
            if (SelectedExam != null && (SelectedExam.ExamType == "Topic" || SelectedExam.ExamType == "Subscription"))
                return "ImagePath";
            // With no exam selected or a Term exam, subscription schools still use ImagePath.
            if (_schoolId >= 5000)
                return "ImagePath";
            // Only the traditional error table names this column FilePath.
            return "FilePath";
        }

        /// <summary>
        /// Gets the remarks column name within the errors table.
        /// </summary>
        private string GetErrorRemarksColumn()
        {
            // Uses the same branching as GetErrorFilePathColumn: ErrorDetail for topic or
            // subscription cases, Remarks otherwise.
            if (SelectedExam != null && (SelectedExam.ExamType == "Topic" || SelectedExam.ExamType == "Subscription"))
                return "ErrorDetail";
            if (_schoolId >= 5000)
                return "ErrorDetail";
            return "Remarks";
        }

        /// <summary>
        /// Initializes the ViewModel.
        /// </summary>
        public void Initialize(int schoolId)
        {
            // Set before the load starts, because LoadExamsAsync reads _schoolId when it queries
            // each exam type.
            _schoolId = schoolId;
            // Fire-and-forget: the caller does not wait for the list. Load failures are handled
            // inside LoadExamsAsync instead of reaching this method.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // Only the exam list is loaded here; per-exam data waits until an exam is chosen.
            await LoadExamsAsync();
        }

        /// <summary>
        /// Loads term, topic and subscription exams.
        /// </summary>
        public async Task LoadExamsAsync()
        {
            // Any failure goes to ExceptionHandler, and Exams keeps its previous contents because
            // the new list is only assigned at the end.
            try
            {
                // 1. Load Terms
                var dtTerm = await _examRepository.GetExamsByTypeAsync(_schoolId, "Term");
                // 2. Load Topics
                var dtTopic = await _examRepository.GetExamsByTypeAsync(_schoolId, "Topic");

                // The list is built separately and assigned once, so bindings see a single
                // collection replacement rather than many item additions.
                var list = new ObservableCollection<ExamChoice>();
                
                // Add placeholder
                list.Add(new ExamChoice { Id = -1, DisplayText = "Select an exam..." });

                // Add Terms
                foreach (DataRow row in dtTerm.Rows)
                {
                    // Null mark columns fall back to defaults: 0 negative, 1 default correct, 0
                    // for both special marks. Text fields fall back to empty strings, and the
                    // display text ends in "(Term)".
                    list.Add(new ExamChoice
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                        TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                        NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0,
                        DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1,
                        SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0,
                        SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0,
                        AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                        ClassName = row["ClassName"]?.ToString() ?? "",
                        SubjectName = row["SubjectName"]?.ToString() ?? "",
                        ExamName = row["ExamName"]?.ToString() ?? "",
                        DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]} (Term)",
                        ExamType = "Term"
                    });
                }

                // Add Topics
                foreach (DataRow row in dtTopic.Rows)
                {
                    // Same mapping as for Term rows, except for the "(Topic)" suffix and the exam
                    // type.
                    list.Add(new ExamChoice
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                        TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                        NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0,
                        DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1,
                        SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0,
                        SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0,
                        AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                        ClassName = row["ClassName"]?.ToString() ?? "",
                        SubjectName = row["SubjectName"]?.ToString() ?? "",
                        ExamName = row["ExamName"]?.ToString() ?? "",
                        DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]} (Topic)",
                        ExamType = "Topic"
                    });
                }

                // 3. Load Subscriptions
                if (_schoolId >= 5000)
                {
                    // Subscription exams are queried only for schools at or above 5000; other
                    // schools get Term and Topic exams only.
                    var dtSub = await _examRepository.GetExamsByTypeAsync(_schoolId, "Subscription");
                    foreach (DataRow row in dtSub.Rows)
                    {
                        // Same mapping as the other exam types, but the display text has no type
                        // suffix.
                        list.Add(new ExamChoice
                        {
                            Id = Convert.ToInt32(row["Id"]),
                            TotalQuestions = Convert.ToInt32(row["TotalQuestions"]),
                            TotalSetCode = Convert.ToInt32(row["TotalSetCode"]),
                            NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0,
                            DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1,
                            SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0,
                            SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0,
                            AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                            ClassName = row["ClassName"]?.ToString() ?? "",
                            SubjectName = row["SubjectName"]?.ToString() ?? "",
                            ExamName = row["ExamName"]?.ToString() ?? "",
                            DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]}",
                            ExamType = "Subscription"
                        });
                    }
                }

                // The placeholder with Id -1 always comes first, so after a reload the selection
                // lands on "Select an exam..." rather than a real exam.
                Exams = list;
                SelectedExam = Exams.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Errors from any of the three repository queries or the row conversions end up
                // here.
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Loads saved results and answer keys for the selected exam.
        /// </summary>
        private async Task LoadExamDataAsync(int examId)
        {
            // Each step is awaited in turn. LoadAnswerKeysAsync and LoadSavedResultsAsync catch
            // their own exceptions, so a failure in either does not stop the later steps.
            try
            {
                // Load answer keys
                await LoadAnswerKeysAsync(examId);

                // Load saved results
                await LoadSavedResultsAsync();

                // Load error entries
                await LoadErrorsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Loads answer keys for the selected exam.
        /// </summary>
        private async Task LoadAnswerKeysAsync(int examId)
        {
            try
            {
                // Replaces the whole key map, keyed by set code and then by question number. If
                // the call throws, the previous exam's keys stay in place.
                _answerKeys = await _answerRepository.GetAnswerKeysAsync(examId, _schoolId);
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Loads saved results for the selected exam.
        /// </summary>
        public async Task LoadSavedResultsAsync()
        {
            // Skips both the case where nothing is selected and the placeholder entry with Id -1.
            if (SelectedExam == null || SelectedExam.Id == -1)
                return;

            try
            {
                // Loads the table for the selected exam; the placeholder check above keeps Id -1
                // out of this query.
                var dt = await _resultRepository.GetSavedResultsAsync(SelectedExam.Id, _schoolId);

                // Refresh serial numbers
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    // Renumbers Sl as 1..n in the order the repository returned the rows,
                    // overwriting any stored value.
                    dt.Rows[i]["Sl"] = i + 1;
                }

                // Remove error markers from display
                foreach (DataRow row in dt.Rows)
                {
                    // Any StudentId, RollNo or SetCode starting with "ERROR" is shown blank. Only
                    // the in-memory table changes here; nothing is written back.
                    if (row["StudentId"]?.ToString()?.StartsWith("ERROR") == true)
                        row["StudentId"] = "";
                    if (row["RollNo"]?.ToString()?.StartsWith("ERROR") == true)
                        row["RollNo"] = "";
                    if (row["SetCode"]?.ToString()?.StartsWith("ERROR") == true)
                        row["SetCode"] = "";
                }

                // Auto-populate student names from roster database
                await AutoPopulateStudentNamesAsync(dt);

                // The grid binds to the table's default view, and the current search text is
                // reapplied to that new view.
                SavedResults = dt.DefaultView;
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                // On failure SavedResults keeps the previous exam's view.
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Normalizes an ID string for comparison (removes leading zeros and trims whitespace).
        /// </summary>
        public static string NormalizeId(string rawId)
        {
            // Null, empty or whitespace-only input gives an empty string, not "0".
            if (string.IsNullOrWhiteSpace(rawId))
                return string.Empty;
            
            // Example: " 00123 " trims to "00123", then "123". An all-zero id such as "000"
            // becomes empty and is returned as "0".
            string trimmed = rawId.Trim().TrimStart('0');
            return string.IsNullOrEmpty(trimmed) ? "0" : trimmed;
        }

        /// <summary>
        /// Returns a filtered DataTable of students registered for the given class,
        /// preserving database ordering (by roll number ascending).
        /// </summary>
        private async Task<DataTable> GetRegisteredStudentsDataTableAsync(string year, string cls)
        {
            // All three branches share @SchoolId; each adds only the parameters its query uses.
            string sql;
            List<SqliteParameter> parameters = new List<SqliteParameter>
            {
                new SqliteParameter("@SchoolId", _schoolId)
            };

            // The branch depends on which filters are present; a year without a class falls to the
            // last branch, and the year is then ignored.
            if (!string.IsNullOrEmpty(year) && !string.IsNullOrEmpty(cls))
            {
                // A class matches with or without a "Class " prefix on either side, ignoring case
                // and the stored value's outer spaces. A year matches exactly or as a substring.
                // Rows are sorted by roll number as an integer, then by student id.
                sql = @"
                    SELECT Id, StudentId, RollNo, StudentName, 
                           COALESCE(AcademicYear, '') as AcademicYear,
                           COALESCE(ClassName, '') as ClassName,
                           COALESCE(SectionName, '') as SectionName,
                           COALESCE(MobileNo, '') as MobileNo
                    FROM SubscriptionStudents
                    WHERE SchoolId = @SchoolId 
                      AND (AcademicYear = @Year OR AcademicYear LIKE @YearLike)
                      AND (TRIM(ClassName) = @Class COLLATE NOCASE 
                           OR TRIM(ClassName) = @ClassWithPrefix COLLATE NOCASE 
                           OR @Class = 'Class ' || TRIM(ClassName) COLLATE NOCASE)
                    ORDER BY CAST(RollNo AS INTEGER) ASC, StudentId ASC";
                // Example: year "2024" and class "8" give @YearLike "%2024%" and @ClassWithPrefix
                // "Class 8".
                parameters.Add(new SqliteParameter("@Year", year));
                parameters.Add(new SqliteParameter("@YearLike", $"%{year}%"));
                parameters.Add(new SqliteParameter("@Class", cls));
                parameters.Add(new SqliteParameter("@ClassWithPrefix", "Class " + cls));
            }
            else if (!string.IsNullOrEmpty(cls))
            {
                // Same query without the year condition.
                sql = @"
                    SELECT Id, StudentId, RollNo, StudentName, 
                           COALESCE(AcademicYear, '') as AcademicYear,
                           COALESCE(ClassName, '') as ClassName,
                           COALESCE(SectionName, '') as SectionName,
                           COALESCE(MobileNo, '') as MobileNo
                    FROM SubscriptionStudents
                    WHERE SchoolId = @SchoolId 
                      AND (TRIM(ClassName) = @Class COLLATE NOCASE 
                           OR TRIM(ClassName) = @ClassWithPrefix COLLATE NOCASE 
                           OR @Class = 'Class ' || TRIM(ClassName) COLLATE NOCASE)
                    ORDER BY CAST(RollNo AS INTEGER) ASC, StudentId ASC";
                // Same class parameters as the first branch, with no year parameters.
                parameters.Add(new SqliteParameter("@Class", cls));
                parameters.Add(new SqliteParameter("@ClassWithPrefix", "Class " + cls));
            }
            else
            {
                // With no class, every student of the school is returned in the same order.
                sql = @"
                    SELECT Id, StudentId, RollNo, StudentName, 
                           COALESCE(AcademicYear, '') as AcademicYear,
                           COALESCE(ClassName, '') as ClassName,
                           COALESCE(SectionName, '') as SectionName,
                           COALESCE(MobileNo, '') as MobileNo
                    FROM SubscriptionStudents
                    WHERE SchoolId = @SchoolId
                    ORDER BY CAST(RollNo AS INTEGER) ASC, StudentId ASC";
            }

            // Returns the query result directly as a DataTable with the six selected columns.
            return await _databaseService.ExecuteQueryAsync(sql, parameters);
        }
    }
}
