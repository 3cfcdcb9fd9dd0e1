/*
 * Holds route lists keyed by basin, filled by Worker.DeserializeRoutes.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Basins : Response
    {
        public Dictionary<string, List<Route>> List { get; set; }
    }
}
