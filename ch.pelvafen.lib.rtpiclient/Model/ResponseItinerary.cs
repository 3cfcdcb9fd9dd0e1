/*
 * Itinerary reply; Worker uses data only when validity is "OK".
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseItinerary : Response
    {
        public List<Itenerary> data { get; set; }
        public string validity { get; set; }
    }
}
