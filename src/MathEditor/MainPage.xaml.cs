/*
 * Sample page whose button counts clicks, picks singular or plural wording, and announces the text
 * to screen readers.
 */
using Microsoft.Maui.Storage;
namespace Caldarix.MathEditor;

public partial class MainPage : ContentPage
{
	int count = 0;
	public MainPage()
	{
		InitializeComponent();
	}

	private void OnCounterClicked(object sender, EventArgs e)
	{
		count++;

		if (count == 1)
			CounterBtn.Text = $"Clicked {count} time";
		else
			CounterBtn.Text = $"Clicked {count} times";

		SemanticScreenReader.Announce(CounterBtn.Text);
	}
}
