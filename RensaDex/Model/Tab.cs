namespace RensaDex
{
    /// <summary>
    /// A tab of the main page; Image names the file that the image tabs download from ImageUrl.
    /// In namespace RensaDex so that the pages' "Tab" finds it before Xamarin.Forms.Tab.
    /// </summary>
    public class Tab
    {
        public string ContentPage { get; set; }
        public bool IsVisible { get; set; }
        public string Title { get; set; }
        public string IconImageSource { get; set; }
        public string Image { get; set; }
    }
}
