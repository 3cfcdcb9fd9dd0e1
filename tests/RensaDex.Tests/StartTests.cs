/*
 * Drives start-up end to end: the library's Worker against the harness server, first filling its
 * database and then reusing or replacing the stored stops, followed by the app's first start with
 * the privacy page, consent, test mode and the sleep message. Serve gives small one-off servers
 * whose answers are chosen per request type, for the broken or partial answers tested here.
 * ValidToken builds today's test token, which both CheckTestToken and the test-mode start need.
 * Each library test uses its own database file name, so stored stops and checksums from other
 * tests cannot leak in.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ch.pelvafen.lib.rtpiclient;
using ch.pelvafen.lib.rtpiclient.Model;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using RensaDex.Model;
using RensaDex.Resources;
using RensaDex.View;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;
using Xunit;
using static RensaDex.Tests.AppHarness;

namespace RensaDex.Tests
{
    /// <summary>Jobs Start, Privacy, Test mode and Leaving, and the library's own start.</summary>
    public class StartTests
    {
        [Fact]
        public void Library_StartsLoadsDeparturesRoutingAndMessages_AndReusesStoredStops()
        {
            // The harness server must be running before the Worker's start can reach BaseUrl.
            StartServer();
            // A new file name per run, because the later starts in this test depend on what the
            // first one stored here.
            string db = "library-" + Guid.NewGuid().ToString("N") + ".db3";
            var worker = new Worker(BaseUrl + "/rtpi", "FLP", db);
            Assert.True(worker.Start(true));
            Assert.Equal(new[] { "1", "2", "12", "S" }, worker.GetRoutes("FLP").Select(r => r.ShortCode));
            Assert.Equal(10, worker.TargetList.Count);
            Assert.True(worker.GetTargetById("1031").IsOnDemand);
            // Message 101 is loaded while 104 is left out; the test-mode test shows 104 arriving
            // only when test mode is on.
            Assert.Contains(worker.MessageList, m => m.uid == "101");
            Assert.DoesNotContain(worker.MessageList, m => m.uid == "104");

            // Departures arrive through a callback, so the test waits on an event for up to 15
            // seconds instead of reading the list at once.
            var departures = new ManualResetEventSlim();
            worker.ItenerariesReceived = (s, e) => departures.Set();
            worker.LoadIteneraries(new System.Collections.Generic.List<int> { 1081 });
            Assert.True(departures.Wait(15000));
            Assert.All(worker.ItenerariesList, i => Assert.Contains(i.RouteCode, new[] { "12", "S" }));

            var routing = new ManualResetEventSlim();
            worker.RoutingReceived = (s, e) => routing.Set();
            // Routing is asked for the first departure, and its stops must include 1081 itself.
            worker.LoadRoutings(worker.ItenerariesList[0]);
            Assert.True(routing.Wait(15000));
            Assert.Contains(worker.RoutingTargets, r => r.UID == "1081");
            worker.ChangeStatus(Worker.Status.Station);

            // The next start sends the stored checksum: the server answers no stops, and they come from the database,
            // their coordinates as sent whatever the culture.
            Thread.Sleep(500);
            CultureInfo culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, so a coordinate passed through culture-dependent
            // parsing or formatting would no longer read 46.0054.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var again = new Worker(BaseUrl + "/rtpi", "FLP", db);
                Assert.True(again.Start(true));
                Assert.Equal(10, again.TargetList.Count);
                // The Routes text is kept exactly as stored, leading and trailing commas included.
                Assert.Equal(",1,2,3,", again.TargetList.First(t => t.Name == "Lugano Stazione").Identifiers[0].Routes);
                Identifier id = again.GetTargetIdentifier("1001");
                Assert.Equal(("46.0054", "8.9468"), (id.Lat, id.Lon));
            }
            finally
            {
                // Restored in finally, so a failed assertion cannot leave the test thread in
                // German culture.
                CultureInfo.CurrentCulture = culture;
            }

            // Stops stored from an older list (another checksum) are replaced by the server's.
            var stored = new SQLite.SQLiteAsyncConnection(Path.Combine(DataFolder, db));
            // A name that differs from the server's, to see which copy wins.
            stored.ExecuteAsync("UPDATE TargetDatabase SET Name = 'Old name' WHERE Id = 1031").Wait();
            stored.ExecuteAsync("UPDATE SettingsDatabase SET Value = '1' WHERE Id = 2").Wait();
            // This start gets the server's full list back and writes it over the planted row.
            Assert.True(new Worker(BaseUrl + "/rtpi", "FLP", db).Start(true));
            Thread.Sleep(500);
            // A further start reads its stops from the database, so Sorengo here shows the
            // overwrite reached the file and not just memory.
            var next = new Worker(BaseUrl + "/rtpi", "FLP", db);
            Assert.True(next.Start(true));
            Assert.Equal("Sorengo", next.GetTargetById("1031").Name);
        }

        /// <summary>A server on a free loopback port answering each request type with the given JSON ("{}" for the others).</summary>
        private static string Serve(params (string type, string json)[] answers)
        {
            // FreePort picks the port; HttpListener only accepts a prefix that ends in a slash.
            string url = "http://127.0.0.1:" + FreePort() + "/";
            var http = new HttpListener();
            http.Prefixes.Add(url);
            http.Start();
            // The loop runs on a pool thread for the rest of the test run and answers one request
            // at a time, in arrival order.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = http.GetContext();
                    // The query is URL-decoded first, so a request type sent encoded still matches
                    // by plain substring.
                    string query = WebUtility.UrlDecode(context.Request.Url.Query);
                    // With no matching type, FirstOrDefault gives a default tuple whose json is
                    // null, so the answer falls back to {}; with two matching types, the first one
                    // listed wins.
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answers.FirstOrDefault(a => query.Contains(a.type)).json ?? "{}"));
                    context.Response.Close();
                }
            });
            // The Worker is given the rtpi path under the registered prefix.
            return url + "rtpi";
        }

        [Fact]
        public void Library_ServerWithNoRoutesOrARefusedStopList_OrAStopOnAnUnknownRoute_StartsWithWhatItHas()
        {
            string db = "answers-" + Guid.NewGuid().ToString("N") + ".db3";
            // An empty route map and a KO stop answer make Start report failure, leave no stop
            // list and give FLP no routes.
            var worker = new Worker(Serve(("GETROUTES", "{\"source\":\"s\",\"data\":{}}"), ("GETFULLTARGETS", "{\"source\":\"s\",\"status\":\"KO\"}")), "FLP", db);
            Assert.False(worker.Start(true));
            Assert.Null(worker.TargetList);
            Assert.Empty(worker.GetRoutes("FLP"));

            const string route = "{\"Uid\":1,\"External\":\"1\",\"Code\":\"1\",\"ShortCode\":\"1\"}";
            const string stop = "{\"Name\":\"Agno\",\"Identifiers\":[{\"Id\":\"1071\",\"Code\":\"AGN1\",\"Lat\":\"45.9995\",\"Lon\":\"8.901\",\"Routes\":\"1,9\",\"RoutesDirections\":[{\"uid\":1,\"dir\":1},{\"uid\":9,\"dir\":1}]}]}";
            // The same database file, now with one route and one stop whose identifier names
            // routes 1 and 9; route 9 is not in the route list.
            worker = new Worker(Serve(("GETROUTES", "{\"source\":\"s\",\"data\":{\"FLP\":[" + route + "]}}"), ("GETFULLTARGETS", "{\"source\":\"s\",\"status\":\"OK\",\"CRC\":5,\"data\":[" + stop + "]}")), "FLP", db);
            Assert.True(worker.Start(true));
            // Route 1 gets the timetable name 01_A_AGN1, while route 9 stays without one instead
            // of failing the start.
            Assert.Equal(new[] { "01_A_AGN1", null }, worker.GetTargetById("1071").Identifiers[0].RoutesDirections.Select(rd => rd.ttfn));
        }

        [Fact]
        public void Start_FirstStartShowsPrivacy_LaterStartShowsTabsWithStoredStops()
        {
            // consent: false leaves the privacy question open, so the first page is the privacy
            // page.
            App app = Start(consent: false, testToken: "local-token");

            // The configuration came from JSONUrl and was saved, keeping the local test token.
            var saved = System.Text.Json.JsonSerializer.Deserialize<Configuration>(File.ReadAllText(Path.Combine(DataFolder, "configuration.json")));
            Assert.Equal(BaseUrl + "/rtpi", saved.ServerUrl);
            Assert.Equal("local-token", saved.TestToken);
            // The app's Worker must already hold routes, stops and messages when Start returns.
            Worker worker = WorkerOf(app);
            Assert.Equal(4, worker.GetRoutes("FLP").Count);
            Assert.Equal(10, worker.TargetList.Count);
            Assert.NotEmpty(worker.MessageList);
            Assert.IsType<PrivacyPage>(Top(app));
            // The privacy page sits inside a NavigationPage, whereas a consented start makes the
            // tabs page itself the main page.
            Assert.IsType<NavigationPage>(app.MainPage);

            // Settings row 3 holds the consent; writing it directly gives the next start an
            // accepted privacy question without the button.
            worker.Database.UpdateSettingsAsync(new SettingsDatabase { Id = 3, Name = "PrivacyAccepted", Value = "1" }).Wait();
            // The second start, with fresh: false, is expected to show the ten stops stored by the
            // first.
            app = Start(fresh: false);
            MainPage tabs = Tabs(app);
            Assert.Same(tabs, app.MainPage);
            Assert.Equal(new[] { AppResource.TextStops, AppResource.TextRoutes, AppResource.TextFavorites, AppResource.TextMap, AppResource.TextCustomNav, AppResource.TextSettings },
                HeadlessHost.Invoke(() => tabs.Children.Select(c => c.Title).ToArray()));
            var stops = Tab<TargetList>(app, AppResource.TextStops);
            // The list fills asynchronously, so the test waits rather than counting at once.
            WaitFor(() => Items<TargetGrouped>(Find<ListView>(stops, "TargetListView")).SelectMany(g => g).Count() == 10, "the stored stops");
        }

        [Fact]
        public void Privacy_AcceptStoresConsentAsksLocationAndShowsTabs()
        {
            App app = Start(consent: false);
            var privacy = (PrivacyPage)Top(app);
            Click(Find<Button>(privacy, "BtnAccept"));

            // Accept puts the tabs in as the navigation root, and the single-page stack shows the
            // privacy page is not left beneath them.
            WaitFor(() => ((NavigationPage)app.MainPage).CurrentPage is MainPage, "the tabs");
            Assert.Single(HeadlessHost.Invoke(() => app.MainPage.Navigation.NavigationStack.ToList()));
            Worker worker = WorkerOf(app);
            WaitFor(() => worker.Database.GetSettingByIdAsync(3).Result.Value == "1", "the stored consent");
            // Accepting also asks for location, and the permission ends up granted.
            Assert.Equal(PermissionStatus.Granted, CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>().Result);
        }

        [Fact]
        public void TestMode_ValidTokenAtStartTurnsItOnAndAsksTestMessages_InvalidLeavesItOff()
        {
            // The log mark is taken before the start, so only this start's alert counts.
            int mark = HostLogMark;
            App app = Start(testToken: ValidToken(DateTime.Now));
            Worker worker = WorkerOf(app);
            Assert.True(worker.IsTestModeOn);
            // Message 104 is only requested in test mode.
            Assert.Contains(worker.MessageList, m => m.uid == "104");
            WaitFor(() => HostLogSince(mark).Any(l => l.StartsWith("ALERT \"" + AppResource.TextTest + "\"")), "the test mode alert");

            // An invalid token turns test mode off and drops message 104 again.
            app = Start(testToken: "000000000000");
            Assert.False(WorkerOf(app).IsTestModeOn);
            Assert.DoesNotContain(WorkerOf(app).MessageList, m => m.uid == "104");
        }

        [Fact]
        public void CheckTestToken_ComparesTheOddPlacesWithTodaysCode()
        {
            // Built from today's date, so the check passes whichever day the test runs.
            string valid = ValidToken(DateTime.Now);
            Assert.True(Helper.CheckTestToken(new Configuration { TestToken = valid }));
            // Index 3 holds the second code digit; it is raised by one, or turned from 9 to 0, so
            // exactly one odd place is wrong.
            char wrong = valid[3] == '9' ? '0' : (char)(valid[3] + 1);
            Assert.False(Helper.CheckTestToken(new Configuration { TestToken = valid.Substring(0, 3) + wrong + valid.Substring(4) }));
            // Cut to nine characters, which drops the later code digits, so the token fails.
            Assert.False(Helper.CheckTestToken(new Configuration { TestToken = valid.Substring(0, 9) }));
        }

        [Fact]
        public void Leaving_SleepTellsTheServerToStopMonitoring()
        {
            App app = Start();
            // The mark is taken after Start, so only requests caused by sleep are searched.
            int mark = ServerMark;
            HeadlessHost.Invoke(app.SendSleep);
            WaitFor(() => ServerLogSince(mark).Any(l => l.Contains("STOPMONITOR")), "STOPMONITOR");
        }

        /// <summary>Today's code (200 - years since 1900, 13 - month, 32 - day) on the odd places.</summary>
        public static string ValidToken(DateTime day)
        {
            // Each term is an offset of today's year, month or day; month and day are padded to
            // two digits, e.g. month 3 gives 10 and day 15 gives 17.
            string code = (200 - (day.Year - 1900)).ToString() + (13 - day.Month).ToString("00") + (32 - day.Day).ToString("00");
            // Each code digit is preceded by a 7, putting the code on indexes 1, 3, 5 and so on;
            // six digits give twelve characters.
            return string.Concat(code.Select(c => "7" + c));
        }
    }
}
