/*
 * Maps NToastLogo values to asset items and sets the matching item as the toast's app logo
 * override. It also provides a Show extension for any ToastContentBuilder. None, Important,
 * Success, PRIDARIX and AppLogoOverride all resolve to null and add no logo.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Belmeto.UI.Assets;
using System;
using System.Collections.Generic;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Belmeto.Toast.Notification
{
    public enum NToastLogo
    {
        None,
        Info,
        Warning,
        Error,
        File,
        Photo,
        Scanner,
        Chat,
        ZaldaTor,
        Dms,
        Important,
        Success,
        PRIDARIX,
        AppLogoOverride,
    }

    public static class NToastExtensions
    {
        /// <summary>
        /// None is mapped explicitly to null, while several other values are simply absent; both
        /// resolve the same way.
        /// </summary>
        private static readonly Dictionary<NToastLogo, AssetResources.Item> LogoMatrix = new Dictionary<NToastLogo, AssetResources.Item> {
            { NToastLogo.None, null },
            { NToastLogo.Info, AssetResources.MaterialOutline.info_white_48dp },
            { NToastLogo.Warning, AssetResources.MaterialOutline.warning_white_48dp },
            { NToastLogo.Error, AssetResources.MaterialOutline.error_white_48dp },
            { NToastLogo.File, AssetResources.MaterialOutline.library_books_white_48dp },
            { NToastLogo.Photo, AssetResources.MaterialOutline.photo_white_48dp },
            { NToastLogo.Scanner, AssetResources.MaterialOutline.scanner_white_48dp },
            { NToastLogo.Chat, AssetResources.MaterialOutline.chat_bubble_outline_white_48dp },
            { NToastLogo.Dms, AssetResources.DmsIcon },
            { NToastLogo.ZaldaTor, AssetResources.ZaldaTorWhiteIcon },
        };

        public static AssetResources.Item AssetItem(this NToastLogo logo)
        {
            // TryGetValue avoids a KeyNotFoundException for unmapped values, which return null
            // just as None does.
            if (LogoMatrix.TryGetValue(logo, out var item)) {
                return item;
            }
            return null;
        }

        /// <summary>
        /// When called on an NToastBuilder, the C# compiler binds to its instance Show instead of
        /// this extension.
        /// </summary>
        public static void Show(this ToastContentBuilder toastContentBuilder)
        {
            if(toastContentBuilder == null)
                throw new ArgumentNullException(nameof(toastContentBuilder));
            var content = toastContentBuilder.GetToastContent();

            // Make sure to use Windows.Data.Xml.Dom
            Windows.Data.Xml.Dom.XmlDocument doc = content.GetXml();

            // And create the toast notification
            var toast = new ToastNotification(doc);

            // And then show it
            DesktopNotificationManagerCompat.CreateToastNotifier().Show(toast);
        }

        /// <summary>
        /// The generic parameter returns the caller's own builder type, so chaining on an
        /// NToastBuilder stays typed as NToastBuilder.
        /// </summary>
        public static T AddLogo<T>(this T toastContentBuilder, NToastLogo logo) where T : ToastContentBuilder
        {
            if (toastContentBuilder == null)
                throw new ArgumentNullException(nameof(toastContentBuilder));
            var item = logo.AssetItem();
            if (item != null) {
                // The item's TempFilePathUri is used as the logo image source.
                toastContentBuilder.AddAppLogoOverride(item.TempFilePathUri);
            }
            return toastContentBuilder;
        }

    }
}
