using System;

namespace RensaDex.Model
{
    /// <summary>
    /// A row of the route list; MapCollection holds the line and its map file for the map button.
    /// </summary>
    public class RouteRenderer
    {
        public ushort Uid { get; set; }
        public string Line { get; set; }
        public int LineCode { get; set; }
        public string Description { get; set; }
        public string BackgroundColor { get; set; }
        public string ForegroundColor { get; set; }
        public bool IsIconAvailable { get; set; }
        public bool IsFrameAvailable { get; set; }
        public string ImageSource { get; set; }
        public float FrameCornerRadius { get; set; }
        public double LineFontSize { get; set; }
        public int Size { get; set; }
        public bool IsButtonVisible { get; set; }
        public Tuple<string, string> MapCollection { get; set; }
    }
}
