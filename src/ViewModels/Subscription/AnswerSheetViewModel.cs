/*
 * Manages the answer keys of one school's subscription exams. It lists the exams, loads the
 * selected exam's answers into a map from set code to question number to answer, and shows one set
 * at a time in a grid with a tab per set. Keys can be imported from OMR images or an Excel sheet,
 * saved through the answer repository, deleted, exported to Excel, or written as a sample sheet.
 * After each save or delete the answers are reloaded from the AnswerSheet table, so the tabs and
 * grid show what the database holds. Initialize must run first because every query and save is
 * filtered by its school id, and each async load checks that its exam is still selected before it
 * applies results.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System.IO;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using ClosedXML.Excel;
using OpenCvSharp;
using TORLANIX.Utils;

namespace TORLANIX.ViewModels.Subscription
{
    public partial class AnswerSheetViewModel : ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;
        private readonly IAnswerRepository _answerRepository;
        private readonly ISettingsRepository _settingsRepository;
        /// <summary>
        /// Set only by Initialize and stays 0 until then; every query, delete and save uses it to
        /// scope rows to one school.
        /// </summary>
        private int _schoolId;

        /// <summary>
        /// LoadExamsAsync puts a placeholder with Id -1 first, and every command treats that id the
        /// same as no selection.
        /// </summary>
        [ObservableProperty] private ObservableCollection<ExamChoice> _exams = new();
        [ObservableProperty] private ExamChoice? _selectedExam;
        [ObservableProperty] private ObservableCollection<AnswerRow> _answersGridData = new();
        [ObservableProperty] private ObservableCollection<SetTabItem> _availableSets = new();
        /// <summary>
        /// The set code the grid is showing. GenerateSetTabs moves it to the first tab when the
        /// selected exam has no set with this code.
        /// </summary>
        [ObservableProperty] private string _currentSet = "A";
        /// <summary>
        /// Filled only by LoadAnswersAsync. The grid, the tabs and the export all read from it, so
        /// saved or deleted keys appear only after a reload.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> _loadedAnswers = new();

        [ObservableProperty] private bool _isBulkPanelVisible;
        [ObservableProperty] private double _progressValue;
        [ObservableProperty] private bool _isProgressVisible;

        [ObservableProperty] private bool _isExcelProgressVisible;
        [ObservableProperty] private string _importStatusText = string.Empty;

        public AnswerSheetViewModel(IDatabaseService databaseService, IExamRepository examRepository, IAnswerRepository answerRepository, ISettingsRepository settingsRepository)
        {
            _databaseService = databaseService;
            _examRepository = examRepository;
            _answerRepository = answerRepository;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Stores the school id before starting the load, which runs fire-and-forget because
        /// LoadExamsAsync catches its own exceptions.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadExamsAsync();
        }

        public async Task LoadExamsAsync()
        {
            try
            {
                // Limits the list to this school's subscription exams, with the newest academic
                // year first.
                const string sql = @"SELECT * FROM ExamInfo WHERE SchoolId = @SchoolId AND ExamType = 'Subscription'
                              ORDER BY AcademicYear DESC, ExamName";
                var dt = await _databaseService.ExecuteQueryAsync(sql, new List<SqliteParameter> { new("@SchoolId", _schoolId) });
                Exams.Clear();
                Exams.Add(new ExamChoice { Id = -1, DisplayText = "Select an exam..." });
                foreach (DataRow row in dt.Rows)
                {
                    // A NULL TotalSetCode becomes 1 set and a NULL TotalQuestions becomes 0, which
                    // the import code treats as no limit on question numbers.
                    Exams.Add(new ExamChoice
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        TotalSetCode = row["TotalSetCode"] != DBNull.Value ? Convert.ToInt32(row["TotalSetCode"]) : 1,
                        TotalQuestions = row["TotalQuestions"] != DBNull.Value ? Convert.ToInt32(row["TotalQuestions"]) : 0,
                        DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]}"
                    });
                }
                // Selects the placeholder, which fires OnSelectedExamChanged and clears any view
                // left from a previous exam.
                SelectedExam = Exams.FirstOrDefault();
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Called by the generated SelectedExam setter on each change. A real exam starts a load,
        /// and the placeholder or null clears the tabs, answers and grid and hides the bulk panel.
        /// </summary>
        partial void OnSelectedExamChanged(ExamChoice? value)
        {
            if (value != null && value.Id != -1)
            {
                // Not awaited, so the setter returns at once. LoadExamDataAsync handles its own
                // errors.
                _ = LoadExamDataAsync(value);
                return;
            }
            AvailableSets.Clear();
            _loadedAnswers.Clear();
            AnswersGridData.Clear();
            IsBulkPanelVisible = false;
        }

        private async Task LoadExamDataAsync(ExamChoice choice)
        {
            try
            {
                await LoadAnswersAsync(choice.Id);
                // If the user picked another exam during the await, this exam's results are
                // dropped so its tabs don't replace the newer exam's tabs.
                if (choice != SelectedExam) return;
                GenerateSetTabs(choice.TotalSetCode);
                IsBulkPanelVisible = true;
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        public async Task LoadAnswersAsync(int examId)
        {
            try
            {
                // The row order doesn't matter for display because RefreshGrid sorts each set
                // again.
                const string sql = "SELECT SetCode, QuestionNumber, CorrectAnswer FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId ORDER BY QuestionNumber";
                // The map is cleared before the query, so it stays empty during the await and also
                // when the result is discarded as stale.
                _loadedAnswers.Clear();
                var dt = await _databaseService.ExecuteQueryAsync(sql, new List<SqliteParameter> {
                    new("@Id", examId),
                    new("@SchoolId", _schoolId)
                });
                // Discards results for an exam that is no longer selected. This guards the shared
                // map against a slower, older query.
                if (examId != SelectedExam?.Id) return;
                foreach (DataRow row in dt.Rows)
                {
                    string set = row["SetCode"]?.ToString() ?? "A";
                    int q = Convert.ToInt32(row["QuestionNumber"]);
                    string ans = row["CorrectAnswer"]?.ToString() ?? "";

                    if (!_loadedAnswers.ContainsKey(set))
                        _loadedAnswers[set] = new Dictionary<int, string>();

                    // Rows are grouped by set code. A later row with the same set and question
                    // overwrites the earlier one.
                    _loadedAnswers[set][q] = ans;
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Rebuilds the grid from the current set, sorted by question number. If the set has no
        /// saved answers, the grid is left empty.
        /// </summary>
        public void RefreshGrid()
        {
            AnswersGridData.Clear();
            if (_loadedAnswers.TryGetValue(CurrentSet, out var answers))
            {
                foreach (var kv in answers.OrderBy(x => x.Key))
                {
                    AnswersGridData.Add(new AnswerRow
                    {
                        SetCode = CurrentSet,
                        QuestionNumber = kv.Key,
                        CorrectAnswer = kv.Value
                    });
                }
            }
        }

        /// <summary>
        /// Makes one tab per set code found in the loaded answers, so saved sets win over the
        /// configured count. Only when nothing is saved does it make placeholder tabs from the
        /// count: 3 gives A, B and C, and 0 or a negative number gives only A.
        /// </summary>
        private void GenerateSetTabs(int totalSets)
        {
            AvailableSets.Clear();
            var setsToShow = _loadedAnswers.Keys.OrderBy(x => x).ToList();
            if (setsToShow.Count == 0)
            {
                for (int i = 0; i < (totalSets > 0 ? totalSets : 1); i++)
                    setsToShow.Add(((char)('A' + i)).ToString());
            }

            foreach (var set in setsToShow)
            {
                // The tab label shows how many answers the set holds, for example "Set B (40)". An
                // empty set shows only its name.
                int count = 0;
                if (_loadedAnswers.TryGetValue(set, out var answers)) count = answers.Count;

                AvailableSets.Add(new SetTabItem
                {
                    Name = set,
                    DisplayName = count > 0 ? $"Set {set} ({count})" : $"Set {set}",
                    IsChecked = (set == CurrentSet)
                });
            }

            // For example, if the previous exam was on set C and this one only has A and B, the
            // view switches to A and marks its tab checked.
            if (!setsToShow.Contains(CurrentSet))
            {
                CurrentSet = setsToShow.FirstOrDefault() ?? "A";
                var first = AvailableSets.FirstOrDefault();
                if (first != null) first.IsChecked = true;
            }
            RefreshGrid();
        }

        [RelayCommand]
        private void SelectSet(string setName)
        {
            // Called by the tab buttons with the set code. It only changes which set is shown and
            // doesn't reload from the database.
            CurrentSet = setName;
            RefreshGrid();
        }

        [RelayCommand]
        private void ToggleBulkPanel()
        {
            // Refuses to open the import panel until a real exam is chosen.
            if (SelectedExam == null || SelectedExam.Id == -1)
            {
                Alert.Warning("Please select an exam first.");
                return;
            }
            IsBulkPanelVisible = !IsBulkPanelVisible;
        }

        [RelayCommand]
        private async Task DeleteAllAsync()
        {
            if (SelectedExam == null || SelectedExam.Id == -1) return;
            // The delete runs only after the user confirms, and it removes every set of this exam
            // for this school.
            if (MessageBox.Show("Delete ALL answer keys for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                await _databaseService.ExecuteNonQueryAsync("DELETE FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId", new List<SqliteParameter> { new("@Id", SelectedExam.Id), new("@SchoolId", _schoolId) });
                // After the reload no sets remain, so the tabs fall back to the configured set
                // count with zero-count labels.
                await LoadAnswersAsync(SelectedExam.Id);
                GenerateSetTabs(SelectedExam.TotalSetCode);
            }
        }

        [RelayCommand]
        private async Task BrowseOmrAsync(string[] fileNames)
        {
            // Does nothing when there is no real exam or no files to read.
            if (SelectedExam == null || SelectedExam.Id == -1 || fileNames == null || fileNames.Length == 0) return;

            // Allows at most one image per configured set. For example, three images for a two-set
            // exam are rejected before any recognition runs.
            if (fileNames.Length > SelectedExam.TotalSetCode)
            {
                MessageBox.Show($"This exam is configured for {SelectedExam.TotalSetCode} sets. You cannot select more than {SelectedExam.TotalSetCode} images.", "Selection Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            IsProgressVisible = true;
            ProgressValue = 0;
            try
            {
                bool savedAny = false;
                List<string> summaryLines = new();

                // Recognition runs off the UI thread. Progress is sent back through the
                // dispatcher, and summaryLines and savedAny are filled here and read only after
                // the await.
                await Task.Run(async () =>
                {
                    var template = await _examRepository.GetActiveTemplateAsync(_schoolId);
                    int threshold = await _settingsRepository.GetOmrThresholdAsync(_schoolId, "Subscription");
                    var batch = OmrHelper.Recognize(fileNames, template, threshold,
                        p => Application.Current?.Dispatcher.Invoke(() => ProgressValue = p));

                    int idx = 1;
                    foreach (var result in batch.Entries)
                    {
                        // idx counts the results from 1 and pairs each result with the file name
                        // at the same position, for the summary.
                        var fileName = Path.GetFileName(fileNames[idx - 1]);
                        if (result.Answers == null || result.Answers.Count == 0)
                        {
                            summaryLines.Add($"File {idx} ({fileName}): ⚠\uFE0F No answers detected.");
                            idx++;
                            continue;
                        }

                        // A result with a blank set code is saved as set A.
                        string set = string.IsNullOrWhiteSpace(result.SetCode) ? "A" : result.SetCode;
                        // Keeps only entries whose key parses as an integer and whose value isn't
                        // blank. When TotalQuestions is set, the question number must also not
                        // exceed it. With 50 questions, "51" and "x" are dropped, and so is "12"
                        // if its answer is blank.
                        var validData = result.Answers.Where(kv => int.TryParse(kv.Key, out int qNum) && !string.IsNullOrWhiteSpace(kv.Value) && (SelectedExam.TotalQuestions == 0 || qNum <= SelectedExam.TotalQuestions)).ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);

                        if (validData.Count == 0)
                        {
                            summaryLines.Add($"File {idx} ({fileName}): ⚠\uFE0F Set {set} - No valid answers (bubbles may not be filled).");
                            idx++;
                            continue;
                        }

                        // Saves each file as soon as it is read, so two images with the same set
                        // code both write to that set.
                        await _answerRepository.SaveAnswerKeysAsync(SelectedExam.Id, _schoolId, set, validData);
                        summaryLines.Add($"File {idx} ({fileName}): Set {set} - {validData.Count} answers.");
                        savedAny = true;
                        idx++;
                    }
                });

                // Counts as success when at least one file saved answers. Otherwise nothing is
                // reloaded, and the message lists why each file failed.
                if (savedAny)
                {
                    await LoadAnswersAsync(SelectedExam.Id);
                    GenerateSetTabs(SelectedExam.TotalSetCode);
                    ImportStatusText = "Last Import: Success";
                    string detailsStr = string.Join("\n", summaryLines);
                    MessageBox.Show($"OMR Recognition complete.\nTotal Questions (Config): {SelectedExam.TotalQuestions}\n\nPer-File Results:\n{detailsStr}", "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    IsBulkPanelVisible = false;
                }
                else
                {
                    ImportStatusText = "Last Import: FAILED";
                    string detailsStr = string.Join("\n", summaryLines);
                    MessageBox.Show("Recognition failed to find valid data.\n\nDetails:\n" + detailsStr, "No Data Found", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { IsProgressVisible = false; }
        }

        [RelayCommand]
        private async Task UploadExcelAsync(string fileName)
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || string.IsNullOrEmpty(fileName)) return;

            IsExcelProgressVisible = true;
            try
            {
                // Collects the sheet's rows as set code to question number to answer, and saves
                // nothing until the whole sheet has been read.
                Dictionary<string, Dictionary<int, string>> bySet = new();
                List<string> skippedSets = new();
                bool success = false;
                await Task.Run(async () =>
                {
                    using var wb = new XLWorkbook(fileName);
                    var range = wb.Worksheet(1).RangeUsed();
                    // An empty sheet returns early. success then stays false, so no reload and no
                    // message follow.
                    if (range == null) return;
                    // Skips the header row. Column 1 holds the set code, column 2 the question
                    // number and column 3 the answer.
                    foreach (var row in range.RowsUsed().Skip(1))
                    {
                        string s = row.Cell(1).GetString().Trim();
                        int q = row.Cell(2).GetValue<int>();
                        string a = row.Cell(3).GetString().Trim();
                        if (string.IsNullOrEmpty(s)) continue;
                        // Skip questions outside the configured total
                        if (SelectedExam.TotalQuestions > 0 && q > SelectedExam.TotalQuestions) continue;

                        // Takes the set's position from the first letter of the code, where A is
                        // 0. For a two-set exam, "C" gives 2, so it is skipped and listed once in
                        // skippedSets.
                        if ((s[0] - 'A') >= SelectedExam.TotalSetCode)
                        {
                            if (!skippedSets.Contains(s)) skippedSets.Add(s);
                            continue;
                        }

                        if (!bySet.ContainsKey(s)) bySet[s] = new();
                        // When the sheet has the same set and question twice, the last row wins.
                        bySet[s][q] = a;
                    }

                    foreach (var kv in bySet)
                    {
                        await _answerRepository.SaveAnswerKeysAsync(SelectedExam.Id, _schoolId, kv.Key, kv.Value);
                    }
                    // Set only after every set has been saved, so a failed save reaches the catch
                    // below without the reload and summary.
                    success = true;
                });

                if (success)
                {
                    await LoadAnswersAsync(SelectedExam.Id);
                    GenerateSetTabs(SelectedExam.TotalSetCode);

                    // The summary counts what was kept per set after filtering, not the number of
                    // rows in the sheet.
                    string summary = string.Join("\n", bySet.Select(x => $"- Set {x.Key}: {x.Value.Count} answers"));
                    string finalMsg = $"Excel Import complete.\nTotal Questions (Config): {SelectedExam.TotalQuestions}\n\nAnswers Found & Saved:\n{summary}";

                    if (skippedSets.Count > 0)
                    {
                        finalMsg += $"\n\n⚠\uFE0F Skipped Sets: {string.Join(", ", skippedSets)}. \nThese sets were not saved because the exam is configured for only {SelectedExam.TotalSetCode} sets.";
                    }

                    MessageBox.Show(finalMsg, "Import Summary", MessageBoxButton.OK, MessageBoxImage.Information);
                    IsBulkPanelVisible = false;
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { IsExcelProgressVisible = false; }
        }

        [RelayCommand]
        private void ExportExcel(string fileName)
        {
            if (SelectedExam == null || SelectedExam.Id == -1 || string.IsNullOrEmpty(fileName)) return;

            try
            {
                // Writes every loaded answer of every set, sorted by set and then by question,
                // under the same three columns that UploadExcelAsync reads, so the file can be
                // imported again.
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Answers");
                ws.Cell(1, 1).Value = "SetCode";
                ws.Cell(1, 2).Value = "QuestionNumber";
                ws.Cell(1, 3).Value = "Answer";

                int r = 2;
                foreach (var gridRow in _loadedAnswers.OrderBy(x => x.Key))
                {
                    foreach (var kv in gridRow.Value.OrderBy(x => x.Key))
                    {
                        ws.Cell(r, 1).Value = gridRow.Key;
                        ws.Cell(r, 2).Value = kv.Key;
                        ws.Cell(r, 3).Value = kv.Value;
                        r++;
                    }
                }
                wb.SaveAs(fileName);
                MessageBox.Show("All saved answers have been exported to Excel.", "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        [RelayCommand]
        private void SaveSampleExcel(string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return;
            try
            {
                // Writes the header and two rows of set A to show the layout that UploadExcelAsync
                // expects.
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Answers");
                ws.Cell(1, 1).Value = "SetCode";
                ws.Cell(1, 2).Value = "QuestionNumber";
                ws.Cell(1, 3).Value = "Answer";
                ws.Cell(2, 1).Value = "A";
                ws.Cell(2, 2).Value = 1;
                ws.Cell(2, 3).Value = "A";
                ws.Cell(3, 1).Value = "A";
                ws.Cell(3, 2).Value = 2;
                ws.Cell(3, 3).Value = "B";
                wb.SaveAs(fileName);
                MessageBox.Show("Sample Excel saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        [RelayCommand]
        private void CancelUpload()
        {
            // Only hides the panel. Keys that were already imported stay saved.
            IsBulkPanelVisible = false;
        }
    }
}
