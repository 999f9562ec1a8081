/*
 * Processes scanned answer-sheet images for a selected exam, shows either the entries that failed
 * or the saved results, exports those results, and lets the user pan, zoom and rotate a sheet
 * image. The page resolves or receives its view model, makes it the DataContext and initializes it
 * with the school id. The browse handler checks the exam, collects files, sets the identity type
 * from the radio buttons and awaits the processing command before picking a tab. Choosing the
 * results tab reloads saved results. The viewer handlers share two transforms and a set of drag
 * fields.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using TORLANIX.ViewModels.Subscription;
using TORLANIX.Data.Repositories;

namespace TORLANIX.Views.Subscription.ResultProcess
{
    public partial class ResultProcessPage : UserControl
    {
        private readonly ResultProcessViewModel _viewModel;
        private readonly int _schoolId;

        /// <summary>
        /// Resolves the view model from the App.AppHost service container, so the host must be
        /// built before this page is constructed.
        /// </summary>
        public ResultProcessPage(int schoolId) : this(App.AppHost.Services.GetRequiredService<ResultProcessViewModel>(), schoolId)
        {
        }

        public ResultProcessPage(ResultProcessViewModel viewModel, int schoolId)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _schoolId = schoolId;
            this.DataContext = viewModel;

            viewModel.Initialize(schoolId);
        }

        private async void btnBrowseAndProcess_Click(object sender, RoutedEventArgs e)
        {
            // An exam whose Id is -1 is rejected the same way as no selection at all.
            if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1)
            {
                MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            OpenFileDialog ofd = new OpenFileDialog { Multiselect = true, Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp" };
            if (ofd.ShowDialog() != true) return;

            // Roll maps to 1 and Both to 2; anything else, including no radio checked, maps to 0.
            // It is set before the command runs so this run uses it.
            _viewModel.IdentityType = rbRoll.IsChecked == true ? 1 : (rbBoth.IsChecked == true ? 2 : 0);

            // Awaited so that the tab choice below reads InvalidEntries as filled by this run.
            await _viewModel.BrowseAndProcessCommand.ExecuteAsync(ofd.FileNames);

            // Switch to errors tab if any, otherwise results
            if (_viewModel.InvalidEntries.Count > 0)
            {
                mainTabControl.SelectedItem = tabErrors;
            }
            else
            {
                mainTabControl.SelectedItem = tabViewResult;
            }
        }

        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // Without saved results or a selected exam the export returns quietly, with no
            // message.
            if (_viewModel.SavedResults == null || _viewModel.SelectedExam == null) return;

            SaveFileDialog sfd = new SaveFileDialog { Filter = "Excel|*.xlsx" };
            if (sfd.ShowDialog() != true) return;

            _viewModel.ExportExcelCommand.Execute(sfd.FileName);

            // The file is opened with the shell's default program only if it exists once the
            // command returns.
            if (File.Exists(sfd.FileName))
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }

        private void btnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SavedResults == null || _viewModel.SelectedExam == null) return;

            SaveFileDialog sfd = new SaveFileDialog { Filter = "PDF|*.pdf" };
            if (sfd.ShowDialog() != true) return;

            _viewModel.ExportPdfCommand.Execute(sfd.FileName);

            if (File.Exists(sfd.FileName))
                Process.Start(new ProcessStartInfo(sfd.FileName) { UseShellExecute = true });
        }

        private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The OriginalSource test drops SelectionChanged events bubbling up from selectors
            // nested inside the tabs. The null check covers events raised before the named field
            // is assigned.
            if (e.OriginalSource is TabControl && tabViewResult != null && tabViewResult.IsSelected)
            {
                await _viewModel.LoadSavedResultsAsync();
            }
        }

        // OMR Viewer Helper Methods
        private void btnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Each click multiplies the scale by 1.1, so two clicks give 1.21. Zoom out divides by
            // the same factor, so in and out clicks cancel.
            scaleTransform.ScaleX *= 1.1;
            scaleTransform.ScaleY *= 1.1;
        }

        private void btnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            scaleTransform.ScaleX /= 1.1;
            scaleTransform.ScaleY /= 1.1;
        }

        private void btnRotate_Click(object sender, RoutedEventArgs e)
        {
            // Steps through 0, 90, 180 and 270, then wraps back to 0.
            rotTransform.Angle = (rotTransform.Angle + 90) % 360;
        }

        /// <summary>
        /// Drag state is recorded on mouse down. Moves scroll relative to this start point rather
        /// than adding steps, so error does not build up during a drag.
        /// </summary>
        private Point lastMousePos;
        private double lastHorizontalOffset;
        private double lastVerticalOffset;

        private void svOmr_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                lastMousePos = e.GetPosition(svOmr);
                lastHorizontalOffset = svOmr.HorizontalOffset;
                lastVerticalOffset = svOmr.VerticalOffset;
                // Capture keeps move events coming when the pointer leaves the viewer, and
                // IsMouseCaptured doubles as the dragging flag.
                svOmr.CaptureMouse();
                svOmr.Cursor = System.Windows.Input.Cursors.SizeAll;
            }
        }

        private void svOmr_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            svOmr.ReleaseMouseCapture();
            svOmr.Cursor = System.Windows.Input.Cursors.Hand;
        }

        private void svOmr_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (svOmr.IsMouseCaptured)
            {
                var currentMousePos = e.GetPosition(svOmr);
                var dx = currentMousePos.X - lastMousePos.X;
                var dy = currentMousePos.Y - lastMousePos.Y;
                // The delta is subtracted so the content follows the pointer: dragging 30 px right
                // lowers the horizontal offset by 30.
                svOmr.ScrollToHorizontalOffset(lastHorizontalOffset - dx);
                svOmr.ScrollToVerticalOffset(lastVerticalOffset - dy);
            }
        }

        private void svOmr_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // A zero delta counts as zoom out. Handled stops the ScrollViewer from also scrolling
            // on the wheel.
            if (e.Delta > 0) btnZoomIn_Click(null, null);
            else btnZoomOut_Click(null, null);
            e.Handled = true;
        }
    }
}
