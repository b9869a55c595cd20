/*
 * Shell subclass whose constructor only loads its XAML-defined content.
 */
namespace Caldarix.MathEditor;

public partial class AppShell : global::Microsoft.Maui.Controls.Shell
{
	public AppShell()
	{
		this.InitializeComponent();
	}
}
