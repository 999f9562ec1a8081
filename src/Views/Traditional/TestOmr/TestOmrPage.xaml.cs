/*
 * Hosts the test OMR view model, initialized once with a school id and exam type ("Term" unless
 * given), and drives the sheet viewer through its transforms and scroll viewer. zoomScale is
 * shared by the zoom buttons and the mouse wheel and applied to both scale axes by UpdateZoom; the
 * rotate button turns the sheet in 90-degree steps. Pressing the left button captures the mouse
 * and records lastMousePos, each move pans by the cursor's travel, and releasing ends the drag.
 */
using TORLANIX.ViewModels.Traditional;
using Microsoft.Extensions.DependencyInjection;
using System.Windows.Controls;

namespace TORLANIX.Views.Traditional.TestOmr
{
    public partial class TestOmrPage : UserControl
    {
        private readonly TestOmrViewModel _viewModel;
        private readonly int _schoolId;
        private readonly string _examType;

        /// <summary>
        /// Cursor position at the last drag step; null when no drag is in progress.
        /// </summary>
        private System.Windows.Point? lastMousePos;

        public TestOmrPage(int schoolId, string examType = "Term") : this(App.AppHost.Services.GetRequiredService<TestOmrViewModel>(), schoolId, examType)
        {
        }

        public TestOmrPage(TestOmrViewModel viewModel, int schoolId, string examType)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _schoolId = schoolId;
            _examType = examType;
            DataContext = viewModel;

            viewModel.Initialize(schoolId, examType);
        }
        private double zoomScale = 1.0;

        private void btnZoomIn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            zoomScale += 0.2;
            UpdateZoom();
        }

        private void btnZoomOut_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Buttons stop at 0.2: from 0.3, one click gives max(0.2, 0.1) = 0.2.
            zoomScale = System.Math.Max(0.2, zoomScale - 0.2);
            UpdateZoom();
        }

        private void btnRotate_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Wraps after a full turn: 270 + 90 gives 0.
            rotTransform.Angle = (rotTransform.Angle + 90) % 360;
        }

        private void UpdateZoom()
        {
            scaleTransform.ScaleX = zoomScale;
            scaleTransform.ScaleY = zoomScale;
        }

        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            // Any upward wheel step zooms in by 0.1 whatever Delta's size; wheel zoom-out stops at
            // 0.1, below the buttons' 0.2 floor.
            if (e.Delta > 0) zoomScale += 0.1;
            else zoomScale = System.Math.Max(0.1, zoomScale - 0.1);
            UpdateZoom();
            // Marks the event handled so the ScrollViewer does not also scroll.
            e.Handled = true;
        }

        private void svOmr_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
            {
                lastMousePos = e.GetPosition(svOmr);
                // Capture keeps move and up events coming while the cursor is outside the viewer.
                svOmr.CaptureMouse();
            }
        }

        private void svOmr_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (svOmr.IsMouseCaptured)
            {
                svOmr.ReleaseMouseCapture();
                lastMousePos = null;
            }
        }

        private void svOmr_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (svOmr.IsMouseCaptured && lastMousePos.HasValue)
            {
                var currentPoint = e.GetPosition(svOmr);
                var delta = currentPoint - lastMousePos.Value;
                
                // Offsets move opposite to the cursor so the sheet follows it: dragging 10 pixels
                // right lowers the horizontal offset by 10.
                svOmr.ScrollToHorizontalOffset(svOmr.HorizontalOffset - delta.X);
                svOmr.ScrollToVerticalOffset(svOmr.VerticalOffset - delta.Y);
                
                lastMousePos = e.GetPosition(svOmr);
            }
        }
    }
}
