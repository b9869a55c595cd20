/*
 * Lets one RGBA byte value pass implicitly as a System.Drawing or MAUI colour, and back.
 */
namespace Caldarix.Core.Structures;

/// <summary>An RGBA colour, convertible to the colour types of System.Drawing (CSharpMath) and MAUI.</summary>
public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
{
	/// <summary>
	/// FromArgb takes alpha first, so the fields are reordered.
	/// </summary>
	public static implicit operator System.Drawing.Color(Color c) => System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B);
	public static implicit operator Color(System.Drawing.Color c) => new(c.R, c.G, c.B, c.A);

	public static implicit operator Color(Microsoft.Maui.Graphics.Color c)
	{
		// MAUI keeps float components; ToRgba gives them back as bytes.
		c.ToRgba(out byte r, out byte g, out byte b, out byte a);
		return new(r, g, b, a);
	}

	public static implicit operator Microsoft.Maui.Graphics.Color(Color c) => Microsoft.Maui.Graphics.Color.FromRgba(c.R, c.G, c.B, c.A);
}
