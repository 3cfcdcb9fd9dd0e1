using Xamarin.Forms;

namespace RensaDex.Model
{
    /// <summary>
    /// A row of the settings list and the page it opens.
    /// </summary>
    public class Setting
    {
        public string Name { get; set; }
        public Page Page { get; set; }
    }
}
