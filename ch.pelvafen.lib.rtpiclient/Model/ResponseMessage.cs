/*
 * Reply to GETINFOMESSAGES, carrying the message bodies Worker filters.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{


    public class ResponseMessage : Response
    {
        public List<Message> messages { get; set; }
    }
}
