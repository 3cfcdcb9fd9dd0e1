/*
 * Reply to GETINFOMSGLIST: message ids Worker then requests with GETINFOMESSAGES.
 */
using System.Collections.Generic;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseMessageList : Response
    {
        public List<string> list { get; set; }
    }
}
