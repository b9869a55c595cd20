/*
 * Image file formats the app distinguishes: JPEG, PNG and SVG vector.
 */
namespace Caldarix.MAUI.Enums
{
    public enum ImageType
	{
		Jpg,
        Png,
        Svg,
    }
}
