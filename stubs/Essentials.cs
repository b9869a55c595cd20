// Stands in for the MAUI Essentials that throw on plain net10.0: DeviceInfo (Android), DeviceDisplay, FileSystem,
// Preferences (the device's settings file) and Clipboard (the device clipboard that ClipboardManager also shows).
using System.Text.Json;
using System.Text.Json.Nodes;
using Android.Content;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace Caldarix.Stubs;

sealed class StandInDeviceInfo : IDeviceInfo
{
	static readonly string[] releases = ["5.0", "5.1", "6.0", "7.0", "7.1", "8.0", "8.1", "9", "10", "11", "12", "12", "13", "14", "15", "16"];
	public string Model => "Console device";
	public string Manufacturer => "Caldarix stand-in";
	public string Name => "Stand-in phone";
	/// <summary>
	/// The release comes from the SDK level rather than from the OS; level 33 gives index 12, "13",
	/// and levels outside the table give its first or last entry.
	/// </summary>
	public string VersionString => releases[Math.Clamp(StandInDevice.SdkLevel - 21, 0, releases.Length - 1)];
	/// <summary>
	/// A one-part release such as "9" becomes "9.0", since Version.Parse needs at least two parts.
	/// </summary>
	public Version Version => Version.Parse(VersionString.Contains('.') ? VersionString : VersionString + ".0");
	public DevicePlatform Platform => DevicePlatform.Android;
	public DeviceIdiom Idiom => DeviceIdiom.Phone;
	public DeviceType DeviceType => DeviceType.Virtual;
}

sealed class StandInDisplay : IDeviceDisplay
{
	/// <summary>
	/// KeepScreenOn is only stored here; on a device it keeps the window awake.
	/// </summary>
	public bool KeepScreenOn { get; set; }
	public DisplayInfo MainDisplayInfo => StandInDevice.Display;
	public event EventHandler<DisplayInfoChangedEventArgs> MainDisplayInfoChanged;
	/// <summary>
	/// The display never changes by itself here; the event is raised only when Changed is called.
	/// </summary>
	internal void Changed() => MainDisplayInfoChanged?.Invoke(this, new DisplayInfoChangedEventArgs(MainDisplayInfo));
}

sealed class StandInFileSystem : IFileSystem
{
	public string CacheDirectory => StandInDevice.AppDir("cache");
	public string AppDataDirectory => StandInDevice.AppDir("files");
	static string PackageFile(string name) => Path.Combine(StandInDevice.AppPackageFolder, name.Replace('\\', '/'));
	public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackageFile(filename)));
	public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackageFile(filename)));
}

/// <summary>Preferences in JSON files of the device data folder: settings.json (or settings.&lt;sharedName&gt;.json).</summary>
sealed class StandInPreferences : IPreferences
{
	static readonly object gate = new();
	static string FileOf(string sharedName) => Path.Combine(StandInDevice.DataFolder, sharedName is null ? "settings.json" : $"settings.{sharedName}.json");

	static JsonObject Load(string sharedName) =>
		File.Exists(FileOf(sharedName)) ? JsonNode.Parse(File.ReadAllText(FileOf(sharedName))) as JsonObject ?? [] : [];

	static void Save(string sharedName, JsonObject values) =>
		File.WriteAllText(FileOf(sharedName), values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));

	public bool ContainsKey(string key, string sharedName) { lock (gate) return Load(sharedName).ContainsKey(key); }
	public void Remove(string key, string sharedName) { lock (gate) { var o = Load(sharedName); if (o.Remove(key)) Save(sharedName, o); } }
	public void Clear(string sharedName) { lock (gate) Save(sharedName, []); }

	// As in MAUI, setting null removes the key.
	public void Set<T>(string key, T value, string sharedName)
	{
		lock (gate)
		{
			var o = Load(sharedName);
			if (value is null) o.Remove(key); else o[key] = JsonSerializer.SerializeToNode(value);
			Save(sharedName, o);
		}
	}

	public T Get<T>(string key, T defaultValue, string sharedName)
	{
		lock (gate)
		{
			if (!Load(sharedName).TryGetPropertyValue(key, out var node) || node is null) return defaultValue;
			try { return node.Deserialize<T>(); }
			catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException) { return defaultValue; }
		}
	}
}

/// <summary>MAUI's Android clipboard: plain-text clips on the ClipboardManager.</summary>
sealed class StandInClipboard : IClipboard
{
	public StandInClipboard() => StandInDevice.Clipboard.PrimaryClipChanged += (s, e) => ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
	static string Text => StandInDevice.Clipboard.PrimaryClip is { ItemCount: > 0 } clip ? clip.GetItemAt(0).Text : null;
	public bool HasText => !string.IsNullOrEmpty(Text);
	public Task<string> GetTextAsync() => Task.FromResult(Text);
	public Task SetTextAsync(string text)
	{
		StandInDevice.Clipboard.PrimaryClip = ClipData.NewPlainText("Text", text ?? "");
		return Task.CompletedTask;
	}
	public event EventHandler<EventArgs> ClipboardContentChanged;
}
