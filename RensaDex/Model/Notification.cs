namespace RensaDex.Model
{
    /// <summary>
    /// A notification switch row; Id is the route uid, 0 for the switch of all notifications.
    /// </summary>
    public class Notification
    {
        public int Id { get; set; }
        public string RouteName { get; set; }
        public bool IsEnabled { get; set; }
    }
}
