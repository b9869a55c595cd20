/*
 * Page bound to a MathKeyboard view model that forwards each tapped list item as a MenuItemDisplay
 * through MenuItemSelected.
 */
using Caldarix.Core.Editor;
using Caldarix.Core.Rendering;


namespace Caldarix.MathEditor.Pages;

public partial class MenuItemsXamlMvvmPage : ContentPage
{
	public MathKeyboard ViewModel { get; }

	public event Action<MenuItemDisplay> MenuItemSelected;

    public MenuItemsXamlMvvmPage(MathKeyboard viewModel)
	{
		InitializeComponent();

        BindingContext = viewModel;
        this.ViewModel = viewModel;
    }



    private void MenuItemsListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
    {
        MenuItemSelected?.Invoke(e.SelectedItem as MenuItemDisplay);
		// Clearing the selection lets the same item be tapped again; an item that is not a
		// MenuItemDisplay is forwarded as null.
		MenuItemsListView.SelectedItem = null;

	}
}
