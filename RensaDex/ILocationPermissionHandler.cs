namespace RensaDex
{
    /// <summary>
    /// Given by each platform: opens the app's settings, where the location permission is set.
    /// </summary>
    public interface ILocationPermissionHandler
    {
        void OpenAppSettings();
    }
}
