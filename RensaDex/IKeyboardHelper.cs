namespace RensaDex
{
    /// <summary>
    /// Given by the iOS platform: hides the on-screen keyboard.
    /// </summary>
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}
