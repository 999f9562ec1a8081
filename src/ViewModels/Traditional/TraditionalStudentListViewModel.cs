using System.Collections.ObjectModel;
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using Newtonsoft.Json;
using TORLANIX.Models;
using TORLANIX.Models.Dtos;
using TORLANIX.ViewModels;
using TORLANIX.Services;
using TORLANIX.Services.Abstractions;
using CommunityToolkit.Mvvm.Messaging;
using TORLANIX.Messages;
using TORLANIX.Models.POCO;
using System.Threading.Channels;

namespace TORLANIX.ViewModels.Traditional;

public partial class TraditionalStudentListViewModel : ObservableObject
{
    #region Properties

    [ObservableProperty]
    public partial ObservableCollection<string> FilterSections { get; set; } = new();
    [ObservableProperty]
    public partial string SelectedFilterYear { get; set; } = "All";
    [ObservableProperty]
    public partial string SelectedFilterClass { get; set; } = "All";
    [ObservableProperty]
    public partial string SelectedFilterSection { get; set; } = "All";

    [ObservableProperty]
    public partial string SearchText { get; set; } = string.Empty;

    [ObservableProperty]
    public partial int TotalStudentsCount { get; set; }



    [ObservableProperty]
    public partial bool IsSyncing { get; set; }

    [ObservableProperty]
    public partial string SyncStatus { get; set; } = "Ready to sync";

    [ObservableProperty]
    public partial bool IsSyncModalOpen { get; set; } = false;

    [ObservableProperty]
    public partial ObservableCollection<string> ModalAcademicYears { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<string> ModalClasses { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<string> ModalSections { get; set; } = new();

    [ObservableProperty]
    public partial string SelectedModalYear { get; set; } = "All";

    [ObservableProperty]
    public partial string SelectedModalClass { get; set; } = "All";

    [ObservableProperty]
    public partial string SelectedModalSection { get; set; } = "All";

    [ObservableProperty]
    public partial bool IsUpdateExamNamesModalOpen { get; set; } = false;

    [ObservableProperty]
    public partial ObservableCollection<string> ExamUpdateYears { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<string> ExamUpdateClasses { get; set; } = new();

    [ObservableProperty]
    public partial string SelectedExamUpdateYear { get; set; } = "All";

    [ObservableProperty]
    public partial string SelectedExamUpdateClass { get; set; } = "All";

    [ObservableProperty]
    public partial ObservableCollection<ExamChoice> AvailableExamsForNameUpdate { get; set; } = new();

    [ObservableProperty]
    public partial ExamChoice? SelectedExamForNameUpdate { get; set; } = null;

    [ObservableProperty]
    public partial bool IsExcelModalOpen { get; set; } = false;

    [ObservableProperty]
    public partial bool IsDeleteClassModalOpen { get; set; } = false;

    [ObservableProperty]
    public partial ObservableCollection<string> DeleteModalAcademicYears { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<string> DeleteModalClasses { get; set; } = new();

    [ObservableProperty]
    public partial ObservableCollection<string> DeleteModalSections { get; set; } = new();

    [ObservableProperty]
    public partial string SelectedDeleteModalYear { get; set; } = "All";

    [ObservableProperty]
    public partial string SelectedDeleteModalClass { get; set; } = "All";

    [ObservableProperty]
    public partial string SelectedDeleteModalSection { get; set; } = "All";

    [ObservableProperty]
    public partial int DeleteModalMatchCount { get; set; } = 0;

    [ObservableProperty]
    public partial string DeleteModalPreviewText { get; set; } = "No students found.";


    #endregion

}
