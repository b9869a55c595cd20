using System;
using System.Threading.Tasks;
using Android;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using Caldarix.MAUI.Controls;
using Microsoft.Maui.Controls;
using Firebase;
using Plugin.InAppBilling;

namespace Caldarix.MathEditor;

/// <summary>
/// Opens https links to the host deeplink.example; AutoVerify asks Android to verify the app for
/// that host.
/// </summary>
[IntentFilter(new string[] { "android.intent.action.VIEW" },
   AutoVerify = true,
   Categories = new string[] {
                "android.intent.category.DEFAULT",
                "android.intent.category.BROWSABLE" },
   DataScheme = "https",
   DataHost = "deeplink.example")]
[Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density, Exported = true, LaunchMode = LaunchMode.SingleTop)]
public class MainActivity : MauiAppCompatActivity
{
	// SingleTop sends links that arrive while the activity is on top here instead of creating a
	// new activity.
	protected override void OnNewIntent(Android.Content.Intent? intent)
	{
		base.OnNewIntent(intent);
		var url = intent?.Data?.ToString();
		if (url is not null)
		{
			// The link is handled on the main thread after this callback returns, so App code that
			// reacts to it can touch the UI.
			Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() => HandleAppLink(url));

		}
	}

	static void HandleAppLink(string url)
	{
		// RelativeOrAbsolute accepts any parseable string; bad input is dropped without error.
		if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri result))
		{
			// Dispatch the URL to the .NET runtime
			Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(result);
		}
	}

	public void OnConnectionSuspended(int cause)
	{
		// handle connection suspended
		System.Console.WriteLine("Connection Suspended: {0}", cause);
	}
}
