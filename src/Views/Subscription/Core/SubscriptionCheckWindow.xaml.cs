/*
 * Login window for the subscription check. The password is read from whichever of two boxes is
 * showing and handed to the view model's CheckCommand. The view model reports the outcome through
 * its LoginSuccess and NavigateBack events, and this window answers each by opening another window
 * and closing itself. The school id given at construction goes to the view model and, on going
 * back, to CheckInstituteWindow as text.
 */
using System.Windows;
using TORLANIX.ViewModels.Subscription;
using TORLANIX.Views.Common;
using TORLANIX.Views.Traditional.Core;
using Microsoft.Extensions.DependencyInjection;

namespace TORLANIX.Views.Subscription.Core;

public partial class SubscriptionCheckWindow : Window
{
    private readonly SubscriptionCheckViewModel _viewModel;
    private readonly int _schoolId;

    /// <summary>
    /// Resolves the view model from the service container and uses school id 0.
    /// </summary>
    public SubscriptionCheckWindow() : this(
        App.AppHost.Services.GetRequiredService<SubscriptionCheckViewModel>(), 0)
    { }

    /// <summary>
    /// Marks this constructor for ActivatorUtilities to use when the window is created through
    /// dependency injection.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public SubscriptionCheckWindow(
        SubscriptionCheckViewModel viewModel, int schoolId)
    {
        InitializeComponent();
        Title = "PRIDAVIO v1.0.56 - Login";
        _viewModel = viewModel;
        _schoolId = schoolId;
        DataContext = viewModel;

        viewModel.Initialize(schoolId);

        // The handlers are attached after Initialize, so these handlers do not see any event
        // raised during Initialize.
        viewModel.LoginSuccess += OnLoginSuccess;
        viewModel.NavigateBack += OnNavigateBack;
    }

    private void btnShowPass_Click(object sender, RoutedEventArgs e)
    {
        // Showing the password copies it into the plain TextBox, and hiding it copies it back, so
        // the box that becomes visible has the current text.
        if (txtPassword.Visibility == Visibility.Visible)
        {
            txtPasswordVisible.Text = txtPassword.Password;
            txtPassword.Visibility = Visibility.Collapsed;
            txtPasswordVisible.Visibility = Visibility.Visible;
            btnShowPass.Content = "🙈";
        }
        else
        {
            txtPassword.Password = txtPasswordVisible.Text;
            txtPasswordVisible.Visibility = Visibility.Collapsed;
            txtPassword.Visibility = Visibility.Visible;
            btnShowPass.Content = "👁";
        }
    }

    private void btnCheck_Click(object sender, RoutedEventArgs e)
    {
        // Reads from the visible box, since the hidden box is only updated when the user toggles.
        var password = txtPassword.Visibility == Visibility.Visible
            ? txtPassword.Password
            : txtPasswordVisible.Text;

        if (_viewModel.CheckCommand.CanExecute(password))
            _viewModel.CheckCommand.Execute(password);
    }

    private void OnLoginSuccess(int schoolId, string templateName)
    {
        // Opens the dashboard with the school id and template name that the view model passed with
        // the event.
        var dashboard = new TraditionalDashboardWindow(schoolId, templateName);
        Application.Current.MainWindow = dashboard;
        dashboard.Show();
        Close();
    }
    
    private void OnNavigateBack()
    {
        // Passes the id given at construction as text; the parameterless constructor gives "0".
        var checkInstituteWindow = new CheckInstituteWindow(_schoolId.ToString());
        Application.Current.MainWindow = checkInstituteWindow;
        checkInstituteWindow.Show();
        Close();
    }
}
