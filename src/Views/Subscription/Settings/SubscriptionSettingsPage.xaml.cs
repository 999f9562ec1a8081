/*
 * Shows and edits the subscription-mode settings for one school. On each Loaded it reads the OMR
 * threshold, the multiple-fill behavior and the processed count into the controls, then starts
 * loading the SMS balance and the OMR templates without awaiting them. The _isInitialized flag
 * makes the selection handlers ignore the selections made while loading, so only user changes are
 * saved through SettingsRepository under the "Subscription" key. Template buttons carry a preview
 * URL or a template reference name in their Tag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TORLANIX.Data.Repositories;
using TORLANIX.Utils;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace TORLANIX.Views.Subscription.Settings
{
    public partial class SubscriptionSettingsPage : UserControl
    {
        private readonly int _schoolId;
        /// <summary>
        /// False while LoadSettings assigns combo selections, so the SelectionChanged handlers
        /// return without saving.
        /// </summary>
        private bool _isInitialized = false;

        public SubscriptionSettingsPage(int schoolId)
        {
            InitializeComponent();
            _schoolId = schoolId;
            // Loaded can fire again when the control re-enters the visual tree, and each time all
            // settings are reread.
            this.Loaded += (_, _) => LoadSettings();
        }

        private void LoadSettings()
        {
            try
            {
                _isInitialized = false;

                // 1. OMR Threshold
                int currentThreshold = SettingsRepository.GetOmrThreshold(_schoolId, "Subscription");
                bool matched = false;
                // Matches on text, so a stored 40 selects the item whose content is 40.
                foreach (ComboBoxItem item in cmbThreshold.Items)
                {
                    if (item.Content.ToString() == currentThreshold.ToString())
                    {
                        cmbThreshold.SelectedItem = item;
                        matched = true;
                        break;
                    }
                }
                // When no item's text equals the stored value, the third item (index 2) is
                // selected instead.
                if (!matched) cmbThreshold.SelectedIndex = 2;

                // 2. Multiple Bubble Fill Behavior
                string currentBehavior = SettingsRepository.GetMultipleFillsBehavior(_schoolId, "Subscription");
                // Matched on Tag. If no Tag equals the stored value, the current selection is left
                // unchanged.
                foreach (ComboBoxItem item in cmbMultipleBehavior.Items)
                {
                    if (item.Tag?.ToString() == currentBehavior)
                    {
                        cmbMultipleBehavior.SelectedItem = item;
                        break;
                    }
                }

                // 3. Processed OMR Count
                lblSubCount.Text = SettingsRepository.GetProcessedOmrCount("Subscription").ToString("N0");

                // 4. App Version
                lblAppVersion.Text = "v1.0.56";

                // Set only after both combos have been assigned, so the SelectionChanged events
                // those assignments raise are ignored.
                _isInitialized = true;

                // 5. Load SMS balance via Task
                _ = LoadSmsBalance();

                // 6. Load OMR templates
                _ = LoadOmrTemplatesAsync();
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
                // Set true in the failure path as well, so later user changes are still saved.
                _isInitialized = true;
            }
        }

        private async Task LoadSmsBalance()
        {
            try
            {
                // The school id is appended directly to the endpoint string.
                string balanceUrl = Config.ApiEndpoints.SmsBalance + _schoolId;
                string balanceResponse = await ApiService.GetAsync(balanceUrl);
                var balanceData = JsonConvert.DeserializeObject<SmsBalanceResponse>(balanceResponse);

                // Only success == 1 shows the balance, grouped with N0 (e.g. 12345 becomes
                // 12,345). Any other value, or a null result, shows N/A.
                if (balanceData != null && balanceData.success == 1)
                {
                    // Dispatcher.Invoke runs the update on the label's UI thread whichever thread
                    // the await resumed on. On that thread it runs inline.
                    lblSmsBalance.Dispatcher.Invoke(() => lblSmsBalance.Text = balanceData.balance.ToString("N0"));
                }
                else
                {
                    lblSmsBalance.Dispatcher.Invoke(() => lblSmsBalance.Text = "N/A");
                }
            }
            catch
            {
                // Any failure, network or parsing, ends here and shows Error. Unlike the other
                // handlers, it does not pass the exception to ExceptionHandler.
                lblSmsBalance.Dispatcher.Invoke(() => lblSmsBalance.Text = "Error");
            }
        }

        private void cmbThreshold_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            try
            {
                if (cmbThreshold.SelectedItem is ComboBoxItem selectedItem)
                {
                    // Content that is not an integer is skipped: nothing is saved and no alert is
                    // shown.
                    if (int.TryParse(selectedItem.Content.ToString(), out int val))
                    {
                        SettingsRepository.SetOmrThreshold(_schoolId, "Subscription", val);
                        Alert.Success($"Settings updated to {val} successfully.", "Success");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        private void cmbMultipleBehavior_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialized) return;
            try
            {
                // Items without a Tag are ignored.
                if (cmbMultipleBehavior.SelectedItem is ComboBoxItem selectedItem && selectedItem.Tag != null)
                {
                    string behavior = selectedItem.Tag.ToString();
                    if (behavior != null)
                    {
                        SettingsRepository.SetMultipleFillsBehavior(_schoolId, "Subscription", behavior);
                        Alert.Success($"Multiple Bubble Fills set to '{selectedItem.Content}'.", "Success");
                    }
                }
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        private async Task LoadOmrTemplatesAsync()
        {
            try
            {
                // The raw current name is shown at once and replaced after the catalog loads.
                string currentCode = OmrTemplateCatalogService.GetCurrentTemplateName(_schoolId, isSubscription: true);
                lblActiveTemplate.Dispatcher.Invoke(() => lblActiveTemplate.Text = currentCode);

                var templates = await OmrTemplateCatalogService.LoadTemplatesAsync(_schoolId, isSubscription: true);
                // The first template flagged IsDefault wins. If none is flagged, the label falls
                // back to the formatted current code.
                var activeItem = templates.FirstOrDefault(t => t.IsDefault);

                this.Dispatcher.Invoke(() =>
                {
                    if (activeItem != null)
                    {
                        lblActiveTemplate.Text = $"{activeItem.Description} ({activeItem.FriendlyCodeLabel})";
                    }
                    else
                    {
                        lblActiveTemplate.Text = OmrTemplateCatalogService.FormatTemplateCode(currentCode);
                    }
                });
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        private void BtnPreviewTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds a URL, opened through the shell so its default handler shows it. A
            // missing or blank Tag does nothing.
            if (sender is Button btn && btn.Tag?.ToString() is string url && !string.IsNullOrWhiteSpace(url))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    ExceptionHandler.Handle(ex);
                }
            }
        }

        private async void BtnSelectTemplate_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the template reference name passed to SetDefaultTemplateAsync.
            if (sender is Button btn && btn.Tag?.ToString() is string refName && !string.IsNullOrWhiteSpace(refName))
            {
                try
                {
                    await OmrTemplateCatalogService.SetDefaultTemplateAsync(_schoolId, refName, isSubscription: true);
                    // Reloaded before the alert, so the label already shows the new default when
                    // the success message appears.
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

    /// <summary>
    /// The property names mirror the JSON keys. A missing key leaves its property at 0, so a
    /// missing success reads as failure.
    /// </summary>
    public class SmsBalanceResponse
    {
        public int success { get; set; }
        public int balance { get; set; }
    }
}
