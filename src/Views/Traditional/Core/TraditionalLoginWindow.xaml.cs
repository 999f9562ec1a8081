/*
 * PIN login window bound to TraditionalLoginViewModel. The constructor initializes the view model
 * with the school id and subscribes to its LoginSuccess and NavigateBack events. Those handlers
 * open the dashboard or the institute check window as the new main window and close this one. The
 * PIN lives in either a password box or a plain text box, and a toggle copies it between them
 * before swapping which one is visible.
 */
using TORLANIX.ViewModels.Traditional;
using TORLANIX.Views.Common;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.Core
{
    public partial class TraditionalLoginWindow : Window
    {
        private readonly TraditionalLoginViewModel _viewModel;
        private readonly int _schoolId;

        // Parameterless — resolves the ViewModel from the host container
        public TraditionalLoginWindow()
            : this(App.AppHost.Services.GetRequiredService<TraditionalLoginViewModel>(), 0) { }

        // With params — preferred by ActivatorUtilities
        [ActivatorUtilitiesConstructor]
        public TraditionalLoginWindow(TraditionalLoginViewModel viewModel, int schoolId)
        {
            InitializeComponent();
            Title = "PRIDAVIO v1.0.56 - Login";
            _viewModel = viewModel;
            _schoolId = schoolId;
            DataContext = viewModel;

            // The parameterless constructor reaches this point with school id 0.
            viewModel.Initialize(schoolId);
            viewModel.LoginSuccess += OnLoginSuccess;
            viewModel.NavigateBack += OnNavigateBack;
        }

        private void btnLogin_Click(object sender, RoutedEventArgs e)
        {
            // Reads whichever box is visible. The hidden box may be stale, because text is copied
            // only when toggling.
            var pin = txtPin.Visibility == Visibility.Visible ? txtPin.Password : txtPinVisible.Text;
            // The command runs only if CanExecute accepts this PIN, so an invalid PIN does nothing
            // here.
            if (_viewModel.LoginCommand.CanExecute(pin))
                _viewModel.LoginCommand.Execute(pin);
        }

        private void btnShowPass_Click(object sender, RoutedEventArgs e)
        {
            if (txtPin.Visibility == Visibility.Visible)
            {
                // The PIN is copied before the swap so the revealed box shows the same value; the
                // else branch copies it back the same way.
                txtPinVisible.Text = txtPin.Password;
                txtPin.Visibility = Visibility.Collapsed;
                txtPinVisible.Visibility = Visibility.Visible;
            }
            else
            {
                txtPin.Password = txtPinVisible.Text;
                txtPinVisible.Visibility = Visibility.Collapsed;
                txtPin.Visibility = Visibility.Visible;
            }
        }

        private void OnLoginSuccess(int schoolId, string omrTempName)
        {
            // The dashboard gets the school id and template name from the event arguments, not
            // from the stored _schoolId.
            var window = new TraditionalDashboardWindow(schoolId, omrTempName);
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }

        private void OnNavigateBack()
        {
            // Reopens the institute check with the value stored under "InstituteCode" in
            // Application.Properties, or null if there is none.
            var window = new CheckInstituteWindow(Application.Current.Properties["InstituteCode"]?.ToString());
            Application.Current.MainWindow = window;
            window.Show();
            Close();
        }
    }
}
