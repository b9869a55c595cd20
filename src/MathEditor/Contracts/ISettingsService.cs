/*
 * Async contract that initializes and reports whether integral or sum settings are saved.
 */
using Caldarix.MAUI.Enums;

namespace Caldarix.MathEditor.Contracts
{
    public interface ISettingsService
    {
        Task<bool> InitializeAsync();
        Task<bool> IsSettingsSavedAsync(SettingsFor actionType);
    }
}
