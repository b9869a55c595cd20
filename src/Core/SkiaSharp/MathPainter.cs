using Caldarix.Core.Rendering;
using Caldarix.Core.Rendering.Enumerations;
using Caldarix.Core.Rendering.Structures;
using CSharpMath.Display;
using CSharpMath.Rendering.BackEnd;
using SkiaSharp;

namespace Caldarix.Core.SkiaSharp;

/// <summary>Draws typeset displays (e.g. MathKeyboard.Display) on an SKCanvas.</summary>
public class MathPainter(float fontSize, AntiAlias antiAlias = AntiAlias.Text)
{
	public float FontSize { get; } = fontSize;
	public AntiAlias AntiAlias { get; } = antiAlias;
	/// <summary>The colour of atoms that carry no colour of their own.</summary>
	public SKColor TextColor { get; set; } = SKColors.Black;

	/// <summary>Places the display in the canvas (alignment, padding) and draws it.</summary>
	public void DrawDisplay(IDisplay<Fonts, Glyph> display, SKCanvas canvas, TextAlignment alignment, Thickness padding)
	{
		if (display == null || canvas == null) return;
		var c = new SkiaCanvas(canvas, AntiAlias) { DefaultColor = TextColor.FromNative() };
		Placement.Place(display, c.Width, c.Height, alignment, padding);
		canvas.Save();
		canvas.Scale(1, -1); // displays use math coordinates (y up)
		display.Draw(new GraphicsContext(c, null));
		canvas.Restore();
	}
}
