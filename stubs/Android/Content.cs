// Stands in for Android.Content (context, intents, clipboard, content resolver), Android.Net.Uri, Android.OS.Bundle,
// Android.Content.PM, Android.Manifest and AndroidX.Core (FileProvider, ContextCompat, ActivityCompat).
using Caldarix.Stubs;

namespace Android.Content
{
	public class Context : Java.Lang.Object
	{
		public const string ClipboardService = "clipboard";
		public Context() { }
		protected Context(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer) { }
		public ContentResolver ContentResolver => ContentResolver.Instance;
		/// <summary>
		/// Only the clipboard name is known in this stub, and every other service name gives null,
		/// unlike Android, which returns its other system services too.
		/// </summary>
		public Java.Lang.Object GetSystemService(string name) => name == ClipboardService ? StandInDevice.Clipboard : null;
		/// <summary>
		/// Always one directory here, while Android returns one entry per shared storage volume.
		/// </summary>
		public Java.IO.File[] GetExternalCacheDirs() => [new Java.IO.File(StandInDevice.ExternalAppDir("cache"))];
		public Java.IO.File GetExternalFilesDir(string type) => new(StandInDevice.ExternalAppDir("files", type ?? ""));

		public void StartActivity(Intent intent)
		{
			if (this is not App.Activity && !intent.Flags.HasFlag(ActivityFlags.NewTask))
				throw new InvalidOperationException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
			StandInDevice.Record(StandInDevice.started, intent);
		}
	}

	[Flags]
	public enum ActivityFlags { GrantReadUriPermission = 0x1, NewTask = 0x10000000 }

	public class Intent : Java.Lang.Object
	{
		public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW",
			ActionSend = "android.intent.action.SEND", ActionChooser = "android.intent.action.CHOOSER",
			ExtraStream = "android.intent.extra.STREAM", ExtraIntent = "android.intent.extra.INTENT", ExtraTitle = "android.intent.extra.TITLE";

		public Intent(string action) => Action = action;
		public Intent(string action, Net.Uri uri) : this(action) => Data = uri;
		public string Action { get; set; }
		public Net.Uri Data { get; set; }
		public string Type { get; private set; }
		public ActivityFlags Flags { get; private set; }
		/// <summary>Null until an extra is put, as on Android.</summary>
		public OS.Bundle Extras { get; private set; }

		public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
		// Android's setType clears the data.
		public Intent SetType(string type) { Type = type; Data = null; return this; }
		public Intent PutExtra(string name, Net.Uri value) => Put(name, value);
		Intent Put(string name, object value) { (Extras ??= new()).Put(name, value); return this; }

		public static Intent CreateChooser(Intent target, string title) =>
			new Intent(ActionChooser).Put(ExtraIntent, target).Put(ExtraTitle, title);

		public override string ToString() =>
			$"Intent {{ act={Action}{(Data is null ? "" : " dat=" + Data)}{(Type is null ? "" : " typ=" + Type)}{(Flags == 0 ? "" : $" flg=0x{(int)Flags:x}")}{(Extras is null ? "" : " (has extras)")} }}";
	}

	public class ClipboardManager : Java.Lang.Object
	{
		ClipData clip;
		public event EventHandler PrimaryClipChanged;
		public bool HasPrimaryClip => clip is not null;
		public ClipData PrimaryClip
		{
			get => clip;
			set { clip = value; PrimaryClipChanged?.Invoke(this, EventArgs.Empty); }
		}
	}

	public class ClipDescription : Java.Lang.Object
	{
		readonly string[] mimeTypes;
		public ClipDescription(string label, string[] mimeTypes) { Label = label; this.mimeTypes = mimeTypes; }
		public string Label { get; }
		public int MimeTypeCount => mimeTypes.Length;
		public string GetMimeType(int index) => mimeTypes[index];
	}

	public class ClipData : Java.Lang.Object
	{
		readonly List<Item> items = [];
		public ClipData(ClipDescription description, Item item) { Description = description; items.Add(item); }
		public ClipDescription Description { get; }
		public int ItemCount => items.Count;
		public Item GetItemAt(int index) => items[index];

		public static ClipData NewPlainText(string label, string text) => new(new(label, ["text/plain"]), new Item(text));
		// The MIME type comes from the resolver, as Android does; unknown types give a URI list.
		public static ClipData NewUri(ContentResolver resolver, string label, Net.Uri uri) =>
			new(new(label, [resolver.GetType(uri) ?? "text/uri-list"]), new Item(uri));

		public override string ToString() =>
			$"ClipData {{ {Description.Label} ({string.Join(", ", Enumerable.Range(0, Description.MimeTypeCount).Select(Description.GetMimeType))}): {string.Join("; ", items.Select(i => i.Uri?.ToString() ?? i.Text))} }}";

		public class Item : Java.Lang.Object
		{
			public Item(string text) => Text = text;
			public Item(Net.Uri uri) => Uri = uri;
			public string Text { get; }
			public Net.Uri Uri { get; }
		}
	}

	public class ContentValues : Java.Lang.Object
	{
		readonly Dictionary<string, string> values = [];
		public void Put(string key, string value) => values[key] = value;
		public string GetAsString(string key) => values.GetValueOrDefault(key);
	}

	/// <summary>Resolves content:// URIs of the MediaStore and of the app's FileProvider to files on the device.</summary>
	public class ContentResolver : Java.Lang.Object
	{
		internal static readonly ContentResolver Instance = new();
		readonly Dictionary<long, string> media = [];
		long nextId = 1000;
		ContentResolver() { }

		public Net.Uri Insert(Net.Uri url, ContentValues values)
		{
			var images = Provider.MediaStore.Images.Media.ExternalContentUri.ToString();
			// Only the MediaStore images URI is accepted in this stub, while Android hands other
			// content URIs to their own providers instead of throwing.
			if (url.ToString() != images)
				throw new ArgumentException("Unknown URL " + url);
			var relative = (values.GetAsString(Provider.MediaStore.IMediaColumns.RelativePath) ?? "Pictures").Trim('/');
			var top = relative.Split('/')[0];
			if (top is not ("DCIM" or "Pictures"))
				throw new ArgumentException($"Primary directory {top} not allowed for {url}; allowed directories are [DCIM, Pictures]");
			var ext = values.GetAsString(Provider.MediaStore.IMediaColumns.MimeType) switch { "image/png" => ".png", "image/webp" => ".webp", _ => ".jpg" };
			var name = new string((values.GetAsString(Provider.MediaStore.IMediaColumns.DisplayName) ?? $"{DateTime.Now:yyyyMMdd_HHmmss}")
				.Select(c => c is '/' or '\\' or '\0' ? '_' : c).ToArray());
			var stem = Path.GetExtension(name).Equals(ext, StringComparison.OrdinalIgnoreCase) ? Path.GetFileNameWithoutExtension(name) : name;
			var dir = StandInDevice.StorageDir(relative.Split('/'));
			var path = Path.Combine(dir, stem + ext);
			lock (media)
			{
				// MediaStore never overwrites: a taken name gets " (n)".
				for (var n = 1; File.Exists(path); n++)
					path = Path.Combine(dir, $"{stem} ({n}){ext}");
				File.Create(path).Dispose();
				media[++nextId] = path;
				StandInDevice.Record(StandInDevice.gallery, path);
				return Net.Uri.Parse($"{images}/{nextId}");
			}
		}

		public Stream OpenOutputStream(Net.Uri uri) => new FileStream(FileOf(uri), FileMode.Create, FileAccess.Write);
		public Stream OpenInputStream(Net.Uri uri) => File.OpenRead(FileOf(uri));

		public string GetType(Net.Uri uri) => Path.GetExtension(FileOf(uri)).ToLowerInvariant() switch
		{
			".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".txt" => "text/plain", _ => null
		};

		/// <summary>The device file behind a content:// URI (throws FileNotFoundException when no provider has it).</summary>
		public string FileOf(Net.Uri uri)
		{
			var u = new System.Uri(uri.ToString());
			var segments = u.AbsolutePath.Trim('/').Split('/').Select(System.Uri.UnescapeDataString).ToArray();
			if (u.Scheme == "content" && u.Authority == "media" && long.TryParse(segments[^1], out var id))
				lock (media)
					if (media.TryGetValue(id, out var file))
						return file;
			if (u.Scheme == "content" && u.Authority == StandInDevice.FileProviderAuthority)
			{
				var root = AndroidX.Core.Content.FileProvider.Roots().FirstOrDefault(r => r.Name == segments[0]).Dir;
				var path = root is null ? null : Path.GetFullPath(Path.Combine([root, .. segments[1..]]));
				if (path is not null && path.StartsWith(root + Path.DirectorySeparatorChar))
					return path;
			}
			throw new FileNotFoundException("No content provider: " + uri);
		}
	}
}

namespace Android.Content.PM
{
	public enum Permission { Denied = -1, Granted = 0 }

	[Flags]
	public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
}

namespace Android.Net
{
	public class Uri : Java.Lang.Object
	{
		readonly string text;
		Uri(string text) => this.text = text;
		public static Uri Parse(string uriString) => new(uriString);
		public override string ToString() => text;
	}
}

namespace Android.OS
{
	public class Bundle : Java.Lang.Object
	{
		readonly Dictionary<string, object> map = [];
		public Bundle() { }
		public Bundle(Bundle other) => map = new(other.map);
		public void PutString(string key, string value) => map[key] = value;
		internal void Put(string key, object value) => map[key] = value;
		public object Get(string key) => map.GetValueOrDefault(key);
		public string GetString(string key) => Get(key) as string;
		public ICollection<string> KeySet() => map.Keys;
		public override string ToString() => $"Bundle[{{{string.Join(", ", map.Select(p => $"{p.Key}={p.Value}"))}}}]";
	}
}

namespace Android
{
	public static class Manifest
	{
		public static class Permission
		{
			public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE",
				WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE", RecordAudio = "android.permission.RECORD_AUDIO";
		}
	}
}

namespace AndroidX.Core.Content
{
	using Android.Content;
	using Android.Content.PM;

	public static class ContextCompat
	{
		public static Permission CheckSelfPermission(Context context, string permission) =>
			StandInDevice.IsGranted(permission) ? Permission.Granted : Permission.Denied;
	}

	public class FileProvider : Java.Lang.Object
	{
		// The roots of the app's Platforms/Android/Resources/xml/file_paths.xml: name -> device folder.
		internal static (string Name, string Dir)[] Roots() =>
			[("external_cache", StandInDevice.ExternalAppDir("cache")), ("temp", StandInDevice.ExternalAppDir("files", "Temp"))];

		public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
		{
			if (authority != StandInDevice.FileProviderAuthority)
				throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
			var path = file.AbsolutePath;
			var (name, dir) = Roots().Where(r => path.StartsWith(r.Dir + Path.DirectorySeparatorChar)).MaxBy(r => r.Dir.Length);
			if (name is null)
				throw new ArgumentException("Failed to find configured root that contains " + path);
			var rest = path[(dir.Length + 1)..].Split(Path.DirectorySeparatorChar).Select(System.Uri.EscapeDataString);
			return Android.Net.Uri.Parse($"content://{authority}/{name}/{string.Join('/', rest)}");
		}
	}
}

namespace AndroidX.Core.App
{
	/// <summary>
	/// This stub grants every listed permission at once and ignores the activity and requestCode.
	/// Android instead asks the user and reports the outcome to the activity's
	/// OnRequestPermissionsResult.
	/// </summary>
	public static class ActivityCompat
	{
		/// <summary>Records the request; the device's user grants it.</summary>
		public static void RequestPermissions(Android.App.Activity activity, string[] permissions, int requestCode) =>
			StandInDevice.Grant(permissions);
	}
}
