using System.Collections.Generic;
using ch.pelvafen.lib.rtpiclient.Model;

namespace RensaDex.Model
{
    /// <summary>
    /// A group of the stop list, titled with its letter.
    /// </summary>
    public class TargetGrouped : List<Target>
    {
        public string Title { get; set; }
        public double GroupHeight { get; set; }
        public string Color { get; set; }

        public TargetGrouped(string title, double groupHeight, string color)
        {
            Title = title;
            GroupHeight = groupHeight;
            Color = color;
        }
    }
}
