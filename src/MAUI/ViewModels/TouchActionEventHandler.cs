/*
 * Delegate signature for touch callbacks carrying the sender and TouchActionEventArgs.
 */
namespace Caldarix.MAUI.ViewModels
{
    public delegate void TouchActionEventHandler(object sender, TouchActionEventArgs args);
}
