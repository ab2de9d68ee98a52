using System;

namespace pridarix.Utilities.Barcode
{
    public interface IBarcodeReader
    {
        bool TryHarder { get; set; }

        string DriverName { get; }

        FileBarcodes ParseImage(string fileName);
    }

    /// <summary>
    /// The values equal ZXing's BarcodeFormat, so the two convert by a plain cast.
    /// </summary>
    [Flags]
    public enum BarcodeType
    {
        AZTEC = 1,
        CODABAR = 2,
        CODE_39 = 4,
        CODE_93 = 8,
        CODE_128 = 16,
        DATA_MATRIX = 32,
        EAN_8 = 64,
        EAN_13 = 128,
        ITF = 256,
        MAXICODE = 512,
        PDF_417 = 1024,
        QR_CODE = 2048,
        RSS_14 = 4096,
        UPC_A = 16384,
        UPC_E = 32768,
        MSI = 131072,
        PLESSEY = 262144,
        IMB = 524288
    }

    /// <summary>
    /// Stored as a DWORD in the registry (BarcodeDriver).
    /// </summary>
    public enum BarcodeDriver
    {
        ZXing = 0,
        IronBarCode
    }
}
