/*
 * Destinations for a result: share sheet, gallery, Google Docs or clipboard.
 */
namespace Caldarix.MAUI.Enums
{
    public enum ActionType
    {
        Share,
        Gallery,
        GoogleDocs,
        CopyToClipboard
    }
}
