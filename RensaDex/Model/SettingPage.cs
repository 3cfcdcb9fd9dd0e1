namespace RensaDex.Model
{
    /// <summary>
    /// A page listed in the settings tab.
    /// </summary>
    public class SettingPage
    {
        public string ContentPage { get; set; }
        public bool IsVisible { get; set; }
        public string Title { get; set; }
    }
}
