using System.Collections.Generic;
using System.Linq;

namespace Belmeto.Wia.Constants
{
    /// <summary>
    /// WIA's documented error HRESULTs.
    /// </summary>
    public static class WiaErrorCodes
    {
        /// <summary>
        /// unchecked turns each 0x8021xxxx HRESULT into the negative int that COM errors carry;
        /// these two are constants so callers can match them, and the map reuses them.
        /// </summary>
        public const int WIA_ERROR_PAPER_EMPTY = unchecked((int)0x80210003);
        public const int WIA_S_NO_DEVICE_AVAILABLE = unchecked((int)0x80210015);

        /// <summary>
        /// Keyed by HRESULT; ToDictionary throws on a repeated code, so a duplicate entry makes the
        /// type's static initialization fail.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, WiaError> CodeMap = new[]
        {
            new WiaError(unchecked((int)0x80210001), "WIA_ERROR_GENERAL_ERROR", "An unknown error occurred with the device."),
            new WiaError(unchecked((int)0x80210002), "WIA_ERROR_PAPER_JAM", "Paper is jammed in the document feeder."),
            new WiaError(WIA_ERROR_PAPER_EMPTY, "WIA_ERROR_PAPER_EMPTY", "There are no documents in the document feeder."),
            new WiaError(unchecked((int)0x80210004), "WIA_ERROR_PAPER_PROBLEM", "There is a problem with the document feeder."),
            new WiaError(unchecked((int)0x80210005), "WIA_ERROR_OFFLINE", "The device is offline."),
            new WiaError(unchecked((int)0x80210006), "WIA_ERROR_BUSY", "The device is busy."),
            new WiaError(unchecked((int)0x80210007), "WIA_ERROR_WARMING_UP", "The device is warming up."),
            new WiaError(unchecked((int)0x80210008), "WIA_ERROR_USER_INTERVENTION", "The device needs the user's attention."),
            new WiaError(unchecked((int)0x80210009), "WIA_ERROR_ITEM_DELETED", "The device was removed and is no longer available."),
            new WiaError(unchecked((int)0x8021000A), "WIA_ERROR_DEVICE_COMMUNICATION", "Communication with the device failed."),
            new WiaError(unchecked((int)0x8021000B), "WIA_ERROR_INVALID_COMMAND", "The device does not support this command."),
            new WiaError(unchecked((int)0x8021000C), "WIA_ERROR_INCORRECT_HARDWARE_SETTING", "A setting on the device is incorrect."),
            new WiaError(unchecked((int)0x8021000D), "WIA_ERROR_DEVICE_LOCKED", "The device is locked."),
            new WiaError(unchecked((int)0x8021000E), "WIA_ERROR_EXCEPTION_IN_DRIVER", "The device driver threw an exception."),
            new WiaError(unchecked((int)0x8021000F), "WIA_ERROR_INVALID_DRIVER_RESPONSE", "The driver's response is invalid."),
            new WiaError(WIA_S_NO_DEVICE_AVAILABLE, "WIA_S_NO_DEVICE_AVAILABLE", "No WIA device of the selected type is available."),
            new WiaError(unchecked((int)0x80210016), "WIA_ERROR_COVER_OPEN", "A cover of the device is open."),
            new WiaError(unchecked((int)0x80210017), "WIA_ERROR_LAMP_OFF", "The scanner's lamp is off."),
            new WiaError(unchecked((int)0x80210020), "WIA_ERROR_MULTI_FEED", "More than one page was fed at once."),
            new WiaError(unchecked((int)0x80210021), "WIA_ERROR_MAXIMUM_PRINTER_ENDORSER_COUNTER", "The imprinter/endorser counter reached its maximum."),
        }.ToDictionary(e => e.Code);
    }
}
