/*
 * One stop on a routing reply, taken from ResponseRouting.data. The first members carry the stop's
 * server data: status, name, uid, code, time, label, pred and the two distances. The rest are
 * display values: colours, sizes, image scale and layout, progress values and font attributes.
 * Worker reads none of the display members.
 */
using System.Drawing;
using Xamarin.Forms;
using Color = System.Drawing.Color;

namespace ch.pelvafen.lib.rtpiclient.Model
{
    public class RoutingTarget
    {
        public int Status { get; set; }
        public string Name { get; set; }
        public string UID { get; set; }
        public string Code { get; set; }
        public string Time { get; set; }
        public string Label { get; set; }
        public int Pred { get; set; }
        public double AboveDistance { get; set; }
        public double BottomDistance { get; set; }
        public Color BackgroundColor { get; set; }
        public Color ForegroundTextColor { get; set; }
        public string InformationImage { get; set; }
        public bool IsNotStartPoint { get; set; }
        public bool IsNotEndPoint { get; set; }
        public Color CircleColor { get; set; }
        public double CircleSize { get; set; }
        public double CircleRadius { get; set; }
        public double TimeFontSize { get; set; }
        public double NameFontSize { get; set; }
        public double ProgressBarScale { get; set; }
        public string ImageSource { get; set; }
        public double ImageScale { get; set; }
        public Thickness ImageLayout { get; set; }

        public bool IsVisibleProgress { get; set; }
        public double ProgressGreen { get; set; }
        public Color BackgroundColorProgress { get; set; }
        public Color ForegroundNameColor { get; set; }
        public Color FrameBorderColor { get; set; }
        public FontAttributes StopNameFontAttributes { get; set; }
        public bool IsOnDemandTarget { get; set; }
    }
}
