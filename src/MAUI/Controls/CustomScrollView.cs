namespace Caldarix.MAUI.Controls;

/// <summary>
/// A ScrollView whose scrolling can be switched off (CustomScrollHandler maps IsScrollEnabled).
/// </summary>
public class CustomScrollView : ScrollView
{
	public static readonly BindableProperty IsScrollEnabledProperty =
		BindableProperty.Create(nameof(IsScrollEnabled), typeof(bool), typeof(CustomScrollView), true);

	public bool IsScrollEnabled
	{
		get => (bool)GetValue(IsScrollEnabledProperty);
		set => SetValue(IsScrollEnabledProperty, value);
	}
}
