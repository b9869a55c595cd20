/*
 * Android application entry point that registers a single SubscriptionService, pointed at the
 * public Downloads folder, with DependencyService before MauiProgram builds the app.
 */
using System;
using Android.App;
using Android.Runtime;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Services;
using Microsoft.Maui.Controls;

namespace Caldarix.MathEditor;

[Application]
public class MainApplication : MauiApplication
{
	public MainApplication(IntPtr handle, JniHandleOwnership ownership)
		: base(handle, ownership)
	{
		DependencyService.RegisterSingleton<ISubscriptionService>(new SubscriptionService
		{
			DownloadsDirectory = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads).AbsolutePath
		});
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
