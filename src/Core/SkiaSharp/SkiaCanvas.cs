/*
 * Lets CSharpMath displays draw on an SKCanvas. Each draw call builds a fresh SKPaint through
 * Paint. Its colour falls back from the given colour to CurrentColor and then to DefaultColor. Its
 * antialiasing depends on the AntiAlias mode and on whether a shape is drawn. Paths collect their
 * outline in an SKPath and are drawn only when disposed, so every started path must be disposed.
 */
using CSharpMath.Rendering.FrontEnd;
using SkiaSharp;
using DrawingColor = System.Drawing.Color;
using Path = CSharpMath.Rendering.FrontEnd.Path;

namespace Caldarix.Core.SkiaSharp;

public enum AntiAlias
{
	/// <summary>No antialiasing.</summary>
	None,
	/// <summary>Antialiased glyphs and shapes, crisp lines and rectangles.</summary>
	Text,
	/// <summary>Everything antialiased.</summary>
	All,
}

/// <summary>An SKCanvas as the canvas CSharpMath displays and the keyboard draw on.</summary>
public class SkiaCanvas(SKCanvas canvas, AntiAlias antiAlias = AntiAlias.Text) : ICanvas
{
	public SKCanvas Canvas { get; } = canvas;
	/// <summary>
	/// Width and Height are the clip bounds in local coordinates, so any transform already on the
	/// canvas changes them.
	/// </summary>
	public float Width => Canvas.LocalClipBounds.Width;
	public float Height => Canvas.LocalClipBounds.Height;
	public DrawingColor DefaultColor { get; set; } = DrawingColor.Black;
	public DrawingColor? CurrentColor { get; set; }
	public PaintStyle CurrentStyle { get; set; }

	/// <summary>
	/// In Text mode only shape = true, used for path fills, is antialiased, while lines and
	/// rectangles pass false and stay crisp. The caller owns the returned paint and must dispose
	/// it.
	/// </summary>
	internal SKPaint Paint(DrawingColor? color, bool shape)
	{
		var c = color ?? CurrentColor ?? DefaultColor;
		return new SKPaint
		{
			Color = new SKColor(c.R, c.G, c.B, c.A),
			IsAntialias = antiAlias == AntiAlias.All || antiAlias == AntiAlias.Text && shape,
			Style = CurrentStyle == PaintStyle.Stroke ? SKPaintStyle.Stroke : SKPaintStyle.Fill,
		};
	}

	public Path StartNewPath() => new SkiaPath(this);

	public void DrawLine(float x1, float y1, float x2, float y2, float lineThickness)
	{
		using var paint = Paint(null, false);
		paint.StrokeWidth = lineThickness;
		// Style is set after Paint, which would otherwise take it from CurrentStyle.
		paint.Style = SKPaintStyle.Stroke;
		Canvas.DrawLine(x1, y1, x2, y2, paint);
	}

	public void StrokeRect(float left, float top, float width, float height)
	{
		using var paint = Paint(null, false);
		paint.Style = SKPaintStyle.Stroke;
		Canvas.DrawRect(SKRect.Create(left, top, width, height), paint);
	}

	public void FillRect(float left, float top, float width, float height)
	{
		using var paint = Paint(null, false);
		paint.Style = SKPaintStyle.Fill;
		Canvas.DrawRect(SKRect.Create(left, top, width, height), paint);
	}

	public void Save() => Canvas.Save();
	public void Translate(float dx, float dy) => Canvas.Translate(dx, dy);
	public void Scale(float sx, float sy) => Canvas.Scale(sx, sy);
	public void Restore() => Canvas.Restore();

	/// <summary>A glyph outline or shape, filled (or stroked) when disposed.</summary>
	sealed class SkiaPath(SkiaCanvas owner) : Path
	{
		readonly SKPath _path = new();
		public override DrawingColor? Foreground { get; set; }
		public override void MoveTo(float x0, float y0) => _path.MoveTo(x0, y0);
		public override void LineTo(float x1, float y1) => _path.LineTo(x1, y1);
		public override void Curve3(float x1, float y1, float x2, float y2) => _path.QuadTo(x1, y1, x2, y2);
		public override void Curve4(float x1, float y1, float x2, float y2, float x3, float y3) => _path.CubicTo(x1, y1, x2, y2, x3, y3);
		public override void CloseContour() => _path.Close();

		public override void Dispose()
		{
			// Drawing happens only here, and Foreground overrides the canvas colours for this path
			// alone.
			using (var paint = owner.Paint(Foreground, true)) owner.Canvas.DrawPath(_path, paint);
			_path.Dispose();
		}
	}
}
