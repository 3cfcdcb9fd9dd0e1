// Stand-in for a Xamarin.Forms platform (renderer), which cannot be had here: the main thread and its queue.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Headless
{
    public static partial class HeadlessHost
    {
        static readonly object subscriber = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static Thread mainThread;
        static bool running;
        static int readers; // background reads of Input under way; each posts its answer before it ends

        // Every line printed by the host.
        public static List<string> Log { get; } = new List<string>();

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        public static void Start()
        {
            lock (subscriber)
            {
                if (mainThread != null)
                    return;
                mainThread = new Thread(Loop) { IsBackground = true, Name = "Main" };
                mainThread.Start();
                Device.PlatformServices = new HeadlessPlatformServices();
                Device.Info = new HeadlessDeviceInfo();
                Device.SetIdiom(TargetIdiom.Phone);
                Device.SetFlags(new string[0]);
                DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>(); // Application's constructor asks for it
                MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (p, a) => OnAlert(a));
                MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (p, a) => OnPrompt(a));
                MessagingCenter.Subscribe<Page, ActionSheetArguments>(subscriber, Page.ActionSheetSignalName, (p, a) => OnActionSheet(a));
            }
        }

        static void Loop()
        {
            // await in app code comes back to the main thread, as on a phone.
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            while (true)
            {
                Action action;
                lock (queue)
                {
                    while (queue.Count == 0)
                        Monitor.Wait(queue);
                    action = queue.Dequeue();
                    running = true;
                }
                try { action(); }
                catch (Exception e) { Print("ERROR " + e); }
                lock (queue)
                    running = false;
            }
        }

        public static void BeginInvoke(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(queue);
            }
        }

        // Runs f on the main thread (inline when already on it), waits and rethrows its exception.
        public static T Invoke<T>(Func<T> f)
        {
            Start();
            if (IsMainThread)
                return f();
            T result = default(T);
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() =>
                {
                    try { result = f(); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                done.Wait();
            }
            error?.Throw();
            return result;
        }

        public static void Invoke(Action a) => Invoke(() => { a(); return true; });

        // Waits (at most ms) until the queue is empty, nothing runs on the main thread and no answer is being read.
        public static void WaitIdle(int ms = 10000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            for (int idle = 0; idle < 2 && !IsMainThread && DateTime.UtcNow < end; Thread.Sleep(10)) // twice: thread-pool continuations may still post
                lock (queue)
                    idle = queue.Count == 0 && !running && readers == 0 ? idle + 1 : 0;
        }

        internal static void Print(string line)
        {
            lock (Log)
                Log.Add(line);
            Console.WriteLine(line);
        }

        class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));
            public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
