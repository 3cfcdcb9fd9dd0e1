/*
 * Exercises the routes, favourites, map and custom-image tabs of the headless app. The routes test
 * walks from the route list to the route map, then to the route's stops and down to a departures
 * page. The favourites test writes favourites straight into the Worker's database, then checks
 * that the tab reads, refreshes, opens and deletes them. The image test restarts the app to check
 * the once-a-day download against the harness server's log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using RensaDex.Model;
using RensaDex.Resources;
using RensaDex.View;
using RensaDex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;
using Xunit;
using static RensaDex.Tests.AppHarness;

namespace RensaDex.Tests
{
    /// <summary>Jobs of the routes tab, the favourites tab and the two image tabs.</summary>
    public class TabTests
    {
        [Fact]
        public void RoutesTab_SortsNumbersFirst_MapButtonOpensTheRouteMap_RouteListsItsStops()
        {
            App app = Start();
            var page = Tab<RouteList>(app, AppResource.TextRoutes);
            var list = Find<ListView>(page, "RoutesListView");
            List<RouteRenderer> routes = Items<RouteRenderer>(list);
            // Numeric lines come first in numeric order, so 12 follows 2, then S; only 1 and 12
            // show the map button.
            Assert.Equal(new[] { "1", "2", "12", "S" }, routes.Select(r => r.Line));
            Assert.Equal(new[] { true, false, true, false }, routes.Select(r => r.IsButtonVisible));
            // Route 12's colours, which the line favourite below shows too.
            Assert.Equal(("#FFD500", "#000000"), (routes[2].BackgroundColor, routes[2].ForegroundColor));

            // The map button's command is run directly with the route's MapCollection, on the UI
            // thread.
            HeadlessHost.Invoke(() => ((RouteListViewModel)page.BindingContext).ClickCommand.Execute(routes[2].MapCollection));
            HeadlessHost.WaitIdle();
            var map = (TimetablePage)Top(app);
            WaitFor(() => map.Items.Count == 1, "the route map");
            // The single map image for 12 comes from the harness server under images/maps/FLP.
            Assert.Equal(new Uri(BaseUrl + "/images/maps/FLP/route-12.png"), map.Items[0]);
            Assert.Equal(AppResource.TextRoute + " 12", map.Title);
            Back(app);

            // Selecting the route row itself opens the route's stops, titled like the map.
            Select(list, routes[2]);
            var stops = (TargetList)Top(app);
            Assert.Equal(AppResource.TextRoute + " 12", stops.Title);
            var stopList = Find<ListView>(stops, "TargetListView");
            List<Target> served = Items<TargetGrouped>(stopList).SelectMany(g => g).ToList();
            // Only the six stops served by 12, sorted by name.
            Assert.Equal(new[] { "Agno", "Laghetto", "Lugano Stazione", "Magliaso Paese", "Ponte Tresa", "Sorengo" }, served.Select(t => t.Name));
            Select(stopList, served[0]);
            Assert.Equal("Agno", Find<Label>(Assert.IsType<TargetIteneraryPage>(Top(app)), "Titlelbl").Text);
        }

        [Fact]
        public void FavouritesTab_ListsStopsAndLines_OpensThem_DeletesThem_SaysWhenEmpty()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            SQLConnector sql = worker.Database;
            // The saves are not awaited here; the WaitFor below covers them.
            sql.SaveFavoriteAsync(worker.TargetList.First(t => t.Name == "Agno"));
            sql.SaveFavoriteAsync("Sorengo", new Itenerary { Target = "1031", Route = "3", RouteCode = "12", Dest = "Ponte Tresa", Dir = "1" });

            var page = Tab<PreferiteList>(app, AppResource.TextFavorites);
            var list = Find<ListView>(page, "PreferiteListView");
            WaitFor(() => Items<FavoritesDatabase>(list).Count == 2, "the two favourites");
            List<FavoritesDatabase> rows = Items<FavoritesDatabase>(list);
            // A stop favourite has no routing flag and no image.
            Assert.Equal(("Agno", false, null), (rows[0].Name, rows[0].IsRoutingPreferite, rows[0].ImageSource));
            Assert.Equal(("Sorengo", true, "#FFD500", "#000000", "12", "Ponte Tresa"), (rows[1].Name, rows[1].IsRoutingPreferite, rows[1].Backcolor, rows[1].Forecolor, rows[1].Route, rows[1].Destination));

            // Pull to refresh picks up a favourite saved meanwhile.
            sql.SaveFavoriteAsync(worker.TargetList.First(t => t.Name == "Bioggio"));
            // Raises the list's pull-to-refresh as a user drag would.
            HeadlessHost.Invoke(() => ((IListViewController)list).SendRefreshing());
            WaitFor(() => Items<FavoritesDatabase>(list).Count == 3, "the refreshed favourites");
            rows = Items<FavoritesDatabase>(list);

            Select(list, rows[0]);
            Assert.Equal("Agno", Find<Label>(Assert.IsType<TargetIteneraryPage>(Top(app)), "Titlelbl").Text);
            Back(app);
            // rows[2] is the line favourite; opening it shows the routing page in Routings status,
            // and going back sets FAVOURITES.
            Select(list, rows[2]);
            Assert.IsType<RoutingPage>(Top(app));
            Assert.Equal(Worker.Status.Routings, worker.ProgressStatus);
            Back(app);
            Assert.Equal(Worker.Status.FAVOURITES, worker.ProgressStatus);

            // Deletes the last row through its first context action, three times; for the final
            // deletion only the database count is awaited, and the emptied list is checked through
            // the label afterwards.
            for (int left = 3; left > 0; left--)
            {
                FavoritesDatabase row = Items<FavoritesDatabase>(list).Last();
                HeadlessHost.Invoke(() => ((IMenuItemController)CellOf(list, row).ContextActions[0]).Activate());
                WaitFor(() => sql.GetAllFavoritesAsync().Result.Count == left - 1 && (left == 1 || Items<FavoritesDatabase>(list).Count == left - 1), "the deletion");
            }
            Assert.Empty(sql.GetAllFavoritesAsync().Result);
            var noData = Find<Label>(page, "NoDataLbl");
            WaitFor(() => noData.IsVisible && noData.Text == AppResource.TextNoSavedStops && !list.IsVisible, "the empty favourites");
        }

        [Fact]
        public void ImageTabs_DownloadOnceADay_ShowTheStoredCopyOffline()
        {
            int mark = ServerMark;
            App app = Start();
            string[] images = { "Map.png", "Custom.png" };
            string[] dates = { "Last-Modified.txt", "Custom-Last-Modified.txt" };
            // After downloading, the first start stamps both date files with today's date.
            Assert.All(dates, d => Assert.Equal(Helper.GetTodayDate(), File.ReadAllText(Path.Combine(DataFolder, d))));
            Assert.All(images, i => Assert.True(File.Exists(Path.Combine(DataFolder, i))));
            Assert.Contains("GET /images/network-map.png", ServerLogSince(mark));
            Assert.Contains("GET /images/custom.png", ServerLogSince(mark));
            Assert.NotNull(Find<Image>(Tab<ImageViewer1>(app, AppResource.TextMap), "MapImage").Source);
            Assert.NotNull(Find<Image>(Tab<ImageViewer2>(app, AppResource.TextCustomNav), "ImageViewer").Source);

            // Later the same day: the stored copies, no download.
            mark = ServerMark;
            app = Start(fresh: false);
            Assert.DoesNotContain(ServerLogSince(mark), l => l.StartsWith("GET /images/network-map.png") || l.StartsWith("GET /images/custom.png"));
            Assert.NotNull(Find<Image>(Tab<ImageViewer1>(app, AppResource.TextMap), "MapImage").Source);

            // Offline on another day: still the stored copies.
            foreach (string d in dates) File.WriteAllText(Path.Combine(DataFolder, d), "1.1.2000");
            app = Start(fresh: false, offline: true);
            Assert.NotNull(Find<Image>(Tab<ImageViewer1>(app, AppResource.TextMap), "MapImage").Source);
            Assert.NotNull(Find<Image>(Tab<ImageViewer2>(app, AppResource.TextCustomNav), "ImageViewer").Source);
            // With no successful download, the date file keeps the old date.
            Assert.Equal("1.1.2000", File.ReadAllText(Path.Combine(DataFolder, dates[0])));
        }
    }
}
