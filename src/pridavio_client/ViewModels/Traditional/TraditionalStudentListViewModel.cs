using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Models;

namespace TORLANIX.ViewModels.Traditional;

/// <summary>
/// ViewModel for Traditional Student List - displays students from SQLite database
/// </summary>
public partial class TraditionalStudentListViewModel : ObservableObject
{
    /// <summary>
    /// Enable/disable Delete All Data button
    /// </summary>
    [ObservableProperty]
    private bool _isDeleteClassActionEnabled = false;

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
        UpdateCascadingSectionsAsync();
    }

    partial void OnSelectedFilterSectionChanged(string value)
    {
        // Skip if updating cascading programmatically (to prevent double filtering)
        if (_isUpdatingCascading) return;
        ApplyFilter();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilter();
    }

    partial void OnSelectedModalYearChanged(string value)
    {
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

    [ObservableProperty]
    private string _inputClassName = string.Empty;

    [ObservableProperty]
    private string _inputSectionName = string.Empty;

    [ObservableProperty]
    private string _inputMobileNo = string.Empty;

    [ObservableProperty]
    private ObservableCollection<string> _formAcademicYears = new();

    [ObservableProperty]
    private ObservableCollection<string> _formClasses = new();

    [ObservableProperty]
    private ObservableCollection<string> _formSections = new();

    [ObservableProperty]
    private bool _isClientMode = false;

    // Delete Modal selections
    partial void OnSelectedDeleteModalYearChanged(string value)
    {
        RefreshDeleteModalClasses();
        UpdateDeleteModalPreview();
    }

    partial void OnSelectedDeleteModalClassChanged(string value)
    {
        RefreshDeleteModalSections();
        UpdateDeleteModalPreview();
    }

    partial void OnSelectedDeleteModalSectionChanged(string value)
    {
        UpdateDeleteModalPreview();
    }

    partial void OnIsEditModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsStudentIdEditable));
        OnPropertyChanged(nameof(AddEditModalTitle));
        OnPropertyChanged(nameof(AddEditModalTitleIcon));
    }

    partial void OnInputClassNameChanged(string value)
    {
        UpdateFormSections(value);
    }

    [RelayCommand]
    private async Task ResetFilters()
    {
        // Set all filter values to ALL BEFORE showing ProgressTab
        // This prevents ListView from displaying with stale filter values
        _isUpdatingCascading = true;
        try
        {
            SelectedFilterYear = AllText;
            SelectedFilterClass = AllText;
            SelectedFilterSection = AllText;
            SearchText = string.Empty;

            // Update cascading options to show all options
            var academicYearsList = await _dbService.GetAcademicYearsAsync();
            AvailableFilterYears = new ObservableCollection<string>(academicYearsList);
            AvailableFilterClasses = new ObservableCollection<string>(await _dbService.GetAllClassesAsync());
            AvailableFilterSections = new ObservableCollection<string>(await _dbService.GetAllSectionsAsync());
        }
        finally
        {
            _isUpdatingCascading = false;
        }

        // Set loading state for filter data refresh
        IsLoading = true;

        try
        {
            Debug.WriteLine("=== ResetFiltersAsync STARTED ===");

            int totalCount = await _dbService.GetStudentsCountAsync();
            Debug.WriteLine($"Total students in DB: {totalCount}");

            // Set all to ALL mode (matches desktop)
            SelectedFilterYear = AllText;
            SelectedFilterClass = AllText;
            SelectedFilterSection = AllText;
            SearchText = string.Empty;

            // Clear items - desktop starts with empty display
            // ApplyFilter() will populate when user clicks Apply or when data loads
            Items.Clear();
            TotalRecords = totalCount;

            Debug.WriteLine($"Filters reset to All. Total students: {TotalRecords}");
            Debug.WriteLine($"Filtered items: {Items.Count}");
            Debug.WriteLine("=== ResetFiltersAsync COMPLETED ===");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"ERROR in ResetFiltersAsync: {ex.Message}");
            Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            _progressService.ShowNotification(NotificationType.Error, "Filters reset failed: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Delete all student data from SQLite database
    /// </summary>
    [RelayCommand]
    private void DeleteAllStudents()
    {
        // Show confirmation dialog
        var confirmDialog = new ConfirmDialog(
            "WARNING: This action cannot be undone!\n\nPlease confirm to Delete All Students?",
            "Delete All Students",
            "Delete All",
            "Cancel")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (confirmDialog.ShowDialog() != true)
            return;

        _ = DeleteAllStudentsAsync();
    }

    private async Task DeleteAllStudentsAsync()
    {
        IsLoading = true;

        try
        {
            await _dbService.DeleteAllStudentsAsync();

            // Clear the list
            Items.Clear();
            SelectedFilterYear = AllText;
            SelectedFilterClass = AllText;
            SelectedFilterSection = AllText;

            // Refresh options
            await LoadFilterOptionsAsync();

            _progressService.ShowNotification(NotificationType.Success, "All Data Deleted Successfully");
        }
        catch (Exception ex)
        {
            _progressService.ShowNotification(NotificationType.Error, "Delete failed: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Open Excel Modal - points the user to the traditional Excel modal
    /// </summary>
    [RelayCommand]
    private void OpenExcelModal()
    {
        Debug.WriteLine("=== TraditionalStudentListViewModel.OpenExcelModal ===");
        Debug.WriteLine("Excel modal functionality is available in Traditional page");

        // The actual modal opening is handled by TraditionalPage or MainViewModel
        _progressService.ShowNotification(NotificationType.Info, "Use the excel import from the modal");
    }

    /// <summary>
    /// Close Excel Modal
    /// </summary>
    [RelayCommand]
    private void CloseExcelModal()
    {
        Debug.WriteLine("=== TraditionalStudentListViewModel.CloseExcelModal ===");
    }

    /// <summary>
    /// Import Excel from modal button - points the user to the Traditional Page import
    /// </summary>
    [RelayCommand]
    private async Task ImportExcelFromModalAsync()
    {
        Debug.WriteLine("=== TraditionalStudentListViewModel.ImportExcelFromModalAsync ===");

        _progressService.ShowNotification(NotificationType.Info, "Please use the Import Excel button in Traditional Page for full functionality");
    }

    [RelayCommand]
    private void OpenDeleteClassModal()
    {
        IsDeleteClassModalOpen = true;
        SelectedDeleteModalYear = null;
        SelectedDeleteModalClass = null;
        SelectedDeleteModalSection = null;
        AvailableDeleteModalYears.Clear();
        AvailableDeleteModalClasses.Clear();
        AvailableDeleteModalSections.Clear();
        PreviewRecordCount = 0;
        _ = LoadDeleteModalDropdownsAsync();
    }

    [RelayCommand]
    private void CloseDeleteClassModal()
    {
        IsDeleteClassModalOpen = false;
    }

    [RelayCommand]
    private void OpenAddStudentModal()
    {
        IsEditMode = false;
        // Clear form fields
        InputStudentId = string.Empty;
        InputRollNo = string.Empty;
        InputStudentName = string.Empty;
        InputAcademicYear = string.Empty;
        InputClassName = string.Empty;
        InputSectionName = string.Empty;
        InputMobileNo = string.Empty;
        IsAddEditModalOpen = true;
        // Load dropdowns asynchronously - modal should open immediately
        Task.Run(async () => await LoadFormDropdownsAsync());
    }

    [RelayCommand]
    private void OpenEditStudentModal(StudentItem? student)
    {
        if (student == null) return;

        Debug.WriteLine($"OpenEditStudentModal for Student ID: {student.StudentId}");

        IsEditMode = true;
        EditingStudentDbId = student.Id;
        InputStudentId = student.StudentId;
        InputRollNo = student.RollNo;
        InputStudentName = student.StudentName;
        InputAcademicYear = student.AcademicYear;
        InputClassName = student.Branch;  // Maps to ClassName (UI: Class Name)
        InputSectionName = student.Semester;  // Maps to SectionName (UI: Section Name, DB: semester)
        InputMobileNo = student.MobileNo;
        IsAddEditModalOpen = true;

        Debug.WriteLine($"Opening Edit Modal - ClassName: '{InputClassName}', SectionName: '{InputSectionName}'");

        // Load dropdowns ASYNCHRONOUSLY - after modal opens
        Task.Run(async () => await LoadFormDropdownsAsync());
    }

    [RelayCommand]
    private void CloseAddEditModal()
    {
        IsAddEditModalOpen = false;
        IsEditMode = false;
        EditingStudentDbId = 0;
        InputStudentId = string.Empty;
        InputRollNo = string.Empty;
        InputStudentName = string.Empty;
        InputAcademicYear = string.Empty;
        InputClassName = string.Empty;
        InputSectionName = string.Empty;
        InputMobileNo = string.Empty;
    }

    [RelayCommand]
    private async Task SaveStudentAsync()
    {
        Debug.WriteLine("=== SaveStudentAsync STARTED ===");

        // Ensure we have student context record before saving (matches desktop)
        await EnsureStudentContextRecordAsync();

        var isClientMode = _appSettings.CurrentMode == AppConfiguration.OperationMode.Client;

        Debug.WriteLine($"IsEditMode: {IsEditMode}, IsClientMode: {isClientMode}");

        // Validate form data
        if (string.IsNullOrWhiteSpace(InputStudentId) ||
            string.IsNullOrWhiteSpace(InputRollNo) ||
            string.IsNullOrWhiteSpace(InputStudentName) ||
            string.IsNullOrWhiteSpace(InputAcademicYear) ||
            string.IsNullOrWhiteSpace(InputClassName) ||
            string.IsNullOrWhiteSpace(InputSectionName))
        {
            _progressService.ShowNotification(NotificationType.Warning, "Please fill in required fields: Student ID, Roll No, Student Name, Academic Year, Class Name, and Section Name.");
            Debug.WriteLine("Validation failed");
            return;
        }

        IsLoading = true;

        try
        {
            if (IsEditMode && EditingStudentDbId > 0)
            {
                Debug.WriteLine($"Calling UpdateStudentAsync for Id: {EditingStudentDbId}");
                // Update using UpdateStudentAsync to trigger exam name refresh
                await _dbService.UpdateStudentAsync(new StudentRecord
                {
                    Id = EditingStudentDbId,
                    StudentId = InputStudentId,
                    RollNo = InputRollNo,
                    StudentName = InputStudentName,
                    AcademicYear = InputAcademicYear,
                    ClassName = InputClassName,
                    SectionName = InputSectionName,
                    MobileNo = InputMobileNo,
                    Status = "With Data"
                });

                _progressService.ShowNotification(NotificationType.Success, "Record Updated Successfully");
                Debug.WriteLine("UpdateStudentAsync completed");
            }
            else
            {
                Debug.WriteLine("Inserting new student");
                await _dbService.InsertStudentAsync(new StudentRecord
                {
                    StudentId = InputStudentId,
                    RollNo = InputRollNo,
                    StudentName = InputStudentName,
                    AcademicYear = InputAcademicYear,
                    ClassName = InputClassName,
                    SectionName = InputSectionName,
                    MobileNo = InputMobileNo,
                    Status = "Student added manually"
                });

                _progressService.ShowNotification(NotificationType.Success, "Record Added Successfully");
                Debug.WriteLine("InsertStudentAsync completed");
            }

            CloseAddEditModal();
            await LoadDataAsync();
            Debug.WriteLine("=== SaveStudentAsync COMPLETED ===");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"SaveStudentAsync error: {ex.Message}");
            Debug.WriteLine($"Stack trace: {ex.StackTrace}");
            _progressService.ShowNotification(NotificationType.Error, "Failed to save the record: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async void DeleteStudent(StudentItem? student)
    {
        if (student == null) return;
        Debug.WriteLine("=== DeleteStudentAsync CALLED ===");

        var confirmDialog = new ConfirmDialog(
            $"Are you sure you want to delete: '{student.StudentName}' with ID: '{student.StudentId}'?",
            "Delete Student",
            "Delete",
            "Cancel")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (confirmDialog.ShowDialog() != true) return;

        IsLoading = true;

        try
        {
            await _dbService.DeleteStudentAsync(student.Id);

            // Check if all students are deleted - reset to show Import Excel button
            var newStudentCount = await _dbService.GetStudentsCountAsync();

            if (newStudentCount == 0)
            {
                Items.Clear();
                // Reset filters to show all options again
                await ResetFilters();
                await LoadFilterOptionsAsync();
                _progressService.ShowNotification(NotificationType.Success, "All Data Deleted Successfully");
                Debug.WriteLine("All students deleted, showing Import Excel");
            }
            else
            {
                // Reset filters to show all options again so user can create new class
                SelectedFilterYear = AllText;
                SelectedFilterClass = AllText;
                SelectedFilterSection = AllText;

                // Force update cascading options to show all available options
                var academicYearsList = await _dbService.GetAcademicYearsAsync();
                AvailableFilterYears = new ObservableCollection<string>(academicYearsList);
                AvailableFilterClasses = new ObservableCollection<string>(await _dbService.GetAllClassesAsync());
                AvailableFilterSections = new ObservableCollection<string>(await _dbService.GetAllSectionsAsync());

                await LoadDataAsync();
                _progressService.ShowNotification(NotificationType.Success, "Record Deleted Successfully");

                // Force UI update - ensure the ListView header and empty state update
                OnPropertyChanged(nameof(Items));
                OnPropertyChanged(nameof(SelectedFilterYear));
                OnPropertyChanged(nameof(SelectedFilterClass));
                OnPropertyChanged(nameof(SelectedFilterSection));
            }
        }
        catch (Exception ex)
        {
            _progressService.ShowNotification(NotificationType.Error, "Failed to delete the record: " + ex.Message);
            Debug.WriteLine($"ERROR: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task ExecuteDeleteClassStudentsAsync()
    {
        if (SelectedDeleteModalYear == null || SelectedDeleteModalClass == null || SelectedDeleteModalSection == null)
        {
            _progressService.ShowNotification(NotificationType.Warning, "Please select Year, Class, and Section");
            return;
        }

        IsLoading = true;

        try
        {
            var targetYear = SelectedDeleteModalYear;
            var targetClass = SelectedDeleteModalClass;
            var targetSection = SelectedDeleteModalSection;

            // Get total count before deletion
            var totalCountBefore = await _dbService.GetStudentsCountAsync();

            await Task.Delay(100);

            // Delete by ACADEMIC_YEAR + CLASS_NAME + SECTION_NAME
            await _dbService.DeleteStudentsByClassYearSectionAsync(targetClass, targetYear, targetSection);

            await Task.Delay(100);

            // Get new count after deletion
            var newCount = await _dbService.GetStudentsCountAsync();
            var deletedCount = totalCountBefore - newCount;

            IsDeleteClassModalOpen = false;

            await Task.Delay(200);

            // Update UI
            await UpdateUIAfterDeletion(SelectedDeleteModalClass, SelectedDeleteModalYear, SelectedDeleteModalSection);

            _progressService.ShowNotification(NotificationType.Success,
                $"Deleted {deletedCount} students from {SelectedDeleteModalYear} - {SelectedDeleteModalClass} - {SelectedDeleteModalSection}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"ERROR deleting: {ex.Message}");
            _progressService.ShowNotification(NotificationType.Error, "Delete failed: " + ex.Message);
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task DeleteFilteredStudentsAsync()
    {
        var filteredStudents = Items.ToList();
        if (filteredStudents.Count == 0)
        {
            _progressService.ShowNotification(NotificationType.Warning, "No students to delete in current view");
            return;
        }

        // Get context for deletion
        string? academicYear = SelectedFilterYear == AllText ? null : (SelectedFilterYear == "N/A" ? null : SelectedFilterYear);
        string? className = SelectedFilterClass == AllText ? null : (SelectedFilterClass == "N/A" ? null : SelectedFilterClass);
        string? sectionName = SelectedFilterSection == AllText ? null : (SelectedFilterSection == "N/A" ? null : SelectedFilterSection);

        // Format details for confirmation
        var detailsParts = new List<string>();
        if (academicYear != null) detailsParts.Add(academicYear);
        if (className != null) detailsParts.Add(className);
        if (sectionName != null) detailsParts.Add(sectionName);
        string detailsStr = detailsParts.Count > 0 ? string.Join(" - ", detailsParts) : "All students";

        var confirmDialog = new ConfirmDialog(
            $"Are you sure you want to delete all {filteredStudents.Count} students displayed?\n\nDetails: {detailsStr}",
            "Delete Students",
            "Delete All",
            "Cancel")
        {
            Owner = System.Windows.Application.Current.MainWindow
        };

        if (confirmDialog.ShowDialog() != true)
            return;

        IsLoading = true;

        try
        {
            int deletedCount = 0;
            // Delete by ACADEMIC_YEAR + CLASS_NAME + SECTION_NAME
            if (academicYear != null)
            {
                deletedCount = await _dbService.DeleteStudentsByClassYearSectionAsync(className!, academicYear, sectionName!);

                _progressService.ShowNotification(
                    NotificationType.Success,
                    $"Deleted {deletedCount} students");
            }
            else
            {
                // Delete all
                foreach (var student in filteredStudents)
                {
                    await _dbService.DeleteStudentAsync(student.Id);
                }
                deletedCount = filteredStudents.Count;

                _progressService.ShowNotification(
                    NotificationType.Success,
                    $"Deleted {deletedCount} students");
            }

            // Reset UI after deletion
            await UpdateUIAfterDeletion(className, academicYear, sectionName);

            if (deletedCount > 0)
            {
                _progressService.ShowNotification(NotificationType.Success, $"All selected {deletedCount} Students Deleted Successfully");
            }
        }
        catch (Exception ex)
        {
            _progressService.ShowNotification(NotificationType.Error, $"Delete failed: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Open Sync Modal - loads filter spaces and opens modal
    /// </summary>
    [RelayCommand]
    private async Task OpenSyncModalAsync()
    {
        Debug.WriteLine("=== OpenSyncModalAsync ===");

        try
        {
            if (_syncService != null)
            {
                await _syncService.InitializeAsync();

                var syncOptions = _syncService.GetSyncFilterOptions();
                SyncModalSpaces = syncOptions.spaces;
                SyncModalYears = syncOptions.years;
                SyncModalClasses = syncOptions.classes;
                SyncModalSections = syncOptions.sections;

                // Reset selections
                SelectedSyncModalSpace = null;
                SelectedSyncModalYear = null;
                SelectedSyncModalClass = null;
                SelectedSyncModalSection = null;

                // Open modal
                IsSyncModalOpen = true;

                Debug.WriteLine($"=== SYNC MODAL OPENED ===");
                Debug.WriteLine($"Spaces: {SyncModalSpaces.Count}");
                Debug.WriteLine($"Years: {SyncModalYears.Count}");
                Debug.WriteLine($"Classes: {SyncModalClasses.Count}");
                Debug.WriteLine($"Sections: {SyncModalSections.Count}");
            }
            else
            {
                _progressService.ShowNotification(NotificationType.Error, "Sync service not available. Click on Sync Students button from the top tab options");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error opening sync modal: {ex.Message}");
            _progressService.ShowNotification(NotificationType.Error, $"Error opening sync modal: {ex.Message}");
        }
    }

    /// <summary>
    /// Close Sync Modal
    /// </summary>
    [RelayCommand]
    private void CloseSyncModal()
    {
        Debug.WriteLine("=== CloseSyncModal ===");
        IsSyncModalOpen = false;
    }

    /// <summary>
    /// Execute Sync from Modal - calls SyncService with WebView2 + JS extraction
    /// </summary>
    [RelayCommand]
    private async Task ExecuteSyncModalAsync()
    {
        Debug.WriteLine("=== ExecuteSyncModalAsync ===");

        // Validation: Space must be selected
        if (string.IsNullOrWhiteSpace(SelectedSyncModalSpace) || SelectedSyncModalSpace == AllText)
        {
            _progressService.ShowNotification(NotificationType.Warning, "Please select a Space");
            return;
        }

        if (_syncService == null)
        {
            _progressService.ShowNotification(NotificationType.Error, "Sync service not available");
            return;
        }

        IsLoading = true;
        IsSyncModalOpen = false;
        StartProgress("Syncing");

        try
        {
            Debug.WriteLine($"=== SYNC STARTING ===");
            Debug.WriteLine($"Space: {SelectedSyncModalSpace}");
            Debug.WriteLine($"Year: {SelectedSyncModalYear ?? "All"}");
            Debug.WriteLine($"Class: {SelectedSyncModalClass ?? "All"}");
            Debug.WriteLine($"Section: {SelectedSyncModalSection ?? "All"}");

            // Subscribe to sync progress events
            EventHandler<SyncProgressEventArgs>? progressHandler = (s, e) =>
            {
                _progressService.UpdateProgress(e.Percent, e.Message);

                if (e.Total > 0)
                {
                    Debug.WriteLine($"Sync Progress: {e.Percent}% - {e.Message} ({e.Current}/{e.Total})");
                }
                else
                {
                    Debug.WriteLine($"Sync Status: {e.Message}");
                }
            };

            _syncService.OnSyncProgress += progressHandler;

            // Execute sync with modal parameters
            // Use the new method that accepts modal selections
            var result = await _syncService.ExecuteSingleSyncWithModalAsync(
                SelectedSyncModalSpace,
                SelectedSyncModalYear,
                SelectedSyncModalClass,
                SelectedSyncModalSection);

            _syncService.OnSyncProgress -= progressHandler;

            if (result.Success)
            {
                Debug.WriteLine($"=== SYNC COMPLETE ===");
                Debug.WriteLine($"Total synced: {result.TotalSynced}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Success, $"Sync complete: {result.TotalSynced} records");

                // Reload data to show synced records
                await LoadDataAsync();
            }
            else
            {
                Debug.WriteLine($"=== SYNC FAILED ===");
                Debug.WriteLine($"Error: {result.ErrorMessage}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Error, $"Sync failed: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"=== SYNC ERROR ===");
            Debug.WriteLine($"Exception: {ex.Message}");
            Debug.WriteLine($"Stack: {ex.StackTrace}");

            _progressService.StopProgress();
            _progressService.ShowNotification(NotificationType.Error, $"Sync error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sync all students - Triggers Android app data wipe then full fetch
    /// </summary>
    [RelayCommand]
    private async Task SyncAllStudentsAsync()
    {
        Debug.WriteLine("=== SyncAllStudentsAsync ===");

        if (_syncService == null)
        {
            _progressService.ShowNotification(NotificationType.Error, "Sync service not available");
            return;
        }

        IsLoading = true;
        StartProgress("Syncing");

        try
        {
            _progressService.ShowNotification(NotificationType.Info, "Syncing all students...");

            // Subscribe to sync progress events
            EventHandler<SyncProgressEventArgs>? progressHandler = (s, e) =>
            {
                _progressService.UpdateProgress(e.Percent, e.Message);

                if (e.Total > 0)
                {
                    Debug.WriteLine($"Sync All Progress: {e.Percent}% - {e.Message} ({e.Current}/{e.Total})");
                }
                else
                {
                    Debug.WriteLine($"Sync All Status: {e.Message}");
                }
            };

            _syncService.OnSyncProgress += progressHandler;

            // Execute sync all
            var result = await _syncService.ExecuteSyncAllAsync();

            _syncService.OnSyncProgress -= progressHandler;

            if (result.Success)
            {
                Debug.WriteLine($"=== SYNC ALL COMPLETE ===");
                Debug.WriteLine($"Total synced: {result.TotalSynced}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Success, $"Sync complete: {result.TotalSynced} records");

                // Reload data to show synced records
                await LoadDataAsync();
            }
            else
            {
                Debug.WriteLine($"=== SYNC ALL FAILED ===");
                Debug.WriteLine($"Error: {result.ErrorMessage}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Error, $"Sync failed: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"=== SYNC ALL ERROR ===");
            Debug.WriteLine($"Exception: {ex.Message}");
            Debug.WriteLine($"Stack: {ex.StackTrace}");

            _progressService.StopProgress();
            _progressService.ShowNotification(NotificationType.Error, $"Sync error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Sync students - Single student sync using MAC_ID or START_TIME
    /// </summary>
    [RelayCommand]
    private async Task SyncStudentsAsync()
    {
        Debug.WriteLine("=== SyncStudentsAsync ===");

        if (_syncService == null)
        {
            _progressService.ShowNotification(NotificationType.Error, "Sync service not available");
            return;
        }

        IsLoading = true;
        StartProgress("Syncing");

        try
        {
            _progressService.ShowNotification(NotificationType.Info, "Syncing students...");

            // Subscribe to sync progress events
            EventHandler<SyncProgressEventArgs>? progressHandler = (s, e) =>
            {
                _progressService.UpdateProgress(e.Percent, e.Message);

                if (e.Total > 0)
                {
                    Debug.WriteLine($"Sync Progress: {e.Percent}% - {e.Message} ({e.Current}/{e.Total})");
                }
                else
                {
                    Debug.WriteLine($"Sync Status: {e.Message}");
                }
            };

            _syncService.OnSyncProgress += progressHandler;

            // Execute single sync
            var result = await _syncService.ExecuteSingleSyncAsync(
                SelectedFilterSpace == AllText ? null : SelectedFilterSpace,
                SelectedFilterYear == AllText ? null : SelectedFilterYear,
                SelectedFilterClass == AllText ? null : SelectedFilterClass,
                SelectedFilterSection == AllText ? null : SelectedFilterSection);

            _syncService.OnSyncProgress -= progressHandler;

            if (result.Success)
            {
                Debug.WriteLine($"=== SYNC COMPLETE ===");
                Debug.WriteLine($"Total synced: {result.TotalSynced}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Success, $"Sync complete: {result.TotalSynced} records");

                // Reload data to show synced records
                await LoadDataAsync();
            }
            else
            {
                Debug.WriteLine($"=== SYNC FAILED ===");
                Debug.WriteLine($"Error: {result.ErrorMessage}");

                _progressService.StopProgress();
                _progressService.ShowNotification(NotificationType.Error, $"Sync failed: {result.ErrorMessage}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"=== SYNC ERROR ===");
            Debug.WriteLine($"Exception: {ex.Message}");
            Debug.WriteLine($"Stack: {ex.StackTrace}");

            _progressService.StopProgress();
            _progressService.ShowNotification(NotificationType.Error, $"Sync error: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Download Excel template with headers from SettingsView.ExcelHeaders
    /// </summary>
    [RelayCommand]
    private void DownloadExcelTemplate()
    {
        Debug.WriteLine("=== DownloadExcelTemplate ===");

        try
        {
            // Get headers from SettingsView.ExcelHeaders
            var settingsViewModel = TORLANIX.ViewModels.SettingsViewModel.Instance;
            var headers = settingsViewModel.ExcelHeaders.ToArray();

            if (headers.Length == 0)
            {
                _progressService.ShowNotification(NotificationType.Error, "No Excel template headers configured. Headers will be set During Sync.");
                return;
            }

            // Create Excel template using ClosedXML
            using var workbook = new ClosedXML.Excel.XLWorkbook();
            var worksheet = workbook.Worksheets.Add("Template");

            // Add headers
            for (int i = 0; i < headers.Length; i++)
            {
                worksheet.Cell(1, i + 1).Value = headers[i];
            }

            // Add sample row
            var sampleData = new[] { "STD001", "1", "John Doe", "2025", "B.Tech", "CSE", "9876543210" };
            for (int i = 0; i < Math.Min(headers.Length, sampleData.Length); i++)
            {
                worksheet.Cell(2, i + 1).Value = sampleData[i];
            }

            // Style headers (bold)
            var headerRow = worksheet.Row(1);
            headerRow.Style.Font.Bold = true;

            // Save file dialog
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Excel Template",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = ".xlsx",
                FileName = $"Student_Template_{DateTime.Now:yyyyMMdd}.xlsx"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                workbook.SaveAs(saveFileDialog.FileName);
                _progressService.ShowNotification(NotificationType.Success, $"Template saved: {Path.GetFileName(saveFileDialog.FileName)}");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Download template error: {ex.Message}");
            _progressService.ShowNotification(NotificationType.Error, $"Error downloading template: {ex.Message}");
        }
    }

    /// <summary>
    /// Import data from Excel file with strict validation (matches desktop)
    /// </summary>
    [RelayCommand]
    private async Task ImportExcelAsync()
    {
        Debug.WriteLine("=== ImportExcelAsync ===");

        try
        {
            // File dialog
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select Excel File",
                Filter = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls",
                DefaultExt = ".xlsx"
            };

            if (openFileDialog.ShowDialog() != true)
                return;

            IsLoading = true;
            StartProgress("Importing");

            _progressService.UpdateProgress(10, "Reading file...");

            // Read Excel file
            var fileName = openFileDialog.FileName;
            var isXlsx = Path.GetExtension(fileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);

            List<List<string>>? preview;

            if (isXlsx)
            {
                preview = await Task.Run(() =>
                {
                    using var workbook = new ClosedXML.Excel.XLWorkbook(fileName);
                    var worksheet = workbook.Worksheets.First();
                    var rows = new List<List<string>>();
                    var usedRange = worksheet.RangeUsed();
                    if (usedRange == null) return rows;

                    for (int row = 1; row <= usedRange.LastRow().RowNumber(); row++)
                    {
                        var rowData = new List<string>();
                        for (int col = 1; col <= usedRange.LastColumn().ColumnNumber(); col++)
                        {
                            var cell = worksheet.Cell(row, col);
                            rowData.Add(cell.GetValue<string>() ?? string.Empty);
                        }
                        rows.Add(rowData);
                    }
                    return rows;
                });
            }
            else
            {
                _progressService.ShowNotification(NotificationType.Error, "Only .xlsx files are supported. Please convert .xls to .xlsx");
                _progressService.StopProgress();
                IsLoading = false;
                return;
            }

            _progressService.UpdateProgress(30, "Validating headers...");

            Debug.WriteLine($"=== EXCEL IMPORT DEBUG ===");
            Debug.WriteLine($"File path: {fileName}");
            Debug.WriteLine($"Preview row count: {preview.Count}");
            Debug.WriteLine($"Preview[0] header: [{string.Join(", ", preview.Count > 0 ? preview[0] : new List<string> { "EMPTY" })}]");

            if (preview == null || preview.Count == 0)
            {
                _progressService.ShowNotification(NotificationType.Error, "Excel file is empty or has no data");
                _progressService.StopProgress();
                IsLoading = false;
                return;
            }

            // STRICT header validation using SettingsView.ExcelHeaders
            var settingsViewModel = TORLANIX.ViewModels.SettingsViewModel.Instance;
            var requiredHeaders = settingsViewModel.ExcelHeaders
                .Select(h => h.Trim().ToUpperInvariant())
                .ToHashSet();

            var excelHeaders = preview[0].Select(h => h.Trim().ToUpperInvariant()).ToList();

            // Find missing required headers
            var missingHeaders = requiredHeaders.Where(h => !excelHeaders.Contains(h)).ToList();

            // Find extra headers (not in required list)
            var extraHeaders = excelHeaders.Where(h => !requiredHeaders.Contains(h)).ToList();

            Debug.WriteLine($"Required headers ({requiredHeaders.Count}): [{string.Join(", ", requiredHeaders)}]");
            Debug.WriteLine($"Excel headers ({excelHeaders.Count}): [{string.Join(", ", excelHeaders)}]");
            Debug.WriteLine($"Missing headers ({missingHeaders.Count}): [{string.Join(", ", missingHeaders)}]");
            Debug.WriteLine($"Extra headers ({extraHeaders.Count}): [{string.Join(", ", extraHeaders)}]");

            // STRICT validation: Reject if ANY required header is missing OR any extra headers present
            if (missingHeaders.Count > 0 || extraHeaders.Count > 0)
            {
                var errorMsg = missingHeaders.Count > 0
                    ? $"Missing required headers: {string.Join(", ", missingHeaders)}"
                    : $"Extra headers not in template: {string.Join(", ", extraHeaders)}";

                _progressService.ShowNotification(NotificationType.Error, $"Header mismatch! {errorMsg}. Excel file must contain EXACTLY these columns: {string.Join(", ", requiredHeaders)}");
                Debug.WriteLine($"REJECTED: {errorMsg}");
                _progressService.StopProgress();
                IsLoading = false;
                return;
            }

            _progressService.ShowNotification(NotificationType.Info, "Validation passed! Processing...");

            Debug.WriteLine($"=== EXCEL IMPORT DEBUG ===");
            Debug.WriteLine($"Preview row count: {preview.Count}");
            Debug.WriteLine($"Preview[0] header: [{string.Join(", ", preview[0])}]");

            _progressService.UpdateProgress(50, "Parsing records...");

            // Parse records (pass true to indicate Excel import route)
            var records = await _dbService.ParseExcelRecordsConvertedForPreviewAsync(preview, true);

            Debug.WriteLine($"Records Count after parsing: {records.Count}");
            Debug.WriteLine($"Expected files: {preview.Count - 1}, Got records: {records.Count}");

            _progressService.UpdateProgress(70, $"Parsed {records.Count} records");

            // Match records with target years (handles empty/N/A ACADEMIC_YEAR)
            try
            {
                records = await _dbService.MatchIdsToTargetYearAsync(records);
                Debug.WriteLine($"Records after target year matching: {records.Count}");
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Warning: Target year matching failed: {ex.Message}");
            }

            _progressService.UpdateProgress(75, "Preparing to save...");

            if (records.Count > 0)
            {
                _progressService.UpdateProgress(80, $"Inserting {records.Count} records...");

                // Debug: Verify column distribution before insertion
                var yearCount = records.Count(r => !string.IsNullOrEmpty(r.AcademicYear));
                var classCount = records.Count(r => !string.IsNullOrEmpty(r.ClassName));
                var sectionCount = records.Count(r => !string.IsNullOrEmpty(r.SectionName));

                Debug.WriteLine($"=== EXCEL BULK INSERT DEBUG ===");
                Debug.WriteLine($"Total records: {records.Count}");
                Debug.WriteLine($"Records with ACADEMIC_YEAR: {yearCount}");
                Debug.WriteLine($"Records with CLASS_NAME: {classCount}");
                Debug.WriteLine($"Records with SECTION_NAME: {sectionCount}");

                // Log first 3 records to see what data we're inserting
                for (int i = 0; i < Math.Min(3, records.Count); i++)
                {
                    var r = records[i];
                    Debug.WriteLine($"Record[{i}]: STUDENT_ID={r.StudentId}, ACADEMIC_YEAR='{r.AcademicYear}', CLASS='{r.ClassName}', SECTION='{r.SectionName}'");
                }

                // SAVE EXCEL RECORDS BEFORE ANY CLEANUP - To clear residual data from old DB
                _progressService.UpdateProgress(80, "Clearing old database...");
                await _dbService.ClearAndInsertRecordsAsync(records);

                _progressService.UpdateProgress(100, "Import complete!");
                _progressService.StopProgress();

                _progressService.ShowNotification(NotificationType.Success, $"Import Complete!\nTotal Records: {records.Count}");
            }
            else
            {
                _progressService.UpdateProgress(100, "Import failed - no records found!");
                _progressService.StopProgress();

                _progressService.ShowNotification(NotificationType.Warning, "Import Error: No valid records found in the data");
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Import error: {ex.Message}");
            _progressService.StopProgress();
            _progressService.ShowNotification(NotificationType.Error, $"Error importing excel sheet: {ex.Message}");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // === Update Exam Names Modal ===

    private List<ExamMapping> _allExamMappings = new();

    /// <summary>
    /// Open the Update Exam Names modal and load filter options and exam mappings.
    /// </summary>
    [RelayCommand]
    private async Task OpenUpdateExamNamesModalAsync()
    {
        Debug.WriteLine("=== OpenUpdateExamNamesModalAsync ===");
        IsUpdateExamNamesModalOpen = true;

        try
        {
            // Load exam mappings from SQLite
            _allExamMappings = await _dbService.GetExamMappingsAsync();

            // Extract distinct years and classes for dropdowns
            var years = _allExamMappings.Select(m => m.AcademicYear).Where(y => !string.IsNullOrEmpty(y)).Distinct().OrderBy(y => y).ToList();
            var classes = _allExamMappings.Select(m => m.ClassName).Where(c => !string.IsNullOrEmpty(c)).Distinct().OrderBy(c => c).ToList();

            AvailableExamUpdateYears = new ObservableCollection<string>(years);
            AvailableExamUpdateClasses = new ObservableCollection<string>(classes);

            // Show all exams initially
            FilteredExamMappings = new ObservableCollection<ExamMapping>(_allExamMappings);

            Debug.WriteLine($"Loaded Years: {AvailableExamUpdateYears.Count}, Classes: {AvailableExamUpdateClasses.Count}, Exams: {FilteredExamMappings.Count}");
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Error loading exam mappings: {ex.Message}");
            _progressService.ShowNotification(NotificationType.Error, $"Failed to load exams: {ex.Message}");
        }
    }

    /// <summary>
    /// Filter exam mappings based on selected year and class.
    /// Called when SelectedExamUpdateYear or SelectedExamUpdateClass changes.
    /// </summary>
    private void FilterExamsForNameUpdate()
    {
        var filtered = _allExamMappings.AsEnumerable();

        if (!string.IsNullOrEmpty(SelectedExamUpdateYear) && SelectedExamUpdateYear != AllText && SelectedExamUpdateYear != "N/A")
            filtered = filtered.Where(m => m.AcademicYear == SelectedExamUpdateYear);
        if (!string.IsNullOrEmpty(SelectedExamUpdateClass) && SelectedExamUpdateClass != AllText && SelectedExamUpdateClass != "N/A")
            filtered = filtered.Where(m => m.ClassName == SelectedExamUpdateClass);

        FilteredExamMappings = new ObservableCollection<ExamMapping>(filtered);
        Debug.WriteLine($"Filtered exams: {FilteredExamMappings.Count} (Year={SelectedExamUpdateYear}, Class={SelectedExamUpdateClass})");
    }

    /// <summary>
    /// Close the Update Exam Names modal and reset state.
    /// </summary>
    [RelayCommand]
    private void CloseUpdateExamNamesModal()
    {
        Debug.WriteLine("=== CloseUpdateExamNamesModal ===");
        IsUpdateExamNamesModalOpen = false;
        SelectedExamUpdateYear = null;
        SelectedExamUpdateClass = null;
        AvailableExamUpdateYears.Clear();
        AvailableExamUpdateClasses.Clear();
        FilteredExamMappings.Clear();
        _allExamMappings.Clear();
    }
}
