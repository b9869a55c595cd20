using Microsoft.Extensions.Configuration;
using Caldarix.MAUI;
using Caldarix.MAUI.Controls;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Controls.Handlers;
using Caldarix.MathEditor.Effects;
using Caldarix.MathEditor.Services;
using System.Threading.Tasks;
using Firebase;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Controls.Hosting;
using Android.App;
using Android.OS;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Media;
using SkiaSharp.Views.Maui.Controls.Hosting;

namespace Caldarix.MathEditor;

public static class MauiProgram
{
	/// <summary>
	/// Same link dispatch as in MainActivity, used for the link that launched the activity.
	/// </summary>
	private static void HandleAppLink(string url)
	{
		if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out Uri result))
		{
			// Dispatch the URL to the .NET runtime
			Microsoft.Maui.Controls.Application.Current?.SendOnAppLinkRequestReceived(result);
		}
	}

	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder()
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.UseSkiaSharp()
			.ConfigureFonts(delegate (IFontCollection fonts)
			{
				fonts.AddFont("MyCustomFont.ttf", "MyCustomFont");
				fonts.AddFont("LatinModernMath-Regular.ttf", "LatinModernMath");
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			})
			.ConfigureLifecycleEvents(delegate (ILifecycleBuilder events)
			{
				events.AddAndroid(delegate (IAndroidLifecycleBuilder android)
				{
					// A link that started the app comes in through the launch intent, while later
					// links go to OnNewIntent; both paths must dispatch.
					android.OnCreate(delegate (Activity activity, Bundle? bundle)
					{
						string? action = activity.Intent?.Action;
						var url = activity.Intent?.Data?.ToString();
						// Only VIEW intents carry links; a normal launcher start has no data and
						// is skipped.
						if (action == "android.intent.action.VIEW" && url is not null)
						{
							Microsoft.Maui.Controls.Application.Current?.Dispatcher.Dispatch(() => HandleAppLink(url));
						}
						// Firebase is set up on every activity creation, after the link dispatch
						// has been queued.
						Firebase.FirebaseApp.InitializeApp(activity);
					});
				});
			})
			.ConfigureMauiHandlers(delegate (IMauiHandlersCollection handlers)
			{
#if !ANDROID_STANDIN
				handlers.AddHandler(typeof(CustomEditor), typeof(CustomEditorHandler));
				handlers.AddHandler<CustomButton, CustomButtonHandler>();
				// CustomScrollView needs this handler so its IsScrollEnabled reaches the native
				// view.
				handlers.AddHandler<CustomScrollView, CustomScrollHandler>();
#endif
				handlers.AddHandler<EditorPage, KeyboardViewHandler>();
			})
			.ConfigureEffects(delegate (IEffectsBuilder effects)
			{
#if !ANDROID_STANDIN
				effects.Add<TouchEffect, TouchPlatformEffect>();
#endif
			});
		builder.Services.RegisterServices().RegisterViewModels();
		return builder.Build();
	}
}
