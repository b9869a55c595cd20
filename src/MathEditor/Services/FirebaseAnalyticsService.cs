/*
 * Sends events to Firebase Analytics for the current MAUI activity, copying each string parameter
 * into an Android Bundle.
 */
using Android.OS;
using Firebase.Analytics;
using Caldarix.MathEditor.Contracts;

namespace Caldarix.MathEditor.Services;

public class FirebaseAnalyticsService : IFirebaseAnalyticsService
{
    /// <summary>
    /// Screen-tracking shortcut: every "ViewModel" is removed from the value, so
    /// "LibraryPageViewModel" is logged as screen_name "LibraryPage".
    /// </summary>
    public void Log(string value, string eventName = "screen_view", string paramName = "screen_name")
    {
        this.Log(eventName, new Dictionary<string, string>()
        {
            { paramName, value.Replace("ViewModel", "", StringComparison.InvariantCulture) }
        });
    }

    public void Log(string eventName, IDictionary<string, string> parameters)
    {
        var analytics = FirebaseAnalytics.GetInstance(Microsoft.Maui.ApplicationModel.Platform.CurrentActivity);

        // A null map logs the event with no parameters instead of an empty bundle.
        if (parameters is null)
        {
            analytics.LogEvent(eventName, null);
        }
        else
        {
            var pars = new Bundle();

            foreach (var kvp in parameters)
            {
                pars.PutString(kvp.Key, kvp.Value);
            }

            analytics.LogEvent(eventName, pars);
        }
    }
}
