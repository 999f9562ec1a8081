/*
 * Code-behind for the add-exam page. It sets the view model as the binding context, initializes it
 * with the school id and an optional template name, and lets a double click on the exam grid run
 * the edit command.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TORLANIX.ViewModels.Subscription;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Views.Subscription.ExamManagement;

public partial class AddExamPage : UserControl
{
    private readonly AddExamViewModel _viewModel;

    public AddExamPage(int schoolId, string? templateName = null)
    : this(App.AppHost.Services.GetRequiredService<AddExamViewModel>(), schoolId, templateName)
    {
    }

    public AddExamPage(AddExamViewModel viewModel, int schoolId, string? templateName = null)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.Initialize(schoolId, templateName);
    }

    private void dgExams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Runs the edit only when a row is selected and CanExecute allows it, so a double click
        // with no row selected does nothing.
        if (dgExams.SelectedItem != null && _viewModel.EditExamCommand.CanExecute(null))
            _viewModel.EditExamCommand.Execute(null);
    }
}
