// Stands in for Android.App (Application, Activity and the manifest attributes), Android.OS (Build, Environment),
// Android.Provider (Settings.Secure, MediaStore) and Android.Graphics (BitmapFactory, Bitmap.Compress on SkiaSharp).
using Caldarix.Stubs;
using SkiaSharp;

namespace Android.App
{
	using Android.Content;
	using Android.OS;

	public class Application : Context
	{
		static Context context;
		public Application() => context = this;
		protected Application(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer) => context = this;
		/// <summary>The application context (a plain device context until the app object exists).</summary>
		public static Context Context => context ??= new Context();
		public virtual void OnCreate() { }
	}

	/// <summary>An activity; the Perform* methods are the OS side of its lifecycle, called by the device on the UI loop.</summary>
	public class Activity : Context
	{
		internal static Activity Current;
		public Intent Intent { get; set; }
		public bool IsStopped { get; private set; }

		/// <summary>Sends the task to the background: the OS then pauses and stops the activity.</summary>
		public bool MoveTaskToBack(bool nonRoot)
		{
			Interlocked.Increment(ref StandInDevice.movedToBack);
			UiLoop.Post(PerformStop);
			return true;
		}

		public void PerformCreate(Bundle savedInstanceState)
		{
			Current = this;
			OnCreate(savedInstanceState);
			OnPostCreate(savedInstanceState);
			OnResume();
		}

		public void PerformStop()
		{
			if (IsStopped) return;
			OnPause();
			OnStop();
			IsStopped = true;
		}

		public void PerformRestart()
		{
			if (!IsStopped) return;
			IsStopped = false;
			Current = this;
			OnRestart();
			OnResume();
		}

		// A singleTop activity on top gets the new intent between pause and resume.
		public void PerformNewIntent(Intent intent)
		{
			if (IsStopped) { IsStopped = false; Current = this; OnRestart(); } else OnPause();
			OnNewIntent(intent);
			OnResume();
		}

		protected virtual void OnCreate(Bundle savedInstanceState) { }
		protected virtual void OnPostCreate(Bundle savedInstanceState) { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnRestart() { }
		protected virtual void OnNewIntent(Intent intent) { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute { }

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Theme { get; set; }
		public bool MainLauncher { get; set; }
		public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
		public bool Exported { get; set; }
		public Content.PM.LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute(string[] actions) : Attribute
	{
		public string[] Actions { get; } = actions;
		public bool AutoVerify { get; set; }
		public string[] Categories { get; set; }
		public string DataScheme { get; set; }
		public string DataHost { get; set; }
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes { P = 28, Q = 29, R = 30, S = 31, SV2 = 32, Tiramisu = 33, UpsideDownCake = 34, VanillaIceCream = 35 }

	public static class Build
	{
		public static class VERSION
		{
			/// <summary>The device's configured SDK level (StandInDevice.SdkLevel).</summary>
			public static BuildVersionCodes SdkInt => (BuildVersionCodes)StandInDevice.SdkLevel;
		}
	}

	public static class Environment
	{
		public const string DirectoryDownloads = "Download", DirectoryDcim = "DCIM";
		public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new(Path.Combine(StandInDevice.StorageDir(), type));
	}
}

namespace Android.Provider
{
	public static class Settings
	{
		public static class Secure
		{
			public const string AndroidId = "android_id";
			/// <summary>android_id is the device's own id, made once and kept in the device data folder.</summary>
			public static string GetString(Content.ContentResolver resolver, string name) => name == AndroidId ? StandInDevice.AndroidId() : null;
		}
	}

	public static class MediaStore
	{
		public static class IMediaColumns
		{
			public const string DisplayName = "_display_name", MimeType = "mime_type", RelativePath = "relative_path";
		}

		public static class Images
		{
			public static class Media
			{
				public static Net.Uri ExternalContentUri { get; } = Net.Uri.Parse("content://media/external/images/media");
			}
		}
	}
}

namespace Android.Graphics
{
	public class Bitmap : Java.Lang.Object
	{
		readonly SKBitmap bitmap;
		internal Bitmap(SKBitmap bitmap) => this.bitmap = bitmap;

		public bool Compress(CompressFormat format, int quality, Stream stream)
		{
			using var image = SKImage.FromBitmap(bitmap);
			using var data = image.Encode(format.Format, quality);
			if (data is null) return false;
			data.SaveTo(stream);
			return true;
		}

		public sealed class CompressFormat
		{
			public static readonly CompressFormat Png = new(SKEncodedImageFormat.Png), Jpeg = new(SKEncodedImageFormat.Jpeg), Webp = new(SKEncodedImageFormat.Webp);
			internal readonly SKEncodedImageFormat Format;
			CompressFormat(SKEncodedImageFormat format) => Format = format;
		}
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the bytes are no image, as on Android.</summary>
		public static Bitmap DecodeByteArray(byte[] data, int offset, int length) =>
			SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length)) is { } b ? new Bitmap(b) : null;
	}
}
