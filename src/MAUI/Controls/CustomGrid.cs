/*
 * A Grid subclass that adds no members or behaviour.
 */
namespace Caldarix.MAUI.Controls;

public class CustomGrid : Grid
{
}
