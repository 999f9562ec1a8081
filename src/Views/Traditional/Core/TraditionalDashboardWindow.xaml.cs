/*
 * Main window with a navigation menu in which each button carries a page key in its Tag. Clicking
 * a button puts a newly built page into contentArea and restyles that button as active. On load
 * the window shows the AddExam page and highlights its button by searching termExamMenu for a
 * matching Tag. Header and footer text come from Session. The back and logout buttons ask for
 * confirmation, open CheckInstituteWindow as the new main window and close this one; logout also
 * clears Session first.
 */
using TORLANIX.Utils;
using TORLANIX.Views.Common;
using TORLANIX.Views.Traditional.AnswerSheet;
using TORLANIX.Views.Traditional.ExamManagement;
using TORLANIX.Views.Traditional.ResultProcess;
using TORLANIX.Views.Traditional.Settings;
using TORLANIX.Views.Traditional.StudentManagement;
using TORLANIX.Views.Traditional.TestOmr;
using System.Windows;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.Core
{
    public partial class TraditionalDashboardWindow : Window
    {
        private readonly int schoolId;
        private readonly string? templateName;
        /// <summary>
        /// Remembers the highlighted button so the next navigation can restore its normal style; it
        /// is null until the first navigation.
        /// </summary>
        private Button? activeNavBtn;

        public TraditionalDashboardWindow(int schoolId, string? templateName = null)
        {
            InitializeComponent();
            this.schoolId = schoolId;
            this.templateName = templateName;


            var schoolName = Session.SchoolName?.Trim() ?? "";
            // A name that already contains "(id)" is shown as is, and otherwise the id is
            // appended: "Alpha" with id 12 becomes "Alpha (12)". A null or blank name gives
            // "Institute #12".
            lblSchoolName.Text = !string.IsNullOrEmpty(schoolName)
              ? (schoolName.Contains($"({schoolId})") ? schoolName : $"{schoolName} ({schoolId})")
              : $"Institute #{schoolId}";
            lblFooter.Text = "Copyright © 2026. All Rights Reserved.  " + Session.MarketBy + "  |  v1.0.56";

            Title = "PRIDAVIO v1.0.56 - Dashboard";

            // This navigation runs on Loaded with no source button, so NavigateTo finds the button
            // to highlight by its Tag.
            Loaded += (_, _) => NavigateTo("AddExam");
        }

        private void NavButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from buttons whose Tag is not a string are ignored.
            if (sender is Button btn && btn.Tag is string page)
                NavigateTo(page, btn);
        }

        private void NavigateTo(string page, Button? sourceBtn = null)
        {
            // Reset previous highlight
            if (activeNavBtn != null)
                activeNavBtn.Style = (Style)FindResource("NavButton");

            // Highlight new button
            if (sourceBtn != null)
            {
                // Called from nav menu click
                sourceBtn.Style = (Style)FindResource("NavButtonActive");
                activeNavBtn = sourceBtn;
            }
            else
            {
                // Called from code (auto-load on Loaded) — find button by Tag
                foreach (var child in termExamMenu.Children)
                {
                    // Only direct children of termExamMenu are searched. If no Tag matches, no
                    // button is highlighted, although the previous highlight has already been
                    // reset.
                    if (child is Button b && b.Tag?.ToString() == page)
                    {
                        b.Style = (Style)FindResource("NavButtonActive");
                        activeNavBtn = b;
                        break;
                    }
                }
            }

            // Every navigation builds a new page, so the previous page's state is discarded, and
            // unknown keys fall back to AddExam. A schoolId of 5000 or more sends "Subscription"
            // to TestOmr and true to the student list and template pages; 4999 gives "Term" and
            // false.
            contentArea.Content = page switch
            {
                "AddExam" => new AddExamPage(schoolId, templateName),
                "AnswerSheet" => new AnswerSheetPage(schoolId),
                "ResultProcess" => new ResultProcessPage(schoolId),
                "TestOmr" => new TestOmrPage(schoolId, schoolId >= 5000 ? "Subscription" : "Term"),
                "DropdownSettings" => new DropdownSettingsPage(schoolId),
                "StudentList" => new TraditionalStudentListPage(schoolId, schoolId >= 5000),
                "OmrTemplates" => new OmrTemplatesPage(schoolId, schoolId >= 5000),
                "Settings" => new TraditionalSettingsPage(schoolId),
                _ => new AddExamPage(schoolId, templateName)
            };
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Back to institute check?",
                "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var w = new CheckInstituteWindow();
            // MainWindow is reassigned before Close so the closing window is no longer the
            // application's main window. Under WPF's OnMainWindowClose shutdown mode, closing it
            // would otherwise end the application.
            Application.Current.MainWindow = w; w.Show(); Close();
        }

        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Logout?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // Only logout clears Session; the back button keeps it.
            Session.Clear();
            var w = new CheckInstituteWindow();
            Application.Current.MainWindow = w; w.Show(); Close();
        }
    }
}
