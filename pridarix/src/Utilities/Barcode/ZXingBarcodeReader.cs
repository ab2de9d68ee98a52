/*
 * Decodes barcodes from an image file with ZXing.Net and records the image size, plus each
 * barcode's format, text and SVG outline. A failure on a single result is recorded and the loop
 * moves on to the next one. A failure while loading or decoding the image ends the scan with
 * whatever was collected so far. The format is converted with plain int casts, so the values of
 * BarcodeType and ZXing's BarcodeFormat must agree.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using log4net;
using ZXing;

namespace pridarix.Utilities.Barcode
{
	class ZXingBarcodeReader : IBarcodeReader
	{
		private static readonly ILog Log = LogManager.GetLogger("ZXingBarcodeReader");

		public string DriverName => "ZXing";

		public FileBarcodes ParseImage(string fileName)
		{
			var result = new FileBarcodes(fileName);
			var errors = new List<string>();
			var start = DateTime.UtcNow;
			try
			{
				ZXing.IBarcodeReader reader = new BarcodeReader();
				// The bitmap is disposed after decoding, which releases the file that
				// Image.FromFile keeps open.
				using (var bmp = (Bitmap)Image.FromFile(fileName))
				{
					result.Size = bmp.Size;
					reader.Options.TryHarder = TryHarder;
					// DecodeMultiple returns null when nothing is found, which is why the null
					// check follows.
					var readerResults = reader.DecodeMultiple(bmp);
					if (readerResults != null)
					{
						foreach (var readerResult in readerResults)
						{
							try
							{
								var format = ConvertFromDriverFormat((int)readerResult.BarcodeFormat);
								var item = new BarcodeItem(format, readerResult.Text);
								item.SvgPath = SvgPathData(readerResult.ResultPoints);
								result.Barcodes.Add(item);
							}
							catch (AggregateException aggregateException)
							{
								Log.Error(aggregateException);
								errors.AddRange(aggregateException.InnerExceptions.Select(e => e.Message));
							}
							catch (Exception exception)
							{
								Log.Error(exception);
								// The outer message is appended and inner messages are then
								// inserted at index 0, so earlier results' errors end up between
								// them.
								errors.Add(exception.Message);
								while (exception.InnerException != null)
								{
									exception = exception.InnerException;
									errors.Insert(0, exception.Message);
								}
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Log.Error(e);
				// Load or decode failures go to the front of the list, ahead of any errors from
				// individual results.
				errors.Insert(0, e.Message);
			}
			result.Errors = errors.Any() ? errors.ToArray() : null;
			result.Duration = DateTime.UtcNow - start;
			return result;
		}

        /// <summary>
        /// Joins the points into one path: (1,2), (3,4), (5,6) gives "M 1,2 3,4 5,6 Z", closed
        /// because there are more than two points. Two points give an open line "M 1,2 3,4", and
        /// fewer than two give null.
        /// </summary>
        public string SvgPathData(ResultPoint[] points)
        {
			if (points.Length < 2)
				return null;

			var data = new StringBuilder();
			data.Append('M');
			foreach (var p in points)
			{
				data.Append($" {p.X},{p.Y}");
			}
			if (points.Length > 2)
				data.Append(" Z");

			return data.ToString();
		}

		/// <summary>
		/// Both conversions are identity casts because BarcodeType uses ZXing's numbering.
		/// </summary>
		public int ConvertToDriverFormat(BarcodeType type)
		{
			return (int)type;
		}

		public BarcodeType ConvertFromDriverFormat(int type)
		{
			return (BarcodeType)type;
		}

		public bool TryHarder { get; set; }
	}
}
