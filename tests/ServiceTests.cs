using Caldarix.Core.Editor;
using Caldarix.MAUI.Enums;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Services;
using Xunit;

namespace Caldarix.Tests;

/// <summary>The table services against the table server, with the device's settings (the fixture installs them).</summary>
[Collection("App")]
public class ServiceTests
{
	public ServiceTests(AppFixture app) { }

	// A phone id of the test's own, so the app's counts and hints on the stand-in phone stay untouched.
	sealed class Phone(string id) : IDeviceInfoService
	{
		public string GetDeviceID() => id;
	}

	static Phone NewPhone() => new(Guid.NewGuid().ToString("N"));

	[Fact]
	public async Task FreeCounterAllowsTwoUsesOfEachActionADay()
	{
		var phone = NewPhone();
		var counter = new NotProCountService(phone);
		Assert.True(await counter.InitializeAsync());
		var refused = new List<bool>();
		for (int i = 0; i < 4; i++)
			refused.Add(await counter.IsLimitExceededAsync(MenuItemsActionType.SharePng));
		Assert.Equal([false, false, true, true], refused);
		Assert.False(await counter.IsLimitExceededAsync(MenuItemsActionType.ShareJpg));

		// The count lives in the table: a new service on the same phone goes on from it; another phone starts afresh.
		var again = new NotProCountService(phone);
		await again.InitializeAsync();
		Assert.False(await again.IsLimitExceededAsync(MenuItemsActionType.ShareJpg));
		Assert.True(await again.IsLimitExceededAsync(MenuItemsActionType.ShareJpg));
		var other = new NotProCountService(NewPhone());
		await other.InitializeAsync();
		Assert.False(await other.IsLimitExceededAsync(MenuItemsActionType.SharePng));

		// Without its table (not initialised) the service refuses.
		Assert.True(await new NotProCountService(phone).IsLimitExceededAsync(MenuItemsActionType.WolframAlpha));
	}

	[Fact]
	public async Task HintIsShownOncePerDevice()
	{
		var phone = NewPhone();
		var settings = new SettingsService(phone);
		Assert.True(await settings.InitializeAsync());
		Assert.False(await settings.IsSettingsSavedAsync(SettingsFor.Integrals));
		Assert.True(await settings.IsSettingsSavedAsync(SettingsFor.Integrals));
		Assert.False(await settings.IsSettingsSavedAsync(SettingsFor.Sums));

		var again = new SettingsService(phone);
		await again.InitializeAsync();
		Assert.True(await again.IsSettingsSavedAsync(SettingsFor.Integrals));
		var other = new SettingsService(NewPhone());
		await other.InitializeAsync();
		Assert.False(await other.IsSettingsSavedAsync(SettingsFor.Integrals));
	}
}
