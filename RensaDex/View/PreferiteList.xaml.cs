/*
 * Shows the user's saved favorites in a list page built from a Worker and a Configuration. The
 * constructor loads the route table for the configured basin and picks a font size from the user's
 * font setting and the platform. It then starts loading favorites from the database, and both
 * OnAppearing and pull-to-refresh reload them. Each favorite that names a target takes the colors
 * and icon, or a framed badge, of its matching route. Selecting an item opens a routing page or an
 * itineraries page through the navigation registered under "PreferiteList", and a context menu
 * item deletes a favorite and reloads the list.
 */
using RensaDex.Model;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RensaDex.View {

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PreferiteList : ContentPage {

        Worker Worker;
        SQLConnector SQL;
        Configuration AppConfiguration;
        int DefaultHeightListRow;
        OSFont FontSelected;
        List<Route> Routes;
        double FontSize;

        private PreferiteList() {
            InitializeComponent();
        }

        public PreferiteList(Worker worker, Configuration appConfiguration) {

            InitializeComponent();

            this.Worker = worker;
            this.AppConfiguration = appConfiguration;
            SQL = Worker.Database;
            Title = RensaDex.Resources.AppResource.TextFavorites;

            // SetColorsRoute matches favorites against this list by route Uid, and the result is
            // treated as non-null.
            Routes = Worker.GetRoutes(AppConfiguration.BasinOrigin)!;

            DefaultHeightListRow = 50;
            // HasIncreaseFont on the result selects the fixed font sizes below, and
            // LoadTargetsFromDatabase also uses it to raise the row height from 50 to 70.
            FontSelected = Helper.GetRowHeigthByUserFont(DefaultHeightListRow, 1);

            if (FontSelected.HasIncreaseFont) {

                if (Device.RuntimePlatform == Device.iOS) {
                    FontSize = 24;
                } else {
                    FontSize = 22;
                }
            } else {
                if(Device.RuntimePlatform == Device.iOS) {
                    FontSize = Device.GetNamedSize(NamedSize.Body, typeof(Label));
                } else {
                    FontSize = Device.GetNamedSize(NamedSize.Subtitle, typeof(Label));
                }
            }

            this.NoDataLbl.Text = RensaDex.Resources.AppResource.TextNoSavedStops;
            // This load is not awaited, so the constructor returns before the list is filled.
            LoadTargetsFromDatabase();

            // The Navigation is registered only once under "PreferiteList", and ShowRoutingPage
            // and ShowItenerariesPage push through this entry.
            if (!Helper.ApplicationStack.ContainsKey("PreferiteList"))
                Helper.ApplicationStack.Add("PreferiteList", Navigation);
        }

        /// <summary>
        /// Each route whose Uid equals the favorite's RouteUid, parsed as ushort, sets the colors
        /// with a "#" prefix and either the route icon or a frame. A non-numeric or out-of-range
        /// RouteUid, such as "70000", makes ushort.Parse throw, and a favorite with no matching
        /// route keeps its existing values.
        /// </summary>
        private void SetColorsRoute(FavoritesDatabase Favorite) {

            foreach (Route route in Routes) {

                if (ushort.Parse(Favorite.RouteUid) == route.Uid) {

                    Favorite.Backcolor = "#" + route.Backcolor;
                    Favorite.Forecolor = "#" + route.Forecolor;

                    if (Helper.HasRouteIcon(route)) {
                        Favorite.IsIconAvailable = true;
                        Favorite.IsFrameAvailable = false;
                        Favorite.ImageSource = route.Icon;
                    } else {

                        Favorite.IsIconAvailable = false;
                        Favorite.IsFrameAvailable = true;
                        Favorite.FrameCornerRadius = 0;

                        // The corner radius starts at 0 and becomes 35 on Android or 15 on other
                        // platforms only when circular route icons are configured.
                        if (AppConfiguration.IsRouteIconCircular) {
                            if (Device.RuntimePlatform == Device.Android) {
                                Favorite.FrameCornerRadius = 35;
                            } else {
                                Favorite.FrameCornerRadius = 15;
                            }
                        }
                    }
                }
            }
        }

        private void SetColorToRouteFavorites(List<FavoritesDatabase> PreferiteTargets) {
            foreach(FavoritesDatabase Element in PreferiteTargets) {

                Element.BtnDeleteText = RensaDex.Resources.AppResource.TextDelete;
                Element.FontPage = FontSize;

                // Only favorites with a non-empty TargetUid are tied to a route and given route
                // colors.
                if ((Element.TargetUid != null) && (Element.TargetUid != "")) {
                    SetColorsRoute(Element);
                }
            }
        }

        public async Task LoadTargetsFromDatabase() {

            List<FavoritesDatabase> PreferiteTargets = await SQL.GetAllFavoritesAsync();

            if (PreferiteTargets.Count > 0) {

                SetColorToRouteFavorites(PreferiteTargets);

                PreferiteListView.IsVisible = true;
                NoDataLbl.IsVisible = false;

                if (FontSelected.HasIncreaseFont)
                    PreferiteListView.RowHeight = 70;

                // The assignment is queued on the main thread, while the visibility changes above
                // are applied straight away.
                Device.BeginInvokeOnMainThread(() => { PreferiteListView.ItemsSource = PreferiteTargets; });
            } else {
                PreferiteListView.IsVisible = false;
                NoDataLbl.IsVisible = true;
            }
        }

        protected override void OnAppearing() {
            ReloadData();
            base.OnAppearing();
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it. IsRefreshing stays true
        /// until the load ends, which also stops the pull-to-refresh indicator.
        /// </summary>
        public async void ReloadData() {
            PreferiteListView.IsRefreshing = true;
            await LoadTargetsFromDatabase();
            PreferiteListView.IsRefreshing = false;
        }

        private void PreferiteListView_ItemSelected(object sender, SelectedItemChangedEventArgs e) {

            // Clearing SelectedItem at the end of this handler raises the event again with null,
            // and this return ignores that call.
            if (e.SelectedItem == null)
                return;

            if (Helper.IsInternetAvailable()) {

                Helper.DeleteItenerariesOpen();

                FavoritesDatabase SelectedItem = (FavoritesDatabase)e.SelectedItem;
                Target ?SelectedTarget = null;

                // The UI thread blocks until the lookup of the target by the favorite's name
                // finishes. SelectedTarget stays null when nothing matches, and both Show methods
                // check for that before navigating.
                Task.Run(async () => SelectedTarget = await SQL.GetTargetByNameAsync(SelectedItem.Name)).Wait();

                if ((SelectedItem.TargetUid != null) && (SelectedItem.TargetUid != "")) {

                    //routing page
                    ShowRoutingPage(SelectedItem, SelectedTarget!);
                } else {

                    //Iteneraries page
                    ShowItenerariesPage(SelectedTarget!);
                }

            } else {
                DisplayAlert(RensaDex.Resources.AppResource.TextTitleNoInternet, RensaDex.Resources.AppResource.TextContentNoInternet, RensaDex.Resources.AppResource.TextOk);
            }

            // Clearing the selection lets the same row be tapped again.
            PreferiteListView.SelectedItem = null;
        }

        private void ShowRoutingPage(FavoritesDatabase Favorite, Target SelectedTarget) {

            // The route's ShortCode becomes the itinerary's RouteCode.
            var Route = Worker.GetRouteById(ushort.Parse(Favorite.RouteUid));

            Itenerary itenerary = new Itenerary() {
                Target = Favorite.TargetUid,
                Route = Favorite.RouteUid,
                Dir = Favorite.Direction,
                RouteCode = Route!.ShortCode
            };

            if (SelectedTarget != null) {
                // Routings are loaded for the same itinerary object before RoutingPage is pushed
                // with it.
                Worker.LoadRoutings(itenerary, false);
                Helper.ApplicationStack["PreferiteList"].PushAsync(new RoutingPage(itenerary, Worker, SelectedTarget, AppConfiguration, false));
            }
        }

        private void ShowItenerariesPage(Target SelectedTarget) {

            if (SelectedTarget != null) {
                // The target's ids drive LoadIteneraries, and TargetIteneraryPage receives
                // "PreferiteList" as its stack key.
                List<int> Ids = Helper.GetTargetIds(SelectedTarget);
                Worker.LoadIteneraries(Ids, false);
                Helper.ApplicationStack["PreferiteList"].PushAsync(new TargetIteneraryPage(SelectedTarget, Worker, AppConfiguration, "PreferiteList"));
            }
        }

        void MenuItem_Clicked(object sender, EventArgs e) {

            var mi = (sender as MenuItem);
            var favorite = mi?.BindingContext as FavoritesDatabase;
            // Favorites with a TargetUid are deleted by target uid and all others as a record.
            // Wait blocks until the delete finishes, so the reload below sees the updated table.
            if((favorite!.TargetUid != null) && (favorite.TargetUid != "")) {
                SQL.DeleteFavoriteAsyncByTargetUid(favorite!).Wait();
            } else {
                SQL.DeleteFavoriteAsync(favorite!).Wait();
            }
            
            LoadTargetsFromDatabase();
        }

        void PreferiteListView_Refreshing(object sender, EventArgs e) {
            // This runs the same reload as OnAppearing.
            ReloadData();
        }
    }
}
