// Stand-in for the Xamarin.Forms.Maps package, which no registry serves here: only the members RensaDex calls.
using System.Collections.Generic;

namespace Xamarin.Forms.Maps
{
    public class MapElement : Element
    {
    }

    public class Polyline : MapElement
    {
        public IList<Position> Geopath { get; } = new List<Position>();

        public Color StrokeColor { get; set; }

        public float StrokeWidth { get; set; }
    }
}
