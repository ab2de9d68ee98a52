// Stand-in for the commercial IronBarCode.dll: its enums, with the numeric values the caller
// (pridarix.Utilities.Barcode.IronBarcodeReader) passes across.
using System;

namespace IronBarCode
{
    [Flags]
    public enum BarcodeEncoding
    {
        All = 0,
        AllOneDimensional = 1,
        AllTwoDimensional = 2,
        Codabar = 4,
        Code39 = 8,
        Code93 = 16,
        Code128 = 32,
        EAN8 = 64,
        EAN13 = 128,
        ITF = 256,
        UPCA = 512,
        UPCE = 1024,
        MSI = 2048,
        Plessey = 4096,
        Databar = 8192,
        Rss14 = 16384,
        PDF417 = 32768,
        Aztec = 65536,
        DataMatrix = 131072,
        MaxiCode = 262144,
        QRCode = 524288,
        IntelligentMail = 1048576
    }

    public enum BarcodeRotationCorrection
    {
        Low,
        Medium,
        High,
        Extreme
    }

    public enum BarcodeImageCorrection
    {
        None,
        LighlyCleanPixels,
        MediumCleanPixels,
        DeepCleanPixels,
        CleanNonBlackPixels
    }
}
