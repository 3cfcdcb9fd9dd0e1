/*
 * Info message in the server's field names; Worker keeps it only when clear is "0" and dateStop is
 * later than the current UTC time.
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class Message
    {
        public string dateStop { get; set; }
        public string clear { get; set; }
        public string dateStart { get; set; }
        public string uid { get; set; }
        public bool test { get; set; }
        public string targetuid { get; set; }
        public string fullscreen { get; set; }
        public string basin { get; set; }
        public string text { get; set; }
        public string routeuid { get; set; }
    }
}
