/*
 * Handles the school ID entry screen. The typed ID is checked, then one of two server lookups is
 * chosen by its numeric value. The JSON reply fills the shared Session and
 * Application.Current.Properties, and NavigationRequested is raised so the view can move on. While
 * a request runs, IsChecking and ConnectButtonText show progress and are restored in finally. Both
 * lookup helpers log and rethrow, so ConnectAsync's catch turns any exception into the status
 * message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using TORLANIX.Config;
using TORLANIX.Utils;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Serilog;

namespace TORLANIX.ViewModels.Common
{
    public partial class CheckInstituteViewModel : ObservableObject
    {
        private readonly IApiService _apiService;
        private readonly IOptions<ApiSettingsOptions> _apiSettingsOptions;

        [ObservableProperty]
        private string _schoolId = string.Empty;

        [ObservableProperty]
        private string _statusMessage = string.Empty;

        [ObservableProperty]
        private bool _isStatusVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotChecking))]
        private bool _isChecking;

        /// <summary>
        /// Bindings stay current because IsChecking raises change notification for this property
        /// through NotifyPropertyChangedFor.
        /// </summary>
        public bool IsNotChecking => !IsChecking;

        [ObservableProperty]
        private string _connectButtonText = "Next";

        [ObservableProperty]
        private string _footerText = "Copyright © 2026. All Rights Reserved.  |  v1.0.56";

        [ObservableProperty]
        private string _appVersionText = "Version 1.0.56";

        /// <summary>
        /// Carries the school id and a flag: false after an institute-code lookup, true after a
        /// school-info lookup.
        /// </summary>
        public event Action<int, bool>? NavigationRequested;

        public CheckInstituteViewModel(IApiService apiService, IOptions<ApiSettingsOptions> apiSettingsOptions)
        {
            _apiService = apiService;
            _apiSettingsOptions = apiSettingsOptions;
        }

        /// <summary>
        /// The toolkit generates a ConnectCommand from this method for the view to bind.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            // Trimming lets " 42 " parse as 42 instead of failing the number check.
            var idStr = SchoolId.Trim();
            if (string.IsNullOrEmpty(idStr))
            {
                ShowStatus("Please enter a School ID.");
                return;
            }

            // Non-digits and values outside the int range are rejected here. A leading minus is
            // accepted, so -3 parses and takes the below-5000 branch.
            if (!int.TryParse(idStr, out int schoolIdVal))
            {
                ShowStatus("School ID must be a number.");
                return;
            }

            IsChecking = true;
            ConnectButtonText = "Checking...";
            IsStatusVisible = false;

            try
            {
                // Institute codes are below 5000
                if (schoolIdVal < 5000)
                {
                    var success = await CheckInstituteTraditionalAsync(idStr);
                    if (success)
                    {
                        // Passes the id the server returned in Session.SchoolId, not the typed
                        // code. If that value is empty or not numeric, int.Parse throws and the
                        // catch shows it as an error.
                        NavigationRequested?.Invoke(int.Parse(Session.SchoolId), false);
                    }
                    else
                    {
                        ShowStatus("Failed to authenticate institute code.");
                        ResetChecking();
                    }
                }
                else
                {
                    var success = await FetchSchoolInfoAsync(schoolIdVal);
                    if (success)
                    {
                        // Passes the typed id, since Session.SchoolId was set from it.
                        NavigationRequested?.Invoke(schoolIdVal, true);
                    }
                    else
                    {
                        ShowStatus("The school is not enrolled in our system.");
                        ResetChecking();
                    }
                }
            }
            catch (Exception ex)
            {
                ShowStatus($"Error: {ex.Message}");
                ResetChecking();
            }
            finally
            {
                // Runs after success too, so the button text returns to "Next" even after
                // navigation was requested.
                IsChecking = false;
                ConnectButtonText = "Next";
            }
        }

        private async Task<bool> CheckInstituteTraditionalAsync(string instituteCode)
        {
            try
            {
                var body = new
                {
                    secret = _apiSettingsOptions.Value.PrilevexApiSecret,
                    user_type = "TEACHER",
                    institute_code = instituteCode
                };

                var local = _apiSettingsOptions.Value.LocalServerUrl?.Trim().TrimEnd('/');
                // Uses the fixed endpoint when no local server is set. Otherwise a trailing '/' is
                // removed first so the joined path has a single slash.
                var jsonStr = await _apiService.PostAsync(string.IsNullOrEmpty(local) ? "https://institutes.example/api/v2/checkInstituteApi" : local + "/api/v2/checkInstituteApi", body, false);
                dynamic resp = JsonConvert.DeserializeObject(jsonStr);
                
                // The reply counts as valid only when success is present and converts to 1. Any
                // other value returns false.
                if (resp != null && resp.success != null && (int)resp.success == 1)
                {
                    var schoolInfo = resp;
                    // Becomes an empty string when the reply has no schoolId.
                    Session.SchoolId = schoolInfo?.schoolId?.ToString() ?? "";
                    Session.SchoolName = "Institute #" + Session.SchoolId;
                    
                    // A configured LocalServerUrl takes priority over any BaseUrl returned by the backend API.
                    var localOverride = _apiSettingsOptions.Value.LocalServerUrl?.Trim() ?? "";
                    if (!string.IsNullOrEmpty(localOverride))
                    {
                        // Stored without a trailing slash, matching the trimming done for the
                        // request URL.
                        Application.Current.Properties["BaseUrl"] = localOverride.TrimEnd('/');
                        Log.Information("[CheckInstitute] LocalServerUrl override active: {BaseUrl}", Application.Current.Properties["BaseUrl"]);
                    }
                    else
                    {
                        Application.Current.Properties["BaseUrl"] = schoolInfo?.baseUrl?.ToString();
                    }
                    // Each key is set to null when the reply lacks that field.
                    Application.Current.Properties["MobileAppKey"] = schoolInfo?.mobileAppKey?.ToString();
                    Application.Current.Properties["BannerUrl"] = schoolInfo?.bannerUrl?.ToString();
                    Application.Current.Properties["InstituteCode"] = instituteCode;
                    return true;
                }
                return false;
            }
            catch (Exception ex) { Log.Error(ex, "[CheckInstitute] Institute check failed"); throw; }
        }

        private async Task<bool> FetchSchoolInfoAsync(int schoolIdVal)
        {
            try
            {
                // The id is appended directly to SchoolInfoApiUrl, so that setting must end where
                // an id can follow.
                var jsonStr = await _apiService.GetAsync($"{ApiSettings.SchoolInfoApiUrl}{schoolIdVal}", false);
                dynamic resp = JsonConvert.DeserializeObject(jsonStr);
                
                // Any non-null JSON reply counts as enrolled, and missing name or marketBy fall
                // back to defaults.
                if (resp != null)
                {
                    Session.SchoolId = schoolIdVal.ToString();
                    Session.SchoolName = resp.name != null ? resp.name.ToString() : $"School #{schoolIdVal}";
                    Session.MarketBy = resp.marketBy != null ? resp.marketBy.ToString() : "Sample Distributor";
                    // Rewrites the footer so it shows the distributor from the reply.
                    FooterText = $"Copyright © 2026. All Rights Reserved.  {Session.MarketBy}  |  v1.0.56";
                    return true;
                }
                return false;
            }
            catch (Exception ex) { Log.Error(ex, "[CheckInstitute] School info request failed"); throw; }
        }

        /// <summary>
        /// Used on failure paths, and finally sets the same values again afterwards.
        /// </summary>
        private void ResetChecking()
        {
            IsChecking = false;
            ConnectButtonText = "Next";
        }

        /// <summary>
        /// Only shows the message and leaves the checking state for the caller to reset.
        /// </summary>
        private void ShowStatus(string msg)
        {
            StatusMessage = msg;
            IsStatusVisible = true;
        }
    }
}
