/*
 * Settings page that binds a DropdownSettingsViewModel as its DataContext and initializes it for
 * one school; the schoolId-only constructor resolves the view model from the application host's
 * services.
 */
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.Settings
{
    public partial class DropdownSettingsPage : UserControl
    {
        private readonly DropdownSettingsViewModel _viewModel;

        public DropdownSettingsPage(int schoolId) : this(App.AppHost.Services.GetRequiredService<DropdownSettingsViewModel>(), schoolId)
        {
        }

        public DropdownSettingsPage(DropdownSettingsViewModel viewModel, int schoolId)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            // Initialization happens once, at construction, not on each Loaded event.
            _viewModel.Initialize(schoolId);
        }
    }
}
