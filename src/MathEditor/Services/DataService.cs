/*
 * Builds the menu of share, save and copy actions, pairing each display text with a
 * MenuItemsActionType that identifies the action. A new list is built on every call, so each
 * caller gets its own list and can change it without affecting other callers.
 */
using Caldarix.Core.Editor;
using Caldarix.MathEditor.Contracts;
using Caldarix.MathEditor.Entities;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace Caldarix.MathEditor.Services
{
    public static class DataService
    {
        public static List<MenuItemDisplay> GetListItems()
        {
            // Six base entries are always present, and their order here is the order they appear
            // in.
            var menuItemList = new List<MenuItemDisplay>
            {
                new MenuItemDisplay
                {
                    Text = "Share formula image.png",
                    MenuItemsActionType = MenuItemsActionType.SharePng,
                },
                new MenuItemDisplay
                {
                    Text = "Share formula image.jpg",
                    MenuItemsActionType = MenuItemsActionType.ShareJpg,
                },
                new MenuItemDisplay
                {
                    Text = "See results in WolframAlpha",
                    MenuItemsActionType = MenuItemsActionType.WolframAlpha,
                },
                new MenuItemDisplay
                {
                    Text = "Save .png to gallery",
                    MenuItemsActionType = MenuItemsActionType.SavePngToGallery,
                },
                new MenuItemDisplay
                {
                    Text = "Save .jpg to gallery",
                    MenuItemsActionType = MenuItemsActionType.SaveJpgToGallery,
                },
                new MenuItemDisplay
                {
                    Text = "Copy LaTeX to clipboard",
                    MenuItemsActionType = MenuItemsActionType.CopyLaTeXToClipboard,
                },


            };

            // An image-copy entry is added only on Android 9 (API 28, P) and later, so older
            // devices get only the six base entries.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.P)
            {
                // Inserting at index 0 shifts every base entry down by one, so positions differ by
                // OS version: the PNG share entry is at index 1 here but at index 0 on older
                // devices.
                menuItemList.Insert(
                    0,
                    new MenuItemDisplay
                    {
                        Text = "Copy image to clipboard",
                        MenuItemsActionType = MenuItemsActionType.CopyImageToClipboard,
                    });
            }

            return menuItemList;
        }


    }
}
