// Stand-in for the Xamarin.Essentials package, whose served build throws on this platform: only the members RensaDex calls.
// The last known location comes from the environment variable DEVICE_LOCATION="lat,lon".
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            return Task.FromResult(Parse(Environment.GetEnvironmentVariable("DEVICE_LOCATION")));
        }

        private static Location Parse(string text)
        {
            string[] parts = text?.Split(',');
            if (parts == null || parts.Length != 2)
                return null;
            if (double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                return new Location(lat, lon);
            return null;
        }
    }
}
