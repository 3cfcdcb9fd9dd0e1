// Stand-in for the Xamarin.Essentials package, whose served build throws on this platform: only the members RensaDex calls.
// The network is offline when the environment variable DEVICE_OFFLINE is "1".
using System;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess =>
            Environment.GetEnvironmentVariable("DEVICE_OFFLINE") == "1" ? NetworkAccess.None : NetworkAccess.Internet;
    }
}
