// Stands in for MAUI's Android layer: MauiApplication, MauiAppCompatActivity, the Android lifecycle builder
// (AddAndroid/OnCreate) and Platform.CurrentActivity.
using Android.App;
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.LifecycleEvents;

namespace Microsoft.Maui
{
	public abstract class MauiApplication : Android.App.Application, IPlatformApplication
	{
		protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) { }

		public static MauiApplication Current { get; private set; }
		public IServiceProvider Services { get; protected set; }
		public IApplication Application { get; protected set; }

		protected abstract MauiApp CreateMauiApp();

		/// <summary>Process start: builds the MauiApp and resolves the IApplication from its services.</summary>
		public override void OnCreate()
		{
			Current = this;
			IPlatformApplication.Current = this;
			Services = CreateMauiApp().Services;
			// Unlike MAUI's MauiApplication, no application-level lifecycle events
			// (OnApplicationCreating, OnApplicationCreate) are raised around building the app.
			Application = Services.GetRequiredService<IApplication>();
			base.OnCreate();
		}
	}

	/// <summary>
	/// OnCreate runs the lifecycle "OnCreate" delegates (as MAUI's activity callbacks do), then asks the application for
	/// its window; the activity's lifecycle drives the window's (Created, Activated, Deactivated, Stopped, Resumed).
	/// </summary>
	public class MauiAppCompatActivity : Activity
	{
		public IWindow MauiWindow { get; private set; }
		public IMauiContext MauiContext { get; private set; }

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			var app = MauiApplication.Current;
			var events = app.Services.GetService<ILifecycleEventService>();
			foreach (var del in events?.GetEventDelegates<AndroidLifecycle.OnCreate>(nameof(AndroidLifecycle.OnCreate)) ?? [])
				del(this, savedInstanceState);
			MauiContext = new MauiContext(app.Services.CreateScope().ServiceProvider);
			MauiWindow = app.Application.CreateWindow(new ActivationState(MauiContext));
		}

		protected override void OnPostCreate(Bundle savedInstanceState) => MauiWindow?.Created();
		/// <summary>
		/// Only the window is told of these changes here; MAUI's activity also runs the registered
		/// lifecycle delegates for resume, pause, stop and restart.
		/// </summary>
		protected override void OnResume() => MauiWindow?.Activated();
		protected override void OnPause() => MauiWindow?.Deactivated();
		protected override void OnStop() => MauiWindow?.Stopped();
		protected override void OnRestart() => MauiWindow?.Resumed();
	}
}

namespace Microsoft.Maui.LifecycleEvents
{
	public interface IAndroidLifecycleBuilder : ILifecycleBuilder { }

	public static class AndroidLifecycle
	{
		public delegate void OnCreate(Activity activity, Bundle savedInstanceState);
	}

	public static class AndroidLifecycleExtensions
	{
		public static ILifecycleBuilder AddAndroid(this ILifecycleBuilder builder, Action<IAndroidLifecycleBuilder> configureDelegate)
		{
			configureDelegate?.Invoke(new AndroidBuilder(builder));
			return builder;
		}

		sealed class AndroidBuilder(ILifecycleBuilder builder) : IAndroidLifecycleBuilder
		{
			public void AddEvent<TDelegate>(string eventName, TDelegate action) where TDelegate : Delegate => builder.AddEvent(eventName, action);
		}
	}

	public static class AndroidLifecycleBuilderExtensions
	{
		public static IAndroidLifecycleBuilder OnCreate(this IAndroidLifecycleBuilder lifecycle, AndroidLifecycle.OnCreate del)
		{
			lifecycle.AddEvent(nameof(AndroidLifecycle.OnCreate), del);
			return lifecycle;
		}
	}
}

namespace Microsoft.Maui.ApplicationModel
{
	public static class PlatformActivity
	{
		extension(Platform)
		{
			/// <summary>The activity created or resumed last.</summary>
			public static Activity CurrentActivity => Activity.Current;
		}
	}
}
