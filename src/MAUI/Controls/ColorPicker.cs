/*
 * Builds a panel of ten colour buttons, five to a row, plus a close button, and docks it at the
 * bottom of its parent. Tapping a colour raises SelectedColor with it, and the close button only
 * hides the picker.
 */
using Caldarix.MAUI.Enums;
using SkiaSharp;

namespace Caldarix.MAUI.Controls;

/// <summary>
/// A row of colour swatches; tapping one raises SelectedColor, "x" closes the picker.
/// </summary>
public class ColorPicker : ContentView
{
	private static readonly (string Name, Color Color)[] Swatches =
	[
		("Black", Colors.Black), ("White", Colors.White), ("Gray", Colors.Gray), ("LightGray", Colors.LightGray),
		("Red", Colors.Red), ("Orange", Colors.Orange), ("Yellow", Colors.Yellow), ("Green", Colors.Green),
		("Blue", Colors.Blue), ("Purple", Colors.Purple),
	];

	public ColorPickerTarget Target { get; set; }

	public SKColor BackgroundColorSelected { get; set; } = SKColors.White;

	public event Action<Color> SelectedColor;

	public ColorPicker()
	{
		var grid = new Grid { ColumnSpacing = 2, RowSpacing = 2, Padding = 4, BackgroundColor = Colors.WhiteSmoke };
		for (var i = 0; i < Swatches.Length; i++)
		{
			var (name, color) = Swatches[i];
			// The label is black on light swatches (luminosity above 0.5) and white on dark ones,
			// so it stays readable.
			var swatch = new Button
			{
				Text = name,
				FontSize = 10,
				Padding = 0,
				HeightRequest = 40,
				BackgroundColor = color,
				TextColor = color.GetLuminosity() > 0.5f ? Colors.Black : Colors.White,
			};
			// Each lambda captures its own deconstructed color, so every button reports the colour
			// it shows.
			swatch.Clicked += (_, _) => SelectedColor?.Invoke(color);
			// Index to cell: i = 7 gives column 2, row 1, so the ten swatches fill columns 0 to 4,
			// and the close button takes column 5 of row 0.
			grid.Add(swatch, i % 5, i / 5);
		}
		var close = new Button { Text = "x", Padding = 0, HeightRequest = 40 };
		close.Clicked += (_, _) => IsVisible = false;
		grid.Add(close, 5, 0);
		VerticalOptions = LayoutOptions.End;
		Content = grid;
	}
}
