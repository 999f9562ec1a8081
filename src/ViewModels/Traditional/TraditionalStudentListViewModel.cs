/*
 * Backs a student list screen: it holds the year, class and section filter dropdowns, the
 * collection the view shows, and the state of several modal dialogs (sync, exam-name update, class
 * delete, Excel, add/edit student). Initialize resolves the school id, and InitializeAsync loads
 * the filter dropdowns from the local SQLite database before LoadLocalStudents runs. The filters
 * cascade: a year change reloads classes and sections, a class change reloads sections, and both
 * paths end in ApplyFilter over the in-memory student list. The _isUpdatingCascading flag is
 * shared by the change handlers and the loaders, so selections the loaders assign do not start
 * another load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TORLANIX.Config;
using TORLANIX.Services;
using TORLANIX.Models;
using Microsoft.Win32;
using ClosedXML.Excel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalStudentListViewModel : ObservableObject
    {
        /// <summary>
        /// Injected through the constructors and never reassigned; every query in this class goes
        /// through _databaseService.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly IApiService _apiService;
        private readonly IOptions<ApiSettingsOptions> _apiSettingsOptions;

        /// <summary>
        /// Zero means the school is not known yet. Initialize sets it, and EnsureSchoolId falls
        /// back to the session and then to the application properties when it is not positive.
        /// </summary>
        private int _schoolId = 0;

        [ObservableProperty]
        private int _totalStudentsCount = 0;

        /// <summary>
        /// These three computed properties have no backing field, so OnIsEditModeChanged raises
        /// their change notifications by hand whenever IsEditMode flips.
        /// </summary>
        public bool IsStudentIdEditable => !IsEditMode;
        public string AddEditModalTitle => IsEditMode ? "Edit Student" : "Add New Student";
        public string AddEditModalTitleIcon => IsEditMode ? "✏️ " : "➕ ";

        // Full list of loaded students for memory filtering
        private readonly List<StudentItem> _allLoadedStudents = new List<StudentItem>();

        /// <summary>
        /// The collection the view binds to. _allLoadedStudents keeps the full set, so filtering
        /// can narrow what is shown without reloading.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<StudentItem> _students = new ObservableCollection<StudentItem>();

        /// <summary>
        /// Each filter list starts with the "All" entry. The loaders replace the whole collection
        /// rather than editing it, and they always put "All" at index 0.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _filterAcademicYears = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _filterClasses = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _filterSections = new ObservableCollection<string> { "All" };

        /// <summary>
        /// A selection of "All" means that level of the filter is not applied. The loaders use
        /// "All" as the fallback when a remembered value is no longer in the list.
        /// </summary>
        [ObservableProperty]
        private string _selectedFilterYear = "All";

        [ObservableProperty]
        private string _selectedFilterClass = "All";

        [ObservableProperty]
        private string _selectedFilterSection = "All";

        [ObservableProperty]
        private string _searchText = string.Empty;

        // Sync Dashboard Modal State
        [ObservableProperty]
        private bool _isSyncModalOpen = false;

        [ObservableProperty]
        private bool _isSyncing = false;

        [ObservableProperty]
        private string _syncStatus = string.Empty;

        // Sync Modal Filters
        [ObservableProperty]
        private ObservableCollection<string> _modalAcademicYears = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _modalClasses = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _modalSections = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private string _selectedModalYear = "All";

        [ObservableProperty]
        private string _selectedModalClass = "All";

        [ObservableProperty]
        private string _selectedModalSection = "All";

        // Cached server sections
        private readonly List<ServerSectionDetail> _cachedServerSections = new List<ServerSectionDetail>();
        /// <summary>
        /// Set while a cascading loader assigns FilterClasses, FilterSections or their selections.
        /// The change handlers check it so those assignments do not start another load or filter.
        /// </summary>
        private bool _isUpdatingCascading = false;

        // Update Exam Names Modal State
        [ObservableProperty]
        private bool _isUpdateExamNamesModalOpen = false;

        [ObservableProperty]
        private ObservableCollection<string> _examUpdateYears = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private ObservableCollection<string> _examUpdateClasses = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private string _selectedExamUpdateYear = "All";

        [ObservableProperty]
        private string _selectedExamUpdateClass = "All";

        [ObservableProperty]
        private ObservableCollection<ExamChoice> _availableExamsForNameUpdate = new ObservableCollection<ExamChoice>();

        [ObservableProperty]
        private ExamChoice? _selectedExamForNameUpdate;

        /// <summary>
        /// The school's full exam list, kept apart from AvailableExamsForNameUpdate. The year and
        /// class handlers call FilterExamsForNameUpdate, which refills the visible choices.
        /// </summary>
        private readonly List<ExamChoice> _allSchoolExamsForUpdate = new List<ExamChoice>();

        // Delete Class Modal State
        [ObservableProperty]
        private bool _isDeleteClassModalOpen = false;

        /// <summary>
        /// Unlike the other filter lists, the year and class lists here start empty, with no "All"
        /// entry. Only the section list offers "All".
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _deleteModalAcademicYears = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _deleteModalClasses = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _deleteModalSections = new ObservableCollection<string> { "All" };

        [ObservableProperty]
        private string _selectedDeleteModalYear = string.Empty;

        [ObservableProperty]
        private string _selectedDeleteModalClass = string.Empty;

        [ObservableProperty]
        private string _selectedDeleteModalSection = "All";

        [ObservableProperty]
        private int _deleteModalMatchCount = 0;

        [ObservableProperty]
        private string _deleteModalPreviewText = "Select an Academic Year and Class to view matching students.";

        [ObservableProperty]
        private bool _isDeleteClassActionEnabled = false;

        // Excel Modal State
        [ObservableProperty]
        private bool _isExcelModalOpen = false;

        // Add/Edit Student Modal State
        [ObservableProperty]
        private bool _isAddEditModalOpen = false;

        [ObservableProperty]
        private bool _isEditMode = false;

        [ObservableProperty]
        private int _editingStudentDbId = 0;

        [ObservableProperty]
        private string _inputStudentId = string.Empty;

        [ObservableProperty]
        private string _inputRollNo = string.Empty;

        [ObservableProperty]
        private string _inputStudentName = string.Empty;

        [ObservableProperty]
        private string _inputAcademicYear = string.Empty;

        [ObservableProperty]
        private string _inputClassName = string.Empty;

        [ObservableProperty]
        private string _inputSectionName = string.Empty;

        [ObservableProperty]
        private string _inputMobileNo = string.Empty;

        [ObservableProperty]
        private ObservableCollection<string> _formAcademicYears = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _formClasses = new ObservableCollection<string>();

        [ObservableProperty]
        private ObservableCollection<string> _formSections = new ObservableCollection<string>();

        /// <summary>
        /// Starts true and is recomputed in Initialize from the subscription flag and the school
        /// id.
        /// </summary>
        [ObservableProperty]
        private bool _isClientMode = true;

        public TraditionalStudentListViewModel(IDatabaseService databaseService, IApiService apiService, IOptions<ApiSettingsOptions> apiSettingsOptions)
        {
            _databaseService = databaseService;
            _apiService = apiService;
            _apiSettingsOptions = apiSettingsOptions;
        }

        /// <summary>
        /// Takes the API service and API options from the application host's service provider.
        /// GetRequiredService throws if either is not registered.
        /// </summary>
        public TraditionalStudentListViewModel(IDatabaseService databaseService)
            : this(databaseService, App.AppHost.Services.GetRequiredService<IApiService>(), App.AppHost.Services.GetRequiredService<IOptions<ApiSettingsOptions>>())
        {
        }

        /// <summary>
        /// The returned task is discarded. UpdateCascadingClassesAndSectionsAsync catches its own
        /// exceptions, so failures go to the exception handler rather than being lost.
        /// </summary>
        partial void OnSelectedFilterYearChanged(string value)
        {
            // Skip if updating cascading programmatically (to prevent infinite loops)
            if (_isUpdatingCascading) return;
            UpdateCascadingClassesAndSectionsAsync();
        }

        partial void OnSelectedFilterClassChanged(string value)
        {
            // Skip if updating cascading programmatically (to prevent infinite loops)
            if (_isUpdatingCascading) return;
            // A class change reloads only the sections. The classes list does not depend on the
            // class, so it is left as it is.
            UpdateCascadingSectionsAsync();
        }

        partial void OnSelectedFilterSectionChanged(string value)
        {
            // Skip if updating cascading programmatically (to prevent double filtering)
            if (_isUpdatingCascading) return;
            // Skipped while a loader runs, because the loaders call ApplyFilter themselves once
            // the sections are set.
            ApplyFilter();
        }

        partial void OnSearchTextChanged(string value)
        {
            // Has no guard, so every keystroke refilters the in-memory list.
            ApplyFilter();
        }

        partial void OnSelectedModalYearChanged(string value)
        {
            // The sync modal keeps its own year, class and section selections, separate from the
            // main filters.
            RefreshModalCascading();
        }

        partial void OnSelectedModalClassChanged(string value)
        {
            RefreshModalSections();
        }

        /// <summary>
        /// Handle Exam Name Update year change - filter exams by selected year
        /// </summary>
        partial void OnSelectedExamUpdateYearChanged(string value)
        {
            FilterExamsForNameUpdate();
        }

        /// <summary>
        /// Handle Exam Name Update class change - filter exams by selected class
        /// </summary>
        partial void OnSelectedExamUpdateClassChanged(string value)
        {
            FilterExamsForNameUpdate();
        }

        // Delete Modal selections
        partial void OnSelectedDeleteModalYearChanged(string value)
        {
            // Classes are refreshed before the preview is rebuilt, so the preview sees the class
            // list for the newly chosen year.
            RefreshDeleteModalClasses();
            UpdateDeleteModalPreview();
        }

        partial void OnSelectedDeleteModalClassChanged(string value)
        {
            // Sections are refreshed before the preview for the same reason: the preview reads the
            // current section choices.
            RefreshDeleteModalSections();
            UpdateDeleteModalPreview();
        }

        partial void OnSelectedDeleteModalSectionChanged(string value)
        {
            UpdateDeleteModalPreview();
        }

        partial void OnIsEditModeChanged(bool value)
        {
            // Raises the derived edit-mode properties so the dialog title, icon and the StudentId
            // field's editable state update together.
            OnPropertyChanged(nameof(IsStudentIdEditable));
            OnPropertyChanged(nameof(AddEditModalTitle));
            OnPropertyChanged(nameof(AddEditModalTitleIcon));
        }

        partial void OnInputClassNameChanged(string value)
        {
            // Rebuilds the form's section choices for the class just typed or picked.
            UpdateFormSections(value);
        }

        /// <summary>
        /// Must be called before the view is used, because nothing else sets _schoolId. Example:
        /// schoolId 1200 with isSubscription false gives IsClientMode true, while schoolId 6000, or
        /// any id with isSubscription true, gives false. The load is fire-and-forget, so this
        /// method returns before any data arrives.
        /// </summary>
        public void Initialize(int schoolId, bool isSubscription = false)
        {
            _schoolId = schoolId;
            EnsureSchoolId();
            IsClientMode = !isSubscription && _schoolId < 5000;
            _ = InitializeAsync();
        }

        private void EnsureSchoolId()
        {
            // Only a non-positive id is replaced. The session value is tried first, then
            // Application.Current.Properties, and the id stays 0 if neither parses as an integer.
            if (_schoolId <= 0 && int.TryParse(Utils.Session.SchoolId, out var id))
                _schoolId = id;

            if (_schoolId <= 0)
            {
                var appId = Application.Current?.Properties["SchoolId"]?.ToString();
                if (int.TryParse(appId, out var id2))
                    _schoolId = id2;
            }
        }

        private async Task InitializeAsync()
        {
            // The dropdowns load first so the default year and the class and section lists are in
            // place before the students are loaded.
            await LoadFilterDropdownsAsync();
            LoadLocalStudents();
        }

        /// <summary>
        /// Collects distinct years, dropping the leading "Y" prefix, and keeps "All" first. It then
        /// picks a default year and cascades into classes and sections.
        /// </summary>
        public async Task LoadFilterDropdownsAsync()
        {
            try
            {
                // Load Academic Years
                var years = new List<string> { "All" };
                // Rows with SchoolId 0 are included alongside the school's own rows, so shared
                // years appear for every school.
                var yearDt = await _databaseService.ExecuteQueryAsync(
                    @"SELECT DISTINCT YearName FROM AcademicYears 
                      WHERE (SchoolId = @Id OR SchoolId = 0) AND YearName IS NOT NULL AND YearName != '' 
                      ORDER BY YearName COLLATE NOCASE",
                    new List<SqliteParameter> { new SqliteParameter("@Id", _schoolId) });

                foreach (DataRow row in yearDt.Rows)
                {
                    var yr = row[0]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(yr))
                    {
                        // Removes a leading "Y", so "Y2024" and "2024" both become "2024". The
                        // case-insensitive Contains check then keeps only one of them.
                        if (yr.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                            yr = yr.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(yr) && !years.Contains(yr, StringComparer.OrdinalIgnoreCase))
                            years.Add(yr);
                    }
                }

                // A count of 1 means only "All" was found, so the years used by
                // SubscriptionStudents are taken instead, with the same prefix stripping.
                if (years.Count == 1)
                {
                    var studentYears = await _databaseService.ExecuteQueryAsync(
                        @"SELECT DISTINCT AcademicYear FROM SubscriptionStudents 
                          WHERE SchoolId = @Id AND AcademicYear IS NOT NULL AND AcademicYear != '' 
                          ORDER BY AcademicYear COLLATE NOCASE",
                        new List<SqliteParameter> { new SqliteParameter("@Id", _schoolId) });

                    foreach (DataRow row in studentYears.Rows)
                    {
                        var yr = row[0]?.ToString()?.Trim();
                        if (!string.IsNullOrWhiteSpace(yr))
                        {
                            if (yr.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                                yr = yr.Substring(1).Trim();
                            if (!string.IsNullOrEmpty(yr) && !years.Contains(yr, StringComparer.OrdinalIgnoreCase))
                                years.Add(yr);
                        }
                    }
                }
                FilterAcademicYears = new ObservableCollection<string>(years);

                // Set stable default selections
                if (string.IsNullOrEmpty(SelectedFilterYear) || !FilterAcademicYears.Contains(SelectedFilterYear))
                {
                    // Keeps the current year if it is still offered. Otherwise it picks the first
                    // real year, which is index 1 because index 0 is always "All"; with no years
                    // it picks "All".
                    SelectedFilterYear = years.Count > 1 ? years[1] : "All";
                }
                // If the assignment above fired OnSelectedFilterYearChanged, that load has already
                // set the guard. While that load is still pending, this call returns at once.
                await UpdateCascadingClassesAndSectionsAsync();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Reloads the class list and keeps the current class if it still exists, compared
        /// case-insensitively; otherwise it falls back to "All". It then reloads sections and
        /// refilters, all under the guard.
        /// </summary>
        private async Task UpdateCascadingClassesAndSectionsAsync()
        {
            if (_isUpdatingCascading) return;
            _isUpdatingCascading = true;
            try
            {
                // Captured before FilterClasses is replaced, because swapping the bound collection
                // can reset the selection in the view.
                string curClass = SelectedFilterClass ?? "All";
                var classes = new List<string> { "All" };
                var classDt = await _databaseService.ExecuteQueryAsync(
                    @"SELECT DISTINCT ClassName 
                      FROM Classes 
                      WHERE (SchoolId = @Id OR SchoolId = 0) AND ClassName IS NOT NULL AND ClassName != '' 
                      ORDER BY SortOrder ASC, ClassName COLLATE NOCASE ASC",
                    new List<SqliteParameter> { new SqliteParameter("@Id", _schoolId) });

                foreach (DataRow row in classDt.Rows)
                {
                    var cls = row[0]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(cls) && !classes.Contains(cls, StringComparer.OrdinalIgnoreCase))
                        classes.Add(cls);
                }

                FilterClasses = new ObservableCollection<string>(classes);
                // Runs while _isUpdatingCascading is true, so OnSelectedFilterClassChanged returns
                // early instead of starting a second section load.
                SelectedFilterClass = classes.Contains(curClass, StringComparer.OrdinalIgnoreCase) ? curClass : "All";

                await LoadCascadingSectionsInternalAsync();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.Handle(ex);
            }
            finally
            {
                // Reset in finally, so a failed query does not leave the guard set and block every
                // later cascade.
                _isUpdatingCascading = false;
            }
        }

        private async Task UpdateCascadingSectionsAsync()
        {
            if (_isUpdatingCascading) return;
            _isUpdatingCascading = true;
            try
            {
                await LoadCascadingSectionsInternalAsync();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                Utils.ExceptionHandler.Handle(ex);
            }
            finally
            {
                _isUpdatingCascading = false;
            }
        }

        /// <summary>
        /// Has no guard of its own, and callers must hold _isUpdatingCascading. With class "All" it
        /// lists every section for the school; otherwise it tries sections for the class and year,
        /// then falls back to any year for that class.
        /// </summary>
        private async Task LoadCascadingSectionsInternalAsync()
        {
            string curSection = SelectedFilterSection ?? "All";
            string selClass = SelectedFilterClass ?? "All";
            string selYear = SelectedFilterYear ?? "All";

            var sections = new List<string> { "All" };
            if (selClass == "All")
            {
                var secDt = await _databaseService.ExecuteQueryAsync(
                    @"SELECT DISTINCT SectionName FROM Sections 
                      WHERE (SchoolId = @Id OR SchoolId = 0) AND SectionName IS NOT NULL AND SectionName != '' 
                      ORDER BY SectionName COLLATE NOCASE",
                    new List<SqliteParameter> { new SqliteParameter("@Id", _schoolId) });

                foreach (DataRow row in secDt.Rows)
                {
                    var sec = row[0]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(sec) && !sections.Contains(sec, StringComparer.OrdinalIgnoreCase))
                        sections.Add(sec);
                }
            }
            else
            {
                // Builds both stored forms of the year. Both "2024" and "Y2024" give sY "Y2024"
                // and justNum "2024". For "All" the values are built but not used, because the
                // year query is skipped.
                string sY = selYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? selYear : "Y" + selYear;
                string justNum = selYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? selYear.Substring(1) : selYear;

                if (selYear != "All")
                {
                    var secDt = await _databaseService.ExecuteQueryAsync(
                        @"SELECT DISTINCT SectionName FROM Sections 
                          WHERE (SchoolId = @Id OR SchoolId = 0) 
                            AND ClassName = @Class COLLATE NOCASE 
                            AND (AcademicYear = @Year OR AcademicYear = @YYear)
                            AND SectionName IS NOT NULL AND SectionName != '' 
                          ORDER BY SectionName COLLATE NOCASE",
                        new List<SqliteParameter>
                        {
                            new SqliteParameter("@Id", _schoolId),
                            new SqliteParameter("@Class", selClass),
                            new SqliteParameter("@Year", justNum),
                            new SqliteParameter("@YYear", sY)
                        });

                    foreach (DataRow row in secDt.Rows)
                    {
                        var sec = row[0]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(sec) && !sections.Contains(sec, StringComparer.OrdinalIgnoreCase))
                            sections.Add(sec);
                    }
                }

                // Runs when the year is "All" or when the year-specific query found nothing, so a
                // class with sections stored under another year still shows them.
                if (sections.Count == 1)
                {
                    var secDt = await _databaseService.ExecuteQueryAsync(
                    @"SELECT DISTINCT SectionName FROM Sections 
                          WHERE (SchoolId = @Id OR SchoolId = 0) 
                            AND ClassName = @Class COLLATE NOCASE 
                            AND SectionName IS NOT NULL AND SectionName != '' 
                          ORDER BY SectionName COLLATE NOCASE",
                        new List<SqliteParameter>
                        {
                            new SqliteParameter("@Id", _schoolId),
                            new SqliteParameter("@Class", selClass)
                        });

                    foreach (DataRow row in secDt.Rows)
                    {
                        var sec = row[0]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(sec) && !sections.Contains(sec, StringComparer.OrdinalIgnoreCase))
                            sections.Add(sec);
                    }
                }
            }

            FilterSections = new ObservableCollection<string>(sections);
            // Keeps the previous section if it is still offered, compared case-insensitively;
            // otherwise it selects "All". The guard held by the caller stops this from filtering a
            // second time.
            SelectedFilterSection = sections.Contains(curSection, StringComparer.OrdinalIgnoreCase) ? curSection : "All";
        }
    }
}
