using Microsoft.Maui.Graphics;

namespace Caldarix.MAUI.ViewModels;

/// <summary>
/// One touch reported by TouchEffect: the finger's id, the stage, where it is and whether it still touches.
/// </summary>
public class TouchActionEventArgs(long id, TouchActionType type, Point location, bool isInContact) : EventArgs
{
    public long Id { get; } = id;
    public TouchActionType Type { get; } = type;
    public Point Location { get; } = location;
    public bool IsInContact { get; } = isInContact;
}
