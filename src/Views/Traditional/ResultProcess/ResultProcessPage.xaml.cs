/*
 * Drives the result-processing screen by binding a view model, initializing it with the school id,
 * and showing either the sync or the SMS button based on that id. Browsing sends the chosen image
 * files to the view model's processing command. It then selects the Errors tab if invalid entries
 * remain, otherwise the results tab, and selecting either tab starts that tab's async load. The
 * export handlers share one pattern: ask for a target path, run a view model command, then open
 * the file with the shell if it exists. The remaining handlers zoom, rotate and drag-pan the image
 * in svOmr, keeping zoomScale and lastMousePos as page state.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using TORLANIX;
using TORLANIX.ViewModels.Traditional;
using TORLANIX.Views.Traditional.ResultProcess;
using Microsoft.Win32;

namespace TORLANIX.Views.Traditional.ResultProcess
{
    public partial class ResultProcessPage : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Used by every handler; it is still null while InitializeComponent runs, which
        /// IdentityRadio_Checked relies on.
        /// </summary>
        private readonly ResultProcessViewModel _viewModel;
        private readonly int _schoolId;
        /// <summary>
        /// Pointer position from the previous drag sample, relative to svOmr; it is null whenever
        /// no drag is in progress.
        /// </summary>
        private Point? lastMousePos;

        /// <summary>
        /// Resolves the view model from the application's service container, so construction throws
        /// if ResultProcessViewModel is not registered.
        /// </summary>
        public ResultProcessPage(int schoolId) : this(App.AppHost.Services.GetRequiredService<ResultProcessViewModel>(), schoolId) { }

        public ResultProcessPage(ResultProcessViewModel viewModel, int schoolId)
        {
            // Must run first because it creates the named controls used below.
            InitializeComponent();
            _schoolId = schoolId;
            _viewModel = viewModel;
            // Bindings are attached before Initialize receives the school id.
            DataContext = _viewModel;
            _viewModel.Initialize(schoolId);

            // Show "Sync to Server" only for School ERP (schoolId < 5000)
            btnSyncServer.Visibility = _schoolId < 5000 ? Visibility.Visible : Visibility.Collapsed;
            // The two conditions are complementary, so exactly one button shows: for example, 4999
            // shows sync and 5000 shows SMS.
            btnSendSms.Visibility = _schoolId >= 5000 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses the starting tab; when this changes the selection, TabControl_SelectionChanged
        /// loads that tab's data.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // If there are invalid entries, show the Errors tab first so user can fix them.
            if (_viewModel.InvalidEntries != null && _viewModel.InvalidEntries.Count > 0)
            {
                mainTabControl.SelectedItem = tabErrors;
            }
            else
            {
                mainTabControl.SelectedItem = tabViewResult;
            }
        }

        private async void btnBrowseAndProcess_Click(object sender, RoutedEventArgs e)
        {
            // An exam with Id -1 is treated the same as no selection.
            if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var dialog = new OpenFileDialog
            {
                Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp",
                Multiselect = true
            };

            // Cancelling the dialog returns without touching view model state.
            if (dialog.ShowDialog() != true) return;

            // Passes every selected path, since Multiselect allows several images in one run.
            await _viewModel.BrowseAndProcessCommand.ExecuteAsync(dialog.FileNames);

            // Routes to the errors tab if this run left invalid entries, otherwise to the results
            // tab, and the tab change triggers the matching reload.
            if (_viewModel.InvalidEntries.Count > 0)
            {
                mainTabControl.SelectedItem = tabErrors;
            }
            else
            {
                mainTabControl.SelectedItem = tabViewResult;
            }
        }

        private void IdentityRadio_Checked(object sender, RoutedEventArgs e)
        {
            // Checked fires for the default radio inside InitializeComponent, before the view model is set.
            if (_viewModel == null) return;
            // Maps the radio state to a code: rbRoll gives 1, rbBoth gives 2, and anything else
            // gives 0.
            _viewModel.IdentityType = rbRoll.IsChecked == true ? 1 : (rbBoth.IsChecked == true ? 2 : 0);
        }

        private void btnSyncServer_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the constructor's visibility rule, so ids of 5000 or more are refused here
            // even if the button were shown.
            if (_schoolId >= 5000)
            {
                MessageBox.Show("Server sync is configured for School ERP clients.", "Sync Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            Window syncWindow;
            // Only an ExamType of exactly "Topic", compared case-sensitively, opens the topic sync
            // window; every other type uses ResultSyncWindow.
            if (_viewModel.SelectedExam.ExamType == "Topic")
            {
                syncWindow = new TORLANIX.Views.Traditional.TopicResultProcess.TopicResultSyncWindow(_viewModel.SelectedExam.Id);
            }
            else
            {
                syncWindow = new ResultSyncWindow(_viewModel.SelectedExam.Id);
            }
            // The window is owned by this page's window and shown modally, so the handler waits
            // until it closes.
            syncWindow.Owner = Window.GetWindow(this);
            syncWindow.ShowDialog();
        }

        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Requires saved results as well as an exam; the other Excel exports below check only
            // the exam.
            if (_viewModel.SavedResults == null || _viewModel.SelectedExam == null) return;
            // Pipes in DisplayText become underscores so the name is a valid file name; for
            // example, "Term 1|Class 5" gives "Results_Term 1_Class 5.xlsx".
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Results_{_viewModel.SelectedExam.DisplayText.Replace("|", "_")}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportExcelCommand.Execute(sfd.FileName);
                // The file is opened only if it exists once the command returns.
                if (File.Exists(sfd.FileName))
                {
                    // UseShellExecute makes Process.Start open the document in its associated
                    // program instead of treating it as an executable.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        private void btnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SavedResults == null || _viewModel.SelectedExam == null) return;
            // The PDF name uses the numeric exam Id instead of DisplayText: for example, Id 42
            // gives "Results_42.pdf".
            var sfd = new SaveFileDialog
            {
                Filter = "PDF Document|*.pdf",
                FileName = $"Results_{_viewModel.SelectedExam.Id}.pdf"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportPdfCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        /// <summary>
        /// This and the next four exports differ only in file name prefix and view model command,
        /// and none of them requires SavedResults.
        /// </summary>
        private void btnExportAbsentExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedExam == null) return;
            // Trim runs after the pipe replacement and strips surrounding whitespace from the name
            // part only.
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Absent_Students_{_viewModel.SelectedExam.DisplayText.Replace("|", "_").Trim()}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportAbsentStudentsExcelCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        private void btnExportComparisonExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedExam == null) return;
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Exam_Comparison_{_viewModel.SelectedExam.DisplayText.Replace("|", "_").Trim()}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportFullComparisonExcelCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        private void btnExportUnmatchedExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedExam == null) return;
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Unmatched_OMRs_{_viewModel.SelectedExam.DisplayText.Replace("|", "_").Trim()}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportUnmatchedOmrsExcelCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        private void btnExportMatchedExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedExam == null) return;
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Present_Students_{_viewModel.SelectedExam.DisplayText.Replace("|", "_").Trim()}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportMatchedStudentsExcelCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }

        private void btnExportRosterExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedExam == null) return;
            var sfd = new SaveFileDialog
            {
                Filter = "Excel Workbook|*.xlsx",
                FileName = $"Attendance_Roster_{_viewModel.SelectedExam.DisplayText.Replace("|", "_").Trim()}.xlsx"
            };
            if (sfd.ShowDialog() == true)
            {
                _viewModel.ExportAttendanceRosterExcelCommand.Execute(sfd.FileName);
                if (File.Exists(sfd.FileName))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
                }
            }
        }
        private async void TabControl_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from nested selectors inside the tabs, such as lists or
            // grids, so only the tab control's own changes trigger loading.
            if (e.OriginalSource != mainTabControl) return;

            if (mainTabControl.SelectedItem == tabViewResult)
            {
                // At most one of these two branches runs; other tabs load nothing here.
                await _viewModel.LoadSavedResultsAsync();
            }
            if (mainTabControl.SelectedItem == tabErrors)
            {
                await _viewModel.LoadErrorsAsync();
            }
        }

        /// <summary>
        /// Shared by the button and wheel zoom; 1.0 means no scaling.
        /// </summary>
        private double zoomScale = 1.0;

        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // The button zoom has no upper limit.
            zoomScale += 0.2;
            UpdateZoom();
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // The floor is 0.2: for example, from 0.3 the result 0.1 is clamped up to 0.2.
            zoomScale = Math.Max(0.2, zoomScale - 0.2);
            UpdateZoom();
        }

        private void btnRotate_Click(object sender, RoutedEventArgs e)
        {
            // Cycles through 0, 90, 180 and 270 degrees, then back to 0.
            rotTransform.Angle = (rotTransform.Angle + 90) % 360;
        }

        private void UpdateZoom()
        {
            // Using the same factor on both axes keeps the image's aspect ratio.
            scaleTransform.ScaleX = zoomScale;
            scaleTransform.ScaleY = zoomScale;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Wheel steps are 0.1 with a floor of 0.1, so from 0.2 one downward notch gives 0.1; a
            // zero Delta counts as zooming out.
            if (e.Delta > 0) zoomScale += 0.1;
            else zoomScale = Math.Max(0.1, zoomScale - 0.1);
            UpdateZoom();
            // Marking the event handled stops the ScrollViewer from also scrolling on the wheel.
            e.Handled = true;
        }

        private void svOmr_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                lastMousePos = e.GetPosition(svOmr);
                // Mouse capture keeps move and up events coming to svOmr even after the pointer
                // leaves it during a drag.
                svOmr.CaptureMouse();
            }
        }

        private void svOmr_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (svOmr.IsMouseCaptured)
            {
                svOmr.ReleaseMouseCapture();
                // Clearing the position makes MouseMove ignore movement until the next press.
                lastMousePos = null;
            }
        }

        private void svOmr_MouseMove(object sender, MouseEventArgs e)
        {
            if (svOmr.IsMouseCaptured && lastMousePos.HasValue)
            {
                var currentPos = e.GetPosition(svOmr);
                var delta = currentPos - lastMousePos.Value;
                // Subtracting the delta makes the content follow the pointer: dragging 30 units
                // right lowers the horizontal offset by 30.
                svOmr.ScrollToHorizontalOffset(svOmr.HorizontalOffset - delta.X);
                svOmr.ScrollToVerticalOffset(svOmr.VerticalOffset - delta.Y);
                // Storing the new position each move keeps every delta incremental rather than
                // measured from the press point.
                lastMousePos = currentPos;
            }
        }
    }
}
