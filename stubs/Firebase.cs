// Stands in for Xamarin.Firebase (FirebaseApp.InitializeApp, FirebaseAnalytics.LogEvent): logged events are recorded on the device.
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using Caldarix.Stubs;

namespace Firebase
{
	public class FirebaseApp : Java.Lang.Object
	{
		static FirebaseApp instance;
		public static FirebaseApp InitializeApp(Context context) => instance ??= new FirebaseApp();
	}
}

namespace Firebase.Analytics
{
	public class FirebaseAnalytics : Java.Lang.Object
	{
		static readonly FirebaseAnalytics instance = new();
		public static FirebaseAnalytics GetInstance(Context context) => instance;

		/// <summary>Firebase drops events whose names break its rules (letters, digits, _; 40 chars; reserved prefixes).</summary>
		public void LogEvent(string name, Bundle parameters)
		{
			if (name is null || !Regex.IsMatch(name, "^[A-Za-z][A-Za-z0-9_]{0,39}$") || Regex.IsMatch(name, "^(firebase_|google_|ga_)"))
				return;
			StandInDevice.Record(StandInDevice.analytics, (name, parameters is null ? new Bundle() : new Bundle(parameters)));
		}
	}
}
