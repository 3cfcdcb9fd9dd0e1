using System.Collections.Generic;
using Xamarin.Forms.Maps;

namespace RensaDex.Components
{
    /// <summary>
    /// The route map; CustomPins mirrors Pins with the app's own pin data.
    /// </summary>
    public class CustomMap : Map
    {
        public List<CustomPin> CustomPins { get; set; }
    }
}
