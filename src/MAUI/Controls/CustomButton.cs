namespace Caldarix.MAUI.Controls;

/// <summary>
/// A Button whose press held for LongPressDuration runs its Command with LongPressCommandParameter
/// instead of CommandParameter. The hold is measured at release; the click that follows the release
/// then executes the command with the long-press parameter, and the tap parameter comes back after it.
/// </summary>
public class CustomButton : Button
{
	public static readonly BindableProperty LongPressCommandParameterProperty =
		BindableProperty.Create(nameof(LongPressCommandParameter), typeof(object), typeof(CustomButton));

	public static readonly TimeSpan LongPressDuration = TimeSpan.FromMilliseconds(500);

	private DateTime _pressedAt = DateTime.MaxValue;
	private bool _swapped;
	private object _tapParameter;

	public object LongPressCommandParameter
	{
		get => GetValue(LongPressCommandParameterProperty);
		set => SetValue(LongPressCommandParameterProperty, value);
	}

	public CustomButton()
	{
		Pressed += (_, _) => { Restore(); _pressedAt = DateTime.UtcNow; };
		Released += (_, _) =>
		{
			if (LongPressCommandParameter is not null && DateTime.UtcNow - _pressedAt >= LongPressDuration)
			{
				_tapParameter = CommandParameter;
				_swapped = true;
				CommandParameter = LongPressCommandParameter;
			}
			_pressedAt = DateTime.MaxValue;
		};
		// Clicked is raised after the command ran.
		Clicked += (_, _) => Restore();
	}

	private void Restore()
	{
		if (_swapped)
		{
			_swapped = false;
			CommandParameter = _tapParameter;
		}
	}
}
