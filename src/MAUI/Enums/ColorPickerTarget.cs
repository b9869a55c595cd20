/*
 * Selects whether a color picker edits the foreground or background color.
 */
namespace Caldarix.MAUI.Enums
{
    public enum ColorPickerTarget
    {
        Foreground,
        Background
    }
}
