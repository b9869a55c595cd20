
/*
 * Hosts a math toolbar whose binding context must be a MathKeyboard. On each context change it
 * shows the "MainButtons" grid resource and rebuilds a map from command-parameter strings to
 * detached copies of sub-buttons, each wired to the keyboard's InsertKeyCommand. A main button
 * swaps in its "SubButtons" resource, either as scroll content or inside ToolsGrid, and the back
 * button restores the main view. Entries write matrix size and LaTeX text into the keyboard.
 * Events pass sound, AI text and color-picker actions to the host. SettingsService and the alert
 * delegate must be set before integral or sum sub-buttons open.
 */
using Caldarix.Core.Rendering;
using Caldarix.Core.Rendering.Font;
using Caldarix.MathEditor.Contracts;
using Caldarix.MAUI.Enums;

using Microsoft.Maui.Controls.Xaml;

namespace Caldarix.MAUI.Controls;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class MathToolbar : ContentView
{
	#region Consts and statics

	#endregion
	#region Properties

	#region Interface implementation

	public ISettingsService? SettingsService { get; set; }
	/// <summary>
	/// Exposes the live dictionary rather than a snapshot, so callers see it cleared and refilled
	/// on every binding-context change.
	/// </summary>
	public IDictionary<string, Button> CommandsToButtonsDict => _commandsToButtonsDictionary;
	#endregion

	public double SelectedBorderWidth { get; set; } = 3d;
	public Color SelectedBorderColor { get; set; } = Colors.Orange;
	#endregion
	#region Fields

	#region Interface implemetation

	#endregion
	#region Standart Types
	private MathKeyboard? _keyboard;
	private Grid? _mainButtonsView;
	private Func<string, string, string, string, Task<bool>>? _displayMyAlert;
	private IDictionary<string, Button> _commandsToButtonsDictionary = new Dictionary<string, Button>();
	/// <summary>
	/// Its parity is the recording toggle: an even count means the next click turns recording on.
	/// </summary>
	private int _soundClickedCount;
	/// <summary>
	/// Restores the record button's text color when recording is turned off.
	/// </summary>
	private Color _defaultColor;
	#endregion
	#endregion

	public MathToolbar()
	{
		InitializeComponent();

		// If the "Primary" resource is absent, _defaultColor keeps its default value.
		if (Application.Current!.Resources.TryGetValue("Primary", out var resource))
		{
			_defaultColor = (Color)resource;
		}
	}

	#region Private methods
	/// <summary>
	/// Walks each CustomButton in the main stack layout that has a "SubButtons" StackLayout
	/// resource. It collects Buttons placed directly in that layout, plus Buttons one level down
	/// inside its Grids. Grids nested deeper are not searched.
	/// </summary>
	private void RecursivelyGetCommandToButtonsDictionary()
	{
		_mainButtonsView = this.Resources["MainButtons"] as Grid;
		var listView = _mainButtonsView!.Children.First() as StackLayout;

		foreach (var item in listView.Children)
		{
			if (item is CustomButton button)
			{
				var stacklayout = button.Resources["SubButtons"] as StackLayout;

				if (stacklayout is not null)
				{
					var children = stacklayout.Children;
					var commandParameterObject = stacklayout.Resources.First().Value;

					foreach (var child in children)
					{
						if (child is Button subBtn)
						{
							// The copy is detached, so setting its Command leaves the button shown
							// in the sub-button layout untouched.
							subBtn = ShallowCopy(subBtn);
							var key = subBtn.CommandParameter?.ToString();

							// The first button with a given command parameter wins, and buttons
							// without one are skipped, so each key maps to exactly one copy.
							if (string.IsNullOrEmpty(key) || _commandsToButtonsDictionary.ContainsKey(key))
							{
								continue;
							}

							subBtn.Command = ViewModel.InsertKeyCommand;
							_commandsToButtonsDictionary.Add(key, subBtn);
						}

						var lowerGrid = child as Grid;
						if (lowerGrid is not null)
						{
							foreach (var chi in lowerGrid.Children)
							{
								if (chi is Button btn)
								{
									btn = ShallowCopy(btn);

									var key = btn.CommandParameter?.ToString();

									if (!string.IsNullOrEmpty(key) && !_commandsToButtonsDictionary.ContainsKey(key))
									{
										btn.Command = ViewModel.InsertKeyCommand;

										_commandsToButtonsDictionary.Add(key, btn);
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Builds a new Button, or a CustomButton keeping LongPressCommandParameter, and copies only
	/// the listed visual properties and CommandParameter. Command and event handlers are not
	/// carried over. IsVisible is forced true, so a hidden source still gives a visible copy.
	/// </summary>
	public static Button ShallowCopy(Button original)
	{
		Button shallow = default;

		if (original is CustomButton cbtn)
		{
			shallow = new CustomButton
			{
				LongPressCommandParameter = cbtn.LongPressCommandParameter
			};
		}
		else
		{
			shallow = new()
			{
			};
		}

		shallow.CommandParameter = original.CommandParameter;

		shallow.Text = original.Text;
		shallow.TextColor = original.TextColor;
		shallow.BorderWidth = original.BorderWidth;
		shallow.BorderColor = original.BorderColor;
		shallow.IsVisible = true;
		shallow.FontFamily = original.FontFamily;
		shallow.Background = original.Background;
		shallow.BackgroundColor = original.BackgroundColor;
		shallow.FontSize = original.FontSize;
		shallow.Padding = original.Padding;

		return shallow;
	}
	#endregion
	#region Event handlers

	#region Shared

	protected override void OnBindingContextChanged()
	{
		base.OnBindingContextChanged();

		_keyboard = BindingContext as MathKeyboard;

		// RowsEntry and RowsEntry1 both mirror MatrixRows, and either one writes it back on
		// unfocus.
		RowsEntry.Text = $"{_keyboard!.MatrixRows}";
		RowsEntry1.Text = $"{_keyboard!.MatrixRows}";
		ColsEntry.Text = $"{_keyboard!.MatrixCols}";
		_mainButtonsView = this.Resources["MainButtons"] as Grid;
		if (_mainButtonsView is not null)
		{
			ToolButtonsScroll.Content = _mainButtonsView;
		}

		// Runs on every binding-context change; the dictionary is rebuilt, so its copies insert into
		// the current keyboard.
		_commandsToButtonsDictionary.Clear();
		RecursivelyGetCommandToButtonsDictionary();
	}

	#endregion

	#region Properties

	#region Interface implementation

	public MathKeyboard ViewModel => _keyboard!;

	#endregion

	public string AIEntryText { get; private set; }

	#endregion

	#region Delegate

	public event Action<Button, (double x, double y)> ToolbarButtonClicked;
	public event Action<Caldarix.MAUI.Enums.ColorPickerTarget>? ShowColorPickerClicked;
	public event Action<bool> SoundClickedEvent;
	public event Action<string> AiInsertionEvent;
	public event Action ExportImageButtonClicked;
	public event Action AiInfoButtonClicked;

	#endregion

	private async void Button_Clicked(object sender, EventArgs e)
	{
		var btn = sender as Button;
		// The "SubButtons" resource is tried first as a StackLayout, then as a Grid. A button with
		// neither does nothing.
		var stackLayout = btn.Resources["SubButtons"] as StackLayout;
		var grid = btn.Resources["SubButtons"] as Grid;

		if (stackLayout is not null)
		{
			ToolsGrid.Children.Clear();
			ToolsGrid.IsVisible = false;
			ToolButtonsScroll.IsVisible = true;
			HandlerSubbuttonsStacklayout(btn.Text, stackLayout);
		}
		else if (grid is not null)
		{
			ToolButtonsScroll.Content = null;
			ToolButtonsScroll.IsVisible = false;

			// The grid is appended without clearing ToolsGrid first. Back_Button_Clicked and the
			// StackLayout branch are what clear it.
			ToolsGrid.Children.Add(grid);
			ToolsGrid.IsVisible = true;

			BackButton.IsVisible = true;
		}
	}

	private async void HandlerSubbuttonsStacklayout(string text, StackLayout subButtonsView)
	{
		if (subButtonsView is null)
		{
			return;
		}

		ToolButtonsScroll.Content = subButtonsView;

		BackButton.IsVisible = true;

		SettingsFor? settingsFor = null;
		// The main button's text selects which settings record to check. For example, ":" maps to
		// SettingsFor.Sums, and the limits hint appears only if IsSettingsSavedAsync(Sums) returns
		// false. Any other text shows no hint.
		switch (text)
		{
			case "(":
				settingsFor = SettingsFor.Integrals;
				break;
			case ":":
				settingsFor = SettingsFor.Sums;
				break;
		}

		if (settingsFor.HasValue && !await SettingsService!.IsSettingsSavedAsync(settingsFor.Value))
		{
			await _displayMyAlert!("Need to add limits?", "Long press to add both, upper and lower limits, or insert '^' or '_' from you keyboard.", null!, "Got it!");
		}
	}

	private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
	{
	}

	private void Back_Button_Clicked(object sender, EventArgs e)
	{
		ToolsGrid.Children.Clear();
		ToolsGrid.IsVisible = false;
		ToolButtonsScroll.IsVisible = true;
		// Putting back the stored main grid undoes both paths, since the Grid path had set the
		// scroll content to null.
		ToolButtonsScroll.Content = this._mainButtonsView;
		BackButton.IsVisible = false;
	}

	private void RowsEntry_Unfocused(object sender, FocusEventArgs e)
	{
		// Empty or non-numeric text falls back to 2, so "abc" gives 2 and "3" gives 3. Parsed
		// values are not range-checked, so "-1" is stored as -1.
		_keyboard.MatrixRows = int.TryParse(RowsEntry.Text, out var newValue) ? newValue : 2;
	}

	private void RowsEntry_Unfocused1(object sender, FocusEventArgs e)
	{
		_keyboard.MatrixRows = int.TryParse(RowsEntry1.Text, out var newValue) ? newValue : 2;
	}

	private void ColsEntry_Unfocused(object sender, FocusEventArgs e)
	{
		_keyboard.MatrixCols = int.TryParse(ColsEntry.Text, out var newValue) ? newValue : 2;
	}

	private void Button_ShowColorPicker(object sender, EventArgs e)
	{
		ShowColorPickerClicked?.Invoke(ColorPickerTarget.Foreground);
	}
	/// <summary>
	/// Passes the color on to the bound keyboard, which requires the binding context to be set
	/// already.
	/// </summary>
	public void SetTextColorRecursive(Core.Structures.Color color)
	{
		_keyboard.SetTextColorRecursive(color);
	}
	private void Button_ShowBackgroundColorPicker(object sender, EventArgs e)
	{
		ShowColorPickerClicked?.Invoke(ColorPickerTarget.Background);
	}

	private void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
	{
	}



	#endregion

	#region Interaction with mother app

	/// <summary>
	/// Keeps the alert callback that HandlerSubbuttonsStacklayout awaits for the integral and sum
	/// hints.
	/// </summary>
	internal void SetAlertDelegates(Func<string, string, string, string, Task<bool>> displayMyAlert, Func<string, string, string, string, Task<string>> displayMyPrompt, Func<string, string, string[], Task<string>> displayMyActionSheet)
	{
		_displayMyAlert = displayMyAlert;
	}

	#endregion

	private void LatexEntry_TextChanged(object sender, TextChangedEventArgs e)
	{
		_keyboard.LatexInsertText = e.NewTextValue;
	}

	private void SoundButton_Clicked(object sender, EventArgs e)
	{
		// For example, the first click (count 0) raises true and turns the button red, and the
		// second click (count 1) raises false and restores _defaultColor.
		if (_soundClickedCount % 2 == 0)
		{
			SoundClickedEvent?.Invoke(true);
			this.VoiceRecordButton.TextColor = Colors.Red;
		}
		else
		{
			SoundClickedEvent?.Invoke(false);
			this.VoiceRecordButton.TextColor = _defaultColor;
		}
		_soundClickedCount++;
	}

	private void AIEntry_TextChanged(object sender, TextChangedEventArgs e)
	{
		// Raised on every text change with the entry's full text, not just the added part.
		AIEntryText = e.NewTextValue;
		AiInsertionEvent?.Invoke(AIEntryText);
	}

	internal void InsertVoiceText(string recognitionResult)
	{
		// Always prepends a space, so inserting into an empty field gives " result".
		AIEntry.Text += " " + recognitionResult;
	}

	private void AiInfoButton_Clicked(object sender, EventArgs e)
	{
		AiInfoButtonClicked?.Invoke();
	}

	internal void ClearAiTextField()
	{
		// Resets both the cached property and the visible entry.
		AIEntryText = "";
		AIEntry.Text = "";
	}
}
