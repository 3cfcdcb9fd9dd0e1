/*
 * Starts the shared Worker, then picks the first page from a stored setting: the main page or a
 * privacy page inside a navigation page. It also resets the global navigation-stack dictionary and
 * sets test mode, and stops the worker's monitor when the app sleeps.
 */
using RensaDex.Model;
using RensaDex.View;
using ch.pelvafen.lib.rtpiclient;
using System.Collections.Generic;
using Xamarin.Forms;

namespace RensaDex
{
    public partial class App : Application
    {
        Worker Worker;
        Configuration AppConfiguration;
        SQLConnector SQL;

        public App(Worker worker, Configuration appConfiguration) {
            InitializeComponent();
            Worker = worker;
            AppConfiguration = appConfiguration;
            SQL = Worker.Database;
            // Connectivity is read once here and passed to Worker.Start. This class does not check
            // it again.
            bool isConnected = Helper.IsInternetAvailable();
            Helper.ApplicationStack = new Dictionary<string, INavigation>();
            Worker.IsTestModeOn = Helper.CheckTestToken(AppConfiguration);
            Worker.Start(isConnected);

            // .Result blocks on the async lookup so MainPage is set before the constructor
            // returns. Any value other than "0" skips the privacy page.
            if (SQL.GetSettingByIdAsync(3).Result.Value != "0") {
                MainPage = new MainPage(Worker, AppConfiguration, false);
            }
            else
            {
                // Only Android tints the navigation bar with the configured hex tab color.
                if (Device.RuntimePlatform == Device.Android) {
                    MainPage = new NavigationPage(new PrivacyPage(Worker, AppConfiguration)) { BarBackgroundColor = Color.FromHex(AppConfiguration.SelectedTabColor) };
                } else {
                    MainPage = new NavigationPage(new PrivacyPage(Worker, AppConfiguration));
                }
            }
        }

        protected override void OnStart() {
            // Handle when your app starts
        }

        protected override void OnSleep() {
            // Handle when your app sleeps
                Worker.StopMonitor();
        }

        protected override void OnResume() {
            // Handle when your app resumes

        }
    }
}
