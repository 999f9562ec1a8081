/*
 * Collects an institute's name, address and phone, checks that name and phone are filled in, and
 * posts them to the registration endpoint. The JSON reply is read dynamically: on success the
 * returned details and login credentials are shown, and the window hands over to
 * CheckInstituteWindow with the new school ID. On rejection or exception it shows an error and
 * stays open. The back button opens CheckInstituteWindow without an ID.
 */
using System;
using System.Net.Http;
using System.Windows;
using Newtonsoft.Json;
using TORLANIX.Utils;

namespace TORLANIX.Views.Common
{
    public partial class RegisterWindow : Window
    {
        public RegisterWindow()
        {
            InitializeComponent();
        }

        private async void btnRegister_Click(object sender, RoutedEventArgs e)
        {
            string schoolName = txtSchoolName.Text.Trim();
            string address = txtAddress.Text.Trim();
            string phone = txtPhone.Text.Trim();

            // Address is optional; after trimming, whitespace-only input counts as empty.
            if (string.IsNullOrEmpty(schoolName) || string.IsNullOrEmpty(phone))
            {
                MessageBox.Show("Please fill in all mandatory fields (Name and Phone).",
                                "Missing Information", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button blocks a second submission while the request is awaited.
            btnRegister.IsEnabled = false;
            btnRegister.Content = "Processing...";

            try
            {
                var payload = new
                {
                    schoolName = schoolName,
                    address = address,
                    phone = phone
                };

                string responseJson = await ApiService.PostAsync(ApiSettings.RegisterInstituteUrl, payload, false);
                dynamic result = JsonConvert.DeserializeObject<object>(responseJson);

                // Success is accepted whether the server sends 1 as a number or as the string "1".
                if (result != null && (result.success == 1 || result.success == "1"))
                {
                    string schoolId = result?.school_id?.ToString() ?? "";
                    string trialDate = result?.subscriptionExpireDate?.ToString() ?? "";
                    string serverMsg = result?.message?.ToString() ?? "Registration Successful!";

                    string displayDate = "N/A";
                    // An empty or unparseable expiry leaves the date shown as "N/A".
                    if (DateTime.TryParse(trialDate, out DateTime parsedDate))
                    {
                        displayDate = parsedDate.ToString("dd/MM/yyyy");
                    }

                    // Institute name, contact number and password are read straight from the reply
                    // without defaults.
                    string displayMsg = serverMsg + "\n\n" +
                                        string.Format("Institute: {0}\n", result.institute_name) +
                                        $"School ID: {schoolId}\n" +
                                        string.Format("Contact No: {0}\n", result.contactNo) +
                                        string.Format("Password: {0}\n", result.password) +
                                        $"Trial Expire: {displayDate}\n\n" +
                                        $"Please use your School ID ({schoolId}) to login.";

                    MessageBox.Show(displayMsg, "Success", MessageBoxButton.OK, MessageBoxImage.Information);

                    // The window that follows receives the new school ID.
                    new CheckInstituteWindow(schoolId ?? "").Show();
                    this.Close();
                }
                else
                {
                    // On failure, the server's message is shown if present, and the form stays
                    // open for another try.
                    string errorMsg = result?.message?.ToString() ?? "Registration failed. Please try again.";
                    MessageBox.Show(errorMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Request failed: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // This runs after success, rejection or exception alike, restoring the button's
                // original state.
                btnRegister.IsEnabled = true;
                btnRegister.Content = "Register & Get 7 Days Trial";
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            new CheckInstituteWindow().Show();
            this.Close();
        }
    }
}
