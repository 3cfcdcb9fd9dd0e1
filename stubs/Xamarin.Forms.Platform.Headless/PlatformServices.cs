// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: the platform services XF core asks for.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Headless
{
    /// <summary>
    /// Answers Xamarin.Forms core as an Android device that draws nothing: main-thread calls,
    /// timers and the animation ticker all post through HeadlessHost.
    /// </summary>
    class HeadlessPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient();
        static readonly HashSet<Timer> timers = new HashSet<Timer>(); // keeps running timers alive

        public string RuntimePlatform => Device.Android;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public bool IsInvokeRequired => !HeadlessHost.IsMainThread;
        public void BeginInvokeOnMainThread(Action action) => HeadlessHost.BeginInvoke(action);

        // The callback runs on the main thread, interval after the end of its last run, until it returns false.
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => HeadlessHost.BeginInvoke(() =>
            {
                if (callback())
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
                else
                    lock (timers) { timers.Remove(timer); timer.Dispose(); }
            }));
            lock (timers)
                timers.Add(timer);
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => new HeadlessTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        /// <summary>
        /// Every name gives Color.Default, whereas Android maps its named colors to real ones.
        /// </summary>
        public Color GetNamedColor(string name) => Color.Default;

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size switch
        {
            NamedSize.Micro => 10,
            NamedSize.Small => 12,
            NamedSize.Medium => 16,
            NamedSize.Large => 20,
            NamedSize.Subtitle => 16,
            NamedSize.Title => 22,
            NamedSize.Caption => 12,
            _ => 14, // Default, Body, Header
        };

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await http.GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStreamAsync();
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the headless host");
        public void OpenUriAction(Uri uri) => HeadlessHost.Print("OPEN " + uri.OriginalString);
        public void QuitApplication() => Environment.Exit(0);
        /// <summary>
        /// Every native view measures as zero, whereas a renderer gives the size of its drawn
        /// control.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(Size.Zero);
    }

    class HeadlessDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => PixelScreenSize;
        public override double ScalingFactor => 1;
    }

    class HeadlessTicker : Ticker // animations: about 60 signals a second on the main thread
    {
        Timer timer;
        protected override void EnableTimer() => timer = new Timer(_ => HeadlessHost.BeginInvoke(() => SendSignals(16)), null, 16, 16);
        protected override void DisableTimer() => timer?.Dispose();
    }

    class HeadlessSystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
