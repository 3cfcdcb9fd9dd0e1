/*
 * Typed shape of a routes reply, with route lists per basin in data.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseRoute : Response
    {
        public bool qrCode { get; set; }
        public string type { get; set; }
        public Basins data { get; set; }

    }
}
