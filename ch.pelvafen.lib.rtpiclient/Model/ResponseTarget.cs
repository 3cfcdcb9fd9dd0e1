/*
 * GETFULLTARGETS reply; null data makes Worker load the stops stored in the database.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseTarget : Response
    {
        public List<Target> data { get; set; }

    }
}
