/*
 * One server code for a stop, with coordinates kept as strings; Worker matches Id in its lookups
 * and fills each RouteDirection's ttfn.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Identifier
    {
        public string Routes { get; set; }
        public string CodeNat { get; set; }
        public string Id { get; set; }
        public string Code { get; set; }
        public string Lat { get; set; }
        public string Lon { get; set; }
        public string Basin { get; set; }
        public List<RouteDirection> RoutesDirections { get; set; }
    }
}
