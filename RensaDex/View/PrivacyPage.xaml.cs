/*
 * Shows a localized privacy consent screen before the app's main page. Declining ends the process.
 * Accepting shows a loading indicator, requests location permission and records acceptance in the
 * settings database in the background, and swaps this page for a first-boot MainPage.
 */
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using System;
using RensaDex.Model;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Permissions.Abstractions;
using Plugin.Permissions;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PrivacyPage : ContentPage
    {
        private Worker Worker;
        private Configuration AppConfiguration;
        private SQLConnector SQL;

        public PrivacyPage(Worker worker, Configuration appConfiguration)
        {
            InitializeComponent();
            Worker = worker;
            AppConfiguration = appConfiguration;
            // The database is taken from the Worker, so the Worker must already have its Database
            // set when this page is built.
            SQL = Worker.Database;
            Title = RensaDex.Resources.AppResource.TextPrivacy;
            PrivacyTitle.Text = RensaDex.Resources.AppResource.TextPrivacyTitle;
            PrivacyHeader.Text = RensaDex.Resources.AppResource.TextPrivacyHeader;
            PrivacyFooter.Text = RensaDex.Resources.AppResource.TextPrivacyFooter;
            BtnAccept.Text = RensaDex.Resources.AppResource.TextAgree;
            BtnDecline.Text = RensaDex.Resources.AppResource.TextExit;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void BtnDecline_Clicked(object sender, EventArgs e)
        {
            // Killing the current process exits the app at once, with no navigation or cleanup.
            Process.GetCurrentProcess().Kill();
        }

        private void BtnAccept_Clicked(object sender, EventArgs e)
        {

            try
            {
                TextGrid.IsVisible = false;
                ButtonGrid.IsVisible = false;
                LoadingActivity.IsVisible = true;
                // The permission prompt and the settings write run unawaited, so navigation below
                // goes ahead without waiting for them.
                Task.Run(async () =>
                {
                    await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>();
                    // Writes the settings row with Id 3, setting PrivacyAccepted to "1".
                    SQL.UpdateSettingsAsync(new SettingsDatabase() { Id = 3, Name = "PrivacyAccepted", Value = "1" }).Wait();
                });
                // Inserting MainPage beneath this page and then popping leaves MainPage on the
                // stack in place of the privacy page.
                Navigation.InsertPageBefore(new MainPage(Worker, AppConfiguration, FirstBoot: true), this);
                Navigation.PopAsync(false);
            }
            catch (Exception ex)
            {
                Output.WriteLog("BtnAccept_Clicked", ex.Message);
            }

        }
    }
}
