using Android.Content;
using Caldarix.Core.Editor;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Views;
using Caldarix.MAUI;
using Caldarix.Stubs;
using CommunityToolkit.Maui.Media;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Plugin.InAppBilling;
using SkiaSharp;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Caldarix.Tests;

/// <summary>Runs the job tests in name order: the one that makes the user pro comes after those of the free tier.</summary>
public sealed class ByName : ITestCaseOrderer
{
	/// <summary>
	/// An ordinal sort on the zero-padded names gives J01…J09, then J10, so the purchase test runs
	/// after every free-tier test. Without the padding, "J10" would sort before "J2".
	/// </summary>
	public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
		testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>One test a job of the app, driven through the device's inputs on the one running app.</summary>
[Collection("App")]
[TestCaseOrderer("Caldarix.Tests.ByName", "Caldarix.Tests")]
public sealed class JobTests
{
	readonly AppFixture _app;
	Caldarix.Device.Phone Phone => _app.Phone;

	public JobTests(AppFixture app)
	{
		_app = app;
		// Tests share one app instance, so each one starts from the editor with an empty formula
		// and no open dialog.
		app.Reset();
	}

	string Dialog => Phone.Dialogs.LastOrDefault()?.Title;

	SKBitmap Frame() => UiLoop.Run(() => SKBitmap.FromImage(Phone.Canvas.LastFrame));

	/// <summary>
	/// Samples every 4th column and every 8th row and counts the pixels that differ from the
	/// background. A 400×200 frame gives 100×25 = 2500 samples, so a count above zero means
	/// something was drawn.
	/// </summary>
	static int Inked(SKBitmap frame, SKColor background) =>
		Enumerable.Range(0, frame.Width / 4).Sum(x => Enumerable.Range(0, frame.Height / 8).Count(y => frame.GetPixel(x * 4, y * 8) != background));

	/// <summary>
	/// Opens the overflow menu and taps the row whose text matches. FindIndex is 0-based, so one is
	/// added for the 1-based row command; an unknown text gives row 0. The 300 ms settle lets the
	/// chosen action's async work finish.
	/// </summary>
	void Menu(string text)
	{
		Phone.Do("tap ⋮");
		var row = UiLoop.Run(() => Caldarix.Device.Phone.Find<ListView>(Phone.TopPage).Single().ItemsSource
			.Cast<MenuItemDisplay>().ToList().FindIndex(m => m.Text == text) + 1);
		Phone.Do($"row {row}");
		Phone.Settle(300);
	}

	[Fact]
	public void J01_StartShowsEditorToolbarAndTerms()
	{
		// The fixture captured and dismissed this dialog at start-up, so it is read from the
		// fixture rather than from Phone.Dialogs.
		Assert.Equal("Terms of paid subscription", _app.StartDialog.Title);
		Assert.Contains("$4.99 USD", _app.StartDialog.Message);
		Assert.IsType<EditorPage>(Phone.TopPage);
		Assert.Equal(["Library", "Go to pro*", "⋮"], UiLoop.Run(() => Phone.TopPage.ToolbarItems.Select(t => t.Text).ToArray()));
		Assert.Equal("", Phone.LaTeX);
		Assert.True(Inked(Frame(), SKColors.White) > 0, "the empty formula's placeholder and caret are drawn with the math font");
	}

	[Fact]
	public void J02_TypingAndKeysEditTheFormula()
	{
		// The ink count of the empty formula (placeholder and caret) is the baseline for the typed
		// formula below.
		var empty = Inked(Frame(), SKColors.White);
		Phone.Do("type x+1");
		// Left puts the caret before '1', Backspace removes '+', and Right moves past '1', so
		// typing '2' gives "x12".
		Phone.Do("key left");
		Phone.Do("key backspace");
		Phone.Do("key right");
		Phone.Do("type 2");
		Assert.Equal("x12", Phone.LaTeX);
		Phone.Do("key enter");
		Assert.Equal("x12", Phone.LaTeX);
		Assert.True(Inked(Frame(), SKColors.White) > empty);
	}

	[Fact]
	public void J03_ToolbarCategoriesInsertInputsAndHintLimitsOnce()
	{
		Phone.Do("tap x²");
		Phone.Do("tap SquareRoot");
		Phone.Do("type 2");
		Assert.Equal(@"\sqrt{2}", Phone.LaTeX);
		Phone.Do("tap <");
		Phone.Do("key right");
		Phone.Do("tap (");
		// The limits hint is shown once: the second "tap (" later in this test shows no dialog.
		Assert.Equal("Need to add limits?", Dialog);
		Phone.Do("answer Got it!");
		// Holding Integral inserts the integral with limits, hence the "\int _" after the root.
		Phone.Do("hold Integral");
		Assert.StartsWith(@"\sqrt{2}\int _", Phone.LaTeX);
		Phone.Do("tap <");
		Phone.Do("tap (");
		Assert.Null(Dialog);
	}

	[Fact]
	public void J04_MatrixTakesItsSizeFromTheEntries()
	{
		Phone.Do("tap []");
		Phone.Do("enter RowsEntry 3");
		// "x" is not a number. The result still has 3 rows (2 row breaks) and 3 '&', which is 2
		// columns in each of the 3 rows.
		Phone.Do("enter ColsEntry x");
		Phone.Do("tap Matrix");
		var latex = Phone.LaTeX;
		Assert.Contains("matrix", latex);
		Assert.Equal(2, latex.Split(@"\\").Length - 1);
		Assert.Equal(3, latex.Count(c => c == '&'));
	}

	[Fact]
	public void J05_LatexEntryIsInsertedAtTheCaret()
	{
		Phone.Do("type y=");
		Phone.Do(@"enter LatexEntry \frac{a}{b}");
		Phone.Do("tap TeX");
		Assert.Equal(@"y=\frac{a}{b}", Phone.LaTeX);
	}

	[Fact]
	public void J06_ColourPickerSetsTextAndBackgroundColours()
	{
		Phone.Do("type ab");
		Phone.Do("tap A");
		Phone.Do("color Red");
		Assert.Equal(@"\color{red}{ab}", Phone.LaTeX);
		// The background colour fills the frame, so a corner pixel shows it.
		Phone.Do("tap Bg");
		Phone.Do("color Yellow");
		Assert.Equal(SKColors.Yellow, Frame().GetPixel(5, 5));
		// Restoring white and black keeps later frame checks and tests on the default colours,
		// because Reset does not touch colours.
		Phone.Do("tap Bg");
		Phone.Do("color White");
		Phone.Do("tap A");
		Phone.Do("color Black");
	}

	[Fact]
	public void J07_TouchMovesCaretSelectsAndPinchScales()
	{
		Phone.Do("type abcd");
		// A quick tap at (20,25) puts the caret after 'a'.
		Phone.Do("down 20 25");
		Phone.Do("up 20 25");
		Phone.Do("type X");
		Assert.Equal("aXbcd", Phone.LaTeX);
		// Holding for 900 ms before release starts a selection. 'Y' replaces the selected atom, so
		// the length stays 5.
		Phone.Do("down 45 25");
		Phone.Do("wait 900");
		Phone.Do("up 45 25");
		Phone.Do("type Y");
		Assert.Equal(5, Phone.LaTeX.Length);
		Assert.Contains("Y", Phone.LaTeX);
		var height = Phone.Keyboard.Measure.Height;
		// Pinching by 2 must grow the measured formula height by more than half.
		Phone.Do("pinch 2");
		Assert.True(Phone.Keyboard.Measure.Height > height * 1.5);
		Phone.Do("canvastap");
		Phone.Do("wait 250");
		Phone.Do("down 10 25");
		Phone.Do("up 10 25");
		Phone.Do("type Z");
		Assert.StartsWith("Z", Phone.LaTeX);
		Phone.Do("wait 250");
		// The pinch by 0.5 undoes the earlier zoom so later tests see the normal scale.
		Phone.Do("pinch 0.5");
		Phone.Do("canvastap");
	}

	[Fact]
	public void J08_MenuActionsExportTheFormulaWithinTheFreeLimit()
	{
		Phone.Do("type x+1");
		Menu("Copy LaTeX to clipboard");
		Assert.Equal("x+1", StandInDevice.Clipboard.PrimaryClip.GetItemAt(0).Text);
		Menu("Copy image to clipboard");
		Assert.EndsWith("/output.png", StandInDevice.Clipboard.PrimaryClip.GetItemAt(0).Uri.ToString());
		Menu("Share formula image.png");
		// The started activity is a chooser; the actual share intent is carried in its
		// ExtraIntent, with the image URI in ExtraStream.
		var share = (Intent)StandInDevice.StartedActivities[^1].Extras.Get(Intent.ExtraIntent);
		Assert.Equal("image/png", share.Type);
		var png = File.ReadAllBytes(Android.App.Application.Context.ContentResolver.FileOf((Android.Net.Uri)share.Extras.Get(Intent.ExtraStream)));
		// The first four bytes are the PNG file signature.
		Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
		// An export that cannot be written is reported, and the app goes on.
		var blocked = Directory.CreateDirectory(Path.Combine(StandInDevice.DataFolder, "storage/Android/data", StandInDevice.PackageName, "files/Temp/output.jpg"));
		Menu("Share formula image.jpg");
		for (var i = 0; i < 20 && Dialog is null; i++)
			Phone.Settle(100);
		blocked.Delete();
		Assert.Equal("Error", Dialog);
		Phone.Do("answer Close");
		Menu("Save .jpg to gallery");
		Phone.Do("answer formula1");
		Assert.EndsWith("formula1.jpg", StandInDevice.GalleryFiles[^1]);
		// FF D8 is the JPEG start-of-image marker.
		Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(StandInDevice.GalleryFiles[^1])[..2]);
		Menu("Save .png to gallery");
		Phone.Do("answer formula2");
		Assert.EndsWith("formula2.png", StandInDevice.GalleryFiles[^1]);
		Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(StandInDevice.GalleryFiles[^1])[..4]);
		Assert.Contains(("MenuItemSelected", "SaveJpgToGallery"), StandInDevice.AnalyticsEvents.Select(e => (e.Name, e.Parameters.GetString("MenuItemSelected"))));
		Menu("See results in WolframAlpha");
		// The '+' of "x+1" is percent-encoded as %2b in the query.
		Assert.Equal("https://www.wolframalpha.com/input/?i=x%2b1", Assert.IsType<WolframAlphaPage>(Phone.TopPage).Url);
		Phone.Do("back");
		// On this free-tier run, the first copy here still succeeds and the next one is refused
		// with the limit dialog.
		Menu("Copy LaTeX to clipboard");
		Assert.Null(Dialog);
		Menu("Copy LaTeX to clipboard");
		Assert.Equal("Free limit exceeded or no internet connection", Dialog);
	}

	[Fact]
	public async Task J09_LibraryInsertsAPublicFormula()
	{
		Phone.Do("tap Library");
		var rows = UiLoop.Run(() => Caldarix.Device.Phone.Find<CollectionView>(Phone.TopPage).Single().ItemsSource
			.Cast<Caldarix.MathEditor.Entities.LibraryEntity>().ToList());
		Assert.True(rows.Count >= 2);
		// The table is read without holding the caller (the UI loop) until the rows arrive.
		var all = UiLoop.Run(() => IPlatformApplication.Current.Services.GetRequiredService<ILibraryService>().GetAll());
		Assert.False(all.IsCompleted);
		Assert.Equal(rows.Count, (await all).Count);
		var row = rows.FindIndex(r => r.Title == "Pythagorean theorem") + 1;
		Phone.Do($"insert {row}");
		Assert.IsType<EditorPage>(Phone.TopPage);
		Assert.Equal("a^2+b^2=c^2", Phone.LaTeX);
	}

	[Fact]
	public void J10_SubscriptionHoldsUnpaidUsersToTwentySymbolsUntilPaid()
	{
		Phone.Do("tap Go to pro*");
		Assert.Equal("Terms of paid subscription", Dialog);
		// Without ApproveNextPurchase, this purchase does not go through, so the user stays free.
		Phone.Do("answer Go to pro*");
		Phone.Settle(1000);
		Assert.Equal("Go to pro*", UiLoop.Run(() => Phone.Editor.IsProUser));
		Phone.Do("type 123456789012345678901");
		// Of the 21 typed digits, the 21st is refused at the 20-symbol limit and raises the limit
		// dialog.
		Assert.Equal("12345678901234567890", Phone.LaTeX);
		Assert.Equal("Free limit exceeded", Dialog);
		Phone.Do("answer Close");
		StandInStore.ApproveNextPurchase();
		Phone.Do("tap Go to pro*");
		Phone.Do("answer Go to pro*");
		Phone.Settle(1000);
		Assert.Equal("Pro user", UiLoop.Run(() => Phone.Editor.IsProUser));
		// After the purchase the second toolbar item, "Go to pro*", is disabled, and a 21st digit
		// is accepted.
		Assert.False(UiLoop.Run(() => Phone.TopPage.ToolbarItems[1].IsEnabled));
		Phone.Do("type 1");
		Assert.Equal("123456789012345678901", Phone.LaTeX);
	}

	[Fact]
	public void J11_AiSuggestsToolbarButtonsForTypedWords()
	{
		Phone.Do("enter AIEntry insert square root");
		// The 500 ms settle gives the AI entry time to offer the SquareRoot button for the typed
		// words.
		Phone.Settle(500);
		Phone.Do("tap SquareRoot");
		Assert.Equal(@"\sqrt{\square }", Phone.LaTeX);
		Phone.Do("tap ?");
		Assert.Equal("AI Demo (alpha version)", Dialog);
	}

	[Fact]
	public void J12_VoiceAppendsRecognisedWordsToTheAiEntry()
	{
		Phone.Do("tap Mic");
		Phone.Do("say fraction");
		// The second Mic tap stops listening, so later heard words are refused, and the AI entry
		// keeps only " fraction" appended.
		Phone.Do("tap Mic");
		Assert.False(SpeechToText.Hear("power"));
		Assert.EndsWith(" fraction", UiLoop.Run(() => Caldarix.Device.Phone.Find<Entry>(Phone.Editor).Single(e => e.StyleId == "AIEntry").Text));
	}

	[Fact]
	public void J13_DeepLinkMovesTheAppToTheBackground()
	{
		var before = StandInDevice.MoveTaskToBackCount;
		// A link the app handles moves its task to the back once. That leaves it in the
		// background, and "home" ends the test with the app in the background as well.
		Phone.Do("link https://deeplink.example/open?data=10");
		Phone.Settle(300);
		Assert.Equal(before + 1, StandInDevice.MoveTaskToBackCount);
		Assert.True(StandInDevice.InBackground);
		Phone.Do("home");
	}

	[Fact]
	public void J14_GoingToTheBackgroundUnfocusesTheHiddenEditor()
	{
		// A tap on the canvas focuses the hidden Entry that takes the soft keyboard's input.
		Phone.Do("down 20 25");
		Phone.Do("up 20 25");
		Assert.True(UiLoop.Run(() => Phone.EditorView.Entry.IsFocused));
		Phone.Do("sleep");
		// Going to sleep clears the Entry's focus, and losing focus hides the keyboard. "resume"
		// brings the app back for the next test.
		Assert.False(UiLoop.Run(() => Phone.EditorView.Entry.IsFocused));
		Assert.False(StandInDevice.KeyboardShown);
		Phone.Do("resume");
	}
}
