/*
 * Drives the screen that grades scanned topic-exam OMR sheets for one school and lets the user
 * correct, review, export and upload the results. Initialize stores the school id and loads the
 * exam list. Choosing an exam caches its answer keys in _answerKeys and then reloads its error
 * rows and saved results; every later grading step reads that cache. BrowseAndProcessAsync
 * recognizes images on a worker thread, grades each entry through GradeEntry and GradingService,
 * and splits the entries into saved results and error rows. Error rows are fixed in the correction
 * panel and saved by UpdateAsync, saved rows are edited through the preview window in
 * ViewOmrSheet, and both paths reload the grids from the repositories afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Enums;
using TORLANIX.Data.Repositories;
using TORLANIX.Logic;
using TORLANIX.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORLANIX.Services;
using TORLANIX.Utils;

namespace TORLANIX.ViewModels.Traditional;

public partial class TopicResultProcessViewModel : ObservableObject
{
    /// <summary>
    /// Injected once in the constructor; most repository calls below also pass _schoolId, so reads
    /// and writes are scoped to the school given to Initialize.
    /// </summary>
    private readonly IDatabaseService _databaseService;
    private readonly IExamRepository _examRepository;
    private readonly IAnswerRepository _answerRepository;
    private readonly IResultRepository _resultRepository;
    private readonly IErrorRepository _errorRepository;
    private readonly ISettingsRepository _settingsRepository;
    private readonly IApiService _apiService;
    /// <summary>
    /// Set only by Initialize; until then it is 0 and any load would query with school id 0.
    /// </summary>
    private int _schoolId;

    /// <summary>
    /// LoadExamsAsync always puts a sentinel item with Id -1 first; code throughout checks Id == -1
    /// to mean no exam is chosen.
    /// </summary>
    [ObservableProperty] private ObservableCollection<ExamChoice> _exams = new();
    [ObservableProperty] private ExamChoice? _selectedExam;
    [ObservableProperty] private string _searchText = string.Empty;
    /// <summary>
    /// View over the saved-results table. Its RowFilter holds the current search, so Count is the
    /// filtered count while Table.Rows still contains every row.
    /// </summary>
    [ObservableProperty] private DataView? _savedResults;
    /// <summary>
    /// Number of rows visible through the current filter, refreshed by OnSavedResultsChanged and
    /// ApplySearchFilter.
    /// </summary>
    [ObservableProperty] private int _totalOmrCount;
    [ObservableProperty] private DataRowView? _selectedSavedResult;
    /// <summary>
    /// Rows loaded from the TopicStudentResultError table for the selected exam; selecting one
    /// fills the correction panel.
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
    /// Edit buffers copied from the selected invalid entry; they are written back only when
    /// UpdateAsync runs.
    /// </summary>
    [ObservableProperty] private string _fixStudentId = string.Empty;
    [ObservableProperty] private string _fixRollNo = string.Empty;
    [ObservableProperty] private string _fixSetCode = string.Empty;
    [ObservableProperty] private System.Windows.Media.ImageSource? _selectedImageSource;
    /// <summary>
    /// False while a batch runs; NotifyPropertyChangedFor makes IsNotChecking raise its change
    /// together with this property.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotChecking))] private bool _isBrowseEnabled = true;
    /// <summary>
    /// Compared against IdIdentificationMode values in GradeEntry and turned into the roll-number
    /// flag passed to the result repository.
    /// </summary>
    [ObservableProperty] private int _identityType = 1;
    /// <summary>
    /// Holds only answers flagged as faint or multiple, not the whole sheet.
    /// </summary>
    [ObservableProperty] private ObservableCollection<AnswerEditRow> _fixAnswersList = new();
    [ObservableProperty] private string _correctionToolTitle = "CORRECTION TOOL";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotSyncing))] private bool _isSyncing;
    [ObservableProperty] private string _syncButtonText = "Sync to Server";
    public bool IsNotChecking => !IsBrowseEnabled;
    public bool IsNotSyncing => !IsSyncing;

    /// <summary>
    /// Answer keys of the selected exam, keyed by set code (looked up with ContainsKey(setCode)).
    /// Replaced whenever an exam is chosen and again before each preview-window save.
    /// </summary>
    private Dictionary<string, Dictionary<int, string>> _answerKeys = new();

    public TopicResultProcessViewModel(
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
    /// Starts the load without awaiting; each load method catches its own exceptions, so nothing
    /// escapes the discarded task.
    /// </summary>
    public void Initialize(int schoolId)
    {
        _schoolId = schoolId;
        _ = InitializeAsync();
    }

    /// <summary>
    /// Right after LoadExamsAsync, SelectedExam is the sentinel, so LoadErrorsAsync here returns at
    /// once unless an exam was selected in between.
    /// </summary>
    private async Task InitializeAsync()
    {
        await LoadExamsAsync();
        await LoadErrorsAsync();
    }

    public async Task LoadExamsAsync()
    {
        try
        {
            // Only exams of type "Topic" are listed.
            var dt = await _examRepository.GetExamsByTypeAsync(_schoolId, "Topic");
            var examList = new ObservableCollection<ExamChoice> { new ExamChoice { Id = -1, DisplayText = "Select an exam..." } };
            foreach (DataRow row in dt.Rows)
            {
                // NULL columns fall back to defaults. For example, a NULL TotalSetCode becomes 1,
                // so GradeEntry treats the exam as single-set and replaces an unreadable set code
                // with "A".
                examList.Add(new ExamChoice
                {
                    Id = Convert.ToInt32(row["Id"]),
                    NegativeMark = row["NegativeMark"] != DBNull.Value ? Convert.ToDouble(row["NegativeMark"]) : 0,
                    TotalSetCode = row["TotalSetCode"] != DBNull.Value ? Convert.ToInt32(row["TotalSetCode"]) : 1,
                    TotalQuestions = row["TotalQuestions"] != DBNull.Value ? Convert.ToInt32(row["TotalQuestions"]) : 0,
                    DefaultCorrectMarks = row["DefaultCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["DefaultCorrectMarks"]) : 1,
                    SpecialCorrectMarks = row["SpecialCorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialCorrectMarks"]) : 0,
                    SpecialIncorrectMarks = row["SpecialIncorrectMarks"] != DBNull.Value ? Convert.ToDouble(row["SpecialIncorrectMarks"]) : 0,
                    DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]}"
                });
            }
            // Replacing the list and selecting the sentinel raises OnSelectedExamChanged, which
            // clears the results, the errors and the fix panel.
            Exams = examList;
            SelectedExam = Exams.FirstOrDefault();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    /// <summary>
    /// Answer keys are cached first, so that later grading and corrections for this exam use this
    /// exam's keys.
    /// </summary>
    private async Task LoadExamDataAsync(int examId)
    {
        try
        {
            _answerKeys = await _answerRepository.GetAnswerKeysAsync(examId, _schoolId);
            await LoadErrorsAsync();
            await LoadSavedResultsAsync();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    public async Task LoadSavedResultsAsync()
    {
        if (SelectedExam == null || SelectedExam.Id == -1) return;
        try
        {
            var table = await _resultRepository.GetSavedResultsAsync(SelectedExam.Id, _schoolId);
            // Renumbers the Sl column 1..n in the order the repository returned the rows, so the
            // table must contain an Sl column. The search filter hides rows but keeps these
            // numbers; with three rows and a filter matching only the third, the visible row shows
            // Sl 3.
            for (int i = 0; i < table.Rows.Count; i++) table.Rows[i]["Sl"] = i + 1;
            // The new DefaultView has no filter. Assigning it raises OnSavedResultsChanged, and
            // ApplySearchFilter then reapplies the current search text to it.
            SavedResults = table.DefaultView;
            ApplySearchFilter();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    public async Task LoadErrorsAsync()
    {
        if (SelectedExam == null || SelectedExam.Id == -1) return;
        try
        {
            // Every error-table call in this class uses this same table name.
            var table = await _errorRepository.GetErrorsByExamAsync("TopicStudentResultError", SelectedExam.Id, _schoolId);
            InvalidEntries.Clear();
            // Sl is a display counter starting at 1, separate from DbId, which identifies the row
            // for updates and deletes.
            int sl = 1;
            foreach (DataRow row in table.Rows)
            {
                InvalidEntries.Add(new ProcessedResult
                {
                    Sl = sl++,
                    DbId = Convert.ToInt32(row["DbId"]),
                    StudentId = row["StudentId"]?.ToString() ?? "",
                    RollNo = row["RollNo"]?.ToString() ?? "",
                    SetCode = row["SetCode"]?.ToString() ?? "",
                    ImagePath = row["ImagePath"]?.ToString() ?? "",
                    Remarks = row["ErrorDetail"]?.ToString() ?? "",
                    Answers = string.IsNullOrEmpty(row["RawAnswers"]?.ToString())
                            ? new Dictionary<string, string>()
                            : JsonConvert.DeserializeObject<Dictionary<string, string>>(row["RawAnswers"].ToString())
                              ?? new Dictionary<string, string>(),
                    HasWarning = row.Table.Columns.Contains("HasWarning") && row["HasWarning"] != DBNull.Value ? Convert.ToInt32(row["HasWarning"]) : 0,
                    WarningDetails = row.Table.Columns.Contains("WarningDetails") && row["WarningDetails"] != DBNull.Value ? row["WarningDetails"]?.ToString() ?? "" : ""
                });
            }
            // Counts only the entries just loaded for this exam.
            ErrorCountText = InvalidEntries.Count.ToString();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    /// <summary>
    /// Clearing SearchText first runs ApplySearchFilter on the old view before the new data
    /// replaces it.
    /// </summary>
    partial void OnSelectedExamChanged(ExamChoice? value)
    {
        SearchText = string.Empty;
        if (value != null && value.Id != -1)
        {
            // Not awaited; LoadExamDataAsync handles its own exceptions.
            _ = LoadExamDataAsync(value.Id);
        }
        else
        {
            // Setting SavedResults to null raises OnSavedResultsChanged, which sets TotalOmrCount
            // to 0.
            SavedResults = null;
            InvalidEntries.Clear();
            ErrorCountText = "0";
            IsFixPanelVisible = false;
        }
    }

    partial void OnSavedResultsChanged(DataView? value)
    {
        TotalOmrCount = value?.Count ?? 0;
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplySearchFilter();
    }

    /// <summary>
    /// Builds a DataView RowFilter from SearchText. A blank search removes the filter, and every
    /// path ends by syncing TotalOmrCount with the visible rows.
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
            // The quote is doubled to close no string literal, and LIKE wildcards are bracketed so
            // they match literally. "[" is replaced first so the brackets added for % and * are
            // not escaped again; for example, 5%* becomes 5[%][*].
            string sanitized = SearchText.Trim()
                .Replace("'", "''")
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("*", "[*]");
                
            // A row matches when the text is a substring of any of these five columns. The columns
            // must exist in the table, or setting RowFilter throws, which this method does not
            // catch.
            SavedResults.RowFilter = $"StudentId LIKE '%{sanitized}%' OR RollNo LIKE '%{sanitized}%' OR StudentName LIKE '%{sanitized}%' OR SetCode LIKE '%{sanitized}%' OR Remarks LIKE '%{sanitized}%'";
        }
        // Changing RowFilter does not change the SavedResults property, so OnSavedResultsChanged
        // does not fire and the count is refreshed here.
        TotalOmrCount = SavedResults.Count;
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;
    }

    /// <summary>
    /// Copies the chosen error row into the correction panel, loads its image, and lists only the
    /// answers that need a decision. A null selection hides the panel and clears its contents.
    /// </summary>
    partial void OnSelectedInvalidEntryChanged(ProcessedResult? value)
    {
        if (value != null)
        {
            FixStudentId = value.StudentId;
            FixRollNo = value.RollNo;
            FixSetCode = value.SetCode;
            IsFixPanelVisible = true;
            
            // The title shows only the file name, not the full path; a blank path keeps the plain
            // title.
            var fileName = !string.IsNullOrWhiteSpace(value.ImagePath) ? Path.GetFileName(value.ImagePath) : "";
            CorrectionToolTitle = !string.IsNullOrWhiteSpace(fileName) ? $"CORRECTION TOOL - {fileName}" : "CORRECTION TOOL";
            
            LoadImage(value.ImagePath);

            FixAnswersList.Clear();
            if (value.Answers != null)
            {
                // Question numbers listed under "faint_questions" in the warning JSON, kept as
                // strings to match the answer dictionary keys.
                var faintNums = new HashSet<string>();
                if (!string.IsNullOrWhiteSpace(value.WarningDetails))
                {
                    // Malformed warning JSON is ignored, leaving the set empty, so only MULTIPLE
                    // answers are offered for editing.
                    try
                    {
                        var warnObj = JObject.Parse(value.WarningDetails);
                        if (warnObj["faint_questions"] is JArray arr)
                            foreach (var f in arr) faintNums.Add(f.ToString());
                    }
                    catch { }
                }

                // Answer keys must be integer strings, because a flagged key goes through
                // int.Parse below and a non-numeric key would throw.
                foreach (var kv in value.Answers)
                {
                    var q = kv.Key;
                    var ans = kv.Value;
                    bool isFaint = faintNums.Contains(q);
                    bool isMultiple = ans.Equals("MULTIPLE", StringComparison.OrdinalIgnoreCase);

                    // Only faint or multiple answers become rows; a question that is both gets the
                    // faint label, and its selected value stays MULTIPLE.
                    if (isFaint || isMultiple)
                    {
                        FixAnswersList.Add(new AnswerEditRow
                        {
                            QuestionNumber = int.Parse(q),
                            StatusText = isFaint ? "হালকা ভরাট ⚠️" : "একাধিক ভরাট ❌",
                            SelectedAnswer = isMultiple ? "MULTIPLE" : ans
                        });
                    }
                }
            }
        }
        else
        {
            // Runs when the selection is cleared, including after the last error is fixed or
            // deleted.
            IsFixPanelVisible = false;
            SelectedImageSource = null;
            FixAnswersList.Clear();
        }
    }

    /// <summary>
    /// Shows the sheet image when the file exists. A missing file, a null path or an image that
    /// fails to load all leave no image instead of throwing.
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

    /// <summary>
    /// The file paths come in as the command parameter; nothing runs unless a real exam is
    /// selected.
    /// </summary>
    [RelayCommand]
    private async Task BrowseAndProcessAsync(string[] selectedFiles)
    {
        if (SelectedExam == null || SelectedExam.Id == -1) return;
        // The counters, progress and error list are reset on the UI thread before the background
        // work starts.
        IsBrowseEnabled = false;
        TotalCountText = selectedFiles.Length.ToString();
        ErrorCountText = "0";
        ProgressValue = 0;
        IsProgressVisible = true;
        IsProgressCardVisible = true;
        InvalidEntries.Clear();

        try
        {
            // Recognition and grading run on a worker thread so the window stays responsive; only
            // the progress callback touches the UI.
            await Task.Run(async () =>
            {
                const string templateName = "Topic_Sheet.omr";
                int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId, "Topic");
                string multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Topic");
                // Errors recorded for this exam are cleared before any sheet is read, so the error
                // table reflects only this batch.
                await _errorRepository.ClearErrorsAsync("TopicStudentResultError", SelectedExam.Id, _schoolId);

                // Dispatcher.Invoke runs each update on the UI thread and blocks the worker until
                // it has run; with no current Application the update is skipped.
                Action<int> setProgress = p => Application.Current?.Dispatcher.Invoke(() =>
                {
                    ProgressValue = p;
                    ProgressText = $"Processing... {p}%";
                });
                // The threshold and the multiple-fill setting come from the "Topic" settings. The
                // question count limits how many answers the reader returns.
                var batchResult = OmrHelper.Recognize(selectedFiles, templateName, threshold, setProgress, SelectedExam.TotalQuestions, multipleBehavior);

                var resultsList = new List<StudentResultBatchItem>();
                var errorsList = new List<StudentErrorBatchItem>();
                var successfulFiles = new List<string>();

                foreach (var entry in batchResult.Entries)
                {
                    var processed = GradeEntry(entry, SelectedExam, IdentityType, multipleBehavior);

                    // Sheets with a warning are stored as errors even when grading found them
                    // valid, so a person reviews every warned sheet.
                    if (processed.Status == ResultStatus.ERROR || processed.Status == ResultStatus.ID_ERR || entry.HasWarning)
                    {
                        errorsList.Add(new StudentErrorBatchItem
                        {
                            FilePath = entry.ImagePath,
                            StudentId = entry.RegNo,
                            RollNo = entry.RollNo,
                            SetCode = entry.SetCode,
                            Remarks = processed.Remarks,
                            RawAnswersJson = JsonConvert.SerializeObject(entry.Answers),
                            HasWarning = entry.HasWarning ? 1 : 0,
                            WarningDetails = entry.WarningDetails
                        });
                    }
                    else
                    {
                        // Paths of sheets that graded cleanly; they are used below to remove error
                        // rows recorded for the same images.
                        successfulFiles.Add(entry.ImagePath);
                        resultsList.Add(new StudentResultBatchItem
                        {
                            StudentId = entry.RegNo,
                            RollNo = entry.RollNo,
                            StudentName = "",
                            SetCode = entry.SetCode,
                            TotalMark = processed.FullMarks,
                            ObtainedMark = processed.ObtainedMarks,
                            CorrectAnswers = processed.CorrectCount,
                            WrongAnswers = processed.WrongCount,
                            NegativeMarks = processed.NegMarks,
                            TotalBubbleFillup = entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0,
                            Status = processed.Status.ToString(),
                            Remarks = "",
                            HasWarning = entry.HasWarning ? 1 : 0,
                            WarningDetails = entry.WarningDetails,
                            ImagePath = entry.ImagePath,
                            RawAnswers = JsonConvert.SerializeObject(entry.Answers)
                        });
                    }
                }

                // Batches are written only when non-empty; the last argument tells the repository
                // whether roll number is the identity mode.
                if (resultsList.Count > 0)
                    await _resultRepository.UpsertResultsBatchAsync(SelectedExam.Id, _schoolId, resultsList, IdentityType == (int)IdIdentificationMode.RollNo);
                if (errorsList.Count > 0)
                    await _errorRepository.UpsertErrorsBatchAsync("TopicStudentResultError", SelectedExam.Id, _schoolId, errorsList);
                if (successfulFiles.Count > 0)
                {
                    // Error rows whose ImagePath matches a sheet that graded cleanly in this batch
                    // are deleted.
                    await _errorRepository.DeleteErrorsByPathBatchAsync("TopicStudentResultError", "ImagePath", SelectedExam.Id, _schoolId, successfulFiles);
                    // The usage count passed is every entry in the batch, including the ones
                    // stored as errors.
                    OmrTemplateCatalogService.TrackOmrProcessAsync(_schoolId, "topicOMRTemp1", batchResult.Entries.Count);
                }
            });
            // Runs on the UI thread again after the awaited worker task completes, and the grids
            // are then reloaded from the database.
            ProgressText = "Processing Complete.";
            IsProgressVisible = false;
            await LoadErrorsAsync();
            await LoadSavedResultsAsync();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
        finally { IsBrowseEnabled = true; }
    }

    /// <summary>
    /// True for blank values, reader markers (anything starting with ERROR, or EMPTY, NONE,
    /// EMPTY_VAL) and strings made only of 0, space, ? or *. For example, "0000" and "?*" are
    /// missing, while "12?4" is not.
    /// </summary>
    private static bool IsIdMissing(string? id)
    {
        if (string.IsNullOrWhiteSpace(id)) return true;
        string v = id.Trim().ToUpperInvariant();
        if (v.StartsWith("ERROR") || v.Equals("EMPTY") || v.Equals("NONE") || v.Equals("EMPTY_VAL")) return true;
        if (v.All(c => c == '0' || c == ' ' || c == '?' || c == '*')) return true;
        return false;
    }

    /// <summary>
    /// Checks the sheet's identity fields before scoring. It returns ERROR for a template mismatch
    /// or a bad set code and ID_ERR for a missing identifier; otherwise GradingService sets the
    /// status and marks.
    /// </summary>
    private ProcessedResult GradeEntry(OmrHelper.OmrEntry entry, ExamChoice choice, int idType, string multipleBehavior)
    {
        // The set code counts as bad when it is blank, starts with ERROR, or equals EMPTY or NONE,
        // in any letter case.
        bool isBadSet = string.IsNullOrWhiteSpace(entry.SetCode) || entry.SetCode.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase) || entry.SetCode.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) || entry.SetCode.Equals("NONE", StringComparison.OrdinalIgnoreCase);
        bool isBadReg = IsIdMissing(entry.RegNo);
        bool isBadRoll = IsIdMissing(entry.RollNo);
        // Stricter than TotalBubbleFillup: whitespace and ERROR answers are excluded too, and it
        // is used only to detect a blank sheet.
        int answerCount = entry.Answers?.Values.Count(v => !string.IsNullOrWhiteSpace(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase) && !v.StartsWith("ERROR", StringComparison.OrdinalIgnoreCase)) ?? 0;

        // A sheet with no usable set code, registration number, roll number or answer is treated
        // as a sheet of another template, the same as an explicit mismatch flag.
        if (entry.HasTemplateMismatch || (isBadSet && isBadReg && isBadRoll && answerCount == 0))
        {
            return new ProcessedResult { Status = ResultStatus.ERROR, Remarks = "Template Mismatch: The uploaded OMR sheet does not match the active template.", ImagePath = entry.ImagePath };
        }

        // A single-set exam needs no printed set code. The entry itself is changed to "A", so the
        // saved result and any error row also carry "A".
        if (choice.TotalSetCode == 1 && isBadSet)
        {
            entry.SetCode = "A";
            isBadSet = false;
        }

        // Unreadable identifiers are stored as empty strings rather than reader markers, so the
        // correction panel starts blank for them.
        var processed = new ProcessedResult
        {
            StudentId = !isBadReg ? entry.RegNo ?? "" : "",
            RollNo = !isBadRoll ? entry.RollNo ?? "" : "",
            SetCode = !isBadSet ? entry.SetCode ?? "" : "",
            Answers = entry.Answers ?? new Dictionary<string, string>(),
            ImagePath = entry.ImagePath,
            TotalBubbleFillup = entry.Answers?.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)) ?? 0
        };

        // Set code is checked before identity, so a sheet bad in both reports the set-code
        // problem.
        if (isBadSet)
        {
            processed.Status = ResultStatus.ERROR;
            processed.Remarks = "Invalid or unreadable Set Code.";
            return processed;
        }

        // && binds tighter than ||, so this is three alternatives: the registration number alone,
        // the roll number alone, or both, depending on the identity mode.
        if (idType == (int)IdIdentificationMode.RegNo && isBadReg || idType == (int)IdIdentificationMode.RollNo && isBadRoll || (idType == (int)IdIdentificationMode.Both && (isBadReg || isBadRoll)))
        {
            processed.Status = ResultStatus.ID_ERR;
            // The message is chosen from the raw numbers 1 and 0, with any other value falling to
            // the combined message.
            processed.Remarks = idType switch
            {
                1 => "Roll Number is missing or unreadable.",
                0 => "Registration Number is missing or unreadable.",
                _ => "Registration/Roll Number is missing."
            };
            return processed;
        }

        bool showMultipleInCorrection = string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase);
        // Uses processed.SetCode, which is already validated here and is "A" for a single-set exam
        // with an unreadable code.
        var grading = GradingService.GradeEntry(entry.Answers ?? new Dictionary<string, string>(), choice, _answerKeys, processed.SetCode, showMultipleInCorrection);
        
        processed.Status = grading.Status;
        processed.Remarks = grading.Remarks;
        processed.FullMarks = grading.FullMarks;
        processed.ObtainedMarks = grading.ObtainedMarks;
        processed.CorrectCount = grading.CorrectCount;
        processed.WrongCount = grading.WrongCount;
        processed.NegMarks = grading.NegMarks;
        return processed;
    }

    [RelayCommand]
    private async Task UpdateAsync()
    {
        // Needs a selected error row and an exam; the sentinel exam is not checked here.
        if (SelectedInvalidEntry == null || SelectedExam == null) return;

        try
        {
            // Edits go straight into the selected list item, so the row object keeps the corrected
            // values even when grading fails below.
            var row = SelectedInvalidEntry;
            row.StudentId = FixStudentId.Trim();
            row.RollNo = FixRollNo.Trim();
            row.SetCode = FixSetCode.Trim().ToUpper();

            // Copies the original answers, then overlays each edited answer. For example, {1:"A",
            // 2:"MULTIPLE"} with question 2 set to "C" gives {1:"A", 2:"C"}.
            var updatedAnswers = new Dictionary<string, string>(row.Answers ?? new Dictionary<string, string>());
            foreach (var editRow in FixAnswersList)
            {
                updatedAnswers[editRow.QuestionNumber.ToString()] = editRow.SelectedAnswer ?? "";
            }
            row.Answers = updatedAnswers;
            row.TotalBubbleFillup = updatedAnswers.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase));

            var multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Topic");

            // Regrades with the cached keys for the corrected set code, using the same
            // multiple-fill rule as batch processing.
            var grading = GradingService.GradeEntry(row.Answers!, SelectedExam, _answerKeys, row.SetCode, string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase));
            
            row.Status = grading.Status;
            row.Remarks = grading.Remarks;
            row.FullMarks = grading.FullMarks;
            row.ObtainedMarks = grading.ObtainedMarks;
            row.CorrectCount = grading.CorrectCount;
            row.WrongCount = grading.WrongCount;
            row.NegMarks = grading.NegMarks;

            // Anything other than VALID is only reported; nothing is saved and the error row stays
            // in the database.
            if (row.Status != ResultStatus.VALID)
            {
                Alert.Warning(row.Remarks, "Warning");
                return;
            }

            // Saves with an empty student name and no warning; the roll-number flag follows the
            // identity mode, as in batch processing.
            await _resultRepository.UpsertResultAsync(
                SelectedExam.Id, _schoolId, row.StudentId, row.RollNo, "", row.SetCode, row.FullMarks, row.ObtainedMarks, row.CorrectCount, row.WrongCount, row.NegMarks, row.TotalBubbleFillup, row.Status.ToString(), "", IdentityType == (int)IdIdentificationMode.RollNo, 0, "", row.ImagePath ?? "", "");

            // The error row is removed only after the result has been saved.
            await _errorRepository.DeleteErrorByIdAsync("TopicStudentResultError", "DbId", row.DbId);

            // The index is taken before removal so the selection moves to the row that slides into
            // this position, or to the new last row. With five rows, removing index 1 selects the
            // former index 2, and removing index 4 selects index 3.
            int oldIndex = InvalidEntries.IndexOf(SelectedInvalidEntry);
            InvalidEntries.Remove(row);
            ErrorCountText = InvalidEntries.Count.ToString();

            if (InvalidEntries.Count > 0)
            {
                SelectedInvalidEntry = oldIndex < InvalidEntries.Count ? InvalidEntries[oldIndex] : InvalidEntries[^1];
            }
            else
            {
                SelectedInvalidEntry = null;
            }

            // Reload so the saved grid includes the corrected result.
            await LoadSavedResultsAsync();
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    [RelayCommand]
    private async Task DeleteErrorAsync()
    {
        // Removes only the error record after confirmation; no result is created.
        if (SelectedInvalidEntry == null) return;
        if (MessageBox.Show("Are you sure you want to delete this invalid entry?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            // The database row is deleted first; the list is updated only if that succeeds.
            await _errorRepository.DeleteErrorByIdAsync("TopicStudentResultError", "DbId", SelectedInvalidEntry.DbId);
            int oldIndex = InvalidEntries.IndexOf(SelectedInvalidEntry);
            InvalidEntries.Remove(SelectedInvalidEntry);
            ErrorCountText = InvalidEntries.Count.ToString();

            if (InvalidEntries.Count > 0)
            {
                // Same reselection rule as UpdateAsync, which reloads the correction panel for the
                // next row.
                SelectedInvalidEntry = oldIndex < InvalidEntries.Count ? InvalidEntries[oldIndex] : InvalidEntries[^1];
            }
            else
            {
                SelectedInvalidEntry = null;
            }
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    [RelayCommand]
    private async Task DeleteResultsAsync()
    {
        if (SelectedExam == null || SelectedExam.Id == -1) return;
        // Wipes both the saved results and the error rows of the selected exam after confirmation.
        if (MessageBox.Show("Are you sure you want to delete ALL saved results and error correction records for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            // Both deletes finish before either grid reloads, so the grids show the emptied
            // tables.
            await _resultRepository.DeleteResultsByExamAsync(SelectedExam.Id, _schoolId);
            await _errorRepository.ClearErrorsAsync("TopicStudentResultError", SelectedExam.Id, _schoolId);
            await LoadSavedResultsAsync();
            await LoadErrorsAsync();
            Alert.Success("All results and error correction records deleted.", "Success");
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    /// <summary>
    /// Opens a modal preview of the selected saved result's sheet. Its two callbacks let the window
    /// save corrected identifiers, with regrading when possible, or delete the result.
    /// </summary>
    [RelayCommand]
    private void ViewOmrSheet()
    {
        if (SelectedSavedResult == null)
        {
            Alert.Warning("Please select a student result row from the list to view the OMR sheet.", "Warning");
            return;
        }

        var row = SelectedSavedResult.Row;
        // Columns are read defensively; a missing or NULL Id gives 0, which makes the callbacks
        // fall back to key-based upsert or delete.
        var resultId = row.Table.Columns.Contains("Id") && row["Id"] != DBNull.Value ? Convert.ToInt32(row["Id"]) : 0;
        var imagePath = row.Table.Columns.Contains("ImagePath") ? row["ImagePath"]?.ToString() ?? "" : "";
        var studentId = row.Table.Columns.Contains("StudentId") ? row["StudentId"]?.ToString() ?? "" : "";
        var rollNo = row.Table.Columns.Contains("RollNo") ? row["RollNo"]?.ToString() ?? "" : "";
        var savedSetCode = row.Table.Columns.Contains("SetCode") ? row["SetCode"]?.ToString() ?? "" : "";
        var remarks = row.Table.Columns.Contains("Remarks") ? row["Remarks"]?.ToString() ?? "" : "";
        var warningDetails = row.Table.Columns.Contains("WarningDetails") ? row["WarningDetails"]?.ToString() ?? "" : "";

        // The window opens only when the image file still exists on disk.
        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            Alert.Warning("OMR sheet image file was not found for the selected result.", "Warning");
            return;
        }

        var previewWindow = new Views.Common.OmrImagePreviewWindow(
            imagePath, studentId, rollNo, savedSetCode, remarks, warningDetails,
            onSaveUpdate: async (newReg, newRoll, newSet) =>
            {
                if (SelectedExam != null)
                {
                    // Answer keys are reloaded on each save, so keys edited since the exam was
                    // selected are used.
                    _answerKeys = await _answerRepository.GetAnswerKeysAsync(SelectedExam.Id, _schoolId);
                    if (SelectedExam.TotalSetCode == 1)
                    {
                        newSet = "A";
                    }
                }

                // A blank set code defaults to "A"; otherwise it is trimmed and uppercased to
                // match the key dictionary.
                string setCode = string.IsNullOrWhiteSpace(newSet) ? "A" : newSet.Trim().ToUpper();
                // The key check is skipped when no keys are loaded at all. Returning false reports
                // to the window that nothing was saved.
                if (_answerKeys != null && _answerKeys.Count > 0 && !_answerKeys.ContainsKey(setCode))
                {
                    if (SelectedExam?.TotalSetCode == 1 && _answerKeys.ContainsKey("A"))
                    {
                        setCode = "A";
                        newSet = "A";
                    }
                    else
                    {
                        Alert.Warning($"No answer key found for Set {setCode}.", "Warning");
                        return false;
                    }
                }

                // The stored raw answers let the result be regraded against the new set code
                // without re-reading the image.
                Dictionary<string, string>? rawAns = null;
                if (SelectedSavedResult!.Row.Table.Columns.Contains("RawAnswers") && SelectedSavedResult["RawAnswers"] != DBNull.Value)
                {
                    var json = SelectedSavedResult["RawAnswers"]?.ToString() ?? "";
                    if (!string.IsNullOrWhiteSpace(json)) rawAns = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                }

                // Regrades only when there are raw answers and a key for the chosen set; otherwise
                // only the identifiers and set code are updated.
                if (rawAns != null && rawAns.Count > 0 && _answerKeys != null && _answerKeys.ContainsKey(setCode))
                {
                    var multipleBehavior = await _settingsRepository.GetMultipleFillsBehaviorAsync(_schoolId, "Topic");
                    var grading = GradingService.GradeEntry(rawAns, SelectedExam!, _answerKeys, setCode, string.Equals(multipleBehavior, "ShowInCorrection", StringComparison.OrdinalIgnoreCase));
                    
                    // An existing row is updated in place by Id; without an Id the result is
                    // upserted by its identifiers.
                    if (resultId > 0)
                    {
                        await _resultRepository.UpdateSingleResultByIdAsync(resultId, newReg, newRoll, setCode, grading.FullMarks, grading.ObtainedMarks, grading.CorrectCount, grading.WrongCount, grading.NegMarks, grading.Status.ToString(), grading.Remarks, grading.HasWarning, grading.WarningDetails, "");
                    }
                    else
                    {
                        await _resultRepository.UpsertResultAsync(
                            SelectedExam!.Id, _schoolId, newReg, newRoll, "", setCode, grading.FullMarks, grading.ObtainedMarks, 
                            grading.CorrectCount, grading.WrongCount, grading.NegMarks, 
                            rawAns.Values.Count(v => !string.IsNullOrEmpty(v) && !v.Equals("NONE", StringComparison.OrdinalIgnoreCase) && !v.Equals("EMPTY", StringComparison.OrdinalIgnoreCase)),
                            grading.Status.ToString(), grading.Remarks, IdentityType == (int)IdIdentificationMode.RollNo, grading.HasWarning, grading.WarningDetails, imagePath ?? "", "");
                    }
                }
                else
                {
                    // Without regrading, an Id-based update writes zero marks with VALID status,
                    // while the upsert path copies the marks already shown in the row.
                    if (resultId > 0)
                    {
                        await _resultRepository.UpdateSingleResultByIdAsync(resultId, newReg, newRoll, setCode, 0, 0, 0, 0, 0, "VALID", "", 0, "", "");
                    }
                    else
                    {
                        double savedFullMark = SelectedSavedResult.Row.Table.Columns.Contains("FullMark") ? Convert.ToDouble(SelectedSavedResult["FullMark"]) : 0;
                        double savedObtainedMark = SelectedSavedResult.Row.Table.Columns.Contains("ObtainedMark") ? Convert.ToDouble(SelectedSavedResult["ObtainedMark"]) : 0;
                        int savedFillCount = SelectedSavedResult.Row.Table.Columns.Contains("TotalBubbleFillup") ? Convert.ToInt32(SelectedSavedResult["TotalBubbleFillup"]) : 0;
                        int savedCorrect = SelectedSavedResult.Row.Table.Columns.Contains("CorrectAnswers") ? Convert.ToInt32(SelectedSavedResult["CorrectAnswers"]) : 0;
                        int savedWrong = SelectedSavedResult.Row.Table.Columns.Contains("WrongAnswers") ? Convert.ToInt32(SelectedSavedResult["WrongAnswers"]) : 0;
                        double savedNegMarks = SelectedSavedResult.Row.Table.Columns.Contains("NegativeMarks") ? Convert.ToDouble(SelectedSavedResult["NegativeMarks"]) : 0;

                        await _resultRepository.UpsertResultAsync(
                            SelectedExam!.Id, _schoolId, newReg, newRoll, "", setCode, savedFullMark, savedObtainedMark, savedCorrect, savedWrong, savedNegMarks, savedFillCount, "VALID", remarks, IdentityType == (int)IdIdentificationMode.RollNo, 0, warningDetails, imagePath ?? "", "");
                    }
                }
                // InvokeAsync with an async lambda yields a DispatcherOperation of Task;
                // Task.Unwrap makes this await wait for the reload itself, not only for its start.
                if (Application.Current?.Dispatcher != null)
                    await Application.Current.Dispatcher.InvokeAsync(async () => { SelectedSavedResult = null; await LoadSavedResultsAsync(); }).Task.Unwrap();
                else
                {
                    SelectedSavedResult = null;
                    await LoadSavedResultsAsync();
                }
                // True tells the window the save completed.
                return true;
            },
            onDelete: async () =>
            {
                try
                {
                    // Deletes by Id when known; otherwise by roll number or student id for this
                    // exam and school, depending on the identity mode.
                    if (resultId > 0)
                    {
                        await _resultRepository.DeleteSingleResultByIdAsync(resultId);
                    }
                    else if (SelectedExam != null)
                    {
                        // The column name is one of two fixed literals and the key value is passed
                        // as a parameter, so no user text is built into the SQL.
                        string colName = IdentityType == (int)IdIdentificationMode.RollNo ? "RollNo" : "StudentId";
                        string key = IdentityType == (int)IdIdentificationMode.RollNo ? rollNo : studentId;
                        await _databaseService.ExecuteNonQueryAsync($"DELETE FROM StudentResult WHERE ExamId = @ExamId AND SchoolId = @SchoolId AND {colName} = @Key",
                            new List<Microsoft.Data.Sqlite.SqliteParameter>
                            {
                                new Microsoft.Data.Sqlite.SqliteParameter("@ExamId", SelectedExam.Id),
                                new Microsoft.Data.Sqlite.SqliteParameter("@SchoolId", _schoolId),
                                new Microsoft.Data.Sqlite.SqliteParameter("@Key", key)
                            });
                    }
                    if (Application.Current?.Dispatcher != null)
                        await Application.Current.Dispatcher.InvokeAsync(async () => { SelectedSavedResult = null; await LoadSavedResultsAsync(); }).Task.Unwrap();
                    else
                    {
                        SelectedSavedResult = null;
                        await LoadSavedResultsAsync();
                    }
                    // Any failure is reported and returns false to the window.
                    return true;
                }
                catch (Exception ex) { ExceptionHandler.Handle(ex); return false; }
            });

        // Blocks until the window closes; the callbacks run while it is open.
        previewWindow.ShowDialog();
    }

    [RelayCommand]
    private async Task SyncServerAsync()
    {
        // The check uses the filtered count, so a search that hides every row also blocks the
        // sync.
        if (SavedResults == null || SavedResults.Count == 0 || SelectedExam == null)
        {
            Alert.Warning("No results to sync.", "Warning");
            return;
        }

        IsSyncing = true;
        SyncButtonText = "Syncing...";

        try
        {
            // The payload is built from Table.Rows, which includes rows hidden by the search
            // filter, so every saved result is sent.
            if (SavedResults?.Table == null || SelectedExam == null) return;
            var omrValues = new List<object>();
            foreach (DataRow row in SavedResults.Table.Rows)
            {
                omrValues.Add(new
                {
                    studentId = row["StudentId"],
                    rollNo = row["RollNo"],
                    totalMarks = row["ObtainedMark"],
                    isAbsent = row["Status"]
                });
            }
            var payload = new
            {
                examId = SelectedExam.Id,
                schoolId = _schoolId,
                omrValues = omrValues
            };
            // The last argument is passed as false to the API service.
            await _apiService.PostAsync("https://results.example/api/v2/postTopicOmrEntry", payload, false);

            Alert.Success("Results synced to server successfully.", "Success");
        }
        catch (Exception ex)
        {
            ExceptionHandler.Handle(ex);
        }
        finally
        {
            // Runs on success, failure and the early return above, so the button always returns to
            // its idle state.
            IsSyncing = false;
            SyncButtonText = "Sync to Server";
        }
    }

    /// <summary>
    /// The target path comes in as the command parameter.
    /// </summary>
    [RelayCommand]
    private void ExportExcel(string filePath)
    {
        if (SavedResults?.Table == null) return;
        try
        {
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            // The whole underlying table is written, including the Sl column and rows hidden by
            // the search.
            workbook.Worksheets.Add(SavedResults.Table, "Results");
            workbook.SaveAs(filePath);
            Alert.Success("Excel exported successfully.", "Success");
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }

    [RelayCommand]
    private void ExportPdf(string filePath)
    {
        if (SavedResults?.Table == null || SelectedExam == null) return;
        try
        {
            // Landscape A4 page with the school name and the exam's display text as centered
            // headings.
            using (var writer = new iText.Kernel.Pdf.PdfWriter(filePath))
            using (var pdf = new iText.Kernel.Pdf.PdfDocument(writer))
            using (var document = new iText.Layout.Document(pdf, iText.Kernel.Geom.PageSize.A4.Rotate()))
            {
                document.Add(new iText.Layout.Element.Paragraph(Session.SchoolName).SetFontSize(18).SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER));
                document.Add(new iText.Layout.Element.Paragraph(SelectedExam.DisplayText).SetFontSize(14).SetTextAlignment(iText.Layout.Properties.TextAlignment.CENTER));
                // One PDF column per DataTable column; each row's cells are added in ItemArray
                // order, so they line up with the headers.
                var table = new iText.Layout.Element.Table(SavedResults.Table.Columns.Count).UseAllAvailableWidth();
                foreach (DataColumn col in SavedResults.Table.Columns) table.AddHeaderCell(col.ColumnName);
                foreach (DataRow row in SavedResults.Table.Rows)
                {
                    foreach (var item in row.ItemArray) table.AddCell(item?.ToString() ?? "");
                }
                document.Add(table);
                Alert.Success("PDF exported successfully.", "Success");
            }
        }
        catch (Exception ex) { ExceptionHandler.Handle(ex); }
    }
}
