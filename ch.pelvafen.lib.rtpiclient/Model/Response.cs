/*
 * Reply header shared by all replies; Worker copies source into the Source it sends back and CRC
 * into its stop checksum.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Response
    {
        public string source { get; set; }
        public long CRC { get; set; }
        public string status { get; set; }
        public string sessionId { get; set; }
        public string mainBasin { get; set; }
    }
}
