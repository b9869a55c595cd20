/*
 * Touch phases a touch event can report, from entering through cancellation.
 */
namespace Caldarix.MAUI.ViewModels
{
    public enum TouchActionType
    {
        Entered,
        Pressed,
        Moved,
        Released,
        Exited,
        Cancelled
    }
}
