/*
 * Plain property bag that pairs a stop (TargetUid, Name) with a route (RouteUid, Route,
 * Destination, Direction). It adds display values: colour strings, delete-button text, font size,
 * icon and frame flags, image source and frame corner radius. It holds no logic, only
 * auto-properties.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class FavoritesDatabase
    {
        public string TargetUid { get; set; }
        public string Name { get; set; }
        public string RouteUid { get; set; }
        public string Route { get; set; }
        public string Destination { get; set; }
        public string Direction { get; set; }
        public string Forecolor { get; set; }
        public string Backcolor { get; set; }
        public bool IsRoutingPreferite { get; set; }
        public string BtnDeleteText { get; set; }
        public double FontPage { get; set; }
        public bool IsIconAvailable { get; set; }
        public bool IsFrameAvailable { get; set; }
        public string ImageSource { get; set; }
        public double FrameCornerRadius { get; set; }
    }
}
