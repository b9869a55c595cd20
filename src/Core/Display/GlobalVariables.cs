/*
 * Holds one shared, settable colour, initialised to a fixed RGB value.
 */
using Caldarix.Core.Structures;

namespace Caldarix.Core.Display;

public static class GlobalVariables
{
	/// <summary>The caret colour.</summary>
	public static Color GlobalColor { get; set; } = new(0x1E, 0x90, 0xFF);
}
