/*
 * Subscription dashboard window. Navigation buttons in navPanel carry a page key in their Tag, and
 * NavigateTo puts the matching page into contentArea while moving the active style from the
 * previous button to the new one. Every navigation builds a new page instance, so a page does not
 * keep its state between visits. Back and logout both ask for confirmation, then make a new
 * CheckInstituteWindow the application's main window and close this one.
 */
using System.Windows;
using System.Windows.Controls;
using TORLANIX.Views.Subscription.AnswerSheet;
using TORLANIX.Views.Subscription.ExamManagement;
using TORLANIX.Views.Subscription.ResultProcess;
using TORLANIX.Views.Subscription.Settings;
using TORLANIX.Views.Traditional.Settings;
using TORLANIX.Views.Traditional.StudentManagement;
using TORLANIX.Views.Traditional.TestOmr;
using TORLANIX.Views.Common;
using TORLANIX.Utils;

namespace TORLANIX.Views.Subscription.Core;

public partial class DashboardWindow : Window
{
    private readonly int schoolId;
    private readonly string? templateName;
    /// <summary>
    /// The button that currently has the active style. It is null until a navigation finds a
    /// button.
    /// </summary>
    private Button? activeNavBtn;

    public DashboardWindow(int schoolId, string? templateName = null)
    {
        InitializeComponent();
        this.schoolId     = schoolId;
        this.templateName = templateName;

        lblSchoolName.Text = Session.SchoolName;
        lblFooter.Text     = "Copyright © 2026. All Rights Reserved.  " + Session.MarketBy + "  |  v1.0.56";
        Title              = "PRIDAVIO v1.0.56 - OMR Dashboard";

        // Load default page
        Loaded += (_, _) => NavigateTo("AddExam");
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from controls that are not buttons, or whose Tag is not a string, are ignored.
        if (sender is Button btn && btn.Tag is string page)
            NavigateTo(page, btn);
    }

    /// <summary>
    /// sourceBtn is null when navigation is started from code, as on Loaded; the button to
    /// highlight is then found by matching its Tag.
    /// </summary>
    private void NavigateTo(string page, Button? sourceBtn = null)
    {
        // Reset old active button
        if (activeNavBtn != null)
            activeNavBtn.Style = (Style)FindResource("NavButton");

        // Highlight new button
        if (sourceBtn != null)
        {
            sourceBtn.Style = (Style)FindResource("NavButtonActive");
            activeNavBtn    = sourceBtn;
        }
        else
        {
            // Find matching button by tag
            foreach (var child in navPanel.Children)
            {
                // The Tag is compared through ToString, so a non-string Tag with the same text
                // also matches. If nothing matches, no button stays highlighted, because the old
                // one was already reset above.
                if (child is Button b && b.Tag?.ToString() == page)
                {
                    b.Style      = (Style)FindResource("NavButtonActive");
                    activeNavBtn = b;
                    break;
                }
            }
        }

        // An unknown page key falls back to AddExamPage, the same page shown at startup.
        contentArea.Content = page switch
        {
            "AddExam"          => new AddExamPage(schoolId, templateName),
            "AnswerSheet"      => new AnswerSheetPage(schoolId),
            "ResultProcess"    => new ResultProcessPage(schoolId),
            "TestOmr"          => new TestOmrPage(schoolId, "Subscription"),
            "DropdownSettings" => new DropdownSettingsPage(schoolId),
            "StudentUpload"    => new TraditionalStudentListPage(schoolId, isSubscription: true),
            "OmrTemplates"     => new OmrTemplatesPage(schoolId, isSubscription: true),
            "Settings"         => new SubscriptionSettingsPage(schoolId),
            _                  => new AddExamPage(schoolId, templateName),
        };
    }

    private void btnBack_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Are you sure you want to go back?", "Confirm Navigation", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            CheckInstituteWindow loginWindow = new CheckInstituteWindow();
            // MainWindow is switched to the new window before Close, so the window being closed is
            // no longer the application's main window.
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }
    }

    private void btnLogout_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("Are you sure you want to logout?", "Logout",
            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            CheckInstituteWindow loginWindow = new CheckInstituteWindow();
            Application.Current.MainWindow = loginWindow;
            loginWindow.Show();
            Close();
        }
    }
}
