/*
 * One upcoming passage at a stop, from a GETITINERARIES reply. Worker parses Time into
 * TimeDifference, the minutes until that time, counted toward the next day once it is three or
 * more minutes past, and sorts by it. Target, Route and Dir, in that order, become the GETROUTING
 * parameters.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Itenerary
    {
        public string StartTime { get; set; }
        public string Dest { get; set; }
        public string Delay { get; set; }
        public string Routing { get; set; }
        public string Dir { get; set; }
        public string Stall { get; set; }
        public int Pred { get; set; }
        public string RouteCode { get; set; }
        public string Longitude { get; set; }
        public string Latitude { get; set; }
        public string Img { get; set; }
        public string Route { get; set; }
        public string Time { get; set; }
        public string Basin { get; set; }
        public string Target { get; set; }
        public int FromTarget { get; set; }
        public int ToTarget { get; set; }
        public double TimeDifference { get; set; }
        public int LastTargetDistance { get; set; }
        public int LastTargetUid { get; set; }
    }
}
