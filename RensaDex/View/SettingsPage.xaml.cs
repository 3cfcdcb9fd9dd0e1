/*
 * Builds the list of settings entries each time the page appears and opens the matching sub-page
 * when a row is tapped. The constructor stores the shared worker and configuration, computes a
 * font-based row height and sets the platform flag. OnAppearing turns each visible configured
 * entry into a freshly built sub-page with a localized title. The selection handler then pushes
 * that page in the way chosen by the platform flag.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Model;
using RensaDex.Resources;

namespace RensaDex.View
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Starts as true; only the iOS check in the constructor clears it, so on every other
        /// platform it stays true.
        /// </summary>
        bool IsAndroid = true;
        private List<Setting> SettingsList;
        private Worker Worker;
        private Configuration AppConfiguration;
        private int DefaultHeightListRow;
        private OSFont FontSelected;

        public SettingsPage()
        {
            InitializeComponent();
        }

        public SettingsPage(Worker worker, Configuration appConfiguration)
        {
            InitializeComponent();

            Worker = worker;
            AppConfiguration = appConfiguration;

            // Titel des Settings
            this.Title = AppResource.TextSettings;

            // The row height from the XAML is read before any change and used as the base for the
            // font-dependent height.
            DefaultHeightListRow = SettingsListView.RowHeight;
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 1d);

            if (Device.RuntimePlatform == Device.iOS)
            {
                IsAndroid = false;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The list is reused and cleared, so on every appearance the entries and their page
            // instances are built again.
            if (SettingsList == null)
            {
                SettingsList = new List<Setting>();
            }
            else
            {
                SettingsList.Clear();
            }

            // load settings from Configuration
            foreach (SettingPage item in AppConfiguration.Settings)
            {
                if (item.IsVisible)
                {
                    Page page = null;

                    // A name not matched below leaves page null; the entry is still listed with
                    // its configured title, but tapping it opens nothing.
                    switch (item.ContentPage)
                    {
                        case "NotificationPage":
                            page = new NotificationPage(Worker, AppConfiguration, IsAndroid);
                            // Overwrites the title on the configuration item itself with the
                            // localized text.
                            item.Title = AppResource.TextNotifications;
                            break;
                        case "ContactPage":
                            page = new ContactPage(AppConfiguration, IsAndroid);
                            item.Title = AppResource.TextContacts;
                            break;
                        case "AboutUsPage":
                            page = new AboutUsPage(Worker, AppConfiguration, IsAndroid);
                            item.Title = AppResource.TextInformations;
                            break;
                    }

                    SettingsList.Add(new Setting { Name = item.Title, Page = page });
                }
            }

            // Font daten übernehmen
            SettingsListView.RowHeight = FontSelected.RowHeight;

            // Werte übergeben und anzeigen
            SettingsListView.ItemsSource = SettingsList;
        }

        private async void SettingsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            try
            {
                // Clearing SelectedItem at the end raises this event again with null; this return
                // ends that second call.
                if (e.SelectedItem == null)
                {
                    return;
                }

                Setting item = (Setting)e.SelectedItem;

                // gewünschte Page laden
                if (item.Page != null)
                {
                    // iOS wraps the page in a NavigationPage and pushes it modally; Android pushes
                    // it normally; other platforms push nothing.
                    if (!IsAndroid)
                    {
                        // dunkler Hintergrund beim Bildschirm wechsel (iOS)
                        await Navigation.PushModalAsync(new NavigationPage(item.Page));
                    }
                    else if (Device.RuntimePlatform == Device.Android)
                    {
                        await Navigation.PushAsync(item.Page);
                    }
                }

                // den Eintrag deselektien
                SettingsListView.SelectedItem = null;
            }
            catch (Exception ex)
            {
                // A failed push is only logged; the deselect is skipped, so the row stays
                // selected.
                Output.WriteLog("SettingsListView_ItemSelected", ex.Message);
            }
        }
    }
}
