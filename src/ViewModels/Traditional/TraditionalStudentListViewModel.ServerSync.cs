/*
 * Pulls a school's student roster from the server into the local SQLite SubscriptionStudents
 * table, and rewrites student names and roll numbers on saved exam results from that roster.
 * SyncInternalAsync posts the school id, app secret and optional year, class and section filters,
 * removes local students in the same filter scope that the server did not return, then updates or
 * inserts each returned student and reloads the list and dropdowns. The exam-name flow runs in
 * order: OpenUpdateExamNamesModalAsync loads exams into _allSchoolExamsForUpdate,
 * FilterExamsForNameUpdate narrows them into the picker, and ExecuteUpdateExamNamesAsync matches
 * each StudentResult row to a roster student by normalized id, then by roll. Both long operations
 * drive IsSyncing and SyncStatus and reset them in finally blocks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Config;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TORLANIX.ViewModels.Traditional;

public partial class TraditionalStudentListViewModel : ObservableObject
{
    /// <summary>
    /// Null, blank or "All" arguments mean no filter for that level; the same three filters are
    /// sent to the server and reused to scope the local deletion query.
    /// </summary>
    private async Task SyncInternalAsync(string targetYear = null, string targetClass = null, string targetSection = null)
    {
        // A second call while a sync is in progress returns at once, so two syncs never write the
        // table together.
        if (IsSyncing) return;
        // A non-positive _schoolId after EnsureSchoolId is treated as no logged-in school, and
        // nothing is sent.
        EnsureSchoolId();
        if (_schoolId <= 0)
        {
            Alert.Warning("Please ensure a valid school is logged in before syncing.");
            return;
        }

        IsSyncing = true;
        SyncStatus = "Connecting to server to sync student list...";

        try
        {
            var baseUrl = GetBaseUrl();
            var url = baseUrl + "/api/v2/getOmrStudentList";
            // Blank or "All" becomes an empty string, which means no filter both in the request
            // body and in the local queries; for example " 2024 " becomes "2024".
            var yearFilter = string.IsNullOrWhiteSpace(targetYear) || targetYear == "All" ? "" : targetYear.Trim();
            var classFilter = string.IsNullOrWhiteSpace(targetClass) || targetClass == "All" ? "" : targetClass.Trim();
            var secFilter = string.IsNullOrWhiteSpace(targetSection) || targetSection == "All" ? "" : targetSection.Trim();

            object body = new
            {
                schoolId = _schoolId.ToString(),
                appSecret = GetAppSecret(),
                academicYear = yearFilter,
                className = classFilter,
                sectionName = secFilter
            };

            SyncStatus = "Fetching students from server...";
            var response = await _apiService.PostAsync(url, body, false);

            // Only a body that starts with "{" is parsed, so an empty reply or an HTML error page
            // gives a warning instead of a parse exception.
            if (string.IsNullOrWhiteSpace(response) || !response.TrimStart().StartsWith("{"))
            {
                Log.Warning("[StudentList] Non-JSON response received from {Url}: {Response}", url, response);
                // Long bodies are cut for the alert: a 500-character reply shows its first 120
                // characters plus "...", and a null reply shows "Empty response".
                var excerpt = string.IsNullOrWhiteSpace(response) || response.Length <= 120 ? (response ?? "Empty response") : response.Substring(0, 120) + "...";
                Alert.Warning($"Unable to connect or invalid response from server.\nEndpoint: {url}\nResponse: {excerpt}");
                return;
            }

            var result = JObject.Parse(response);
            // A missing "success" key casts to null, which is not 1, so it is handled as a failed
            // call.
            if ((int?)result["success"] != 1)
            {
                Alert.Warning(result["message"]?.ToString() ?? "Server returned unsuccessful status.");
                return;
            }

            // The cast yields null when "students" is absent or is not an array; the null case is
            // handled after the dropdown adjustment.
            var studentsArr = result["students"] as JArray;

            SyncStatus = "Auto-adjusting dropdown settings...";
            // Runs before the empty check, so dropdown settings are adjusted even when the server
            // returns no students.
            await AutoAdjustDropdownSettingsAsync(yearFilter, classFilter, secFilter, studentsArr);

            // Returning here skips the deletion phase, so an empty server list never clears local
            // students.
            if (studentsArr == null || studentsArr.Count == 0)
            {
                var noMsg = string.IsNullOrEmpty(yearFilter) && string.IsNullOrEmpty(classFilter) && string.IsNullOrEmpty(secFilter)
                    ? "No students found on server for this school. Dropdown settings auto-adjusted."
                    : $"No students found on server for Year: '{targetYear}', Class: '{targetClass}', Section: '{targetSection}'. Dropdown settings auto-adjusted.";
                Alert.Info(noMsg);
                await LoadFilterDropdownsAsync();
                return;
            }

            // Convert fetched students to HashSet for exact matching
            var fetchedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Entries without a studentId are left out, and ids compare case-insensitively because
            // of the set's comparer.
            foreach (var sItem in studentsArr)
            {
                var sId = sItem["studentId"]?.ToString()?.Trim() ?? "";
                if (!string.IsNullOrEmpty(sId)) fetchedIds.Add(sId);
            }

            // Delete local students in SQLite that are NOT present on the server for this filter
            int removedCount = 0;
            // If the server sent students but none had a usable id, the set is empty and no local
            // row is deleted.
            if (fetchedIds.Count > 0)
            {
                var localQuery = "SELECT Id, StudentId FROM SubscriptionStudents WHERE SchoolId = @SchoolId";
                var localParams = new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) };
                
                if (!string.IsNullOrEmpty(yearFilter) && yearFilter != "All")
                {
                    // Local years may be stored with or without a leading "Y", so both forms are
                    // matched; for example "Y2024" gives normYear "2024" and matches "2024" or
                    // "Y2024".
                    var normYear = yearFilter.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? yearFilter.Substring(1) : yearFilter;
                    localQuery += " AND (AcademicYear = @Y1 OR AcademicYear = @Y2)";
                    localParams.Add(new SqliteParameter("@Y1", normYear));
                    localParams.Add(new SqliteParameter("@Y2", "Y" + normYear));
                }

                if (!string.IsNullOrEmpty(classFilter) && classFilter != "All")
                {
                    // NOCASE makes the class comparison case-insensitive, so a filter "8a" selects
                    // rows stored as "8A".
                    localQuery += " AND ClassName = @Class COLLATE NOCASE";
                    localParams.Add(new SqliteParameter("@Class", classFilter));
                }

                if (!string.IsNullOrEmpty(secFilter) && secFilter != "All")
                {
                    localQuery += " AND SectionName = @Sec COLLATE NOCASE";
                    localParams.Add(new SqliteParameter("@Sec", secFilter));
                }

                var dtLocalStudents = _databaseService.ExecuteQuery(localQuery, localParams);
                // Only rows inside the filter scope are read, so students of other years, classes
                // or sections survive a targeted sync; each row missing from the server set is
                // deleted by its own Id and SchoolId.
                foreach (DataRow lr in dtLocalStudents.Rows)
                {
                    var localStudentIdStr = lr["StudentId"]?.ToString()?.Trim() ?? "";
                    if (!fetchedIds.Contains(localStudentIdStr))
                    {
                        int rowId = Convert.ToInt32(lr["Id"]);
                        _databaseService.ExecuteNonQuery("DELETE FROM SubscriptionStudents WHERE Id = @Id AND SchoolId = @SchoolId",
                            new List<SqliteParameter> { new SqliteParameter("@Id", rowId), new SqliteParameter("@SchoolId", _schoolId) });
                        removedCount++;
                    }
                }
            }

            // The count shown includes any entries that are skipped below for having no studentId.
            SyncStatus = $"Saving {studentsArr.Count} students to local database...";

            int insertedCount = 0;
            int updatedCount = 0;

            foreach (var sItem in studentsArr)
            {
                // Items without an id are skipped; a repeated id in the array updates the row
                // inserted earlier in this loop, so its last entry wins.
                var sId = sItem["studentId"]?.ToString()?.Trim() ?? "";
                if (string.IsNullOrEmpty(sId)) continue;

                var roll = sItem["rollNo"]?.ToString()?.Trim() ?? "";
                var name = sItem["studentName"]?.ToString()?.Trim() ?? "";
                var year = sItem["academicYear"]?.ToString()?.Trim() ?? "";
                // Years are stored without the "Y" prefix, so "Y2024" is saved as "2024".
                if (year.StartsWith("Y", StringComparison.OrdinalIgnoreCase)) year = year.Substring(1).Trim();

                var className = sItem["className"]?.ToString()?.Trim() ?? "";
                var section = sItem["sectionName"]?.ToString()?.Trim() ?? "";
                var mobile = sItem["mobileNo"]?.ToString()?.Trim() ?? "";

                // Whether a row for this StudentId already exists in the school decides between
                // update and insert, which keeps one row per student id.
                var existingResult = _databaseService.ExecuteScalar("SELECT Id FROM SubscriptionStudents WHERE StudentId = @SId AND SchoolId = @SchoolId",
                    new List<SqliteParameter> { new SqliteParameter("@SId", sId), new SqliteParameter("@SchoolId", _schoolId) });

                // Both null and DBNull mean no existing row was found.
                if (existingResult != null && existingResult != DBNull.Value)
                {
                    var localRowId = Convert.ToInt32(existingResult);
                    _databaseService.ExecuteNonQuery(@"
                        UPDATE SubscriptionStudents 
                        SET RollNo = @Roll, StudentName = @Name, AcademicYear = @Year, 
                            ClassName = @Class, SectionName = @Sec, MobileNo = @Mob
                        WHERE Id = @Id AND SchoolId = @SchoolId",
                        new List<SqliteParameter> {
                            new SqliteParameter("@Roll", roll),
                            new SqliteParameter("@Name", name),
                            new SqliteParameter("@Year", year),
                            new SqliteParameter("@Class", className),
                            new SqliteParameter("@Sec", section),
                            new SqliteParameter("@Mob", mobile),
                            new SqliteParameter("@Id", localRowId),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                    updatedCount++;
                }
                else
                {
                    _databaseService.ExecuteNonQuery(@"
                        INSERT INTO SubscriptionStudents 
                            (StudentId, RollNo, StudentName, AcademicYear, ClassName, SectionName, MobileNo, SchoolId)
                        VALUES 
                            (@SId, @Roll, @Name, @Year, @Class, @Sec, @Mob, @SchoolId)",
                        new List<SqliteParameter> {
                            new SqliteParameter("@SId", sId),
                            new SqliteParameter("@Roll", roll),
                            new SqliteParameter("@Name", name),
                            new SqliteParameter("@Year", year),
                            new SqliteParameter("@Class", className),
                            new SqliteParameter("@Sec", section),
                            new SqliteParameter("@Mob", mobile),
                            new SqliteParameter("@SchoolId", _schoolId)
                        });
                    insertedCount++;
                }
            }

            // Ensure local dropdowns and properties match targeted sync parameters
            if (!string.IsNullOrEmpty(yearFilter) && FilterAcademicYears.Contains(yearFilter)) SelectedFilterYear = yearFilter;
            if (!string.IsNullOrEmpty(classFilter) && FilterClasses.Contains(classFilter)) SelectedFilterClass = classFilter;
            if (!string.IsNullOrEmpty(secFilter) && FilterSections.Contains(secFilter)) SelectedFilterSection = secFilter;

            // Local students reload after the filter selections above change, then the dropdowns
            // rebuild from the refreshed table.
            LoadLocalStudents();
            await LoadFilterDropdownsAsync();

            string removedText = removedCount > 0 ? $", Removed: {removedCount}" : "";
            // The removed count appears only when something was deleted; the total is the server
            // array size.
            Alert.Success($"Sync Complete!\nAdded: {insertedCount}, Updated: {updatedCount}{removedText}\nTotal Students: {studentsArr.Count}\nSettings (Years, Classes, Sections, Exams, Subjects) Auto-Adjusted.");
        }
        catch (Exception ex)
        {
            // Any failure during the request, parse or database writes is logged and shown; rows
            // written before the failure stay in place.
            ExceptionHandler.Handle(ex);
            Alert.Error("Error syncing students: " + ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns, so the sync guard is always
            // released.
            IsSyncing = false;
            SyncStatus = string.Empty;
        }
    }

    /// <summary>
    /// Picks the first non-blank source in order: configured LocalServerUrl, the application's
    /// "BaseUrl" property, Session.BaseUrl, then a fixed default; a trailing "/" is trimmed so
    /// appending the API path gives a single slash.
    /// </summary>
    private string GetBaseUrl()
    {
        var raw = _apiSettingsOptions.Value.LocalServerUrl?.Trim() ?? "";
        if (!string.IsNullOrEmpty(raw)) return raw.TrimEnd('/');

        // The application property indexer returns null for an absent key, which the
        // null-conditional chain turns into an empty string.
        var appBase = System.Windows.Application.Current?.Properties["BaseUrl"]?.ToString()?.Trim() ?? "";
        if (!string.IsNullOrEmpty(appBase)) return appBase.TrimEnd('/');

        if (!string.IsNullOrWhiteSpace(Session.BaseUrl)) return Session.BaseUrl.TrimEnd('/');

        // Used only when all three configured sources are blank.
        return "https://omr-server.example";
    }

    /// <summary>
    /// Picks the first non-blank key in order: the application's "MobileAppKey" property,
    /// Session.MobileAppKey, then the configured API secret; an empty string is returned when none
    /// is set.
    /// </summary>
    private string GetAppSecret()
    {
        var id = System.Windows.Application.Current?.Properties["MobileAppKey"]?.ToString()?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(id)) return id;

        if (!string.IsNullOrWhiteSpace(Session.MobileAppKey))
            return Session.MobileAppKey.Trim();

        var secret = _apiSettingsOptions.Value;
        if (!string.IsNullOrWhiteSpace(secret.PrilevexApiSecret))
            return secret.PrilevexApiSecret.Trim();

        return "";
    }

    /// <summary>
    /// Trims and drops leading zeros so "007" and "7" compare equal; an all-zero value such as
    /// "000" becomes "0" and a blank one becomes empty, and callers treat both as no usable key.
    /// </summary>
    private static string NormalizeId(string rawId)
    {
        if (string.IsNullOrWhiteSpace(rawId)) return string.Empty;
        var trimmed = rawId.Trim().TrimStart('0');
        return string.IsNullOrEmpty(trimmed) ? "0" : trimmed;
    }

    /// <summary>
    /// Loads the school's exams and the year and class choices, preselects them from the student
    /// list filters, fills the exam picker, then opens the modal.
    /// </summary>
    [RelayCommand]
    public async Task OpenUpdateExamNamesModalAsync()
    {
        EnsureSchoolId();
        if (_schoolId <= 0)
        {
            Alert.Warning("Please ensure a valid school is logged in.");
            return;
        }

        try
        {
            // COALESCE turns nulls into empty strings and a missing ExamType into "Term"; only
            // Term, Topic and Subscription exams are listed, newest year first.
            var dt = await _databaseService.ExecuteQueryAsync(
                @"SELECT Id, COALESCE(AcademicYear, '') as AcademicYear, COALESCE(ExamName, '') as ExamName, 
                         COALESCE(ClassName, '') as ClassName, COALESCE(SubjectName, '') as SubjectName, 
                         COALESCE(ExamType, 'Term') as ExamType
                  FROM ExamInfo
                  WHERE SchoolId = @SchoolId AND ExamType IN ('Term', 'Topic', 'Subscription')
                  ORDER BY AcademicYear DESC, ExamName ASC",
                new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) });

            // The cache is cleared first so reopening the modal does not duplicate entries.
            _allSchoolExamsForUpdate.Clear();
            // "All" is always the first choice in both lists.
            var distinctYears = new List<string> { "All" };
            var distinctClasses = new List<string> { "All" };

            foreach (DataRow r in dt.Rows)
            {
                int id = Convert.ToInt32(r["Id"]);
                string rawYear = r["AcademicYear"]?.ToString()?.Trim() ?? "";
                // The "Y" prefix is dropped so exam years line up with the roster years saved by
                // the sync.
                string year = rawYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? rawYear.Substring(1).Trim() : rawYear;
                string examName = r["ExamName"]?.ToString()?.Trim() ?? "";
                string className = r["ClassName"]?.ToString()?.Trim() ?? "";
                string subject = r["SubjectName"]?.ToString()?.Trim() ?? "";
                string type = r["ExamType"]?.ToString()?.Trim() ?? "Term";

                // For example year 2024, exam "Midterm", class "8", subject "Math" and type Term
                // give "2024 | Midterm | 8 | Math (Term)".
                string display = $"{year} | {examName} | {className} | {subject} ({type})";

                var choice = new ExamChoice
                {
                    Id = id,
                    AcademicYear = year,
                    ExamName = examName,
                    ClassName = className,
                    SubjectName = subject,
                    ExamType = type,
                    DisplayText = display
                };
                _allSchoolExamsForUpdate.Add(choice);

                // Duplicates are found case-insensitively, so the first spelling seen is the one
                // kept.
                if (!string.IsNullOrEmpty(year) && !distinctYears.Contains(year, StringComparer.OrdinalIgnoreCase))
                    distinctYears.Add(year);
                if (!string.IsNullOrEmpty(className) && !distinctClasses.Contains(className, StringComparer.OrdinalIgnoreCase))
                    distinctClasses.Add(className);
            }

            // Returns before the modal opens; the year and class lists from any earlier opening
            // are left as they were.
            if (_allSchoolExamsForUpdate.Count == 0)
            {
                Alert.Info("No exams found for this school. Please create an exam first.");
                return;
            }

            ExamUpdateYears = new ObservableCollection<string>(distinctYears);
            ExamUpdateClasses = new ObservableCollection<string>(distinctClasses);

            // Restore selections from FilterYear / FilterClass if available
            SelectedExamUpdateYear = (!string.IsNullOrEmpty(SelectedFilterYear) && SelectedFilterYear != "All" && distinctYears.Contains(SelectedFilterYear, StringComparer.OrdinalIgnoreCase))
                ? distinctYears.First(y => string.Equals(y, SelectedFilterYear, StringComparison.OrdinalIgnoreCase))
                : "All";

            // The selection takes the list's own spelling of the class, so a filter "8a" selects
            // the listed "8A"; with no match it falls back to "All".
            SelectedExamUpdateClass = (!string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All" && distinctClasses.Contains(SelectedFilterClass, StringComparer.OrdinalIgnoreCase))
                ? distinctClasses.First(c => string.Equals(c, SelectedFilterClass, StringComparison.OrdinalIgnoreCase))
                : "All";

            // Runs after both selections are set, since the picker contents depend on them.
            FilterExamsForNameUpdate();
            IsUpdateExamNamesModalOpen = true;
        }
        catch (Exception ex)
        {
            ExceptionHandler.Handle(ex);
        }
    }

    [RelayCommand]
    public void CloseUpdateExamNamesModal()
    {
        IsUpdateExamNamesModalOpen = false;
    }

    /// <summary>
    /// Builds the exam picker from the cached exams. The class filter accepts a "Class " prefix on
    /// either side: selected "8" matches "8" and "Class 8", and selected "Class 8" matches "8".
    /// </summary>
    private void FilterExamsForNameUpdate()
    {
        IEnumerable<ExamChoice> filtered = _allSchoolExamsForUpdate.AsEnumerable();

        if (!string.IsNullOrEmpty(SelectedExamUpdateYear) && SelectedExamUpdateYear != "All")
        {
            filtered = filtered.Where(e => string.Equals(e.AcademicYear, SelectedExamUpdateYear, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrEmpty(SelectedExamUpdateClass) && SelectedExamUpdateClass != "All")
        {
            filtered = filtered.Where(e => 
                string.Equals(e.ClassName, SelectedExamUpdateClass, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.ClassName, "Class " + SelectedExamUpdateClass, StringComparison.OrdinalIgnoreCase) ||
                string.Equals("Class " + e.ClassName, SelectedExamUpdateClass, StringComparison.OrdinalIgnoreCase)
            );
        }

        var list = filtered.ToList();
        var combo = new ObservableCollection<ExamChoice>();

        // A synthetic entry with Id 0 is added only when more than one exam matches;
        // ExecuteUpdateExamNamesAsync reads Id 0 as all matching exams.
        if (list.Count > 1)
        {
            combo.Add(new ExamChoice
            {
                Id = 0,
                DisplayText = $"-- All Matching Exams ({list.Count}) --"
            });
        }

        foreach (var ex in list)
        {
            combo.Add(ex);
        }

        AvailableExamsForNameUpdate = combo;
        // Defaults to the first real exam rather than the aggregate entry, falls back to the first
        // entry, and is null when nothing matched.
        SelectedExamForNameUpdate = combo.FirstOrDefault(x => x.Id > 0) ?? combo.FirstOrDefault();
    }

    /// <summary>
    /// Rewrites StudentName, and fills an empty RollNo, on saved results of the chosen exam or of
    /// every exam in the current picker.
    /// </summary>
    [RelayCommand]
    public async Task ExecuteUpdateExamNamesAsync()
    {
        if (SelectedExamForNameUpdate == null)
        {
            Alert.Warning("Please select an exam to update student names.");
            return;
        }

        var targetExams = new List<ExamChoice>();
        // Id 0 is the aggregate entry, so every real exam currently shown in the picker is
        // processed.
        if (SelectedExamForNameUpdate.Id == 0)
        {
            // "All Matching Exams" chosen
            targetExams.AddRange(AvailableExamsForNameUpdate.Where(x => x.Id > 0));
        }
        else
        {
            targetExams.Add(SelectedExamForNameUpdate);
        }

        // Guards against the aggregate entry being selected when the picker holds no real exams.
        if (targetExams.Count == 0)
        {
            Alert.Warning("No matching exams found to update.");
            return;
        }

        // The modal closes before work starts, and the shared IsSyncing and SyncStatus show
        // progress.
        IsUpdateExamNamesModalOpen = false;
        IsSyncing = true;
        SyncStatus = "Updating student names in exam results...";

        try
        {
            int totalExamsUpdated = 0;
            int totalRowsUpdated = 0;

            foreach (var exam in targetExams)
            {
                string examYear = exam.AcademicYear?.Trim() ?? "";
                string normalizedYear = examYear.StartsWith("Y", StringComparison.OrdinalIgnoreCase) ? examYear.Substring(1).Trim() : examYear;
                string examClass = exam.ClassName?.Trim() ?? "";

                string q = @"
                        SELECT StudentId, RollNo, StudentName
                        FROM SubscriptionStudents
                        WHERE SchoolId = @SchoolId";
                var p = new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) };

                // The scoped roster uses the exam's year in both the plain and "Y"-prefixed forms,
                // as the sync deletion query does.
                if (!string.IsNullOrEmpty(normalizedYear))
                {
                    q += " AND (AcademicYear = @Y1 OR AcademicYear = @Y2)";
                    p.Add(new SqliteParameter("@Y1", normalizedYear));
                    p.Add(new SqliteParameter("@Y2", "Y" + normalizedYear));
                }

                if (!string.IsNullOrEmpty(examClass))
                {
                    // Matches the class with or without a "Class " prefix on either side, after
                    // trimming and without case, like FilterExamsForNameUpdate.
                    q += @" AND (TRIM(ClassName) = @Class COLLATE NOCASE 
                                                OR TRIM(ClassName) = @ClassWithPrefix COLLATE NOCASE 
                                                OR @Class = 'Class ' || TRIM(ClassName) COLLATE NOCASE)";
                    p.Add(new SqliteParameter("@Class", examClass));
                    p.Add(new SqliteParameter("@ClassWithPrefix", "Class " + examClass));
                }

                var dtStudents = await _databaseService.ExecuteQueryAsync(q, p);
                // The whole-school roster is a fallback for id matches when the student is outside
                // the exam's year and class.
                var dtGlobalStudents = await _databaseService.ExecuteQueryAsync(
                    "SELECT StudentId, RollNo, StudentName FROM SubscriptionStudents WHERE SchoolId = @SchoolId",
                    new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) });

                // An exam is skipped only when the school has no students at all.
                if (dtStudents.Rows.Count == 0 && dtGlobalStudents.Rows.Count == 0) continue;

                // Build maps for exact matching
                var mapById = new Dictionary<string, (string Name, string Roll)>(StringComparer.OrdinalIgnoreCase);
                var mapByRoll = new Dictionary<string, (string Name, string Roll)>(StringComparer.OrdinalIgnoreCase);

                // The first entry for a key wins, and the scoped table is read first, so scoped
                // students take precedence over others with the same normalized id. Roll numbers
                // are mapped only from the scoped roster, so a roll match stays within the exam's
                // year and class.
                void BuildMaps(DataTable dt, bool withRolls)
                {
                    foreach (DataRow sr in dt.Rows)
                    {
                        string sId = sr["StudentId"]?.ToString()?.Trim() ?? "";
                        string sRoll = sr["RollNo"]?.ToString()?.Trim() ?? "";
                        string sName = sr["StudentName"]?.ToString()?.Trim() ?? "";

                        string cleanId = NormalizeId(sId);
                        string cleanRoll = NormalizeId(sRoll);

                        // Keys that normalize to "" or "0" are never mapped, so blank or zero ids
                        // cannot match.
                        if (!string.IsNullOrEmpty(cleanId) && cleanId != "0" && !mapById.ContainsKey(cleanId))
                        {
                            mapById[cleanId] = (sName, sRoll);
                        }
                        if (withRolls && !string.IsNullOrEmpty(cleanRoll) && cleanRoll != "0" && !mapByRoll.ContainsKey(cleanRoll))
                        {
                            mapByRoll[cleanRoll] = (sName, sRoll);
                        }
                    }
                }

                BuildMaps(dtStudents, true);
                BuildMaps(dtGlobalStudents, false);

                var dtResults = await _databaseService.ExecuteQueryAsync(
                    "SELECT Id, StudentId, RollNo, StudentName FROM StudentResult WHERE ExamId = @ExamId AND SchoolId = @SchoolId",
                    new List<SqliteParameter> { new SqliteParameter("@ExamId", exam.Id), new SqliteParameter("@SchoolId", _schoolId) });

                // Exams with no saved results add nothing to the counts.
                if (dtResults.Rows.Count == 0) continue;

                int examUpdatedCount = 0;
                foreach (DataRow resRow in dtResults.Rows)
                {
                    int localResultId = Convert.ToInt32(resRow["Id"]);
                    string sIdStr = resRow["StudentId"]?.ToString()?.Trim() ?? "";
                    string curRoll = resRow["RollNo"]?.ToString()?.Trim() ?? "";

                    string cleanSId = NormalizeId(sIdStr);
                    string cleanCurRoll = NormalizeId(curRoll);

                    // The result keeps its current roll unless it is empty and the id match
                    // supplies one; a roll match never changes the roll.
                    string correctName = "";
                    string correctRoll = curRoll;

                    // Id match first, roll second: a result with StudentId "0042" matches roster
                    // id "42"; failing that, roll "07" matches roster roll "7".
                    if (!string.IsNullOrEmpty(cleanSId) && cleanSId != "0" && mapById.TryGetValue(cleanSId, out var studentData))
                    {
                        correctName = studentData.Name;
                        if (string.IsNullOrEmpty(correctRoll) && !string.IsNullOrEmpty(studentData.Roll)) correctRoll = studentData.Roll;
                    }
                    else if (!string.IsNullOrEmpty(cleanCurRoll) && cleanCurRoll != "0" && mapByRoll.TryGetValue(cleanCurRoll, out var studentByRoll))
                    {
                        correctName = studentByRoll.Name;
                    }

                    // Results with no match are left untouched and not counted.
                    if (!string.IsNullOrEmpty(correctName))
                    {
                        await _databaseService.ExecuteNonQueryAsync(
                            @"UPDATE StudentResult 
                              SET StudentName = @Name, RollNo = @Roll 
                              WHERE Id = @Id AND SchoolId = @SchoolId",
                            new List<SqliteParameter> {
                                new SqliteParameter("@Name", correctName),
                                new SqliteParameter("@Roll", correctRoll),
                                new SqliteParameter("@Id", localResultId),
                                new SqliteParameter("@SchoolId", _schoolId)
                            });

                        examUpdatedCount++;
                    }
                }

                // An exam counts toward the total only if at least one of its rows changed.
                if (examUpdatedCount > 0)
                {
                    totalExamsUpdated++;
                    totalRowsUpdated += examUpdatedCount;
                }
            }

            if (totalRowsUpdated > 0)
            {
                // A single target exam is named by its display text; several are reported as a
                // count of exams that changed.
                string names = targetExams.Count == 1 ? targetExams[0].DisplayText : $"{totalExamsUpdated} exam(s)";
                Alert.Success($"Student names updated successfully!\n\nExam: {names}\nUpdated Records: {totalRowsUpdated}");
            }
            else
            {
                Alert.Info("No matching saved OMR results or registered students found for the selected exam(s).");
            }
        }
        catch (Exception ex)
        {
            ExceptionHandler.Handle(ex);
            Alert.Error("Error updating exam student names: " + ex.Message);
        }
        finally
        {
            // Always clears the busy state, even after an error.
            IsSyncing = false;
            SyncStatus = string.Empty;
        }
    }
}
