using Xamarin.Forms.Maps;

namespace RensaDex.Components
{
    /// <summary>
    /// A pin of the route map: a stop, a terminus or a vehicle, with the stop's routing status.
    /// </summary>
    public class CustomPin : Pin
    {
        public enum CustomType
        {
            Stop,
            Terminus,
            Bus
        }

        public string Name { get; set; }
        public string Icon { get; set; }
        public CustomType CType { get; set; }
        public int Status { get; set; }
    }
}
