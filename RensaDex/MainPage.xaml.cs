/*
 * Builds the app's tab bar from configuration: the main constructor sets Android tab options and
 * colours, then GenerateTabs creates a page for each visible configured tab and adds it to
 * Children wrapped in a NavigationPage. It then shows alerts when there is no internet or test
 * mode is on. Each switch to the favourites tab makes OnCurrentPageChanged find that tab by its
 * localized title and reload its list, so GenerateTabs and that lookup must keep using the same
 * resource string.
 */
using System;
using RensaDex.Model;
using RensaDex.View;
using ch.pelvafen.lib.rtpiclient;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace RensaDex
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : Xamarin.Forms.TabbedPage
    {
        public MainPage(Worker worker, Configuration AppConfiguration, bool FirstBoot = false)
        {
            InitializeComponent();

            // On Android the tabs sit at the bottom, and with swipe paging turned off, tabs change
            // only by tapping.
            this.On<Android>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            this.On<Android>().SetIsSwipePagingEnabled(false);

            Xamarin.Forms.ColorTypeConverter converter = new Xamarin.Forms.ColorTypeConverter();

            // The converter accepts named colours as well as hex strings, while the selected
            // colour below must be hex.
            UnselectedTabColor = (Color)converter.ConvertFromInvariantString(AppConfiguration.UnselectedTabColor);
            SelectedTabColor = Xamarin.Forms.Color.FromHex(AppConfiguration.SelectedTabColor);


            GenerateTabs(worker, AppConfiguration, converter);

            NavigationPage.SetHasNavigationBar(this, false);

            // DisplayAlert is not awaited, so the constructor finishes at once and both alerts may
            // be shown one after the other.
            if (!Helper.IsInternetAvailable())
                DisplayAlert(RensaDex.Resources.AppResource.TextTitleNoInternet, RensaDex.Resources.AppResource.TextContentNoInternet, RensaDex.Resources.AppResource.TextOk);

            if (worker.IsTestModeOn)
                DisplayAlert(RensaDex.Resources.AppResource.TextTest, RensaDex.Resources.AppResource.TextTestMode, RensaDex.Resources.AppResource.TextOk);

        }
        /// <summary>
        /// Returns the position in Children of the first tab titled with the favourites text, or -1
        /// if there is none; with tabs Stops, Routes, Favorites the result is 2.
        /// </summary>
        private int GetPreferiteIndex()
        {

            int Pos = 0;


            foreach (var page in this.Children)
            {
                if (page.Title == RensaDex.Resources.AppResource.TextFavorites)
                    return Pos;

                Pos = Pos + 1;
            }

            return -1;
        }


        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            // Children are NavigationPage wrappers, so the favourites tab is recognised by its
            // title and not by its type.
            if (CurrentPage != null && CurrentPage.Title == RensaDex.Resources.AppResource.TextFavorites)
            {
                int x = GetPreferiteIndex();
                if (x != -1)
                {
                    try
                    {
                        // This expects PreferiteList to be the top page of that tab's stack; if
                        // another page is on top, the cast throws and the exception is logged
                        // below instead of being raised.
                        var preferiteList = ((RensaDex.View.PreferiteList)((NavigationPage)Children[x]).CurrentPage);
                        preferiteList?.ReloadData();

                    }
                    catch (Exception ex)
                    {
                        Output.WriteLog("OnCurrentPageChanged", ex.Message);

                    }
                }

            }

        }

        /// <summary>
        /// Loads only the XAML and adds no tabs.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
        }

        void SearchBtn_Clicked(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Tabs are added in the order the configuration lists them, and each tab's Title and
        /// sometimes its icon are written back into the configuration item. A ContentPage value not
        /// matched below leaves Tab null, so no tab is added for it.
        /// </summary>
        private void GenerateTabs(Worker worker, Configuration AppConfiguration, Xamarin.Forms.ColorTypeConverter converter)
        {
            foreach (var MenuItem in AppConfiguration.Tabs)
            {

                if (MenuItem.IsVisible)
                {
                    Page Tab = null;

                    switch (MenuItem.ContentPage)
                    {
                        case "TargetList":
                            Tab = new TargetList(worker, AppConfiguration, converter);

                            // Only Android replaces the icon; other platforms keep the configured
                            // one.
                            if (Device.RuntimePlatform == Device.Android)
                            {
                                MenuItem.IconImageSource = "bench_pin.png";
                            }
                            MenuItem.Title = RensaDex.Resources.AppResource.TextStops;

                            break;

                        case "RouteList":
                            Tab = new RouteList(worker, AppConfiguration);
                            MenuItem.IconImageSource = "routes_32.png";
                            MenuItem.Title = RensaDex.Resources.AppResource.TextRoutes;
                            break;

                        case "PreferiteList":
                            Tab = new PreferiteList(worker, AppConfiguration);
                            MenuItem.Title = RensaDex.Resources.AppResource.TextFavorites;

                            break;

                        case "ImageViewer1":
                            Tab = new ImageViewer1(worker, AppConfiguration);
                            MenuItem.Title = RensaDex.Resources.AppResource.TextMap;
                            break;

                        case "ImageViewer2":
                            Tab = new ImageViewer2(worker, AppConfiguration);
                            MenuItem.Title = RensaDex.Resources.AppResource.TextCustomNav;
                            break;

                        case "SettingsPage":
                            Tab = new SettingsPage(worker, AppConfiguration);
                            MenuItem.Title = RensaDex.Resources.AppResource.TextSettings;

                            break;
                    }

                    if (Tab != null)
                    {
                        // On Android each tab's navigation bar takes the selected tab colour;
                        // other platforms keep the default bar colour.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            Children.Add(new NavigationPage(Tab) { Title = MenuItem.Title, IconImageSource = MenuItem.IconImageSource, BarBackgroundColor = Color.FromHex(AppConfiguration.SelectedTabColor) });
                        }
                        else
                        {
                            Children.Add(new NavigationPage(Tab) { Title = MenuItem.Title, IconImageSource = MenuItem.IconImageSource });

                        }

                    }
                }



            }

        }



    }
}
