/*
 * Runs the student-sync dialog and the add/edit student form for the student list. Opening the
 * dialog asks the server for year, class and section options. If the call fails or returns no real
 * years or classes, those lists are read from local tables. Section details go into
 * _cachedServerSections, which RefreshModalSections filters by the chosen class and year.
 * Confirming the dialog closes it and hands the three selections to SyncInternalAsync. The student
 * form fills its dropdowns from local tables, checks the input, then inserts or updates a
 * SubscriptionStudents row for the current school and reloads the list and the filter dropdowns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalStudentListViewModel : ObservableObject
    {
        /// <summary>
        /// Loads the sync options and opens the dialog at the end of the try block, so any
        /// exception that escapes leaves the dialog closed. IsSyncing and SyncStatus are reset in
        /// finally on every path after the school check.
        /// </summary>
        [RelayCommand]
        public async Task OpenSyncModalAsync()
        {
            EnsureSchoolId();
            // EnsureSchoolId runs first so _schoolId is current; without a positive id nothing is
            // loaded and the busy state is never set.
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in before syncing.", "Warning");
                return;
            }

            IsSyncing = true;
            SyncStatus = "Loading server options for sync...";

            try
            {
                // 1. Try fetching fresh dropdown options from server via getOmrDropdownMaster
                string url = $"{GetBaseUrl()}/api/v2/getOmrDropdownMaster";
                var payload = new
                {
                    schoolId = _schoolId.ToString(),
                    appSecret = GetAppSecret(),
                    academicYear = "ALL"
                };

                // Becomes true only when the body parses as a JSON object whose success value is
                // 1; the fallback steps below read it.
                bool loadedFromServer = false;
                try
                {
                    string responseJson = await _apiService.PostAsync(url, payload, useCache: false);
                    // The body is parsed only if it starts with "{" after leading whitespace, so
                    // an empty or non-JSON body is skipped without throwing and loadedFromServer
                    // stays false.
                    if (!string.IsNullOrWhiteSpace(responseJson) && responseJson.TrimStart().StartsWith("{"))
                    {
                        var response = JObject.Parse(responseJson);
                        // A missing success field casts to null, which is not 1, so the whole
                        // server block is skipped.
                        if ((int?)response["success"] == 1)
                        {
                            loadedFromServer = true;
                            // The cache is cleared only after a successful response, so if the
                            // call fails, entries from an earlier opening stay and are still used
                            // for section filtering.
                            _cachedServerSections.Clear();

                            // Academic Years
                            var modalYears = new List<string> { "All" };
                            if (response["academicYears"] is JArray academicYearsArray)
                            {
                                var distinctYears = new List<string>();
                                foreach (var item in academicYearsArray)
                                {
                                    // A leading "Y" is stripped so "Y2024-25" and "2024-25" become
                                    // one entry; duplicates are compared case-insensitively.
                                    string y = item?.ToString()?.Trim() ?? "";
                                    if (!string.IsNullOrWhiteSpace(y))
                                    {
                                        if (y.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                                            y = y.Substring(1).Trim();
                                        if (!string.IsNullOrWhiteSpace(y) && !distinctYears.Contains(y, StringComparer.OrdinalIgnoreCase))
                                            distinctYears.Add(y);
                                    }
                                }
                                // Years are sorted descending as strings, so "2025-26" comes
                                // before "2024-25" and the newest year sits right after "All".
                                foreach (var y in distinctYears.OrderByDescending(x => x))
                                    modalYears.Add(y);
                            }
                            // If academicYears is missing, this list holds only "All", and that
                            // triggers the local year fallback below.
                            ModalAcademicYears = new ObservableCollection<string>(modalYears);

                            // Classes
                            var modalClasses = new List<string> { "All" };
                            // classDetails is used before the plain classes array. A missing or
                            // non-numeric sortOrder counts as 0, so such classes come before any
                            // with a positive order and are then sorted by name.
                            if (response["classDetails"] is JArray classDetailsArray && classDetailsArray.Count > 0)
                            {
                                var finalClassList = classDetailsArray
                                    .Select(c => new { Name = c?["name"]?.ToString()?.Trim() ?? "", SortOrder = int.TryParse(c?["sortOrder"]?.ToString(), out var s) ? s : 0 })
                                    .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                                    .OrderBy(c => c.SortOrder)
                                    .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase);
                                foreach (var c in finalClassList)
                                {
                                    // Because the list is already sorted, a name seen twice
                                    // (case-insensitive) keeps the position of its lowest sort
                                    // order.
                                    if (!modalClasses.Contains(c.Name, StringComparer.OrdinalIgnoreCase))
                                        modalClasses.Add(c.Name);
                                }
                            }
                            else if (response["classes"] is JArray classesArray)
                            {
                                // Reached only when classDetails is missing or empty; class names
                                // keep the server's order.
                                foreach (var item in classesArray)
                                {
                                    string className = item?.ToString()?.Trim() ?? "";
                                    if (!string.IsNullOrWhiteSpace(className) && !modalClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
                                        modalClasses.Add(className);
                                }
                            }
                            ModalClasses = new ObservableCollection<string>(modalClasses);

                            // Cache the enriched section details for cascading & persisting
                            if (response["sectionDetails"] is JArray sectionDetailsArray && sectionDetailsArray.Count > 0)
                            {
                                // Each detail keeps its class and year so RefreshModalSections can
                                // filter by the user's picks without another server call.
                                foreach (var sd in sectionDetailsArray)
                                {
                                    string sName = sd["sectionName"]?.ToString()?.Trim() ?? "";
                                    string cName = sd["className"]?.ToString()?.Trim() ?? "";
                                    string aYear = sd["academicYear"]?.ToString()?.Trim() ?? "";
                                    // The year is stripped the same way as the year list, so a
                                    // detail marked "Y2024" matches a selected "2024".
                                    if (aYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                                        aYear = aYear.Substring(1).Trim();
                                    // Entries with an empty class or year are still cached; the
                                    // section filter treats them as matching any class or any
                                    // year.
                                    if (!string.IsNullOrWhiteSpace(sName))
                                        _cachedServerSections.Add(new ServerSectionDetail { SectionName = sName, ClassName = cName, AcademicYear = aYear });
                                }
                            }
                            else if (response["sections"] is JArray sectionsArray)
                            {
                                // Bare section names carry no class or year, so they pass every
                                // filter in RefreshModalSections.
                                foreach (var item in sectionsArray)
                                {
                                    string sectionName = item?.ToString()?.Trim() ?? "";
                                    if (!string.IsNullOrWhiteSpace(sectionName))
                                        _cachedServerSections.Add(new ServerSectionDetail { SectionName = sectionName });
                                }
                            }
                        }
                    }
                }
                catch (Exception apiEx)
                {
                    // A failed request or parse is only logged; control goes on to the local
                    // fallback instead of aborting the dialog.
                    Log.Warning(apiEx, "[StudentList] Failed to fetch server dropdowns for sync modal, falling back to local");
                }

                // 2. If server data was empty or not available, fall back to local database
                if (!loadedFromServer || ModalAcademicYears.Count <= 1)
                {
                    // Runs when the server was not used or gave no year besides "All". For
                    // example, a success response with an empty academicYears array leaves a count
                    // of 1, so local years replace it.
                    var modalYears = new List<string> { "All" };
                    try
                    {
                        // Rows with SchoolId 0 are included along with the school's own. SQL sorts
                        // the raw names before the "Y" is stripped, so the order follows the
                        // stored values.
                        string yQuery = "SELECT DISTINCT YearName FROM AcademicYears WHERE (SchoolId = @Id OR SchoolId = 0) AND YearName IS NOT NULL AND YearName != '' ORDER BY YearName DESC";
                        var dtY = _databaseService.ExecuteQuery(yQuery, new List<SqliteParameter> { new("@Id", _schoolId) });
                        foreach (DataRow row in dtY.Rows)
                        {
                            string y = row[0]?.ToString()?.Trim() ?? "";
                            if (y.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                                y = y.Substring(1).Trim();
                            if (!string.IsNullOrWhiteSpace(y) && !modalYears.Contains(y, StringComparer.OrdinalIgnoreCase))
                                modalYears.Add(y);
                        }
                    }
                    catch (Exception ex) { Log.Warning(ex, "[StudentList] Fallback query for modal years failed"); }
                    // If the query fails, the list is just "All", and the default year below
                    // becomes "All".
                    ModalAcademicYears = new ObservableCollection<string>(modalYears);
                }

                // Checked apart from the years, so server classes can be kept while years come
                // from the local table, or the other way round.
                if (!loadedFromServer || ModalClasses.Count <= 1)
                {
                    var modalClasses = new List<string> { "All" };
                    try
                    {
                        // This query has no DISTINCT; repeats are dropped in the loop by a
                        // case-insensitive check.
                        string cQuery = "SELECT ClassName FROM Classes WHERE (SchoolId = @Id OR SchoolId = 0) AND ClassName IS NOT NULL AND ClassName != '' ORDER BY SortOrder ASC, ClassName ASC";
                        var dtC = _databaseService.ExecuteQuery(cQuery, new List<SqliteParameter> { new("@Id", _schoolId) });
                        foreach (DataRow row in dtC.Rows)
                        {
                            string c = row[0]?.ToString()?.Trim() ?? "";
                            if (!string.IsNullOrWhiteSpace(c) && !modalClasses.Contains(c, StringComparer.OrdinalIgnoreCase))
                                modalClasses.Add(c);
                        }
                    }
                    catch (Exception ex) { Log.Warning(ex, "[StudentList] Fallback query for modal classes failed"); }
                    ModalClasses = new ObservableCollection<string>(modalClasses);
                }

                // 3. Set default selections and populate initial cascading sections list
                SelectedModalYear = ModalAcademicYears.Count > 1 ? ModalAcademicYears[1] : "All"; // Default to first year
                SelectedModalClass = "All";
                // The sections are rebuilt before the section is forced back to "All", so an older
                // section choice does not carry over.
                RefreshModalSections();
                SelectedModalSection = "All";

                // 4. Show modal
                IsSyncModalOpen = true;
            }
            catch (Exception ex)
            {
                // Handles failures outside the inner server try, such as a bad local DB result;
                // the dialog does not open.
                ExceptionHandler.Handle(ex);
                Alert.Error("Error loading sync options: " + ex.Message, "Error");
            }
            finally
            {
                IsSyncing = false;
                SyncStatus = string.Empty;
            }
        }

        [RelayCommand]
        public void CloseSyncModal()
        {
            IsSyncModalOpen = false;
        }

        [RelayCommand]
        public async Task ExecuteSyncModalAsync()
        {
            // The dialog is closed first, and the current selections are passed by value, so later
            // changes to them do not affect this sync.
            IsSyncModalOpen = false;
            await SyncInternalAsync(SelectedModalYear, SelectedModalClass, SelectedModalSection);
        }

        /// <summary>
        /// Rebuilds only the section list; years and classes are not reloaded.
        /// </summary>
        private void RefreshModalCascading()
        {
            RefreshModalSections();
        }

        /// <summary>
        /// Builds the section list from the cached server details filtered by class and year. It
        /// falls back to a local query when no name passes the filter, then drops a selected
        /// section that is no longer listed.
        /// </summary>
        private void RefreshModalSections()
        {
            var modalSections = new List<string> { "All" };

            // Filter cached server section details by the currently selected class and year
            var filtered = _cachedServerSections.AsEnumerable();

            // An empty value or "All" means no class filter.
            if (!string.IsNullOrEmpty(SelectedModalClass) && SelectedModalClass != "All")
            {
                // For example, with class "5" selected, details for "5" and details with no class
                // pass, and details for "6" are dropped.
                filtered = filtered.Where(s =>
                    string.Equals(s.ClassName, SelectedModalClass, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrEmpty(s.ClassName)); // Also include unlinked sections
            }

            if (!string.IsNullOrEmpty(SelectedModalYear) && SelectedModalYear != "All")
            {
                // The year filter is combined with the class filter, so a detail must pass both; a
                // blank year passes any year.
                filtered = filtered.Where(s =>
                    string.Equals(s.AcademicYear, SelectedModalYear, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrEmpty(s.AcademicYear)); // Also include sections with no year assigned
            }

            // Names are de-duplicated case-insensitively and sorted with the default string
            // comparer.
            foreach (var name in filtered.Select(s => s.SectionName).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s))
                modalSections.Add(name);

            // Fallback: if server cache returned nothing (or cache is empty), query local DB
            if (modalSections.Count == 1)
            {
                // Runs whenever no cached section matched, including when the cache has entries
                // but the filters removed them all.
                try
                {
                    // The query grows step by step with the same rules as the in-memory filter: a
                    // NULL or empty class or year column matches any selection. Empty names are
                    // skipped in the loop, and no ORDER BY is given.
                    string query = "SELECT DISTINCT SectionName FROM Sections WHERE (SchoolId = @Id OR SchoolId = 0)";
                    var parameters = new List<SqliteParameter> { new("@Id", _schoolId) };

                    if (!string.IsNullOrEmpty(SelectedModalClass) && SelectedModalClass != "All")
                    {
                        // COLLATE NOCASE makes the class comparison case-insensitive, matching the
                        // in-memory OrdinalIgnoreCase check.
                        query += " AND (ClassName = @Cls COLLATE NOCASE OR ClassName IS NULL OR ClassName = '')";
                        parameters.Add(new("@Cls", SelectedModalClass));
                    }
                    if (!string.IsNullOrEmpty(SelectedModalYear) && SelectedModalYear != "All")
                    {
                        query += " AND (AcademicYear = @Yr COLLATE NOCASE OR AcademicYear IS NULL OR AcademicYear = '')";
                        parameters.Add(new("@Yr", SelectedModalYear));
                    }

                    var dt = _databaseService.ExecuteQuery(query, parameters);
                    foreach (DataRow row in dt.Rows)
                    {
                        var sec = row[0]?.ToString()?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(sec) && !modalSections.Contains(sec, StringComparer.OrdinalIgnoreCase))
                            modalSections.Add(sec);
                    }
                }
                catch (Exception ex)
                {
                    // A failed query is only logged, so the list stays "All" alone.
                    Log.Warning(ex, "[StudentList] Fallback query for modal sections failed");
                }
            }

            // The Contains check below uses the collection's default, case-sensitive equality, so
            // a selection that differs only in case is reset to "All".
            ModalSections = new ObservableCollection<string>(modalSections);
            if (string.IsNullOrEmpty(SelectedModalSection) || !ModalSections.Contains(SelectedModalSection))
                SelectedModalSection = "All";
        }

        /// <summary>
        /// Skips the dialog and syncs with "All" for year, class and section.
        /// </summary>
        [RelayCommand]
        public async Task SyncAllStudentsAsync()
        {
            // Sync 'All' students direct shortcut
            await SyncInternalAsync("All", "All", "All");
        }

        /// <summary>
        /// Only opens the dialog; the sync itself starts from ExecuteSyncModalAsync.
        /// </summary>
        [RelayCommand]
        private async Task SyncStudentsAsync()
        {
            // Delegate to open modal
            await OpenSyncModalAsync();
        }



        [RelayCommand]
        public void OpenAddStudentModal()
        {
            // Edit mode off and a database id of 0 make SaveStudentAsync take the insert path.
            IsEditMode = false;
            EditingStudentDbId = 0;
            InputStudentId = string.Empty;
            InputRollNo = string.Empty;
            InputStudentName = string.Empty;

            // Pre-select current filters if they exist
            InputAcademicYear = !string.IsNullOrEmpty(SelectedFilterYear) && SelectedFilterYear != "All"
                ? SelectedFilterYear
                : FilterAcademicYears.FirstOrDefault(y => y != "All") ?? DateTime.Now.Year.ToString();

            // Year and class default to the active filter value, or else the first non-"All"
            // filter entry. The year then falls back to the current calendar year as text, and the
            // class to an empty string.
            InputClassName = !string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All"
                ? SelectedFilterClass
                : FilterClasses.FirstOrDefault(c => c != "All") ?? "";

            // The section has no list fallback; it stays empty unless a section filter is active.
            InputSectionName = !string.IsNullOrEmpty(SelectedFilterSection) && SelectedFilterSection != "All"
                ? SelectedFilterSection
                : "";

            InputMobileNo = string.Empty;

            // Cascading dropdowns under edit/add student form
            PopulateFormDropdowns();

            // PopulateFormDropdowns ran just before this and filtered sections by InputClassName,
            // which is why the inputs are set before that call.
            IsAddEditModalOpen = true;
        }

        [RelayCommand]
        public void OpenEditStudentModal(StudentItem? item)
        {
            if (item == null)
                return;
            IsEditMode = true;
            // The database Id is the key for the later UPDATE; StudentId is shown but not part of
            // the update.
            EditingStudentDbId = item.Id;
            InputStudentId = item.StudentId;
            InputRollNo = item.RollNo;
            InputStudentName = item.StudentName;
            InputAcademicYear = item.AcademicYear;
            InputClassName = item.ClassName;
            InputSectionName = item.SectionName;
            InputMobileNo = item.MobileNo;

            // Cascading dropdowns under edit/add student form
            PopulateFormDropdowns();

            IsAddEditModalOpen = true;
        }

        [RelayCommand]
        public void CloseAddEditModal()
        {
            IsAddEditModalOpen = false;
        }

        [RelayCommand]
        public async Task SaveStudentAsync()
        {
            // Checks the school id before validation, so nothing is saved without a positive id.
            EnsureSchoolId();
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }

            // Inputs are trimmed and null becomes an empty string, so whitespace-only values fail
            // the required checks below.
            string stdId = InputStudentId?.Trim() ?? "";
            string stdName = InputStudentName?.Trim() ?? "";
            string rollNo = InputRollNo?.Trim() ?? "";
            string acYear = InputAcademicYear?.Trim() ?? "";
            // A leading "Y" is removed, so "Y2024" is saved as "2024", the same form the year
            // dropdowns use.
            if (acYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                acYear = acYear.Substring(1).Trim();
            string cls = InputClassName?.Trim() ?? "";
            string sec = InputSectionName?.Trim() ?? "";
            string mob = InputMobileNo?.Trim() ?? "";

            // Student ID, name, year and class are required; roll number, section and mobile may
            // be saved empty.
            if (string.IsNullOrWhiteSpace(stdId))
            {
                Alert.Warning("Student ID is required.", "Warning");
                return;
            }
            if (string.IsNullOrWhiteSpace(stdName))
            {
                Alert.Warning("Student Name is required.", "Warning");
                return;
            }
            if (string.IsNullOrWhiteSpace(acYear))
            {
                Alert.Warning("Academic Year is required.", "Warning");
                return;
            }
            if (string.IsNullOrWhiteSpace(cls))
            {
                Alert.Warning("Class Name is required.", "Warning");
                return;
            }

            try
            {
                // The update matches both Id and SchoolId, and StudentId is not in the SET list,
                // so an edit cannot change the student ID and needs no duplicate check.
                if (IsEditMode)
                {
                    string updateQuery = @"
                        UPDATE SubscriptionStudents 
                        SET RollNo = @Roll, StudentName = @Name, AcademicYear = @Year, 
                            ClassName = @Class, SectionName = @Sec, MobileNo = @Mob
                        WHERE Id = @Id AND SchoolId = @SchoolId";

                    var parameters = new List<SqliteParameter>
                    {
                        new("@Roll", rollNo),
                        new("@Name", stdName),
                        new("@Year", acYear),
                        new("@Class", cls),
                        new("@Sec", sec),
                        new("@Mob", mob),
                        new("@Id", EditingStudentDbId),
                        new("@SchoolId", _schoolId)
                    };

                    _databaseService.ExecuteNonQuery(updateQuery, parameters);
                    // Called after the write with the same normalized year, class and section that
                    // were stored.
                    EnsureMasterDropdownsForStudent(acYear, cls, sec);
                    Alert.Success("Student updated successfully.", "Success");
                }
                else
                {
                    // Check if Student ID exists
                    string checkQuery = "SELECT COUNT(*) FROM SubscriptionStudents WHERE StudentId = @SId AND SchoolId = @SchoolId";
                    // The duplicate check is limited to the current school; a null scalar counts
                    // as 0.
                    object? count = _databaseService.ExecuteScalar(checkQuery, new List<SqliteParameter> { new("@SId", stdId), new("@SchoolId", _schoolId) });
                    // Any count above zero stops the insert before anything is written, and the
                    // form stays open.
                    if (Convert.ToInt32(count ?? 0) > 0)
                    {
                        Alert.Warning($"A student with ID '{stdId}' already exists. Please use a unique Student ID.", "Warning");
                        return;
                    }

                    string insertQuery = @"
                        INSERT INTO SubscriptionStudents 
                            (StudentId, RollNo, StudentName, AcademicYear, ClassName, SectionName, MobileNo, SchoolId)
                        VALUES 
                            (@SId, @Roll, @Name, @Year, @Class, @Sec, @Mob, @SchoolId)";

                    var parameters = new List<SqliteParameter>
                    {
                        new("@SId", stdId),
                        new("@Roll", rollNo),
                        new("@Name", stdName),
                        new("@Year", acYear),
                        new("@Class", cls),
                        new("@Sec", sec),
                        new("@Mob", mob),
                        new("@SchoolId", _schoolId)
                    };

                    _databaseService.ExecuteNonQuery(insertQuery, parameters);
                    EnsureMasterDropdownsForStudent(acYear, cls, sec);
                    Alert.Success("Student added successfully.", "Success");
                }

                // The form closes only after a successful save; after a validation warning or an
                // exception it stays open with the user's input.
                IsAddEditModalOpen = false;

                // Reload local list
                LoadLocalStudents();

                // Refresh all relational dropdowns globally
                await LoadFilterDropdownsAsync();
            }
            catch (Exception ex)
            {
                // Database errors during save are reported through ExceptionHandler and an alert
                // instead of being rethrown.
                ExceptionHandler.Handle(ex);
                Alert.Error("Error saving student: " + ex.Message, "Error");
            }
        }

        [RelayCommand]
        public void DeleteStudent(StudentItem? item)
        {
            if (item == null)
                return;
            EnsureSchoolId();
            if (_schoolId <= 0)
                return;

            var result = System.Windows.MessageBox.Show($"Are you sure you want to delete student '{item.StudentName}' (ID: {item.StudentId})?", "Confirm Delete",
                            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning);
            if (result != System.Windows.MessageBoxResult.Yes)
                return;
            try
            {
                // The row is deleted by database Id and limited to the current school, matching
                // the update path.
                _databaseService.ExecuteNonQuery("DELETE FROM SubscriptionStudents WHERE Id = @Id AND SchoolId = @SchoolId", new List<SqliteParameter>
                {
                    new("@Id", item.Id),
                    new("@SchoolId", _schoolId)
                });
                // The list is reloaded, but the filter dropdowns are not reloaded as they are
                // after a save.
                LoadLocalStudents();
                Alert.Success("Student deleted successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                Alert.Error("Error deleting student: " + ex.Message, "Error");
            }
        }



        /// <summary>
        /// Fills the form's year, class and section lists from local tables only. Unlike the dialog
        /// lists they have no "All" entry. If a query throws, the error is logged, and lists
        /// assigned before the failure keep their new values.
        /// </summary>
        private void PopulateFormDropdowns()
        {
            try
            {
                EnsureSchoolId();
                // 1. Academic Years
                var fYears = new List<string>();
                // Rows with SchoolId 0 are merged with the school's own. SQL sorts the raw values
                // before the "Y" is stripped in the loop.
                string yearQuery = @"SELECT DISTINCT YearName FROM AcademicYears 
                      WHERE (SchoolId = @Id OR SchoolId = 0) AND YearName IS NOT NULL AND YearName != '' 
                      ORDER BY YearName DESC";
                var dtY = _databaseService.ExecuteQuery(yearQuery, new List<SqliteParameter> { new("@Id", _schoolId) });
                foreach (DataRow row in dtY.Rows)
                {
                    string? y = row[0]?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(y))
                    {
                        if (y.StartsWith("Y", StringComparison.OrdinalIgnoreCase))
                            y = y.Substring(1).Trim();
                        // Stripping can make two rows equal, such as "Y2024" and "2024"; the
                        // case-insensitive check keeps only the first.
                        if (!string.IsNullOrEmpty(y) && !fYears.Contains(y, StringComparer.OrdinalIgnoreCase))
                            fYears.Add(y);
                    }
                }
                FormAcademicYears = new ObservableCollection<string>(fYears);

                // 2. Classes
                var fClasses = new List<string>();
                // Classes are ordered by SortOrder and then by name without regard to case, the
                // same order the dialog's local fallback uses.
                string classQuery = @"SELECT DISTINCT ClassName FROM Classes 
                      WHERE (SchoolId = @Id OR SchoolId = 0) AND ClassName IS NOT NULL AND ClassName != '' 
                      ORDER BY SortOrder ASC, ClassName COLLATE NOCASE";
                var dtC = _databaseService.ExecuteQuery(classQuery, new List<SqliteParameter> { new("@Id", _schoolId) });
                foreach (DataRow row in dtC.Rows)
                {
                    string? c = row[0]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(c) && !fClasses.Contains(c, StringComparer.OrdinalIgnoreCase))
                        fClasses.Add(c);
                }
                FormClasses = new ObservableCollection<string>(fClasses);

                // 3. Sections (Initialize with current selected class)
                UpdateFormSections(InputClassName);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[StudentList] Failed to populate form dropdowns");
            }
        }

        /// <summary>
        /// With no class, every section for the school is listed. With a class, only sections for
        /// that class or with no class are listed, sorted by name without regard to case.
        /// </summary>
        private void UpdateFormSections(string? className)
        {
            try
            {
                EnsureSchoolId();
                var fSec = new List<string>();
                string sectionQuery = @"SELECT DISTINCT SectionName FROM Sections 
                                 WHERE (SchoolId = @Id OR SchoolId = 0) AND SectionName IS NOT NULL AND SectionName != ''";
                var parameters = new List<SqliteParameter> { new("@Id", _schoolId) };

                // An empty or null class adds no filter, which differs from the dialog, where only
                // "All" or empty means no filter.
                if (!string.IsNullOrEmpty(className))
                {
                    sectionQuery += " AND (ClassName = @Class COLLATE NOCASE OR ClassName IS NULL OR ClassName = '')";
                    parameters.Add(new("@Class", className));
                }
                sectionQuery += " ORDER BY SectionName COLLATE NOCASE";

                var dtS = _databaseService.ExecuteQuery(sectionQuery, parameters);
                foreach (DataRow row in dtS.Rows)
                {
                    string? s = row[0]?.ToString()?.Trim();
                    // Repeats that differ only in case are dropped, keeping the first in sorted
                    // order.
                    if (!string.IsNullOrEmpty(s) && !fSec.Contains(s, StringComparer.OrdinalIgnoreCase))
                        fSec.Add(s);
                }
                FormSections = new ObservableCollection<string>(fSec);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[StudentList] Failed to update form sections");
            }
        }
    }
}
