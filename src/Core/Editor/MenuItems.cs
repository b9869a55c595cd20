/*
 * Lists the actions a menu entry can trigger, and pairs each displayed label with one such action.
 */
namespace Caldarix.Core.Editor;

public enum MenuItemsActionType
{
	CopyImageToClipboard,
	SharePng,
	ShareJpg,
	WolframAlpha,
	SavePngToGallery,
	SaveJpgToGallery,
	CopyLaTeXToClipboard,
	SaveCaldarix,
	OpenCaldarix,
}

public class MenuItemDisplay
{
	public string Text { get; set; }
	public MenuItemsActionType MenuItemsActionType { get; set; }
}
