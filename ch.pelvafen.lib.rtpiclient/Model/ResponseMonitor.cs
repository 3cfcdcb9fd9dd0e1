/*
 * STOPMONITOR reply; StopMonitor succeeds only when message is "OK".
 */
namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class ResponseMonitor : Response
    {
        public string type { get; set; }
        public string message { get; set; }
    }
}
