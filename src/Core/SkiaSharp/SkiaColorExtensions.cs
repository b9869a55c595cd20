/*
 * Converts colours between SKColor and the app's Color, channel by channel: red, green, blue,
 * alpha.
 */
using SkiaSharp;
using Color = Caldarix.Core.Structures.Color;

namespace Caldarix.Core.SkiaSharp;

public static class SkiaColorExtensions
{
	public static Color FromNative(this SKColor color) => new(color.Red, color.Green, color.Blue, color.Alpha);
	public static SKColor ToNative(this Color color) => new(color.R, color.G, color.B, color.A);
}
