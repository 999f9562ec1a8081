/*
 * Shows and saves per-school OMR settings: a bubble threshold and a multiple-fills behavior, both
 * keyed by school id and a mode string derived from it. On each Loaded event LoadSettings selects
 * the saved values in the combo boxes while _isInitialized is false, so the SelectionChanged
 * handlers ignore those selections made in code. After that, each user change is written to
 * SettingsRepository at once and confirmed with an alert. LoadSettings also starts two loads it
 * does not await: the SMS balance from the API, for subscription schools only, and the active OMR
 * template label. Template buttons carry a URL or reference name in their Tag, used to preview a
 * template or make it the default.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using TORLANIX.Data.Repositories;
using TORLANIX.Utils;
using TORLANIX.Config;
using Newtonsoft.Json.Linq;
using TORLANIX.Services;
using System.Net.Http.Json;

namespace TORLANIX.Views.Traditional.Settings
{
    /// <summary>
    /// Unified Settings Page for both Traditional and Subscription modes.
    /// Dynamically adapts based on schoolId: &lt; 5000 = Traditional, &gt;= 5000 = Subscription
    /// </summary>
    public partial class TraditionalSettingsPage : UserControl
    {
        private readonly int _schoolId;
        /// <summary>
        /// Guard for the SelectionChanged handlers: false while LoadSettings sets selections in
        /// code, so loading neither writes back to the repository nor raises success alerts.
        /// </summary>
        private bool _isInitialized = false;
        
        // Determine mode based on schoolId
        private string Mode => _schoolId < 5000 ? "Traditional" : "Subscription";
        /// <summary>
        /// Must stay consistent with Mode, because the repository calls use Mode while the SMS and
        /// template calls use this flag.
        /// </summary>
        private bool IsSubscription => _schoolId >= 5000;

        public TraditionalSettingsPage(int schoolId)
        {
            InitializeComponent();
            _schoolId = schoolId;
            
            // Loaded can fire more than once, when the page is re-added to a visual tree, and each
            // time the saved settings are read and selected again.
            Loaded += (_, __) => LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                // Reset so the selections made below do not trigger saves.
                _isInitialized = false;

                // 1. Load OMR Threshold
                int savedThreshold = SettingsRepository.GetOmrThreshold(_schoolId, Mode);
                
                bool found = false;
                // Items are matched by their displayed text against the saved number, so a saved
                // 40 selects the item whose Content reads "40".
                foreach (ComboBoxItem item in cmbThreshold.Items)
                {
                    if (item.Content.ToString() == savedThreshold.ToString())
                    {
                        cmbThreshold.SelectedItem = item;
                        found = true;
                        break;
                    }
                }
                // No item matches the saved value, so fall back to the third item.
                if (!found) cmbThreshold.SelectedIndex = 2;

                // 2. Load Multiple Bubble Behavior
                string savedBehavior = SettingsRepository.GetMultipleFillsBehavior(_schoolId, Mode);
                // Behaviors match on Tag rather than on displayed text; if none matches, the box
                // keeps whatever selection it already had.
                foreach (ComboBoxItem item in cmbMultipleBehavior.Items)
                {
                    if (item.Tag?.ToString() == savedBehavior)
                    {
                        cmbMultipleBehavior.SelectedItem = item;
                        break;
                    }
                }

                // 3. Stats & Info
                int processedCount = SettingsRepository.GetProcessedOmrCount(Mode);
                // N0 groups digits with no decimals under the current culture, e.g. 12345 becomes
                // 12,345 in English cultures.
                lblTradCount.Text = processedCount.ToString("N0");
                lblAppVersion.Text = "v1.0.56";

                // Set before the async loads start, so user changes are saved even while the SMS
                // and template requests are still pending.
                _isInitialized = true;

                // 4. Subscription-only: SMS Balance
                if (IsSubscription)
                {
                    cardSmsBalance.Visibility = Visibility.Visible;
                    // Not awaited; LoadSmsBalanceAsync catches its own errors and reports them in
                    // lblSmsBalance.
                    _ = LoadSmsBalanceAsync();
                }
                else
                {
                    cardSmsBalance.Visibility = Visibility.Collapsed;
                }

                // 5. Load OMR Templates
                _ = LoadOmrTemplatesAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                // Saving is re-enabled after a failed load so the handlers are not left off; the
                // boxes may then show defaults rather than saved values.
                _isInitialized = true;
            }
        }
        /// <summary>
        /// Shows the balance when the API answers with success equal to 1, "N/A" when the service
        /// cannot be resolved or success is anything else, and "Error" when the request or JSON
        /// parsing throws. A missing balance field shows 0.
        /// </summary>
        private async Task LoadSmsBalanceAsync()
        {
            try
            {
                // Get balance from API
                string url = ApiEndpoints.SmsBalance + _schoolId;
                
                // Use ApiService from DI
                var apiService = (App.AppHost?.Services?.GetService(typeof(IApiService)) as IApiService);
                // The service is resolved optionally, so a missing host or registration ends in
                // N/A instead of throwing.
                if (apiService != null)
                {
                    string responseBody = await apiService.GetAsync(url, false);
                    var json = JObject.Parse(responseBody);

                    // A missing success field counts as 0; a non-numeric one makes the cast throw
                    // and ends in the catch.
                    if (((int?)json["success"] ?? 0) == 1)
                    {
                        int balance = (int?)json["balance"] ?? 0;
                        Dispatcher.Invoke(() => lblSmsBalance.Text = balance.ToString("N0"));
                        return;
                    }
                }

                Dispatcher.Invoke(() => lblSmsBalance.Text = "N/A");
            }
            catch
            {
                Dispatcher.Invoke(() => lblSmsBalance.Text = "Error");
            }
        }

        // ==========================================
        // EVENT HANDLERS - Settings Persistence
        // Changes are saved immediately
        // ==========================================

        private void cmbThreshold_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selections made by LoadSettings.
            if (!_isInitialized) return;
            
            try
            {
                if (cmbThreshold.SelectedItem is ComboBoxItem item)
                {
                    var valStr = item.Content.ToString();
                    // Items whose text is not an integer are ignored without saving.
                    if (int.TryParse(valStr, out int val))
                    {
                        SettingsRepository.SetOmrThreshold(_schoolId, Mode, val);
                        Alert.Success($"Settings updated to {val} successfully.", "Success");
                    }
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        private void cmbMultipleBehavior_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            
            try
            {
                if (cmbMultipleBehavior.SelectedItem is ComboBoxItem item)
                {
                    var behavior = item.Tag?.ToString();
                    // Items without a Tag are not saved.
                    if (behavior != null)
                    {
                        SettingsRepository.SetMultipleFillsBehavior(_schoolId, Mode, behavior);
                        Alert.Success($"Multiple Bubble Fills set to '{item.Content}'.", "Success");
                    }
                }
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        // ==========================================
        // OMR TEMPLATE MANAGEMENT 
        // ==========================================
        private async Task LoadOmrTemplatesAsync()
        {
            try
            {
                // Show the stored template code right away, before the catalog request finishes.
                var currentCode = OmrTemplateCatalogService.GetCurrentTemplateName(_schoolId, IsSubscription);
                Dispatcher.Invoke(() => lblActiveTemplate.Text = currentCode);

                var templates = await OmrTemplateCatalogService.LoadTemplatesAsync(_schoolId, IsSubscription);
                // The catalog's default entry wins; with no default entry the stored code is shown
                // formatted instead. If LoadTemplatesAsync throws, the raw code from the first
                // step stays on screen.
                var activeItem = templates.FirstOrDefault(t => t.IsDefault);
                Dispatcher.Invoke(() =>
                {
                    lblActiveTemplate.Text = activeItem != null
                        ? activeItem.FriendlyCodeLabel
                        : OmrTemplateCatalogService.FormatTemplateCode(currentCode);
                });
            }
            catch (Exception ex) { ExceptionHandler.Handle(ex); }
        }

        private void BtnPreviewTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the preview URL; a blank or missing Tag does nothing.
            if (sender is Button btn && btn.Tag?.ToString() is string url && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    // UseShellExecute lets the operating system open the URL with its default
                    // handler.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        /// <summary>
        /// async void because it is an event handler; every exception from the awaited calls is
        /// caught inside.
        /// </summary>
        private async void BtnSelectTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag?.ToString() is string refName && !string.IsNullOrWhiteSpace(refName))
            {
                try
                {
                    await OmrTemplateCatalogService.SetDefaultTemplateAsync(_schoolId, refName, IsSubscription);
                    // Reload after saving so the label shows the new default before the
                    // confirmation; if saving throws, neither the reload nor the alert happens.
                    await LoadOmrTemplatesAsync();
                    Alert.Success($"Default OMR template set to '{OmrTemplateCatalogService.FormatTemplateCode(refName)}'.", "Success");
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }
    }
}
