namespace RensaDex
{
    /// <summary>
    /// Given by each platform: the user's font size setting; a value containing "fontup" means an
    /// enlarged font on Android.
    /// </summary>
    public interface IFontHelper
    {
        string GetUserFont();
    }
}
