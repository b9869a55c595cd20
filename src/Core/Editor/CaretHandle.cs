namespace Caldarix.Core.Editor;

/// <summary>A shown caret (MathKeyboard.Caret is null while the caret blinks off).</summary>
public readonly struct CaretHandle(float pointSize)
{
	public float PointSize { get; } = pointSize;
}
