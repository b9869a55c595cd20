/*
 * Code-behind of a .NET MAUI page whose layout is defined in XAML.
 */
using CommunityToolkit.Maui.Converters;
using Caldarix.MathEditor.Services;

namespace Caldarix.MathEditor.Pages;

public partial class LibraryPage : ContentPage
{
    public LibraryPage()
	{
		// Creates the XAML-declared controls, so it must run before any of them is used.
		InitializeComponent();
	}

    private void Button_Clicked(object sender, EventArgs e)
    {

    }
}
