/*
 * Shows the project name with the installed app version, opens a configured website in the system
 * browser, and pops itself off the modal stack when the back button is clicked. Five taps on a
 * gesture target prompt for a numeric activation code. The code is written into the shared
 * configuration, checked by Helper, and the result switches the worker's test mode before the
 * configuration is saved.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutUsPage : ContentPage
    {
        #region attributes
        Model.Configuration AppConfiguration;
        ch.pelvafen.lib.rtpiclient.Worker Worker;
        int NumberOfTaps;
        #endregion attributes

        private AboutUsPage()
        {
            InitializeComponent();
        }

        public AboutUsPage(ch.pelvafen.lib.rtpiclient.Worker worker, Model.Configuration appConfiguration, bool IsAndroid = true)
        {
            InitializeComponent();
            this.AppConfiguration = appConfiguration;
            this.Worker = worker;
            this.Title = RensaDex.Resources.AppResource.TextInformations;
            this.ProjectVersionNameLbl.Text = AppConfiguration.ProjectName + " v" + VersionTracking.CurrentVersion;

            NumberOfTaps = 0;
            this.TestModeTapGesture.Tapped += TestModeTapGesture_TappedAsync;

            // On iOS the back button is relabelled with the Done text.
            if (Device.RuntimePlatform == Device.iOS)
            {
                this.BackBtn.Text = RensaDex.Resources.AppResource.TextDone;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Resets the count so the five taps must all happen during the current visit to the
            // page.
            NumberOfTaps = 0;
        }

        #region events
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync(new Uri(AppConfiguration.PELVAFENWebsite), BrowserLaunchMode.SystemPreferred);
        }

        private void TestModeTapGesture_TappedAsync(object sender, EventArgs e)
        {
            NumberOfTaps++;
            // The exact comparison works because the counter is reset to zero right after the
            // prompt is queued, so every fifth tap opens the prompt.
            if (NumberOfTaps == 5)
            {
                string TestToken = "";
                // The prompt runs later on the main thread while the counter is reset at once, so
                // taps made while the prompt is open count toward the next one.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    TestToken = await this.DisplayPromptAsync(RensaDex.Resources.AppResource.TextSimulation, RensaDex.Resources.AppResource.TextActivationCode, "OK", "Cancel", null, -1, Keyboard.Numeric, "");

                    // A cancelled prompt returns null, which skips both branches and shows no
                    // message.
                    if (TestToken != null && TestToken != "")
                    {
                        // The entered code is kept in the configuration before it is checked, so a
                        // wrong code is saved too.
                        AppConfiguration.TestToken = TestToken;
                        if (Helper.CheckTestToken(AppConfiguration) == true)
                        {
                            await this.DisplayAlert(RensaDex.Resources.AppResource.TextSuccess, RensaDex.Resources.AppResource.TextSuccessActivationCode, RensaDex.Resources.AppResource.TextOk);
                            Worker.IsTestModeOn = true;
                        }
                        else
                        {
                            await this.DisplayAlert(RensaDex.Resources.AppResource.TextError, RensaDex.Resources.AppResource.TextWrongActivationCode, RensaDex.Resources.AppResource.TextOk);
                            Worker.IsTestModeOn = false;
                        }
                    }
                    else if (TestToken == "")
                    {
                        await this.DisplayAlert(RensaDex.Resources.AppResource.TextError, RensaDex.Resources.AppResource.TextFieldNotEmpty, RensaDex.Resources.AppResource.TextOk);
                    }
                    // Runs on every path, including cancel.
                    Helper.SaveConfigurationFile(AppConfiguration);
                });
                NumberOfTaps = 0;
            }
        }

        private async void BackBtn_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
        #endregion events
    }
}
