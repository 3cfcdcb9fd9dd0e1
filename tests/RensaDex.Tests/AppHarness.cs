using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Headless;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RensaDex.Tests
{
    /// <summary>Answers to alerts and prompts, one line each; none left is the end of input (cancel).</summary>
    public sealed class Answers : TextReader
    {
        private readonly ConcurrentQueue<string> Lines = new ConcurrentQueue<string>();
        public void Add(params string[] lines) { foreach (string line in lines) Lines.Enqueue(line); }
        public void Clear() => Lines.Clear();
        public override string ReadLine() => Lines.TryDequeue(out string line) ? line : null;
    }

    /// <summary>Console output of this process (the host's prints and the stand-ins' OPEN/CALL lines), kept for assertions.</summary>
    public sealed class ConsoleRecorder : TextWriter
    {
        private readonly TextWriter Inner;
        private readonly StringBuilder Text = new StringBuilder();
        public ConsoleRecorder(TextWriter inner) { Inner = inner; }
        public override Encoding Encoding => Inner.Encoding;
        public override void Write(char value) { lock (Text) Text.Append(value); Inner.Write(value); }
        public override void Write(string value) { lock (Text) Text.Append(value); Inner.Write(value); }
        public override void WriteLine(string value) => Write(value + "\n");
        public string Since(int mark) { lock (Text) return Text.ToString(mark, Text.Length - mark); }
        public int Mark { get { lock (Text) return Text.Length; } }
    }

    /// <summary>
    /// Starts the transport server stand-in on a free loopback port and the app as the head does, in one
    /// data folder (XDG_DATA_HOME) of this test run.
    /// </summary>
    public static class AppHarness
    {
        public static string DataFolder;
        public static int Port;
        public static string BaseUrl => "http://127.0.0.1:" + Port;
        public static readonly Answers Replies = new Answers();
        public static ConsoleRecorder Printed;
        public static readonly List<string> ServerLog = new List<string>();
        private static Process Server;
        private static App Running;

        [ModuleInitializer]
        internal static void SetDataFolder()
        {
            // Before anything reads LocalApplicationData (Helper keeps its paths from the first use).
            DataFolder = Path.Combine(Path.GetTempPath(), "rensadex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
            Environment.SetEnvironmentVariable("DEVICE_OFFLINE", null);
            Environment.SetEnvironmentVariable("DEVICE_LOCATION", null);
        }

        public static void StartServer()
        {
            if (Server != null) return;
            Printed = new ConsoleRecorder(System.Console.Out);
            System.Console.SetOut(Printed);
            Port = FreePort();

            // stubs/RtpiServer/bin/<configuration>/net10.0/RtpiServer.dll, beside this run's own output.
            string output = Path.GetDirectoryName(typeof(AppHarness).Assembly.Location);
            string configuration = new DirectoryInfo(output).Parent.Name;
            string root = output.Substring(0, output.IndexOf(Path.Combine("tests", "RensaDex.Tests")));
            string dll = Path.Combine(root, "stubs", "RtpiServer", "bin", configuration, "net10.0", "RtpiServer.dll");
            var ready = new ManualResetEventSlim();
            Server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port}") { RedirectStandardOutput = true, UseShellExecute = false });
            Server.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (ServerLog) ServerLog.Add(e.Data);
                if (e.Data.Contains("listening")) ready.Set();
            };
            Server.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { Server.Kill(); } catch (Exception) { } };
            Assert.True(ready.Wait(30000), "the transport server stand-in did not start");
            HeadlessHost.Start();
            HeadlessHost.Input = Replies;
        }

        /// <summary>
        /// A start of the app as the head does it. fresh: a newly installed app (no database, no saved
        /// files) whose saved configuration points at this run's server; otherwise the data of the last
        /// start stays. serverUrl replaces the saved ServerUrl (an unreachable server).
        /// </summary>
        /// <summary>A loopback port nothing listens on now.</summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static App Start(bool fresh = true, string testToken = "", bool offline = false, bool consent = true, string serverUrl = null)
        {
            StartServer();
            StopRunning();
            Replies.Clear();
            Environment.SetEnvironmentVariable("DEVICE_OFFLINE", offline ? "1" : null);
            string configPath = Path.Combine(DataFolder, "configuration.json");
            if (fresh)
            {
                SQLiteAsyncConnection.ResetPool();
                foreach (string file in Directory.GetFiles(DataFolder)) File.Delete(file);
            }
            if (fresh || serverUrl != null || testToken != "")
            {
                string text = File.Exists(configPath) ? File.ReadAllText(configPath) : EmbeddedConfiguration();
                var config = System.Text.Json.JsonSerializer.Deserialize<RensaDex.Model.Configuration>(text.Replace("http://127.0.0.1:5080", BaseUrl));
                config.TestToken = testToken;
                if (serverUrl != null) config.ServerUrl = serverUrl;
                File.WriteAllText(configPath, System.Text.Json.JsonSerializer.Serialize(config));
            }
            if (fresh && consent)
            {
                // The consent of an earlier start: the privacy setting and the granted location permission.
                SQLiteAsyncConnection db = new SQLiteAsyncConnection(Path.Combine(DataFolder, "rensadex.db3"));
                db.CreateTableAsync<ch.pelvafen.lib.rtpiclient.Model.SettingsDatabase>().Wait();
                db.InsertOrReplaceAsync(new ch.pelvafen.lib.rtpiclient.Model.SettingsDatabase { Id = 3, Name = "PrivacyAccepted", Value = "1" }).Wait();
                File.WriteAllText(Path.Combine(DataFolder, "permissions.txt"), "Location\n");
            }

            App app = HeadlessHost.Invoke(Program.CreateApp);
            HeadlessHost.Show(app);
            HeadlessHost.Invoke(app.SendStart);
            HeadlessHost.WaitIdle();
            Running = app;
            return app;
        }

        private static string EmbeddedConfiguration()
        {
            using var reader = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("RensaDex.configuration.json"));
            return reader.ReadToEnd();
        }

        /// <summary>The last start goes to sleep and its worker stops polling, so it cannot reach the next one.</summary>
        public static void StopRunning()
        {
            if (Running == null) return;
            Worker worker = WorkerOf(Running);
            worker.ItenerariesReceived = null;
            worker.RoutingReceived = null;
            worker.MessagesReceived = null;
            HeadlessHost.Invoke(Running.SendSleep);
            HeadlessHost.Invoke(() => worker.ChangeStatus(Worker.Status.Station));
            HeadlessHost.Invoke(Helper.StopMessageTimer);
            HeadlessHost.WaitIdle();
            Running = null;
        }

        public static Worker WorkerOf(App app) =>
            (Worker)typeof(App).GetField("Worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);

        // ---- what a person sees and does

        /// <summary>The page on top: the modal stack's, else the selected tab's navigation stack's.</summary>
        public static Page Top(App app) => HeadlessHost.Invoke(() =>
        {
            Page page = app.MainPage.Navigation.ModalStack.LastOrDefault() ?? app.MainPage;
            while (true)
            {
                if (page is NavigationPage nav) page = nav.CurrentPage;
                else if (page is TabbedPage tabs) page = tabs.CurrentPage;
                else return page;
            }
        });

        /// <summary>Back: closes the modal page if there is one, else pops the shown navigation stack.</summary>
        public static void Back(App app)
        {
            HeadlessHost.Invoke(() =>
            {
                INavigation navigation = Top(app).Navigation;
                return navigation.ModalStack.Count > 0 ? navigation.PopModalAsync() : navigation.PopAsync();
            });
            HeadlessHost.WaitIdle();
        }

        public static MainPage Tabs(App app) => HeadlessHost.Invoke(() =>
            app.MainPage as MainPage ?? (MainPage)((NavigationPage)app.MainPage).CurrentPage);

        /// <summary>Selects the tab titled title and gives its root page.</summary>
        public static T Tab<T>(App app, string title) where T : Page
        {
            MainPage tabs = Tabs(app);
            var nav = (NavigationPage)HeadlessHost.Invoke(() => tabs.Children.First(c => c.Title == title));
            HeadlessHost.Invoke(() => tabs.CurrentPage = nav);
            HeadlessHost.WaitIdle();
            return HeadlessHost.Invoke(() => (T)nav.RootPage);
        }

        public static T Find<T>(Page page, string name) where T : Element => HeadlessHost.Invoke(() => page.FindByName<T>(name));

        public static void Select(ListView list, object item) { HeadlessHost.Invoke(() => list.SelectedItem = item); HeadlessHost.WaitIdle(); }

        public static void Click(ToolbarItem item) { HeadlessHost.Invoke(() => ((IMenuItemController)item).Activate()); HeadlessHost.WaitIdle(); }

        public static void Click(Button button) { HeadlessHost.Invoke(button.SendClicked); HeadlessHost.WaitIdle(); }

        public static void Click(ImageButton button) { HeadlessHost.Invoke(button.SendClicked); HeadlessHost.WaitIdle(); }

        /// <summary>A tap on the view's own tap gestures (the star of FancyBox, a tappable label).</summary>
        public static void Tap(Xamarin.Forms.View view)
        {
            HeadlessHost.Invoke(() =>
            {
                foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) tap.SendTapped(view);
            });
            HeadlessHost.WaitIdle();
        }

        /// <summary>The cell the platform would create for a row, bound to its item.</summary>
        public static Cell CellOf(ListView list, object item) => HeadlessHost.Invoke(() =>
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            return items.First(c => c.BindingContext == item);
        });

        public static List<T> Items<T>(ListView list) => HeadlessHost.Invoke(() =>
            (list.ItemsSource as System.Collections.IEnumerable)?.Cast<T>().ToList() ?? new List<T>());

        /// <summary>Waits until the probe, run on the main thread, holds.</summary>
        public static void WaitFor(Func<bool> probe, string what, int ms = 20000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!HeadlessHost.Invoke(probe))
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
            HeadlessHost.WaitIdle();
        }

        public static List<string> HostLogSince(int mark) { lock (HeadlessHost.Log) return HeadlessHost.Log.Skip(mark).ToList(); }

        public static int HostLogMark { get { lock (HeadlessHost.Log) return HeadlessHost.Log.Count; } }

        public static int ServerMark { get { lock (ServerLog) return ServerLog.Count; } }

        public static List<string> ServerLogSince(int mark) { lock (ServerLog) return ServerLog.Skip(mark).ToList(); }
    }
}
