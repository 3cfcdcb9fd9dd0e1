/*
 * Tests of the settings pages, the message banners, the offline start and the notification channel
 * check, run against the app that the AppHarness helpers start on the headless platform. Most
 * tests reach a page the way a user would, through tabs and list rows, change controls on the main
 * thread through HeadlessHost.Invoke, and then wait with WaitIdle or WaitFor before asserting.
 * Effects outside the views are read from printed lines (OPEN, CALL, ALERT), from the host log and
 * from files in DataFolder. The message filter and banner text tests call Helper directly, with a
 * Worker or views that the test builds itself.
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
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;
using Xunit;
using static RensaDex.Tests.AppHarness;

namespace RensaDex.Tests
{
    /// <summary>Jobs of the settings tab, the message banners, the offline start and the channel check.</summary>
    public class SettingsTests
    {
        /// <summary>Opens the settings row titled title and gives the page it pushes.</summary>
        private static T OpenSetting<T>(App app, string title) where T : Page
        {
            var settings = Tab<SettingsPage>(app, AppResource.TextSettings);
            var list = Find<ListView>(settings, "SettingsListView");
            Select(list, Items<Setting>(list).First(s => s.Name == title));
            // Fails unless the page on top after the row is selected is a T, and returns that page
            // typed as T.
            return Assert.IsType<T>(Top(app));
        }

        [Fact]
        public void SettingsTab_ListsTheConfiguredPages_AndOpensThem()
        {
            App app = Start();
            var settings = Tab<SettingsPage>(app, AppResource.TextSettings);
            var list = Find<ListView>(settings, "SettingsListView");
            // The rows must appear in exactly this order, and any extra row fails the test.
            Assert.Equal(new[] { AppResource.TextNotifications, AppResource.TextContacts, AppResource.TextInformations }, Items<Setting>(list).Select(s => s.Name));
            OpenSetting<ContactPage>(app, AppResource.TextContacts);
        }

        [Fact]
        public void Notifications_AllOnAlone_RouteSwitchesWhenOff_StoredAndKept_ChannelCheckFollowsThem()
        {
            App app = Start();
            var page = OpenSetting<NotificationPage>(app, AppResource.TextNotifications);
            var list = Find<ListView>(page, "RouteNotificationList");
            // With all notifications on, the list holds only the all-on row, and the channel check
            // is expected to report channel 1 as enabled.
            Assert.Equal(new[] { AppResource.TextEnableAllNotifications }, Items<Notification>(list).Select(n => n.RouteName));
            Assert.True(Helper.IsChannelEnabled("1"));
            // A row binding its switch is no flip: the list is not drawn again.
            object shown = HeadlessHost.Invoke(() => list.ItemsSource);
            CellOf(list, Items<Notification>(list)[0]);
            HeadlessHost.WaitIdle();
            // Assert.Same checks that building the first row's cell, which binds its switch,
            // leaves the same ItemsSource object in place.
            Assert.Same(shown, HeadlessHost.Invoke(() => list.ItemsSource));

            Toggle(list, 0, false);
            // Turning the all-on row off adds one row for each route, so row 3 below is Route 12.
            Assert.Equal(new[] { AppResource.TextEnableAllNotifications, "Route 1", "Route 2", "Route 12", "Route S" }, Items<Notification>(list).Select(n => n.RouteName));
            Toggle(list, 3, true);
            // WaitFor polls here because the channel check is only expected to see route 12 some
            // time after the toggle.
            WaitFor(() => Helper.IsChannelEnabled("3"), "the stored switch of route 12");
            Assert.False(Helper.IsChannelEnabled("1"));
            // The test expects a comma list to count as enabled when any channel in it is enabled,
            // and an empty list never to count.
            Assert.True(Helper.IsChannelEnabled("1,3"));
            Assert.False(Helper.IsChannelEnabled(""));

            Back(app);
            page = OpenSetting<NotificationPage>(app, AppResource.TextNotifications);
            list = Find<ListView>(page, "RouteNotificationList");
            // The reopened page builds a new list, so these states come from storage: only Route
            // 12, row 3, is on.
            Assert.Equal(new[] { false, false, false, true, false }, Items<Notification>(list).Select(n => n.IsEnabled));
            Toggle(list, 0, true);
            // Turning all on again collapses the list back to its single row, and channel 1
            // becomes enabled again.
            Assert.Single(Items<Notification>(list));
            WaitFor(() => Helper.IsChannelEnabled("1"), "all channels on");
        }

        /// <summary>Flips the switch of a row, as a person does on the cell the platform shows.</summary>
        private static void Toggle(ListView list, int row, bool on)
        {
            Notification item = Items<Notification>(list)[row];
            // The cell must be a ViewCell whose view is a Grid holding exactly one Switch, or
            // Single throws. Setting IsToggled raises Toggled and updates the switch's binding.
            HeadlessHost.Invoke(() => ((Grid)((ViewCell)CellOf(list, item)).View).Children.OfType<Switch>().Single().IsToggled = on);
            // Lets work posted by the toggle finish before the caller reads the list again.
            HeadlessHost.WaitIdle();
        }

        [Fact]
        public void Contacts_ShowTheCompany_StoreTheLogo_CallMailAndOpenTheWebsite()
        {
            App app = Start();
            Configuration config = Helper.ApplicationConfiguration;
            var page = OpenSetting<ContactPage>(app, AppResource.TextContacts);
            Assert.Equal(config.CompanyName, Find<Label>(page, "CompanyNameLbl").Text);
            Assert.Equal("Tel.  " + config.TelephoneNumber, Find<Button>(page, "TelephoneLbl").Text);
            // The button shows the site without its scheme, while the tap below opens it with
            // https.
            Assert.Equal("www.flp.example", Find<Button>(page, "WebsiteLbl").Text);
            Assert.Equal(config.ClientOtherInformationEN, Find<Label>(page, "OtherInformationsLbl").Text);
            Assert.Equal(Color.FromHex(config.SelectedTabColor), Find<Label>(page, "CityLbl").TextColor);
            Assert.NotNull(Find<Image>(page, "LogoImage").Source);
            // Loading the logo is expected to write today's date, in the form Helper.GetTodayDate
            // gives, to logo-Last-Modified.txt.
            Assert.Equal(Helper.GetTodayDate(), File.ReadAllText(Path.Combine(DataFolder, "logo-Last-Modified.txt")));

            // Only lines printed after this mark are checked, so output from earlier steps cannot
            // satisfy the asserts.
            int mark = Printed.Mark;
            Click(Find<Button>(page, "TelephoneLbl"));
            Click(Find<Button>(page, "InfoMailLbl"));
            Click(Find<Button>(page, "WebsiteLbl"));
            // The website click comes last, so waiting for its line covers the call and mail
            // lines, which are then asserted as already printed.
            WaitFor(() => Printed.Since(mark).Contains("OPEN https://www.flp.example"), "the website");
            Assert.Contains("CALL +41 91 000 00 00", Printed.Since(mark));
            Assert.Contains("OPEN mailto:info@flp.example", Printed.Since(mark));

            // In Italian the other information is the Italian text (the settings page makes its pages as it appears).
            var culture = HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture);
            // The culture is changed on the main thread, where the pages are built, and the
            // finally block puts the old culture back even if an assert fails.
            HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("it-CH"));
            try
            {
                Back(app);
                page = OpenSetting<ContactPage>(app, AppResource.TextContacts);
                Assert.Equal(config.ClientOtherInformationIT, Find<Label>(page, "OtherInformationsLbl").Text);
            }
            finally
            {
                HeadlessHost.Invoke(() => System.Globalization.CultureInfo.CurrentCulture = culture);
            }
        }

        [Fact]
        public void About_ShowsTheVersion_OpensTheWebsite_FiveTapsAskForTheTestCode()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            var page = OpenSetting<AboutUsPage>(app, AppResource.TextInformations);
            Assert.Equal("RensaDex v" + VersionTracking.CurrentVersion, Find<Label>(page, "ProjectVersionNameLbl").Text);
            int mark = Printed.Mark;
            // The website link is a label with a tap gesture rather than a button, so it is
            // tapped, not clicked.
            Tap(Find<Label>(page, "WebsiteLbl"));
            WaitFor(() => Printed.Since(mark).Contains("OPEN https://www.pelvafen.example"), "the website");

            var logo = Find<TapGestureRecognizer>(page, "TestModeTapGesture");
            void FiveTaps(string code)
            {
                // Queues the code as the answer to the prompt, then sends all five taps from the
                // logo gesture in one main-thread call, with the page content as the tapped view.
                Replies.Add(code);
                HeadlessHost.Invoke(() => { for (int i = 0; i < 5; i++) logo.SendTapped(page.Content); });
                HeadlessHost.WaitIdle();
            }
            // A token made by StartTests.ValidToken for the current time turns test mode on and is
            // stored in configuration.json as TestToken.
            string valid = StartTests.ValidToken(DateTime.Now);
            FiveTaps(valid);
            WaitFor(() => worker.IsTestModeOn, "test mode on");
            Assert.Equal(valid, System.Text.Json.JsonSerializer.Deserialize<Configuration>(File.ReadAllText(Path.Combine(DataFolder, "configuration.json"))).TestToken);
            FiveTaps("000000000000");
            WaitFor(() => !worker.IsTestModeOn, "test mode off");
            mark = HostLogMark;
            FiveTaps("");
            // An empty code is refused with the field-not-empty text in the host log, and test
            // mode stays off.
            WaitFor(() => HostLogSince(mark).Any(l => l.Contains(AppResource.TextFieldNotEmpty)), "the empty code refused");
            Assert.False(worker.IsTestModeOn);
        }

        [Fact]
        public void Banners_GeneralOnTheStopsTab_StopRouteAndGeneralOnDepartures_RotateWithACounter()
        {
            App app = Start();
            Worker worker = WorkerOf(app);
            // Message 101 is the general message that the stops tab shows.
            Message general = worker.MessageList.Single(m => m.uid == "101");
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            WaitFor(() => Find<Frame>(stops, "MessageFrame").IsVisible && Find<Label>(stops, "MessageLbl").Text != null, "the stops tab banner");
            // Text longer than 80 characters is cut to its first 80 followed by "...", and with
            // only one message the counter stays empty.
            Assert.Equal(general.text.Substring(0, 80) + "...", Find<Label>(stops, "MessageLbl").Text);
            Assert.Equal("", Find<Label>(stops, "MessagesNumber").Text);

            TargetIteneraryPage departures = StopTests.OpenStop(app, "Magliaso Paese");
            var counter = Find<Label>(departures, "MessagesNumber");
            // The Magliaso Paese stop has two messages that apply, so the counter starts at 1/2
            // with message 103 shown first.
            WaitFor(() => counter.Text == "1/2", "the departures banner");
            Assert.Equal(worker.MessageList.Single(m => m.uid == "103").text, Find<Label>(departures, "MessageLbl").Text);
            // The banner moves to the next message on a timer, so this wait is given a longer
            // timeout than the default.
            WaitFor(() => counter.Text == "2/2", "the next message", 20000);
            Assert.EndsWith("...", Find<Label>(departures, "MessageLbl").Text);
        }

        [Fact]
        public void MessageFilters_GeneralRouteAndStop_UidListsSplitOnCommas()
        {
            StartServer();
            // A fresh database name for each run keeps the rules from being shared with other
            // runs.
            var worker = new Worker(BaseUrl + "/rtpi", "FLP", "rules-" + Guid.NewGuid().ToString("N") + ".db3");
            Message M(string uid, string route, string target) => new Message { uid = uid, routeuid = route, targetuid = target, text = uid };
            worker.MessageList.AddRange(new[] { M("g", "", ""), M("r", "3,4", ""), M("r1", "1", ""), M("t", "", "1081,1091"), M("rt", "2", "1001") });

            // Only the message with neither a route nor a target counts as general.
            Assert.Equal(new[] { "g" }, Helper.GetGeneralMessages(worker).Select(m => m.uid));
            var lines = new List<Itenerary> { new Itenerary { Route = "4" }, new Itenerary { Route = "2" }, new Itenerary { Route = "4" } };
            // Route uids are comma lists: "3,4" matches route 4 and "2" matches route 2, and r
            // still comes out once even though route 4 is listed twice. Route 1 is not in the
            // list, so r1 is dropped. Results keep the order of the message list.
            Assert.Equal(new[] { "r", "rt" }, Helper.GetMessagesByRoute(worker, lines).Select(m => m.uid));
            // A target list matches if any of its ids is asked for, whatever order the ids are
            // passed in.
            Assert.Equal(new[] { "t" }, Helper.GetMessagesByTarget(worker, new List<Identifier> { new Identifier { Id = "1091" }, new Identifier { Id = "1081" } }).Select(m => m.uid));
            // Ids must match whole: 108 is the start of 1081 but matches nothing.
            Assert.Empty(Helper.GetMessagesByTarget(worker, new List<Identifier> { new Identifier { Id = "108" } }));
        }

        [Fact]
        public void BannerText_CounterForSeveral_CutAtMaxChar_HiddenWithNone()
        {
            StartServer();
            // The views are created on the main thread, as every later call on them is.
            var (frame, list, label, scroll, counter) = HeadlessHost.Invoke(() => (new Frame(), new ListView(), new Label(), new ScrollView(), new Label()));
            var messages = new List<Message> { new Message { text = "0123456789AB" }, new Message { text = "short" } };
            try
            {
                // With a limit of 10, the 12-character first message shows as its first 10
                // characters plus "...". Two messages give the counter 1/2, the frame is shown and
                // the list spans one row.
                HeadlessHost.Invoke(() => Helper.RenderMessagesBanner(messages, frame, list, label, scroll, counter, 10));
                HeadlessHost.WaitIdle();
                Assert.Equal(("0123456789...", "1/2", true, 1), (label.Text, counter.Text, frame.IsVisible, Grid.GetRowSpan(list)));
                // A single 10-character message under a limit of 11 shows whole, and one message
                // leaves the counter empty.
                HeadlessHost.Invoke(() => Helper.RenderMessagesBanner(new List<Message> { new Message { text = "0123456789" } }, frame, list, label, scroll, counter, 11));
                HeadlessHost.WaitIdle();
                Assert.Equal(("0123456789", ""), (label.Text, counter.Text));
                HeadlessHost.Invoke(() => Helper.RenderMessagesBanner(new List<Message>(), frame, list, label, scroll, counter, 10));
                // With no messages the frame is hidden and the list takes back both rows.
                Assert.Equal((false, 2), (frame.IsVisible, Grid.GetRowSpan(list)));
            }
            finally
            {
                // Stops the message timer even when an assert fails.
                HeadlessHost.Invoke(Helper.StopMessageTimer);
            }
        }

        [Fact]
        public void OfflineStart_UsesStoredStops_WarnsAndRefusesToOpenStops_RoutesEndEmptyWithNoServer()
        {
            // This first start fills the data folder, which the offline start below reuses by
            // passing fresh: false.
            Start();
            // The server URL below points at this port, which is expected to have nothing
            // listening, so every request fails.
            int closed = FreePort();

            int mark = HostLogMark;
            App app = Start(fresh: false, offline: true, serverUrl: "http://127.0.0.1:" + closed + "/rtpi");
            string noConnection = "ALERT \"" + AppResource.TextTitleNoInternet + "\"";
            // The alert is found by the start of its printed line: ALERT followed by the quoted
            // title.
            WaitFor(() => HostLogSince(mark).Any(l => l.StartsWith(noConnection)), "the no-connection alert");
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            var list = Find<ListView>(stops, "TargetListView");
            // The ten stops come from storage, since the server cannot be reached.
            Assert.Equal(10, Items<TargetGrouped>(list).SelectMany(g => g).Count());

            mark = HostLogMark;
            Select(list, Items<TargetGrouped>(list)[0][0]);
            Assert.Same(stops, Top(app));
            // Selecting a stop while offline leaves the stops tab on top and shows the
            // no-connection alert again instead of opening departures.
            Assert.Contains(HostLogSince(mark), l => l.StartsWith(noConnection));
            // With no server, the routes list ends up empty.
            Assert.Empty(Items<RouteRenderer>(Find<ListView>(Tab<RouteList>(app, AppResource.TextRoutes), "RoutesListView")));
            // Puts the app to sleep on the main thread, as a platform does when the app leaves the
            // foreground.
            HeadlessHost.Invoke(app.SendSleep);
        }
    }
}
