// Stands in for the phone itself: its storage (the device data folder), display, SDK level, clipboard, permission
// grants and what an observer sees (started activities, gallery files, analytics events, keyboard, background).
using System.Reflection;
using System.Security.Cryptography;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Storage;

namespace Caldarix.Stubs;

public static class StandInDevice
{
	public const string PackageName = "com.companyname.caldarix", FileProviderAuthority = PackageName + ".provider";

	static readonly object gate = new();
	internal static readonly List<Intent> started = [];
	internal static readonly List<string> gallery = [];
	internal static readonly List<(string Name, Bundle Parameters)> analytics = [];
	static readonly List<string> permissionRequests = [];
	static readonly HashSet<string> granted = [];
	internal static int movedToBack;
	static StandInDisplay displayService;
	static DisplayInfo display = new(1080, 2400, 2.75, DisplayOrientation.Portrait, DisplayRotation.Rotation0, 60);

	public static string DataFolder { get; private set; }
	public static string AppPackageFolder { get; private set; }
	/// <summary>What Build.VERSION.SdkInt reports.</summary>
	public static int SdkLevel { get; set; } = 34;
	/// <summary>The screen in pixels and density (DeviceDisplay.MainDisplayInfo).</summary>
	public static DisplayInfo Display
	{
		get => display;
		set { display = value; displayService?.Changed(); }
	}

	public static ClipboardManager Clipboard { get; } = new();
	public static IReadOnlyList<Intent> StartedActivities { get { lock (gate) return [.. started]; } }
	public static IReadOnlyList<string> GalleryFiles { get { lock (gate) return [.. gallery]; } }
	public static IReadOnlyList<(string Name, Bundle Parameters)> AnalyticsEvents { get { lock (gate) return [.. analytics]; } }
	public static IReadOnlyList<string> PermissionRequests { get { lock (gate) return [.. permissionRequests]; } }
	/// <summary>Raised (on the recording thread) with each started Intent, gallery file path or analytics event.</summary>
	public static event Action<object> Recorded;
	public static int MoveTaskToBackCount => movedToBack;
	public static bool InBackground => Activity.Current is null or { IsStopped: true };
	public static bool KeyboardShown { get; private set; }
	public static ITextInput KeyboardTarget { get; private set; }

	/// <summary>Makes this machine the phone: storage under deviceDataFolder, app package files from appPackageFolder,
	/// the UI loop as MAUI's dispatcher and main thread, and the Essentials above.</summary>
	public static void Install(string deviceDataFolder, string appPackageFolder)
	{
		DataFolder = Path.GetFullPath(deviceDataFolder);
		AppPackageFolder = Path.GetFullPath(appPackageFolder);
		Directory.CreateDirectory(DataFolder);
		DispatcherProvider.SetCurrent(new UiLoop.Provider());
		SetInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => UiLoop.IsOnLoop), (Action<Action>)UiLoop.Post);
		SetInternal(typeof(DeviceInfo), "SetCurrent", new StandInDeviceInfo());
		SetInternal(typeof(DeviceDisplay), "SetCurrent", displayService = new StandInDisplay());
		SetInternal(typeof(FileSystem), "SetCurrent", new StandInFileSystem());
		SetInternal(typeof(Preferences), "SetDefault", new StandInPreferences());
		SetInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard), "SetDefault", new StandInClipboard());
	}

	static void SetInternal(Type type, string method, params object[] arguments) =>
		type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, arguments);

	/// <summary>
	/// What the OS does for an intent, on the UI loop: starts the app process if needed (application constructor, then
	/// OnCreate), then either brings the running task back (launcher intent), hands the intent to a singleTop activity
	/// of the matching type (OnNewIntent), or creates the activity that the intent resolves to.
	/// </summary>
	public static Activity Launch(Type applicationType, Intent intent) => UiLoop.Run(() =>
	{
		if (Microsoft.Maui.MauiApplication.Current is null)
			((Android.App.Application)Activator.CreateInstance(applicationType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer)).OnCreate();
		var type = ResolveActivity(intent, applicationType.Assembly) ?? throw new InvalidOperationException("No activity found to handle " + intent);
		var current = Activity.Current;
		if (current?.GetType() == type && intent.Action == Intent.ActionMain)
			current.PerformRestart();
		else if (current?.GetType() == type && type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode == LaunchMode.SingleTop)
			current.PerformNewIntent(intent);
		else
		{
			current = (Activity)Activator.CreateInstance(type);
			current.Intent = intent;
			current.PerformCreate(null);
		}
		return current;
	});

	/// <summary>The app's activity for an intent: the MainLauncher for MAIN, else one whose IntentFilter matches action, scheme and host.</summary>
	public static Type ResolveActivity(Intent intent, Assembly app)
	{
		var uri = intent.Data is null ? null : new Uri(intent.Data.ToString());
		return app.GetTypes().Where(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract).FirstOrDefault(t =>
			intent.Action == Intent.ActionMain
				? t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true
				: t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action)
					&& (f.DataScheme is null || f.DataScheme == uri?.Scheme)
					&& (f.DataHost is null || string.Equals(f.DataHost, uri?.Host, StringComparison.OrdinalIgnoreCase))));
	}

	internal static void Record<T>(List<T> list, T item)
	{
		lock (gate) list.Add(item);
		Recorded?.Invoke(item);
	}

	internal static bool IsGranted(string permission) { lock (gate) return granted.Contains(permission); }

	internal static void Grant(string[] permissions)
	{
		lock (gate) { permissionRequests.AddRange(permissions); granted.UnionWith(permissions); }
	}

	// The soft keyboard comes up for a focused input; focus requests on it are applied as its platform view would.
	internal static void ShowKeyboard(ITextInput target)
	{
		KeyboardTarget = target;
		KeyboardShown = true;
		if (target is not VisualElement view) return;
		view.FocusChangeRequested -= ApplyFocus;
		view.FocusChangeRequested += ApplyFocus;
		view.Unfocused -= KeyboardTargetUnfocused;
		view.Unfocused += KeyboardTargetUnfocused;
		if (!view.IsFocused && !view.Focus())
			((IView)view).IsFocused = true;
	}

	static void ApplyFocus(object sender, VisualElement.FocusRequestArgs e)
	{
		((IView)sender).IsFocused = e.Focus;
		e.Result = true;
	}

	static void KeyboardTargetUnfocused(object sender, FocusEventArgs e) => KeyboardShown = false;

	internal static string AndroidId()
	{
		var file = Path.Combine(DataFolder, "android_id");
		lock (gate)
		{
			if (!File.Exists(file))
				File.WriteAllText(file, Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)));
			return File.ReadAllText(file).Trim();
		}
	}

	static string Folder(params string[] parts)
	{
		var dir = Path.Combine([DataFolder ?? throw new InvalidOperationException("StandInDevice.Install was not called."), .. parts]);
		Directory.CreateDirectory(dir);
		return dir;
	}

	// Internal storage: data/files, data/cache. Shared storage: storage/ (Download, DCIM, Android/data/<package>/...).
	internal static string AppDir(string name) => Folder("data", name);
	internal static string StorageDir(params string[] parts) => Folder(["storage", .. parts]);
	internal static string ExternalAppDir(params string[] parts) => Folder(["storage", "Android", "data", PackageName, .. parts]);
}
