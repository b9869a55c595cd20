/*
 * Nested enum naming the toolbar's tabs, numbered from 1 so no tab is 0.
 */
using Microsoft.Maui.Controls;

namespace Caldarix.MAUI.Controls;

public partial class MathToolbar : ContentView
{
	public enum Tab
	{
		Numbers = 1,
		Operations,
		Functions,
		Letters,
		LettersCapitals,
		LargeOperators
	}
}
