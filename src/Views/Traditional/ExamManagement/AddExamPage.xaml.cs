/*
 * Code-behind for the exam page. It binds an AddExamViewModel that is initialized with the school
 * id and an optional template name, and it turns a double-click on a grid row into the view
 * model's edit command.
 */
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;
using System.Windows.Input;

namespace TORLANIX.Views.Traditional.ExamManagement
{
    public partial class AddExamPage : UserControl
    {
        private readonly AddExamViewModel _viewModel;

        // ── Resolves the ViewModel from the host container ───────────────────
        public AddExamPage(int schoolId, string? templateName = null)
            : this(App.AppHost.Services.GetRequiredService<AddExamViewModel>(),
                   schoolId, templateName) { }

        // ── Constructor with an explicit ViewModel ───────────────────────────
        public AddExamPage(AddExamViewModel viewModel, int schoolId, string? templateName = null)
        {
            // The first constructor resolves the view model from the application host and forwards
            // the same school id and template name here.
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.Initialize(schoolId, templateName);
        }

        // ── Row double-click → edit ───────────────────────────────────────────
        private void dgExams_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The edit command runs only when a row is selected and CanExecute(null) is true. A
            // double-click with no selection does nothing.
            if (dgExams.SelectedItem != null && _viewModel.EditExamCommand.CanExecute(null))
                _viewModel.EditExamCommand.Execute(null);
        }
    }
}
