/*
 * Lists the three modes a combo can use: hold, tap and toggle.
 */
namespace ControllerChords
{
    public enum ComboMode
    {
        Hold,
        Tap,
        Toggle
    }
}
