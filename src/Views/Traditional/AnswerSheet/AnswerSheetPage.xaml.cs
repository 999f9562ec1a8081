/*
 * Code-behind for a page that gathers file paths through the standard open and save dialogs and
 * hands them to commands on an AnswerSheetViewModel, which does the actual work. The view model
 * becomes the DataContext and is initialized with the school id during construction, so every
 * click handler can rely on it being ready. Each handler runs its command only when ShowDialog
 * returns true, and cancelling a dialog leaves the view model untouched.
 */
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.AnswerSheet
{
    public partial class AnswerSheetPage : UserControl
    {
        private readonly AnswerSheetViewModel _viewModel;

        // ── Constructors ──────────────────────────────────────────────────────────
        public AnswerSheetPage(int schoolId)
            : this(App.AppHost.Services.GetRequiredService<AnswerSheetViewModel>(), schoolId) { }

        /// <summary>
        /// The single-argument constructor resolves the view model from the application host, while
        /// this one accepts the view model directly.
        /// </summary>
        public AnswerSheetPage(AnswerSheetViewModel viewModel, int schoolId)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
            viewModel.Initialize(schoolId);
        }

        // ── Browse OMR images ─────────────────────────────────────────────────────
        private async void btnBrowseOmr_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
                Multiselect = true
            };
            // ShowDialog returns bool?, so comparing with true excludes both cancel (false) and
            // null.
            if (dlg.ShowDialog() == true)
                await _viewModel.BrowseOmrCommand.ExecuteAsync(dlg.FileNames);
        }

        // ── Upload Excel answer key ───────────────────────────────────────────────
        private async void btnUploadExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Excel|*.xlsx" };
            if (dlg.ShowDialog() == true)
                await _viewModel.UploadExcelCommand.ExecuteAsync(dlg.FileName);
        }

        // ── Sample Excel ──────────────────────────────────────────────────────────
        private void btnSampleExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { Filter = "Excel|*.xlsx", FileName = "AnswerKey_Sample.xlsx" };
            if (dlg.ShowDialog() == true)
                _viewModel.SaveSampleExcelCommand.Execute(dlg.FileName);
        }

        // ── Download saved Excel ──────────────────────────────────────────────────
        private void btnDownloadSavedExcel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns before any dialog opens if no exam is selected or the selected exam has Id
            // -1, so the export command never receives such an exam.
            if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1) return;
            // The suggested name replaces each " | " in DisplayText with "_"; for example, "Term 1
            // | Math" becomes "AnswerKey_Term 1_Math.xlsx".
            var dlg = new SaveFileDialog
            {
                Filter = "Excel|*.xlsx",
                FileName = "AnswerKey_" + _viewModel.SelectedExam.DisplayText.Replace(" | ", "_") + ".xlsx"
            };
            if (dlg.ShowDialog() == true)
                _viewModel.ExportExcelCommand.Execute(dlg.FileName);
        }
    }
}
