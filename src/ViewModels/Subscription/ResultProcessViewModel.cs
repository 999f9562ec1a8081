/*
 * Grades scanned OMR sheets for subscription exams, scoped to one school and the exam picked in
 * the dropdown. Choosing an exam loads its answer keys, its flagged error rows and its saved
 * results. Batch and single scans are graded; clean sheets are upserted as results and the rest
 * become error rows. Error rows are fixed in the correction panel and regraded, and saved results
 * can be edited or deleted from an image viewer. Names come from SubscriptionStudents, matched by
 * normalized ID and then by roll, and the results can be searched, sent by SMS, or exported to
 * Excel or PDF.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.VisualBasic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORLANIX.Data.Enums;
using TORLANIX.Data.Repositories;
using TORLANIX.Logic;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using TORLANIX.Views.Common;
using Alert = TORLANIX.Utils.Alert;

namespace TORLANIX.ViewModels.Subscription
{
    public partial class ResultProcessViewModel : ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;
        private readonly IAnswerRepository _answerRepository;
        private readonly IResultRepository _resultRepository;
        private readonly IErrorRepository _errorRepository;
        private readonly ISettingsRepository _settingsRepository;
        private readonly IApiService _apiService;
        /// <summary>
        /// School scope for every query and repository call below. It stays 0 until Initialize sets
        /// it, so Initialize must run before any load or command.
        /// </summary>
        private int _schoolId;

        /// <summary>
        /// Dropdown source. LoadExamsAsync always puts a placeholder with Id -1 first. The loaders,
        /// the processing methods and delete-all treat Id -1 the same as no selection.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ExamChoice> _exams = new();
        [ObservableProperty] private ExamChoice? _selectedExam;

        /// <summary>
        /// View over the saved results table for the selected exam. Search works by setting its
        /// RowFilter, and both exports read from this view, so they include only rows that pass the
        /// current filter.
        /// </summary>
        [ObservableProperty] private DataView? _savedResults;
        /// <summary>
        /// Cleared while a batch runs so the browse control is disabled. IsNotChecking is its
        /// inverse and is raised whenever this changes.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotChecking))] private bool _isBrowseEnabled = true;
        public bool IsNotChecking => !IsBrowseEnabled;

        [ObservableProperty] private string _searchText = string.Empty;
        /// <summary>
        /// Rows visible in SavedResults after filtering, recounted by ApplySearchFilter.
        /// </summary>
        [ObservableProperty] private int _totalOmrCount;

        /// <summary>
        /// Row chosen in the saved results grid. ViewOmrSheet reads it when opening the viewer, and
        /// the viewer's save callback reads it again when it runs.
        /// </summary>
        [ObservableProperty] private DataRowView? _selectedSavedResult;
        /// <summary>
        /// Answer keys of the selected exam, keyed by set code. BrowseAndProcessAsync compares the
        /// number of sets with TotalSetCode before processing, and each grading call gets the whole
        /// map plus the set to grade against. The map is replaced when the exam changes and
        /// reloaded in the viewer save callback.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> _answerKeys = new();
        /// <summary>
        /// Error rows of the selected exam, numbered from 1 by LoadErrorsAsync. Selecting one fills
        /// the correction panel through OnSelectedInvalidEntryChanged.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ProcessedResult> _invalidEntries = new();
        [ObservableProperty] private ProcessedResult? _selectedInvalidEntry;

        [ObservableProperty] private string _totalCountText = "0";
        [ObservableProperty] private string _errorCountText = "0";
        [ObservableProperty] private double _progressValue;
        [ObservableProperty] private string _progressText = "";
        [ObservableProperty] private bool _isProgressVisible;
        [ObservableProperty] private bool _isProgressCardVisible;
        [ObservableProperty] private bool _isFixPanelVisible;

        /// <summary>
        /// Editable copies of the selected error's IDs and set. UpdateAsync trims them and writes
        /// them back onto the entry, upper-casing the set.
        /// </summary>
        [ObservableProperty] private string _fixStudentId = string.Empty;
        [ObservableProperty] private string _fixRollNo = string.Empty;
        [ObservableProperty] private string _fixSetCode = string.Empty;
        [ObservableProperty] private ImageSource? _selectedImageSource;
        
        // Correction editor properties
        [ObservableProperty] private int _identityType = 1; // 0 = Reg No, 1 = Roll No
        /// <summary>
        /// Only faint or multiple-filled questions of the selected error are listed here.
        /// UpdateAsync writes each row's answer over the same question in the entry's full answer
        /// map.
        /// </summary>
        [ObservableProperty] private ObservableCollection<AnswerEditRow> _fixAnswersList = new();
        [ObservableProperty] private string _correctionToolTitle = "CORRECTION TOOL";
        
        // SMS Dashboard Overlay properties
        [ObservableProperty] private bool _isSmsOverlayVisible;
        /// <summary>
        /// SMS loop progress from 0 to 100, shown next to a whole-number percent and a processed
        /// count.
        /// </summary>
        [ObservableProperty] private double _smsProgress;
        [ObservableProperty] private string _smsPercentText = "0%";
        [ObservableProperty] private string _smsStatusText = "";
        /// <summary>
        /// Disabled, with the button relabeled, while SendSmsAsync runs; its finally block restores
        /// both.
        /// </summary>
        [ObservableProperty] private bool _isSmsEnabled = true;
        [ObservableProperty] private string _smsButtonText = "Send SMS";

        public ResultProcessViewModel(
            IDatabaseService databaseService,
            IExamRepository examRepository,
            IAnswerRepository answerRepository,
            IResultRepository resultRepository,
            IErrorRepository errorRepository,
            ISettingsRepository settingsRepository,
            IApiService apiService)
        {
            _databaseService = databaseService;
            _examRepository = examRepository;
            _answerRepository = answerRepository;
            _resultRepository = resultRepository;
            _errorRepository = errorRepository;
            _settingsRepository = settingsRepository;
            _apiService = apiService;
        }

        /// <summary>
        /// Stores the school scope, then starts loading without waiting for it. The call returns
        /// before the exams are on screen, and the loaders route their own exceptions to
        /// ExceptionHandler.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // Exams load first because LoadErrorsAsync needs SelectedExam. Right after
            // LoadExamsAsync the selection is the placeholder, so this errors load returns at its
            // guard. Real loading happens when the user picks an exam.
            await LoadExamsAsync();
            await LoadErrorsAsync();
        }

        /// <summary>
        /// Clearing SearchText runs ApplySearchFilter on the old view before new data arrives. A
        /// real exam starts LoadExamDataAsync without waiting for it. The placeholder or null
        /// instead empties the saved results, the error list, the error count and the correction
        /// panel.
        /// </summary>
        partial void OnSelectedExamChanged(ExamChoice? value)
        {
            SearchText = string.Empty;
            
            if (value != null && value.Id != -1)
            {
                _ = LoadExamDataAsync(value.Id);
            }
            else
            {
                SavedResults = null;
                InvalidEntries.Clear();
                ErrorCountText = "0";
                IsFixPanelVisible = false;
            }
        }

        /// <summary>
        /// Reads the school's subscription exams, newest first, into ExamChoice items. Missing
        /// numeric columns get defaults: no negative mark, one set, zero questions, one mark per
        /// correct answer and zero special marks. DisplayText joins year, exam name, class and
        /// subject with " | ", an order SendSmsAsync relies on when it splits the text.
        /// </summary>
        public async Task LoadExamsAsync()
        {
            try
            {
                var query = "SELECT * FROM ExamInfo WHERE SchoolId = @Id AND ExamType = 'Subscription' ORDER BY CreatedAt DESC";
                DataTable dt = await _databaseService.ExecuteQueryAsync(query, new List<SqliteParameter>
                {
                    new SqliteParameter("@Id", _schoolId)
                });

                var list = new ObservableCollection<ExamChoice>
                {
                    new ExamChoice { Id = -1, DisplayText = "Select an exam..." }
                };

                foreach (DataRow row in dt.Rows)
                {
                    list.Add(new ExamChoice
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                        ExamName = row["ExamName"]?.ToString() ?? "",
                        ClassName = row["ClassName"]?.ToString() ?? "",
                        SubjectName = row["SubjectName"]?.ToString() ?? "",
                        NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0,
                        TotalSetCode = row["TotalSetCode"] != DBNull.Value ? Convert.ToInt32(row["TotalSetCode"]) : 1,
                        TotalQuestions = row["TotalQuestions"] != DBNull.Value ? Convert.ToInt32(row["TotalQuestions"]) : 0,
                        DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1.0,
                        SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0.0,
                        SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0.0,
                        DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]}"
                    });
                }

                Exams = list;
                // The first item is always the placeholder, so this fires OnSelectedExamChanged
                // with Id -1 and clears whatever the previous exam showed.
                SelectedExam = Exams.FirstOrDefault();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Keys load before anything else because every grading path reads _answerKeys. The errors
        /// and then the results for this exam are refreshed after them.
        /// </summary>
        private async Task LoadExamDataAsync(int examId)
        {
            try
            {
                _answerKeys = await _answerRepository.GetAnswerKeysAsync(examId, _schoolId);
                await LoadErrorsAsync();
                await LoadSavedResultsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Fetches the exam's saved results and rewrites Sl as 1..n in the order returned. It fills
        /// blank student names, publishes the view, then reapplies the current search text so a
        /// refresh keeps the user's filter.
        /// </summary>
        public async Task LoadSavedResultsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1) return;
            try
            {
                var dt = await _resultRepository.GetSavedResultsAsync(SelectedExam.Id, _schoolId);
                for (int i = 0; i < dt.Rows.Count; i++) dt.Rows[i]["Sl"] = i + 1;
                await AutoPopulateStudentNamesAsync(dt);
                SavedResults = dt.DefaultView;
                // Assigning SavedResults above counted all rows; this call applies the filter and
                // recounts.
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Trims spaces and leading zeros so padded IDs compare equal: " 00123 " gives "123", "000"
        /// gives "0", and null or blank gives "". Callers treat "0" as no usable ID.
        /// </summary>
        public static string NormalizeId(string? rawId)
        {
            if (string.IsNullOrWhiteSpace(rawId)) return string.Empty;
            var trimmed = rawId.Trim();
            var normalized = trimmed.TrimStart('0');
            return string.IsNullOrEmpty(normalized) ? "0" : normalized;
        }

        // Builds name lookups keyed by StudentId and by RollNo
        private async Task<(Dictionary<string, string> mapById, Dictionary<string, string> mapByRoll)> BuildStudentLookupMapsAsync()
        {
            // Both maps ignore case and keep the first name stored for a key. The order of the two
            // passes below relies on that: rows from the exam's own year and class go in first, so
            // their names win over the same ID in another class.
            var mapById = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var mapByRoll = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            var dtStudents = await _databaseService.ExecuteQueryAsync(
                "SELECT StudentId, RollNo, StudentName, COALESCE(AcademicYear, '') AS AcademicYear, COALESCE(ClassName, '') AS ClassName FROM SubscriptionStudents WHERE SchoolId = @Id",
                new List<SqliteParameter> { new SqliteParameter("@Id", _schoolId) });

            // A leading "Y" is dropped from the exam's year, the same way it is dropped for each
            // student row below, so "Y10" and "10" compare equal.
            string targetYear = SelectedExam?.AcademicYear?.Trim() ?? "";
            if (targetYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                targetYear = targetYear.Substring(1).Trim();
            }
            string targetClass = SelectedExam?.ClassName?.Trim() ?? "";

            var allRows = dtStudents.Rows.Cast<DataRow>().ToList();

            // Prioritize matching names from the same combination (Year + Class) only
            if (!string.IsNullOrEmpty(targetYear) || !string.IsNullOrEmpty(targetClass))
            {
                // A row matches when year and class are each blank on either side or equal
                // ignoring case. Class also matches with a "Class " prefix on one side, so exam
                // class "8" matches student class "Class 8", and the reverse.
                var comboRows = allRows.Where(r =>
                {
                    string rowYear = r["AcademicYear"]?.ToString()?.Trim() ?? "";
                    if (rowYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        rowYear = rowYear.Substring(1).Trim();
                    }
                    string rowClass = r["ClassName"]?.ToString()?.Trim() ?? "";

                    bool matchYear = string.IsNullOrEmpty(targetYear) || string.IsNullOrEmpty(rowYear) ||
                                     string.Equals(rowYear, targetYear, StringComparison.OrdinalIgnoreCase);

                    bool matchClass = string.IsNullOrEmpty(targetClass) || string.IsNullOrEmpty(rowClass) ||
                                      string.Equals(rowClass, targetClass, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(rowClass, "Class " + targetClass, StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals("Class " + rowClass, targetClass, StringComparison.OrdinalIgnoreCase);

                    return matchYear && matchClass;
                });

                // Rows without a name add nothing. A named row is stored under both its normalized
                // ID and its normalized roll.
                foreach (DataRow row in comboRows)
                {
                    string rowName = row["StudentName"]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(rowName))
                    {
                        string dbId = NormalizeId(row["StudentId"]?.ToString());
                        if (!string.IsNullOrEmpty(dbId) && !mapById.ContainsKey(dbId)) mapById[dbId] = rowName;

                        string dbRoll = NormalizeId(row["RollNo"]?.ToString());
                        if (!string.IsNullOrEmpty(dbRoll) && !mapByRoll.ContainsKey(dbRoll)) mapByRoll[dbRoll] = rowName;
                    }
                }
            }

            // Add remaining rows to act as fallback for schools where master has students from multiple combinations
            foreach (DataRow row in allRows)
            {
                // This second pass visits every row, including the matching ones again.
                // ContainsKey stops it from replacing a stored name, so it only fills keys that no
                // matching row supplied.
                string rowName = row["StudentName"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(rowName))
                {
                    string dbId = NormalizeId(row["StudentId"]?.ToString());
                    if (!string.IsNullOrEmpty(dbId) && !mapById.ContainsKey(dbId)) mapById[dbId] = rowName;

                    string dbRoll = NormalizeId(row["RollNo"]?.ToString());
                    if (!string.IsNullOrEmpty(dbRoll) && !mapByRoll.ContainsKey(dbRoll)) mapByRoll[dbRoll] = rowName;
                }
            }

            return (mapById, mapByRoll);
        }

        /// <summary>
        /// Looks up the registration ID first and falls back to roll only when the ID is blank, all
        /// zeros or unknown. Example: ID "0045" becomes "45"; if mapById has no "45", roll "007" is
        /// tried as "7". Returns "" when neither lookup finds a non-blank name.
        /// </summary>
        private static string MatchStudentName(string? rawStudentId, string? rawRollNo, Dictionary<string, string> mapById, Dictionary<string, string> mapByRoll)
        {
            string studentId = NormalizeId(rawStudentId);
            if (!string.IsNullOrEmpty(studentId) && studentId != "0" && mapById.TryGetValue(studentId, out string? nameById) && !string.IsNullOrWhiteSpace(nameById))
            {
                return nameById;
            }

            string rollNo = NormalizeId(rawRollNo);
            if (!string.IsNullOrEmpty(rollNo) && rollNo != "0" && mapByRoll.TryGetValue(rollNo, out string? nameByRoll) && !string.IsNullOrWhiteSpace(nameByRoll))
            {
                return nameByRoll;
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds both maps from a fresh student query on every call, so each single scan or
        /// correction costs one read of the student table.
        /// </summary>
        private async Task<string> ResolveStudentNameAsync(string? rawStudentId, string? rawRollNo)
        {
            var lookups = await BuildStudentLookupMapsAsync();
            var mapById = lookups.mapById;
            var mapByRoll = lookups.mapByRoll;
            return MatchStudentName(rawStudentId, rawRollNo, mapById, mapByRoll);
        }

        /// <summary>
        /// Fills blank StudentName cells in the loaded table from the student list. Each name found
        /// is also written to StudentResult, so later loads already have it. Any exception ends the
        /// filling quietly and the table is shown with the names filled so far.
        /// </summary>
        private async Task AutoPopulateStudentNamesAsync(DataTable dt)
        {
            try
            {
                // The first pass only looks for a blank name, so the student query is skipped when
                // every row already has one.
                bool needsUpdate = false;
                foreach (DataRow row in dt.Rows)
                {
                    if (string.IsNullOrWhiteSpace(row["StudentName"]?.ToString()))
                    {
                        needsUpdate = true;
                        break;
                    }
                }

                if (!needsUpdate) return;

                var lookups = await BuildStudentLookupMapsAsync();
                var mapById = lookups.mapById;
                var mapByRoll = lookups.mapByRoll;

                // With no students stored nothing can match, so the second pass is skipped.
                if (mapById.Count == 0 && mapByRoll.Count == 0) return;

                foreach (DataRow row in dt.Rows)
                {
                    if (string.IsNullOrWhiteSpace(row["StudentName"]?.ToString()))
                    {
                        string matchedName = MatchStudentName(row["StudentId"]?.ToString(), row["RollNo"]?.ToString(), mapById, mapByRoll);

                        if (!string.IsNullOrWhiteSpace(matchedName))
                        {
                            row["StudentName"] = matchedName;
                            
                            // The write-back needs the row's Id. Without that column, the name is
                            // filled only in memory.
                            if (dt.Columns.Contains("Id") && row["Id"] != DBNull.Value)
                            {
                                int id = Convert.ToInt32(row["Id"]);
                                await _databaseService.ExecuteNonQueryAsync("UPDATE StudentResult SET StudentName = @Name WHERE Id = @Id AND SchoolId = @SchoolId", new List<SqliteParameter>
                                {
                                    new SqliteParameter("@Name", matchedName),
                                    new SqliteParameter("@Id", id),
                                    new SqliteParameter("@SchoolId", _schoolId)
                                });
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds InvalidEntries from the exam's rows in the error table, numbered from 1.
        /// RawAnswers holds question-to-answer JSON, and blank JSON gives an empty map. HasWarning
        /// and WarningDetails are read only when those columns exist; otherwise they default to 0
        /// and "". ErrorDetail becomes the entry's Remarks.
        /// </summary>
        public async Task LoadErrorsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1) return;
            try
            {
                var dt = await _errorRepository.GetErrorsByExamAsync("SubscriptionStudentResultError", SelectedExam.Id, _schoolId);
                // The list is cleared only after the query succeeds, so a failed query leaves the
                // old list visible.
                InvalidEntries.Clear();

                int sl = 1;
                foreach (DataRow row in dt.Rows)
                {
                    InvalidEntries.Add(new ProcessedResult
                    {
                        Sl = sl++,
                        DbId = Convert.ToInt32(row["DbId"]),
                        StudentId = row["StudentId"]?.ToString() ?? "",
                        RollNo = row["RollNo"]?.ToString() ?? "",
                        SetCode = row["SetCode"]?.ToString() ?? "",
                        ImagePath = row["ImagePath"]?.ToString() ?? "",
                        Answers = string.IsNullOrEmpty(row["RawAnswers"]?.ToString())
                                  ? new Dictionary<string, string>()
                                  : JsonConvert.DeserializeObject<Dictionary<string, string>>(row["RawAnswers"].ToString()) ?? new Dictionary<string, string>(),
                        TotalBubbleFillup = row["TotalBubbleFillup"] != DBNull.Value ? Convert.ToInt32(row["TotalBubbleFillup"]) : 0,
                        HasWarning = (row.Table.Columns.Contains("HasWarning") && row["HasWarning"] != DBNull.Value) ? Convert.ToInt32(row["HasWarning"]) : 0,
                        WarningDetails = (!row.Table.Columns.Contains("WarningDetails") || row["WarningDetails"] == DBNull.Value) ? "" : row["WarningDetails"]?.ToString() ?? "",
                        Remarks = row["ErrorDetail"]?.ToString() ?? ""
                    });
                }
                ErrorCountText = InvalidEntries.Count.ToString();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Every change to the search text reapplies the filter. A newly assigned view first sets
        /// the count to all its rows, and ApplySearchFilter then recounts it.
        /// </summary>
        partial void OnSearchTextChanged(string value) => ApplySearchFilter();
        partial void OnSavedResultsChanged(DataView? value) => TotalOmrCount = value?.Count ?? 0;

        /// <summary>
        /// Sets RowFilter to a substring match across ID, roll, name, set and remarks, then updates
        /// TotalOmrCount. A blank search clears the filter; no view sets the count to 0.
        /// </summary>
        private void ApplySearchFilter()
        {
            if (SavedResults == null) { TotalOmrCount = 0; return; }
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                SavedResults.RowFilter = string.Empty;
            }
            else
            {
                // The term sits inside a quoted LIKE pattern in DataView filter syntax. Quotes are
                // doubled, and "[", "%" and "*" are bracketed so they match literally: "O'Neil 5%"
                // becomes "O''Neil 5[%]".
                string term = SearchText.Trim()
                                       .Replace("'", "''") // Escape single quotes
                                       .Replace("[", "[[]")
                                       .Replace("%", "[%]")
                                       .Replace("*", "[*]");
                SavedResults.RowFilter = $"StudentId LIKE '%{term}%' OR RollNo LIKE '%{term}%' OR StudentName LIKE '%{term}%' OR SetCode LIKE '%{term}%' OR Remarks LIKE '%{term}%'";
            }
            TotalOmrCount = SavedResults.Count;
        }

        /// <summary>
        /// Setting the text triggers OnSearchTextChanged, which removes the filter.
        /// </summary>
        [RelayCommand] private void ClearSearch() => SearchText = string.Empty;

        // Image Loader
        partial void OnSelectedInvalidEntryChanged(ProcessedResult? value)
        {
            // A selected error fills the fix fields, opens the panel, adds the image file name to
            // the title and loads the image. A null selection closes the panel and clears the
            // image and the answer rows.
            if (value != null)
            {
                FixStudentId = value.StudentId;
                FixRollNo = value.RollNo;
                FixSetCode = value.SetCode;
                IsFixPanelVisible = true;

                // Update tooltip/title based on selected image name
                string imageName = !string.IsNullOrWhiteSpace(value.ImagePath) ? Path.GetFileName(value.ImagePath) : "";
                CorrectionToolTitle = !string.IsNullOrWhiteSpace(imageName) ? $"CORRECTION TOOL - {imageName}" : "CORRECTION TOOL";

                LoadImage(value.ImagePath);

                // Populate Table with suspicious answers
                FixAnswersList.Clear();
                if (value.Answers != null)
                {
                    // WarningDetails is JSON whose "faint_questions" array lists question keys.
                    // JSON that fails to parse is ignored, and then only multiple-filled answers
                    // are listed.
                    HashSet<string> faintQ = new HashSet<string>();
                    if (!string.IsNullOrWhiteSpace(value.WarningDetails))
                    {
                        try
                        {
                            var obj = JObject.Parse(value.WarningDetails);
                            if (obj["faint_questions"] is JArray arr)
                            {
                                foreach (var item in arr) faintQ.Add(item.ToString());
                            }
                        }
                        catch { }
                    }

                    // Rows follow the map's order. A question that is both faint and "MULTIPLE"
                    // gets the faint label but keeps "MULTIPLE" as its answer. A question that is
                    // only faint keeps the value that was read, so the user can confirm or change
                    // it.
                    foreach (var ans in value.Answers)
                    {
                        // Only include questions with faint marks or multiple answers
                        string q = ans.Key;
                        string val = ans.Value;
                        bool isFaint = faintQ.Contains(q);
                        bool isMultiple = val.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase);

                        if (isFaint || isMultiple)
                        {
                            FixAnswersList.Add(new AnswerEditRow
                            {
                                QuestionNumber = int.Parse(q),
                                StatusText = isFaint ? "হালকা ভরাট ⚠️" : "একাধিক ভরাট ❌",
                                SelectedAnswer = isMultiple ? "MULTIPLE" : val
                            });
                        }
                    }
                }
            }
            else
            {
                IsFixPanelVisible = false;
                SelectedImageSource = null;
                FixAnswersList.Clear();
            }
        }

        /// <summary>
        /// A missing file and any load exception both leave no image, so LoadImage itself does not
        /// throw.
        /// </summary>
        private void LoadImage(string imagePath)
        {
            try
            {
                if (File.Exists(imagePath))
                {
                    SelectedImageSource = new BitmapImage(new Uri(imagePath));
                }
                else
                {
                    SelectedImageSource = null;
                }
            }
            catch
            {
                SelectedImageSource = null;
            }
        }

        // Process Pipeline
        [RelayCommand]
        private async Task BrowseAndProcessAsync(string[]? selectedFiles)
        {
            // Grades a batch of selected sheet images for the selected exam. Recognition and
            // grading run on a worker thread. Clean results and problem sheets are then written in
            // two batches and the processed counter is raised; both lists reload after the worker
            // finishes. Browsing stays disabled for the whole run and is re-enabled in finally.
            if (SelectedExam == null || SelectedExam.Id == -1) return;

            // There must be at least as many answer keys as the exam has sets: with TotalSetCode 4
            // and keys saved only for A, B and C, nothing is processed.
            if (_answerKeys.Count < SelectedExam.TotalSetCode)
            {
                Alert.Warning($"Answer sheet missing. Please save answers for all {SelectedExam.TotalSetCode} sets first.", "Warning");
                return;
            }

            // Progress is reset and the error list emptied up front, because the exam's stored
            // errors are also cleared inside the run.
            IsBrowseEnabled = false;
            TotalCountText = selectedFiles.Length.ToString();
            ErrorCountText = "0";
            ProgressValue = 0;
            IsProgressVisible = true;
            IsProgressCardVisible = true;
            InvalidEntries.Clear();

            try
            {
                await Task.Run(async () =>
                {
                    // The name maps are built once for the whole batch rather than once per sheet.
                    var lookups = await BuildStudentLookupMapsAsync();
                    var mapById = lookups.mapById;
                    var mapByRoll = lookups.mapByRoll;

                    string activeTemplate = await _examRepository.GetActiveTemplateAsync(_schoolId);

                    int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId, "Subscription");
                    string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Subscription");
                    // Old errors for this exam are removed before new ones are written, so
                    // afterwards the error table holds only this batch's problems. Saved results
                    // are kept and upserted.
                    await _errorRepository.ClearErrorsAsync("SubscriptionStudentResultError", SelectedExam.Id, _schoolId);

                    // The callback gets a percent and sets the progress bar through the
                    // dispatcher, since it runs on the worker thread. The exam's question count
                    // and the multiple-fill setting are passed along to recognition.
                    var batchResult = OmrHelper.Recognize(selectedFiles, activeTemplate, threshold, (p) =>
                    {
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            ProgressValue = p;
                            ProgressText = $"Processing... {p}%";
                        });
                    }, SelectedExam.TotalQuestions, multipleBehavior, true);

                    var validResults = new List<StudentResultBatchItem>();
                    var invalidResults = new List<StudentErrorBatchItem>();

                    foreach (var entry in batchResult.Entries)
                    {
                        // Grades with the IdentityType current at this moment. Names are matched
                        // even for sheets that end up in the error table.
                        var result = GradeEntry(entry, SelectedExam, IdentityType, multipleBehavior);
                        result.StudentName = MatchStudentName(result.StudentId, result.RollNo, mapById, mapByRoll);

                        // Only a VALID grade with no scan warning becomes a saved result. Anything
                        // else, including a valid grade on a sheet with a warning, goes to the
                        // error table for review.
                        if (result.Status == ResultStatus.VALID && result.HasWarning == 0)
                        {
                            validResults.Add(new StudentResultBatchItem
                            {
                                StudentId = result.StudentId,
                                RollNo = result.RollNo,
                                StudentName = result.StudentName,
                                SetCode = result.SetCode,
                                TotalMark = result.FullMarks,
                                ObtainedMark = result.ObtainedMarks,
                                CorrectAnswers = result.CorrectCount,
                                WrongAnswers = result.WrongCount,
                                NegativeMarks = result.NegMarks,
                                TotalBubbleFillup = result.TotalBubbleFillup,
                                Status = result.Status.ToString(),
                                Remarks = "",
                                HasWarning = result.HasWarning,
                                WarningDetails = result.WarningDetails,
                                ImagePath = result.ImagePath,
                                RawAnswers = JsonConvert.SerializeObject(result.Answers)
                            });
                        }
                        else
                        {
                            invalidResults.Add(new StudentErrorBatchItem
                            {
                                FilePath = result.ImagePath,
                                StudentId = result.StudentId,
                                RollNo = result.RollNo,
                                SetCode = result.SetCode,
                                Remarks = result.Remarks,
                                RawAnswersJson = JsonConvert.SerializeObject(result.Answers),
                                TotalBubbleFillup = result.TotalBubbleFillup,
                                HasWarning = result.HasWarning,
                                WarningDetails = result.WarningDetails
                            });
                        }
                    }

                    // Bulk 2: Success Results Transaction
                    if (validResults.Count > 0)
                    {
                        // The last argument says whether IdentityType is the roll-number mode for
                        // this upsert.
                        await _resultRepository.UpsertResultsBatchAsync(SelectedExam.Id, _schoolId, validResults, IdentityType == (int)IdIdentificationMode.RollNo);
                    }

                    // Bulk 3: Error Results Transaction
                    if (invalidResults.Count > 0)
                    {
                        await _errorRepository.UpsertErrorsBatchAsync("SubscriptionStudentResultError", SelectedExam.Id, _schoolId, invalidResults);
                    }

                    // The counter rises by every recognized sheet, valid or not.
                    await _settingsRepository.IncrementProcessedOmrCountAsync("Subscription", batchResult.Entries.Count);
                    OmrTemplateCatalogService.TrackOmrProcessAsync(_schoolId, null, batchResult.Entries.Count, false);
                });

                // Runs after the worker finishes. Errors reload before results, matching the order
                // used when an exam is selected.
                ProgressText = "Processing Complete.";
                IsProgressVisible = false;
                await LoadErrorsAsync();
                await LoadSavedResultsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsBrowseEnabled = true;
            }
        }

        /// <summary>
        /// Treats blank text, anything starting with "ERROR", "EMPTY", "NONE", "EMPTY_VAL", and
        /// text made only of zeros, spaces, "?" or "*" as no ID, ignoring case. Example: "00?0" and
        /// " 000 " are missing, while "0120" is not.
        /// </summary>
        private static bool IsIdMissing(string? id)
        {
            if (string.IsNullOrWhiteSpace(id)) return true;

            string cleaned = id.Trim().ToUpperInvariant();
            if (cleaned.StartsWith("ERROR") || cleaned.Equals("EMPTY") || cleaned.Equals("NONE") || cleaned.Equals("EMPTY_VAL"))
                return true;

            // Also treat purely zeroed or question mark placeholders as missing/blank
            if (cleaned.All(c => c == '0' || c == ' ' || c == '?' || c == '*'))
                return true;

            return false;
        }

        /// <summary>
        /// Decides a sheet's status in a fixed order: template mismatch, then set code, then
        /// identity, then grading. The first failing check returns early, so marks and counts stay
        /// unset on ERROR and ID_ERR results.
        /// </summary>
        private ProcessedResult GradeEntry(OmrHelper.OmrEntry entry, ExamChoice choice, int idType, string multipleBehavior)
        {
            bool isSetError = string.IsNullOrWhiteSpace(entry.SetCode) || 
                              entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || 
                              entry.SetCode.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) || 
                              entry.SetCode.Equals("NONE", StringComparison.OrdinalIgnoreCase);

            bool isRegMissing = IsIdMissing(entry.RegNo);
            bool isRollMissing = IsIdMissing(entry.RollNo);

            // Counts answers that are not blank, "NONE", "EMPTY" or an error marker. It is used
            // only to spot a sheet where nothing at all was read.
            int bubbleCount = entry.Answers?.Values.Count(v => !string.IsNullOrWhiteSpace(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) && !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) ?? 0;

            // 1. Mismatched template check
            if (entry.HasTemplateMismatch || (isSetError && isRegMissing && isRollMissing && bubbleCount == 0))
            {
                // A sheet counts as the wrong template when recognition says so, or when the set,
                // both IDs and every answer are unreadable together. Such a result carries only
                // its image path.
                return new ProcessedResult
                {
                    Status = ResultStatus.ERROR,
                    Remarks = "Template Mismatch: The uploaded OMR sheet does not match the active template.",
                    ImagePath = entry.ImagePath
                };
            }

            // Single version schools don't fill version bubbles
            if (choice.TotalSetCode == 1 && isSetError)
            {
                // With one set, an unread set bubble defaults to "A". This also changes the
                // caller's entry, and ProcessSingleScanAsync later saves entry.SetCode, so it
                // stores "A" as well.
                entry.SetCode = "A";
                isSetError = false;
            }

            // Unreadable IDs and set are stored as "" rather than as the raw marker.
            // TotalBubbleFillup, unlike bubbleCount above, still counts whitespace-only and
            // error-marked answers.
            var result = new ProcessedResult
            {
                StudentId = isRegMissing ? "" : (entry.RegNo ?? ""),
                RollNo = isRollMissing ? "" : (entry.RollNo ?? ""),
                SetCode = isSetError ? "" : (entry.SetCode ?? ""),
                Answers = entry.Answers ?? new Dictionary<string, string>(),
                ImagePath = entry.ImagePath,
                TotalBubbleFillup = entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0
            };

            if (isSetError)
            {
                result.Status = ResultStatus.ERROR;
                result.Remarks = "Invalid or unreadable Set Code.";
                return result;
            }

            // Which IDs are required depends on idType: registration only, roll only, or both.
            // Example: in roll mode, a sheet with a roll but no registration number passes this
            // check.
            bool isInvalid = (idType == (int)IdIdentificationMode.RegNo && isRegMissing) || (idType == (int)IdIdentificationMode.RollNo && isRollMissing) || (idType == (int)IdIdentificationMode.Both && (isRegMissing || isRollMissing));
            if (isInvalid)
            {
                result.Status = ResultStatus.ID_ERR;
                result.Remarks = idType == (int)IdIdentificationMode.RollNo ? "Roll Number is missing or unreadable." : (idType == (int)IdIdentificationMode.RegNo ? "Registration Number is missing or unreadable." : "Registration/Roll Number is missing.");
                return result;
            }

            // Only the exact text "ShowInCorrection", ignoring case, turns on the flag passed to
            // GradingService.
            bool showInCorrection = string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase);
            // Grading phase continues
            var gradeResult = GradingService.GradeEntry(entry.Answers ?? new Dictionary<string, string>(), choice, _answerKeys, result.SetCode, showInCorrection);
            result.Status = gradeResult.Status;
            result.Remarks = gradeResult.Remarks;
            result.FullMarks = gradeResult.FullMarks;
            result.ObtainedMarks = gradeResult.ObtainedMarks;
            result.CorrectCount = gradeResult.CorrectCount;
            result.WrongCount = gradeResult.WrongCount;
            result.NegMarks = gradeResult.NegMarks;
            // The warning comes from the scan entry, not from grading; BrowseAndProcessAsync uses
            // it to send warned sheets to the error table.
            result.HasWarning = entry.HasWarning ? 1 : 0;
            result.WarningDetails = entry.WarningDetails;

            return result;
        }
        /// <summary>
        /// Grades one sheet from a live scan and stores it at once. It returns a success flag, a
        /// message, the roll to show, and the obtained mark with one decimal, such as "37.5" or
        /// "40.0". Any exception becomes a false result carrying the exception's message instead of
        /// being thrown.
        /// </summary>
        public async Task<(bool Success, string Remarks, string Rollno, string ObtainMark)> ProcessSingleScanAsync(OmrHelper.OmrEntry entry)
        {
            if (SelectedExam == null || SelectedExam.Id == -1) 
                return (false, "No exam selected.", "", "");

            try
            {
                // Enforce exam question count boundary
                if (SelectedExam.TotalQuestions > 0 && entry.Answers != null)
                {
                    // Keeps only numeric keys up to the exam's question count: with 50 questions,
                    // "50" stays while "51" and non-numeric keys are dropped. When the count is 0
                    // this block is skipped and all answers stay.
                    var trimmed = new Dictionary<string, string>();
                    foreach (var kv in entry.Answers)
                    {
                        if (int.TryParse(kv.Key, out int qNo) && qNo <= SelectedExam.TotalQuestions)
                        {
                            trimmed[kv.Key] = kv.Value;
                        }
                    }
                    entry.Answers = trimmed;
                }

                // The setting is read for each scan, so a change applies to the next sheet.
                string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Subscription");
                var result = GradeEntry(entry, SelectedExam, IdentityType, multipleBehavior);

                // Errors, missing IDs, a missing key and any scan warning are written to the error
                // table and reported as flagged. Any other status falls through and is saved as a
                // result.
                if (result.Status == ResultStatus.ERROR || result.Status == ResultStatus.ID_ERR || result.Status == ResultStatus.NO_KEY || entry.HasWarning)
                {
                    // Here only values starting with "ERROR" are blanked. Other markers that
                    // GradeEntry treats as missing are stored as they were read.
                    await _errorRepository.UpsertErrorsBatchAsync("SubscriptionStudentResultError", SelectedExam.Id, _schoolId, new List<StudentErrorBatchItem>
                    {
                        new StudentErrorBatchItem
                        {
                            FilePath = entry.ImagePath ?? "",
                            StudentId = entry.RegNo?.StartsWith("ERROR") ?? false ? "" : (entry.RegNo ?? ""),
                            RollNo = entry.RollNo?.StartsWith("ERROR") ?? false ? "" : (entry.RollNo ?? ""),
                            SetCode = entry.SetCode?.StartsWith("ERROR") ?? false ? "" : (entry.SetCode ?? ""),
                            Remarks = result.Remarks,
                            RawAnswersJson = JsonConvert.SerializeObject(entry.Answers),
                            HasWarning = entry.HasWarning ? 1 : 0,
                            WarningDetails = entry.WarningDetails
                        }
                    });

                    // Invoke returns once the reload has started, not when it finishes.
                    Application.Current?.Dispatcher.Invoke(() => LoadErrorsAsync());
                    // The roll shown is "N/A" when it is null or starts with "ERROR".
                    string flaggedRoll = entry.RollNo?.StartsWith("ERROR") ?? false ? "N/A" : (entry.RollNo ?? "N/A");
                    return (false, "Flagged: " + result.Remarks, flaggedRoll, result.ObtainedMarks.ToString("F1"));
                }

                string studentIdStr = entry.RegNo?.StartsWith("ERROR") ?? false ? "" : (entry.RegNo ?? "");
                string rollNoStr = entry.RollNo?.StartsWith("ERROR") ?? false ? "" : (entry.RollNo ?? "");
                // The name lookup uses the same strings that are saved; normalization still lets
                // "0012" match a stored "12".
                string resolvedName = await ResolveStudentNameAsync(studentIdStr, rollNoStr);

                await _resultRepository.UpsertResultAsync(
                    SelectedExam.Id,
                    _schoolId,
                    studentIdStr, rollNoStr, resolvedName, entry.SetCode ?? "",
                    result.FullMarks, result.ObtainedMarks, result.CorrectCount, result.WrongCount, result.NegMarks,
                    entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0,
                    result.Status.ToString(), "", IdentityType == (int)IdIdentificationMode.RollNo, entry.HasWarning ? 1 : 0, entry.WarningDetails, entry.ImagePath ?? "", JsonConvert.SerializeObject(entry.Answers));

                // Removes any earlier error row for the same image path, so a sheet that failed
                // before and passes now drops out of the correction list.
                await _errorRepository.DeleteErrorByPathAsync("SubscriptionStudentResultError", "ImagePath", SelectedExam.Id, _schoolId, entry.ImagePath ?? "");
                // Both reloads are started on the UI thread, and neither is awaited before the
                // result is returned.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    LoadSavedResultsAsync();
                    LoadErrorsAsync();
                });
                return (true, "Valid & Saved.", rollNoStr, result.ObtainedMarks.ToString("F1"));
            }
            catch (Exception ex)
            {
                return (false, "Process Error: " + ex.Message, "", "");
            }
        }

        /// <summary>
        /// Saves the correction panel for the selected error. The fixed IDs and set, plus the
        /// edited answers merged over the original answers, are regraded. A non-VALID grade shows
        /// its remarks and the entry stays listed. A VALID grade is upserted as a result, its error
        /// row is deleted by DbId, and a neighbouring entry is selected.
        /// </summary>
        [RelayCommand]
        private async Task UpdateAsync()
        {
            if (SelectedInvalidEntry == null || SelectedExam == null) return;

            try
            {
                // The entry itself is changed before grading, so a rejected correction still shows
                // the edited values in memory.
                var row = SelectedInvalidEntry;
                row.StudentId = FixStudentId.Trim();
                row.RollNo = FixRollNo.Trim();
                row.SetCode = FixSetCode.Trim().ToUpper();

                // This is a copy of the original answers with the edited questions overwritten;
                // questions not shown in the panel keep their recognized value.
                var dictAnswers = new Dictionary<string, string>(row.Answers ?? new Dictionary<string, string>());
                foreach (var item in FixAnswersList)
                {
                    dictAnswers[item.QuestionNumber.ToString()] = item.SelectedAnswer ?? "";
                }
                row.Answers = dictAnswers;

                // Counts every non-empty value except "NONE" and "EMPTY", so "MULTIPLE" still
                // counts as filled.
                row.TotalBubbleFillup = dictAnswers.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase));
                
                row.StudentName = await ResolveStudentNameAsync(row.StudentId, row.RollNo);


                string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Subscription");
                bool showInCorrection = string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase);

                // Grades directly through GradingService, skipping GradeEntry's template and ID
                // checks. The set is whatever was typed, upper-cased.
                var result = GradingService.GradeEntry(row.Answers, SelectedExam, _answerKeys, row.SetCode, showInCorrection);
                row.Status = result.Status;
                row.Remarks = result.Remarks;
                row.FullMarks = result.FullMarks;
                row.ObtainedMarks = result.ObtainedMarks;
                row.CorrectCount = result.CorrectCount;
                row.WrongCount = result.WrongCount;
                row.NegMarks = result.NegMarks;

                if (row.Status != ResultStatus.VALID)
                {
                    Alert.Warning(row.Remarks, "Warning");
                    return;
                }

                // The result is saved with HasWarning 0, empty warning details and "" for raw
                // answers; the image path is kept.
                await _resultRepository.UpsertResultAsync(
                    SelectedExam.Id,
                    _schoolId,
                    row.StudentId, row.RollNo, row.StudentName, row.SetCode,
                    row.FullMarks, row.ObtainedMarks, row.CorrectCount, row.WrongCount, row.NegMarks, row.TotalBubbleFillup,
                    row.Status.ToString(), "", IdentityType == (int)IdIdentificationMode.RollNo, 0, "", row.ImagePath ?? "", "");

                await _databaseService.ExecuteNonQueryAsync("DELETE FROM SubscriptionStudentResultError WHERE DbId = @DbId",
                    new List<SqliteParameter> { new SqliteParameter("@DbId", row.DbId) });

                // The index is taken before removal, so the item that moves into that slot becomes
                // the new selection. Example: removing index 2 of 3 leaves 2 items; 2 is not below
                // 2, so the last item, index 1, is chosen. Each new selection refills the panel.
                int currentIndex = InvalidEntries.IndexOf(SelectedInvalidEntry);
                InvalidEntries.Remove(row);

                ErrorCountText = InvalidEntries.Count.ToString();
                if (InvalidEntries.Count > 0)
                {
                    if (currentIndex < InvalidEntries.Count)
                    {
                        SelectedInvalidEntry = InvalidEntries[currentIndex];
                    }
                    else
                    {
                        SelectedInvalidEntry = InvalidEntries[InvalidEntries.Count - 1];
                    }
                }
                else
                {
                    SelectedInvalidEntry = null;
                }

                // Results reload so the corrected sheet appears in the saved grid.
                await LoadSavedResultsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// After a yes/no prompt, deletes only the selected error row and then selects a neighbour
        /// the same way UpdateAsync does. No result is written.
        /// </summary>
        [RelayCommand]
        private async Task DeleteErrorAsync()
        {
            if (SelectedInvalidEntry == null) return;

            var res = MessageBox.Show("Are you sure you want to delete this invalid entry?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                await _databaseService.ExecuteNonQueryAsync("DELETE FROM SubscriptionStudentResultError WHERE DbId = @DbId",
                    new List<SqliteParameter> { new SqliteParameter("@DbId", SelectedInvalidEntry.DbId) });

                int currentIndex = InvalidEntries.IndexOf(SelectedInvalidEntry);
                InvalidEntries.Remove(SelectedInvalidEntry);

                ErrorCountText = InvalidEntries.Count.ToString();
                if (InvalidEntries.Count > 0)
                {
                    if (currentIndex < InvalidEntries.Count)
                    {
                        SelectedInvalidEntry = InvalidEntries[currentIndex];
                    }
                    else
                    {
                        SelectedInvalidEntry = InvalidEntries[InvalidEntries.Count - 1];
                    }
                }
                else
                {
                    SelectedInvalidEntry = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// After confirmation, removes every saved result and every error row for the exam, then
        /// reloads both lists so the screen matches the emptied tables.
        /// </summary>
        [RelayCommand]
        private async Task DeleteResultsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1) return;
            var res = MessageBox.Show("Are you sure you want to delete ALL saved results and error correction records for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res != MessageBoxResult.Yes) return;

            try
            {
                await _resultRepository.DeleteResultsByExamAsync(SelectedExam.Id, _schoolId);
                await _errorRepository.ClearErrorsAsync("SubscriptionStudentResultError", SelectedExam.Id, _schoolId);
                
                await LoadSavedResultsAsync();
                await LoadErrorsAsync();
                Alert.Success("All results and error correction records deleted.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Opens a modal image viewer for the selected saved result, passing the row's values and
        /// two callbacks: one saves edited registration, roll and set, and one deletes the result.
        /// Each column is read only if it exists, so a missing column gives "", and a missing Id
        /// gives 0, which sends both callbacks down their paths for rows with no stored Id.
        /// </summary>
        [RelayCommand]
        private void ViewOmrSheet()
        {
            if (SelectedSavedResult == null)
            {
                Alert.Warning("Please select a student result row from the list to view the OMR sheet.", "Warning");
                return;
            }

            int resultId = SelectedSavedResult.Row.Table.Columns.Contains("Id") && SelectedSavedResult["Id"] != DBNull.Value ? Convert.ToInt32(SelectedSavedResult["Id"]) : 0;
            var imagePath = SelectedSavedResult.Row.Table.Columns.Contains("ImagePath") ? SelectedSavedResult["ImagePath"]?.ToString() ?? "" : "";
            var studentId = SelectedSavedResult.Row.Table.Columns.Contains("StudentId") ? SelectedSavedResult["StudentId"]?.ToString() ?? "" : "";
            var rollNo = SelectedSavedResult.Row.Table.Columns.Contains("RollNo") ? SelectedSavedResult["RollNo"]?.ToString() ?? "" : "";
            var setCode = SelectedSavedResult.Row.Table.Columns.Contains("SetCode") ? SelectedSavedResult["SetCode"]?.ToString() ?? "" : "";
            var name = SelectedSavedResult.Row.Table.Columns.Contains("StudentName") ? SelectedSavedResult["StudentName"]?.ToString() ?? "" : "";
            var remarks = SelectedSavedResult.Row.Table.Columns.Contains("Remarks") ? SelectedSavedResult["Remarks"]?.ToString() ?? "" : "";
            var warningDetails = SelectedSavedResult.Row.Table.Columns.Contains("WarningDetails") ? SelectedSavedResult["WarningDetails"]?.ToString() ?? "" : "";

            // The viewer opens only when the image file exists.
            if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
            {
                Alert.Warning("OMR sheet image file was not found for the selected result.", "Warning");
                return;
            }

            var viewer = new OmrImagePreviewWindow(
                imagePath,
                studentId,
                rollNo,
                setCode,
                remarks,
                warningDetails,
                async (newReg, newRoll, newSet) =>
                {
                    // Keys are reloaded here so that a key saved after the exam was selected is
                    // used.
                    if (SelectedExam != null)
                    {
                        _answerKeys = await _answerRepository.GetAnswerKeysAsync(SelectedExam.Id, _schoolId);

                        // Single-set exams always use "A". Otherwise a blank set means "A", and
                        // other input is trimmed and upper-cased, so " b " becomes "B".
                        if (SelectedExam.TotalSetCode == 1) newSet = "A";
                        string targetSet = string.IsNullOrWhiteSpace(newSet) ? "A" : newSet.Trim().ToUpper();

                        // An unknown set is refused, and the callback returns false, unless the
                        // exam has one set and "A" has a key. With no keys loaded at all, this
                        // check is skipped.
                        if (_answerKeys != null && _answerKeys.Count > 0 && !_answerKeys.ContainsKey(targetSet))
                        {
                            if (SelectedExam.TotalSetCode == 1 && _answerKeys.ContainsKey("A"))
                            {
                                targetSet = "A";
                                newSet = "A";
                            }
                            else
                            {
                                Alert.Warning($"No answer key found for Set {targetSet}.", "Warning");
                                return false;
                            }
                        }

                        // Raw answers come from the saved row's JSON and are what the regrade
                        // works on.
                        Dictionary<string, string>? rawAnswers = null;
                        if (SelectedSavedResult.Row.Table.Columns.Contains("RawAnswers") && SelectedSavedResult["RawAnswers"] != DBNull.Value)
                        {
                            string rawJson = SelectedSavedResult["RawAnswers"]?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(rawJson))
                            {
                                rawAnswers = JsonConvert.DeserializeObject<Dictionary<string, string>>(rawJson);
                            }
                        }

                        // Re-run grading using the raw answers and the target set's answer key
                        if (rawAnswers != null && rawAnswers.Count > 0 && _answerKeys != null && _answerKeys.ContainsKey(targetSet))
                        {
                            // Regrading needs both raw answers and a key for the chosen set. Its
                            // status, remarks and warning fields replace the stored ones.
                            string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Subscription");
                            bool showInCorrection = string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase);
                            var result = GradingService.GradeEntry(rawAnswers, SelectedExam, _answerKeys, targetSet, showInCorrection);

                            // A row with an Id is updated in place. Otherwise a new result is
                            // upserted with the row's name and image path.
                            if (resultId > 0)
                            {
                                await _resultRepository.UpdateSingleResultByIdAsync(
                                    resultId, newReg, newRoll, targetSet, result.FullMarks, result.ObtainedMarks,
                                    result.CorrectCount, result.WrongCount, result.NegMarks, result.Status.ToString(), result.Remarks,
                                    result.HasWarning, result.WarningDetails, "");
                            }
                            else
                            {
                                // Move from error to saved: row not in database yet
                                await _resultRepository.UpsertResultAsync(
                                    SelectedExam.Id,
                                    _schoolId,
                                    newReg,
                                    newRoll,
                                    name,
                                    targetSet,
                                    result.FullMarks,
                                    result.ObtainedMarks,
                                    result.CorrectCount,
                                    result.WrongCount,
                                    result.NegMarks,
                                    rawAnswers.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)),
                                    result.Status.ToString(),
                                    result.Remarks,
                                    IdentityType == (int)IdIdentificationMode.RollNo,
                                    result.HasWarning,
                                    result.WarningDetails,
                                    imagePath,
                                    "");
                            }
                        }
                        else if (resultId > 0)
                        {
                            // Fallback if no raw answers or key are present
                            await _resultRepository.UpdateSingleResultByIdAsync(resultId, newReg, newRoll, targetSet, 0, 0, 0, 0, 0, "VALID", "", 0, "", "");
                        }
                        else
                        {
                            // Fallback create
                            double fullMark = SelectedSavedResult.Row.Table.Columns.Contains("FullMark") ? Convert.ToDouble(SelectedSavedResult["FullMark"]) : 0;
                            // With neither raw answers nor a key, and no Id, the row's stored
                            // marks and counts are copied unchanged, and the status is written as
                            // VALID.
                            double obtainedMark = SelectedSavedResult.Row.Table.Columns.Contains("ObtainedMark") ? Convert.ToDouble(SelectedSavedResult["ObtainedMark"]) : 0;
                            int bubbleCnt = SelectedSavedResult.Row.Table.Columns.Contains("TotalBubbleFillup") ? Convert.ToInt32(SelectedSavedResult["TotalBubbleFillup"]) : 0;
                            int correctCnt = SelectedSavedResult.Row.Table.Columns.Contains("CorrectAnswers") ? Convert.ToInt32(SelectedSavedResult["CorrectAnswers"]) : 0;
                            int wrongCnt = SelectedSavedResult.Row.Table.Columns.Contains("WrongAnswers") ? Convert.ToInt32(SelectedSavedResult["WrongAnswers"]) : 0;
                            double negMarks = SelectedSavedResult.Row.Table.Columns.Contains("NegativeMarks") ? Convert.ToDouble(SelectedSavedResult["NegativeMarks"]) : 0;

                            await _resultRepository.UpsertResultAsync(
                                SelectedExam.Id,
                                _schoolId,
                                newReg,
                                newRoll,
                                name,
                                targetSet,
                                fullMark,
                                obtainedMark,
                                correctCnt,
                                wrongCnt,
                                negMarks,
                                bubbleCnt,
                                "VALID",
                                remarks,
                                IdentityType == (int)IdIdentificationMode.RollNo,
                                0,
                                warningDetails,
                                imagePath,
                                "");
                        }
                    }
                    else if (resultId > 0)
                    {
                        // With no exam selected, a row with an Id still gets its new IDs and set,
                        // with marks and counts zeroed and the status set to VALID.
                        await _resultRepository.UpdateSingleResultByIdAsync(resultId, newReg, newRoll, newSet, 0, 0, 0, 0, 0, "VALID", "", 0, "", "");
                    }

                    // The reload runs on the UI thread when a dispatcher exists. Unwrap makes the
                    // callback wait for the async reload to finish, not just for it to start.
                    if (Application.Current?.Dispatcher != null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(async () => await LoadSavedResultsAsync()).Task.Unwrap();
                    }
                    else
                    {
                        await LoadSavedResultsAsync();
                    }
                    return true;
                },
                async () =>
                {
                    // Deletes by Id when one is known. Otherwise it deletes the exam's result
                    // whose roll or registration matches this row, depending on IdentityType.
                    if (resultId > 0)
                    {
                        await _resultRepository.DeleteSingleResultByIdAsync(resultId);
                    }
                    else if (SelectedExam != null)
                    {
                        // The column name is one of two fixed strings, so only the key value goes
                        // in as a parameter.
                        string columnName = IdentityType == (int)IdIdentificationMode.RollNo ? "RollNo" : "StudentId";
                        string keyValue = IdentityType == (int)IdIdentificationMode.RollNo ? rollNo : studentId;
                        string query = $"DELETE FROM StudentResult WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {columnName} = @Key";
                        await _databaseService.ExecuteNonQueryAsync(query, new List<SqliteParameter>
                        {
                            new SqliteParameter("@ExamId", SelectedExam.Id),
                            new SqliteParameter("@SchoolId", _schoolId),
                            new SqliteParameter("@Key", keyValue)
                        });
                    }

                    if (Application.Current?.Dispatcher != null)
                    {
                        await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            // The selection is cleared before the reload because the deleted row
                            // is gone.
                            SelectedSavedResult = null;
                            await LoadSavedResultsAsync();
                        }).Task.Unwrap();
                    }
                    else
                    {
                        SelectedSavedResult = null;
                        await LoadSavedResultsAsync();
                    }
                    return true;
                });

            // ShowDialog blocks until the viewer closes; the two callbacks run while it is open.
            viewer.ShowDialog();
        }

        /// <summary>
        /// Sends one SMS for each saved result of the exam whose student has a mobile number.
        /// Results and students are read synchronously, the lookups are built, and then a worker
        /// thread posts each message and reports progress through the dispatcher. The button stays
        /// disabled for the whole run, and finally hides the overlay, including after an early
        /// return.
        /// </summary>
        [RelayCommand]
        private async Task SendSmsAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || SavedResults == null || SavedResults.Count == 0)
            {
                Alert.Warning("No results to send SMS.", "Warning");
                return;
            }

            IsSmsEnabled = false;
            SmsButtonText = "Sending...";

            try
            {
                // Reads every saved result for the exam from the table, so the grid's search
                // filter does not limit who is messaged.
                var dt = _databaseService.ExecuteQuery(@"
                    SELECT sr.StudentId, sr.StudentName, sr.RollNo, sr.SetCode, sr.ObtainedMark, sr.TotalBubbleFillup, 
                           sr.CorrectAnswers, sr.WrongAnswers, sr.NegativeMarks
                    FROM StudentResult sr
                    WHERE sr.ExamId = @ExamId AND sr.SchoolId = @SchoolId",
                    new List<SqliteParameter> { new("@ExamId", SelectedExam.Id), new("@SchoolId", _schoolId) });

                // The class name prefers the student's own non-blank ClassName, then the linked
                // class's name, then "".
                var studentsDt = _databaseService.ExecuteQuery(@"
                    SELECT ss.StudentId, ss.RollNo, ss.StudentName, ss.MobileNo,
                           COALESCE(NULLIF(TRIM(ss.ClassName), ''), cls.ClassName, '') AS ResolvedClassName
                    FROM SubscriptionStudents ss
                    LEFT JOIN Classes cls ON ss.ClassId = cls.Id
                    WHERE ss.SchoolId = @SchoolId",
                    new List<SqliteParameter> { new("@SchoolId", _schoolId) });

                // Keys here are first-in-wins, as in the name lookups, but there is no year or
                // class priority.
                var smsById = new Dictionary<string, (string Name, string Mobile, string ClassName)>(StringComparer.OrdinalIgnoreCase);
                var smsByRoll = new Dictionary<string, (string Name, string Mobile, string ClassName)>(StringComparer.OrdinalIgnoreCase);

                foreach (DataRow s in studentsDt.Rows)
                {
                    string name = s["StudentName"]?.ToString()?.Trim() ?? "";
                    string mobile = s["MobileNo"]?.ToString()?.Trim() ?? "";
                    string cls = s["ResolvedClassName"]?.ToString()?.Trim() ?? "";

                    string normId = NormalizeId(s["StudentId"]?.ToString());
                    if (!string.IsNullOrEmpty(normId) && !smsById.ContainsKey(normId))
                        smsById[normId] = (name, mobile, cls);

                    string normRoll = NormalizeId(s["RollNo"]?.ToString());
                    if (!string.IsNullOrEmpty(normRoll) && !smsByRoll.ContainsKey(normRoll))
                        smsByRoll[normRoll] = (name, mobile, cls);
                }

                int total = dt.Rows.Count;
                // This is reached when the table has no results for the exam even though the view
                // was not empty; finally still resets the button.
                if (total == 0)
                {
                    Alert.Warning("No results found to send SMS.", "Warning");
                    return;
                }

                IsSmsOverlayVisible = true;
                SmsProgress = 0;
                SmsPercentText = "0%";
                SmsStatusText = $"Processed 0 of {total}";

                int sentCount = 0;
                int processedCount = 0;

                await Task.Run(async () =>
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        // The row is counted before the attempt, so a row that throws or has no
                        // mobile number still advances the progress.
                        processedCount++;
                        try
                        {
                            string rawId = row["StudentId"]?.ToString() ?? "";
                            string rawRoll = row["RollNo"]?.ToString() ?? "";

                            string cleanId = NormalizeId(rawId);
                            string cleanRoll = NormalizeId(rawRoll);

                            var defaultValues = ("", "", "");
                            (string StudentName, string MobileNo, string ClassName) = defaultValues;

                            // Looks up the ID first and then the roll, as MatchStudentName does.
                            // If neither is found, the mobile stays "" and the row is skipped.
                            if (!string.IsNullOrEmpty(cleanId) && cleanId != "0" && smsById.TryGetValue(cleanId, out var valById))
                            {
                                (StudentName, MobileNo, ClassName) = valById;
                            }
                            else if (!string.IsNullOrEmpty(cleanRoll) && cleanRoll != "0" && smsByRoll.TryGetValue(cleanRoll, out var valByRoll))
                            {
                                (StudentName, MobileNo, ClassName) = valByRoll;
                            }

                            string mobile = MobileNo;
                            if (!string.IsNullOrWhiteSpace(mobile))
                            {
                                string obtMark = row["ObtainedMark"]?.ToString() ?? "";
                                string bubbles = row["TotalBubbleFillup"]?.ToString() ?? "";
                                string correct = row["CorrectAnswers"]?.ToString() ?? "";
                                string wrong = row["WrongAnswers"]?.ToString() ?? "";
                                string neg = row["NegativeMarks"]?.ToString() ?? "";

                                // The name prefers the saved result's name, then the student
                                // list's, then "Student". The class prefers the student list's,
                                // then the exam's, then "N/A".
                                string name = !string.IsNullOrWhiteSpace(row["StudentName"]?.ToString()) ? row["StudentName"].ToString() : (!string.IsNullOrWhiteSpace(StudentName) ? StudentName : "Student");
                                string className = !string.IsNullOrWhiteSpace(ClassName) ? ClassName : (!string.IsNullOrWhiteSpace(SelectedExam.ClassName) ? SelectedExam.ClassName : "N/A");

                                // DisplayText is "year | exam | class | subject", so part 1 is the
                                // exam name and part 0 the year.
                                string[] titleParts = SelectedExam.DisplayText.Split('|');
                                string examTitle = titleParts.Length > 1 ? titleParts[1].Trim() : "Exam";
                                string academicYear = titleParts.Length != 0 ? titleParts[0].Trim() : "";

                                // Marks and counts go into the text in each column's default
                                // string form, as stored.
                                string message = $"{name}, Student of Class {className}, {examTitle}-{academicYear}, " +
                                                 $"Total Question:{SelectedExam.TotalQuestions}, Fill Up:{bubbles}, " +
                                                 $"Correct:{correct}, Wrong:{wrong}, " +
                                                 $"Obtain Mark:{obtMark}, Negative Mark:{neg}";

                                var payload = new { schoolId = _schoolId, mobileNo = mobile, message = message };
                                // sentCount rises only when the post returns without throwing. A
                                // failure is swallowed by the catch below and the loop moves on.
                                await _apiService.PostAsync(Config.ApiEndpoints.SmsSend, payload, false);
                                sentCount++;
                            }
                        }
                        catch { }

                        // Example: 3 of 8 processed gives 37.5, shown as "37%".
                        double percent = (processedCount * 100.0) / total;
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            SmsProgress = percent;
                            SmsPercentText = $"{(int)percent}%";
                            SmsStatusText = $"Processed {processedCount} of {total}";
                        });

                        await Task.Delay(10);
                    }
                });

                Alert.Success($"Successfully sent SMS to {sentCount} students.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsSmsOverlayVisible = false;
                IsSmsEnabled = true;
                SmsButtonText = "Send SMS";
            }
        }

        /// <summary>
        /// Writes the rows now in SavedResults, meaning only rows that pass the search filter, to a
        /// workbook at the path given as the command parameter. Rows 1 to 3 hold the school name,
        /// the exam text and the export day, each merged across the table's width. Row 4 stays
        /// empty and the table starts at row 5.
        /// </summary>
        [RelayCommand]
        private void ExportExcel(string? filePath)
        {
            if (SavedResults == null || SelectedExam == null) return;
            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Results");

                    // ToTable with false keeps duplicate rows and takes only these eleven columns
                    // in this order. The renames below give them short headings.
                    var dt = SavedResults.ToTable(false, "Sl", "StudentId", "RollNo", "StudentName", "SetCode", "FullMark", "ObtainedMark", "TotalBubbleFillup", "CorrectAnswers", "WrongAnswers", "NegativeMarks");
                    if (dt.Columns.Contains("StudentId")) dt.Columns["StudentId"].ColumnName = "Reg. No.";
                    if (dt.Columns.Contains("RollNo")) dt.Columns["RollNo"].ColumnName = "Roll No.";
                    if (dt.Columns.Contains("StudentName")) dt.Columns["StudentName"].ColumnName = "Name";
                    if (dt.Columns.Contains("SetCode")) dt.Columns["SetCode"].ColumnName = "Set";
                    if (dt.Columns.Contains("FullMark")) dt.Columns["FullMark"].ColumnName = "Exam";
                    if (dt.Columns.Contains("ObtainedMark")) dt.Columns["ObtainedMark"].ColumnName = "Obt.";
                    if (dt.Columns.Contains("TotalBubbleFillup")) dt.Columns["TotalBubbleFillup"].ColumnName = "Fill";
                    if (dt.Columns.Contains("CorrectAnswers")) dt.Columns["CorrectAnswers"].ColumnName = "Corr.";
                    if (dt.Columns.Contains("WrongAnswers")) dt.Columns["WrongAnswers"].ColumnName = "Wrong";
                    if (dt.Columns.Contains("NegativeMarks")) dt.Columns["NegativeMarks"].ColumnName = "Neg.";

                    ws.Cell(1, 1).Value = Session.SchoolName;
                    ws.Range(1, 1, 1, dt.Columns.Count).Merge().Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;
                    ws.Cell(1, 1).Style.Font.Bold = true;

                    ws.Cell(2, 1).Value = SelectedExam.DisplayText;
                    ws.Range(2, 1, 2, dt.Columns.Count).Merge().Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

                    ws.Cell(3, 1).Value = "Exported on: " + DateTime.Now.ToString("dd-MMM-yyyy");
                    ws.Range(3, 1, 3, dt.Columns.Count).Merge().Style.Alignment.Horizontal = ClosedXML.Excel.XLAlignmentHorizontalValues.Left;

                    ws.Cell(5, 1).InsertTable(dt);

                    wb.SaveAs(filePath!);
                    Alert.Success("Excel exported successfully.", "Success");
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Writes the filtered rows to an A4 PDF at the command's path: centered school name, exam
        /// text and title, an eleven-column table, then a right-aligned generation time. The three
        /// using blocks close the document before the success message.
        /// </summary>
        [RelayCommand]
        private void ExportPdf(string? filePath)
        {
            if (SavedResults == null || SelectedExam == null) return;
            try
            {
                using (var writer = new iText.Kernel.Pdf.PdfWriter(filePath))
                using (var pdf = new iText.Kernel.Pdf.PdfDocument(writer))
                using (var doc = new iText.Layout.Document(pdf, iText.Kernel.Geom.PageSize.A4))
                {
                    doc.SetMargins(20, 20, 20, 20);

                    var boldFont = iText.Kernel.Font.PdfFontFactory.CreateFont("Helvetica-Bold");
                    var italicFont = iText.Kernel.Font.PdfFontFactory.CreateFont("Helvetica-Oblique");

                    doc.Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text(Session.SchoolName).SetFont(boldFont)).SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER).SetFontSize(14));
                    doc.Add(new iText.Layout.Element.Paragraph(SelectedExam.DisplayText).SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER).SetFontSize(10));
                    doc.Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Result Sheet").SetFont(boldFont)).SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER).SetFontSize(12).SetMarginBottom(8));

                    // This copies every column of the filtered view. Cells are read by name below,
                    // so the column order in the view does not matter.
                    var dt = SavedResults.ToTable();
                    // Eleven relative widths, one for each header added below; the name column
                    // gets the widest share.
                    var table = new iText.Layout.Element.Table(iText.Layout.Properties.UnitValue.CreatePercentArray(new float[] { 0.7f, 1.8f, 1.8f, 2.5f, 0.7f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f, 1.2f })).UseAllAvailableWidth().SetFontSize(8.5f);

                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Sl").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Reg No").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Roll").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Name").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Set").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Exam").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Obt.").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Fill").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Corr.").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Wrong").SetFont(boldFont))));
                    table.AddHeaderCell(new iText.Layout.Element.Cell().Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("Neg.").SetFont(boldFont))));

                    foreach (DataRow row in dt.Rows)
                    {
                        table.AddCell(new iText.Layout.Element.Paragraph(row["Sl"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["StudentId"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["RollNo"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["StudentName"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["SetCode"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["FullMark"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["ObtainedMark"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["TotalBubbleFillup"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["CorrectAnswers"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["WrongAnswers"]?.ToString() ?? ""));
                        table.AddCell(new iText.Layout.Element.Paragraph(row["NegativeMarks"]?.ToString() ?? ""));
                    }

                    doc.Add(table);
                    doc.Add(new iText.Layout.Element.Paragraph(new iText.Layout.Element.Text("\nGenerated on: " + DateTime.Now.ToString("dd MMM yyyy HH:mm")).SetFont(italicFont)).SetTextAlignment(iText.Layout.Properties.TextAlignment.RIGHT).SetFontSize(9));
                }
                Alert.Success("PDF exported successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }
    }
}
