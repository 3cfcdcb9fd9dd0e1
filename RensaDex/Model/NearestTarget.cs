using ch.pelvafen.lib.rtpiclient.Model;

namespace RensaDex.Model
{
    /// <summary>
    /// A stop near the user; Distance is the displayed text, e.g. "840 m".
    /// </summary>
    public class NearestTarget
    {
        public string TargetName { get; set; }
        public string Distance { get; set; }
        public Target CurrentTarget { get; set; }
    }
}
