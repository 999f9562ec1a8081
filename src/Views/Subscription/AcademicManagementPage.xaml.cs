/*
 * Sets up a user control whose data context is a view model, resolved from the application's
 * service container unless the caller passes one, and initializes that view model for the given
 * school id.
 */
using TORLANIX.ViewModels.Subscription;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace TORLANIX.Views.Subscription
{
    public partial class AcademicManagementPage : UserControl
    {
        private readonly AcademicManagementViewModel _viewModel;

        public AcademicManagementPage(int schoolId) : this(App.AppHost.Services.GetRequiredService<AcademicManagementViewModel>(), schoolId)
        {
        }

        public AcademicManagementPage(AcademicManagementViewModel viewModel, int schoolId)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            _viewModel.Initialize(schoolId);
        }
    }
}
