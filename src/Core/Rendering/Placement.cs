using System.Drawing;
using System.Runtime.CompilerServices;
using Caldarix.Core.Rendering.Enumerations;
using Caldarix.Core.Rendering.Structures;
using CSharpMath.Display;
using CSharpMath.Rendering.BackEnd;

namespace Caldarix.Core.Rendering;

/// <summary>
/// The one rule for where a display sits on a canvas, shared by the painter (which draws it there) and the
/// keyboard (which maps touches and the caret). Displays use math coordinates: canvas (x, y) is math (x, -y).
/// </summary>
internal static class Placement
{
	sealed record Frame(float Width, float Height, TextAlignment Alignment, Thickness Padding);

	static readonly ConditionalWeakTable<object, Frame> Frames = new();

	public static void Place(IDisplay<Fonts, Glyph> d, float width, float height, TextAlignment a, Thickness p)
	{
		Frames.AddOrUpdate(d, new Frame(width, height, a, p));
		float x = a.HasFlag(TextAlignment.Left) ? p.Left
			: a.HasFlag(TextAlignment.Right) ? width - p.Right - d.Width
			: p.Left + (width - p.Left - p.Right - d.Width) / 2;
		float baseline = a.HasFlag(TextAlignment.Bottom) ? p.Top + d.Ascent
			: a.HasFlag(TextAlignment.Top) ? height - p.Bottom - d.Descent
			: p.Top + (height - p.Top - p.Bottom - d.Ascent - d.Descent) / 2 + d.Ascent;
		d.Position = new PointF(x, -baseline);
	}

	/// <summary>Places a new display of the same formula where the previous one was placed.</summary>
	public static void Inherit(IDisplay<Fonts, Glyph> previous, IDisplay<Fonts, Glyph> d)
	{
		if (previous != null && Frames.TryGetValue(previous, out var f)) Place(d, f.Width, f.Height, f.Alignment, f.Padding);
	}

	public static PointF ToCanvas(float x, float mathY) => new(x, -mathY);
}
