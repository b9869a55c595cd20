/*
 * Checks three helpers against the shared "App" fixture: how MyCommand turns its parameter into
 * the action type before calling its delegates, how ImageUtils finds the box around visible
 * pixels, and how incoming links reach the app through fixture.Phone.
 */
using System.Drawing;
using Caldarix.Core.Editor;
using Caldarix.MathEditor.Commands;
using Caldarix.MathEditor.Utils;
using Caldarix.Stubs;
using SkiaSharp;
using Xunit;

namespace Caldarix.Tests;

[Collection("App")]
public class UtilityTests(AppFixture fixture)
{
	[Fact]
	public void MyCommandParsesItsParameter()
	{
		var ran = new List<MenuItemsActionType>();
		var asked = new List<MenuItemsActionType>();
		// The CanExecute delegate records what it receives and allows everything except ShareJpg,
		// so one command shows both the parsing and the refusal.
		var command = new MyCommand<MenuItemsActionType>(ran.Add, a => { asked.Add(a); return a != MenuItemsActionType.ShareJpg; });
		command.Execute("ShareJpg");
		// A null parameter reaches the delegates as the enum's default value.
		command.Execute(null);
		Assert.Equal([MenuItemsActionType.ShareJpg, default], ran);
		Assert.False(command.CanExecute("ShareJpg"));
		Assert.True(command.CanExecute(null));
		Assert.Equal([MenuItemsActionType.ShareJpg, default], asked);
		Assert.Throws<ArgumentException>(() => command.Execute("Nothing"));

		// Without a canExecute delegate the command is disabled; a type that is no enum is cast, not parsed.
		Assert.False(new MyCommand<MenuItemsActionType>(ran.Add, null).CanExecute("SharePng"));
		var numbers = new List<int>();
		var cast = new MyCommand<int>(numbers.Add, _ => true);
		cast.Execute(5);
		Assert.Equal([5], numbers);
		Assert.Throws<InvalidCastException>(() => cast.Execute("5"));
	}

	[Fact]
	public void BoundingBoxHoldsTheNonTransparentPixels()
	{
		using var bitmap = new SKBitmap(12, 9);
		bitmap.Erase(SKColors.Transparent);
		Assert.Equal(Rectangle.Empty, ImageUtils.GetNonTransparentBoundingBox(bitmap));
		// An alpha of 1 already counts as visible. Expected box: x from 3 to 8 gives width 6, y
		// from 2 to 6 gives height 5.
		bitmap.SetPixel(3, 6, new SKColor(0, 0, 0, 1));
		bitmap.SetPixel(8, 2, SKColors.Red);
		bitmap.SetPixel(5, 4, SKColors.Blue);
		Assert.Equal(new Rectangle(3, 2, 6, 5), ImageUtils.GetNonTransparentBoundingBox(bitmap));
	}

	[Fact]
	public void OnlyLinksWithDataTenMoveTheAppToTheBackground()
	{
		var moved = StandInDevice.MoveTaskToBackCount;
		// Each of these three links must leave MoveTaskToBackCount and InBackground as they were.
		fixture.Phone.Do("link https://deeplink.example/a?data=7");
		fixture.Phone.Do("link https://deeplink.example/a?id=10");
		fixture.Phone.Do("link https://deeplink.example/a");
		Assert.Equal(moved, StandInDevice.MoveTaskToBackCount);
		Assert.False(StandInDevice.InBackground);
	}
}
