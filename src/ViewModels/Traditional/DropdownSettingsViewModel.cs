/*
 * Manages the per-school dropdown lists for academic years, exam names, classes, sections and
 * subjects, which are kept in SQLite tables, and fills observable collections from them for the
 * UI. Initialize must run first with the school id, because every query is filtered by it. Each
 * list goes through the same path: an add, rename or delete command writes to the database, then
 * calls the matching Load method, which runs LoadMasterData to deduplicate, seed an empty table
 * from ExamInfo and refill the collection in place. SyncFromApiAsync pulls names from the server,
 * first from one combined endpoint and, if that fails, from a per-type endpoint. The sync modals
 * get their year and class filter options from PopulateModalFilters and RefreshModalClasses.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Timers;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;

using Microsoft.Extensions.DependencyInjection;
using TORLANIX.Config;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using Serilog;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class DropdownSettingsViewModel : ObservableObject
    {
        /// <summary>
        /// Every database read and write in this class goes through this service, passing
        /// SqliteParameter arrays. Table and column names are put into the SQL text from fixed
        /// literals at the call sites.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Used only by the sync methods. Both endpoints are called with PostAsync and useCache set
        /// to false.
        /// </summary>
        private readonly IApiService _apiService;
        /// <summary>
        /// Read by GetBaseUrl. Its LocalServerUrl takes priority over the application-wide BaseUrl
        /// property.
        /// </summary>
        private readonly IOptions<ApiSettingsOptions> _apiSettingsOptions;
        /// <summary>
        /// Stays 0 until Initialize is called. The sync commands and both delete-all commands
        /// refuse to run when it is 0 or less. The other commands do not check it, so before
        /// Initialize they read and write rows whose SchoolId is 0.
        /// </summary>
        private int _schoolId = 0;

        // Exposed Academic Collections
        [ObservableProperty] private ObservableCollection<AcademicItem> _years = new();
        /// <summary>
        /// Like Years, these collections are never replaced. LoadMasterData clears and refills the
        /// same instance, so bound views keep their binding. Each AcademicItem gets a 1-based Sl in
        /// display order.
        /// </summary>
        [ObservableProperty] private ObservableCollection<AcademicItem> _examNames = new();
        [ObservableProperty] private ObservableCollection<AcademicItem> _classes = new();
        [ObservableProperty] private ObservableCollection<AcademicItem> _sections = new();
        [ObservableProperty] private ObservableCollection<AcademicItem> _subjects = new();

        // Inputs
        [ObservableProperty] private string _yearInput = string.Empty;
        [ObservableProperty] private string _examNameInput = string.Empty;
        [ObservableProperty] private string _classInput = string.Empty;
        /// <summary>
        /// Parsed as an integer only when AddClass runs. If it is blank or not a number, the new
        /// class gets the school's highest SortOrder plus one.
        /// </summary>
        [ObservableProperty] private string _classSortOrderInput = string.Empty;
        [ObservableProperty] private string _sectionInput = string.Empty;
        /// <summary>
        /// Optional. The class and year typed for a section are stored with it as they are after
        /// trimming, and may be empty.
        /// </summary>
        [ObservableProperty] private string _sectionClassInput = string.Empty;
        [ObservableProperty] private string _sectionYearInput = string.Empty;
        [ObservableProperty] private string _subjectInput = string.Empty;

        // Sync State
        [ObservableProperty] private bool _isSyncExamModalOpen;
        /// <summary>
        /// Each sync modal has its own open flag. Open*Modal sets it after the filters are built,
        /// and Execute*Async clears it before the sync starts.
        /// </summary>
        [ObservableProperty] private bool _isSyncSectionModalOpen;
        [ObservableProperty] private bool _isSyncSubjectModalOpen;
        /// <summary>
        /// Rebuilt as a new instance by PopulateModalFilters. Index 0 is always the "All" entry.
        /// </summary>
        [ObservableProperty] private ObservableCollection<string> _modalAcademicYears = new();
        [ObservableProperty] private ObservableCollection<string> _modalClasses = new();
        /// <summary>
        /// "All" is the no-filter value. SyncFromApiAsync turns it, and any blank value, into an
        /// empty filter string before sending. Setting this property also rebuilds ModalClasses
        /// through OnSelectedModalYearChanged.
        /// </summary>
        [ObservableProperty] private string _selectedModalYear = "All";
        [ObservableProperty] private string _selectedModalClass = "All";
        /// <summary>
        /// True only while SyncFromApiAsync runs, and the finally block resets it even when the
        /// sync throws. SyncStatus is cleared at the same time.
        /// </summary>
        [ObservableProperty] private bool _isSyncing;
        [ObservableProperty] private string _syncStatus = string.Empty;


        /// <summary>
        /// Dependencies are stored as given. No database work happens until Initialize.
        /// </summary>
        public DropdownSettingsViewModel(IDatabaseService databaseService, IApiService apiService, IOptions<ApiSettingsOptions> apiSettingsOptions)
        {
            _databaseService = databaseService;
            _apiService = apiService;
            _apiSettingsOptions = apiSettingsOptions;
        }

        /// <summary>
        /// Gets the API service and API options from the application's host service provider.
        /// GetRequiredService throws if either of them is not registered.
        /// </summary>
        public DropdownSettingsViewModel(IDatabaseService databaseService) 
            : this(databaseService, App.AppHost.Services.GetRequiredService<IApiService>(), App.AppHost.Services.GetRequiredService<IOptions<ApiSettingsOptions>>())
        {
        }

        /// <summary>
        /// The school id must be set before the other two calls, because both filter by it.
        /// Normalization runs before loading so the collections never show year names that still
        /// carry the Y prefix.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            NormalizeAcademicYearsInDb();
            LoadAllData();
        }

        /// <summary>
        /// Generated hook that runs whenever SelectedModalYear actually changes, including when
        /// PopulateModalFilters resets it. It rebuilds the class options and drops a class
        /// selection that no longer exists.
        /// </summary>
        partial void OnSelectedModalYearChanged(string value)
        {
            RefreshModalClasses();
        }

        /// <summary>
        /// One-time cleanup: strips the legacy 'Y' prefix from academic year names in the DB.
        /// Runs silently at session start so old dirty values are fixed before the UI loads.
        /// </summary>
        private void NormalizeAcademicYearsInDb()
        {
            // The statements run as one batch. AcademicYears and Sections also include rows with
            // SchoolId 0, while SubscriptionStudents and ExamInfo only include the current school.
            // The final DELETE runs across all schools and keeps the lowest rowid for each
            // case-insensitive YearName and SchoolId. For example, "Y2024" and "2024" both become
            // "2024" after stripping, and only the older row remains.
            try
            {
                _databaseService.ExecuteNonQuery(@"
                    UPDATE AcademicYears SET YearName = SUBSTR(YearName, 2) WHERE (SchoolId = @Id OR SchoolId = 0) AND (YearName LIKE 'Y%' OR YearName LIKE 'y%');
                    UPDATE SubscriptionStudents SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE SchoolId = @Id AND (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%');
                    UPDATE Sections SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE (SchoolId = @Id OR SchoolId = 0) AND (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%');
                    UPDATE ExamInfo SET AcademicYear = SUBSTR(AcademicYear, 2) WHERE SchoolId = @Id AND (AcademicYear LIKE 'Y%' OR AcademicYear LIKE 'y%');
                    DELETE FROM AcademicYears WHERE rowid NOT IN (SELECT MIN(rowid) FROM AcademicYears GROUP BY YearName COLLATE NOCASE, SchoolId);
                ", new[] { new SqliteParameter("@Id", _schoolId) });
            }
            catch (Exception ex)
            {
                // A failure is logged and swallowed, so Initialize and PopulateModalFilters go on
                // to load the data even if the cleanup fails.
                Log.Warning(ex, "[DropdownSettings] Academic year normalization in DB skipped");
            }
        }

        /// <summary>
        /// Reloads all five lists one after another. Each load deduplicates its own table first,
        /// and loading Classes also rebuilds the modal class list.
        /// </summary>
        [RelayCommand]
        private void LoadAllData()
        {
            LoadYears();
            LoadExamNames();
            LoadClasses();
            LoadSections();
            LoadSubjects();
        }

        [RelayCommand]
        public void LoadYears()
        {
            // The last argument is the ExamInfo column used to seed AcademicYears when the school
            // has no years yet.
            LoadMasterData(Years, "AcademicYears", "YearName", "AcademicYear");
        }

        [RelayCommand]
        private void AddYear()
        {
            // The Y is stripped here and again in SaveMasterData, so up to two leading Y
            // characters go. For example, " YY25 " becomes "Y25" here and is saved as "25".
            string inputVal = YearInput.Trim();
            // Normalize input - strip 'Y' prefix if typed by user
            if (inputVal.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                inputVal = inputVal.Substring(1).Trim();
            }
            // The input is cleared and the list reloaded only when the save succeeds, so text that
            // was rejected as blank or as a duplicate stays in the box for correction.
            if (SaveMasterData(inputVal, "AcademicYears", "YearName"))
            {
                YearInput = string.Empty;
                LoadYears();
            }
        }

        [RelayCommand]
        private void EditYear(AcademicItem item)
        {
            // A rename also rewrites ExamInfo.AcademicYear wherever it held the old name for this
            // school.
            RenameMasterData(item, "AcademicYears", "YearName", "AcademicYear", LoadYears);
        }

        [RelayCommand]
        private void DeleteYear(AcademicItem item)
        {
            DeleteMasterData(item, "AcademicYears", LoadYears);
        }

        [RelayCommand]
        private void DeleteAllYears()
        {
            // DeleteAllItems asks for confirmation and deletes only this school's rows.
            DeleteAllItems("AcademicYears", "Academic Years", LoadYears);
        }

        [RelayCommand]
        public void LoadExamNames()
        {
            // When the school has no exam names, LoadMasterData seeds them from the distinct
            // ExamInfo.ExamName values.
            LoadMasterData(ExamNames, "MasterExamNames", "ExamName", "ExamName");
        }

        [RelayCommand]
        private void AddExamName()
        {
            var value = ExamNameInput.Trim();
            // SaveMasterData does the rest of the normalization, the duplicate check and the
            // success or warning alert.
            if (SaveMasterData(value, "MasterExamNames", "ExamName"))
            {
                ExamNameInput = string.Empty;
                LoadExamNames();
            }
        }

        [RelayCommand]
        private void EditExamName(AcademicItem item)
        {
            // A rename also updates ExamInfo.ExamName rows that held the old name for this school.
            RenameMasterData(item, "MasterExamNames", "ExamName", "ExamName", LoadExamNames);
        }

        [RelayCommand]
        private void DeleteExamName(AcademicItem item)
        {
            DeleteMasterData(item, "MasterExamNames", LoadExamNames);
        }

        [RelayCommand]
        private void DeleteAllExamNames()
        {
            DeleteAllItems("MasterExamNames", "Exam Names", LoadExamNames);
        }

        [RelayCommand]
        public void LoadClasses()
        {
            // Classes are loaded by SortOrder, then by name ignoring case. The load then rebuilds
            // ModalClasses from the new list.
            LoadMasterData(Classes, "Classes", "ClassName", "ClassName");
        }

        [RelayCommand]
        private void AddClass()
        {
            // Classes have their own add path instead of SaveMasterData, because a SortOrder must
            // be stored with each class. Only trimming is done here; trailing punctuation is not
            // stripped.
            var value = ClassInput.Trim();
            if (string.IsNullOrEmpty(value))
            {
                Alert.Warning("Please enter a class name.", "Warning");
                return;
            }
            try
            {
                // The duplicate check ignores case and is limited to this school, so "ten" is
                // rejected when "Ten" exists. A name that differs only by trailing punctuation
                // passes here, but DeduplicateMasterData folds it into the older row on the
                // reload.
                var checkSql = "SELECT COUNT(*) FROM Classes WHERE ClassName = @Name COLLATE NOCASE AND SchoolId = @SchoolId";
                // A null scalar becomes 0 and counts as not existing.
                var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { new SqliteParameter("@Name", value), new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);
                if (exists > 0)
                {
                    Alert.Warning($"Class '{value}' already exists.", "Warning");
                    return;
                }

                int sortOrder;
                // A typed integer wins and may be zero or negative. Otherwise the order is MAX+1:
                // a highest order of 7 gives 8, and a school with no classes gets NULL from MAX,
                // seen as DBNull, which gives 1.
                if (!string.IsNullOrWhiteSpace(ClassSortOrderInput) && int.TryParse(ClassSortOrderInput.Trim(), out int parsedOrder))
                {
                    sortOrder = parsedOrder;
                }
                else
                {
                    var maxOrderSql = "SELECT MAX(SortOrder) FROM Classes WHERE SchoolId = @SchoolId";
                    var maxOrderObj = _databaseService.ExecuteScalar(maxOrderSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    sortOrder = (maxOrderObj != null && maxOrderObj != DBNull.Value && int.TryParse(maxOrderObj.ToString(), out int maxOrder)) ? maxOrder + 1 : 1;
                }

                var insertSql = "INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@Name, @SortOrder, @SchoolId)";
                _databaseService.ExecuteNonQuery(insertSql, new[] { 
                    new SqliteParameter("@Name", value),
                    new SqliteParameter("@SortOrder", sortOrder),
                    new SqliteParameter("@SchoolId", _schoolId) 
                });
                
                // Both inputs are cleared only after the insert succeeds. Any database error goes
                // to ExceptionHandler and leaves them as they were.
                ClassInput = string.Empty;
                ClassSortOrderInput = string.Empty;
                LoadClasses();
                Alert.Success("Class saved successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        [RelayCommand]
        private void EditClass(AcademicItem item)
        {
            if (item == null) return;
            
            string currentName = item.Name;
            // InputBox returns an empty string when cancelled, and that is treated as aborting the
            // edit.
            string? newNameStr = Microsoft.VisualBasic.Interaction.InputBox(
                $"Update Class Name for '{currentName}':",
                "Edit Class",
                currentName);

            if (string.IsNullOrWhiteSpace(newNameStr)) return;
            string newName = newNameStr.Trim();

            // The second prompt shows the new name. Cancelling it aborts the whole edit, including
            // the name change already entered.
            string? sortOrderInput = Microsoft.VisualBasic.Interaction.InputBox(
                $"Update Sort Order for Class '{newName}':",
                "Edit Sort Order",
                item.SortOrder.ToString());

            if (string.IsNullOrWhiteSpace(sortOrderInput)) return;

            // Text that is not an integer stops the edit before anything is written.
            if (!int.TryParse(sortOrderInput.Trim(), out int newSortOrder))
            {
                Alert.Warning("Sort Order must be a valid number.", "Warning");
                return;
            }

            try
            {
                // The row is updated by Id alone. No duplicate-name check is made for the new
                // name.
                var updateSql = "UPDATE Classes SET ClassName = @Name, SortOrder = @SortOrder WHERE Id = @Id";
                _databaseService.ExecuteNonQuery(updateSql, new[] {
                    new SqliteParameter("@Name", newName),
                    new SqliteParameter("@SortOrder", newSortOrder),
                    new SqliteParameter("@Id", item.Id)
                });

                // The cascade runs only when the name changed other than by case. A change such as
                // "ten" to "Ten" updates only the Classes row and leaves ExamInfo and Sections
                // untouched.
                if (!string.Equals(currentName, newName, StringComparison.OrdinalIgnoreCase))
                {
                    // Both statements run in one call and match the old name exactly, limited to
                    // this school.
                    var updateExamInfoAndSections = "UPDATE ExamInfo SET ClassName = @NewName WHERE ClassName = @OldName AND SchoolId = @SchoolId; " +
                                                    "UPDATE Sections SET ClassName = @NewName WHERE ClassName = @OldName AND SchoolId = @SchoolId";
                    _databaseService.ExecuteNonQuery(updateExamInfoAndSections, new[] {
                        new SqliteParameter("@NewName", newName),
                        new SqliteParameter("@OldName", currentName),
                        new SqliteParameter("@SchoolId", _schoolId)
                    });
                }

                LoadClasses();
                Alert.Success("Class updated successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        [RelayCommand]
        private void EditClassSortOrder(AcademicItem item)
        {
            if (item == null) return;

            // Changes only the order and leaves the name and all rows that reference it untouched.
            // Cancelling, or entering blank text, returns without change.
            string? sortOrderInput = Microsoft.VisualBasic.Interaction.InputBox(
                $"Enter new Sort Order for Class '{item.Name}':",
                "Update Sort Order",
                item.SortOrder.ToString());

            if (string.IsNullOrWhiteSpace(sortOrderInput)) return;

            if (!int.TryParse(sortOrderInput.Trim(), out int newSortOrder))
            {
                Alert.Warning("Sort Order must be a valid integer number.", "Warning");
                return;
            }

            try
            {
                // LoadClasses sorts by SortOrder, so the row moves to its new position when the
                // list reloads.
                var updateSql = "UPDATE Classes SET SortOrder = @SortOrder WHERE Id = @Id";
                _databaseService.ExecuteNonQuery(updateSql, new[] {
                    new SqliteParameter("@SortOrder", newSortOrder),
                    new SqliteParameter("@Id", item.Id)
                });
                LoadClasses();
                Alert.Success($"Sort order for '{item.Name}' updated to {newSortOrder}.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        [RelayCommand]
        private void DeleteClass(AcademicItem item)
        {
            // Only the Classes row is removed. Sections and ExamInfo rows that name the class keep
            // their ClassName.
            DeleteMasterData(item, "Classes", LoadClasses);
        }

        [RelayCommand]
        private void DeleteAllClasses()
        {
            DeleteAllItems("Classes", "Classes", LoadClasses);
        }

        [RelayCommand]
        public void LoadSections()
        {
            // The empty ExamInfo column is never used, because Sections is not among the tables
            // that LoadMasterData seeds from ExamInfo.
            LoadMasterData(Sections, "Sections", "SectionName", "");
        }

        [RelayCommand]
        private void AddSection()
        {
            // The class and year are optional and are trimmed. Only the section name is required.
            var value = SectionInput.Trim();
            var cls = SectionClassInput.Trim();
            var yr = SectionYearInput.Trim();
            if (string.IsNullOrEmpty(value))
            {
                Alert.Warning("Please enter a section name.", "Warning");
                return;
            }

            try
            {
                // A duplicate means the same section name and the same class, ignoring case, in
                // this school; the year is not part of the key. "A" can exist for both "Nine" and
                // "Ten", but a second "a" for "ten" is rejected.
                var checkSql = "SELECT COUNT(*) FROM Sections WHERE SectionName = @Sec COLLATE NOCASE AND ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId";
                var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] 
                { 
                    new SqliteParameter("@Sec", value),
                    new SqliteParameter("@Cls", cls),
                    new SqliteParameter("@SchoolId", _schoolId)
                }) ?? 0);
                if (exists > 0)
                {
                    // " for Class '...'" is added only when a class was entered.
                    Alert.Warning($"Section '{value}' already exists{(string.IsNullOrEmpty(cls) ? "" : " for Class '" + cls + "'")}.", "Warning");
                    return;
                }
                
                // A section with no class still has its year stored. Empty strings are written as
                // they are, not as NULL.
                var insertSql = "INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES (@Sec, @Cls, @Year, @SchoolId)";
                _databaseService.ExecuteNonQuery(insertSql, new[] { 
                    new SqliteParameter("@Sec", value), 
                    new SqliteParameter("@Cls", cls),
                    new SqliteParameter("@Year", yr),
                    new SqliteParameter("@SchoolId", _schoolId)
                });
                
                SectionInput = string.Empty;
                SectionClassInput = string.Empty;
                SectionYearInput = string.Empty;
                LoadSections();
                Alert.Success("Saved successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        [RelayCommand]
        private void EditSection(AcademicItem item)
        {
            // The empty ExamInfo column turns off the cascade, so only SectionName changes.
            // ClassName and AcademicYear stay as they were.
            RenameMasterData(item, "Sections", "SectionName", "", LoadSections);
        }

        [RelayCommand]
        private void DeleteSection(AcademicItem item)
        {
            DeleteMasterData(item, "Sections", LoadSections);
        }

        [RelayCommand]
        private void DeleteAllSections()
        {
            DeleteAllItems("Sections", "Sections", LoadSections);
        }

        [RelayCommand]
        public void LoadSubjects()
        {
            // Seeded from ExamInfo.SubjectName when the school has no subjects.
            LoadMasterData(Subjects, "Subjects", "SubjectName", "SubjectName");
        }

        [RelayCommand]
        private void AddSubject()
        {
            var value = SubjectInput.Trim();
            if (SaveMasterData(value, "Subjects", "SubjectName"))
            {
                SubjectInput = string.Empty;
                LoadSubjects();
            }
        }

        [RelayCommand]
        private void EditSubject(AcademicItem item)
        {
            // A rename also updates ExamInfo.SubjectName rows with the old name.
            RenameMasterData(item, "Subjects", "SubjectName", "SubjectName", LoadSubjects);
        }

        [RelayCommand]
        private void DeleteSubject(AcademicItem item)
        {
            DeleteMasterData(item, "Subjects", LoadSubjects);
        }

        [RelayCommand]
        private void DeleteAllSubjects()
        {
            DeleteAllItems("Subjects", "Subjects", LoadSubjects);
        }

        // --- Sync Commands ---

        [RelayCommand]
        public async Task SyncAllAsync()
        {
            // ALL applies no year or class filter, and its success message reports a count for
            // each of the five lists.
            await SyncFromApiAsync("ALL");
        }

        [RelayCommand]
        public async Task SyncYearsAsync()
        {
            // Syncs years only, with no filters.
            await SyncFromApiAsync("YEAR");
        }

        /// <summary>
        /// Exam, section and subject syncs do not start right away. They open a modal first so the
        /// user can pick a year and class filter.
        /// </summary>
        [RelayCommand]
        public void SyncExamNames()
        {
            OpenSyncExamModal();
        }

        [RelayCommand]
        public void OpenSyncExamModal()
        {
            // The filters are rebuilt before the modal is shown, so its lists reflect the database
            // at that moment.
            PopulateModalFilters();
            IsSyncExamModalOpen = true;
        }

        [RelayCommand]
        public void CloseSyncExamModal()
        {
            IsSyncExamModalOpen = false;
        }

        [RelayCommand]
        public async Task ExecuteSyncExamNamesAsync()
        {
            // The modal is closed before the await, so it is gone while IsSyncing reports
            // progress.
            IsSyncExamModalOpen = false;
            // The selected values are passed as they are. "All" becomes an empty filter inside
            // SyncFromApiAsync.
            await SyncFromApiAsync("EXAM", SelectedModalYear, SelectedModalClass);
        }

        [RelayCommand]
        public async Task SyncClassesAsync()
        {
            // Classes are synced without filters. The fallback path also fetches CLASS_LIST
            // unfiltered.
            await SyncFromApiAsync("CLASS");
        }

        [RelayCommand]
        public void SyncSections()
        {
            OpenSyncSectionModal();
        }

        [RelayCommand]
        public void OpenSyncSectionModal()
        {
            PopulateModalFilters();
            IsSyncSectionModalOpen = true;
        }

        [RelayCommand]
        public void CloseSyncSectionModal()
        {
            IsSyncSectionModalOpen = false;
        }

        [RelayCommand]
        public async Task ExecuteSyncSectionsAsync()
        {
            IsSyncSectionModalOpen = false;
            // Same path as the exam sync, with its filters from the same shared SelectedModalYear
            // and SelectedModalClass.
            await SyncFromApiAsync("SECTION", SelectedModalYear, SelectedModalClass);
        }

        [RelayCommand]
        public void SyncSubjects()
        {
            OpenSyncSubjectModal();
        }

        [RelayCommand]
        public void OpenSyncSubjectModal()
        {
            PopulateModalFilters();
            IsSyncSubjectModalOpen = true;
        }

        [RelayCommand]
        public void CloseSyncSubjectModal()
        {
            IsSyncSubjectModalOpen = false;
        }

        [RelayCommand]
        public async Task ExecuteSyncSubjectsAsync()
        {
            IsSyncSubjectModalOpen = false;
            // Uses the shared modal selections, like the exam and section syncs.
            await SyncFromApiAsync("SUBJECT", SelectedModalYear, SelectedModalClass);
        }

        private string GetBaseUrl()
        {
            // A non-blank configured URL wins. Trailing slashes are trimmed in every branch, so
            // appending "/api/..." gives a single slash.
            var optionsUrl = _apiSettingsOptions.Value.LocalServerUrl?.Trim();
            if (!string.IsNullOrEmpty(optionsUrl))
                return optionsUrl.TrimEnd('/');
            // Properties is a Hashtable, so a missing "BaseUrl" key yields null, and the fixed
            // default address is used.
            return Application.Current?.Properties["BaseUrl"]?.ToString()?.TrimEnd('/') ?? "https://omr-server.example";
        }

        private string GetAppSecret()
        {
            // Returns an empty string when the application property is absent. The request is
            // still sent with that empty value.
            return Application.Current?.Properties["MobileAppKey"]?.ToString() ?? "";
        }

        private async Task SyncFromApiAsync(string itemType, string? academicYear = null, string? className = null)
        {
            // Syncing without a school would insert rows under SchoolId 0, so it is refused here
            // before any network call.
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in before syncing.", "Warning");
                return;
            }

            IsSyncing = true;
            SyncStatus = "Syncing from server...";

            try
            {
                // 1. Try the individual master endpoint first (handles ALL, YEAR, EXAM, CLASS, SECTION, SUBJECT)
                bool masterSuccess = false;
                // The counters stay 0 for any type that the response or the requested itemType
                // does not cover, and they feed the final message.
                int addedYears = 0, addedExams = 0, addedClasses = 0, addedSections = 0, addedSubjects = 0;
                
                // For example, "All", null or "  " all give "", and " 2024 " gives "2024". The
                // same filters go to both endpoints.
                string filterYear = string.IsNullOrWhiteSpace(academicYear) || academicYear == "All" ? "" : academicYear!.Trim();
                string filterClass = string.IsNullOrWhiteSpace(className) || className == "All" ? "" : className!.Trim();

                // Any exception on this path, whether network, JSON parsing or a database insert,
                // is logged and only leaves masterSuccess false, which sends the flow to the
                // fallback. Rows already inserted before the exception stay.
                try
                {
                    string masterUrl = GetBaseUrl() + "/api/v2/getOmrDropdownMaster";
                    var masterRequest = new 
                    { 
                        schoolId = _schoolId.ToString(), 
                        appSecret = GetAppSecret(),
                        itemType = itemType,
                        filterYear = filterYear,
                        filterClass = filterClass
                    };

                    // useCache is false so each sync sees current server data and not a cached
                    // reply.
                    var masterResponseStr = await _apiService.PostAsync(masterUrl, masterRequest, useCache: false);
                    // A reply that is blank or not a JSON object is ignored without error, so
                    // masterSuccess stays false and the fallback runs.
                    if (!string.IsNullOrWhiteSpace(masterResponseStr) && masterResponseStr.TrimStart().StartsWith("{"))
                    {
                        var masterRes = JObject.Parse(masterResponseStr);
                        // Only a success value of 1 counts. Any other value also leads to the
                        // fallback, as does one that ToObject<int> cannot convert, since that
                        // throws into the catch below.
                        if (masterRes["success"]?.ToObject<int>() == 1)
                        {
                            masterSuccess = true;

                            // Sync Years if requested
                            if (masterRes["academicYears"] is JArray yearsArray)
                            {
                                // Each array is processed only if the server sent it, whatever
                                // itemType was requested, so the server decides which lists are
                                // refreshed. Blank entries are dropped before insertion.
                                var cleanYears = yearsArray.Select(x => x?.ToString() ?? "")
                                    .Where(s => !string.IsNullOrWhiteSpace(s));
                                addedYears = InsertItemsIfNotExists("AcademicYears", "YearName", cleanYears);
                                LoadYears();
                            }

                            // Sync Exams if requested
                            if (masterRes["examNames"] is JArray examsArray)
                            {
                                var cleanExams = examsArray.Select(x => x?.ToString() ?? "")
                                    .Where(s => !string.IsNullOrWhiteSpace(s));
                                addedExams = InsertItemsIfNotExists("MasterExamNames", "ExamName", cleanExams);
                                LoadExamNames();
                            }

                            // Sync Classes if requested
                            if (masterRes["classDetails"] is JArray clsDetArr && clsDetArr.Count > 0)
                            {
                                addedClasses = InsertClassDetails(clsDetArr);
                                LoadClasses();
                            }
                            else if (masterRes["classes"] is JArray classesArray)
                            {
                                var cleanClasses = classesArray.Select(x => x?.ToString() ?? "").Where(s => !string.IsNullOrWhiteSpace(s));
                                addedClasses = InsertClassesWithAutoOrder(cleanClasses);
                                LoadClasses();
                            }

                            // Sync Sections if requested
                            if (masterRes["sectionDetails"] is JArray secDetArr && secDetArr.Count > 0)
                            {
                                // sectionDetails keeps each section's class and year, and can also
                                // add missing classes to the Classes table.
                                addedSections = InsertSectionDetails(secDetArr);
                                LoadSections();
                            }
                            else if (masterRes["sections"] is JArray sectionsArray)
                            {
                                var cleanSections = sectionsArray.Select(x => x?.ToString() ?? "")
                                    .Where(s => !string.IsNullOrWhiteSpace(s));
                                // Plain section names are stored without a class or year. Their
                                // duplicate check looks at SectionName alone.
                                addedSections = InsertItemsIfNotExists("Sections", "SectionName", cleanSections);
                                LoadSections();
                            }

                            // Sync Subjects if requested
                            if (masterRes["subjects"] is JArray subjectsArray)
                            {
                                var cleanSubjects = subjectsArray.Select(x => x?.ToString() ?? "")
                                    .Where(s => !string.IsNullOrWhiteSpace(s));
                                addedSubjects = InsertItemsIfNotExists("Subjects", "SubjectName", cleanSubjects);
                                LoadSubjects();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[DropdownSettings] Master endpoint unavailable, falling back to itemDropDownList");
                }

                // 2. Fallback: If getOmrDropdownMaster is unavailable on server, use legacy itemDropDownList
                if (!masterSuccess)
                {
                    string url = GetBaseUrl() + "/api/v2/itemDropDownList";

                    // Year
                    if (itemType == "ALL" || itemType == "YEAR")
                    {
                        // Years and classes are fetched without filters. Sections, exams and
                        // subjects get the modal filters.
                        var yearsList = await FetchDropdownItemListAsync(url, "YEAR_LIST", null, null);
                        // An empty list, which is also what a failed fetch returns, inserts
                        // nothing and skips the reload.
                        if (yearsList.Count > 0)
                        {
                            addedYears = InsertItemsIfNotExists("AcademicYears", "YearName", yearsList);
                            LoadYears();
                        }
                    }

                    // Class
                    if (itemType == "ALL" || itemType == "CLASS")
                    {
                        var classesList = await FetchDropdownItemListAsync(url, "CLASS_LIST", null, null);
                        if (classesList.Count > 0)
                        {
                            addedClasses = InsertClassesWithAutoOrder(classesList);
                            LoadClasses();
                        }
                    }

                    // Section
                    if (itemType == "ALL" || itemType == "SECTION")
                    {
                        var sectionsList = await FetchDropdownItemListAsync(url, "SECTION_LIST", filterYear, filterClass);
                        if (sectionsList.Count > 0)
                        {
                            addedSections = InsertItemsIfNotExists("Sections", "SectionName", sectionsList);
                            LoadSections();
                        }
                    }

                    // Exam
                    if (itemType == "ALL" || itemType == "EXAM")
                    {
                        var examsList = await FetchDropdownItemListAsync(url, "EXAM_LIST", filterYear, filterClass);
                        if (examsList.Count > 0)
                        {
                            addedExams = InsertItemsIfNotExists("MasterExamNames", "ExamName", examsList);
                            LoadExamNames();
                        }
                    }

                    // Subject
                    if (itemType == "ALL" || itemType == "SUBJECT")
                    {
                        var subjectsList = await FetchDropdownItemListAsync(url, "SUBJECT_LIST", filterYear, filterClass);
                        if (subjectsList.Count > 0)
                        {
                            addedSubjects = InsertItemsIfNotExists("Subjects", "SubjectName", subjectsList);
                            LoadSubjects();
                        }
                    }
                }

                // Only the final else branch uses the total. That branch covers YEAR, CLASS and
                // any other itemType not handled above.
                int totalAdded = addedYears + addedExams + addedClasses + addedSections + addedSubjects;

                string msg;
                if (itemType == "ALL")
                {
                    msg = $"Sync completed successfully! Added: {addedYears} Year(s), {addedExams} Exam(s), {addedClasses} Class(es), {addedSections} Section(s), {addedSubjects} Subject(s).";
                }
                else if (itemType == "EXAM")
                {
                    // For example, filterYear "2024" with an empty filterClass gives " for Year
                    // '2024'". Both empty gives no suffix.
                    string filterDesc = "";
                    if (!string.IsNullOrEmpty(filterYear) && !string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Year '{filterYear}' and Class '{filterClass}'";
                    else if (!string.IsNullOrEmpty(filterYear))
                        filterDesc = $" for Year '{filterYear}'";
                    else if (!string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Class '{filterClass}'";

                    // Reports either the number added or "up to date" when nothing was added. A
                    // fallback that returned nothing also produces the "up to date" message.
                    msg = addedExams > 0 ? $"Sync completed{filterDesc}! {addedExams} new exam name(s) added." : $"Sync completed{filterDesc}! Exam names are up to date.";
                }
                else if (itemType == "SECTION")
                {
                    string filterDesc = "";
                    if (!string.IsNullOrEmpty(filterYear) && !string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Year '{filterYear}' and Class '{filterClass}'";
                    else if (!string.IsNullOrEmpty(filterYear))
                        filterDesc = $" for Year '{filterYear}'";
                    else if (!string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Class '{filterClass}'";

                    msg = addedSections > 0 ? $"Sync completed{filterDesc}! {addedSections} new section(s) added." : $"Sync completed{filterDesc}! Sections are up to date.";
                }
                else if (itemType == "SUBJECT")
                {
                    string filterDesc = "";
                    if (!string.IsNullOrEmpty(filterYear) && !string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Year '{filterYear}' and Class '{filterClass}'";
                    else if (!string.IsNullOrEmpty(filterYear))
                        filterDesc = $" for Year '{filterYear}'";
                    else if (!string.IsNullOrEmpty(filterClass))
                        filterDesc = $" for Class '{filterClass}'";

                    msg = addedSubjects > 0 ? $"Sync completed{filterDesc}! {addedSubjects} new subject(s) added." : $"Sync completed{filterDesc}! Subjects are up to date.";
                }
                else
                {
                    msg = $"Sync completed! {totalAdded} new item(s) added.";
                }
                // A success alert is shown whenever no exception reached this level, even when
                // both endpoints returned no data.
                Alert.Success(msg, "Success");
            }
            catch (Exception ex)
            {
                // Exceptions outside the master-endpoint block, such as failures during the
                // fallback inserts, end up here. The rows already inserted stay.
                ExceptionHandler.Handle(ex);
            }
            finally
            {
                IsSyncing = false;
                SyncStatus = string.Empty;
            }
        }

        /// <summary>
        /// Never throws: a failure is logged and the names gathered so far are returned, usually an
        /// empty list. The request always sends examType "TERM_EXAM".
        /// </summary>
        private async Task<System.Collections.Generic.List<string>> FetchDropdownItemListAsync(string url, string itemType, string? academicYear = null, string? className = null)
        {
            var results = new System.Collections.Generic.List<string>();
            try
            {
                var req = new
                {
                    schoolId = _schoolId.ToString(),
                    appSecret = GetAppSecret(),
                    itemType = itemType,
                    examType = "TERM_EXAM",
                    academicYear = string.IsNullOrWhiteSpace(academicYear) || academicYear == "All" ? "" : academicYear.Trim(),
                    className = string.IsNullOrWhiteSpace(className) || className == "All" ? "" : className.Trim()
                };

                var responseStr = await _apiService.PostAsync(url, req, useCache: false);
                if (!string.IsNullOrWhiteSpace(responseStr) && responseStr.TrimStart().StartsWith("{"))
                {
                    var json = JObject.Parse(responseStr);
                    if (json["success"]?.ToObject<int>() == 1)
                    {
                        if (json["itemList"] is JArray arr)
                        {
                            // Only each entry's "name" field is read. Names are trimmed, and
                            // blanks and exact repeats (compared with case) are skipped, keeping
                            // the server's order.
                            foreach (var x in arr)
                            {
                                var name = x["name"]?.ToString()?.Trim() ?? "";
                                if (!string.IsNullOrWhiteSpace(name) && !results.Contains(name))
                                    results.Add(name);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[DropdownSettings] Fallback fetch failed for {ItemType}", itemType);
            }
            return results;
        }

        /// <summary>
        /// Runs the same year cleanup as Initialize, so the year options come from stripped values.
        /// </summary>
        private void PopulateModalFilters()
        {
            // Cleanup legacy dirty data first
            NormalizeAcademicYearsInDb();

            // Populate Years
            var yearsList = new System.Collections.Generic.List<string> { "All" };
            
            // Prioritize DB data since the UI 'Years' collection is cleaned by LoadMasterData
            try
            {
                // The year options are the union of the school's and SchoolId 0's AcademicYears
                // with the years used in SubscriptionStudents. UNION removes exact repeats only,
                // and the code below also drops repeats that differ by case. The list is sorted as
                // text.
                string yearSql = @"SELECT DISTINCT YearName FROM AcademicYears WHERE (SchoolId = @Id OR SchoolId = 0) AND YearName IS NOT NULL AND YearName != '' 
                      UNION 
                      SELECT DISTINCT AcademicYear as YearName FROM SubscriptionStudents WHERE SchoolId = @Id AND AcademicYear IS NOT NULL AND AcademicYear != '' 
                      ORDER BY YearName COLLATE NOCASE";
                var dbTable = _databaseService.ExecuteQuery(yearSql, new[] { new SqliteParameter("@Id", _schoolId) });
                
                foreach (DataRow row in dbTable.Rows)
                {
                    string val = row[0]?.ToString()?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        // The Y is stripped again from values read back, in case the cleanup above
                        // failed.
                        if (val.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) val = val.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(val) && !yearsList.Contains(val, StringComparer.OrdinalIgnoreCase))
                        {
                            yearsList.Add(val);
                        }
                    }
                }
            }
            catch 
            {
                // Fallback to UI data if DB error
                foreach (var item in Years)
                {
                    string val = item.Name?.Trim() ?? "";
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        if (val.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) val = val.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(val) && !yearsList.Contains(val, StringComparer.OrdinalIgnoreCase))
                        {
                            yearsList.Add(val);
                        }
                    }
                }
            }
            
            // A new instance is assigned so the property change tells the bound view to refresh.
            ModalAcademicYears = new ObservableCollection<string>(yearsList);
            // The selection is kept if it is still in the list (compared with case); otherwise it
            // moves to the first real year. For example, with ["All","2023","2024"] a stale "2030"
            // becomes "2023". The initial "All" is always present, so the first open keeps "All".
            if (string.IsNullOrEmpty(SelectedModalYear) || !ModalAcademicYears.Contains(SelectedModalYear))
            {
                SelectedModalYear = yearsList.Count > 1 ? yearsList[1] : "All";
            }

            // Populate initial class list
            RefreshModalClasses();
        }

        /// <summary>
        /// The class options do not depend on the selected year. The list is "All" followed by the
        /// class names in SortOrder order, with repeats that differ only by case removed.
        /// </summary>
        private void RefreshModalClasses()
        {
            var classesList = new System.Collections.Generic.List<string> { "All" };
            
            // Populate Classes sorted by SortOrder, from the loaded list or else from the DB
            if (Classes != null && Classes.Count > 0)
            {
                // Ties in SortOrder are broken by name ignoring case, matching the ORDER BY used
                // by LoadMasterData and by the query below.
                foreach (var item in Classes.OrderBy(x => x.SortOrder).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    string val = item.Name?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(val) && !classesList.Contains(val, StringComparer.OrdinalIgnoreCase))
                    {
                        classesList.Add(val);
                    }
                }
            }
            else
            {
                // The database is read only when the collection is empty, such as before
                // LoadClasses has run. A failure leaves only "All" in the list.
                try
                {
                    string classSql = @"SELECT ClassName 
                          FROM Classes 
                          WHERE SchoolId = @Id AND ClassName IS NOT NULL AND ClassName != '' 
                          ORDER BY SortOrder ASC, ClassName COLLATE NOCASE ASC";
                    var dbTable = _databaseService.ExecuteQuery(classSql, new[] { new SqliteParameter("@Id", _schoolId) });
                    foreach (DataRow row in dbTable.Rows)
                    {
                        string val = row[0]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(val) && !classesList.Contains(val, StringComparer.OrdinalIgnoreCase))
                        {
                            classesList.Add(val);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[DropdownSettings] Failed to query Classes for modal list");
                }
            }

            ModalClasses = new ObservableCollection<string>(classesList);
            // A selected class that has been renamed or deleted falls back to "All", so a sync
            // never sends a class the list no longer offers.
            if (string.IsNullOrEmpty(SelectedModalClass) || !ModalClasses.Contains(SelectedModalClass))
            {
                SelectedModalClass = "All";
            }
        }

        /// <summary>
        /// Returns how many rows were actually inserted. Each item is checked against the table
        /// after the earlier items were inserted, so repeats within the input are inserted once.
        /// For example, ["2024", "Y2024", " "] into an empty AcademicYears inserts "2024" and
        /// returns 1.
        /// </summary>
        private int InsertItemsIfNotExists(string table, string column, System.Collections.Generic.IEnumerable<string> items)
        {
            if (items == null) return 0;
            int count = 0;
            foreach (var item in items)
            {
                var val = item?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(val))
                {
                    // Strip legacy 'Y' prefix for AcademicYears to ensure exact matches
                    if (table == "AcademicYears" && val.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        val = val.Substring(1).Trim();
                    }
                    // Guards against a value that was only "Y", which strips to empty.
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    
                    // The existence check ignores case and is limited to this school. Only the
                    // name column is compared, so for Sections the class and year play no part.
                    var checkSql = $"SELECT COUNT(*) FROM {table} WHERE {column} = @Name COLLATE NOCASE AND SchoolId = @SchoolId";
                    var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { new SqliteParameter("@Name", val), new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);
                    if (exists == 0)
                    {
                        var insertSql = $"INSERT INTO {table} ({column}, SchoolId) VALUES (@Name, @SchoolId)";
                        _databaseService.ExecuteNonQuery(insertSql, new[] { new SqliteParameter("@Name", val), new SqliteParameter("@SchoolId", _schoolId) });
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the number of sections inserted or adopted. Rows that already existed only have
        /// a blank year filled and are not counted.
        /// </summary>
        private int InsertSectionDetails(JArray secDetArr)
        {
            int count = 0;
            foreach (var item in secDetArr)
            {
                var sectionName = item["sectionName"]?.ToString()?.Trim() ?? "";
                var className = item["className"]?.ToString()?.Trim() ?? "";
                var academicYear = item["academicYear"]?.ToString()?.Trim() ?? "";

                // Strip legacy 'Y' prefix to ensure exact matches
                if (academicYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                {
                    academicYear = academicYear.Substring(1).Trim();
                }

                // Entries without a section name are skipped entirely, including the class
                // auto-add below.
                if (!string.IsNullOrWhiteSpace(sectionName))
                {
                    var checkSql = "SELECT COUNT(*) FROM Sections WHERE SectionName = @Sec COLLATE NOCASE AND ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId";
                    var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { 
                        new SqliteParameter("@Sec", sectionName), 
                        new SqliteParameter("@Cls", className),
                        new SqliteParameter("@SchoolId", _schoolId)
                    }) ?? 0);

                    // A section with no class but the same name is given this entry's class and
                    // year instead of a new row being inserted. Only the first such row (LIMIT 1)
                    // is taken.
                    if (exists == 0)
                    {
                        // Also check if it exists with empty ClassName so we update instead of insert duplicates
                        var checkEmptyCls = "SELECT Id FROM Sections WHERE SectionName = @Sec COLLATE NOCASE AND (ClassName IS NULL OR ClassName = '') AND SchoolId = @SchoolId LIMIT 1";
                        var existingId = _databaseService.ExecuteScalar(checkEmptyCls, new[] { new SqliteParameter("@Sec", sectionName), new SqliteParameter("@SchoolId", _schoolId) });

                        if (existingId != null && existingId != DBNull.Value)
                        {
                            var updateSql = "UPDATE Sections SET ClassName = @Cls, AcademicYear = @Year WHERE Id = @Id";
                            _databaseService.ExecuteNonQuery(updateSql, new[] {
                                new SqliteParameter("@Cls", className),
                                new SqliteParameter("@Year", academicYear),
                                new SqliteParameter("@Id", Convert.ToInt32(existingId))
                            });
                        }
                        else
                        {
                            var insertSql = "INSERT INTO Sections (SectionName, ClassName, AcademicYear, SchoolId) VALUES (@Sec, @Cls, @Year, @SchoolId)";
                            _databaseService.ExecuteNonQuery(insertSql, new[] { 
                                new SqliteParameter("@Sec", sectionName), 
                                new SqliteParameter("@Cls", className),
                                new SqliteParameter("@Year", academicYear),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });
                        }
                        // Counted in both branches, since either way a section now exists for this
                        // class.
                        count++;
                    }
                    else // Also update existing items if they are missing academic year
                    {
                        // Only fills in a blank year. A year already stored for the section is
                        // never overwritten.
                        var updateExistSql = "UPDATE Sections SET AcademicYear = @Year WHERE SectionName = @Sec COLLATE NOCASE AND ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId AND (AcademicYear IS NULL OR AcademicYear = '')";
                        _databaseService.ExecuteNonQuery(updateExistSql, new[] {
                            new SqliteParameter("@Year", academicYear),
                            new SqliteParameter("@Sec", sectionName),
                            new SqliteParameter("@Cls", className),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                    }

                    // Also auto-add class to Classes master if it's new
                    if (!string.IsNullOrWhiteSpace(className))
                    {
                        var checkClsSql = "SELECT COUNT(*) FROM Classes WHERE ClassName = @Cls COLLATE NOCASE AND SchoolId = @SchoolId";
                        var clsExists = Convert.ToInt32(_databaseService.ExecuteScalar(checkClsSql, new[] { new SqliteParameter("@Cls", className), new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);
                        if (clsExists == 0)
                        {
                            var maxOrderSql = "SELECT MAX(SortOrder) FROM Classes WHERE SchoolId = @SchoolId";
                            var maxOrderObj = _databaseService.ExecuteScalar(maxOrderSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                            int sortOrder = (maxOrderObj != null && maxOrderObj != DBNull.Value && int.TryParse(maxOrderObj.ToString(), out int maxOrder)) ? maxOrder + 1 : 1;

                            var insertClsSql = "INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@Cls, @SortOrder, @SchoolId)";
                            _databaseService.ExecuteNonQuery(insertClsSql, new[] { 
                                new SqliteParameter("@Cls", className), 
                                new SqliteParameter("@SortOrder", sortOrder),
                                new SqliteParameter("@SchoolId", _schoolId) 
                            });
                        }
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Returns the number of classes inserted. Existing classes may have their order changed
        /// but are not counted.
        /// </summary>
        private int InsertClassDetails(JArray clsDetArr)
        {
            int count = 0;
            foreach (var item in clsDetArr)
            {
                var className = item["name"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(className))
                {
                    int sortOrder = 0;
                    // A missing or non-integer sortOrder leaves 0. A new class is then inserted
                    // with order 0, which sorts before classes with positive orders.
                    if (item["sortOrder"] != null)
                    {
                        if (int.TryParse(item["sortOrder"]?.ToString(), out int parsedOrder))
                        {
                            sortOrder = parsedOrder;
                        }
                    }

                    var checkSql = "SELECT COUNT(*) FROM Classes WHERE ClassName = @Name COLLATE NOCASE AND SchoolId = @SchoolId";
                    var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { new SqliteParameter("@Name", className), new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);

                    if (exists == 0)
                    {
                        var insertSql = "INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@Name, @SortOrder, @SchoolId)";
                        _databaseService.ExecuteNonQuery(insertSql, new[] { 
                            new SqliteParameter("@Name", className),
                            new SqliteParameter("@SortOrder", sortOrder),
                            new SqliteParameter("@SchoolId", _schoolId) 
                        });
                        count++;
                    }
                    else if (sortOrder > 0)
                    {
                        var updateSql = "UPDATE Classes SET SortOrder = @SortOrder WHERE ClassName = @Name COLLATE NOCASE AND SchoolId = @SchoolId";
                        _databaseService.ExecuteNonQuery(updateSql, new[] {
                            new SqliteParameter("@SortOrder", sortOrder),
                            new SqliteParameter("@Name", className),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// The server's list order becomes the stored order: numbering starts at the current
        /// maximum plus one, and each non-blank name uses up one number, whether it is inserted or
        /// already existed.
        /// </summary>
        private int InsertClassesWithAutoOrder(System.Collections.Generic.IEnumerable<string> items)
        {
            if (items == null) return 0;
            int count = 0;
            // COALESCE turns the NULL from an empty table into 0, so the first class gets order 1.
            int currentOrder = Convert.ToInt32(_databaseService.ExecuteScalar("SELECT COALESCE(MAX(SortOrder), 0) FROM Classes WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) })) + 1;
            foreach (var item in items)
            {
                var val = item?.Trim() ?? "";
                if (!string.IsNullOrWhiteSpace(val))
                {
                    var checkSql = "SELECT COUNT(*) FROM Classes WHERE ClassName = @Name COLLATE NOCASE AND SchoolId = @SchoolId";
                    var exists = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { new SqliteParameter("@Name", val), new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);
                    if (exists == 0)
                    {
                        var insertSql = "INSERT INTO Classes (ClassName, SortOrder, SchoolId) VALUES (@Name, @SortOrder, @SchoolId)";
                        _databaseService.ExecuteNonQuery(insertSql, new[] { 
                            new SqliteParameter("@Name", val), 
                            new SqliteParameter("@SortOrder", currentOrder),
                            new SqliteParameter("@SchoolId", _schoolId) 
                        });
                        count++;
                    }
                    else
                    {
                        // An existing class takes the counted order only when it has none (NULL or
                        // 0). For example, with a maximum of 4 and ["One","Two"], where "One"
                        // exists with order 2, "One" keeps 2 and "Two" is inserted with 6.
                        var updateSql = "UPDATE Classes SET SortOrder = @SortOrder WHERE ClassName = @Name COLLATE NOCASE AND SchoolId = @SchoolId AND (SortOrder IS NULL OR SortOrder = 0)";
                        _databaseService.ExecuteNonQuery(updateSql, new[] {
                            new SqliteParameter("@SortOrder", currentOrder),
                            new SqliteParameter("@Name", val),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                    }
                    currentOrder++;
                }
            }
            return count;
        }

        /// <summary>
        /// Scans this school's rows from the lowest Id up. For each name it strips trailing
        /// punctuation and spaces, collapses inner whitespace, and for years strips a leading Y.
        /// The first row with a given normalized name (ignoring case) within its scope is kept and
        /// rewritten if its text changed; later rows with that name and any whose name normalizes
        /// to empty are deleted.
        /// </summary>
        private void DeduplicateMasterData(string table, string column)
        {
            try
            {
                // For Sections the scope is "Class|Year", so the same section name under different
                // classes or years is kept. Other tables use an empty scope, so every row is
                // compared against every other.
                string selectSql = $"SELECT Id, {column} as Name, {(table == "Sections" ? "COALESCE(ClassName, '') || '|' || COALESCE(AcademicYear, '')" : "''")} as Scope FROM {table} WHERE SchoolId = @SchoolId ORDER BY Id ASC";
                var dbTable = _databaseService.ExecuteQuery(selectSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                
                var seen = new System.Collections.Generic.Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var idsToDelete = new System.Collections.Generic.List<int>();

                foreach (DataRow row in dbTable.Rows)
                {
                    int id = Convert.ToInt32(row["Id"]);
                    string val = row["Name"]?.ToString() ?? "";
                    // For example, row 3 "Term  1." becomes "Term 1" and is renamed. A later row 7
                    // "term 1" gives the same key ignoring case and is deleted.
                    string normalizedVal = Regex.Replace(val.Trim(), @"[.,\-_:;\s]+$", "").Trim();
                    normalizedVal = Regex.Replace(normalizedVal, @"\s+", " ");
                    
                    // Cleanup legacy Y prefix during deduplication for AcademicYears
                    if (table == "AcademicYears" && normalizedVal.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                    {
                        normalizedVal = normalizedVal.Substring(1).Trim();
                    }
                    
                    // A name that normalizes to nothing, such as "..." or a lone "Y" year, marks
                    // the row for deletion.
                    if (string.IsNullOrEmpty(normalizedVal))
                    {
                        idsToDelete.Add(id);
                        continue;
                    }
                    
                    if (seen.TryGetValue(normalizedVal + "|" + row["Scope"], out int existingId))
                    {
                        idsToDelete.Add(id);
                    }
                    else
                    {
                        seen[normalizedVal + "|" + row["Scope"]] = id;
                        if (val != normalizedVal)
                        {
                            string updateSql = $"UPDATE {table} SET {column} = @Name WHERE Id = @Id";
                            _databaseService.ExecuteNonQuery(updateSql, new[] { 
                                new SqliteParameter("@Name", normalizedVal), 
                                new SqliteParameter("@Id", id) 
                            });
                        }
                    }
                }
                
                // Rows are deleted only after the scan, so the loop always works on the rows it
                // read at the start.
                foreach (var id in idsToDelete)
                {
                    string deleteSql = $"DELETE FROM {table} WHERE Id = @Id";
                    _databaseService.ExecuteNonQuery(deleteSql, new[] { new SqliteParameter("@Id", id) });
                }
            }
            catch (Exception ex)
            {
                // A failure is logged and not rethrown, so LoadMasterData still goes on to display
                // the rows as they are.
                Log.Warning(ex, "[DropdownSettings] Failed to deduplicate {Table}", table);
            }
        }

        private void LoadMasterData(ObservableCollection<AcademicItem> collection, string table, string column, string examInfoColumn)
        {
            try
            {
                // Cleanup duplicates before loading
                DeduplicateMasterData(table, column);

                // Sync from ExamInfo if empty and has a corresponding column
                if (table == "MasterExamNames" || table == "AcademicYears" || table == "Classes" || table == "Subjects")
                {
                    string countSql = $"SELECT COUNT(*) FROM {table} WHERE SchoolId = @SchoolId";
                    var count = Convert.ToInt32(_databaseService.ExecuteScalar(countSql, new[] { new SqliteParameter("@SchoolId", _schoolId) }) ?? 0);
                    if (count == 0)
                    {
                        string examInfoSql = $"SELECT DISTINCT {examInfoColumn} FROM ExamInfo WHERE SchoolId = @SchoolId AND {examInfoColumn} IS NOT NULL AND {examInfoColumn} != ''";
                        var dbTable = _databaseService.ExecuteQuery(examInfoSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                        foreach (DataRow row in dbTable.Rows)
                        {
                            string val = row[0]?.ToString() ?? "";
                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                // Seeded values lose their trailing punctuation, such as "Term 1."
                                // becoming "Term 1". A Y prefix on seeded years is left in place
                                // and is only hidden when displayed.
                                string trimmedVal = Regex.Replace(val.Trim(), @"[.,\-_:;\s]+$", "").Trim();
                                if (!string.IsNullOrWhiteSpace(trimmedVal))
                                {
                                    string insertSql = $"INSERT OR IGNORE INTO {table} ({column}, SchoolId) VALUES (@Name, @SchoolId)";
                                    _databaseService.ExecuteNonQuery(insertSql, new[] { new SqliteParameter("@Name", trimmedVal), new SqliteParameter("@SchoolId", _schoolId) });
                                }
                            }
                        }
                    }
                }

                if (table == "Classes")
                {
                    // A NULL SortOrder is read as 0, so classes without an order come first,
                    // sorted by name.
                    string fetchSql = $"SELECT Id, ClassName as Name, COALESCE(SortOrder, 0) as SortOrder FROM Classes WHERE SchoolId = @SchoolId ORDER BY SortOrder ASC, ClassName COLLATE NOCASE ASC";
                    var dbTable = _databaseService.ExecuteQuery(fetchSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    collection.Clear();
                    int sl = 1;
                    foreach (DataRow row in dbTable.Rows)
                    {
                        collection.Add(new AcademicItem
                        {
                            Sl = sl++,
                            Id = Convert.ToInt32(row["Id"]),
                            Name = row["Name"]?.ToString() ?? string.Empty,
                            SortOrder = Convert.ToInt32(row["SortOrder"] == DBNull.Value ? 0 : row["SortOrder"])
                        });
                    }

                    // Keeps the sync modal's class options in step with every class add, edit,
                    // delete or sync.
                    RefreshModalClasses();
                }
                else if (table == "Sections")
                {
                    // Sections are grouped by class and then by name. NULL class or year values
                    // become empty strings for display.
                    string fetchSql = $"SELECT Id, SectionName as Name, COALESCE(ClassName, '') as ClassName, COALESCE(AcademicYear, '') as AcademicYear FROM Sections WHERE SchoolId = @SchoolId ORDER BY ClassName COLLATE NOCASE, SectionName COLLATE NOCASE";
                    var dbTable = _databaseService.ExecuteQuery(fetchSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    collection.Clear();
                    int sl = 1;
                    foreach (DataRow row in dbTable.Rows)
                    {
                        collection.Add(new AcademicItem
                        {
                            Sl = sl++,
                            Id = Convert.ToInt32(row["Id"]),
                            Name = row["Name"]?.ToString() ?? string.Empty,
                            ClassName = row["ClassName"]?.ToString() ?? string.Empty,
                            AcademicYear = row["AcademicYear"]?.ToString() ?? string.Empty
                        });
                    }
                }
                else 
                {
                    string fetchSql = $"SELECT Id, {column} as Name FROM {table} WHERE SchoolId = @SchoolId ORDER BY {column} COLLATE NOCASE";
                    var dbTable = _databaseService.ExecuteQuery(fetchSql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    collection.Clear();
                    int sl = 1;
                    foreach (DataRow row in dbTable.Rows)
                    {
                        string val = row["Name"]?.ToString() ?? string.Empty;
                        // Stored years that still begin with Y are displayed without it. The row
                        // itself is left as it is.
                        if (table == "AcademicYears")
                        {
                            if (val.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) val = val.Substring(1).Trim();
                        }
                        
                        collection.Add(new AcademicItem
                        {
                            Sl = sl++,
                            Id = Convert.ToInt32(row["Id"]),
                            Name = val
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Returns true only when a new row was inserted, and callers clear their input and reload
        /// only then. Every false return has already shown a warning or the error handler.
        /// </summary>
        private bool SaveMasterData(string val, string table, string column)
        {
            if (string.IsNullOrWhiteSpace(val))
            {
                Alert.Warning("Please enter a name.", "Warning");
                return false;
            }

            // Robust normalization: trim trailing punctuation and spaces (using regex)
            string normalized = Regex.Replace(val.Trim(), @"[.,\-_:;\s]+$", "").Trim();
            // And collapse multiple spaces inside
            normalized = Regex.Replace(normalized, @"\s+", " ");
            
            // Strip 'Y' prefix for AcademicYears
            if (table == "AcademicYears" && normalized.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring(1).Trim();
            }

            if (string.IsNullOrWhiteSpace(normalized))
            {
                Alert.Warning("Please enter a valid name.", "Warning");
                return false;
            }

            try
            {
                // Check for case-insensitive duplicates OR matching normalized versions stored in DB
                string checkSql = $"SELECT COUNT(*) FROM {table} WHERE ({column} = @Name COLLATE NOCASE OR TRIM(RTRIM({column}, '. ,-_:;')) = @Name COLLATE NOCASE) AND SchoolId = @SchoolId";
                var count = Convert.ToInt32(_databaseService.ExecuteScalar(checkSql, new[] { new SqliteParameter("@Name", normalized), new SqliteParameter("@SchoolId", _schoolId) }));
                if (count > 0)
                {
                    Alert.Warning($"'{normalized}' already exists.", "Warning");
                    return false;
                }

                string sql = $"INSERT INTO {table} ({column}, SchoolId) VALUES (@Name, @SchoolId)";
                _databaseService.ExecuteNonQuery(sql, new[] { new SqliteParameter("@Name", normalized), new SqliteParameter("@SchoolId", _schoolId) });
                Alert.Success("Saved successfully.", "Success");
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                return false;
            }
        }

        /// <summary>
        /// No normalization or duplicate check is done on the new name, so a rename that collides
        /// with another row is folded in by DeduplicateMasterData when the reload runs.
        /// </summary>
        private void RenameMasterData(AcademicItem item, string table, string column, string examInfoColumn, Action reload)
        {
            if (item == null) return;
            var oldName = item.Name;
            var newNameStr = Microsoft.VisualBasic.Interaction.InputBox($"Rename '{oldName}' to:", "Rename Item", oldName);
            // Cancelling, entering blank text or keeping the exact same text returns without
            // writing. A change only in case counts as a rename.
            if (string.IsNullOrWhiteSpace(newNameStr) || newNameStr.Trim() == oldName) return;

            var newName = newNameStr.Trim();
            try
            {
                var sql = $"UPDATE {table} SET {column} = @Name WHERE Id = @Id";
                _databaseService.ExecuteNonQuery(sql, new[] { 
                    new SqliteParameter("@Name", newName), 
                    new SqliteParameter("@Id", item.Id) 
                });

                // Callers pass an empty column to skip the ExamInfo update. The cascade matches
                // the old name exactly and is limited to this school.
                if (!string.IsNullOrEmpty(examInfoColumn))
                {
                    var cascadeSql = $"UPDATE ExamInfo SET {examInfoColumn} = @NewName WHERE {examInfoColumn} = @OldName AND SchoolId = @SchoolId";
                    _databaseService.ExecuteNonQuery(cascadeSql, new[] { 
                        new SqliteParameter("@NewName", newName), 
                        new SqliteParameter("@OldName", oldName),
                        new SqliteParameter("@SchoolId", _schoolId)
                    });
                }

                // The reload runs after both updates, so the list shows the new name.
                reload();
                Alert.Success("Renamed successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        /// <summary>
        /// Deletes one row by Id after a Yes/No confirmation. Rows in other tables that use the
        /// name are left as they are.
        /// </summary>
        private void DeleteMasterData(AcademicItem item, string table, Action reload)
        {
            if (item == null) return;
            var result = MessageBox.Show($"Are you sure you want to delete '{item.Name}'?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    var sql = $"DELETE FROM {table} WHERE Id = @Id";
                    _databaseService.ExecuteNonQuery(sql, new[] { new SqliteParameter("@Id", item.Id) });
                    reload();
                    Alert.Success("Deleted successfully.", "Success");
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        [RelayCommand]
        private void DeleteAllMasterData()
        {
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }
            // The five tables are cleared one after another. If a delete throws, the later deletes
            // and the reload are skipped and the error goes to ExceptionHandler.
            var result = MessageBox.Show("Are you sure you want to delete ALL master dropdown data (Years, Exams, Classes, Sections, Subjects) for this school?\n\nThis cannot be undone.", "Confirm Delete All Master Data", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    _databaseService.ExecuteNonQuery("DELETE FROM AcademicYears WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    _databaseService.ExecuteNonQuery("DELETE FROM MasterExamNames WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    _databaseService.ExecuteNonQuery("DELETE FROM Classes WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    _databaseService.ExecuteNonQuery("DELETE FROM Sections WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    _databaseService.ExecuteNonQuery("DELETE FROM Subjects WHERE SchoolId = @SchoolId", new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    
                    // Reloading after the deletes also seeds years, exam names, classes and
                    // subjects from ExamInfo again, since their tables are now empty.
                    LoadAllData();
                    Alert.Success("All master dropdown data deleted successfully.", "Success");
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        private void DeleteAllItems(string table, string displayName, Action reload)
        {
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }
            // displayName appears only in the dialog and the alert text. The table name decides
            // what is deleted.
            var result = MessageBox.Show($"Are you sure you want to delete ALL {displayName} for this school?\n\nThis cannot be undone.", $"Confirm Delete All {displayName}", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    var sql = $"DELETE FROM {table} WHERE SchoolId = @SchoolId";
                    _databaseService.ExecuteNonQuery(sql, new[] { new SqliteParameter("@SchoolId", _schoolId) });
                    // As with the full delete, the reload may seed the emptied table again from
                    // this school's ExamInfo values.
                    reload();
                    Alert.Success($"All {displayName} deleted successfully.", "Success");
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }
    }
}
