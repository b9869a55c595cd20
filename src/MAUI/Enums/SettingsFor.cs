/*
 * Identifies which feature a settings check applies to: integrals or sums.
 */
namespace Caldarix.MAUI.Enums
{
    public enum SettingsFor
    {
        Integrals,
        Sums
    }
}
