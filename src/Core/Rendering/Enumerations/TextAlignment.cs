namespace Caldarix.Core.Rendering.Enumerations;

/// <summary>
/// Where a display sits inside the canvas. Top and Bottom are meant in the displays' math coordinates (y up), which the
/// y-down canvas mirrors: Bottom is the canvas's top edge, where the editor and its image export expect the formula.
/// </summary>
[Flags]
public enum TextAlignment : byte
{
	Center = 0,
	Left = 1,
	Right = 2,
	Top = 4,
	Bottom = 8,
	TopLeft = Top | Left,
	TopRight = Top | Right,
	BottomLeft = Bottom | Left,
	BottomRight = Bottom | Right,
}
