/*
 * Lets a user keep correct-answer keys, split into sets, for one school's topic exams. When the
 * control loads, the exam list is filled. Picking an exam reads all of its saved answers into
 * loadedAnswers (set code, then question number, then answer), builds one radio tab per set, and
 * the grid shows only the set held in currentSet. OMR images and Excel files are parsed on a
 * background thread and saved through AnswerRepository. The exam is then reloaded from the
 * database on the UI thread and the tabs are rebuilt. RefreshGrid must run after any change to
 * loadedAnswers or currentSet, because the grid never reads them directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ClosedXML.Excel;
using TORLANIX.Data.Repositories;
using TORLANIX.Models;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;

namespace TORLANIX.Views.Traditional.TopicAnswerSheet
{
    public partial class TopicAnswerSheetPage : UserControl
    {
        /// <summary>
        /// Passed to every query, delete and save so that only this school's exams and keys are
        /// touched.
        /// </summary>
        private readonly int schoolId;
        /// <summary>
        /// Bound once as the grid's ItemsSource in the constructor, so it is cleared and refilled,
        /// never replaced, to keep the binding live.
        /// </summary>
        private readonly ObservableCollection<AnswerRow> answersGridData = new();
        /// <summary>
        /// Holds every set of the selected exam, though the grid shows one set at a time; if a set
        /// and question pair repeats, the last value read wins.
        /// </summary>
        private Dictionary<string, Dictionary<int, string>> loadedAnswers = new();
        /// <summary>
        /// Kept across exam changes; GenerateSetTabs resets it when the new exam has no tab with
        /// this code.
        /// </summary>
        private string currentSet = "A";

        public TopicAnswerSheetPage(int schoolId)
        {
            InitializeComponent();
            this.schoolId = schoolId;
            dgAnswers.ItemsSource = answersGridData;
            // Loaded can fire again each time the control re-enters the visual tree, which reloads
            // the list and returns the selection to the placeholder.
            Loaded += (_, _) => LoadExams();
        }

        /// <summary>
        /// Builds the combo list with a placeholder entry (Id -1) first; every handler treats Id -1
        /// as "no exam". A null TotalSetCode becomes 1 and a null TotalQuestions becomes 0, which
        /// the imports read as "no question limit".
        /// </summary>
        private void LoadExams()
        {
            try
            {
                var sql = @"SELECT * FROM ExamInfo WHERE SchoolId = @SchoolId AND ExamType = 'Topic'
                              ORDER BY AcademicYear DESC, ExamName";
                var dt = DatabaseHelper.ExecuteQuery(sql, new List<SqliteParameter> { new SqliteParameter("@SchoolId", schoolId) });
                var exams = new List<ExamChoice> { new ExamChoice { Id = -1, DisplayText = "Select an exam..." } };
                foreach (DataRow row in dt.Rows)
                    exams.Add(new ExamChoice { Id = Convert.ToInt32(row["Id"]), TotalSetCode = row["TotalSetCode"] != DBNull.Value ? Convert.ToInt32(row["TotalSetCode"]) : 1, TotalQuestions = row["TotalQuestions"] != DBNull.Value ? Convert.ToInt32(row["TotalQuestions"]) : 0, DisplayText = $"{row["AcademicYear"]} | {row["ExamName"]} | {row["ClassName"]} | {row["SubjectName"]}" });
                cmbMainExam.ItemsSource = exams;
                cmbMainExam.DisplayMemberPath = "DisplayText";
                // Selecting the placeholder takes the else branch of the selection handler, which
                // clears tabs, answers and grid.
                cmbMainExam.SelectedIndex = 0;
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Rebuilds loadedAnswers entirely from the database for this exam and school, then shows
        /// the current set.
        /// </summary>
        private void LoadAnswers(int examId)
        {
            try
            {
                var dt = DatabaseHelper.ExecuteQuery(
                    "SELECT SetCode, QuestionNumber, CorrectAnswer FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId ORDER BY QuestionNumber",
                    new List<SqliteParameter> { new("@Id", examId), new("@SchoolId", schoolId) });

                // Clearing first means sets removed in the database (for example, by the delete
                // button) also vanish from memory.
                loadedAnswers.Clear();
                foreach (DataRow row in dt.Rows)
                {
                    var set = row["SetCode"]?.ToString() ?? "A";
                    var qNum = Convert.ToInt32(row["QuestionNumber"]);
                    var ans = row["CorrectAnswer"]?.ToString() ?? "";

                    // The inner dictionary for a set is created the first time a row for that set
                    // is read.
                    if (!loadedAnswers.ContainsKey(set))
                        loadedAnswers[set] = new Dictionary<int, string>();
                    loadedAnswers[set][qNum] = ans;
                }

                // This shows the old currentSet, which may not exist for this exam;
                // GenerateSetTabs corrects that afterwards by checking the first tab.
                RefreshGrid();
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        private void RefreshGrid()
        {
            answersGridData.Clear();
            if (loadedAnswers.TryGetValue(currentSet, out var answers))
            {
                foreach (var a in answers.OrderBy(x => x.Key))
                    answersGridData.Add(new AnswerRow { SetCode = currentSet, QuestionNumber = a.Key, CorrectAnswer = a.Value });
            }
        }

        private void cmbMainExam_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is ExamChoice ex && ex.Id != -1)
            {
                // Answers must load before the tabs are built, because GenerateSetTabs takes its
                // set list from loadedAnswers.
                LoadAnswers(ex.Id);
                GenerateSetTabs(ex.TotalSetCode);
                // Show the Key Editor whenever an exam is selected
                bulkPanel.Visibility = Visibility.Visible;
                bulkRow.Height = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                // currentSet and the editor panel's visibility are left as they were; only the
                // exam's data is dropped.
                setTabContainer.Children.Clear();
                loadedAnswers.Clear();
                answersGridData.Clear();
            }
        }

        /// <summary>
        /// Saved sets, sorted, take priority over the configured count. If saved sets are A and C,
        /// only those two tabs appear even if the exam allows four. The configured count is used
        /// only when nothing is saved.
        /// </summary>
        private void GenerateSetTabs(int totalSets)
        {
            setTabContainer.Children.Clear();
            
            // Use the saved sets, or fall back to the exam's configured number of sets
            var setsToRender = loadedAnswers.Keys.OrderBy(x => x).ToList();
            if (setsToRender.Count == 0)
            {
                // 65 is 'A', so totalSets 3 gives A, B and C; zero or a negative count still gives
                // one tab, A.
                for (int i = 0; i < (totalSets <= 0 ? 1 : totalSets); i++)
                    setsToRender.Add(((char)(65 + i)).ToString()); // A, B, C...
            }

            foreach (var set in setsToRender)
            {
                int qCount = 0;
                if (loadedAnswers.TryGetValue(set, out var answers)) qCount = answers.Count;

                var rb = new RadioButton
                {
                    Content = qCount > 0 ? $"Set {set} ({qCount})" : $"Set {set}",
                    Style = (Style)FindResource("SetTabButton"),
                    Width = 120,
                    Height = 38,
                    Tag = set,
                    IsChecked = set == currentSet
                };
                rb.Checked += SetCode_Checked;
                setTabContainer.Children.Add(rb);
            }
            
            // If currently selected set is not in the list, select first
            if (!setsToRender.Contains(currentSet))
            {
                currentSet = setsToRender.FirstOrDefault() ?? "A";
                if (setTabContainer.Children.Count > 0 && setTabContainer.Children[0] is RadioButton firstRb)
                    firstRb.IsChecked = true;
            }
        }

        /// <summary>
        /// Requires a real exam, then opens or closes the key editor row; a height of zero
        /// collapses the grid row along with the panel.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is not ExamChoice ex || ex.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Toggle the Key Editor panel visibility
            bulkPanel.Visibility = bulkPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            bulkRow.Height = bulkPanel.Visibility == Visibility.Visible ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        }

        /// <summary>
        /// Deletes every set's keys for this exam in this school at once, after confirmation; the
        /// reload then leaves loadedAnswers and the grid empty.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is not ExamChoice ex || ex.Id == -1) return;
            if (MessageBox.Show("Delete ALL answer keys for this exam?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                DatabaseHelper.ExecuteNonQuery("DELETE FROM AnswerSheet WHERE ExamId = @Id AND SchoolId = @SchoolId", new List<SqliteParameter> { new("@Id", ex.Id), new("@SchoolId", schoolId) });
                LoadAnswers(ex.Id);
            }
        }

        /// <summary>
        /// Expects one image per set, so picking more files than TotalSetCode is refused before any
        /// work starts. Recognition and saving run on a worker thread; every UI change goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private async void btnBrowseOmr_Click(object sender, RoutedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is not ExamChoice choice || choice.Id == -1) return;

            var ofd = new OpenFileDialog { Multiselect = true, Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (ofd.ShowDialog() != true) return;
            if (ofd.FileNames.Length > choice.TotalSetCode)
            {
                MessageBox.Show($"This exam is configured for {choice.TotalSetCode} sets. You cannot select more than {choice.TotalSetCode} images.", "Selection Limit", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            pbOmr.Visibility = Visibility.Visible;
            pbOmr.Value = 0;

            try
            {
                // An exception inside the task comes back through await to the catch below, which
                // runs on the UI thread.
                await Task.Run(() =>
                {
                    var template = ExamRepository.GetActiveTemplate(schoolId);
                    var threshold = SettingsRepository.GetOmrThreshold(schoolId, "Traditional");
                    
                    // The progress callback is marshalled to the UI thread because it is invoked
                    // from the worker.
                    var batchResult = OmrHelper.Recognize(ofd.FileNames, template, threshold, p => Dispatcher.Invoke(() => pbOmr.Value = p), 0, "ShowInCorrection", true);
                    
                    bool anySuccess = false;
                    var summaryLines = new List<string>();
                    int fileIdx = 1;
                    foreach (var entry in batchResult.Entries)
                    {
                        // Entries are matched to files by position; fileIdx is 1-based and must be
                        // advanced on every path through the loop, or later files would get the
                        // wrong name and fallback set letter.
                        var fileName = System.IO.Path.GetFileName(ofd.FileNames[fileIdx - 1]);
                        if (entry.Answers == null || entry.Answers.Count == 0)
                        {
                            summaryLines.Add($"File {fileIdx} ({fileName}): ⚠️ No answers detected.");
                            fileIdx++;
                            continue;
                        }

                        // If recognition returns no set code, the letter comes from the file's
                        // position, so the third file becomes set C.
                        string setLabel = string.IsNullOrWhiteSpace(entry.SetCode)
                            ? ((char)('A' + fileIdx - 1)).ToString()
                            : entry.SetCode;

                        // A key is kept only if it parses as an integer, its answer is not blank,
                        // and it is within TotalQuestions (unless that is 0). With 50 questions,
                        // "51" and "Q1" are both dropped.
                        var dict = entry.Answers
                            .Where(kv => int.TryParse(kv.Key, out int q) && !string.IsNullOrWhiteSpace(kv.Value)
                                && (choice.TotalQuestions == 0 || q <= choice.TotalQuestions))
                            .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);

                        if (dict.Count == 0)
                        {
                            summaryLines.Add($"File {fileIdx} ({fileName}): ⚠️ Set {setLabel} - No valid answers (bubbles may not be filled).");
                            fileIdx++;
                            continue;
                        }

                        // Saved set by set as each file is processed, so earlier files stay saved
                        // even if a later one fails.
                        AnswerRepository.SaveAnswerKeys(choice.Id, schoolId, setLabel, dict);
                        int addedCount = dict.Count;
                        summaryLines.Add($"File {fileIdx} ({fileName}): Set {setLabel} - {addedCount} answers.");
                        anySuccess = true;
                        fileIdx++;
                    }

                    // The exam is reloaded only when at least one set was saved; otherwise only
                    // the per-file reasons are shown.
                    if (anySuccess)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            LoadAnswers(choice.Id);
                            GenerateSetTabs(choice.TotalSetCode);
                            lblRecognizedSet.Text = $"Last Import: Success";
                            var summary = string.Join("\n", summaryLines);
                            MessageBox.Show($"OMR Recognition complete.\nTotal Questions (Config): {choice.TotalQuestions}\n\nPer-File Results:\n{summary}", "Import Success", MessageBoxButton.OK, MessageBoxImage.Information);
                            
                            // Close editor menu
                            bulkPanel.Visibility = Visibility.Collapsed;
                            bulkRow.Height = new GridLength(0);
                        });
                    }
                    else
                    {
                        Dispatcher.Invoke(() => lblRecognizedSet.Text = $"Last Import: FAILED");
                        var summary = string.Join("\n", summaryLines);
                        Dispatcher.Invoke(() => MessageBox.Show("Recognition failed to find valid data.\n\nDetails:\n" + summary, "No Data Found", MessageBoxButton.OK, MessageBoxImage.Warning));
                    }
                });
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { pbOmr.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Reads set code, question number and answer from columns 1 to 3 of the first worksheet,
        /// skipping the first used row as a header. Nothing is saved until every row has been
        /// parsed.
        /// </summary>
        private async void btnUploadExcel_Click(object sender, RoutedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is not ExamChoice choice || choice.Id == -1) return;
            var ofd = new OpenFileDialog { Filter = "Excel|*.xlsx" };
            if (ofd.ShowDialog() != true) return;

            pbExcel.Visibility = Visibility.Visible;
            try
            {
                await Task.Run(() =>
                {
                    using var wb = new XLWorkbook(ofd.FileName);
                    var ws = wb.Worksheet(1);
                    var range = ws.RangeUsed();
                    // An empty sheet ends the import silently, with no message; the finally block
                    // still hides the bar.
                    if (range == null) return;

                    var dataRows = range.RowsUsed().Skip(1);
                    var bySet = new Dictionary<string, Dictionary<int, string>>();
                    var skippedSets = new List<string>();

                    foreach (var row in dataRows)
                    {
                        string set = row.Cell(1).GetString().Trim();
                        // A question cell that is not a number throws here, which aborts the whole
                        // import before anything is saved.
                        int q = row.Cell(2).GetValue<int>();
                        string ans = row.Cell(3).GetString().Trim();
                        if (string.IsNullOrEmpty(set)) continue;

                        // Check boundaries
                        if (choice.TotalQuestions > 0 && q > choice.TotalQuestions) continue;
                        
                        // Only the first character is checked against the set count. With
                        // TotalSetCode 2, 'C' gives 2 >= 2 and is skipped, while "A" and "B" pass.
                        // The full trimmed text is still used as the set key.
                        char setChar = set[0];
                        if (setChar - 'A' >= choice.TotalSetCode)
                        {
                            if (!skippedSets.Contains(set)) skippedSets.Add(set);
                            continue;
                        }

                        if (!bySet.ContainsKey(set)) bySet[set] = new Dictionary<int, string>();
                        // A later row with the same set and question overwrites the earlier one.
                        bySet[set][q] = ans;
                    }

                    // Saving happens only after the loop, so rejected rows never reach the
                    // database.
                    foreach (var kv in bySet)
                        AnswerRepository.SaveAnswerKeys(choice.Id, schoolId, kv.Key, kv.Value);

                    Dispatcher.Invoke(() =>
                    {
                        LoadAnswers(choice.Id);
                        GenerateSetTabs(choice.TotalSetCode);
                        var summary = string.Join("\n", bySet.Select(x => $"- Set {x.Key}: {x.Value.Count} answers"));
                        var msg = $"Excel Import complete.\nTotal Questions (Config): {choice.TotalQuestions}\n\nAnswers Found & Saved:\n{summary}";
                        if (skippedSets.Count > 0)
                        {
                            msg += $"\n\n⚠️ Skipped Sets: {string.Join(", ", skippedSets)}. \nThese sets were not saved because the exam is configured for only {choice.TotalSetCode} sets.";
                        }
                        MessageBox.Show(msg, "Import Summary", MessageBoxButton.OK, MessageBoxImage.Information);
                        
                        // Close editor menu
                        bulkPanel.Visibility = Visibility.Collapsed;
                        bulkRow.Height = new GridLength(0);
                    });
                });
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
            finally { pbExcel.Visibility = Visibility.Collapsed; }
        }

        /// <summary>
        /// Exports what is in memory from the last load, sorted by set and then question, in the
        /// same three-column layout the Excel upload reads, so the file can be uploaded again.
        /// </summary>
        private void btnDownloadSavedExcel_Click(object sender, RoutedEventArgs e)
        {
            if (cmbMainExam.SelectedItem is not ExamChoice ex || ex.Id == -1) return;
            // The default file name is built from the display text, with each " | " replaced by an
            // underscore.
            var sfd = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "AnswerKey_Topic_" + ex.DisplayText.Replace(" | ", "_") + ".xlsx" };
            if (sfd.ShowDialog() != true) return;

            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Answers");
                
                // Headers
                ws.Cell(1, 1).Value = "SetCode";
                ws.Cell(1, 2).Value = "QuestionNumber";
                ws.Cell(1, 3).Value = "Answer";

                int row = 2;
                foreach (var kv in loadedAnswers.OrderBy(x => x.Key))
                {
                    foreach (var a in kv.Value.OrderBy(x => x.Key))
                    {
                        ws.Cell(row, 1).Value = kv.Key;
                        ws.Cell(row, 2).Value = a.Key;
                        ws.Cell(row, 3).Value = a.Value;
                        row++;
                    }
                }

                wb.SaveAs(sfd.FileName);
                MessageBox.Show("All saved answers have been exported to Excel.", "Export Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception err) { ExceptionHandler.Handle(err); }
        }

        /// <summary>
        /// Writes a one-row template in the header and column order that btnUploadExcel_Click
        /// expects.
        /// </summary>
        private void btnSampleExcel_Click(object sender, RoutedEventArgs e)
        {
            var sfd = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "AnswerKey_Sample.xlsx" };
            if (sfd.ShowDialog() != true) return;
            try
            {
                using var wb = new XLWorkbook();
                var ws = wb.Worksheets.Add("Answers");
                ws.Cell(1, 1).Value = "SetCode";
                ws.Cell(1, 2).Value = "QuestionNumber";
                ws.Cell(1, 3).Value = "Answer";
                ws.Cell(2, 1).Value = "A";
                ws.Cell(2, 2).Value = 1;
                ws.Cell(2, 3).Value = "A";
                wb.SaveAs(sfd.FileName);
                MessageBox.Show("Sample Excel saved.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        /// <summary>
        /// Closes the editor without saving; imports have already saved their data.
        /// </summary>
        private void btnEditorDone_Click(object sender, RoutedEventArgs e)
        {
            bulkPanel.Visibility = Visibility.Collapsed;
            bulkRow.Height = new GridLength(0);
        }

        private void btnCancelUpload_Click(object sender, RoutedEventArgs e)
        {
            bulkPanel.Visibility = Visibility.Collapsed;
            bulkRow.Height = new GridLength(0);
        }

        /// <summary>
        /// Fires only when a tab becomes checked. The tab's Tag holds its set code, which becomes
        /// currentSet for the grid.
        /// </summary>
        private void SetCode_Checked(object sender, RoutedEventArgs e)
        {
            if (sender is RadioButton rb)
            {
                currentSet = rb.Tag?.ToString() ?? "A";
                RefreshGrid();
            }
        }
    }
}
