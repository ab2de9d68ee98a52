/*
 * Reads barcodes with IronBarCode.dll, loaded at run time and driven entirely through reflection.
 * The first successful construction caches the library's types and properties in static fields
 * that every instance shares. ParseImage calls the library's static ReadBarcodesMultiThreaded and
 * maps each result's numeric type back to BarcodeType. Local mirror enums supply the numbers that
 * Enum.ToObject turns into the library's enum values. Exceptions are collected into the result's
 * Errors instead of being thrown.
 */
using Belmeto.Configuration.Application;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace pridarix.Utilities.Barcode
{
	class IronBarcodeReader : IBarcodeReader
	{
		private static readonly ILog Log = LogManager.GetLogger("IronBarcodeReader");

		private static Type[] _exportedTypes;
		private static Type _barcodeReaderType;
		private static Type _pagedBarcodeResultType;
		private static Type _barcodeEncodingEnumType;
		private static Type _barcodeRotationCorrectionEnumType;
		private static Type _barcodeImageCorrectionEnumType;
		private static PropertyInfo _barcodeTypeProperty;
		private static PropertyInfo _barcodeValueProperty;

		public IronBarcodeReader()
		{
			if (_exportedTypes == null)
			{
				Assembly assembly;
				try
				{
					// The DLL is expected in the same folder as the entry assembly (the program's, as
					// Program sets it; the runtime's is null in a test runner's domain).
					string assemblyFileName = Path.Combine(Path.GetDirectoryName(AssemblyHelper.EntryAssembly.Location), @"IronBarCode.dll");
					assembly = Assembly.LoadFile(assemblyFileName);
				}
				catch (FileNotFoundException e)
				{
					// Only a missing file is wrapped; other load failures, and a failed First
					// lookup below, propagate unchanged.
					throw new Exception("IronBarCode.dll not deployed", e);
				}

				Type[] exportedTypes = assembly.GetExportedTypes();
				Type[] enumTypes = exportedTypes.Where(t => t.IsEnum).ToArray();

				_barcodeReaderType = exportedTypes.First(t => t.Name == "BarcodeReader");
				_pagedBarcodeResultType = exportedTypes.First(t => t.Name == "PagedBarcodeResult");
				_barcodeEncodingEnumType = enumTypes.First(t => t.Name == "BarcodeEncoding");
				_barcodeRotationCorrectionEnumType = enumTypes.First(t => t.Name == "BarcodeRotationCorrection");
				_barcodeImageCorrectionEnumType = enumTypes.First(t => t.Name == "BarcodeImageCorrection");
				_barcodeTypeProperty = _pagedBarcodeResultType.GetProperty("BarcodeType", BindingFlags.Public | BindingFlags.Instance);
				_barcodeValueProperty = _pagedBarcodeResultType.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
				// Set last: a lookup that threw leaves it null, so the next construction tries again.
				_exportedTypes = exportedTypes;
			}
		}

		public string DriverName => "IronBarcode";

		public FileBarcodes ParseImage(string fileName)
		{
			var result = new FileBarcodes(fileName);
			var errors = new List<string>();
			var start = DateTime.UtcNow;
			try
			{
				// Arguments are matched by position: file list, encoding, a bool flag, rotation
				// correction, then image correction.
				object[] parameters = {
					new[]{fileName},
					Enum.ToObject(_barcodeEncodingEnumType, (int)BarcodeEncoding.QRCode), // ? Have Issue about Codebar barcode can't scan out, workaround: QRCode
					false,
					Enum.ToObject(_barcodeRotationCorrectionEnumType, (int)BarcodeRotationCorrection.Low),
					Enum.ToObject(_barcodeImageCorrectionEnumType, (int)BarcodeImageCorrection.None)
				};
				// The static call is resolved by name and argument types at run time; a missing
				// member or a failing read ends up in the catch below.
				var pagedBarcodeResult = (object[])_barcodeReaderType.InvokeMember(
						"ReadBarcodesMultiThreaded",
						BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.Static,
						null, null,
						parameters);
				Log.Debug($@"pagedBarcodeResult: {pagedBarcodeResult}");
				Log.Debug($@"pagedBarcodeResult: {JsonConvert.SerializeObject(pagedBarcodeResult)}");
				foreach (var value in pagedBarcodeResult)
				{
					var barcodeType = _barcodeTypeProperty.GetValue(value, null);
					var barcodeValue = _barcodeValueProperty.GetValue(value, null);
					// Unboxes the library's enum value, which requires its underlying type to be
					// int.
					int rawBarcodeType = (int)barcodeType;
					var format = ConvertFromDriverFormat(rawBarcodeType);
					Log.Debug($@"{rawBarcodeType}({format}): {barcodeValue}");
					// A Value that is not a string becomes null here, so BarcodeItem throws and
					// the catch stops the loop; barcodes added before that point are kept.
					var item = new BarcodeItem(format, barcodeValue as string);
					result.Barcodes.Add(item);
				}
			}
			catch (Exception e)
			{
				Log.Error(e);
				// Each deeper inner exception is inserted at the front, so the innermost message
				// comes first: outer "A" wrapping inner "B" gives ["B", "A"].
				errors.Insert(0, e.Message);
				while (e.InnerException != null)
				{
					e = e.InnerException;
					errors.Insert(0, e.Message);
				}
			}
			// Null rather than an empty array, so the JSON leaves out "errors" for a clean scan.
			result.Errors = errors.Any() ? errors.ToArray() : null;
			result.Duration = DateTime.UtcNow - start;
			return result;
		}

		/// <summary>
		/// Maps each supported BarcodeType to a single flag value; any other type throws.
		/// </summary>
		public int ConvertToDriverFormat(BarcodeType type)
		{
			switch (type)
			{
				case BarcodeType.AZTEC:
					return (int)BarcodeEncoding.Aztec;
				case BarcodeType.CODABAR:
					return (int)BarcodeEncoding.Codabar;
				case BarcodeType.CODE_39:
					return (int)BarcodeEncoding.Code39;
				case BarcodeType.CODE_93:
					return (int)BarcodeEncoding.Code93;
				case BarcodeType.CODE_128:
					return (int)BarcodeEncoding.Code128;
				case BarcodeType.DATA_MATRIX:
					return (int)BarcodeEncoding.DataMatrix;
				case BarcodeType.EAN_8:
					return (int)BarcodeEncoding.EAN8;
				case BarcodeType.EAN_13:
					return (int)BarcodeEncoding.EAN13;
				case BarcodeType.ITF:
					return (int)BarcodeEncoding.ITF;
				case BarcodeType.MAXICODE:
					return (int)BarcodeEncoding.MaxiCode;
				case BarcodeType.PDF_417:
					return (int)BarcodeEncoding.PDF417;
				case BarcodeType.QR_CODE:
					return (int)BarcodeEncoding.QRCode;
				case BarcodeType.RSS_14:
					return (int)BarcodeEncoding.Rss14;
				case BarcodeType.UPC_A:
					return (int)BarcodeEncoding.UPCA;
				case BarcodeType.UPC_E:
					return (int)BarcodeEncoding.UPCE;
				case BarcodeType.MSI:
					return (int)BarcodeEncoding.MSI;
				case BarcodeType.PLESSEY:
					return (int)BarcodeEncoding.Plessey;
				case BarcodeType.IMB:
					return (int)BarcodeEncoding.IntelligentMail;
				default:
					throw new ArgumentOutOfRangeException(nameof(type), type, null);
			}
		}

		/// <summary>
		/// Tests each flag separately and ORs together the matching BarcodeType values, so several
		/// bits can map at once. For example, 32 | 524288 yields CODE_128 | QR_CODE. An input of 0
		/// (All), and bits for AllOneDimensional, AllTwoDimensional or Databar, contribute nothing.
		/// </summary>
		public BarcodeType ConvertFromDriverFormat(int type)
		{
			BarcodeType result = 0;
			if ((type & (int)BarcodeEncoding.Codabar) == (int)BarcodeEncoding.Codabar)
				result |= BarcodeType.CODABAR;
			if ((type & (int)BarcodeEncoding.Code39) == (int)BarcodeEncoding.Code39)
				result |= BarcodeType.CODE_39;
			if ((type & (int)BarcodeEncoding.Code93) == (int)BarcodeEncoding.Code93)
				result |= BarcodeType.CODE_93;
			if ((type & (int)BarcodeEncoding.Code128) == (int)BarcodeEncoding.Code128)
				result |= BarcodeType.CODE_128;
			if ((type & (int)BarcodeEncoding.EAN8) == (int)BarcodeEncoding.EAN8)
				result |= BarcodeType.EAN_8;
			if ((type & (int)BarcodeEncoding.EAN13) == (int)BarcodeEncoding.EAN13)
				result |= BarcodeType.EAN_13;
			if ((type & (int)BarcodeEncoding.ITF) == (int)BarcodeEncoding.ITF)
				result |= BarcodeType.ITF;
			if ((type & (int)BarcodeEncoding.UPCA) == (int)BarcodeEncoding.UPCA)
				result |= BarcodeType.UPC_A;
			if ((type & (int)BarcodeEncoding.UPCE) == (int)BarcodeEncoding.UPCE)
				result |= BarcodeType.UPC_E;
			if ((type & (int)BarcodeEncoding.MSI) == (int)BarcodeEncoding.MSI)
				result |= BarcodeType.MSI;
			if ((type & (int)BarcodeEncoding.Plessey) == (int)BarcodeEncoding.Plessey)
				result |= BarcodeType.PLESSEY;
			if ((type & (int)BarcodeEncoding.Rss14) == (int)BarcodeEncoding.Rss14)
				result |= BarcodeType.RSS_14;
			if ((type & (int)BarcodeEncoding.PDF417) == (int)BarcodeEncoding.PDF417)
				result |= BarcodeType.PDF_417;
			if ((type & (int)BarcodeEncoding.Aztec) == (int)BarcodeEncoding.Aztec)
				result |= BarcodeType.AZTEC;
			if ((type & (int)BarcodeEncoding.DataMatrix) == (int)BarcodeEncoding.DataMatrix)
				result |= BarcodeType.DATA_MATRIX;
			if ((type & (int)BarcodeEncoding.MaxiCode) == (int)BarcodeEncoding.MaxiCode)
				result |= BarcodeType.MAXICODE;
			if ((type & (int)BarcodeEncoding.QRCode) == (int)BarcodeEncoding.QRCode)
				result |= BarcodeType.QR_CODE;
			if ((type & (int)BarcodeEncoding.IntelligentMail) == (int)BarcodeEncoding.IntelligentMail)
				result |= BarcodeType.IMB;
			return result;
		}

		public bool TryHarder { get; set; }

		/// <summary>
		/// These numbers are passed to the library's enum through Enum.ToObject, so they must equal
		/// the library's values; AllTwoDimensional gets 2 implicitly.
		/// </summary>
		[Flags]
		public enum BarcodeEncoding
		{
			All = 0,
			AllOneDimensional = 1,
			AllTwoDimensional,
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

		/// <summary>
		/// Members are numbered from 0, so None is 0 and is the value ParseImage passes.
		/// </summary>
		public enum BarcodeImageCorrection
		{
			None,
			LighlyCleanPixels,
			MediumCleanPixels,
			DeepCleanPixels,
			CleanNonBlackPixels
		}

		/// <summary>
		/// Low is 0, the value ParseImage passes.
		/// </summary>
		public enum BarcodeRotationCorrection
		{
			Low,
			Medium,
			High,
			Extreme
		}
	}
}
