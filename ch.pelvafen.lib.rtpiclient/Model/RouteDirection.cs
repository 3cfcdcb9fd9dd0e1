/*
 * Route and direction at a stop; dir 1 maps to "A", dir 2 to "R", and Worker fills ttfn.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class RouteDirection
    {
        public int dir { get; set; }
        public ushort uid { get; set; }
        public string des { get; set; }
        public string ttfn { get; set; }
    }
}
