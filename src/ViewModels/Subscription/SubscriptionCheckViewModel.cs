/*
 * Drives a login screen that checks a school's subscription. The host calls Initialize with a
 * school id, and the user enters a mobile number and password. The Check command posts these with
 * the stored id to the subscription-check endpoint. The reply's status field decides the outcome:
 * SUCCESS stores the returned template name and raises LoginSuccess, while any other reply shows a
 * message in the status area. IsChecking and LoginButtonText mark the request in progress and are
 * put back in the finally block on every path.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TORLANIX.Services;
using TORLANIX.Utils;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows;

namespace TORLANIX.ViewModels.Subscription
{
    /// <summary>
    /// Only SelectedAnswer raises change notifications, so a view bound to QuestionNumber or
    /// StatusText will not refresh if they change after binding.
    /// </summary>
    public class AnswerEditRow : ObservableObject
    {
        public int QuestionNumber { get; set; }
        /// <summary>
        /// For example, QuestionNumber 7 gives "Q 7:".
        /// </summary>
        public string DisplayNumber => $"Q {QuestionNumber}:";

        private string _selectedAnswer = "";
        public string SelectedAnswer { get => _selectedAnswer; set => SetProperty(ref _selectedAnswer, value); }

        public string StatusText { get; set; } = "";
    }

    public partial class SubscriptionCheckViewModel : ObservableObject
    {
        private readonly IApiService _apiService;
        private readonly IDatabaseService _databaseService;

        [ObservableProperty] private string _welcomeMessage = string.Empty;
        [ObservableProperty] private string _schoolIdText = string.Empty;
        [ObservableProperty] private string _mobile = string.Empty;
        [ObservableProperty] private string _statusMessage = string.Empty;
        [ObservableProperty] private bool _isStatusVisible;
        /// <summary>
        /// NotifyPropertyChangedFor makes bindings on IsNotChecking refresh whenever IsChecking
        /// changes, since IsNotChecking has no backing field of its own.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsNotChecking))]
        private bool _isChecking;
        [ObservableProperty] private string _loginButtonText = "Login";
        [ObservableProperty] private string _footerText = "Copyright © 2026. All Rights Reserved.";

        public bool IsNotChecking => !IsChecking;

        /// <summary>
        /// Set only by Initialize, so a check run before Initialize posts 0 as the school id.
        /// </summary>
        private int _schoolId;

        /// <summary>
        /// Raised with the school id and the template name stored for it.
        /// </summary>
        public event Action<int, string>? LoginSuccess;
        public event Action? NavigateBack;

        public SubscriptionCheckViewModel(IApiService apiService, IDatabaseService databaseService)
        {
            _apiService = apiService;
            _databaseService = databaseService;
        }

        /// <summary>
        /// Reads the shared Session for the school name and footer text, so Session must be filled
        /// before this call.
        /// </summary>
        public void Initialize(int schoolId)
        {
            _schoolId = schoolId;
            WelcomeMessage = Session.SchoolName;
            SchoolIdText = "School ID: " + schoolId;
            FooterText = "Copyright © 2026. All Rights Reserved.  " + Session.MarketBy + "  |  v1.0.56";
        }

        [RelayCommand]
        private async Task CheckAsync(string password)
        {
            string mob = Mobile.Trim();
            string pass = (password?.Trim() ?? string.Empty);

            if (string.IsNullOrEmpty(mob) || string.IsNullOrEmpty(pass))
            {
                ShowStatus("Please enter both mobile and password.");
                return;
            }

            IsChecking = true;
            LoginButtonText = "Logging in...";
            IsStatusVisible = false;

            try
            {
                var payload = new { schoolId = _schoolId, mobile = mob, password = pass };
                // With caching turned off, every check reaches the server.
                var response = await _apiService.PostAsync(ApiSettings.SubscriptionCheckUrl, payload, useCache: false);

                // A field missing from the reply reads as null, which lets the fallback texts
                // below apply.
                dynamic? result = JsonConvert.DeserializeObject(response);

                if (result != null)
                {
                    string? status = result.status?.ToString();

                    // The status is compared case-sensitively, so "success" would go to the
                    // generic message branch.
                    if (status == "SUCCESS")
                    {
                        string template = result.templateName?.ToString() ?? "N/A";
                        _databaseService.SetSubscriptionTemplate(_schoolId, template);
                        LoginSuccess?.Invoke(_schoolId, template);
                    }
                    else if (status == "EXPIRED")
                    {
                        ShowStatus(string.Format("Subscription expired on: {0}", result.expireDate?.ToString() ?? "Unknown"));
                        ResetButton();
                    }
                    else
                    {
                        ShowStatus(result.message?.ToString() ?? "Check failed.");
                        ResetButton();
                    }
                }
                else
                {
                    ShowStatus("Server returned empty response.");
                    ResetButton();
                }
            }
            catch (Exception ex)
            {
                // Network, server and JSON parsing failures all land here and show the exception
                // text.
                ShowStatus("Error: " + ex.Message);
                ResetButton();
            }
            finally
            {
                // This also runs after SUCCESS, so the button reads "Login" again when
                // LoginSuccess handlers return.
                IsChecking = false;
                LoginButtonText = "Login";
            }
        }

        [RelayCommand]
        private void GoBack() => NavigateBack?.Invoke();

        private void ResetButton()
        {
            IsChecking = false;
            LoginButtonText = "Login";
        }

        private void ShowStatus(string msg)
        {
            StatusMessage = msg;
            IsStatusVisible = true;
        }
    }
}
