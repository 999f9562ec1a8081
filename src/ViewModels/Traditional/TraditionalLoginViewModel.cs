/*
 * A view model for a teacher login screen that must get a school id through Initialize before its
 * login command is used. Initialize reads the base URL, app key and banner URL from
 * application-wide properties, then sets the banner image and footer text. The login command
 * checks three inputs, posts them with the school id to the login endpoint and reads the JSON
 * reply dynamically. On status 200 it copies reply fields into the static Session, stores a
 * template name through the database service and raises LoginSuccess; on other outcomes it shows a
 * status message. GoBack only raises NavigateBack for the host to handle.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using TORLANIX.Services;
using TORLANIX.Utils;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace TORLANIX.ViewModels.Traditional
{
    public partial class TraditionalLoginViewModel : ObservableObject
    {
        private readonly IApiService _apiService;
        private readonly IDatabaseService _databaseService;

        /// <summary>
        /// The bound values keep whatever the user typed; trimming happens only inside the login
        /// command.
        /// </summary>
        [ObservableProperty] private string _userNo = string.Empty;
        [ObservableProperty] private string _mobile = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _isStatusVisible;
        /// <summary>
        /// NotifyPropertyChangedFor makes each change here also raise a change for IsNotLoggingIn,
        /// so bindings on the negated value refresh.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsNotLoggingIn))] private bool _isLoggingIn;
        [ObservableProperty] private string _loginButtonText = "Login";
        [ObservableProperty] private string _footerText = "Copyright © 2026. All Rights Reserved.";
        [ObservableProperty] private ImageSource _bannerImageSource;

        public bool IsNotChecking => !IsLoggingIn;
        public bool IsNotLoggingIn => !IsLoggingIn;

        /// <summary>
        /// Carries the id given to Initialize and the reply's template name, which is null when the
        /// reply has no omrTempName.
        /// </summary>
        public event Action<int, string> LoginSuccess;
        public event Action NavigateBack;

        /// <summary>
        /// Until Initialize runs, these stay 0 and empty, and the login call would use those
        /// values.
        /// </summary>
        private int _schoolId;
        private string _baseUrl = string.Empty;
        private string _mobileAppKey = string.Empty;

        public TraditionalLoginViewModel(IApiService apiService, IDatabaseService databaseService)
        {
            _apiService = apiService;
            _databaseService = databaseService;
        }

        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            // With no running application the null-conditional chain gives null, so the field
            // becomes an empty string.
            _baseUrl = Application.Current?.Properties["BaseUrl"]?.ToString() ?? "";
            _mobileAppKey = Application.Current?.Properties["MobileAppKey"]?.ToString() ?? "";
            LoadBanner();
            FooterText = $"Copyright © 2026. All Rights Reserved. Marketed By {Session.MarketBy}  |  v1.0.56";
        }

        private void LoadBanner()
        {
            string bannerUrl = Application.Current?.Properties["BannerUrl"]?.ToString();
            // A null or empty banner URL goes straight to the packaged fallback image, and a
            // string the Uri constructor rejects reaches the same fallback through the catch.
            if (!string.IsNullOrEmpty(bannerUrl))
            {
                try
                {
                    Uri bannerUri = new Uri(bannerUrl);
                    BannerImageSource = new BitmapImage(bannerUri);
                }
                catch
                {
                    LoadFallbackBanner();
                }
            }
            else
            {
                LoadFallbackBanner();
            }
        }

        private void LoadFallbackBanner()
        {
            try
            {
                // Any failure here is swallowed, so BannerImageSource keeps its previous value, or
                // null if it was never set.
                BannerImageSource = new BitmapImage(new Uri("pack://application:,,,/logoapp.png"));
            }
            catch { }
        }

        /// <summary>
        /// The pin arrives as the command parameter rather than a bound property.
        /// </summary>
        [RelayCommand]
        private async Task LoginAsync(string pinNumber)
        {
            var user = UserNo.Trim();
            var mobile = Mobile.Trim();
            var pin = pinNumber?.Trim() ?? string.Empty;

            // Inputs are trimmed first, so whitespace-only entries count as missing.
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(mobile) || string.IsNullOrEmpty(pin))
            {
                ShowStatus("All fields are required.");
                return;
            }

            IsLoggingIn = true;
            LoginButtonText = "Loading...";
            IsStatusVisible = false;

            try
            {
                // The password is always sent empty and the user type is fixed to TEACHER; the
                // school id goes as a string.
                var payload = new
                {
                    apikey = _mobileAppKey,
                    password = "",
                    userType = "TEACHER",
                    username = user,
                    schoolId = _schoolId.ToString(),
                    mobileNo = mobile,
                    pinNumber = pin
                };

                // TrimEnd stops a doubled slash, so a base of "x/" becomes "x/api/v2/loginApi".
                var url = _baseUrl.TrimEnd('/') + "/api/v2/loginApi";
                var response = await _apiService.PostAsync(url, payload, false);
                // Missing properties on the dynamic result read as null, which is why each field
                // below is null-checked.
                dynamic result = JsonConvert.DeserializeObject(response);

                if (result != null)
                {
                    // A reply without a status counts as 0 and takes the failure branch.
                    int status = result.status != null ? (int)result.status : 0;
                    if (status == 200)
                    {
                        // Falls back to the initialized school id when the reply omits one.
                        Session.SchoolId = result.schoolId?.ToString() ?? _schoolId.ToString();
                        Session.SchoolName = result.schoolName?.ToString() ?? "";
                        Session.UserNo = result.userNo?.ToString() ?? "";
                        Session.ObjectId = result.objectId?.ToString() ?? "";
                        Session.ObjectType = result.objectType?.ToString() ?? "TEACHER";
                        Session.ObjectName = result.objectName?.ToString() ?? "";
                        Session.Designation = result.designation?.ToString() ?? "";
                        Session.MobileNo = result.mobileNo?.ToString() ?? "";

                        string template = result.omrTempName?.ToString();
                        if (!string.IsNullOrEmpty(template))
                        {
                            // The template is saved under the initialized school id, not the one
                            // from the reply.
                            _databaseService.SetTraditionalTemplate(_schoolId, template);
                        }

                        LoginSuccess?.Invoke(_schoolId, template);
                        return;
                    }
                    else
                    {
                        ShowStatus(result.message?.ToString() ?? "Login failed. Check components.");
                        ResetButton();
                        return;
                    }
                }
                else
                {
                    ShowStatus("Error calling login API. Empty response.");
                    ResetButton();
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed request or a reply that isn't valid JSON lands here, and the exception
                // message is shown to the user.
                ShowStatus("Connection error: " + ex.Message);
                ResetButton();
            }
            finally
            {
                // Runs on every path, including the early returns, so the button text always goes
                // back to Login.
                IsLoggingIn = false;
                LoginButtonText = "Login";
            }
        }

        [RelayCommand]
        private void GoBack()
        {
            NavigateBack?.Invoke();
        }

        private void ResetButton()
        {
            IsLoggingIn = false;
            LoginButtonText = "Login";
        }

        private void ShowStatus(string msg)
        {
            StatusMessage = msg;
            IsStatusVisible = true;
        }
    }
}
