using Xamarin.Forms;

namespace RensaDex.Components
{
    /// <summary>
    /// The image button of the route list rows (map button).
    /// </summary>
    public class CustomImageButton : ImageButton
    {
    }
}
