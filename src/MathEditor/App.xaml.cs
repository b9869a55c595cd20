/*
 * Application root that reads the math font into the renderer once at construction, puts a new
 * editor page inside a navigation page for each activated window, and raises events that other
 * code subscribes to. Sleep is forwarded through OnSleeped, and an app link whose data query value
 * is "10" moves the Android task to the back.
 */
using Microsoft.Maui.Graphics.Platform;
using Caldarix.Core.Rendering.Font;
using Caldarix.MAUI.Enums;
using System;
using System.IO;
using Caldarix.MAUI;
using SkiaSharp;
using Microsoft.Extensions.DependencyInjection;
using Application = Microsoft.Maui.Controls.Application;
using CommunityToolkit.Maui.Media;
using System.Web;
using System.Runtime.CompilerServices;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using Microsoft.Maui.Controls.Xaml;

namespace Caldarix.MathEditor;

public partial class App : Application
{
	private WebView _webBrowserPage;

	private EditorPage _editorPage;

	private NavigationPage _navigationPage;

	private bool _isFontsLoaded;

	private readonly IServiceProvider _serviceProvider;

	private int index = -1;

	public event Action OnResumed;

	public event Action OnSleeped;

	public event Action<byte[], ImageType, ActionType> SnapshotCaptured;

	public event Action<string> LatexCopied;

	public event Action<string> SeeResultsClicked;

	public event Action<string> CaldarixSaved;

	public event Action CheckPermission;

	public App(IServiceProvider serviceProvider)
	{
		this.InitializeComponent();
		_serviceProvider = serviceProvider;
		LoadMathFont("LatinModernMath-Regular.ttf");
	}

	private void LoadMathFont(string filename)
	{
		try
		{
			// Once the font bytes reach Fonts.LoadFonts, later calls return here without reading
			// the file again.
			if (_isFontsLoaded)
			{
				return;
			}
			using Stream stream = FileSystem.Current.OpenAppPackageFileAsync("LatinModernMath-Regular.ttf").Result;
			using MemoryStream memoryStream = new MemoryStream();
			// The package stream is copied into memory so the whole font is passed on as one byte
			// array.
			stream.CopyTo(memoryStream);
			Fonts.LoadFonts(memoryStream.ToArray(), null);
			_isFontsLoaded = true;
		}
		catch (Exception)
		{
			throw;
		}
	}

	protected override Window CreateWindow(IActivationState? activationState)
	{
		// Without activation state, the base implementation builds the window and no editor page
		// is created.
		if (activationState != null)
		{
			_editorPage = new EditorPage(_serviceProvider);
			_navigationPage = new NavigationPage(_editorPage);
			base.MainPage = _navigationPage;
			return new Window(_navigationPage);
		}
		return base.CreateWindow(activationState);
	}

	protected override void OnResume()
	{
		base.OnResume();
	}

	protected override void OnSleep()
	{
		base.OnSleep();
		OnSleeped?.Invoke();
	}

	protected override void OnStart()
	{
		base.OnStart();
	}

	protected override async void OnAppLinkRequestReceived(Uri uri)
	{
		base.OnAppLinkRequestReceived(uri);
		// Only a query such as ?data=10 calls Exit; any other link is ignored.
		if (HttpUtility.ParseQueryString(uri.Query)["data"] == "10")
		{
			Exit();
		}
	}

	public void Exit()
	{
		// With nonRoot true, the task moves to the back even if this activity is not its root; the
		// process keeps running.
		global::Microsoft.Maui.ApplicationModel.Platform.CurrentActivity.MoveTaskToBack(nonRoot: true);
	}
}
