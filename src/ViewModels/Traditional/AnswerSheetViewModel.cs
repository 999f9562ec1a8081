/*
 * Lets the user pick an exam for the current school and maintain its answer keys: it loads stored
 * keys from SQLite grouped by set code and question number, shows one set at a time in a grid, and
 * imports keys from OMR images or an Excel sheet, exports them to Excel, or deletes them.
 * Initialize stores the school id and loads the exam list. Setting SelectedExam fills the
 * _loadedAnswers cache through LoadAnswersAsync, then GenerateSetTabs builds the set tabs and
 * RefreshGrid copies the current set into the grid. Tabs and grid read only from the cache, so
 * each write to the database is followed by a reload and then a tab rebuild, in that order. After
 * each await, the async loads compare against SelectedExam so that results for an exam the user
 * has since left are dropped.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class AnswerSheetViewModel : ObservableObject
    {
        /// <summary>
        /// Raw SQL goes through _databaseService; the repositories supply the active OMR template,
        /// the per-set save of answer keys and the OMR threshold.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;
        private readonly IAnswerRepository _answerRepository;
        private readonly ISettingsRepository _settingsRepository;

        /// <summary>
        /// Set by Initialize and used to filter every query and save; a value of 5000 or more picks
        /// the "Subscription" threshold mode and a display text without the exam type.
        /// </summary>
        private int _schoolId;

        // Caching for Multi-Set support
        private Dictionary<string, Dictionary<int, string>> _loadedAnswers = new(); // SetCode -> (Q# -> Ans)

        /// <summary>
        /// Always starts with a placeholder whose Id is -1, which every command treats as no exam
        /// selected.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ExamChoice> _exams = new();
        [ObservableProperty] private ExamChoice? _selectedExam;
        [ObservableProperty] private ObservableCollection<AnswerRow> _answersGridData = new();
        [ObservableProperty] private ObservableCollection<SetTabItem> _availableSets = new();
        /// <summary>
        /// Names the set whose answers are in the grid; GenerateSetTabs replaces it with the first
        /// listed set when it is not among the tabs.
        /// </summary>
        [ObservableProperty] private string _currentSet = "A";
        
        [ObservableProperty] private bool _isBulkPanelVisible;
        [ObservableProperty] private double _progressValue;
        /// <summary>
        /// IsProgressVisible covers the OMR import and IsExcelProgressVisible the Excel import;
        /// each is reset in a finally block so it hides even when the import throws.
        /// </summary>
        [ObservableProperty] private bool _isProgressVisible;
        [ObservableProperty] private bool _isExcelProgressVisible;
        [ObservableProperty] private string _importStatusText = string.Empty;

        public AnswerSheetViewModel(
            IDatabaseService databaseService, 
            IExamRepository examRepository, 
            IAnswerRepository answerRepository,
            ISettingsRepository settingsRepository)
        {
            _databaseService = databaseService;
            _examRepository = examRepository;
            _answerRepository = answerRepository;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Must run before any other member, since _schoolId stays 0 until it is set here.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            // The task is discarded, so this returns before the exams are loaded; LoadExamsAsync
            // handles its own exceptions.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadExamsAsync();
        }

        /// <summary>
        /// Rebuilds the exam list for the school, newest academic year first; a missing
        /// TotalSetCode becomes 1, a missing TotalQuestions becomes 0 (read later as no question
        /// limit), and a missing ExamType becomes "Term".
        /// </summary>
        public async Task LoadExamsAsync()
        {
            try
            {
                string sql = @"SELECT * FROM ExamInfo WHERE SchoolId = @SchoolId
                              ORDER BY AcademicYear DESC, ExamName";
                var param = new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) };
                var dt = await _databaseService.ExecuteQueryAsync(sql, param);
                
                Exams.Clear();
                Exams.Add(new ExamChoice { Id = -1, DisplayText = "Select an exam..." });
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    var type = r["ExamType"] as string ?? "Term";
                    Exams.Add(new ExamChoice
                    {
                        Id = Convert.ToInt32(r["Id"]),
                        TotalSetCode = r["TotalSetCode"] != DBNull.Value ? Convert.ToInt32(r["TotalSetCode"]) : 1,
                        TotalQuestions = r["TotalQuestions"] != DBNull.Value ? Convert.ToInt32(r["TotalQuestions"]) : 0,
                        DisplayText = _schoolId >= 5000
                            ? $"{r["AcademicYear"]} | {r["ExamName"]} | {r["ClassName"]} | {r["SubjectName"]}"
                            : $"{r["AcademicYear"]} | {r["ExamName"]} | {r["ClassName"]} | {r["SubjectName"]} ({type})",
                        ExamType = type
                    });
                }

                // Selecting the placeholder runs the else branch of OnSelectedExamChanged, which
                // clears the tabs, cache and grid and hides the bulk panel.
                SelectedExam = Exams.FirstOrDefault();
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Runs after each change of SelectedExam; a real exam starts an async load, while null or
        /// the placeholder clears everything shown.
        /// </summary>
        partial void OnSelectedExamChanged(ExamChoice? value)
        {
            if (value != null && value.Id != -1)
            {
                // Discarded task; LoadExamDataAsync catches and reports its own errors.
                _ = LoadExamDataAsync(value);
            }
            else
            {
                AvailableSets.Clear();
                _loadedAnswers.Clear();
                AnswersGridData.Clear();
                IsBulkPanelVisible = false;
            }
        }

        private async Task LoadExamDataAsync(ExamChoice choice)
        {
            try
            {
                await LoadAnswersAsync(choice.Id);
                // If the user picked another exam while the answers loaded, tabs for this stale
                // choice are not built.
                if (choice != SelectedExam) return;
                GenerateSetTabs(choice.TotalSetCode);
                IsBulkPanelVisible = true;
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Rebuilds the cache for one exam. For example, rows (A,1,"B"), (A,2,"C"), (B,1,"D") give
        /// {"A": {1:"B", 2:"C"}, "B": {1:"D"}}. The cache is cleared before the query, so a stale
        /// result leaves it empty.
        /// </summary>
        public async Task LoadAnswersAsync(int examId)
        {
            try
            {
                string sql = "SELECT SetCode, QuestionNumber, CorrectAnswer FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId ORDER BY QuestionNumber";
                var param = new List<SqliteParameter> { new SqliteParameter("@Id", examId), new SqliteParameter("@SchoolId", _schoolId) };
                _loadedAnswers.Clear();
                var dt = await _databaseService.ExecuteQueryAsync(sql, param);
                // Drops the result when the selection changed during the query.
                if (examId != SelectedExam?.Id) return;
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    var setCode = r["SetCode"]?.ToString() ?? "A";
                    int qNum = Convert.ToInt32(r["QuestionNumber"]);
                    var ans = r["CorrectAnswer"]?.ToString() ?? "";

                    if (!_loadedAnswers.ContainsKey(setCode))
                        _loadedAnswers[setCode] = new Dictionary<int, string>();
                    
                    // A later row for the same set and question replaces the earlier answer.
                    _loadedAnswers[setCode][qNum] = ans;
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }
        /// <summary>
        /// Shows only the current set's answers, sorted by question number; when the cache has no
        /// entry for that set, the grid stays empty.
        /// </summary>
        public void RefreshGrid()
        {
            AnswersGridData.Clear();
            if (_loadedAnswers.TryGetValue(CurrentSet, out var qDict))
            {
                foreach (var kvp in qDict.OrderBy(x => x.Key))
                {
                    AnswersGridData.Add(new AnswerRow { SetCode = CurrentSet, QuestionNumber = kvp.Key, CorrectAnswer = kvp.Value });
                }
            }
        }

        /// <summary>
        /// Tabs come from the sets in the cache, sorted by name; only when the cache is empty does
        /// it fall back to the configured count. With no data, totalSets 3 gives A, B, C and
        /// totalSets 0 gives just A. With data for A and C only, the tabs are A and C whatever the
        /// configured count.
        /// </summary>
        private void GenerateSetTabs(int totalSets)
        {
            AvailableSets.Clear();
            var existingSets = _loadedAnswers.Keys.OrderBy(x => x).ToList();

            // Logic: If no data exists, show tabs based on configured TotalSetCode (minimum 1)
            if (existingSets.Count == 0)
            {
                int count = totalSets <= 0 ? 1 : totalSets;
                for (int i = 0; i < count; i++)
                {
                    // Letters come from 'A' plus the index, so i = 2 gives "C".
                    existingSets.Add(((char)('A' + i)).ToString());
                }
            }

            foreach (var s in existingSets)
            {
                int count = 0;
                // The stored answer count goes into the label, for example "Set A (40)"; sets
                // without data show just "Set A".
                if (_loadedAnswers.TryGetValue(s, out var ans)) count = ans.Count;
                
                AvailableSets.Add(new SetTabItem 
                { 
                    Name = s, 
                    DisplayName = count > 0 ? $"Set {s} ({count})" : "Set " + s, 
                    IsChecked = (s == CurrentSet) 
                });
            }

            // If current set is not in available, pick first
            if (!existingSets.Contains(CurrentSet))
            {
                CurrentSet = existingSets.FirstOrDefault() ?? "A";
                var firstTab = AvailableSets.FirstOrDefault();
                // In this branch no tab matched CurrentSet in the loop above, so only the first
                // tab is checked here.
                if (firstTab != null) firstTab.IsChecked = true;
            }
            // Runs last so the grid matches the CurrentSet chosen above.
            RefreshGrid();
        }

        // --- Bulk Actions ---
        [RelayCommand]
        private void SelectSet(string setName)
        {
            // Switches the grid from the cache without querying; tab check states are not changed
            // here.
            CurrentSet = setName;
            RefreshGrid();
        }

        [RelayCommand]
        private void ToggleBulkPanel()
        {
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                Alert.Warning("Please select an exam first.", "Warning");
                return;
            }
            IsBulkPanelVisible = !IsBulkPanelVisible;
        }

        [RelayCommand]
        private async Task DeleteAllAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1) return;
            if (MessageBox.Show("Delete ALL answer keys for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                string sql = "DELETE FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId";
                await _databaseService.ExecuteNonQueryAsync(sql, new List<SqliteParameter> { 
                    new SqliteParameter("@Id", SelectedExam.Id),
                    new SqliteParameter("@SchoolId", _schoolId)
                });
                await LoadAnswersAsync(SelectedExam.Id);
                GenerateSetTabs(SelectedExam.TotalSetCode);
            }
        }

        [RelayCommand]
        private async Task BrowseOmrAsync(string[]? fileNames)
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || fileNames == null || fileNames.Length == 0) return;

            // Each image without a detected set code gets a letter from its position, so more
            // images than configured sets are refused.
            if (fileNames.Length > SelectedExam.TotalSetCode)
            {
                MessageBox.Show($"This exam is configured for {SelectedExam.TotalSetCode} sets. You cannot select more than {SelectedExam.TotalSetCode} images.",
                    "Selection Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsProgressVisible = true;
            ProgressValue = 0;
            try
            {
                bool savedAny = false;
                List<string> summaryLines = new();

                // Recognition and saving run on the thread pool. summaryLines and savedAny are
                // written only inside this lambda and read after it is awaited.
                await Task.Run(async () =>
                {
                    var activeTemplate = await _examRepository.GetActiveTemplateAsync(_schoolId);
                    int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId,
                        _schoolId >= 5000 ? "Subscription" : "Traditional");

                    // totalQuestions is passed as 0, and the exam's question limit is applied
                    // afterwards in filteredAnswers; progress updates are marshalled to the UI
                    // thread through the dispatcher.
                    var batchResult = OmrHelper.Recognize(
                        fileNames,
                        activeTemplate,
                        threshold,
                        progressCallback: (p) => Application.Current?.Dispatcher.Invoke(() => ProgressValue = p),
                        totalQuestions: 0,
                        multipleFillsBehavior: "ShowInCorrection");

                    // One-based, and pairs each entry with fileNames by position.
                    int fileIdx = 1;
                    foreach (var result in batchResult.Entries)
                    {
                        var fileName = System.IO.Path.GetFileName(fileNames[fileIdx - 1]);
                        if (result.Answers == null || result.Answers.Count == 0)
                        {
                            summaryLines.Add($"File {fileIdx} ({fileName}): ⚠️ No answers detected.");
                            fileIdx++;
                            continue;
                        }

                        // Use detected SetCode if available, otherwise fallback to A, B, C...
                        string setToSave = !string.IsNullOrWhiteSpace(result.SetCode)
                            ? result.SetCode
                            : ((char)('A' + fileIdx - 1)).ToString();

                        // Keeps entries whose key parses as an integer and whose answer is not
                        // blank, within TotalQuestions when that is positive. With TotalQuestions
                        // 50, keys "51" and "abc" are dropped.
                        var filteredAnswers = result.Answers
                            .Where(kv => int.TryParse(kv.Key, out int q) &&
                                         !string.IsNullOrWhiteSpace(kv.Value) &&
                                         (SelectedExam.TotalQuestions == 0 || q <= SelectedExam.TotalQuestions))
                            .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);

                        if (filteredAnswers.Count == 0)
                        {
                            summaryLines.Add($"File {fileIdx} ({fileName}): ⚠️ Set {setToSave} - No valid answers (bubbles may not be filled).");
                            fileIdx++;
                            continue;
                        }

                        // Saved per file, so two files with the same detected set code both save
                        // under that set.
                        await _answerRepository.SaveAnswerKeysAsync(SelectedExam.Id, _schoolId, setToSave, filteredAnswers);
                        summaryLines.Add($"File {fileIdx} ({fileName}): Set {setToSave} - {filteredAnswers.Count} answers.");
                        savedAny = true;
                        fileIdx++;
                    }
                });

                if (savedAny)
                {
                    // The cache is reloaded only when at least one file saved; on failure the
                    // panel stays open and the tabs are unchanged.
                    await LoadAnswersAsync(SelectedExam.Id);
                    GenerateSetTabs(SelectedExam.TotalSetCode);

                    ImportStatusText = "Last Import: Success";
                    var summary = string.Join("\n", summaryLines);
                    MessageBox.Show($"OMR Recognition complete.\nTotal Questions (Config): {SelectedExam.TotalQuestions}\n\nPer-File Results:\n{summary}", "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    IsBulkPanelVisible = false;
                }
                else
                {
                    ImportStatusText = "Last Import: FAILED";
                    var failureSummary = string.Join("\n", summaryLines);
                    MessageBox.Show($"Recognition failed to find valid data.\n\nDetails:\n{failureSummary}", "No Data Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { IsProgressVisible = false; }
        }

        [RelayCommand]
        private async Task UploadExcelAsync(string? fileName)
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || string.IsNullOrEmpty(fileName)) return;

            IsExcelProgressVisible = true;
            try
            {
                // Dictionary for Multi-Set: SetCode -> (Q# -> Ans)
                var bySet = new Dictionary<string, Dictionary<int, string>>();
                var skippedSets = new List<string>();
                bool success = false;

                await Task.Run(async () =>
                {
                    using var wb = new ClosedXML.Excel.XLWorkbook(fileName);
                    var ws = wb.Worksheet(1);
                    var range = ws.RangeUsed();
                    if (range == null) return;
                    var rows = range.RowsUsed().Skip(1); // skip header

                    foreach (var row in rows)
                    {
                        string setCode = row.Cell(1).GetString().Trim();
                        // A cell that is not a number throws here, which aborts the whole import
                        // before any save, because saving happens only after every row is parsed.
                        int qNum = row.Cell(2).GetValue<int>();
                        string ans = row.Cell(3).GetString().Trim();

                        if (string.IsNullOrEmpty(setCode)) continue;

                        // Filter out questions beyond the configured count
                        if (SelectedExam.TotalQuestions > 0 && qNum > SelectedExam.TotalQuestions)
                            continue;

                        // Skip sets that exceed the configured TotalSetCode
                        int setIndex = setCode[0] - 'A';
                        // Only the first character is used, so with TotalSetCode 3, "D" gives 3
                        // and is skipped, a lowercase "a" gives 32 and is skipped, and "AB" counts
                        // as set A.
                        if (setIndex >= SelectedExam.TotalSetCode)
                        {
                            if (!skippedSets.Contains(setCode)) skippedSets.Add(setCode);
                            continue;
                        }

                        if (!bySet.ContainsKey(setCode)) bySet[setCode] = new Dictionary<int, string>();
                        // A later row for the same set and question replaces the earlier one.
                        bySet[setCode][qNum] = ans;
                    }

                    foreach (var kvp in bySet)
                    {
                        await _answerRepository.SaveAnswerKeysAsync(SelectedExam.Id, _schoolId, kvp.Key, kvp.Value);
                    }
                    // Reached even when no rows qualified; an empty sheet instead returns early
                    // above, leaving success false so no summary is shown.
                    success = true;
                });

                if (success)
                {
                    await LoadAnswersAsync(SelectedExam.Id);
                    GenerateSetTabs(SelectedExam.TotalSetCode);

                    // Lists only the saved sets with their answer counts; skipped sets are added
                    // to the message separately below.
                    string summary = string.Join("\n", bySet.Select(x => $"- Set {x.Key}: {x.Value.Count} answers"));
                    string msg = $"Excel Import complete.\nTotal Questions (Config): {SelectedExam.TotalQuestions}\n\nAnswers Found & Saved:\n{summary}";

                    // Warn about skipped sets (e.g., D when only A,B,C configured)
                    if (skippedSets.Count > 0)
                    {
                        msg += $"\n\n⚠️ Skipped Sets: {string.Join(", ", skippedSets)}. " +
                               $"\nThese sets were not saved because the exam is configured for only {SelectedExam.TotalSetCode} sets.";
                    }

                    MessageBox.Show(msg, "Import Summary", MessageBoxButton.OK, MessageBoxImage.Information);
                    IsBulkPanelVisible = false;
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { IsExcelProgressVisible = false; }
        }

        [RelayCommand]
        private void ExportExcel(string? fileName)
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || string.IsNullOrEmpty(fileName)) return;

            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Answers");
                    ws.Cell(1, 1).Value = "SetCode";
                    ws.Cell(1, 2).Value = "QuestionNumber";
                    ws.Cell(1, 3).Value = "Answer";

                    int row = 2;
                    foreach (var setEntry in _loadedAnswers.OrderBy(x => x.Key))
                    {
                        foreach (var q in setEntry.Value.OrderBy(x => x.Key))
                        {
                            ws.Cell(row, 1).Value = setEntry.Key;
                            ws.Cell(row, 2).Value = q.Key;
                            ws.Cell(row, 3).Value = q.Value;
                            row++;
                        }
                    }
                    wb.SaveAs(fileName);
                    MessageBox.Show("All saved answers have been exported to Excel.", "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        [RelayCommand]
        private void SaveSampleExcel(string? fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            try
            {
                using (var wb = new ClosedXML.Excel.XLWorkbook())
                {
                    var ws = wb.Worksheets.Add("Answers");
                    ws.Cell(1, 1).Value = "SetCode"; ws.Cell(1, 2).Value = "QuestionNumber"; ws.Cell(1, 3).Value = "Answer";
                    ws.Cell(2, 1).Value = "A"; ws.Cell(2, 2).Value = 1; ws.Cell(2, 3).Value = "A";
                    ws.Cell(3, 1).Value = "A"; ws.Cell(3, 2).Value = 2; ws.Cell(3, 3).Value = "B";
                    wb.SaveAs(fileName);
                    MessageBox.Show("Sample Excel saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        [RelayCommand]
        private void CancelUpload()
        {
            // Only hides the panel; nothing is saved or reverted.
            IsBulkPanelVisible = false;
        }
    }
}
