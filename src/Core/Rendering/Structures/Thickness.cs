/*
 * Four edge insets; the one-value constructor sets all four equal.
 */
namespace Caldarix.Core.Rendering.Structures;

public readonly record struct Thickness(float Left, float Top, float Right, float Bottom)
{
	public Thickness(float uniform) : this(uniform, uniform, uniform, uniform) { }
}
