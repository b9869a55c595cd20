using Caldarix.Device;
using Caldarix.Stubs;
using Microsoft.Maui.Controls;
using Xunit;

namespace Caldarix.Tests;

/// <summary>One app per test run, started as the device starts it (MainApplication and on) on a fresh device folder.</summary>
public sealed class AppFixture
{
	public Phone Phone { get; } = Phone.Start(Path.Combine(Path.GetTempPath(), "caldarix-tests-" + Guid.NewGuid().ToString("N")));

	/// <summary>The dialog the app showed at start (the subscription terms); the fixture dismisses it.</summary>
	public Phone.Dialog StartDialog { get; }

	public AppFixture()
	{
		for (var i = 0; i < 30 && Phone.Dialogs.Count == 0; i++)
			Phone.Settle(100);
		StartDialog = Phone.Dialogs.FirstOrDefault();
		if (StartDialog is not null)
			Phone.Do("answer Dismiss");
	}

	/// <summary>Back to the editor with an empty formula and no dialog open.</summary>
	public void Reset()
	{
		while (Phone.Dialogs.Count > 0)
			Phone.Do("answer " + Phone.Dialogs[^1].Buttons[^1]);
		while (Phone.TopPage is not Caldarix.MAUI.EditorPage)
			Phone.Do("back");
		if (UiLoop.Run(() => Phone.Find<Button>(Phone.Editor).Any(b => b.Text == "<")))
			Phone.Do("tap <");
		for (var i = 0; i < 6; i++)
			Phone.Do("key enter");
		for (var i = 0; i < 60 && Phone.LaTeX != ""; i++)
			Phone.Do("key backspace");
	}
}

[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture> { }
