/*
 * Code-behind for the answer-sheet page. Each button handler shows a Windows file dialog and, only
 * when the user confirms it, passes the chosen path or paths to a command on the view model, which
 * does the actual work. The view model is also the binding context, and it is initialized with the
 * school id before any handler can run.
 */
using System.Windows;
using System.Windows.Controls;
using TORLANIX.ViewModels.Subscription;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace TORLANIX.Views.Subscription.AnswerSheet;

public partial class AnswerSheetPage : UserControl
{
    private readonly AnswerSheetViewModel _viewModel;

    /// <summary>
    /// Resolves the view model from the application's service container, so callers only have to
    /// supply the school id.
    /// </summary>
    public AnswerSheetPage(int schoolId)
    : this(App.AppHost.Services.GetRequiredService<AnswerSheetViewModel>(), schoolId)
    { }

    public AnswerSheetPage(AnswerSheetViewModel viewModel, int schoolId)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        // Initialize runs after DataContext is set, so bindings already point at this view model
        // when it loads data for the school.
        viewModel.Initialize(schoolId);
    }

    private async void btnBrowseOmr_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, so cancelling or closing the dialog gives false or
        // null and the command is not run.
        if (dialog.ShowDialog() == true)
            await _viewModel.BrowseOmrCommand.ExecuteAsync(dialog.FileNames);
    }

    private async void btnUploadExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Excel|*.xlsx" };
        if (dialog.ShowDialog() == true)
            await _viewModel.UploadExcelCommand.ExecuteAsync(dialog.FileName);
    }

    private void btnSampleExcel_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = "AnswerKey_Sample.xlsx"
        };
        if (dialog.ShowDialog() == true)
            _viewModel.SaveSampleExcelCommand.Execute(dialog.FileName);
    }

    private void btnDownloadSavedExcel_Click(object sender, RoutedEventArgs e)
    {
        // A selected exam with Id -1 is skipped just like having no selection, so no save dialog
        // opens.
        if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1) return;

        var dialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx",
            FileName = $"AnswerKey_{_viewModel.SelectedExam.DisplayText.Replace(" | ", "_")}.xlsx"
        };
        if (dialog.ShowDialog() == true)
            _viewModel.ExportExcelCommand.Execute(dialog.FileName);
    }
}
