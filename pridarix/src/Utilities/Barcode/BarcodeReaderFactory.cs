/*
 * Chooses a barcode reader implementation from the BarcodeDriver setting in ScanRegConfig and
 * returns a new instance on every call.
 */
using System;
using pridarix.Common;
using pridarix.Setup;

namespace pridarix.Utilities.Barcode
{
	class BarcodeReaderFactory
	{
		public static IBarcodeReader CreateInstance()
		{
			switch (ScanRegConfig.Instance.BarcodeDriver)
			{
				case BarcodeDriver.ZXing:
					return new ZXingBarcodeReader();
				case BarcodeDriver.IronBarCode:
					return new IronBarcodeReader();
				// Any driver value other than the two listed throws.
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
