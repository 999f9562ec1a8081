/*
 * Runs a scanning station window that takes answer-sheet images from two sources: uploads received
 * by an HTTP service that clients reach through a displayed URL and QR code, and frames grabbed
 * from a local webcam on a two-second timer. Each image is recognized off the UI thread, and the
 * first recognized entry goes to a caller-supplied delegate that validates and scores it. The
 * outcome is logged newest-first in a grid, with an optional beep. A background preview loop and
 * the auto-scan timer share the webcam under one lock, which StopWebcam also takes before
 * releasing the device. The server starts when the window loads, and everything is stopped when it
 * closes.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TORLANIX.Services;
using TORLANIX.Utils;

namespace TORLANIX.Views.Traditional.MobileScan
{
    public partial class MobileScanWindow : Window
    {
        /// <summary>
        /// Recognition settings fixed at construction and passed unchanged to every
        /// OmrHelper.Recognize call, for uploads and webcam frames alike.
        /// </summary>
        private readonly int _schoolId;
        private readonly string _templateName;
        private readonly int _threshold;
        private readonly int _totalQuestions;
        private readonly string _multipleFillsBehavior;
        /// <summary>
        /// Caller-supplied step that turns a recognized entry into a validity flag, message, roll
        /// and score; both scan paths await it before logging.
        /// </summary>
        private readonly Func<OmrHelper.OmrEntry, Task<(bool IsValid, string Message, string Roll, string Score)>> _onProcessScan;

        private MobileScannerService? _serverService;
        private OpenCvSharp.VideoCapture? _videoCapture;
        private CancellationTokenSource? _webcamCts;
        /// <summary>
        /// Serializes every Read and the Release of _videoCapture, so StopWebcam cannot release the
        /// device while the preview loop or the timer is reading a frame.
        /// </summary>
        private readonly object _captureLock = new();
        private System.Windows.Threading.DispatcherTimer? _webcamAutoScanTimer;
        /// <summary>
        /// Set and cleared only inside the timer tick, which runs on the UI thread; it keeps a slow
        /// recognition from overlapping the next two-second tick.
        /// </summary>
        private bool _isProcessingWebcamFrame = false;

        public ObservableCollection<ScanLogItem> ScanLogs { get; } = new();

        public MobileScanWindow(
            int schoolId,
            string templateName,
            int threshold,
            int totalQuestions,
            string multipleFillsBehavior,
            Func<OmrHelper.OmrEntry, Task<(bool IsValid, string Message, string Roll, string Score)>> onProcessScan)
        {
            InitializeComponent();
            _schoolId = schoolId;
            _templateName = templateName;
            _threshold = threshold;
            _totalQuestions = totalQuestions;
            _multipleFillsBehavior = multipleFillsBehavior;
            _onProcessScan = onProcessScan;

            // The grid is bound to the same collection LogScan inserts into, so new rows appear
            // without further refresh code.
            dgScanLogs.ItemsSource = ScanLogs;
            _serverService = new MobileScannerService();
            // Both handlers are attached before Start runs in Loaded, so no status change or
            // upload raised by the service is missed.
            _serverService.OnStatusChanged += Server_OnStatusChanged;
            _serverService.OnImageUploaded += Server_OnImageUploaded;

            Loaded += MobileScanWindow_Loaded;
            Closed += MobileScanWindow_Closed;
        }

        private void MobileScanWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Start HTTP Server
            _serverService!.Start();

            // The list returned here is modified in place when localhost is appended, and then
            // becomes the combo box source.
            var ips = _serverService.GetLocalIPAddresses();
            // Always ensure 127.0.0.1 (localhost) IP is available in list for emulator connectivity
            if (!ips.Contains("127.0.0.1"))
            {
                ips.Add("127.0.0.1");
            }
            cmbLocalIps.ItemsSource = ips;
            // Prefer a 192.168.42.x address, then the first address, then localhost
            string? defaultIp = ips.FirstOrDefault(ip => ip.StartsWith("192.168.42.")) ?? ips.FirstOrDefault() ?? "127.0.0.1";
            // Setting SelectedItem raises cmbLocalIps_SelectionChanged, which builds the URL and
            // QR image. That handler reads Port, so the server has to be started first.
            cmbLocalIps.SelectedItem = defaultIp;

            // Initialize Webcam Auto-Scan timer (2000ms)
            _webcamAutoScanTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(2000)
            };
            // The timer ticks on the UI thread every 2000 ms whether or not a camera is running;
            // the tick itself checks the auto-scan box and the capture state.
            _webcamAutoScanTimer.Tick += WebcamAutoScanTimer_Tick;
            _webcamAutoScanTimer.Start();
        }

        private void cmbLocalIps_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (cmbLocalIps.SelectedItem is string ip)
            {
                string url = $"http://{ip}:{_serverService!.Port}";
                txtConnectionUrl.Text = url;

                // Generate QR Code using a public QR code HTTP API
                try
                {
                    // The URL is escaped so its colon and slashes travel as the data parameter
                    // rather than breaking the query string.
                    string qrApiUrl = $"https://api.qrserver.com/v1/create-qr-code/?size=200x200&data={Uri.EscapeDataString(url)}";
                    imgQrCode.Source = new BitmapImage(new Uri(qrApiUrl));
                }
                catch { }
            }
        }

        private void MobileScanWindow_Closed(object? sender, EventArgs e)
        {
            // The webcam is stopped first so the preview loop sees cancellation and the device is
            // released before the timer and server go down.
            StopWebcam();
            _webcamAutoScanTimer?.Stop();
            _serverService!.Stop();
        }

        private void Server_OnStatusChanged(string status)
        {
            // The status string is ignored; the LED and label are recomputed from IsRunning.
            // Invoke marshals the update because the service may raise this from another thread.
            Dispatcher.Invoke(() =>
            {
                lblServerStatus.Text = _serverService!.IsRunning ? "Online" : "Offline";
                statusLed.Fill = _serverService!.IsRunning 
                    ? new SolidColorBrush(Colors.Green) 
                    : new SolidColorBrush(Colors.Red);
            });
        }

        /// <summary>
        /// Handles one uploaded image. The returned tuple goes back to the service that raised the
        /// event, so every path, including exceptions, yields a result rather than throwing.
        /// </summary>
        private async Task<(bool IsValid, string Message, string Roll, string Score)> Server_OnImageUploaded(string tempFilePath)
        {
            try
            {
                // Run mark recognition on background thread
                var batch = await Task.Run(() => OmrHelper.Recognize(
                    new[] { tempFilePath },
                    _templateName,
                    _threshold,
                    null,
                    _totalQuestions,
                    _multipleFillsBehavior,
                    true));

                // Only the first entry of the batch is used, because exactly one file path was
                // passed in. A null batch, a missing entry or null Answers all count as a
                // recognition failure.
                var entry = batch?.Entries?.FirstOrDefault();
                if (entry != null && entry.Answers != null)
                {
                    // Process scan mapping using UI database delegate
                    var (isValid, message, roll, score) = await _onProcessScan(entry);

                    // Log scan row
                    LogScan(
                        entry.RegNo ?? "",
                        entry.RollNo ?? "",
                        entry.SetCode ?? "",
                        score,
                        isValid ? "VALID" : "ERROR",
                        message);

                    PlayLocalBeep(isValid);
                    return (isValid, message, roll, score);
                }
                else
                {
                    // The failure text comes from OmrHelper.LastExceptionMessage, a static value,
                    // so it reflects whichever recognition last recorded one.
                    LogScan("N/A", "N/A", "N/A", "N/A", "ERROR", "Failed to recognize bubbles: " + OmrHelper.LastExceptionMessage);
                    PlayLocalBeep(false);
                    return (false, "OMR Recognition failed: " + OmrHelper.LastExceptionMessage, "", "");
                }
            }
            catch (Exception ex)
            {
                LogScan("N/A", "N/A", "N/A", "N/A", "ERROR", ex.Message);
                PlayLocalBeep(false);
                return (false, ex.Message, "", "");
            }
        }

        private void LogScan(string studentId, string roll, string set, string score, string status, string remarks)
        {
            // Invoke is needed because callers continue after awaits that may resume off the UI
            // thread, and ObservableCollection bound to a grid must be changed on the UI thread.
            Dispatcher.Invoke(() =>
            {
                // Inserting at index 0 keeps the newest scan at the top. The time uses a 12-hour
                // clock with AM/PM, for example 02:05:09 PM.
                ScanLogs.Insert(0, new ScanLogItem
                {
                    Time = DateTime.Now.ToString("hh:mm:ss tt"),
                    StudentId = studentId,
                    RollNo = roll,
                    SetCode = set,
                    Score = score,
                    Status = status,
                    Remarks = remarks
                });
            });
        }

        private void PlayLocalBeep(bool success)
        {
            // Execute native hardware beep on background thread to avoid blocking WPF main thread
            Dispatcher.Invoke(() =>
            {
                // The checkbox is read inside Invoke because WPF controls can only be read on
                // their own thread.
                if (chkPlayBeep.IsChecked == true)
                {
                    // Console.Beep blocks for its duration (150 or 300 ms), so it runs as a
                    // fire-and-forget task that nothing awaits.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            if (success)
                            {
                                Console.Beep(880, 150); // Success high pitch
                            }
                            else
                            {
                                Console.Beep(220, 300); // Failure low pitch
                            }
                        }
                        catch { } // Suppress errors on non-standard consoles
                    });
                }
            });
        }

        private void btnCopyUrl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Clipboard.SetText(txtConnectionUrl.Text);
                MessageBox.Show("Connection URL copied to clipboard!", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch { }
        }

        private void btnClearLogs_Click(object sender, RoutedEventArgs e)
        {
            ScanLogs.Clear();
        }

        private void btnToggleWebcam_Click(object sender, RoutedEventArgs e)
        {
            if (_videoCapture != null)
            {
                StopWebcam();
                btnToggleWebcam.Content = "Start Camera";
                btnToggleWebcam.Background = new SolidColorBrush(Colors.Green);
            }
            else
            {
                int deviceIndex = 0;
                // The device index comes from the selected item's Tag. If nothing is selected or
                // the Tag does not parse as an int, device 0 is used; for example, a Tag of "1"
                // opens device 1.
                if (cmbWebcams.SelectedItem is System.Windows.Controls.ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out int idx))
                {
                    deviceIndex = idx;
                }
                StartWebcam(deviceIndex);
                btnToggleWebcam.Content = "Stop Camera";
                btnToggleWebcam.Background = new SolidColorBrush(Colors.Red);
            }
        }

        private void StartWebcam(int deviceIndex)
        {
            // Any running capture is released first, so a restart never leaves two devices or two
            // preview loops active.
            StopWebcam();
            try
            {
                _videoCapture = new OpenCvSharp.VideoCapture(deviceIndex, OpenCvSharp.VideoCaptureAPIs.ANY);
                if (!_videoCapture.IsOpened())
                {
                    MessageBox.Show("Webcam device could not be opened.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // A device that fails to open is dropped without being released, and no
                    // preview task is started, so _videoCapture stays null.
                    _videoCapture = null;
                    return;
                }

                _webcamCts = new CancellationTokenSource();
                var token = _webcamCts.Token;

                // Spawn background task to capture frames and update live preview UI
                Task.Run(async () =>
                {
                    // One Mat is reused for every frame, and the using statement disposes it when
                    // the loop exits.
                    using var frame = new OpenCvSharp.Mat();
                    while (!token.IsCancellationRequested)
                    {
                        bool hasFrame;
                        lock (_captureLock)
                        {
                            // Rechecked under the lock because StopWebcam may have cancelled and
                            // nulled the capture between the loop test and acquiring the lock.
                            if (token.IsCancellationRequested || _videoCapture == null || !_videoCapture.IsOpened()) break;
                            hasFrame = _videoCapture.Read(frame) && !frame.Empty();
                        }
                        if (hasFrame)
                        {
                            // Convert OpenCV Mat to WPF BitmapSource on background thread (frozen, thread-safe)
                            var bitmap = ConvertMatToBitmap(frame);

                            // Update UI on main dispatcher thread quickly
                            Dispatcher.Invoke(() =>
                            {
                                webcamLiveImage.Source = bitmap;
                            });
                        }
                        // A 33 ms pause gives about 1000 / 33 ≈ 30 preview frames per second,
                        // minus the time spent reading and converting.
                        await Task.Delay(33); // ~30 fps preview target
                    }
                }, token);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Webcam error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void StopWebcam()
        {
            // Cancellation is signalled before taking the lock, so a loop blocked on the lock
            // exits as soon as it gets it instead of reading again.
            _webcamCts?.Cancel();
            lock (_captureLock)
            {
                _videoCapture?.Release();
                _videoCapture = null;
            }
            _webcamCts = null;
            // Clearing the preview here assumes a UI-thread caller, which holds for the Closed and
            // button handlers that use it.
            webcamLiveImage.Source = null;
        }

        // Helper method to convert OpenCvSharp.Mat to WPF BitmapSource without file I/O blocking
        private BitmapSource ConvertMatToBitmap(OpenCvSharp.Mat mat)
        {
            using var stream = new MemoryStream();
            // The frame is encoded in memory as BMP bytes, then decoded by BitmapImage from a
            // MemoryStream.
            byte[] buffer = mat.ImEncode(".bmp");
            stream.Write(buffer, 0, buffer.Length);
            stream.Position = 0;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // OnLoad makes EndInit read the whole stream immediately, so disposing the stream when
            // the method returns does not affect the image.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.StreamSource = stream;
            bitmapImage.EndInit();
            bitmapImage.Freeze(); // Crucial for cross-thread WPF image updates
            return bitmapImage;
        }

        private void cmbWebcams_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Only acts while a camera is running. The first toggle stops it, and the second
            // starts it again with the newly selected device index.
            if (_videoCapture != null)
            {
                // Restart camera capture with the newly selected device
                btnToggleWebcam_Click(this, new RoutedEventArgs());
                btnToggleWebcam_Click(this, new RoutedEventArgs());
            }
        }

        // Process a single webcam capture frame, log the result and play the local beep
        private async Task ProcessWebcamFrameAsync(string tempFilePath)
        {
            try
            {
                // Same recognition call as the upload path. Here the delegate's result is only
                // logged, and an empty batch produces no log row or beep.
                var batch = await Task.Run(() => OmrHelper.Recognize(
                    new[] { tempFilePath },
                    _templateName,
                    _threshold,
                    null,
                    _totalQuestions,
                    _multipleFillsBehavior,
                    true));

                var entry = batch?.Entries?.FirstOrDefault();
                if (entry != null && entry.Answers != null)
                {
                    var (isValid, message, roll, score) = await _onProcessScan(entry);

                    // Log scan row
                    LogScan(
                        entry.RegNo ?? "",
                        entry.RollNo ?? "",
                        entry.SetCode ?? "",
                        score,
                        isValid ? "VALID" : "ERROR",
                        message);

                    // Play local hardware beep if checked
                    PlayLocalBeep(isValid);
                }
            }
            catch { } // Suppress webcam frame recognition errors to keep autoscan loop stable
        }

        // Async event handler for webcam auto-scan ticks (2 seconds)
        private async void WebcamAutoScanTimer_Tick(object? sender, EventArgs e)
        {
            // Skips the tick if auto-scan is off, no camera is open, or the previous frame is
            // still being processed.
            if (chkAutoScan?.IsChecked != true || _videoCapture == null || !_videoCapture.IsOpened() || _isProcessingWebcamFrame)
            {
                return;
            }

            // The flag is set before the first await, and this handler runs on the UI thread, so a
            // later tick always sees it and returns.
            _isProcessingWebcamFrame = true;
            try
            {
                using var frame = new OpenCvSharp.Mat();
                bool hasFrame;
                // This Read takes a frame from the same device as the preview loop, under the same
                // lock, so the two never read at once.
                lock (_captureLock) hasFrame = _videoCapture != null && _videoCapture.Read(frame) && !frame.Empty();
                if (hasFrame)
                {
                    // A GUID name keeps each saved frame distinct, because OmrHelper.Recognize
                    // works from file paths rather than from the Mat.
                    string tempPath = Path.Combine(Path.GetTempPath(), $"webcam_{Guid.NewGuid()}.jpg");
                    frame.SaveImage(tempPath);

                    // Process the frame
                    await ProcessWebcamFrameAsync(tempPath);

                    // Delete temp file
                    try
                    {
                        // The temp file is deleted only after recognition completes. If SaveImage
                        // or processing throws, the outer catch skips the delete.
                        if (File.Exists(tempPath))
                            File.Delete(tempPath);
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // Cleared in finally so a thrown exception cannot leave auto-scan permanently
                // blocked.
                _isProcessingWebcamFrame = false;
            }
        }

        /// <summary>
        /// One grid row per scan. All fields are display strings that default to empty, and failed
        /// scans fill identifiers with "N/A".
        /// </summary>
        public class ScanLogItem
        {
            public string Time { get; set; } = "";
            public string StudentId { get; set; } = "";
            public string RollNo { get; set; } = "";
            public string SetCode { get; set; } = "";
            public string Score { get; set; } = "";
            public string Status { get; set; } = "";
            public string Remarks { get; set; } = "";
        }
    }
}
