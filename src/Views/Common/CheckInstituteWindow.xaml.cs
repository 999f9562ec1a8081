/*
 * Shows a sign-in window whose view model is resolved from the app's service container. When the
 * view model raises a navigation request, the window opens one of two login windows for the chosen
 * school, makes it the main window and closes itself. A registration link swaps this window for a
 * registration form.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using TORLANIX.ViewModels.Common;

namespace TORLANIX.Views.Common;

public partial class CheckInstituteWindow : Window
{
    /// <summary>
    /// Pulls the view model from App.AppHost's services so the window can be built with plain new,
    /// then chains into the injected constructor.
    /// </summary>
    public CheckInstituteWindow() : this(App.AppHost.Services.GetRequiredService<CheckInstituteViewModel>())
    {
    }

    /// <summary>
    /// Marks this as the constructor ActivatorUtilities should pick when the container creates the
    /// window.
    /// </summary>
    [ActivatorUtilitiesConstructor]
    public CheckInstituteWindow(CheckInstituteViewModel viewModel)
    {
        InitializeComponent();
        this.Title = "PRIDAVIO v1.0.56 - Login";
        this.DataContext = viewModel;
        
        viewModel.NavigationRequested += OnNavigationRequested;
    }

    /// <summary>
    /// The view model's SchoolId is set only for a non-empty id, so null or "" leaves its existing
    /// value alone.
    /// </summary>
    public CheckInstituteWindow(string schoolId) : this()
    {
        if (this.DataContext is CheckInstituteViewModel vm && !string.IsNullOrEmpty(schoolId))
        {
            vm.SchoolId = schoolId;
        }
    }

    private void OnNavigationRequested(int schoolId, bool isSubscription)
    {
        Window loginWindow;
        if (isSubscription)
        {
            loginWindow = ActivatorUtilities.CreateInstance<Subscription.Core.SubscriptionCheckWindow>(App.AppHost.Services, schoolId);
        }
        else
        {
            loginWindow = ActivatorUtilities.CreateInstance<Traditional.Core.TraditionalLoginWindow>(App.AppHost.Services, schoolId);
        }

        // This window is replaced as MainWindow before it closes, so later MessageWindow.Show
        // dialogs take the new window as their owner.
        Application.Current.MainWindow = loginWindow;
        loginWindow.Show();
        this.Close();
    }

    private void hlRegister_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new RegisterWindow();
            win.Show();
            this.Close();
        }
        catch (Exception ex)
        {
            // A failure while building or showing the form leaves this window open.
            MessageBox.Show("Could not open registration form: " + ex.Message);
        }
    }
}
