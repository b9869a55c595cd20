using Typography.OpenFont;

namespace Caldarix.Core.Rendering.Font;

public static class Fonts
{
	/// <summary>
	/// Makes <paramref name="mathFont"/> (an OpenType font with a MATH table, e.g. Latin Modern Math) the font
	/// every keyboard and painter typesets with; <paramref name="textFont"/>, when given, supplements it for
	/// characters the math font lacks.
	/// </summary>
	public static void LoadFonts(byte[] mathFont, byte[] textFont)
	{
		var math = Read(mathFont) ?? throw new ArgumentException("Not a font", nameof(mathFont));
		if (math.MathConsts == null) throw new ArgumentException("The font has no MATH table", nameof(mathFont));
		CSharpMath.Rendering.BackEnd.Fonts.GlobalTypefaces.AddOverride(math);
		if (textFont != null && Read(textFont) is { } text) CSharpMath.Rendering.BackEnd.Fonts.GlobalTypefaces.AddSupplement(text);
	}

	static Typeface Read(byte[] bytes)
	{
		var typeface = new OpenFontReader().Read(new MemoryStream(bytes), 0, ReadFlags.Full);
		if (typeface?.IsCffFont == true) typeface.UpdateAllCffGlyphBounds(); // CFF outlines carry no stored bounds
		return typeface;
	}
}
