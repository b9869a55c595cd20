/*
 * Analytics logging contract: one value under event and parameter names defaulting to
 * screen_view/screen_name, or a parameter dictionary.
 */
namespace Caldarix.MathEditor.Contracts
{
    public interface IFirebaseAnalyticsService
    {
        void Log(string value, string eventName = "screen_view", string paramName = "screen_name");
        void Log(string eventName, IDictionary<string, string> parameters);
    }
}
