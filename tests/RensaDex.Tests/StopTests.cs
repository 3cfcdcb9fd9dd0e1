/*
 * Exercises the stops tab of the headless app: the letter-grouped list and its tolerant search,
 * the near-me view driven by a location from the environment and a permissions file, the
 * departures page and its polling, the favourite star and the timetable images. OpenStop is the
 * common first step of the departure, favourite and timetable tests: it selects a stop by name and
 * waits for a real departure row. Every change made by the app is awaited with WaitFor because
 * lists refill asynchronously. Culture and environment changes are undone in finally blocks, since
 * later tests share them.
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
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;
using Xunit;
using static RensaDex.Tests.AppHarness;

namespace RensaDex.Tests
{
    /// <summary>Jobs of the stops tab: the list and its search, stops near me, departures, stop favourite, stop timetable.</summary>
    public class StopTests
    {
        /// <summary>
        /// The prefix every expected timetable image URI starts with; the file names follow it.
        /// </summary>
        private const string TimetableUrl = "http://timetables.example/images/theoretical/";

        /// <summary>Taps the stop in the stops tab and gives the departures page once its rows are there.</summary>
        public static TargetIteneraryPage OpenStop(App app, string name)
        {
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            var list = Find<ListView>(stops, "TargetListView");
            // Flattens the letter groups to find the stop, then selects it as a tap would.
            Select(list, Items<TargetGrouped>(list).SelectMany(g => g).First(t => t.Name == name));
            var page = (TargetIteneraryPage)Top(app);
            // Only rows with IsVisibleInformation false are departures; the other kind is the
            // no-schedule row.
            WaitFor(() => Items<TargetItenerary>(Find<ListView>(page, "PredictionList")).Any(r => !r.IsVisibleInformation), "departures at " + name);
            return page;
        }

        /// <summary>
        /// All stop names shown, across every letter group, in display order.
        /// </summary>
        private static List<string> Names(ListView list) => Items<TargetGrouped>(list).SelectMany(g => g).Select(t => t.Name).ToList();

        [Fact]
        public void StopsTab_GroupsByFirstLetter_SearchFindsPartsAndSimilarNames()
        {
            App app = Start();
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            var list = Find<ListView>(stops, "TargetListView");
            var entry = Find<SearchBar>(stops, "TargetEntry");
            // Groups are titled by first letter and ordered; index 2 is L, whose stops are sorted
            // by name.
            Assert.Equal(new[] { "A", "B", "L", "M", "P", "S" }, Items<TargetGrouped>(list).Select(g => g.Title));
            Assert.Equal(new[] { "Laghetto", "Lugano Centro", "Lugano Stazione" }, Items<TargetGrouped>(list)[2].Select(t => t.Name));

            // Lower case and a single word from the name still find the stop.
            HeadlessHost.Invoke(() => entry.Text = "stazione");
            Assert.Equal(new[] { "Lugano Stazione" }, Names(list));
            // A one-letter typo is matched by similarity; the Similarity test shows this pair
            // scores at least 0.6.
            HeadlessHost.Invoke(() => entry.Text = "Sorengi");
            Assert.Equal(new[] { "Sorengo" }, Names(list));
            HeadlessHost.Invoke(() => entry.Text = "Zurigo Centrale");
            Assert.Empty(Names(list));
            // Clearing the text restores all ten stops.
            HeadlessHost.Invoke(() => entry.Text = "");
            Assert.Equal(10, Names(list).Count);
        }

        [Fact]
        public void StopsTab_WithNoStoredStopsOffline_ShowsNoStops()
        {
            // Offline with nothing stored, there are no stops at all.
            App app = Start(offline: true);
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            var label = Find<Label>(stops, "NoDataLbl");
            Assert.True(HeadlessHost.Invoke(() => label.IsVisible && label.Text == AppResource.TextNoStops));
            // Searching does not replace the no-stops text.
            HeadlessHost.Invoke(() => Find<SearchBar>(stops, "TargetEntry").Text = "Agno");
            Assert.True(HeadlessHost.Invoke(() => label.IsVisible && label.Text == AppResource.TextNoStops));
        }

        [Fact]
        public void NearMe_ListsStopsInRangeNearestFirst_AsksPermission_AndSaysWhenNoneIsNear()
        {
            App app = Start();
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            var near = Find<ListView>(stops, "NearestTargetListView");
            var noData = Find<Label>(stops, "NoDataLbl");
            // The first toolbar item switches between the full list and the near-me list on each
            // click.
            ToolbarItem button = HeadlessHost.Invoke(() => stops.ToolbarItems[0]);
            // The UI thread's culture is saved, since that is the one changed below.
            var culture = HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture);
            try
            {
                // The device position comes from this variable and is the same point Distance
                // measures from.
                Environment.SetEnvironmentVariable("DEVICE_LOCATION", "46.0054,8.9468");
                Click(button);
                WaitFor(() => Items<NearestTarget>(near).Count > 0, "stops near me");
                List<NearestTarget> found = Items<NearestTarget>(near);
                // Expected set: the stops with any identifier within 2000 m.
                var expected = WorkerOf(app).TargetList.Where(t => t.Identifiers.Any(id => Distance(id) <= 2000)).Select(t => t.Name);
                Assert.Equal(expected.OrderBy(n => n), found.Select(n => n.TargetName).OrderBy(n => n));
                // Distance texts are whole metres, like 350 m, or kilometres, like 1.4 km; the
                // unit suffix is cut off and km is scaled, so 1.4 km becomes 1400, to check the
                // list runs nearest first.
                var metres = found.Select(n => n.Distance.EndsWith(" km") ? double.Parse(n.Distance[..^3]) * 1000 : double.Parse(n.Distance[..^2])).ToList();
                Assert.Equal(metres.OrderBy(m => m), metres);
                Assert.Equal("Lugano Stazione", found[0].TargetName);
                // Under a kilometre the text is whole metres; the farthest stop in range shows one
                // decimal of km.
                Assert.Matches(@"^\d+ m$", found[0].Distance);
                Assert.Matches(@"^1\.\d km$", found.Last().Distance);

                // Back to the list, then near me again without the location permission.
                Click(button);
                Assert.True(HeadlessHost.Invoke(() => Find<ListView>(stops, "TargetListView").IsVisible));
                // Deleting the harness permissions file leaves the location permission not
                // granted.
                File.Delete(Path.Combine(DataFolder, "permissions.txt"));
                int mark = Printed.Mark;
                // Queues the answer the alert receives, so the app opens its settings instead of
                // only closing the alert.
                Replies.Add(AppResource.TextOpenSettings);
                Click(button);
                WaitFor(() => Printed.Since(mark).Contains("OPEN app settings"), "the app settings");
                Assert.Contains("ALERT \"" + AppResource.TextMissingPermissionTitle + "\"", Printed.Since(mark));
                // The permission is still missing here, and near me ends with the
                // no-stops-within-radius text instead of a list.
                Click(button);
                Click(button);
                WaitFor(() => noData.IsVisible && noData.Text == AppResource.TextNoStopsWithinRadius, "the refused permission");

                // Far from every stop.
                File.WriteAllText(Path.Combine(DataFolder, "permissions.txt"), "Location\n");
                Environment.SetEnvironmentVariable("DEVICE_LOCATION", "47.3769,8.5417");
                // Each check from here on takes two clicks: the first returns to the full list,
                // the second searches near me again.
                Click(button);
                Click(button);
                WaitFor(() => noData.IsVisible && noData.Text == AppResource.TextNoStopsWithinRadius && !near.IsVisible, "no stops in range");

                // In a culture with a decimal comma, the stops' coordinates still read as sent.
                Environment.SetEnvironmentVariable("DEVICE_LOCATION", "46.0054,8.9468");
                // The culture is changed on the UI thread, where the app reads the stored
                // coordinates.
                HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"));
                Click(button);
                Click(button);
                WaitFor(() => Items<NearestTarget>(near).FirstOrDefault()?.TargetName == "Lugano Stazione" && near.IsVisible, "stops near me in German");
            }
            finally
            {
                // Cleared even on failure, so later tests do not see a device position.
                Environment.SetEnvironmentVariable("DEVICE_LOCATION", null);
                HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = culture);
            }
        }

        /// <summary>
        /// The helper's kilometres times 1000, from the fixed device point; the coordinates are
        /// parsed in the test thread's culture.
        /// </summary>
        private static double Distance(Identifier id) =>
            Helper.GetDistanceFromLatLonInKm(double.Parse(id.Lat), double.Parse(id.Lon), 46.0054, 8.9468) * 1000;

        [Fact]
        public void Departures_OneRowPerLineAndDestination_NoScheduleRows_BothPredictionTypes_StopWhenLeft()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            TargetIteneraryPage page = OpenStop(app, "Magliaso Paese");
            var list = Find<ListView>(page, "PredictionList");
            // Opening a stop puts the Worker into the Itineraries status.
            Assert.Equal(Worker.Status.Itineraries, worker.ProgressStatus);

            List<TargetItenerary> rows = Items<TargetItenerary>(list);
            List<Itenerary> departures = worker.ItenerariesList;
            // Each departure row holds up to three runs of one line towards one destination, e.g.
            // a pair with two runs shows runs[0] and runs[1] and an empty Time3.
            foreach (TargetItenerary row in rows.Where(r => !r.IsVisibleInformation))
            {
                var runs = departures.Where(d => d.RouteCode == row.Line && d.Dest == row.Destination).ToList();
                Assert.Equal(runs[0].Time, row.Time1);
                Assert.Equal(runs.Count > 1 ? runs[1].Time : "", row.Time2);
                Assert.Equal(runs.Count > 2 ? runs[2].Time : "", row.Time3);
                // InversePred follows only the first run: it is true when that run's Pred is 0.
                Assert.Equal(runs[0].Pred == 0, row.InversePred);
            }
            // No line and destination pair appears on two rows.
            Assert.Equal(rows.Count(r => !r.IsVisibleInformation), rows.Where(r => !r.IsVisibleInformation).Select(r => r.Line + ">" + r.Destination).Distinct().Count());
            // Line S towards Agno has no run: one "no schedule" row; the lines ending here get none.
            TargetItenerary none = Assert.Single(rows, r => r.IsVisibleInformation);
            Assert.Equal(("S", "Agno", AppResource.TextNoItenerarySchedule), (none.Line, none.Destination, none.Time1));

            // Scheduled times with their delays, from the next poll on.
            Configuration config = Helper.ApplicationConfiguration;
            config.PredictionType = "Pianificato";
            try
            {
                WaitFor(() => Items<TargetItenerary>(list).Where(r => !r.IsVisibleInformation).All(r =>
                {
                    var first = worker.ItenerariesList.FirstOrDefault(d => d.RouteCode == r.Line && d.Dest == r.Destination);
                    // Pianificato shows the first run's StartTime with its delay after a plus
                    // sign, e.g. Delay 2 gives +2.
                    return first != null && r.Time1 == first.StartTime && r.Delay1 == "+" + first.Delay;
                }), "the scheduled times");
            }
            finally
            {
                config.PredictionType = "Previsto";
            }

            // Line S missing from the loaded routes: its departures keep their row, its no-schedule row goes.
            List<Route> routes = worker.GetRoutes("FLP");
            // Removes S from the list GetRoutes returned, on the UI thread, and waits for the next
            // refresh to reflect it.
            HeadlessHost.Invoke(() => routes.RemoveAll(r => r.ShortCode == "S"));
            WaitFor(() => Items<TargetItenerary>(list).Any(r => r.Line == "S") && !Items<TargetItenerary>(list).Any(r => r.IsVisibleInformation), "the rows of a line missing from the routes");

            int mark = ServerMark;
            // Leaving the page returns the Worker to Station and sends STOPMONITOR.
            Back(app);
            Assert.Equal(Worker.Status.Station, worker.ProgressStatus);
            Assert.Contains(ServerLogSince(mark), l => l.Contains("STOPMONITOR"));
        }

        [Fact]
        public void FavouriteStop_StarSavesShowsCheckedAndRemoves()
        {
            App app = Start();
            SQLConnector sql = WorkerOf(app).Database;
            TargetIteneraryPage page = OpenStop(app, "Agno");
            var star = Find<FancyBox>(page, "PreferiteAnimation");
            Tap(star);
            // A stop favourite is stored with an empty TargetUid.
            Assert.Contains(sql.GetAllFavoritesAsync().Result, f => f.Name == "Agno" && f.TargetUid == "");

            Back(app);
            page = OpenStop(app, "Agno");
            star = Find<FancyBox>(page, "PreferiteAnimation");
            // Reopening reads the saved favourite, so the star comes up checked; a second tap
            // deletes it.
            WaitFor(() => star.IsChecked, "the checked star");
            Tap(star);
            Assert.DoesNotContain(sql.GetAllFavoritesAsync().Result, f => f.Name == "Agno");
        }

        [Fact]
        public void StopTimetable_InfoButtonShowsOneImagePerLineDirection_NoScheduleRowShowsItsDirection()
        {
            App app = Start();
            // The no-schedule row shows the route's Code, here other than its ShortCode.
            WorkerOf(app).GetRoutes("FLP").Single(r => r.ShortCode == "S").Code = "S1";
            TargetIteneraryPage page = OpenStop(app, "Magliaso Paese");
            Click(Find<ImageButton>(page, "AllTimeTableButton"));
            var timetable = (TimetablePage)Top(app);
            // Waits until all four URIs are listed and the carousel has a source.
            WaitFor(() => timetable.Items.Count == 4 && Find<CarouselView>(timetable, "CarouselViewList").ItemsSource != null, "the timetable images");
            Assert.Equal(new[] { "012_A_MAG1", "012_R_MAG1", "0S_A_MAG1", "0S_R_MAG1" }.Select(n => new Uri(TimetableUrl + n + ".png")), timetable.Items);
            Back(app);

            var list = Find<ListView>(page, "PredictionList");
            // Selecting the no-schedule row opens only the image of its own direction, R here.
            Select(list, Items<TargetItenerary>(list).Single(r => r.IsVisibleInformation));
            timetable = (TimetablePage)Top(app);
            WaitFor(() => timetable.Items.Count == 1, "the direction's timetable");
            Assert.Equal(new Uri(TimetableUrl + "0S_R_MAG1.png"), timetable.Items[0]);
        }

        [Fact]
        public void Similarity_OneInEqualTextsFallsWithEachEdit()
        {
            var similarity = new ComputeSimilarity();
            // Equal texts give exactly 1, and one replaced or dropped letter keeps the score at or
            // above 0.6.
            Assert.Equal(1, similarity.CalculateSimilarity("agno", "agno"));
            Assert.True(similarity.CalculateSimilarity("sorengo", "sorengi") >= 0.6);
            Assert.True(similarity.CalculateSimilarity("sorengo", "sorngo") >= 0.6);
            Assert.True(similarity.CalculateSimilarity("laghetto", "sorengi") < 0.6);
            // abc and xyz, with no letter in common, score 0.
            Assert.Equal(0, similarity.CalculateSimilarity("abc", "xyz"));
        }
    }
}
