/*
 * Loads one school's students from the local SQLite table SubscriptionStudents into
 * _allLoadedStudents, narrows them into the bound Students grid, and deletes them in three ways:
 * all rows for the school, by year, class and section picked in a modal, or exactly the rows the
 * grid currently shows. LoadLocalStudents first backfills empty year, class and section names from
 * lookup tables, then reads and orders the rows and hands them to ApplyFilter, which rebuilds
 * Students, numbers Sl and sets TotalStudentsCount. The delete-class modal builds its year, class
 * and section choices from _allLoadedStudents, so it only offers what the last load returned.
 * Deletions by id run in batches of 500 and are followed by a reload of the list and the filter
 * dropdowns. Every SQL statement here is restricted by _schoolId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using TORLANIX.Models;
using TORLANIX.Services;
using TORLANIX.Utils;
using TORLANIX.ViewModels;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalStudentListViewModel : ObservableObject
    {
        /// <summary>
        /// Replaces _allLoadedStudents with the current school's rows and reapplies the filters.
        /// Any exception is passed to ExceptionHandler and not rethrown, so the delete commands
        /// that call this still go on to reload the dropdowns and show their message.
        /// </summary>
        public void LoadLocalStudents()
        {
            try
            {
                try
                {
                    // Each UPDATE only touches rows whose name text is NULL or empty and whose
                    // matching id column is set. COALESCE keeps the old value when the lookup
                    // finds no row. For example, a student with YearId 7 and an empty AcademicYear
                    // takes the YearName of AcademicYears row 7, or stays empty if that row is
                    // missing.
                    _databaseService.ExecuteNonQuery(@"
                        UPDATE SubscriptionStudents
                        SET AcademicYear = COALESCE((SELECT YearName FROM AcademicYears WHERE Id = SubscriptionStudents.YearId), AcademicYear)
                        WHERE SchoolId = @SchoolId AND (AcademicYear IS NULL OR AcademicYear = '') AND YearId IS NOT NULL;

                        UPDATE SubscriptionStudents
                        SET ClassName = COALESCE((SELECT ClassName FROM Classes WHERE Id = SubscriptionStudents.ClassId), ClassName)
                        WHERE SchoolId = @SchoolId AND (ClassName IS NULL OR ClassName = '') AND ClassId IS NOT NULL;

                        UPDATE SubscriptionStudents
                        SET SectionName = COALESCE((SELECT SectionName FROM Sections WHERE Id = SubscriptionStudents.SectionId), SectionName)
                        WHERE SchoolId = @SchoolId AND (SectionName IS NULL OR SectionName = '') AND SectionId IS NOT NULL;
                    ", new List<SqliteParameter> { new SqliteParameter("@SchoolId", _schoolId) });
                }
                catch { /* Non-critical migration. Ignore if table/columns do not exist. */ }

                // COALESCE turns NULL names into empty strings, so filters and the modal compare
                // against "". CAST(RollNo AS INTEGER) sorts numerically, so "2" comes before "10".
                // In SQLite, text that does not start with digits casts to 0, so such roll numbers
                // sort first. Ties are broken by StudentId.
                string query = @"
                    SELECT Id, StudentId, RollNo, StudentName, 
                           COALESCE(AcademicYear, '') as AcademicYear,
                           COALESCE(ClassName, '') as ClassName,
                           COALESCE(SectionName, '') as SectionName,
                           COALESCE(MobileNo, '') as MobileNo
                    FROM SubscriptionStudents
                    WHERE SchoolId = @SchoolId
                    ORDER BY CAST(RollNo AS INTEGER) ASC, StudentId ASC";

                var dt = _databaseService.ExecuteQuery(query, new List<SqliteParameter>
                {
                    new SqliteParameter("@SchoolId", _schoolId)
                });

                // The list is cleared first so that a reload replaces the earlier rows rather than
                // appending to them.
                _allLoadedStudents.Clear();
                foreach (DataRow row in dt!.Rows)
                {
                    // A NULL column comes back as DBNull, whose ToString is "", so every string
                    // field ends up non-null. The Contains calls in ApplyFilter rely on that.
                    _allLoadedStudents.Add(new StudentItem
                    {
                        Id = Convert.ToInt32(row["Id"]),
                        StudentId = row["StudentId"]?.ToString() ?? "",
                        RollNo = row["RollNo"]?.ToString() ?? "",
                        StudentName = row["StudentName"]?.ToString() ?? "",
                        AcademicYear = row["AcademicYear"]?.ToString() ?? "",
                        ClassName = row["ClassName"]?.ToString() ?? "",
                        SectionName = row["SectionName"]?.ToString() ?? "",
                        MobileNo = row["MobileNo"]?.ToString() ?? ""
                    });
                }

                // The current year, class, section and search choices are kept and reapplied, so a
                // reload does not reset what the user selected.
                ApplyFilter();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        /// <summary>
        /// Chains lazy Where clauses over _allLoadedStudents. A selection that is empty or "All"
        /// adds no condition. All comparisons ignore case.
        /// </summary>
        private void ApplyFilter()
        {
            IEnumerable<StudentItem> filtered = _allLoadedStudents.AsEnumerable();

            if (!string.IsNullOrEmpty(SelectedFilterYear) && SelectedFilterYear != "All")
            {
                // A "Y" prefix is tolerated on either side. Filter "Y2024" matches stored "2024",
                // and filter "2024" matches stored "Y2024".
                filtered = filtered.Where(s => 
                    string.Equals(s.AcademicYear, SelectedFilterYear, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals("Y" + s.AcademicYear, SelectedFilterYear, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(s.AcademicYear, "Y" + SelectedFilterYear, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All")
            {
                filtered = filtered.Where(s => string.Equals(s.ClassName, SelectedFilterClass, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrEmpty(SelectedFilterSection) && SelectedFilterSection != "All")
            {
                filtered = filtered.Where(s => string.Equals(s.SectionName, SelectedFilterSection, StringComparison.OrdinalIgnoreCase));
            }

            // The trimmed search text is matched as a substring of StudentId, StudentName, RollNo
            // or MobileNo. Whitespace-only input counts as no search.
            var search = SearchText?.Trim() ?? "";
            if (!string.IsNullOrEmpty(search))
            {
                filtered = filtered.Where(s => 
                    s.StudentId.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    s.StudentName.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    s.RollNo.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                    s.MobileNo.Contains(search, StringComparison.OrdinalIgnoreCase));
            }

            // The filter chain is materialised once, so the numbering and the count use the same
            // sequence. Sl is written on the shared StudentItem objects and is overwritten on each
            // run. For example, a student tenth in the full list gets Sl 3 if it is third after
            // filtering.
            var result = filtered.ToList();
            int slNo = 1;
            foreach (var s in result)
            {
                s.Sl = slNo++;
            }

            // A new collection is assigned rather than the old one being edited, so the view sees
            // one property change.
            Students = new ObservableCollection<StudentItem>(result);
            TotalStudentsCount = result.Count;
        }

        [RelayCommand]
        private async Task ResetFilters()
        {
            // The flag stays true only while the four selections are assigned. The finally block
            // clears it even if a setter throws, so later user changes see it false. The dropdown
            // reload and one ApplyFilter call then run explicitly.
            _isUpdatingCascading = true;
            try
            {
                SelectedFilterYear = "All";
                SelectedFilterClass = "All";
                SelectedFilterSection = "All";
                SearchText = string.Empty;
            }
            finally
            {
                _isUpdatingCascading = false;
            }

            // Reload dropdowns from database
            await LoadFilterDropdownsAsync();

            // Trigger filter refresh
            ApplyFilter();
        }

        [RelayCommand]
        private void DeleteAllStudents()
        {
            // EnsureSchoolId runs before the check. A _schoolId of zero or less stops the command
            // before any confirmation is shown.
            EnsureSchoolId();
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }

            // Only an explicit Yes continues. No, or closing the dialog, leaves the data
            // untouched.
            if (MessageBox.Show("Are you sure you want to delete all student records for this school?\nThis action cannot be undone.", 
                "Confirm Delete All Students", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                _databaseService.ExecuteNonQuery("DELETE FROM SubscriptionStudents WHERE SchoolId = @Id", new List<SqliteParameter> 
                { 
                    new SqliteParameter("@Id", _schoolId) 
                });

                // The in-memory state is emptied directly instead of reloaded, because the table
                // now has no rows for this school.
                _allLoadedStudents.Clear();
                Students.Clear();
                TotalStudentsCount = 0;

                Alert.Success("All student records deleted successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
            }
        }

        [RelayCommand]
        public void OpenExcelModal()
        {
            IsExcelModalOpen = true;
        }

        [RelayCommand]
        public void CloseExcelModal()
        {
            IsExcelModalOpen = false;
        }

        [RelayCommand]
        public async Task ImportExcelFromModalAsync()
        {
            // The modal is closed before the import starts, so it is no longer open while
            // ImportExcelAsync runs.
            IsExcelModalOpen = false;
            await ImportExcelAsync();
        }

        /// <summary>
        /// Prefills the delete-class modal and then opens it. It needs a valid school and at least
        /// one loaded student, and each case otherwise stops with an alert.
        /// </summary>
        [RelayCommand]
        public void OpenDeleteClassModal()
        {
            EnsureSchoolId();
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }

            if (_allLoadedStudents.Count == 0)
            {
                Alert.Info("No students found in the local database to delete.", "Information");
                return;
            }

            // Years are trimmed, blanks are dropped, duplicates are removed ignoring case, and the
            // rest are sorted in descending order. For example, "2023", "2024" and "2024 " become
            // "2024", "2023", so the newest year is first.
            var years = _allLoadedStudents
                .Select(s => (s.AcademicYear ?? "").Trim())
                .Where(y => !string.IsNullOrEmpty(y))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(y => y)
                .ToList();

            if (years.Count == 0)
            {
                // When every loaded student has a blank year, the filter dropdown's years (without
                // "All") are offered instead.
                years = FilterAcademicYears.Where(y => y != "All").ToList();
            }

            DeleteModalAcademicYears = new ObservableCollection<string>(years);

            if (!string.IsNullOrEmpty(SelectedFilterYear) && SelectedFilterYear != "All" && years.Contains(SelectedFilterYear, StringComparer.OrdinalIgnoreCase))
            {
                // The year picked in the main filter is preselected when it exists here. The
                // list's own casing is used, so later equality checks match. Otherwise the first,
                // newest year is used, or "" if there are none.
                SelectedDeleteModalYear = years.First(y => string.Equals(y, SelectedFilterYear, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                SelectedDeleteModalYear = years.FirstOrDefault() ?? "";
            }

            // The order is needed: classes depend on the selected year, and sections depend on
            // both year and class. The preview has to come last so it counts against the final
            // selections.
            RefreshDeleteModalClasses();

            if (!string.IsNullOrEmpty(SelectedFilterClass) && SelectedFilterClass != "All" && DeleteModalClasses.Contains(SelectedFilterClass, StringComparer.OrdinalIgnoreCase))
            {
                SelectedDeleteModalClass = DeleteModalClasses.First(c => string.Equals(c, SelectedFilterClass, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                SelectedDeleteModalClass = DeleteModalClasses.FirstOrDefault() ?? "";
            }

            RefreshDeleteModalSections();
            // The section is forced to "All" so the modal always opens covering every section of
            // the chosen class.
            SelectedDeleteModalSection = "All";

            UpdateDeleteModalPreview();
            IsDeleteClassModalOpen = true;
        }

        [RelayCommand]
        public void CloseDeleteClassModal()
        {
            IsDeleteClassModalOpen = false;
        }

        /// <summary>
        /// Lists the distinct non-blank classes among students of the selected year. No sort is
        /// applied, so they appear in the load order, which is by roll number. A blank year means
        /// no year condition. A selected class that is no longer present is replaced by the first
        /// class, or "".
        /// </summary>
        private void RefreshDeleteModalClasses()
        {
            IEnumerable<StudentItem> query = _allLoadedStudents;

            if (!string.IsNullOrWhiteSpace(SelectedDeleteModalYear))
            {
                var yr = SelectedDeleteModalYear.Trim();
                query = query.Where(s => string.Equals((s.AcademicYear ?? "").Trim(), yr, StringComparison.OrdinalIgnoreCase));
            }

            var classes = query
                .Select(s => (s.ClassName ?? "").Trim())
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            DeleteModalClasses = new ObservableCollection<string>(classes);

            if (string.IsNullOrEmpty(SelectedDeleteModalClass) || !DeleteModalClasses.Contains(SelectedDeleteModalClass, StringComparer.OrdinalIgnoreCase))
            {
                SelectedDeleteModalClass = DeleteModalClasses.FirstOrDefault() ?? "";
            }
        }

        /// <summary>
        /// The section list always starts with "All", followed by the sorted distinct non-blank
        /// sections of students matching the selected year and class. A blank year or class skips
        /// that condition. A selection that disappears falls back to "All".
        /// </summary>
        private void RefreshDeleteModalSections()
        {
            var sections = new List<string> { "All" };

            IEnumerable<StudentItem> query = _allLoadedStudents;

            if (!string.IsNullOrWhiteSpace(SelectedDeleteModalYear))
            {
                var yr = SelectedDeleteModalYear.Trim();
                query = query.Where(s => string.Equals((s.AcademicYear ?? "").Trim(), yr, StringComparison.OrdinalIgnoreCase));
            }

            if (!string.IsNullOrWhiteSpace(SelectedDeleteModalClass))
            {
                var cls = SelectedDeleteModalClass.Trim();
                query = query.Where(s => string.Equals((s.ClassName ?? "").Trim(), cls, StringComparison.OrdinalIgnoreCase));
            }

            var distinctSections = query
                .Select(s => (s.SectionName ?? "").Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(s => s);

            foreach (var sec in distinctSections)
            {
                sections.Add(sec);
            }

            DeleteModalSections = new ObservableCollection<string>(sections);

            if (string.IsNullOrEmpty(SelectedDeleteModalSection) || !DeleteModalSections.Contains(SelectedDeleteModalSection, StringComparer.OrdinalIgnoreCase))
            {
                SelectedDeleteModalSection = "All";
            }
        }

        /// <summary>
        /// Requires both a year and a class, and returns an empty list otherwise. An empty or "All"
        /// section means every section of that year and class. All matches are trimmed and
        /// case-insensitive.
        /// </summary>
        private List<StudentItem> GetDeleteModalMatchedStudents()
        {
            if (string.IsNullOrWhiteSpace(SelectedDeleteModalYear) || string.IsNullOrWhiteSpace(SelectedDeleteModalClass))
            {
                return new List<StudentItem>();
            }

            var yr = SelectedDeleteModalYear.Trim();
            var cls = SelectedDeleteModalClass.Trim();
            var sec = (SelectedDeleteModalSection ?? "All").Trim();

            IEnumerable<StudentItem> query = _allLoadedStudents.Where(s =>
                string.Equals((s.AcademicYear ?? "").Trim(), yr, StringComparison.OrdinalIgnoreCase) &&
                string.Equals((s.ClassName ?? "").Trim(), cls, StringComparison.OrdinalIgnoreCase));

            if (!string.IsNullOrEmpty(sec) && !string.Equals(sec, "All", StringComparison.OrdinalIgnoreCase))
            {
                query = query.Where(s => string.Equals((s.SectionName ?? "").Trim(), sec, StringComparison.OrdinalIgnoreCase));
            }

            return query.ToList();
        }

        private void UpdateDeleteModalPreview()
        {
            // The count and the enabled flag are set before the early return. So when year or
            // class is blank, the empty match list also disables the delete action.
            var matched = GetDeleteModalMatchedStudents();
            DeleteModalMatchCount = matched.Count;
            IsDeleteClassActionEnabled = matched.Count > 0;

            if (string.IsNullOrWhiteSpace(SelectedDeleteModalYear) || string.IsNullOrWhiteSpace(SelectedDeleteModalClass))
            {
                DeleteModalPreviewText = "Please select an Academic Year and Class.";
                return;
            }

            if (matched.Count == 0)
            {
                DeleteModalPreviewText = $"No students found for Year '{SelectedDeleteModalYear}', Class '{SelectedDeleteModalClass}'.";
            }
            else
            {
                var secText = (!string.IsNullOrEmpty(SelectedDeleteModalSection) && SelectedDeleteModalSection != "All")
                    ? $"Section: {SelectedDeleteModalSection}"
                    : "All Sections";
                DeleteModalPreviewText = $"⚠️ {matched.Count} student(s) will be deleted (Year: {SelectedDeleteModalYear} • Class: {SelectedDeleteModalClass} • {secText})";
            }
        }

        [RelayCommand]
        public async Task ExecuteDeleteClassStudentsAsync()
        {
            // Matches are recomputed from the current selections, not taken from the preview, so
            // the count in the dialog reflects what will actually be deleted.
            var matched = GetDeleteModalMatchedStudents();
            if (matched.Count == 0)
            {
                Alert.Warning("No matching students found for the selected Academic Year and Class.", "Warning");
                return;
            }

            var secText = (!string.IsNullOrEmpty(SelectedDeleteModalSection) && SelectedDeleteModalSection != "All")
                ? $", Section: {SelectedDeleteModalSection}"
                : " (All Sections)";

            if (MessageBox.Show($"Are you sure you want to permanently delete {matched.Count} student(s) for:\n\nAcademic Year: {SelectedDeleteModalYear}\nClass: {SelectedDeleteModalClass}{secText}\n\nThis action cannot be undone.",
                "Confirm Delete Class Students", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Ids are deleted in groups of up to 500 per statement. For example, 1,234 ids
                // become three DELETEs of 500, 500 and 234. The IN list is built from integer ids
                // joined by commas, such as "12,15,40". The SchoolId condition also limits each
                // statement to the current school.
                var ids = matched.Select(s => s.Id).ToList();
                const int batchSize = 500;
                for (int i = 0; i < ids.Count; i += batchSize)
                {
                    var batchIds = ids.Skip(i).Take(batchSize).ToList();
                    var idsString = string.Join(",", batchIds);
                    
                    var deleteQuery = $"DELETE FROM SubscriptionStudents WHERE SchoolId = @SchoolId AND Id IN ({idsString})";
                    _databaseService.ExecuteNonQuery(deleteQuery, new List<SqliteParameter>
                    {
                        new SqliteParameter("@SchoolId", _schoolId)
                    });
                }

                // The modal closes before the reload, so it is no longer open when
                // LoadLocalStudents rebuilds the grid. The later modal opens then see the reduced
                // list.
                IsDeleteClassModalOpen = false;

                // Reload grid & filters
                LoadLocalStudents();
                await LoadFilterDropdownsAsync();

                // The reported number is the count of ids targeted; the row count returned by
                // ExecuteNonQuery is not used.
                Alert.Success($"Deleted {ids.Count} student(s) from Class '{SelectedDeleteModalClass}' ({SelectedDeleteModalYear}) successfully.", "Success");
            }
            catch (Exception ex)
            {
                // The error is both passed to ExceptionHandler and shown to the user with its
                // message.
                ExceptionHandler.Handle(ex, null);
                Alert.Error("Error deleting class students: " + ex.Message, "Error");
            }
        }

        [RelayCommand]
        private async Task DeleteFilteredStudentsAsync()
        {
            // Deletes exactly the students now in Students, which is the last ApplyFilter result,
            // without querying the database again.
            EnsureSchoolId();
            if (_schoolId <= 0)
            {
                Alert.Warning("Please ensure a valid school is logged in.", "Warning");
                return;
            }

            if (Students == null || Students.Count == 0)
            {
                Alert.Warning("No students match the current filter to delete.", "Warning");
                return;
            }

            var idsToDelete = Students.Select(s => s.Id).ToList();
            if (idsToDelete.Count == 0)
            {
                Alert.Warning("No students found to delete.", "Warning");
                return;
            }

            // The confirmation describes the scope by listing each active filter and the trimmed
            // search text. With none active, the scope reads as all records.
            var filterParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(SelectedFilterYear) && SelectedFilterYear != "All")
                filterParts.Add($"Year: {SelectedFilterYear}");
            if (!string.IsNullOrWhiteSpace(SelectedFilterClass) && SelectedFilterClass != "All")
                filterParts.Add($"Class: {SelectedFilterClass}");
            if (!string.IsNullOrWhiteSpace(SelectedFilterSection) && SelectedFilterSection != "All")
                filterParts.Add($"Section: {SelectedFilterSection}");
            if (!string.IsNullOrWhiteSpace(SearchText))
                filterParts.Add($"Search: '{SearchText.Trim()}'");

            var filterDesc = filterParts.Count > 0 ? string.Join(", ", filterParts) : "All records (no specific filter applied)";

            if (MessageBox.Show($"Are you sure you want to delete {idsToDelete.Count} student(s) matching the current filter?\n\nScope: {filterDesc}\n\nThis action cannot be undone.",
                "Confirm Delete Filtered Students", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                const int batchSize = 500;
                
                // The same batching of 500 ids per DELETE is used, each statement also limited by
                // SchoolId.
                for (int i = 0; i < idsToDelete.Count; i += batchSize)
                {
                    var batchIds = idsToDelete.Skip(i).Take(batchSize).ToList();
                    var idsString = string.Join(",", batchIds);
                    
                    var deleteQuery = $"DELETE FROM SubscriptionStudents WHERE SchoolId = @SchoolId AND Id IN ({idsString})";
                    _databaseService.ExecuteNonQuery(deleteQuery, new List<SqliteParameter>
                    {
                        new SqliteParameter("@SchoolId", _schoolId)
                    });
                }

                // Store deleted count before refreshing
                var deletedCount = idsToDelete.Count;
                
                // Refresh student list and filter dropdowns
                LoadLocalStudents();
                // After LoadLocalStudents has rebuilt the grid, the dropdowns are reloaded so that
                // years, classes or sections with no students left can drop out.
                await LoadFilterDropdownsAsync();

                Alert.Success($"Deleted {deletedCount} student(s) matching the filter successfully.", "Success");
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex, null);
                Alert.Error("Error deleting filtered students: " + ex.Message, "Error");
            }
        }
    }
}
