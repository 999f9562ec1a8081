/*
 * Shows a scanned answer-sheet image beside editable ID, roll and set fields and a remarks panel.
 * Saving and deleting are handed to callbacks supplied by the caller. A missing callback hides its
 * button, and a callback that returns true closes the window. The zoom buttons and the mouse wheel
 * both go through one Zoom method acting on the shared scale transform. Panning depends on the
 * _start and _origin pair, which mouse-down sets and each mouse move reads while svOmr holds mouse
 * capture.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TORLANIX.Views.Common
{
    public partial class OmrImagePreviewWindow : Window
    {
        /// <summary>
        /// The scroll offsets of svOmr when the drag began; the drag distance is added to these.
        /// </summary>
        private Point _origin;
        /// <summary>
        /// The pointer position relative to svOmr when the drag began.
        /// </summary>
        private Point _start;
        /// <summary>
        /// Called with the trimmed ID, the trimmed roll and the upper-cased set code; true means
        /// the update succeeded.
        /// </summary>
        private readonly Func<string, string, string, Task<bool>> _onSaveUpdate;
        private readonly Func<Task<bool>> _onDelete;

        public OmrImagePreviewWindow(
            string imagePath, 
            string studentId = "",
            string rollNo = "",
            string setCode = "",
            string remarks = "",
            string warningDetails = "",
            Func<string, string, string, Task<bool>> onSaveUpdate = null,
            Func<Task<bool>> onDelete = null)
        {
            InitializeComponent();

            txtFixId.Text = studentId;
            txtFixRoll.Text = rollNo;
            txtFixSet.Text = setCode;
            _onSaveUpdate = onSaveUpdate;
            _onDelete = onDelete;

            if (onSaveUpdate == null)
                btnSaveUpdate.Visibility = Visibility.Collapsed;
            
            if (onDelete == null)
                btnDelete.Visibility = Visibility.Collapsed;

            // Builds up to two lines. Remarks "Blank" with warnings "Double mark" gives "Remarks:
            // Blank\nWarnings: Double mark", and when both are blank the fallback sentence is
            // used.
            string details = "";
            if (!string.IsNullOrWhiteSpace(remarks))
                details += $"Remarks: {remarks}\n";
            if (!string.IsNullOrWhiteSpace(warningDetails))
                details += $"Warnings: {warningDetails}";
            
            if (string.IsNullOrWhiteSpace(details))
                details = "No warnings or errors reported for this result.";

            tbRemarksDetails.Text = details;

            if (!string.IsNullOrWhiteSpace(imagePath))
            {
                string fileName = Path.GetFileName(imagePath);
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    this.Title = $"Correction Tool - {fileName}";
                    tbHeaderTitle.Text = $"CORRECTION TOOL - {fileName}";
                }
            }

            // A missing file only produces a warning; the window still opens and its correction
            // fields still work.
            if (!string.IsNullOrWhiteSpace(imagePath) && File.Exists(imagePath))
            {
                LoadImage(imagePath);
            }
            else
            {
                MessageBox.Show("OMR sheet image file not found or inaccessible.", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void LoadImage(string imagePath)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // new Uri needs an absolute path; a relative one throws UriFormatException, which
                // the catch below reports.
                bitmap.UriSource = new Uri(imagePath);
                // OnLoad reads the whole file during EndInit, so the file is not held open once
                // loading finishes.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                // Freezing makes the bitmap read-only and usable from any thread.
                bitmap.Freeze();

                imgOmrSheet.Source = bitmap;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load image: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            Zoom(1.2);
        }

        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            Zoom(0.8);
        }

        /// <summary>
        /// Only X is range-checked and Y is scaled by the same factor. A step that would leave the
        /// 0.2–10 range is dropped, not clamped. Starting from 1.0, zoom-in gives 1.2^12 ≈ 8.92,
        /// and the next step (≈10.70) is rejected, so the scale stops at about 8.92.
        /// </summary>
        private void Zoom(double factor)
        {
            double newScaleX = scaleTransform.ScaleX * factor;
            double newScaleY = scaleTransform.ScaleY * factor;

            if (newScaleX >= 0.2 && newScaleX <= 10.0)
            {
                scaleTransform.ScaleX = newScaleX;
                scaleTransform.ScaleY = newScaleY;
            }
        }

        private void BtnRotate_Click(object sender, RoutedEventArgs e)
        {
            // Cycles through 0, 90, 180, 270 and back to 0.
            rotTransform.Angle = (rotTransform.Angle + 90) % 360;
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void BtnSaveUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (_onSaveUpdate != null)
            {
                // Disabling the button stops a second click from starting another update while
                // this one is awaited.
                btnSaveUpdate.IsEnabled = false;
                try
                {
                    // For example, " b " is sent as "B".
                    bool success = await _onSaveUpdate(txtFixId.Text.Trim(), txtFixRoll.Text.Trim(), txtFixSet.Text.Trim().ToUpper());
                    // On false the window stays open with no message, so the callback has to give
                    // its own feedback.
                    if (success)
                    {
                        MessageBox.Show("Student result updated successfully.", "Saved", MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to update student result: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    // Runs even after a successful save has closed the window.
                    btnSaveUpdate.IsEnabled = true;
                }
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_onDelete != null)
            {
                var result = MessageBox.Show("Are you sure you want to delete this student result?", "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes returns before the callback runs.
                if (result != MessageBoxResult.Yes)
                    return;

                btnDelete.IsEnabled = false;
                try
                {
                    bool success = await _onDelete();
                    if (success)
                    {
                        MessageBox.Show("Student result deleted successfully.", "Deleted", MessageBoxButton.OK, MessageBoxImage.Information);
                        Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to delete student result: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    btnDelete.IsEnabled = true;
                }
            }
        }

        // --- Mouse Interactions: Zoom and Pan ---

        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // A positive delta zooms in by 1.15 and anything else zooms out by 0.85, both through
            // Zoom's range check. Marking the event handled stops the ScrollViewer from scrolling
            // as well.
            Zoom(e.Delta > 0 ? 1.15 : 0.85);
            e.Handled = true;
        }

        private void ScrollViewer_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _start = e.GetPosition(svOmr);
                _origin = new Point(svOmr.HorizontalOffset, svOmr.VerticalOffset);

                // Capture keeps move and up events coming to svOmr while the pointer is outside
                // it. IsMouseCaptured also serves as the "dragging" flag that the move and up
                // handlers test.
                svOmr.CaptureMouse();
                svOmr.Cursor = Cursors.Hand;
            }
        }

        private void ScrollViewer_MouseMove(object sender, MouseEventArgs e)
        {
            if (svOmr.IsMouseCaptured)
            {
                // Start minus current makes the content follow the pointer. A start of (100,100)
                // and a current position of (130,90) give (-30,10), which scrolls left by 30 and
                // down by 10 from the origin offsets.
                Vector offset = _start - e.GetPosition(svOmr);
                svOmr.ScrollToHorizontalOffset(_origin.X + offset.X);
                svOmr.ScrollToVerticalOffset(_origin.Y + offset.Y);
            }
        }

        private void ScrollViewer_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (svOmr.IsMouseCaptured)
            {
                // Releasing capture ends the drag, because the move handler checks
                // IsMouseCaptured.
                svOmr.ReleaseMouseCapture();
                svOmr.Cursor = Cursors.Arrow;
            }
        }
    }
}
