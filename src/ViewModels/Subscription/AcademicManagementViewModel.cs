/*
 * Keeps four school-scoped lists (academic years, classes, sections, subjects) in step with their
 * database tables and exposes add, rename and delete commands for each. Initialize must run first:
 * it stores the school id that filters every read, duplicate check and insert, then loads all four
 * lists. Each entity's commands only pass a fixed table name, name column and reload method to
 * four shared helpers. After a successful write, the helper or command calls that entity's load
 * method, which re-reads its list from the database.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using TORLANIX.Models;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.Windows;
using Microsoft.VisualBasic;
using TORLANIX.Utils;

namespace TORLANIX.ViewModels.Subscription
{
    public partial class AcademicManagementViewModel : ObservableObject
    {
        private readonly IDatabaseService _databaseService;
        /// <summary>
        /// Stays 0 until Initialize is called, so loads and inserts made before that use school id
        /// 0.
        /// </summary>
        private int _schoolId;

        /// <summary>
        /// LoadMasterData clears and refills this instance in place rather than replacing it, so
        /// bindings to the collection keep working.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AcademicItem> _years = new();

        [ObservableProperty]
        private ObservableCollection<AcademicItem> _classes = new();

        [ObservableProperty]
        private ObservableCollection<AcademicItem> _sections = new();

        [ObservableProperty]
        private ObservableCollection<AcademicItem> _subjects = new();

        /// <summary>
        /// Text for a new year. AddYear trims it and clears it only after a successful save, so
        /// rejected input stays for correction.
        /// </summary>
        [ObservableProperty]
        private string _yearInput = string.Empty;

        [ObservableProperty]
        private string _classInput = string.Empty;

        [ObservableProperty]
        private string _sectionInput = string.Empty;

        [ObservableProperty]
        private string _subjectInput = string.Empty;

        public AcademicManagementViewModel(IDatabaseService databaseService)
        {
            _databaseService = databaseService;
        }

        /// <summary>
        /// Sets the school before loading, because every query below reads _schoolId.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            LoadAllData();
        }

        [RelayCommand]
        private void LoadAllData()
        {
            LoadYears();
            LoadClasses();
            LoadSections();
            LoadSubjects();
        }

        // --- YEARS ---
        [RelayCommand]
        public void LoadYears()
        {
            LoadMasterData(Years, "AcademicYears", "YearName");
        }

        [RelayCommand]
        private void AddYear()
        {
            // Trimming turns whitespace-only input into an empty string, which SaveMasterData
            // rejects with a warning.
            string val = YearInput.Trim();
            if (SaveMasterData(val, "AcademicYears", "YearName"))
            {
                YearInput = string.Empty;
                LoadYears();
            }
        }

        [RelayCommand]
        private void EditYear(AcademicItem item)
        {
            // LoadYears is handed in as the callback that refreshes the list after a successful
            // rename.
            RenameMasterData(item, "AcademicYears", "YearName", LoadYears);
        }

        [RelayCommand]
        private void DeleteYear(AcademicItem item)
        {
            // LoadYears is handed in as the callback run after the row is deleted.
            DeleteMasterData(item, "AcademicYears", LoadYears);
        }

        // --- CLASSES ---
        [RelayCommand]
        public void LoadClasses()
        {
            LoadMasterData(Classes, "Classes", "ClassName");
        }

        [RelayCommand]
        private void AddClass()
        {
            string val = ClassInput.Trim();
            if (SaveMasterData(val, "Classes", "ClassName"))
            {
                ClassInput = string.Empty;
                LoadClasses();
            }
        }

        [RelayCommand]
        private void EditClass(AcademicItem item)
        {
            RenameMasterData(item, "Classes", "ClassName", LoadClasses);
        }

        [RelayCommand]
        private void DeleteClass(AcademicItem item)
        {
            DeleteMasterData(item, "Classes", LoadClasses);
        }

        // --- SECTIONS ---
        [RelayCommand]
        public void LoadSections()
        {
            LoadMasterData(Sections, "Sections", "SectionName");
        }

        [RelayCommand]
        private void AddSection()
        {
            string val = SectionInput.Trim();
            if (SaveMasterData(val, "Sections", "SectionName"))
            {
                SectionInput = string.Empty;
                LoadSections();
            }
        }

        [RelayCommand]
        private void EditSection(AcademicItem item)
        {
            RenameMasterData(item, "Sections", "SectionName", LoadSections);
        }

        [RelayCommand]
        private void DeleteSection(AcademicItem item)
        {
            DeleteMasterData(item, "Sections", LoadSections);
        }

        // --- SUBJECTS ---
        [RelayCommand]
        public void LoadSubjects()
        {
            LoadMasterData(Subjects, "Subjects", "SubjectName");
        }

        [RelayCommand]
        private void AddSubject()
        {
            string val = SubjectInput.Trim();
            if (SaveMasterData(val, "Subjects", "SubjectName"))
            {
                SubjectInput = string.Empty;
                LoadSubjects();
            }
        }

        [RelayCommand]
        private void EditSubject(AcademicItem item)
        {
            RenameMasterData(item, "Subjects", "SubjectName", LoadSubjects);
        }

        [RelayCommand]
        private void DeleteSubject(AcademicItem item)
        {
            DeleteMasterData(item, "Subjects", LoadSubjects);
        }

        // --- HELPER METHODS ---
        private void LoadMasterData(ObservableCollection<AcademicItem> collection, string table, string column)
        {
            try
            {
                // Table and column are spliced into the text from the callers' fixed literals;
                // aliasing the column as Name lets one row mapping serve all four tables, sorted
                // by name.
                string query = $"SELECT Id, {column} as Name FROM {table} WHERE SchoolId = @SchoolId ORDER BY {column}";
                var parameters = new List<SqliteParameter>
                {
                    new("@SchoolId", _schoolId)
                };

                var dt = _databaseService.ExecuteQuery(query, parameters);
                // Clearing happens only after the query returns, so a failed query leaves the
                // previous list shown.
                collection.Clear();
                // Sl is a 1-based display position recomputed on every load, separate from the
                // database Id. For example, three rows get Sl 1, 2 and 3 whatever their Ids.
                int sl = 1;
                foreach (DataRow row in dt.Rows)
                {
                    collection.Add(new AcademicItem
                    {
                        Sl = sl++,
                        Id = Convert.ToInt32(row["Id"]),
                        Name = row["Name"]?.ToString() ?? string.Empty
                    });
                }
            }
            catch (Exception ex)
            {
                // If conversion fails partway through the rows, the list keeps the items added
                // before the failure.
                ExceptionHandler.Handle(ex);
            }
        }

        private bool SaveMasterData(string val, string table, string column)
        {
            // Callers pass trimmed text, so this also catches input that was only spaces. It
            // returns false so the caller keeps the input and skips the reload.
            if (string.IsNullOrEmpty(val))
            {
                Alert.Warning("Please enter a name.", "Warning");
                return false;
            }

            try
            {
                var checkParams = new List<SqliteParameter>
                {
                    new("@Name", val),
                    new("@SchoolId", _schoolId)
                };

                // Only an exact name match within the same school counts as a duplicate. Another
                // school may already hold the same name.
                object? countObj = _databaseService.ExecuteScalar($"SELECT COUNT(*) FROM {table} WHERE {column} = @Name AND SchoolId = @SchoolId", checkParams);
                if (Convert.ToInt32(countObj) > 0)
                {
                    Alert.Warning($"{val} already exists.", "Warning");
                    return false;
                }

                var insertParams = new List<SqliteParameter>
                {
                    new("@Name", val),
                    new("@SchoolId", _schoolId)
                };

                // Returning true after this insert is what lets the caller clear its input box and
                // reload the list.
                _databaseService.ExecuteNonQuery($"INSERT INTO {table} ({column}, SchoolId) VALUES (@Name, @SchoolId)", insertParams);
                Alert.Success("Saved successfully.", "Success");
                return true;
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                return false;
            }
        }

        private void RenameMasterData(AcademicItem? item, string table, string column, Action reload)
        {
            if (item == null) return;
            string oldName = item.Name;
            // InputBox returns an empty string when the dialog is cancelled, so the check below
            // treats cancel like blank input.
            string? newName = Interaction.InputBox($"Rename '{oldName}' to:", "Rename", oldName);
            
            // Compares the raw, untrimmed entry with the old name. Blank input, cancel or no
            // change leaves the database untouched.
            if (string.IsNullOrWhiteSpace(newName) || newName == oldName) return;

            try
            {
                var updateParams = new List<SqliteParameter>
                {
                    new("@Name", newName.Trim()),
                    new("@Id", item.Id)
                };

                // Id != @Id excludes the item being renamed, so only other rows of the same school
                // count as a clash.
                object? countObj = _databaseService.ExecuteScalar($"SELECT COUNT(*) FROM {table} WHERE {column} = @Name AND SchoolId = @SchoolId AND Id != @Id",
                    new List<SqliteParameter> { new("@Name", newName.Trim()), new("@SchoolId", _schoolId), new("@Id", item.Id) });
                if (Convert.ToInt32(countObj) > 0)
                {
                    Alert.Warning($"{newName.Trim()} already exists.", "Warning");
                    return;
                }

                // The update matches on Id alone, so updateParams carries no school id.
                _databaseService.ExecuteNonQuery($"UPDATE {table} SET {column} = @Name WHERE Id = @Id", updateParams);
                // The list is reloaded before the success alert, so the new name is already
                // visible when the message appears.
                reload();
                Alert.Success("Renamed successfully.", "Success");
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        private void DeleteMasterData(AcademicItem? item, string table, Action reload)
        {
            if (item == null) return;
            // Any answer other than Yes closes the dialog without touching the database.
            if (MessageBox.Show("Are you sure you want to delete this?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                try
                {
                    var deleteParams = new List<SqliteParameter>
                    {
                        new("@Id", item.Id)
                    };
                    // Rows are deleted by Id only, then the list is reloaded. Unlike save and
                    // rename, no success message is shown.
                    _databaseService.ExecuteNonQuery($"DELETE FROM {table} WHERE Id = @Id", deleteParams);
                    reload();
                }
                catch (Exception ex) { ExceptionHandler.Handle(ex); }
            }
        }
    }
}
