/*
 * Lists one type from each shipped library and turns that list into the set of assemblies those
 * types come from, adding pridarix's own assembly.
 */
using System;
using System.Linq;
using System.Reflection;

namespace pridarix
{
    public static class SelfCheck
    {
        /// <summary>
        /// One type of each library pridarix ships.
        /// </summary>
        public static Func<Type>[] Execute()
        {
            // Each type sits behind its own delegate, so a caller can resolve the types one at a
            // time.
            return new Func<Type>[]
            {
                () => typeof(Belmeto.TempFile),
                () => typeof(Belmeto.Toast.Notification.NToastBuilder),
                () => typeof(Dms.Common.Server.Address),
                () => typeof(Dms.Common.Office.Excel.Helper.ExcelPropExporter),
                () => typeof(DocumentFormat.OpenXml.OpenXmlElement),
                () => typeof(Microsoft.Toolkit.Uwp.Notifications.ToastContentBuilder),
                () => typeof(WIA.DeviceManager),
                () => typeof(log4net.LogManager),
                () => typeof(Newtonsoft.Json.JsonConvert),
                () => typeof(PdfSharp.Pdf.PdfDocument),
                () => typeof(WebSocketSharp.WebSocket),
                () => typeof(ZXing.BarcodeReader),
            };
        }

        public static Assembly[] GetAllAssembly()
        {
            // Distinct keeps a single entry when several listed types, or SelfCheck itself, come
            // from the same assembly.
            return Execute().Select(f => f().Assembly).Append(typeof(SelfCheck).Assembly).Distinct().ToArray();
        }
    }
}
