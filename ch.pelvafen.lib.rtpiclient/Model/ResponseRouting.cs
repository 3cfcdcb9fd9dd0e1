/*
 * Routing reply for one passage. When validity is "OK", Worker takes data as the stop list and
 * parses distanceperc, longitude and latitude as en-US numbers, rounding distanceperc to two
 * decimals.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseRouting : Response
    {
        public string lastcom { get; set; }
        public string distanceperc { get; set; }
        public string longitude { get; set; }
        public string latitude { get; set; }
        public string vehicle { get; set; }
        public string delay { get; set; }
        public List<RoutingTarget> data { get; set; }
        public string requestedBasin { get; set; }
        public string validity { get; set; }
        public string itinerary { get; set; }

    }
}
