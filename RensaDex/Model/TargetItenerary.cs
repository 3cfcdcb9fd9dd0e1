/*
 * Holds one row of the departures list with its display content, line colours, up to three times
 * and two delays. It also carries the layout values the row needs: column spans, font sizes,
 * visibility flags, icon and frame settings.
 */
using Xamarin.Forms;

namespace RensaDex.Model
{
    /// <summary>
    /// A row of the departures list: one line and destination with up to three times.
    /// </summary>
    public class TargetItenerary
    {
        public string Target { get; set; }
        public string Route { get; set; }
        public string Dir { get; set; }
        public string Line { get; set; }
        public string Destination { get; set; }
        public string ForegroundColor { get; set; }
        public string BackgroundColor { get; set; }
        /// <summary>
        /// Times are kept as text exactly as they will be shown, with no parsing.
        /// </summary>
        public string Time1 { get; set; }
        public string Time2 { get; set; }
        public string Time3 { get; set; }
        /// <summary>
        /// Only the first two times have a delay field.
        /// </summary>
        public string Delay1 { get; set; }
        public string Delay2 { get; set; }
        public bool Pred { get; set; }
        public bool InversePred { get; set; }
        public int Time1ColumnSpan { get; set; }
        public int Time3ColumnSpan { get; set; }
        public double DelayFontSize { get; set; }
        /// <summary>
        /// Despite its name this holds Xamarin.Forms FontAttributes (none, bold or italic), not a
        /// size.
        /// </summary>
        public FontAttributes FontSize { get; set; }
        public double LineFontSize { get; set; }
        public bool IsVisibleTime2 { get; set; }
        public bool IsVisibleTime3 { get; set; }
        public bool IsVisibleInformation { get; set; }
        public string InformationIcon { get; set; }
        public bool IsIconAvailable { get; set; }
        public bool IsFrameAvailable { get; set; }
        public string ImageSource { get; set; }
        public float FrameCornerRadius { get; set; }
    }
}
