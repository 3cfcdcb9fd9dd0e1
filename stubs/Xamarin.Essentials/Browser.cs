// Stand-in for the Xamarin.Essentials package, whose served build throws on this platform: only the members RensaDex calls.
// Opening a browser or a launcher only prints "OPEN <uri>" to stdout.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum BrowserLaunchMode { SystemPreferred, External }

    public static class Browser
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("OPEN " + uri);
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri, BrowserLaunchMode launchMode)
        {
            Console.WriteLine("OPEN " + uri.OriginalString);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine("OPEN " + uri);
            return Task.CompletedTask;
        }
    }
}
