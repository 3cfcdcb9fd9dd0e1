using System;

namespace RensaDex.Headless
{
    /// <summary>This platform's font size setting: the default one, never an enlarged ("fontup") font.</summary>
    public class FontHelper : IFontHelper
    {
        public string GetUserFont() => "default";
    }

    /// <summary>There are no app settings to open here: the request is printed.</summary>
    public class LocationPermissionHandler : ILocationPermissionHandler
    {
        public void OpenAppSettings() => Console.WriteLine("OPEN app settings");
    }
}
