using System;
using System.Runtime.InteropServices;
using System.Threading;
using ch.pelvafen.lib.rtpiclient;
using RensaDex.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Headless;

namespace RensaDex.Headless
{
    /// <summary>The app's console head: does what a phone's platform head does, with the console for a screen.</summary>
    public static class Program
    {
        /// <summary>Creates the app exactly as the platform head does; tests call this too (on the host's main thread).</summary>
        public static App CreateApp()
        {
            DependencyService.Register<IFontHelper, FontHelper>();
            DependencyService.Register<ILocationPermissionHandler, LocationPermissionHandler>();
            Configuration config = Helper.GetApplicationConfiguration();
            Worker worker = new Worker(config.ServerUrl, config.BasinOrigin, config.DatabaseName);
            return new App(worker, config);
        }

        static int Main(string[] args)
        {
            // A phone's app always has its data folder; here it is made on the first start.
            System.IO.Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify));
            HeadlessHost.Start();
            App app = HeadlessHost.Invoke(CreateApp);
            HeadlessHost.Show(app);
            HeadlessHost.Invoke(app.SendStart);

            // Commands run on a background thread; the end of input, Ctrl+C or SIGTERM ends the session.
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                new Thread(() => { HeadlessHost.RunCommands(Console.In); stop.Set(); }) { IsBackground = true }.Start();
                stop.Wait();
            }

            // Going to the background: the app tells the server to stop monitoring.
            HeadlessHost.Invoke(app.SendSleep);
            return 0;
        }
    }
}
