/*
 * Shows a searchable, filterable catalogue of OMR templates for one school and lets the user
 * preview a template or make it the default. LoadOmrTemplatesAsync fetches the full list into
 * _allTemplates, updates the count labels and the active-template label, and then calls
 * ApplyFilters. ApplyFilters narrows that cached list by _currentCategory and the search box text.
 * The filter buttons, search box and refresh button rework only the cached list or reload it.
 * Selecting a template saves it through the catalog service and then reloads the page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TORLANIX.Utils;

namespace TORLANIX.Views.Common
{
    public partial class OmrTemplatesPage : UserControl
    {
        /// <summary>
        /// School id and subscription flag are passed unchanged to every catalog service call.
        /// </summary>
        private readonly int _schoolId;
        private readonly bool _isSubscription;
        /// <summary>
        /// Replaced as a whole on each load; ApplyFilters reads it but never changes it.
        /// </summary>
        private List<OmrTemplateItem> _allTemplates = new List<OmrTemplateItem>();
        /// <summary>
        /// Holds "ALL", "TERM" or "TOPIC"; ApplyFilters treats any value other than TERM or TOPIC
        /// as showing everything.
        /// </summary>
        private string _currentCategory = "ALL";

        public OmrTemplatesPage(int schoolId, bool isSubscription)
        {
            InitializeComponent();
            _schoolId = schoolId;
            _isSubscription = isSubscription;
            // Loading is deferred until the control is loaded and runs again each time Loaded is
            // raised.
            Loaded += OmrTemplatesPage_Loaded;
        }

        private async void OmrTemplatesPage_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadOmrTemplatesAsync();
        }

        private async Task LoadOmrTemplatesAsync()
        {
            try
            {
                _allTemplates = await OmrTemplateCatalogService.LoadTemplatesAsync(_schoolId, _isSubscription);
                string currentCode = OmrTemplateCatalogService.GetCurrentTemplateName(_schoolId, _isSubscription);

                // Find current active template
                OmrTemplateItem activeItem = _allTemplates.FirstOrDefault(t => t.IsDefault) 
                    ?? _allTemplates.FirstOrDefault(t => string.Equals(t.RefName, currentCode, StringComparison.OrdinalIgnoreCase));

                // Counts come from the unfiltered list, so button labels show totals whatever
                // category or search is active.
                int totalCount = _allTemplates.Count;
                int termCount = _allTemplates.Count(t => !t.IsTopicOmr);
                int topicCount = _allTemplates.Count(t => t.IsTopicOmr);

                // Button labels, the active-template label and the item list are all updated in
                // one dispatcher call.
                Dispatcher.Invoke(() =>
                {
                    btnFilterAll.Content = $"All ({totalCount})";
                    btnFilterTerm.Content = $"Term OMR ({termCount})";
                    btnFilterTopic.Content = $"Topic OMR ({topicCount})";

                    lblActiveTemplate.Text = activeItem != null
                        ? activeItem.FriendlyCodeLabel
                        : OmrTemplateCatalogService.FormatTemplateCode(currentCode);

                    // Reapplying the current category and search keeps the user's view after a
                    // refresh or a new default.
                    ApplyFilters();
                });
            }
            catch (Exception ex)
            {
                ExceptionHandler.Handle(ex);
            }
        }

        private void ApplyFilters()
        {
            // Null-safe so a missing box or text yields an empty query, which disables the search
            // filter.
            string query = txtSearch?.Text?.Trim() ?? string.Empty;
            IEnumerable<OmrTemplateItem> filtered = _allTemplates;

            // Apply Category Filter
            if (_currentCategory == "TERM")
            {
                filtered = filtered.Where(t => !t.IsTopicOmr);
            }
            else if (_currentCategory == "TOPIC")
            {
                filtered = filtered.Where(t => t.IsTopicOmr);
            }

            // Apply Search Filter
            if (!string.IsNullOrWhiteSpace(query))
            {
                // An item matches if the query appears, ignoring case, in its description, RefName
                // or friendly label. A null field counts as no match. For example, "topic" matches
                // the description "Topic sheet".
                filtered = filtered.Where(t =>
                    (t.Description?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.RefName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                    (t.FriendlyCodeLabel?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // The filter chain is deferred until ToList, which gives the list a fixed snapshot.
            icOmrTemplates.ItemsSource = filtered.ToList();
        }

        private void UpdateFilterButtonStyles()
        {
            var activeBrush = (System.Windows.Media.Brush)FindResource("PrimaryBrush");
            var topicBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#059669")); // Premium Emerald
            var inactiveBrush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F1F5F9")); // Cloud Gray
            var inactiveText = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#334155")); // Slate

            // Only the button for the current category gets the active colours; the Topic button
            // uses its own active brush.
            btnFilterAll.Background = _currentCategory == "ALL" ? activeBrush : inactiveBrush;
            btnFilterAll.Foreground = _currentCategory == "ALL" ? System.Windows.Media.Brushes.White : inactiveText;

            btnFilterTerm.Background = _currentCategory == "TERM" ? activeBrush : inactiveBrush;
            btnFilterTerm.Foreground = _currentCategory == "TERM" ? System.Windows.Media.Brushes.White : inactiveText;

            btnFilterTopic.Background = _currentCategory == "TOPIC" ? topicBrush : inactiveBrush;
            btnFilterTopic.Foreground = _currentCategory == "TOPIC" ? System.Windows.Media.Brushes.White : inactiveText;
        }

        private void BtnFilterAll_Click(object sender, RoutedEventArgs e)
        {
            _currentCategory = "ALL";
            // Styles are updated before filtering, and both steps read the category just set.
            UpdateFilterButtonStyles();
            ApplyFilters();
        }

        private void BtnFilterTerm_Click(object sender, RoutedEventArgs e)
        {
            _currentCategory = "TERM";
            UpdateFilterButtonStyles();
            ApplyFilters();
        }

        private void BtnFilterTopic_Click(object sender, RoutedEventArgs e)
        {
            _currentCategory = "TOPIC";
            UpdateFilterButtonStyles();
            ApplyFilters();
        }

        private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Skips filtering for text changes raised before the control has loaded.
            if (!IsLoaded) return;
            ApplyFilters();
        }

        private async void BtnRefreshTemplates_Click(object sender, RoutedEventArgs e)
        {
            // Reloads from the service but keeps the current category and search text.
            await LoadOmrTemplatesAsync();
        }

        private void BtnPreviewTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                // The button's Tag holds the preview image URL for its item.
                string imageUrl = btn.Tag.ToString();
                if (!string.IsNullOrWhiteSpace(imageUrl))
                {
                    try
                    {
                        // Open image URL in default browser
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = imageUrl,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        ExceptionHandler.Handle(ex);
                    }
                }
            }
        }

        private async void BtnSelectTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag != null)
            {
                // The button's Tag holds the template RefName that is passed to the service.
                string refName = btn.Tag.ToString();
                if (!string.IsNullOrWhiteSpace(refName))
                {
                    try
                    {
                        await OmrTemplateCatalogService.SetDefaultTemplateAsync(_schoolId, refName, _isSubscription);
                        // The alert is skipped if saving fails. LoadOmrTemplatesAsync handles its
                        // own exceptions, so a failed reload still lets the alert show.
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
}
