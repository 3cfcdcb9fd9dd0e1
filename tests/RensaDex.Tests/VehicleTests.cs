using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using RensaDex.Components;
using RensaDex.Model;
using RensaDex.View;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Headless;
using Xunit;
using static RensaDex.Tests.AppHarness;

namespace RensaDex.Tests
{
    /// <summary>Jobs of a vehicle: its progress (routing page), the line favourite, timetables from its stops, the route map.</summary>
    public class VehicleTests
    {
        /// <summary>
        /// Expected stop order of the trip. Its length is how many rows OpenLine12 waits for and
        /// how many non-bus pins the map test waits for.
        /// </summary>
        private static readonly string[] Line12 = { "Lugano Stazione", "Sorengo", "Laghetto", "Agno", "Magliaso Paese", "Ponte Tresa" };

        /// <summary>Opens line 12 towards Ponte Tresa from the departures at Sorengo and waits for its stops.</summary>
        public static RoutingPage OpenLine12(App app)
        {
            TargetIteneraryPage departures = StopTests.OpenStop(app, "Sorengo");
            var list = Find<ListView>(departures, "PredictionList");
            // Selecting the row pushes the RoutingPage, which Top then returns.
            Select(list, Items<TargetItenerary>(list).First(r => r.Line == "12" && r.Destination == "Ponte Tresa"));
            var page = (RoutingPage)Top(app);
            // Returning only when the row count matches means the first routing answer is already
            // in the list before any test asserts.
            WaitFor(() => Items<RoutingTarget>(Find<ListView>(page, "RoutingListView")).Count == Line12.Length, "the stops of line 12");
            return page;
        }

        [Fact]
        public void Routing_ShowsTheTripsStopsAndStates_HighlightsTheStop_MarksOnDemand_BackPollsDepartures()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            RoutingPage page = OpenLine12(app);
            var list = Find<ListView>(page, "RoutingListView");
            Assert.Equal(Worker.Status.Routings, worker.ProgressStatus);

            List<RoutingTarget> stops = Items<RoutingTarget>(list);
            Assert.Equal(Line12, stops.Select(s => s.Name));
            // stops[1] is Sorengo, the stop the line was opened from, so it is the one drawn in
            // yellow and bold.
            RoutingTarget chosen = stops[1];
            Assert.Equal((System.Drawing.Color)Color.Yellow, chosen.BackgroundColor);
            Assert.Equal(FontAttributes.Bold, chosen.StopNameFontAttributes);
            // The on-demand stops are Sorengo, Laghetto and Magliaso Paese.
            Assert.Equal(new[] { false, true, true, false, true, false }, stops.Select(s => s.IsOnDemandTarget));
            Assert.Null(stops.Last().InformationImage);
            Assert.All(stops.Take(5), s => Assert.NotNull(s.InformationImage));
            // The circle is grey for Status 0 and green for any other status.
            foreach (RoutingTarget stop in stops)
                Assert.Equal(stop.Status == 0 ? (System.Drawing.Color)Color.FromHex("#CECDD0") : (System.Drawing.Color)Color.Green, stop.CircleColor);

            // The next poll brings a new list.
            WaitFor(() => !ReferenceEquals(list.ItemsSource, stops), "the next routing poll", 15000);

            // Leaving the routing page switches the worker back to polling departures.
            Back(app);
            Assert.Equal(Worker.Status.Itineraries, worker.ProgressStatus);
        }

        [Fact]
        public void RoutingStates_PassedGreen_AheadGrey_AfterGreyStaysGrey_ProgressOfTheCurrentSegment()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            RoutingPage page = OpenLine12(app);
            // The status is moved off Routings before the test writes its own lists, and WaitIdle
            // lets the UI settle first.
            HeadlessHost.Invoke(() => worker.ChangeStatus(Worker.Status.Station));
            HeadlessHost.WaitIdle();

            // The statuses 1, 2, 0, 1, 3 go to the first five stops. Index 2, for example, becomes
            // Laghetto with Status 0, UID "x2" and Time "10:02".
            var stops = new[] { 1, 2, 0, 1, 3 }.Select((status, i) => new RoutingTarget { Status = status, Name = Line12[i], UID = "x" + i, Time = "10:0" + i }).ToList();
            // An empty answer swaps the list for the no-schedule label; the next filled one brings the list back.
            FieldInfo routing = typeof(Worker).GetField("routingTargets", BindingFlags.NonPublic | BindingFlags.Instance);
            // routingTargets is private, so reflection replaces it. RoutingReceived is then raised
            // directly, with a null sender and null args.
            routing.SetValue(worker, new List<RoutingTarget>());
            worker.RoutingReceived.Invoke(null, null);
            Assert.True(HeadlessHost.Invoke(() => Find<Label>(page, "NoDataLbl").IsVisible));
            routing.SetValue(worker, stops);
            // The 0.45 set here reappears below as stops[1].ProgressGreen, while the passed stop 0
            // gets a full 1.
            typeof(Worker).GetField("distanceperc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(worker, 0.45);
            worker.RoutingReceived.Invoke(null, null);
            HeadlessHost.WaitIdle();
            Assert.True(HeadlessHost.Invoke(() => Find<ListView>(page, "RoutingListView").IsVisible && !Find<Label>(page, "NoDataLbl").IsVisible));

            System.Drawing.Color green = Color.Green, grey = Color.FromHex("#CECDD0");
            // Statuses 1 and 2 give green and status 0 gives grey. The status-1 stop after the
            // grey one stays grey, and status 3 gives green.
            Assert.Equal(new[] { green, green, grey, grey, green }, stops.Select(s => s.CircleColor));
            Assert.Equal((1d, 0.45), (stops[0].ProgressGreen, stops[1].ProgressGreen));
            Assert.Equal((System.Drawing.Color)Color.FromHex("#A0A0A0"), stops[2].BackgroundColorProgress);
            // The status-3 stop's time "10:04" is replaced by "--:--".
            Assert.Equal("--:--", stops[4].Time);
            // Only the first list entry is a start point, and only the last is an end point. The
            // last also hides its progress bar.
            Assert.Equal((false, true), (stops[0].IsNotStartPoint, stops[0].IsNotEndPoint));
            Assert.Equal((true, false, false), (stops[4].IsNotStartPoint, stops[4].IsNotEndPoint, stops[4].IsVisibleProgress));
            // The scale depends on status: 0.42 for stop 0 (status 1) and 0.32 for stop 2 (status
            // 0).
            Assert.Equal((0.42, 0.32), (stops[0].ImageScale, stops[2].ImageScale));
        }

        [Fact]
        public void LineFavourite_StarSavesStopRouteAndDirection_ShowsChecked_AndDeletes()
        {
            App app = Start();
            SQLConnector sql = WorkerOf(app).Database;
            RoutingPage page = OpenLine12(app);
            Tap(Find<FancyBox>(page, "PreferiteAnimation"));
            FavoritesDatabase saved = Assert.Single(sql.GetAllFavoritesAsync().Result);
            // One saved row holds stop, stop UID "1031", route UID "3", line "12", destination,
            // direction "1", and the routing-favourite flag.
            Assert.Equal(("Sorengo", "1031", "3", "12", "Ponte Tresa", "1", true), (saved.Name, saved.TargetUid, saved.RouteUid, saved.Route, saved.Destination, saved.Direction, saved.IsRoutingPreferite));

            Back(app);
            var departures = (TargetIteneraryPage)Top(app);
            var list = Find<ListView>(departures, "PredictionList");
            // Opening the same row again shows the star already checked, and tapping it once more
            // deletes the single favourite.
            Select(list, Items<TargetItenerary>(list).First(r => r.Line == "12" && r.Destination == "Ponte Tresa"));
            var star = Find<FancyBox>(Top(app), "PreferiteAnimation");
            WaitFor(() => star.IsChecked, "the checked star");
            Tap(star);
            Assert.Empty(sql.GetAllFavoritesAsync().Result);
        }

        [Fact]
        public void StopTimetable_FromTheRoutingPage_OpensTheLinesImageAtThatStop_NotAtTheLastStop()
        {
            App app = Start();
            RoutingPage page = OpenLine12(app);
            var list = Find<ListView>(page, "RoutingListView");
            List<RoutingTarget> stops = Items<RoutingTarget>(list);
            // The last stop opens no timetable, so the routing page stays on top.
            Select(list, stops.Last());
            Assert.Same(page, Top(app));

            // Laghetto opens a TimetablePage that loads exactly one image URI for that stop.
            Select(list, stops[2]);
            var timetable = (TimetablePage)Top(app);
            WaitFor(() => timetable.Items.Count == 1, "the timetable image");
            Assert.Equal(new Uri("http://timetables.example/images/theoretical/012_A_LAG1.png"), timetable.Items[0]);

            // A tap on the last stop, then back: the departures are polled again.
            Back(app);
            Select(list, stops.Last());
            Back(app);
            Assert.Equal(Worker.Status.Itineraries, WorkerOf(app).ProgressStatus);
        }

        [Fact]
        public void RouteMap_PinsStopsTerminiAndVehicles_DrawsTheRoute_CentresOnTheStop_SwitchesType()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            RoutingPage routing = OpenLine12(app);
            // The map button pushes the MapRouting page.
            Click(Find<ImageButton>(routing, "MapButton"));
            var page = (MapRouting)Top(app);
            var map = Find<CustomMap>(page, "RoutingMap");
            // Bus pins come and go with polls, so only non-bus pins are counted, one per stop.
            WaitFor(() => map.IsVisible && map.CustomPins.Count(p => p.CType != CustomPin.CustomType.Bus) == Line12.Length, "the stop pins");

            List<CustomPin> stops = HeadlessHost.Invoke(() => map.CustomPins.Where(p => p.CType != CustomPin.CustomType.Bus).ToList());
            Assert.Equal(Line12, stops.Select(p => p.Name));
            // Only the first and last stops are termini.
            Assert.Equal(new[] { true, false, false, false, false, true }, stops.Select(p => p.CType == CustomPin.CustomType.Terminus));
            // Each custom pin has a matching Pin on the map.
            Assert.Equal(HeadlessHost.Invoke(() => map.Pins.Count), HeadlessHost.Invoke(() => map.CustomPins.Count));
            Polyline route = Assert.IsType<Polyline>(Assert.Single(map.MapElements));
            // A single polyline joins the stop positions in trip order.
            Assert.Equal(stops.Select(p => p.Position), route.Geopath);
            Assert.Equal(new Position(46.0002, 8.9330), map.VisibleRegion.Center);
            // Every bus pin must match the latitude of an itinerary on route "3", direction "1",
            // within 1e-6.
            Assert.All(HeadlessHost.Invoke(() => map.CustomPins.Where(p => p.CType == CustomPin.CustomType.Bus).ToList()),
                bus => Assert.Contains(worker.ItenerariesList, i => i.Route == "3" && i.Dir == "1" && Math.Abs(double.Parse(i.Latitude) - bus.Position.Latitude) < 1e-6));

            // The first toolbar item switches the map between Street and Satellite on each click.
            ToolbarItem type = HeadlessHost.Invoke(() => page.ToolbarItems[0]);
            Click(type);
            Assert.Equal(MapType.Satellite, map.MapType);
            Click(type);
            Assert.Equal(MapType.Street, map.MapType);

            // Leaving the map resumes routing polls rather than departure polls.
            Back(app);
            Assert.Equal(Worker.Status.Routings, worker.ProgressStatus);
        }
    }
}
