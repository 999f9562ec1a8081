/*
 * Manages one school's exams of type "Subscription". It fills the ComboBox lists and a searchable
 * exams grid from the database, and drives a form that either creates a new exam or updates the
 * selected one. Initialize must run first: it sets the school id that every query, delete and save
 * is scoped by, then starts loading without waiting for it. _editingExamId is the shared switch:
 * null means the form adds a row, and a value means it updates that row. Each successful save or
 * delete reloads every list and the grid through LoadDropdownsAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using TORLANIX.Data.Repositories;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;

namespace TORLANIX.ViewModels.Subscription
{
    public partial class AddExamViewModel : ObservableObject
    {
        /// <summary>
        /// _databaseService runs raw SQL and resolves master ids. _examRepository supplies distinct
        /// values, runs the duplicate check and performs create and update.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;
        /// <summary>
        /// Set only by Initialize and stays 0 until then. It filters every load, scopes the delete
        /// and is written with each saved exam.
        /// </summary>
        private int _schoolId;
        /// <summary>
        /// When non-empty, it hides the template panel and replaces SelectedTemplate when the
        /// template name is built on save.
        /// </summary>
        private string? _apiTemplateName;

        // full data table backing the grid — kept separate so the search filter
        // can read its columns rather than the filtered DataView
        private DataTable? _examsTable;

        // tracks which exam row is being edited; null means "add" mode
        private int? _editingExamId;

        // ── Collections bound to ComboBoxes ──────────────────────────────────
        [ObservableProperty]
        private ObservableCollection<string> _academicYears = new();

        [ObservableProperty]
        private ObservableCollection<string> _examNames = new();

        [ObservableProperty]
        private ObservableCollection<string> _classes = new();

        [ObservableProperty]
        private ObservableCollection<string> _subjects = new();

        /// <summary>
        /// Refilled on each load with the "Write an item" placeholder first, followed by
        /// TemplateManager's list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _templates = new();

        // filtered view over the exams DataTable; binds to the DataGrid
        [ObservableProperty]
        private DataView? _examsView;

        // ── Form state ────────────────────────────────────────
        // selected combo values are plain strings so editable ComboBoxes
        // can deliver typed text
        [ObservableProperty]
        private string _selectedAcademicYear = string.Empty;

        /// <summary>
        /// These placeholder strings must match the ones in ClearForm and IsPlaceholder exactly, or
        /// a placeholder would pass validation as a real value.
        /// </summary>
        [ObservableProperty]
        private string _selectedExamName = "Select Or Type Exam";

        [ObservableProperty]
        private string _selectedClass = "Select Or Type Class";

        [ObservableProperty]
        private string _selectedSubject = "Select Or Type Subject";

        // numeric fields are bound as text so the TextBox watermark can show
        // an example value; parsed to the real number on save
        [ObservableProperty]
        private string _totalQuestionsText = "e.g., 100";

        // negative-mark choices shown in the ComboBox (max 1)
        private static readonly double[] NegativeMarkValues = { 0, 0.25, 0.5, 0.75, 1.0 };

        /// <summary>
        /// Zero-based. Save stores index + 1, so index 0 becomes set code 1, and EditExam clamps
        /// the index back into 0..3.
        /// </summary>
        [ObservableProperty]
        private int _selectedTotalSetCodeIndex = 0;

        [ObservableProperty]
        private string _defaultCorrectMarksText = "e.g., 1";

        /// <summary>
        /// Index into NegativeMarkValues, so index 0 means no negative mark and index 2 means 0.5.
        /// </summary>
        [ObservableProperty]
        private int _selectedNegativeMarkIndex = 0;

        /// <summary>
        /// The two special-mark fields are optional. Save turns unparsable text into 0 without a
        /// warning.
        /// </summary>
        [ObservableProperty]
        private string _specialCorrectMarksText = "0";

        [ObservableProperty]
        private string _specialIncorrectMarksText = "0";

        [ObservableProperty]
        private string _selectedTemplate = "Write an item";

        // drives Visibility of the left form card and the grid card
        [ObservableProperty]
        private bool _isFormVisible;

        // heading of the form card: "Add Exam" or "Edit Exam"
        [ObservableProperty]
        private string _formTitle = "Add Exam";

        // two-way bound to the search TextBox; changes trigger the DataView filter
        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// The grid's current row. EditExam and DeleteExamAsync read its Id column and warn when
        /// nothing is selected.
        /// </summary>
        [ObservableProperty]
        private DataRowView? _selectedExamRow;

        /// <summary>
        /// Set to false by Initialize when a template name is passed in.
        /// </summary>
        [ObservableProperty]
        private bool _isTemplatePanelVisible = true;

        /// <summary>
        /// Only stores the services. Nothing loads until Initialize is called.
        /// </summary>
        public AddExamViewModel(IDatabaseService databaseService, IExamRepository examRepository)
        {
            _databaseService = databaseService;
            _examRepository = examRepository;
        }

        /// <summary>Accepts the logged-in school id and optional template name.</summary>
        public void Initialize(int schoolId, string? templateName = null)
        {
            _schoolId = schoolId;
            _apiTemplateName = templateName;
            if (!string.IsNullOrEmpty(_apiTemplateName))
            {
                IsTemplatePanelVisible = false;
            }
            // Fire-and-forget, so Initialize returns before the data arrives. Load errors are
            // caught inside LoadDropdownsAsync and go to ExceptionHandler rather than surfacing
            // here.
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadDropdownsAsync();
        }

        // ── Load data ─────────────────────────────────────────

        /// <summary>Loads distinct combo values plus templates, then the exams grid.</summary>
        public async Task LoadDropdownsAsync()
        {
            // Each list is cleared and refilled in turn, all filtered by _schoolId and
            // "Subscription". An exception anywhere skips the remaining steps, including the grid
            // load.
            try
            {
                AcademicYears.Clear();
                var years = await _examRepository.GetDistinctValuesAsync("AcademicYear", _schoolId, "Subscription");
                foreach (var y in years)
                    AcademicYears.Add(y);

                Classes.Clear();
                var classes = await _examRepository.GetDistinctValuesAsync("ClassName", _schoolId, "Subscription");
                foreach (var c in classes)
                    Classes.Add(c);

                Subjects.Clear();
                var subjects = await _examRepository.GetDistinctValuesAsync("SubjectName", _schoolId, "Subscription");
                foreach (var s in subjects)
                    Subjects.Add(s);

                ExamNames.Clear();
                var examNames = await _examRepository.GetDistinctValuesAsync("ExamName", _schoolId, "Subscription");
                foreach (var e in examNames)
                    ExamNames.Add(e);

                Templates.Clear();
                Templates.Add("Write an item");
                var templates = TemplateManager.GetAvailableTemplates();
                foreach (var t in templates)
                    Templates.Add(t);

                // The grid loads last, so the reload after a save or delete also brings newly
                // typed years, classes or subjects into the combos.
                await LoadExamsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>Loads all Subscription exams for this school into the grid, newest first.</summary>
        public async Task LoadExamsAsync()
        {
            try
            {
                var sql = @"SELECT Id, AcademicYear, ExamName, ClassName, SubjectName, NegativeMark, TotalSetCode, TotalQuestions, DefaultCorrectMarks, SpecialCorrectMarks, SpecialIncorrectMarks, AllowSpecialMarking, YearId, ClassId, SubjectId
                              FROM ExamInfo
                              WHERE SchoolId = @SchoolId AND ExamType = 'Subscription'
                              ORDER BY AcademicYear DESC, ExamName";

                // Each load replaces the table. ExamsView is reassigned to the new table's
                // DefaultView so the bound grid picks it up, and the current search text is
                // reapplied to it.
                _examsTable = await _databaseService.ExecuteQueryAsync(
                    sql,
                    new List<SqliteParameter>
                    {
                        new SqliteParameter("@SchoolId", _schoolId)
                    });

                ExamsView = _examsTable.DefaultView;

                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplySearchFilter();
        }

        /// <summary>Builds the Filter on ExamsView from SearchText against
        /// all loaded columns. Called on load and on every SearchText change.</summary>
        private void ApplySearchFilter()
        {
            // Guards calls made before the first load completes, such as typing in the search box
            // early.
            if (ExamsView == null || _examsTable == null) return;

            var text = SearchText?.Trim() ?? "";

            if (string.IsNullOrEmpty(text))
            {
                // empty filter restores the unfiltered full list
                ExamsView.RowFilter = "";
                return;
            }

            // escape single quotes and LIKE wildcards so user input can't break the OR expression,
            // then build one LIKE clause per column and OR them together
            var esc = string.Concat(text.Select(ch => ch is '[' or ']' or '*' or '%' ? $"[{ch}]" : ch == '\'' ? "''" : ch.ToString()));
            // Every loaded column is converted to text, including Id, YearId and the numeric
            // columns. Searching "100" therefore also matches rows whose TotalQuestions is 100.
            var clauses = _examsTable.Columns.Cast<DataColumn>()
                .Select(c => $"Convert([{c.ColumnName}], 'System.String') LIKE '%{esc}%'");
            ExamsView.RowFilter = string.Join(" OR ", clauses);
        }

        /// <summary>
        /// Leaves _editingExamId and FormTitle alone, so callers must set the mode themselves.
        /// </summary>
        private void ClearForm()
        {
            // clear out all form controls back to their defaults
            SelectedAcademicYear = string.Empty;
            SelectedExamName = "Select Or Type Exam";
            SelectedClass = "Select Or Type Class";
            SelectedSubject = "Select Or Type Subject";
            TotalQuestionsText = "e.g., 100";
            SelectedTotalSetCodeIndex = 0;
            DefaultCorrectMarksText = "e.g., 1";
            SelectedNegativeMarkIndex = 0;
            SpecialCorrectMarksText = "0";
            SpecialIncorrectMarksText = "0";
            SelectedTemplate = "Write an item";
        }

        // True when the field holds no real value — empty, a watermark (starts with
        // "e.g.,"), or the template/selection placeholder hints.
        private static bool IsPlaceholder(string? text) =>
            string.IsNullOrWhiteSpace(text)
            || text == "Write an item"
            || text == "Select an item"
            || text == "Select Academic Year"
            || text == "Select Or Type Exam"
            || text == "Select Or Type Class"
            || text == "Select Or Type Subject"
            || text.StartsWith("e.g.,");

        // map a stored negative-mark double back onto its ComboBox index (default to 0 if unknown)
        private void SelectNegativeMark(double value)
        {
            // Compares with a 0.0001 tolerance rather than exact double equality. A stored 0.5
            // maps to index 2, while a value not in the list, such as 0.3, falls back to index 0.
            for (int i = 0; i < NegativeMarkValues.Length; i++)
            {
                if (Math.Abs(NegativeMarkValues[i] - value) < 0.0001)
                {
                    SelectedNegativeMarkIndex = i;
                    return;
                }
            }
            SelectedNegativeMarkIndex = 0;
        }

        /// <summary>
        /// Switches to add mode before clearing, so a following save creates a row rather than
        /// updating the last edited one.
        /// </summary>
        [RelayCommand]
        private void AddExam()
        {
            // open the form empty in add mode
            _editingExamId = null;
            FormTitle = "Add Exam";
            ClearForm();
            IsFormVisible = true;
        }

        [RelayCommand]
        private void EditExam()
        {
            if (SelectedExamRow == null)
            {
                Alert.Warning("Please select an exam to edit.", "Warning");
                return;
            }

            var row = SelectedExamRow;
            // Storing the row's Id is what makes SaveExamAsync call UpdateExamAsync instead of
            // CreateExamAsync.
            _editingExamId = Convert.ToInt32(row["Id"]);
            FormTitle = "Edit Exam";

            SelectedAcademicYear = row["AcademicYear"]?.ToString() ?? "";
            SelectedExamName = row["ExamName"]?.ToString() ?? "";
            SelectedClass = row["ClassName"]?.ToString() ?? "";
            SelectedSubject = row["SubjectName"]?.ToString() ?? "";
            TotalQuestionsText = row["TotalQuestions"]?.ToString() ?? "0";
            // TotalSetCode is 1-based in the table. A stored 3 gives index 2, values above 4 clamp
            // to 3, and non-numeric values or values below 1 give 0.
            int setIdx = 0;
            if (int.TryParse(row["TotalSetCode"]?.ToString(), out int codeVal))
            {
                setIdx = codeVal - 1;
            }
            SelectedTotalSetCodeIndex = Math.Max(0, Math.Min(3, setIdx));
            DefaultCorrectMarksText = row["DefaultCorrectMarks"]?.ToString() ?? "1";
            // A null column or unparsable text resets the choice to index 0. Otherwise the value
            // is parsed with the invariant culture and mapped through SelectNegativeMark.
            if (row["NegativeMark"] != DBNull.Value && double.TryParse(row["NegativeMark"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double neg))
            {
                SelectNegativeMark(neg);
            }
            else
            {
                SelectedNegativeMarkIndex = 0;
            }
            SpecialCorrectMarksText = row["SpecialCorrectMarks"]?.ToString() ?? "0";
            SpecialIncorrectMarksText = row["SpecialIncorrectMarks"]?.ToString() ?? "0";

            IsFormVisible = true;
        }

        [RelayCommand]
        private async Task DeleteExamAsync()
        {
            if (SelectedExamRow == null)
            {
                System.Windows.MessageBox.Show("Please select an exam to delete.", "Selection Required", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                return;
            }

            var row = SelectedExamRow;
            // The id is read before the confirmation dialog, so the row deleted is the one
            // selected when the command started.
            int examId = Convert.ToInt32(row["Id"]);

            var result = System.Windows.MessageBox.Show(
                "Are you sure you want to delete this exam?\nThis will also delete all associated answer sheets and results.",
                "Confirm Delete",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.Yes) return;

            try
            {
                // Matching on SchoolId as well limits the delete to this school's rows.
                await _databaseService.ExecuteNonQueryAsync(
                    "DELETE FROM ExamInfo WHERE Id = @Id AND SchoolId = @SchoolId",
                    new List<SqliteParameter>
                    {
                        new SqliteParameter("@Id", examId),
                        new SqliteParameter("@SchoolId", _schoolId)
                    });

                // Closes the form if it was editing the deleted exam, so a later save cannot
                // target an Id that no longer exists.
                if (_editingExamId == examId)
                {
                    _editingExamId = null;
                    IsFormVisible = false;
                }

                // The reload refreshes both the combos and the grid, so values used only by the
                // deleted exam disappear from the lists.
                await LoadDropdownsAsync();
                System.Windows.MessageBox.Show("Exam deleted successfully.", "Success", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Error deleting exam: " + ex.Message, "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }
        }

        [RelayCommand]
        private async Task SaveExamAsync()
        {
            try
            {
                // combo values are plain strings (editable ComboBox), no .Text/.Content
                string yearTxt = SelectedAcademicYear.Trim();
                string examName = SelectedExamName.Trim();
                string classTxt = SelectedClass.Trim();
                string subjectTxt = SelectedSubject.Trim();

                // Checks run in this order: basic fields, then total questions, then default
                // marks. The first failure shows a warning and returns with nothing written.
                if (IsPlaceholder(yearTxt) || IsPlaceholder(examName) || IsPlaceholder(classTxt) || IsPlaceholder(subjectTxt))
                {
                    Alert.Warning("Basic fields are required.", "Warning");
                    return;
                }

                // The watermark prefix is stripped before parsing. For example, "100" gives 100,
                // while "0" or "-5" are rejected by the <= 0 check.
                if (IsPlaceholder(TotalQuestionsText) || !int.TryParse(TotalQuestionsText.Replace("e.g.,", "").Trim(), out int totalQuestions) || totalQuestions <= 0)
                {
                    Alert.Warning("Please enter a valid number of total questions.", "Warning");
                    return;
                }

                // Turns the zero-based combo index into the stored set code, so index 0 is stored
                // as 1.
                int totalSetCode = SelectedTotalSetCodeIndex + 1;

                if (IsPlaceholder(DefaultCorrectMarksText) || !double.TryParse(DefaultCorrectMarksText.Replace("e.g.,", "").Trim(), out double defaultCorrectMarks))
                {
                    Alert.Warning("Please enter a valid default correct mark.", "Warning");
                    return;
                }

                // A template name passed to Initialize takes precedence over the combo. ".omr" is
                // appended when missing, so "Standard" becomes "Standard.omr".
                string finalTemplateName = !string.IsNullOrEmpty(_apiTemplateName) ? _apiTemplateName! : SelectedTemplate.Trim();
                
                if (!string.IsNullOrEmpty(finalTemplateName) && !finalTemplateName.EndsWith(".omr", StringComparison.OrdinalIgnoreCase))
                {
                    finalTemplateName += ".omr";
                }

                // An index outside the array falls back to a negative mark of 0 instead of
                // throwing.
                double negativeMark = SelectedNegativeMarkIndex >= 0 && SelectedNegativeMarkIndex < NegativeMarkValues.Length
                    ? NegativeMarkValues[SelectedNegativeMarkIndex] : 0;

                double specialCorrect = 0;
                if (double.TryParse(SpecialCorrectMarksText.Trim(), out double parsedCorrect)) specialCorrect = parsedCorrect;
                
                double specialIncorrect = 0;
                if (double.TryParse(SpecialIncorrectMarksText.Trim(), out double parsedIncorrect)) specialIncorrect = parsedIncorrect;

                // Check duplicate
                if (await _examRepository.ExistsAsync(_schoolId, yearTxt, examName, classTxt, subjectTxt, _editingExamId, "Subscription"))
                {
                    Alert.Warning("An exam with the same details already exists.", "Warning");
                    return;
                }

                // Ensure YearId, ClassId, SubjectId generated
                int yearId = await _databaseService.GetOrCreateMasterIdAsync("AcademicYears", "YearName", yearTxt, _schoolId);
                int classId = await _databaseService.GetOrCreateMasterIdAsync("Classes", "ClassName", classTxt, _schoolId);
                int subjectId = await _databaseService.GetOrCreateMasterIdAsync("Subjects", "SubjectName", subjectTxt, _schoolId);

                // The mode stored in _editingExamId decides between updating the existing row and
                // creating a new one.
                if (_editingExamId.HasValue)
                {
                    await _examRepository.UpdateExamAsync(_editingExamId.Value, yearTxt, examName, classTxt, subjectTxt, negativeMark, _schoolId, totalQuestions, totalSetCode, defaultCorrectMarks, specialCorrect, specialIncorrect, yearId, classId, subjectId);
                }
                else
                {
                    await _examRepository.CreateExamAsync(yearTxt, examName, classTxt, subjectTxt, negativeMark, _schoolId, totalQuestions, totalSetCode, defaultCorrectMarks, specialCorrect, specialIncorrect, "Subscription", yearId, classId, subjectId);
                }

                // Reset to add mode and hide the form only after a successful write. On an
                // exception the form stays open with the user's input intact.
                _editingExamId = null;
                IsFormVisible = false;
                await LoadDropdownsAsync();
                Alert.Success("Exam saved successfully.", "Success");
            }
            catch (Exception ex)
            {
                Alert.Error("Error saving exam: " + ex.Message, "Error");
            }
        }

        [RelayCommand]
        private void Cancel()
        {
            // leave add/edit mode without saving
            _editingExamId = null;
            IsFormVisible = false;
        }

        [RelayCommand]
        private async Task Refresh()
        {
            // Reloads the combos and the grid, and the current search filter is reapplied to the
            // new rows.
            await LoadDropdownsAsync();
        }
    }
}
