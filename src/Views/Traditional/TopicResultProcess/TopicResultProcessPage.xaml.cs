/*
 * Code-behind for a page that processes scanned OMR images for a chosen exam and shows, checks and
 * exports the saved results. The view model is resolved from the app host's services, set as the
 * DataContext and initialized with the school id. Browsing checks the exam, reads the identity
 * choice from the radio buttons, awaits the processing command and then switches tabs. Selecting
 * the results tab reloads the saved results. The remaining handlers zoom, rotate and drag-pan the
 * image preview.
 */
using System.Windows;
using System.Windows.Controls;
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace TORLANIX.Views.Traditional.TopicResultProcess;

public partial class TopicResultProcessPage : UserControl
{
    private readonly TopicResultProcessViewModel _viewModel;

    /// <summary>
    /// GetRequiredService throws if the view model is not registered with the host.
    /// </summary>
    public TopicResultProcessPage(int schoolId) : this(App.AppHost!.Services.GetRequiredService<TopicResultProcessViewModel>(), schoolId)
    {
    }

    public TopicResultProcessPage(TopicResultProcessViewModel viewModel, int schoolId)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.Initialize(schoolId);
    }

    private async void btnBrowseAndProcess_Click(object sender, RoutedEventArgs e)
    {
        // An Id of -1 counts the same as no selection, so processing never starts without a real
        // exam.
        if (_viewModel.SelectedExam == null || _viewModel.SelectedExam.Id == -1)
        {
            MessageBox.Show("Please select an exam first.", "Selection Required", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var openFileDialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "OMR Images|*.jpg;*.jpeg;*.png;*.bmp"
        };

        if (openFileDialog.ShowDialog() == true)
        {
            // rbReg checked gives 0, rbRoll gives 1, and neither gives 2; the choice is read only
            // after files are picked.
            _viewModel.IdentityType = rbReg.IsChecked == true ? 0 : (rbRoll.IsChecked == true ? 1 : 2);
            
            await _viewModel.BrowseAndProcessCommand.ExecuteAsync(openFileDialog.FileNames);
            
            // Invalid entries open the errors tab. Otherwise the results tab opens, and its
            // selection triggers the reload in TabControl_SelectionChanged.
            if (_viewModel.InvalidEntries.Count > 0)
            {
                mainTabControl.SelectedItem = tabErrors;
            }
            else
            {
                mainTabControl.SelectedItem = tabViewResult;
            }
        }
    }

    private void btnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SavedResults == null) return;

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "Excel|*.xlsx"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            _viewModel.ExportExcelCommand.Execute(saveFileDialog.FileName);
            
            // The file is opened only if the export produced it. UseShellExecute lets the shell
            // choose the program associated with the file type.
            if (System.IO.File.Exists(saveFileDialog.FileName))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            }
        }
    }

    private void btnExportPdf_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SavedResults == null || _viewModel.SelectedExam == null) return;

        var saveFileDialog = new SaveFileDialog
        {
            Filter = "PDF|*.pdf"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            _viewModel.ExportPdfCommand.Execute(saveFileDialog.FileName);
            
            if (System.IO.File.Exists(saveFileDialog.FileName))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saveFileDialog.FileName) { UseShellExecute = true });
            }
        }
    }

    private async void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged also bubbles up from nested selectors, so the OriginalSource check
        // ignores them. The null check covers events raised before tabViewResult is assigned.
        if (e.OriginalSource is TabControl && tabViewResult != null && tabViewResult.IsSelected)
        {
            await _viewModel.LoadSavedResultsAsync();
        }
    }

    private void btnZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Each click multiplies the scale by 1.1 and zoom out divides by it, so 1.0 becomes 1.1
        // and then 1.21, and the same number of outs returns to 1.0.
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
        // The angle cycles through 0, 90, 180 and 270, then wraps back to 0.
        rotTransform.Angle = (rotTransform.Angle + 90) % 360;
    }

    /// <summary>
    /// Pointer position and scroll offsets saved at mouse down, used as the drag origin.
    /// </summary>
    private Point lastMousePos;
    private double lastHorizontalOffset;
    private double lastVerticalOffset;

    private void svOmr_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
            lastMousePos = e.GetPosition(svOmr);
            lastHorizontalOffset = svOmr.HorizontalOffset;
            lastVerticalOffset = svOmr.VerticalOffset;
            // Capture keeps MouseMove arriving outside the viewer, and IsMouseCaptured marks a
            // drag as in progress.
            svOmr.CaptureMouse();
            svOmr.Cursor = System.Windows.Input.Cursors.SizeAll;
        }
    }

    private void svOmr_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        svOmr.ReleaseMouseCapture();
        svOmr.Cursor = System.Windows.Input.Cursors.Hand;
    }

    private void svOmr_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (svOmr.IsMouseCaptured)
        {
            Point currentPos = e.GetPosition(svOmr);
            double deltaX = currentPos.X - lastMousePos.X;
            double deltaY = currentPos.Y - lastMousePos.Y;

            // The delta is subtracted so the content follows the pointer: dragging 30 px right
            // from offset 100 scrolls to 70.
            svOmr.ScrollToHorizontalOffset(lastHorizontalOffset - deltaX);
            svOmr.ScrollToVerticalOffset(lastVerticalOffset - deltaY);
        }
    }

    private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Wheel input reuses the zoom handlers, which ignore their arguments. Marking it handled
        // stops the ScrollViewer from scrolling as well.
        if (e.Delta > 0) btnZoomIn_Click(null!, null!);
        else btnZoomOut_Click(null!, null!);
        e.Handled = true;
    }
}
