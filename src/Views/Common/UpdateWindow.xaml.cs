/*
 * Downloads an installer over HTTPS into a uniquely named temporary file while showing percent
 * progress, then runs it with silent arguments and ends the process. The constructor checks the
 * URL and fixes the target path. The update click handler streams the response into that path,
 * starts the installer and exits. On any exception it logs the error, shows a message and
 * re-enables both buttons so the user can retry or leave.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Diagnostics;
using TORLANIX.Utils;

namespace TORLANIX.Views.Common
{
    public partial class UpdateWindow : Window
    {
        private readonly string _downloadUrl;
        private readonly string _newVersion;
        private readonly string _localFileName;

        public UpdateWindow(string newVersion, string downloadUrl)
        {
            InitializeComponent();
            _newVersion = newVersion;
            _downloadUrl = downloadUrl;

            // The constructor throws SecurityException for any URL whose scheme is not https,
            // compared case-insensitively, so no instance exists for such a URL; a null URL fails
            // here with NullReferenceException.
            if (!_downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                throw new System.Security.SecurityException("Download URL must use a secure HTTPS scheme.");
            }

            // Format "N" gives 32 hex digits without hyphens, so each window gets its own file
            // name, and a retry in the same window overwrites that file through FileMode.Create.
            _localFileName = Path.Combine(Path.GetTempPath(), $"PRIDAVIO_Setup_{Guid.NewGuid():N}.exe"); 

            Logger.Log($"Update window initialized. Target version: {_newVersion}. Secure Temp Path: {_localFileName}");
            lblVersionInfo.Text = $"Version {_newVersion} is ready to download.";
        }

        private async void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled while the download runs; they come back only in the catch
            // block, because success ends the process.
            btnUpdate.IsEnabled = false;
            btnExit.IsEnabled = false;
            progressPanel.Visibility = Visibility.Visible;

            try
            {
                using (var client = new HttpClient())
                {
                    // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                    // in chunks rather than buffered whole in memory.
                    using (var response = await client.GetAsync(_downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();
                        var totalBytes = response.Content.Headers.ContentLength ?? -1;
                        // Without a Content-Length header the total is -1, and the download still
                        // runs but the bar and status text are left unchanged.
                        var canReportProgress = totalBytes != -1;

                        using (var fileStream = new FileStream(_localFileName, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            var buffer = new byte[8192];
                            long totalRead = 0;
                            int read;

                            while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, read);
                                totalRead += read;

                                if (canReportProgress)
                                {
                                    // Example: 4,096,000 of 8,192,000 bytes gives 0.5 * 100 = 50,
                                    // and the cast truncates, so 99.9% shows as 99.
                                    var progress = (int)((double)totalRead / totalBytes * 100.0);
                                    pbDownload.Value = progress;
                                    lblStatus.Text = $"Downloading update... {progress}%";
                                }
                            }
                        }
                    }
                }

                Logger.Log("Update file download complete. Starting installer process...");
                lblStatus.Text = "Starting installer...";
                await System.Threading.Tasks.Task.Delay(1000);

                Logger.Log($"Launching update installer: {_localFileName} with arguments: /SILENT /CLOSEAPPLICATIONS");
                Process.Start(new ProcessStartInfo(_localFileName) 
                {
                    UseShellExecute = true,
                    Arguments = "/SILENT /CLOSEAPPLICATIONS"
                });

                Logger.Log("Exiting application for update setup installation.");
                // Ends the process at once with exit code 0, unlike btnExit, which goes through
                // Application.Shutdown.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Update installation failed");
                MessageBox.Show($"Update failed: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                btnUpdate.IsEnabled = true;
                btnExit.IsEnabled = true;
            }
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }
    }
}
