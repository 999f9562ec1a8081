/*
 * Drives a screen for adding, editing, deleting and filtering exams for one school. Initialize
 * must run first: it stores the school id and starts LoadDropdownsAsync, which fills the four
 * suggestion lists and then calls LoadExamsAsync. LoadExamsAsync fetches the exam table, reformats
 * its dates, exposes it as ExamsView, rebuilds the filter lists and applies the current filter
 * through the view's RowFilter. School ids of 5000 and above take a separate path: the filter
 * string "Subscription" is used, the exam type is hidden and forced, and master ids are created on
 * save. Save, delete and refresh all reload through LoadDropdownsAsync, so lists and table stay in
 * step after each change.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Data;
using TORLANIX.Utils;
using TORLANIX.Services;
using TORLANIX.Data.Repositories;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class AddExamViewModel : ObservableObject
    {
        /// <summary>
        /// Used only by SaveExamAsync, to get or create master ids for year, class and subject when
        /// the school id is 5000 or above.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IExamRepository _examRepository;

        /// <summary>
        /// Set by Initialize and passed to every repository call. Until Initialize runs it is 0, so
        /// the below-5000 branches apply.
        /// </summary>
        private int _schoolId;
        private string _apiTemplateName;
        /// <summary>
        /// Holds the last table returned by GetExamsAsync. LoadExamsAsync rewrites its
        /// DisplayLastDate cells in place, and PopulateFilterLists reads its rows.
        /// </summary>
        private DataTable _examsTable;
        /// <summary>
        /// A null value means the form is in add mode. EditExam sets it. AddExam, Cancel, a
        /// successful save, or deleting the exam being edited clear it. It is also passed to
        /// ExistsAsync with the other fields.
        /// </summary>
        private int? _editingExamId;

        [ObservableProperty]
        private ObservableCollection<string> _academicYears = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _examNames = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _classes = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _subjects = new ObservableCollection<string>();

        /// <summary>
        /// Choices for the form. EditExam falls back to "Term" when a row's type is not in this
        /// list.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _examTypes = new ObservableCollection<string> { "Term", "Topic" };

        [ObservableProperty]
        private string _selectedExamType = "Term";

        [ObservableProperty]
        private bool _isExamTypeVisible = true;

        /// <summary>
        /// The four filter lists start with only "All". PopulateFilterLists replaces them with new
        /// collections after each load.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _filterAcademicYears = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _filterExamTypes = new ObservableCollection<string> { "All", "Term", "Topic" };

        [ObservableProperty]
        private ObservableCollection<string> _filterClasses = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _filterSubjects = new ObservableCollection<string> { "All" };

        /// <summary>
        /// Each selected filter value triggers ApplySearchFilter through its generated On...Changed
        /// hook. "All" means that column adds no condition.
        /// </summary>
        [ObservableProperty]
        private string _selectedFilterAcademicYear = "All";

        [ObservableProperty]
        private string _selectedFilterExamType = "All";

        [ObservableProperty]
        private string _selectedFilterClass = "All";

        [ObservableProperty]
        private string _selectedFilterSubject = "All";

        /// <summary>
        /// Default view of _examsTable. Filtering sets its RowFilter and never queries the
        /// repository again.
        /// </summary>
        [ObservableProperty]
        private DataView _examsView;

        [ObservableProperty]
        private string _selectedAcademicYear = string.Empty;

        /// <summary>
        /// These texts are hints. SaveExamAsync rejects any value that IsPlaceholder flags, such as
        /// one starting with "Select", so a form left untouched fails validation.
        /// </summary>
        [ObservableProperty]
        private string _selectedExamName = "Select Or Type Exam";

        [ObservableProperty]
        private string _selectedClass = "Select Or Type Class";

        [ObservableProperty]
        private string _selectedSubject = "Select Or Type Subject";

        /// <summary>
        /// Starts as an "e.g., ..." hint. SaveExamAsync strips "e.g.," before parsing but still
        /// checks the raw text, so an untouched hint is rejected rather than saved.
        /// </summary>
        [ObservableProperty]
        private string _totalQuestionsText = "e.g., 100";

        /// <summary>
        /// Zero-based: the stored set code is this index + 1, so index 0 saves 1. EditExam maps
        /// back with Math.Max(0, code - 1).
        /// </summary>
        [ObservableProperty]
        private int _selectedTotalSetCodeIndex;

        [ObservableProperty]
        private string _defaultCorrectMarksText = "e.g., 1";

        [ObservableProperty]
        private int _selectedNegativeMarkIndex; // 0 for None, 1 for 0.25, etc.

        /// <summary>
        /// Special marks that cannot be parsed are saved as 0.0 and are not reported to the user.
        /// </summary>
        [ObservableProperty]
        private string _specialCorrectMarksText = "0";

        [ObservableProperty]
        private string _specialIncorrectMarksText = "0";

        [ObservableProperty]
        private string _formTitle = "Add Exam";

        [ObservableProperty]
        private bool _isFormVisible;

        [ObservableProperty]
        private string _searchText = string.Empty;

        /// <summary>
        /// The grid row that EditExam and DeleteExamAsync act on. Both warn and stop when it is
        /// null.
        /// </summary>
        [ObservableProperty]
        private DataRowView _selectedExamRow;

        public AddExamViewModel(IDatabaseService databaseService, IExamRepository examRepository)
        {
            _databaseService = databaseService;
            _examRepository = examRepository;
        }

        /// <summary>
        /// The load is started without awaiting, so this method returns before any data arrives.
        /// Errors are handled inside LoadDropdownsAsync.
        /// </summary>
        public void Initialize(int schoolId, string templateName = null)
        {
            _schoolId = schoolId;
            _apiTemplateName = templateName;
            // The exam type selector is shown only for ids below 5000. At or above 5000,
            // SaveExamAsync always stores "Subscription".
            IsExamTypeVisible = _schoolId < 5000;
            FormTitle = "Add Exam";
            _ = InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            await LoadDropdownsAsync();
        }

        /// <summary>
        /// Fills each suggestion list with the distinct column values from the repository, then
        /// reloads exams. Save, delete and refresh all go through here.
        /// </summary>
        public async Task LoadDropdownsAsync()
        {
            try
            {
                string filterType = (_schoolId >= 5000) ? "Subscription" : "";
                // Each list is cleared before its query. If a query throws, the handler catches
                // it, the lists after it keep their previous contents, and exams are not reloaded.
                AcademicYears.Clear();
                var years = await _examRepository.GetDistinctValuesAsync("AcademicYear", _schoolId, filterType);
                foreach (var v in years) AcademicYears.Add(v);

                ExamNames.Clear();
                var examList = await _examRepository.GetDistinctValuesAsync("ExamName", _schoolId, filterType);
                foreach (var v in examList) ExamNames.Add(v);

                Classes.Clear();
                var classList = await _examRepository.GetDistinctValuesAsync("ClassName", _schoolId, filterType);
                foreach (var v in classList) Classes.Add(v);

                Subjects.Clear();
                var subList = await _examRepository.GetDistinctValuesAsync("SubjectName", _schoolId, filterType);
                foreach (var v in subList) Subjects.Add(v);

                // Exams are loaded last because PopulateFilterLists merges AcademicYears, Classes
                // and Subjects into the filter lists.
                await LoadExamsAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        public async Task LoadExamsAsync()
        {
            try
            {
                string filterType = (_schoolId >= 5000) ? "Subscription" : null;
                _examsTable = await _examRepository.GetExamsAsync(_schoolId, filterType);

                if (_examsTable != null)
                {
                    foreach (DataRow row in _examsTable.Rows)
                    {
                        // When DisplayLastDate is empty, the text comes from the ResultDate cell,
                        // with CreatedAt after the null-coalescing operator.
                        string displayDate = row["DisplayLastDate"]?.ToString();
                        if (string.IsNullOrEmpty(displayDate))
                        {
                            displayDate = row["ResultDate"]?.ToString() ?? row["CreatedAt"]?.ToString();
                        }
                        // Parsed with the current culture and written back into the row as
                        // two-digit day, two-digit month and four-digit year, separated by dashes.
                        // Text that does not parse is left as it was.
                        if (!string.IsNullOrEmpty(displayDate) && DateTime.TryParse(displayDate, out DateTime dt))
                        {
                            row["DisplayLastDate"] = dt.ToString("dd-MM-yyyy");
                        }
                    }
                }
                // The view is assigned before filtering so that ApplySearchFilter has something to
                // act on. A null table gives a null view, and filtering is then skipped.
                ExamsView = _examsTable?.DefaultView;

                PopulateFilterLists();
                ApplySearchFilter();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Builds each filter list with "All" first, then the dropdown suggestions, then the values
        /// found in the table rows. Values are trimmed, empty ones are skipped, and duplicates are
        /// dropped case-insensitively, keeping the first spelling.
        /// </summary>
        private void PopulateFilterLists()
        {
            if (_examsTable == null) return;

            // The current selections are captured before the lists are replaced, so they can be
            // restored afterwards when they still exist.
            var currentYear = SelectedFilterAcademicYear;
            var currentClass = SelectedFilterClass;
            var currentSubject = SelectedFilterSubject;

            var yearsList = new System.Collections.Generic.List<string> { "All" };
            foreach (var item in AcademicYears)
            {
                var val = item?.Trim();
                // Example: "Class 8" and "class 8 " produce one entry, "Class 8", because the
                // comparison ignores case after trimming.
                if (!string.IsNullOrEmpty(val) && !yearsList.Contains(val, StringComparer.OrdinalIgnoreCase)) yearsList.Add(val);
            }
            foreach (DataRow row in _examsTable.Rows)
            {
                var val = row["AcademicYear"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val) && !yearsList.Contains(val, StringComparer.OrdinalIgnoreCase)) yearsList.Add(val);
            }

            var classesList = new System.Collections.Generic.List<string> { "All" };
            foreach (var item in Classes)
            {
                var val = item?.Trim();
                if (!string.IsNullOrEmpty(val) && !classesList.Contains(val, StringComparer.OrdinalIgnoreCase)) classesList.Add(val);
            }
            foreach (DataRow row in _examsTable.Rows)
            {
                var val = row["ClassName"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val) && !classesList.Contains(val, StringComparer.OrdinalIgnoreCase)) classesList.Add(val);
            }

            var subjectsList = new System.Collections.Generic.List<string> { "All" };
            foreach (var item in Subjects)
            {
                var val = item?.Trim();
                if (!string.IsNullOrEmpty(val) && !subjectsList.Contains(val, StringComparer.OrdinalIgnoreCase)) subjectsList.Add(val);
            }
            foreach (DataRow row in _examsTable.Rows)
            {
                var val = row["SubjectName"]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val) && !subjectsList.Contains(val, StringComparer.OrdinalIgnoreCase)) subjectsList.Add(val);
            }

            FilterAcademicYears = new ObservableCollection<string>(yearsList);
            FilterClasses = new ObservableCollection<string>(classesList);
            FilterSubjects = new ObservableCollection<string>(subjectsList);

            // For schools at or above 5000 the list offers "Subscription", but ApplySearchFilter
            // ignores the exam type there. SelectedFilterExamType is not reset here.
            if (_schoolId >= 5000)
            {
                FilterExamTypes = new ObservableCollection<string> { "All", "Subscription" };
            }
            else
            {
                FilterExamTypes = new ObservableCollection<string> { "All", "Term", "Topic" };
            }

            // Each assignment fires its change hook and reapplies the filter. LoadExamsAsync then
            // calls ApplySearchFilter once more.
            SelectedFilterAcademicYear = yearsList.Contains(currentYear, StringComparer.OrdinalIgnoreCase) ? currentYear : "All";
            SelectedFilterClass = classesList.Contains(currentClass, StringComparer.OrdinalIgnoreCase) ? currentClass : "All";
            SelectedFilterSubject = subjectsList.Contains(currentSubject, StringComparer.OrdinalIgnoreCase) ? currentSubject : "All";
        }

        /// <summary>
        /// Builds a DataView RowFilter expression by joining conditions with AND. The search text
        /// is matched with LIKE across four columns, and each filter other than "All" adds an
        /// equality test.
        /// </summary>
        private void ApplySearchFilter()
        {
            if (ExamsView == null) return;

            var conditions = new System.Collections.Generic.List<string>();

            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                // Single quotes are doubled first so the text stays inside the string literal,
                // then wildcard characters are bracketed to match literally. For example, "50%"
                // becomes "50[%]".
                var safeSearch = EscapeLikeValue(SearchText.Trim().Replace("'", "''"));
                conditions.Add($"(AcademicYear LIKE '%{safeSearch}%' OR ExamName LIKE '%{safeSearch}%' OR ClassName LIKE '%{safeSearch}%' OR SubjectName LIKE '%{safeSearch}%')");
            }

            if (!string.IsNullOrEmpty(SelectedFilterAcademicYear) && SelectedFilterAcademicYear != "All")
            {
                var safeVal = SelectedFilterAcademicYear.Replace("'", "''");
                conditions.Add("AcademicYear = '" + safeVal + "'");
            }

            // The exam type condition applies only below 5000. Subscription schools never filter
            // by type.
            if (_schoolId < 5000 && !string.IsNullOrEmpty(SelectedFilterExamType) && SelectedFilterExamType != "All")
            {
                var safeVal = SelectedFilterExamType.Replace("'", "''");
                conditions.Add("ExamType = '" + safeVal + "'");
            }

            if (!string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All")
            {
                var safeVal = SelectedFilterClass.Replace("'", "''");
                conditions.Add("ClassName = '" + safeVal + "'");
            }

            if (!string.IsNullOrEmpty(SelectedFilterSubject) && SelectedFilterSubject != "All")
            {
                var safeVal = SelectedFilterSubject.Replace("'", "''");
                conditions.Add("SubjectName = '" + safeVal + "'");
            }

            // An empty string removes any filter, so every row is shown.
            ExamsView.RowFilter = conditions.Count > 0 ? string.Join(" AND ", conditions) : string.Empty;
        }

        /// <summary>
        /// Wraps each '[', ']', '*' and '%' in brackets and copies every other character unchanged.
        /// For example, "a*b" becomes "a[*]b".
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (ch == '[' || ch == ']' || ch == '*' || ch == '%')
                    sb.Append('[').Append(ch).Append(']');
                else
                    sb.Append(ch);
            }
            return sb.ToString();
        }

        partial void OnSelectedFilterAcademicYearChanged(string value)
        {
            ApplySearchFilter();
        }

        partial void OnSelectedFilterExamTypeChanged(string value)
        {
            ApplySearchFilter();
        }

        partial void OnSelectedFilterClassChanged(string value)
        {
            ApplySearchFilter();
        }

        partial void OnSelectedFilterSubjectChanged(string value)
        {
            ApplySearchFilter();
        }

        partial void OnSearchTextChanged(string value)
        {
            ApplySearchFilter();
        }

        /// <summary>
        /// A negative-mark index maps to its value here, so index 2 gives 0.50. EditExam finds the
        /// index with a 0.001 tolerance, so a stored 0.3 matches nothing and shows as index 0.
        /// </summary>
        private static readonly double[] NegativeMarkValues = { 0.0, 0.25, 0.50, 0.75, 1.00 };

        /// <summary>
        /// Each assignment already reapplies the filter through its hook. The explicit RowFilter
        /// clear afterwards covers the case where a value was already "All" and no hook fired.
        /// </summary>
        [RelayCommand]
        private void ResetFilter()
        {
            SearchText = string.Empty;
            SelectedFilterAcademicYear = "All";
            SelectedFilterExamType = "All";
            SelectedFilterClass = "All";
            SelectedFilterSubject = "All";
            if (ExamsView != null)
            {
                ExamsView.RowFilter = string.Empty;
            }
        }

        /// <summary>
        /// ClearForm resets every field, so values left over from a cancelled edit do not carry
        /// into a new exam.
        /// </summary>
        [RelayCommand]
        private void AddExam()
        {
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
                MessageBox.Show("Please select an exam to edit.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _editingExamId = Convert.ToInt32(SelectedExamRow["Id"]);
            FormTitle = "Edit Exam";

            SelectedAcademicYear = SelectedExamRow["AcademicYear"]?.ToString() ?? "";
            SelectedExamName = SelectedExamRow["ExamName"]?.ToString() ?? "";
            SelectedClass = SelectedExamRow["ClassName"]?.ToString() ?? "";
            SelectedSubject = SelectedExamRow["SubjectName"]?.ToString() ?? "";

            TotalQuestionsText = SelectedExamRow["TotalQuestions"]?.ToString() ?? "";

            int totalSetCode = Convert.ToInt32(SelectedExamRow["TotalSetCode"]);
            // Example: a TotalSetCode of 3 gives index 2. A code of 0 is clamped to index 0.
            SelectedTotalSetCodeIndex = Math.Max(0, totalSetCode - 1);

            // Formatted with "G" in the current culture, so SaveExamAsync's current-culture
            // double.TryParse reads it back: 1.5 appears as "1.5" or "1,5" depending on the
            // culture.
            DefaultCorrectMarksText = Convert.ToDouble(SelectedExamRow["DefaultCorrectMarks"]).ToString("G", System.Globalization.CultureInfo.CurrentCulture);
            
            double negMark = Convert.ToDouble(SelectedExamRow["NegativeMark"]);
            int negMarkIdx = Array.FindIndex(NegativeMarkValues, v => Math.Abs(v - negMark) < 0.001);
            SelectedNegativeMarkIndex = negMarkIdx >= 0 ? negMarkIdx : 0;

            SpecialCorrectMarksText = Convert.ToDouble(SelectedExamRow["SpecialCorrectMarks"]).ToString("G", System.Globalization.CultureInfo.CurrentCulture);
            SpecialIncorrectMarksText = Convert.ToDouble(SelectedExamRow["SpecialIncorrectMarks"]).ToString("G", System.Globalization.CultureInfo.CurrentCulture);

            string examTypeVal = SelectedExamRow["ExamType"]?.ToString() ?? "Term";
            // The Contains check is case-sensitive, so a stored "term" falls back to "Term".
            SelectedExamType = ExamTypes.Contains(examTypeVal) ? examTypeVal : "Term";

            IsFormVisible = true;
        }

        /// <summary>
        /// Asks for confirmation, deletes through the repository, closes the form if that exam was
        /// being edited, then reloads everything.
        /// </summary>
        [RelayCommand]
        private async Task DeleteExamAsync()
        {
            if (SelectedExamRow == null)
            {
                MessageBox.Show("Please select an exam to delete.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The id is read before the dialog because the reload afterwards replaces the table
            // behind SelectedExamRow.
            int examId = Convert.ToInt32(SelectedExamRow["Id"]);
            var result = MessageBox.Show("Are you sure you want to delete this exam?\nThis will also delete all associated answer sheets and results.", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                await _examRepository.DeleteExamAsync(examId, _schoolId);

                if (_editingExamId == examId)
                {
                    _editingExamId = null;
                    IsFormVisible = false;
                }

                // LoadDropdownsAsync catches its own errors, so the success message appears even
                // if the reload fails.
                await LoadDropdownsAsync();
                MessageBox.Show("Exam deleted successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error deleting exam: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure with a warning: basic fields,
        /// total questions, default marks, then duplicate check. Only after that does it resolve
        /// master ids and create or update.
        /// </summary>
        [RelayCommand]
        private async Task SaveExamAsync()
        {
            try
            {
                var academicYear = SelectedAcademicYear.Trim();
                // The text "Select Academic Year" is treated as empty; IsPlaceholder would reject
                // it anyway.
                if (academicYear == "Select Academic Year") academicYear = "";
                var examName = SelectedExamName.Trim();
                var className = SelectedClass.Trim();
                var subject = SelectedSubject.Trim();

                var totalQuestionsStr = TotalQuestionsText.Replace("e.g.,", "").Trim();
                var defaultMarksStr = DefaultCorrectMarksText.Replace("e.g.,", "").Trim();

                if (string.IsNullOrEmpty(academicYear) || IsPlaceholder(academicYear) || IsPlaceholder(examName) || IsPlaceholder(className) || IsPlaceholder(subject))
                {
                    Alert.Warning("Basic fields are required.", "Warning");
                    return;
                }

                // Total questions must be a positive integer. "0", "-5" and "abc" are all
                // rejected.
                if (IsPlaceholder(TotalQuestionsText) || !int.TryParse(totalQuestionsStr, out int totalQuestions) || totalQuestions <= 0)
                {
                    Alert.Warning("Please enter a valid number of total questions.", "Warning");
                    return;
                }

                int totalSetCode = SelectedTotalSetCodeIndex + 1;

                // Any parsable double is accepted for the default correct mark, including zero or
                // a negative value.
                if (IsPlaceholder(DefaultCorrectMarksText) || !double.TryParse(defaultMarksStr, out double defaultCorrectMarks))
                {
                    Alert.Warning("Please enter a valid default correct mark.", "Warning");
                    return;
                }

                // An index outside NegativeMarkValues saves 0.0. For example, index 2 saves 0.50.
                double negativeMark = (SelectedNegativeMarkIndex >= 0 && SelectedNegativeMarkIndex < NegativeMarkValues.Length) 
                                        ? NegativeMarkValues[SelectedNegativeMarkIndex] : 0.0;

                var specialCorrectStr = SpecialCorrectMarksText.Replace("e.g.,", "").Trim();
                var specialIncorrectStr = SpecialIncorrectMarksText.Replace("e.g.,", "").Trim();

                if (!double.TryParse(specialCorrectStr, out double specialCorrect)) specialCorrect = 0.0;
                if (!double.TryParse(specialIncorrectStr, out double specialIncorrect)) specialIncorrect = 0.0;

                // At or above 5000 the type is always "Subscription". Below that, the selected
                // type is trimmed, and a blank one becomes "Term".
                string examType = (_schoolId >= 5000) ? "Subscription" : (string.IsNullOrWhiteSpace(SelectedExamType) ? "Term" : SelectedExamType.Trim());

                // Check exists via repo
                if (await _examRepository.ExistsAsync(_schoolId, academicYear, examName, className, subject, _editingExamId, examType))
                {
                    Alert.Warning("An exam with the same details already exists.", "Warning");
                    return;
                }

                // Below 5000 all three ids stay 0. Because this follows the duplicate check, a
                // rejected duplicate never creates master rows.
                int yearId = 0, classId = 0, subjectId = 0;
                if (_schoolId >= 5000)
                {
                    yearId = await _databaseService.GetOrCreateMasterIdAsync("AcademicYears", "YearName", academicYear, _schoolId);
                    classId = await _databaseService.GetOrCreateMasterIdAsync("Classes", "ClassName", className, _schoolId);
                    subjectId = await _databaseService.GetOrCreateMasterIdAsync("Subjects", "SubjectName", subject, _schoolId);
                }

                // _editingExamId decides between update and create. Note that the two calls place
                // examType at different argument positions.
                if (_editingExamId != null)
                {
                    await _examRepository.UpdateExamAsync((int)_editingExamId, academicYear, examName, className, subject, negativeMark,
                        _schoolId, totalQuestions, totalSetCode, defaultCorrectMarks, specialCorrect, specialIncorrect, yearId, classId, subjectId, examType);
                }
                else
                {
                    await _examRepository.CreateExamAsync(academicYear, examName, className, subject, negativeMark, _schoolId, totalQuestions, totalSetCode, defaultCorrectMarks, specialCorrect, specialIncorrect, examType, yearId, classId, subjectId);
                }

                // The form closes and edit mode clears only after a successful write. On an
                // exception the form stays open with the user's values.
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

        /// <summary>
        /// Field values are kept. The next AddExam clears them through ClearForm.
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            _editingExamId = null;
            IsFormVisible = false;
        }

        [RelayCommand]
        private async Task Refresh()
        {
            await LoadDropdownsAsync();
        }

        /// <summary>
        /// The academic year defaults to the first suggestion, or the current year number when
        /// there are none, so it never starts as a placeholder.
        /// </summary>
        private void ClearForm()
        {
            SelectedAcademicYear = AcademicYears.FirstOrDefault() ?? DateTime.Now.Year.ToString();
            SelectedExamName = "Select Or Type Exam";
            SelectedClass = "Select Or Type Class";
            SelectedSubject = "Select Or Type Subject";
            TotalQuestionsText = "e.g., 100";
            SelectedTotalSetCodeIndex = 0;
            DefaultCorrectMarksText = "e.g., 1";
            SelectedNegativeMarkIndex = 0;
            SpecialCorrectMarksText = "0";
            SpecialIncorrectMarksText = "0";
            SelectedExamType = "Term";
        }

        /// <summary>
        /// True for null or empty text, or text starting with "Select", "Write" or "e.g.", compared
        /// case-insensitively. SaveExamAsync treats such values as not filled in.
        /// </summary>
        private static bool IsPlaceholder(string val) =>
            string.IsNullOrEmpty(val) ||
            val.StartsWith("Select", StringComparison.OrdinalIgnoreCase) ||
            val.StartsWith("Write", StringComparison.OrdinalIgnoreCase) ||
            val.StartsWith("e.g.", StringComparison.OrdinalIgnoreCase);
    }
}
